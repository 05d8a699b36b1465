// Stand-in for the EWS Managed API's search filters, property definitions and schemas, property
// sets and item views with their sort order. Filters are evaluated against the mailbox file; a
// search folder keeps its filter in the file as JSON. String values compare without regard to case;
// a filter on a multi-valued property (Categories) matches when any value does; a date given
// without a time zone (Kind Unspecified or Local) is the machine's local time.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum LogicalOperator { And, Or }

    public enum SortDirection { Ascending, Descending }

    public enum BasePropertySet { IdOnly }

    public enum MapiPropertyType { Boolean }

    public abstract class PropertyDefinitionBase
    {
        internal PropertyDefinitionBase(string name) { Name = name; }

        internal string Name { get; }
    }

    public class PropertyDefinition : PropertyDefinitionBase
    {
        internal PropertyDefinition(string name) : base(name) { }
    }

    public class ExtendedPropertyDefinition : PropertyDefinitionBase
    {
        /// <summary>
        /// The MAPI type is ignored in this stub and the name is only the tag in hex (a tag of
        /// 0x1234 gives "0x1234"). The EWS class keeps both the tag and the MapiType.
        /// </summary>
        public ExtendedPropertyDefinition(int tag, MapiPropertyType mapiType) : base("0x" + tag.ToString("X4")) { }
    }

    public static class FolderSchema
    {
        public static readonly PropertyDefinition DisplayName = new PropertyDefinition("DisplayName");
        public static readonly PropertyDefinition Id = new PropertyDefinition("Id");
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition Categories = new PropertyDefinition("Categories");
        public static readonly PropertyDefinition DateTimeSent = new PropertyDefinition("DateTimeSent");
        public static readonly PropertyDefinition DateTimeReceived = new PropertyDefinition("DateTimeReceived");
        public static readonly PropertyDefinition Subject = new PropertyDefinition("Subject");
        public static readonly PropertyDefinition Body = new PropertyDefinition("Body");
        public static readonly PropertyDefinition TextBody = new PropertyDefinition("TextBody");
        public static readonly PropertyDefinition HasAttachments = new PropertyDefinition("HasAttachments");
        public static readonly PropertyDefinition IsFromMe = new PropertyDefinition("IsFromMe");
        public static readonly PropertyDefinition ParentFolderId = new PropertyDefinition("ParentFolderId");
        public static readonly PropertyDefinition Attachments = new PropertyDefinition("Attachments");
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
    }

    public static class EmailMessageSchema
    {
        public static readonly PropertyDefinition Sender = new PropertyDefinition("Sender");
        public static readonly PropertyDefinition ToRecipients = new PropertyDefinition("ToRecipients");
        public static readonly PropertyDefinition CcRecipients = new PropertyDefinition("CcRecipients");
        public static readonly PropertyDefinition BccRecipients = new PropertyDefinition("BccRecipients");
        public static readonly PropertyDefinition From = new PropertyDefinition("From");
    }

    // The properties to load; the mailbox file gives every property whatever the set names.
    public class PropertySet
    {
        readonly List<PropertyDefinitionBase> properties = new List<PropertyDefinitionBase>();

        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinitionBase[] additionalProperties) { properties.AddRange(additionalProperties); }

        public PropertySet(params PropertyDefinitionBase[] additionalProperties) { properties.AddRange(additionalProperties); }

        public void Add(PropertyDefinitionBase property) => properties.Add(property);
    }

    public class ItemView : PagedView
    {
        public ItemView(int pageSize) : base(pageSize) { }

        public OrderByCollection OrderBy { get; } = new OrderByCollection();

        internal IEnumerable<StoreItem> Order(IEnumerable<StoreItem> items)
        {
            IOrderedEnumerable<StoreItem> ordered = null;
            foreach (var (property, direction) in OrderBy.Sorts)
            {
                Func<StoreItem, object> key = i => i.Value(property.Name);
                var comparer = Comparer<object>.Create((a, b) => a == null || b == null ? (a == null ? 0 : 1) - (b == null ? 0 : 1) : SearchFilter.Compare(a, b) ?? 0);
                ordered = direction == SortDirection.Ascending
                    ? (ordered == null ? items.OrderBy(key, comparer) : ordered.ThenBy(key, comparer))
                    : (ordered == null ? items.OrderByDescending(key, comparer) : ordered.ThenByDescending(key, comparer));
            }
            return ordered ?? items;
        }
    }

    public class OrderByCollection
    {
        internal readonly List<(PropertyDefinitionBase, SortDirection)> Sorts = new List<(PropertyDefinitionBase, SortDirection)>();

        public void Add(PropertyDefinitionBase propertyDefinition, SortDirection sortDirection) => Sorts.Add((propertyDefinition, sortDirection));
    }

    public abstract class SearchFilter
    {
        internal abstract bool Matches(Func<string, object> value);

        internal abstract JObject ToJson();

        internal static SearchFilter FromJson(JObject json)
        {
            if (json == null)
                return null;
            var op = (string)json["op"];
            var property = json["property"] == null ? null : new PropertyDefinition((string)json["property"]);
            if (op == "IsEqualTo")
                return new IsEqualTo(property, ((JValue)json["value"]).Value);
            if (op == "IsGreaterThanOrEqualTo")
                return new IsGreaterThanOrEqualTo(property, ((JValue)json["value"]).Value);
            if (op == "Not")
                return new Not(FromJson((JObject)json["filter"]));
            return new SearchFilterCollection((LogicalOperator)Enum.Parse(typeof(LogicalOperator), op), json["filters"].Select(f => FromJson((JObject)f)).ToArray());
        }

        static object Normal(object value) => value is DateTime d ? d.ToUniversalTime() : value is DateTimeOffset o ? o.UtcDateTime : value;

        // Compares two values of the same kind; null when either is missing or they don't compare.
        internal static int? Compare(object a, object b)
        {
            a = Normal(a);
            b = Normal(b);
            if (a == null || b == null)
                return null;
            if (a is string || b is string)
                return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
            try { return ((IComparable)a).CompareTo(Convert.ChangeType(b, a.GetType())); }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException) { return null; }
        }

        static JObject Relational(string op, PropertyDefinitionBase property, object value)
            => new JObject { ["op"] = op, ["property"] = property.Name, ["value"] = new JValue(Normal(value)) };

        public class IsEqualTo : SearchFilter
        {
            readonly PropertyDefinitionBase property;
            readonly object value;

            public IsEqualTo(PropertyDefinitionBase propertyDefinition, object value)
            {
                property = propertyDefinition;
                this.value = value;
            }

            internal override bool Matches(Func<string, object> get)
            {
                var actual = get(property.Name);
                return actual is IEnumerable<string> values && !(actual is string) ? values.Any(v => Compare(v, value) == 0) : Compare(actual, value) == 0;
            }

            internal override JObject ToJson() => Relational("IsEqualTo", property, value);
        }

        public class IsGreaterThanOrEqualTo : SearchFilter
        {
            readonly PropertyDefinitionBase property;
            readonly object value;

            public IsGreaterThanOrEqualTo(PropertyDefinitionBase propertyDefinition, object value)
            {
                property = propertyDefinition;
                this.value = value;
            }

            internal override bool Matches(Func<string, object> get) => Compare(get(property.Name), value) >= 0;

            internal override JObject ToJson() => Relational("IsGreaterThanOrEqualTo", property, value);
        }

        public class Not : SearchFilter
        {
            readonly SearchFilter filter;

            public Not(SearchFilter searchFilter) { filter = searchFilter; }

            internal override bool Matches(Func<string, object> get) => !filter.Matches(get);

            internal override JObject ToJson() => new JObject { ["op"] = "Not", ["filter"] = filter.ToJson() };
        }

        public class SearchFilterCollection : SearchFilter
        {
            readonly LogicalOperator logicalOperator;
            readonly SearchFilter[] filters;

            public SearchFilterCollection(LogicalOperator logicalOperator, params SearchFilter[] searchFilters)
            {
                this.logicalOperator = logicalOperator;
                filters = searchFilters;
            }

            internal override bool Matches(Func<string, object> get)
                => logicalOperator == LogicalOperator.And ? filters.All(f => f.Matches(get)) : filters.Any(f => f.Matches(get));

            internal override JObject ToJson() => new JObject { ["op"] = logicalOperator.ToString(), ["filters"] = new JArray(filters.Select(f => f.ToJson())) };
        }
    }
}
