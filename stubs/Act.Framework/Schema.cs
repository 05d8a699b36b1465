// Stands in for the CRM's .NET SDK (Act.Framework): field definitions and schema changes, lookups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Groups;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Framework.PickLists;
using Act.Shared.Collections;
using Newtonsoft.Json.Linq;

namespace Act.Framework.Database
{
    // The text types lie between Character and Memo; other spellings share the value of their type.
    public enum FieldDataType
    {
        Character, InitialCaps, Lowercase, Uppercase, Email, Initials, Url, Address, Text_FixedLength,
        Memo, Text_FixedLength_Unlimited, Phone, Date, AnnualEvent, Time, DateTime, Number, Decimal, Currency, Percentage, YesNo, Picture,
        Text_VariableLength = Character, Text_VariableLength_Unlimited = Memo, Integer = Number, Bit = YesNo, Percent = Percentage,
    }

    public enum FieldProperty { Length, DefaultValue, Mask, DecimalPrecision, PickList }
    public enum FieldNameType { Auto, Alias, ColumnName, DisplayName, VariableName }
    public enum FieldSecurityAccessEnum { None, ReadOnly, Full }

    public class AddressTemplate
    {
        public AddressTemplate(int id) { ID = id; }
        public int ID { get; }
    }

    public abstract class FieldDescriptorAttribute
    {
        internal abstract void Apply(FieldDef d);
    }

    public class LengthAttribute : FieldDescriptorAttribute
    {
        readonly int length;
        public LengthAttribute(int length) { this.length = length; }
        internal override void Apply(FieldDef d) => d.length = length;
    }

    public class DefaultValueAttribute : FieldDescriptorAttribute
    {
        readonly object value;
        public DefaultValueAttribute(string value) { this.value = value; }
        public DefaultValueAttribute(bool value) { this.value = value; }
        public DefaultValueAttribute(decimal value) { this.value = value; }
        public DefaultValueAttribute(int value) { this.value = value; }
        internal override void Apply(FieldDef d) => d.defaultValue = value == null || "".Equals(value) ? null : JToken.FromObject(value);
    }

    public class MaskAttribute : FieldDescriptorAttribute
    {
        readonly string mask;
        public MaskAttribute(string mask) { this.mask = mask; }
        internal override void Apply(FieldDef d) => d.mask = string.IsNullOrEmpty(mask) ? null : mask;
    }

    public class DecimalPrecisionAttribute : FieldDescriptorAttribute
    {
        readonly int left, right;
        public DecimalPrecisionAttribute(int left, int right) { this.left = left; this.right = right; }
        internal override void Apply(FieldDef d) { d.left = left; d.right = right; }
    }

    public class PickListAttribute : FieldDescriptorAttribute
    {
        public static readonly PickListAttribute None = new PickListAttribute(null, false, false, false, false);
        readonly PickList list; readonly bool limit, multi;
        public PickListAttribute(PickList pickList, bool limitToList, bool multiSelect, bool typeAhead, bool showDescription) { list = pickList; limit = limitToList; multi = multiSelect; }
        internal override void Apply(FieldDef d) { d.pickList = list?.Name; d.limitToList = limit; d.multiSelect = multi; }
    }

    /// <summary>
    /// A field definition as the schema sees it: made, changed and saved through Fields.
    /// </summary>
    public class FieldDescriptor
    {
        internal FieldDef def;
        internal string kind;

        internal FieldDescriptor(ActFramework fw, FieldDef d, string k) { def = d; kind = k; }
        public FieldDescriptor(string name, string displayName, RecordType recordType, FieldDataType type) : this(null, New(name, displayName, type), ActFramework.Kind(recordType)) { }
        public FieldDescriptor(string name, string displayName, CustomEntityDescriptor entity, FieldDataType type) : this(null, New(name, displayName, type), entity.Name) { }
        static FieldDef New(string name, string display, FieldDataType type) => new FieldDef { name = name, display = display, type = type.ToString() };

