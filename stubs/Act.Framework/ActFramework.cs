// Stands in for the CRM's .NET SDK (Act.Framework): the framework object, its log-on and the
// lookups, filters and sorts that every manager shares.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Act.Framework.Activities;
using Act.Framework.ActivitySeries;
using Act.Framework.Associations;
using Act.Framework.CalendarDelegates;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.Lookups;
using Act.Framework.MutableEntities;
using Act.Framework.Notes;
using Act.Framework.Opportunities;
using Act.Framework.Phones;
using Act.Framework.PickLists;
using Act.Framework.Roles;
using Act.Framework.SupplementalFiles;
using Act.Framework.Teams;
using Act.Framework.Users;
using Act.Shared.Collections;
using Newtonsoft.Json.Linq;

namespace Act.Framework
{
    public enum RecordType { Contact, Company, Group, Opportunity, OpportunityProduct, clsCompanies = Company }
    public enum DatabaseLockReason { SchemaChange }
    public enum LogonTrack { Lite }

    public class NotLoggedOnException : Exception
    {
        public NotLoggedOnException() : base("Not logged on to a database.") { }
    }

    /// <summary>
    /// The database argument of LogOn names the JSON file (".json" is added when the name has no
    /// file of its own); a relative name is taken from the current folder. The host is kept only
    /// as CurrentHost.
    /// </summary>
    public class ActFramework
    {
        internal Db db;
        internal string path;
        internal UserDef user;
        static readonly Dictionary<string, List<ActFramework>> sessions = new Dictionary<string, List<ActFramework>>(StringComparer.OrdinalIgnoreCase);

        public ActFramework()
        {
            Activities = new ActivityManager(this); ActivitySeries = new ActivitySeriesManager(this);
            Associations = new AssociationsManager(this); CalendarDelegates = new CalendarDelegateManager(this);
            Companies = new CompanyManager(this); Contacts = new ContactManager(this); CustomEntities = new CustomEntityManager(this);
            Fields = new FieldDescriptorManager(this); Groups = new GroupManager(this); Histories = new HistoryManager(this);
            Lookups = new LookupManager(this); Notes = new NoteManager(this); Opportunities = new OpportunityManager(this);
            PhoneManager = new PhoneManager(this); PickLists = new PickListManager(this); Products = new ProductManager(this);
            Roles = new RoleManager(this); StageManager = new StageManager(this); SupplementalFileManager = new SupplementalFileManager(this);
            Teams = new TeamManager(this); Users = new UserManager(this); Database = new DatabaseManager(this);
        }

        public void LogOn(string userName, string password, string host, string database)
        {
            string file = database ?? "";
            if (!File.Exists(file) && File.Exists(file + ".json")) file += ".json";
            if (!File.Exists(file)) throw new FileNotFoundException("Database not found: " + database, database);
            if (Database.IsLocked(Path.GetFullPath(file))) throw new InvalidOperationException("The database " + database + " is locked for a schema change.");
            Db d = Store.Open(Path.GetFullPath(file));
            UserDef u = d.users.FirstOrDefault(x => string.Equals(x.login, userName, StringComparison.OrdinalIgnoreCase));
            if (u == null || (u.password ?? "") != (password ?? ""))
                throw new UnauthorizedAccessException("The user name or password is not valid for database " + database + ".");
            path = Path.GetFullPath(file); db = d; user = u; CurrentDatabase = database; CurrentHost = host;
            lock (sessions) { if (!sessions.ContainsKey(path)) sessions[path] = new List<ActFramework>(); sessions[path].Add(this); }
        }

        // The long form the version-check-free log-on calls by name.
        internal void LogOn(string userName, string password, string application, string host, string database,
            bool a, bool b, bool c, bool d, bool e, LogonTrack track) => LogOn(userName, password, host, database);

        public void LogOff()
        {
            if (path != null) lock (sessions) sessions[path].Remove(this);
            db = null; user = null; path = null;
        }

        public bool IsLoggedOn => db != null;
        public string CurrentDatabase { get; private set; }
        public string CurrentHost { get; private set; }
        public User CurrentUser => new User(this, Check().users.First(x => x.id == user.id));

