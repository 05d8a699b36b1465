// Stands in for the CRM's .NET SDK (Act.Framework): the database behind it. A database is one JSON
// file (format in the README); LogOn reads it, and every update writes it back whole.
using System;
using System.Collections.Generic;

using System.Globalization;
using System.IO;
using System.Linq;
using Act.Framework.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Act.Framework
{
    internal class FieldDef
    {
        public string name, column, display, table, pickList;
        [System.ComponentModel.DefaultValue("Character")] public string type = "Character";
        public int length;
        [System.ComponentModel.DefaultValue(true)] public bool allowEmpty = true;
        public bool primary, tracked, readOnly, limitToList, multiSelect;
        public int left, right, virtualTypeId;
        public JToken defaultValue;
        public string mask;
        public string defaultAccess;
        public List<string> teams;

        internal string Column => column ?? name;
        internal FieldDataType Type => (FieldDataType)Enum.Parse(typeof(FieldDataType), type ?? "Character", true);
        // A field is named by its name, column or display name, or as "Table.Column".
        internal bool Is(string n) => n != null && (Same(n, name) || Same(n, Column) || Same(n, display)
            || (n.LastIndexOf('.') > 0 && (Same(n.Substring(n.LastIndexOf('.') + 1), name) || Same(n.Substring(n.LastIndexOf('.') + 1), Column))));
        static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    internal class TableDef
    {
        public string name, display, parents, description;
        public List<FieldDef> fields = new List<FieldDef>();
    }

    internal class Rec
    {
        public Guid id;
        public JObject f = new JObject();
        public List<Guid> contacts, companies, groups, opportunities, accessors;
        public Guid? parent, company;
        public string access;

        internal Rec Clone()
        {
            var r = (Rec)MemberwiseClone();
            r.f = (JObject)f.DeepClone();
            r.contacts = contacts?.ToList(); r.companies = companies?.ToList(); r.groups = groups?.ToList(); r.opportunities = opportunities?.ToList();
            return r;
        }

        internal List<Guid> Links(string kind)
        {
            switch (kind)
            {
                case "Contact": return contacts ?? (contacts = new List<Guid>());
                case "Company": return companies ?? (companies = new List<Guid>());
                case "Group": return groups ?? (groups = new List<Guid>());
                default: return opportunities ?? (opportunities = new List<Guid>());
            }
        }
    }

    internal class UserDef { public Guid id; public string login, password, displayName, role; public Guid? contactId; }
    internal class TeamDef { public Guid id; public string name; public List<string> users = new List<string>(); }
    internal class PickItemDef { public JToken value; public string description; }
    internal class PickDef { public string name, description, type; public List<PickItemDef> items = new List<PickItemDef>(); }
    internal class ActivityTypeDef { public int id; public string name, image; public List<string> regarding; }
    internal class HistoryTypeDef { public int id, activityTypeId; public string name, clearType; public bool isDefault; }
    internal class StageDef { public string name; public int number; }
    internal class ProcessDef { public string name; public List<StageDef> stages = new List<StageDef>(); }
    internal class ProductDef { public Guid id; public string name, itemNumber; public decimal price, cost; }
    internal class RelationDef { public Guid one, two; public string roleOne, roleTwo; }
    internal class SeriesItemDef { public int activityTypeId, dayOffset, duration; public string regarding, details; public Guid? organizer; }
    internal class SeriesDef { public Guid id; public string name; public List<SeriesItemDef> items = new List<SeriesItemDef>(); }
    internal class DelegateDef { public Guid grantor, user; public string level; }

    internal class Db
    {
        public string version = "22.0";
        public string workgroup;
        [System.ComponentModel.DefaultValue(true)] public bool companiesEnabled = true, opportunitiesEnabled = true, productsEnabled = true;
        public List<UserDef> users = new List<UserDef>();
        public List<TeamDef> teams = new List<TeamDef>();
        public Dictionary<string, List<FieldDef>> fields = new Dictionary<string, List<FieldDef>>();
        public List<TableDef> customTables = new List<TableDef>();
        public Dictionary<string, List<Rec>> records = new Dictionary<string, List<Rec>>();
        public List<PickDef> pickLists = new List<PickDef>();
        public List<ActivityTypeDef> activityTypes = new List<ActivityTypeDef>();
        public List<HistoryTypeDef> historyTypes = new List<HistoryTypeDef>();
        public List<SeriesDef> activitySeries = new List<SeriesDef>();
        public List<ProcessDef> processes = new List<ProcessDef>();
        public List<ProductDef> products = new List<ProductDef>();
        public List<RelationDef> relationships = new List<RelationDef>();
        public List<DelegateDef> delegates = new List<DelegateDef>();

        internal List<Rec> Recs(string kind) => records.TryGetValue(kind, out var l) ? l : (records[kind] = new List<Rec>());
        internal List<FieldDef> Fields(string kind)
        {
            var t = customTables.FirstOrDefault(x => x.name == kind);
            if (t != null) return t.fields;
            return fields.TryGetValue(kind, out var l) ? l : (fields[kind] = new List<FieldDef>());
        }
    }

    internal static class Store
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Formatting = Formatting.Indented,
        };

        // Sessions on one file share its contents; a file changed by another process is read again.
        static readonly Dictionary<string, Tuple<Db, DateTime, long>> open = new Dictionary<string, Tuple<Db, DateTime, long>>(StringComparer.OrdinalIgnoreCase);

        internal static Db Open(string path)
        {
            lock (open)
            {
                var fi = new FileInfo(path);
                if (open.TryGetValue(path, out var o) && o.Item2 == fi.LastWriteTimeUtc && o.Item3 == fi.Length) return o.Item1;
                Db db = JsonConvert.DeserializeObject<Db>(File.ReadAllText(path), settings) ?? new Db();
                open[path] = Tuple.Create(db, fi.LastWriteTimeUtc, fi.Length);
                return db;
            }
        }

        internal static void Save(Db db, string path)
        {
            lock (open)
            {
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(db, settings));
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
                var fi = new FileInfo(path);
                open[path] = Tuple.Create(db, fi.LastWriteTimeUtc, fi.Length);
            }
        }

        // The kind of value a field type holds: D date, N whole number, M decimal, B yes/no, S text.
        internal static char Kind(FieldDataType t)
        {
            switch (t)
            {
                case FieldDataType.Date: case FieldDataType.DateTime: case FieldDataType.Time: case FieldDataType.AnnualEvent: return 'D';
                case FieldDataType.Number: return 'N';
                case FieldDataType.Decimal: case FieldDataType.Currency: case FieldDataType.Percentage: return 'M';
                case FieldDataType.YesNo: return 'B';
                default: return 'S';
            }
        }

        internal static object Typed(JToken t, FieldDataType type)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            switch (Kind(type))
            {
                case 'D': return ToDate(t.Type == JTokenType.String ? (string)t : t.ToString());
                case 'N': return t.Type == JTokenType.String ? (int.TryParse((string)t, out int i) ? (object)i : null) : (int)t;
                case 'M': return t.Type == JTokenType.String ? (decimal.TryParse((string)t, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal d) ? (object)d : null) : (decimal)t;
                case 'B': return t.Type == JTokenType.Boolean ? (bool)t : IsTrue(t.ToString());
                default: return t.Type == JTokenType.String ? (string)t : t.ToString();
            }
        }

        internal static JToken ToToken(object v, FieldDataType type)
        {
            if (v == null || v is DBNull) return null;
            char k = Kind(type);
            if (k != 'S' && v is string s && s.Trim() == "") return null;
            switch (k)
            {
                case 'D':
                    object d = v is DateTimeOffset o ? o.LocalDateTime : v is DateTime ? v : ToDate(v.ToString());
                    return d == null ? null : new JValue(FromDate((DateTime)d));
                case 'N': return new JValue(Convert.ToInt32(v is string ? decimal.Parse((string)v) : v));
                case 'M': return new JValue(Convert.ToDecimal(v));
                case 'B': return new JValue(v is bool ? (bool)v : IsTrue(v.ToString()));
                default: return new JValue(v.ToString());
            }
        }

        internal static bool IsTrue(string s) => new[] { "true", "yes", "y", "1", "on", "checked", "t" }.Contains((s ?? "").Trim().ToLowerInvariant());

        internal static string FromDate(DateTime d) => d.ToString("yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", CultureInfo.InvariantCulture);

        internal static object ToDate(string s)
        {
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime d)) return d;
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
            return null;
        }

        // A plain value of a JSON token (whole numbers as int, dates left as text).
        internal static object Plain(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Integer) return (int)(long)t;
            return ((JValue)t).Value;
        }

        // One comparison of a lookup or filter. op is the canonical operator number (see OperatorEnum).
        internal static bool Compare(object field, int op, object crit)
        {
            bool has = field != null && field.ToString() != "";
            if (op == 9) return has;
            if (op == 10) return !has;
            if (crit is Lookups.ValueEnum) return has;
            if (crit is System.Collections.IEnumerable list && !(crit is string))
            {
                foreach (var c in list) if (Compare(field, 0, c)) return true;
                return false;
            }
            if (!has) return op == 0 ? (crit == null || crit.ToString() == "") : op == 1 && crit != null && crit.ToString() != "";
            int cmp;
            if (field is DateTime fd)
            {
                object cd = crit is DateTime ? crit : crit is DateTimeOffset o ? o.LocalDateTime : crit == null ? null : ToDate(crit.ToString());
                if (cd == null) return false;
                DateTime c = (DateTime)cd;
                if (crit is string cs && cs.IndexOf(':') < 0) { fd = fd.Date; c = c.Date; }
                cmp = fd.CompareTo(c);
            }
            else if (field is int || field is decimal || field is long || field is double)
            {
                if (!decimal.TryParse(Convert.ToString(crit is bool b ? (b ? 1 : 0) : crit, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal c)) return false;
                cmp = Convert.ToDecimal(field).CompareTo(c);
            }
            else if (field is bool fb)
                cmp = fb == (crit is bool cb ? cb : IsTrue(crit?.ToString())) ? 0 : 1;
            else
            {
                string fs = field.ToString(), cs2 = crit?.ToString() ?? "";
                if (op == 6) return fs.IndexOf(cs2, StringComparison.OrdinalIgnoreCase) >= 0;
                if (op == 7) return fs.StartsWith(cs2, StringComparison.OrdinalIgnoreCase);
                if (op == 8) return fs.EndsWith(cs2, StringComparison.OrdinalIgnoreCase);
                cmp = string.Compare(fs, cs2, StringComparison.OrdinalIgnoreCase);
            }
            switch (op)
            {
                case 0: return cmp == 0;
                case 1: return cmp != 0;
                case 2: return cmp > 0;
                case 3: return cmp >= 0;
                case 4: return cmp < 0;
                case 5: return cmp <= 0;
                default: return cmp == 0;
            }
        }
    }
}