        public string Name => def.name;
        public string VariableName => def.name;
        public int VirtualTypeID => def.virtualTypeId;
        public bool AllowEmpty { get => def.allowEmpty; set => def.allowEmpty = value; }
        public bool IsPrimary { get => def.primary; set => def.primary = value; }
        public bool IsTracked { get => def.tracked; set => def.tracked = value; }
        public FieldDescriptorAttributeCollection Attributes => new FieldDescriptorAttributeCollection(def);
        public bool CanBindTo(PickListType type) => Store.Kind(def.Type) == 'S' && def.Type != FieldDataType.Phone;
        public bool CanConvertTo(FieldDataType type) => Store.Kind(type) == 'S' || Store.Kind(type) == Store.Kind(def.Type);

        public class FieldDescriptorAttributeCollection
        {
            readonly FieldDef def;
            internal FieldDescriptorAttributeCollection(FieldDef d) { def = d; }
            public FieldDescriptorAttribute this[FieldProperty property]
            {
                get
                {
                    switch (property)
                    {
                        case FieldProperty.Length: return new LengthAttribute(def.length);
                        case FieldProperty.Mask: return new MaskAttribute(def.mask);
                        case FieldProperty.DecimalPrecision: return new DecimalPrecisionAttribute(def.left, def.right);
                        case FieldProperty.DefaultValue: return def.defaultValue == null ? null : new DefaultValueAttribute(def.defaultValue.ToString());
                        default: return null;
                    }
                }
                set { value?.Apply(def); }
            }
        }
    }

    public class FieldDescriptorCollection : IEnumerable
    {
        readonly List<FieldDescriptor> items;
        internal FieldDescriptorCollection(IEnumerable<FieldDescriptor> fds) { items = fds.ToList(); }
        public int Count => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class FieldSecurityAccessListItem
    {
        internal string TeamId, TeamName;
        FieldSecurityAccessListItem(FieldDescriptor field, string accessorId, string accessorName, char access, int accessorType) { TeamId = accessorId; TeamName = accessorName; }
    }

    public class FieldDescriptorManager
    {
        readonly ActFramework fw;
        internal FieldDescriptorManager(ActFramework framework) { fw = framework; }

        /// <summary>
        /// Adds the field to its record type or table, or replaces the field of that name.
        /// </summary>
        public void Save(FieldDescriptor fd)
        {
            List<FieldDef> defs = fw.Check().Fields(fd.kind);
            int i = defs.FindIndex(d => d.name == fd.def.name);
            if (i >= 0) defs[i] = fd.def; else defs.Add(fd.def);
            fw.Save();
        }

        public void Delete(FieldDescriptor fd)
        {
            fw.Check().Fields(fd.kind).RemoveAll(d => d.name == fd.def.name);
            fw.Save();
        }

        public FieldDescriptorCollection GetFields(CustomEntityDescriptor entity) =>
            new FieldDescriptorCollection(fw.Check().Fields(entity.Name).Select(d => new FieldDescriptor(fw, d, entity.Name)));

        public void SecuritySetDefaultAccess(FieldDescriptor fd, FieldSecurityAccessEnum access) => fd.def.defaultAccess = access.ToString();
        public void SecuritySetTeams(FieldDescriptor fd, FieldSecurityAccessListItem[] teams) => fd.def.teams = teams.Select(t => t.TeamName).ToList();
    }

    /// <summary>
    /// Locks the database for a schema change; no other session logs on while it is locked.
    /// </summary>
    public class DatabaseManager
    {
        internal static readonly HashSet<string> locked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly ActFramework fw;
        internal DatabaseManager(ActFramework framework) { fw = framework; }
        public void LockDatabase(DatabaseLockReason reason) { fw.Check(); lock (locked) locked.Add(fw.path); }
        public void UnlockDatabase() { lock (locked) locked.Remove(fw.path ?? ""); }
        internal bool IsLocked(string path) { lock (locked) return locked.Contains(path) && fw.path != path; }
    }
}

namespace Act.Framework.Lookups
{
    public enum LogicalOperator { End = 0, And = 1, operatorAND = 1, Or = 2, None = End }

    // Each spelling of an operator shares its number: 0 equal, 1 not equal, 2 greater, 3 greater or
    // equal, 4 less, 5 less or equal, 6 contains, 7 begins with, 8 ends with, 9 has a value, 10 has none.
    public enum OperatorEnum
    {
        EqualTo = 0, Equal = 0,
        NotEqualTo = 1,
        GreaterThan = 2,
        GreaterThanOrEqualTo = 3, GreaterThan_OrEqualTo = 3, opGreaterThanOrEquals = 3, Date_GreaterOrEqual = 3,
        LessThan = 4,
        LessThanOrEqualTo = 5, LessThan_OrEqualTo = 5, Date_LessOrEqual = 5,
        Contains = 6,
        BeginsWith = 7,
        EndsWith = 8,
        HasValue = 9,
        NoValue = 10,
    }