        public ActivityManager Activities { get; }
        public ActivitySeriesManager ActivitySeries { get; }
        public AssociationsManager Associations { get; }
        public CalendarDelegateManager CalendarDelegates { get; }
        public CompanyManager Companies { get; }
        public ContactManager Contacts { get; }
        public CustomEntityManager CustomEntities { get; }
        public FieldDescriptorManager Fields { get; }
        public GroupManager Groups { get; }
        public HistoryManager Histories { get; }
        public HistoryManager HistoryManager => Histories;
        public LookupManager Lookups { get; }
        public NoteManager Notes { get; }
        public OpportunityManager Opportunities { get; }
        public PhoneManager PhoneManager { get; }
        public PhoneManager Phones => PhoneManager;
        public PickListManager PickLists { get; }
        public PickListManager PickListManager => PickLists;
        public PickListManager Pick => PickLists;
        public ProductManager Products { get; }
        public RoleManager Roles { get; }
        public StageManager StageManager { get; }
        public SupplementalFileManager SupplementalFileManager { get; }
        public TeamManager Teams { get; }
        public UserManager Users { get; }
        public DatabaseManager Database { get; }

        public FieldDescriptorCollection GetDescriptors(RecordType type) =>
            new FieldDescriptorCollection(Check().Fields(Kind(type)).Select(d => new FieldDescriptor(this, d, Kind(type))));

        internal static string Kind(RecordType t) => t == RecordType.Company ? "Company" : t.ToString();

        internal Db Check() => db == null ? throw new NotLoggedOnException() : (db = Store.Open(path));

        internal void Save() => Store.Save(Check(), path);

        internal int SessionCount => path == null ? 0 : sessions[path].Count;
        internal IEnumerable<string> SessionUsers => path == null ? new string[0] : sessions[path].Where(s => s.user != null).Select(s => s.user.displayName ?? s.user.login);

        // Records of one kind, as entities, found and ordered.
        internal IEnumerable<Rec> Recs(string kind) => Check().Recs(kind);

        internal Rec Find(string kind, Guid id) => Recs(kind).FirstOrDefault(r => r.id == id);

        internal T Wrap<T>(string kind, Rec r) where T : MutableEntity
        {
            T e = (T)Activator.CreateInstance(typeof(T), true);
            e.Init(this, kind, r.Clone(), false);
            return e;
        }

        internal L List<L, T>(string kind, IEnumerable<Rec> recs, SortCriteria[] sort) where L : MutableEntityList, new() where T : MutableEntity
        {
            var l = new L();
            foreach (Rec r in Sort(recs, sort)) l.items.Add(Wrap<T>(kind, r));
            return l;
        }

        internal L ById<L, T>(string kind, SortCriteria[] sort, IEnumerable<Guid> ids) where L : MutableEntityList, new() where T : MutableEntity
        {
            var set = new HashSet<Guid>(ids ?? new Guid[0]);
            return List<L, T>(kind, Recs(kind).Where(r => set.Contains(r.id)), sort);
        }

        internal static L ListOf<L>(IEnumerable<MutableEntity> items) where L : MutableEntityList, new()
        {
            var l = new L();
            if (items != null) l.items.AddRange(items);
            return l;
        }

        // The value a descriptor reads from a stored record.
        internal static object ValueOf(object descriptor, Rec r)
        {
            switch (descriptor)
            {
                case ComponentModel.DBFieldDescriptor m: return Store.Typed(r.f[m.def.name], m.def.Type);
                case KeyFieldDescriptor k: return Store.Typed(r.f[k.Key], k.Type) ?? (k.Type == FieldDataType.YesNo ? (object)false : null);
                case null: return null;
                default: throw new ArgumentException("Unknown field descriptor " + descriptor.GetType().Name);
            }
        }

        internal static IEnumerable<Rec> Sort(IEnumerable<Rec> recs, SortCriteria[] sort)
        {
            var list = recs.ToList();
            if (sort == null || sort.Length == 0) return list;
            IOrderedEnumerable<Rec> o = null;
            foreach (SortCriteria s in sort.Where(x => x != null))
            {
                Func<Rec, object> key = r => ValueOf(s.Descriptor, r);
                bool desc = s.Direction == ListSortDirection.Descending;
                o = o == null ? (desc ? list.OrderByDescending(key, ValueComparer.Instance) : list.OrderBy(key, ValueComparer.Instance))
                              : (desc ? o.ThenByDescending(key, ValueComparer.Instance) : o.ThenBy(key, ValueComparer.Instance));
            }
            return (IEnumerable<Rec>)o ?? list;
        }

        internal static bool Test(object criteria, Rec r)
        {
            switch (criteria)
            {
                case null: return true;
                case ComparisonFilterCriteria c: return Store.Compare(ValueOf(c.Descriptor, r), (int)c.Op, c.Value);
                case InFilterCriteria c: return Store.Compare(ValueOf(c.Descriptor, r), 0, c.Values);
                case DateFilterCriteria c:
                    object v = ValueOf(c.Descriptor, r);
                    return Store.Compare(v, 3, c.From) && Store.Compare(v, 5, c.To);
                case FilterClause c: return c.Connector == FilterClause.LogicalConnector.OR ? c.Items.Any(x => Test(x, r)) : c.Items.All(x => Test(x, r));
                default: throw new ArgumentException("Unknown filter " + criteria.GetType().Name);
            }
        }

        internal static bool TestAll(IEnumerable filters, Rec r) => filters == null || filters.Cast<object>().All(f => Test(f, r));

        // Lookup criteria, read left to right: "And" binds before "Or", brackets group.
        internal static bool Evaluate(Criteria[] criteria, Rec r)
        {
            var tokens = new List<object>();
            for (int i = 0; i < criteria.Length; i++)
            {
                Criteria c = criteria[i];
                for (int p = 0; p < c.OpenBrackets; p++) tokens.Add("(");
                tokens.Add(Store.Compare(ValueOf(c.Column?.Descriptor, r), (int)c.Operator, c.Value));
                for (int p = 0; p < c.CloseBrackets; p++) tokens.Add(")");
                if (i < criteria.Length - 1) tokens.Add(c.LogicalOperator == LogicalOperator.Or ? "|" : "&");
            }
            int pos = 0;
            return tokens.Count == 0 || Or(tokens, ref pos);
        }

        static bool Or(List<object> t, ref int pos)
        {
            bool v = And(t, ref pos);
            while (pos < t.Count && "|".Equals(t[pos])) { pos++; v = And(t, ref pos) | v; }
            return v;
        }

        static bool And(List<object> t, ref int pos)
        {
            bool v = Atom(t, ref pos);
            while (pos < t.Count && "&".Equals(t[pos])) { pos++; v = Atom(t, ref pos) & v; }
            return v;
        }

        static bool Atom(List<object> t, ref int pos)
        {
            if (pos >= t.Count) return true;
            if ("(".Equals(t[pos]))
            {
                pos++;
                bool v = Or(t, ref pos);
                if (pos < t.Count && ")".Equals(t[pos])) pos++;
                return v;
            }
            return t[pos++] is bool b && b;
        }

        internal class ValueComparer : IComparer<object>
        {
            internal static readonly ValueComparer Instance = new ValueComparer();
            public int Compare(object x, object y)
            {
                if (x == null || y == null) return x == null ? (y == null ? 0 : -1) : 1;
                if (x.GetType() == y.GetType() && x is IComparable c) return x is string ? string.Compare((string)x, (string)y, StringComparison.OrdinalIgnoreCase) : c.CompareTo(y);
                return string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>
    /// The open database: its version and who else has it open in this process.
    /// </summary>
    public class ActDatabase
    {
        readonly ActFramework fw;
        public ActDatabase(ActFramework framework) { fw = framework; }
        public Version Version => new Version(fw.Check().version ?? "0.0");
        public bool CanLockImmediately => fw.SessionCount <= 1;
        public string LoggedInUserNames => string.Join(", ", fw.SessionUsers);
    }

    public interface IFilterCriteria { }

    public class ComparisonFilterCriteria : IFilterCriteria
    {
        public enum Operation { EqualTo = 0, opEqualTo = 0, NotEqualTo = 1, GreaterThan = 2, LessThan = 4, Contains = 6 }
        internal object Descriptor, Value;
        internal Operation Op;
        public ComparisonFilterCriteria(object fieldDescriptor, Operation operation, object value) { Descriptor = fieldDescriptor; Op = operation; Value = value; }
    }

    public class InFilterCriteria : IFilterCriteria
    {
        internal object Descriptor; internal Array Values;
        public InFilterCriteria(object fieldDescriptor, Array values) { Descriptor = fieldDescriptor; Values = values; }
    }

    public class DateFilterCriteria : IFilterCriteria
    {
        internal object Descriptor; internal DateTime From, To;
        public DateFilterCriteria(object fieldDescriptor, DateTime from, DateTime to) { Descriptor = fieldDescriptor; From = from; To = to; }
    }

    public class FilterClause : IFilterCriteria
    {
        public enum LogicalConnector { AND, OR }
        internal IFilterCriteria[] Items; internal LogicalConnector Connector;
        public FilterClause(IFilterCriteria[] criteria, LogicalConnector connector) { Items = criteria ?? new IFilterCriteria[0]; Connector = connector; }
    }

    /// <summary>
    /// A descriptor of a fixed field of histories, activities and notes.
    /// </summary>
    public abstract class KeyFieldDescriptor
    {
        internal string Key; internal FieldDataType Type;
        internal KeyFieldDescriptor(string key)
        {
            Key = key;
            Type = key.EndsWith("Date") || key.EndsWith("Time") ? FieldDataType.DateTime : key.EndsWith("ID") ? FieldDataType.Number
                 : key.StartsWith("Is") ? FieldDataType.YesNo : FieldDataType.Character;
        }
    }
}