    public enum ValueEnum { I_NotNull }

    public class CriteriaColumn
    {
        internal DBFieldDescriptor Descriptor;
        internal CriteriaColumn(DBFieldDescriptor fd) { Descriptor = fd; }
    }

    public class Criteria
    {
        internal int OpenBrackets, CloseBrackets;
        internal CriteriaColumn Column;
        internal OperatorEnum Operator;
        internal object Value;
        public Criteria(LogicalOperator logicalOperator, int openBrackets, int closeBrackets, CriteriaColumn column, OperatorEnum op, object value)
        {
            LogicalOperator = logicalOperator; OpenBrackets = openBrackets; CloseBrackets = closeBrackets; Column = column; Operator = op; Value = value;
        }
        public LogicalOperator LogicalOperator { get; set; }
    }

    /// <summary>
    /// The records a lookup found, read as a list of one record type.
    /// </summary>
    public class Lookup
    {
        readonly ActFramework fw; readonly string kind; readonly Func<Rec, bool> match;
        internal Lookup(ActFramework framework, string k, Func<Rec, bool> m) { fw = framework; kind = k; match = m; }
        IEnumerable<Rec> Found => fw.Recs(kind).Where(match);
        public ContactList GetContacts(SortCriteria[] sort) => fw.List<ContactList, Contact>(kind, Found, sort);
        public CompanyList GetCompanies(SortCriteria[] sort) => fw.List<CompanyList, Company>(kind, Found, sort);
        public GroupList GetGroups(SortCriteria[] sort) => fw.List<GroupList, Group>(kind, Found, sort);
        public OpportunityList GetOpportunities(SortCriteria[] sort) => fw.List<OpportunityList, Opportunity>(kind, Found, sort);
    }

    public class LookupManager
    {
        readonly ActFramework fw;
        internal LookupManager(ActFramework framework) { fw = framework; }

        public CriteriaColumn GetCriteriaColumn(DBFieldDescriptor fd) => fd == null ? throw new ArgumentNullException(nameof(fd)) : new CriteriaColumn(fd);
        public object GetCompatibleColumn(DBFieldDescriptor fd) => GetCriteriaColumn(fd);

        /// <summary>
        /// Contacts matching the criteria; users' own contact records only when includeUsers.
        /// </summary>
        public Lookup LookupContactsReplace(Criteria[] criteria, bool suppressPartyCheck, bool includeUsers)
        {
            var users = new HashSet<Guid>(fw.Check().users.Where(u => u.contactId.HasValue).Select(u => u.contactId.Value));
            return new Lookup(fw, "Contact", r => (includeUsers || !users.Contains(r.id)) && ActFramework.Evaluate(criteria, r));
        }
        public Lookup LookupContactsReplace(object value, OperatorEnum op, DBFieldDescriptor fd) => One("Contact", value, op, fd);
        public Lookup LookupCompaniesReplace(Criteria[] criteria) => new Lookup(fw, "Company", r => ActFramework.Evaluate(criteria, r));
        public Lookup LookupCompaniesReplace(object value, OperatorEnum op, DBFieldDescriptor fd) => One("Company", value, op, fd);
        public Lookup LookupGroupsReplace(Criteria[] criteria) => new Lookup(fw, "Group", r => ActFramework.Evaluate(criteria, r));
        public Lookup LookupGroupsReplace(object value, OperatorEnum op, DBFieldDescriptor fd) => One("Group", value, op, fd);
        public Lookup LookupOpportunitiesReplace(Criteria[] criteria) => new Lookup(fw, "Opportunity", r => ActFramework.Evaluate(criteria, r));

        Lookup One(string kind, object value, OperatorEnum op, DBFieldDescriptor fd)
        {
            var c = new[] { new Criteria(LogicalOperator.End, 0, 0, GetCriteriaColumn(fd), op, value) };
            return new Lookup(fw, kind, r => ActFramework.Evaluate(c, r));
        }
    }
}
