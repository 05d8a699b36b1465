// Stands in for the CRM's .NET SDK (Act.Framework): records (contacts, companies, groups,
// opportunities, custom-table records), their lists, field descriptors and managers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Opportunities;
using Act.Framework.Phones;
using Act.Framework.Users;
using Act.Shared.Collections;
using Newtonsoft.Json.Linq;

namespace Act.Framework.MutableEntities
{
    public enum AccessType { Public, Private, Limited }
    public enum AccessorType { User, Team }

    public class Accessor
    {
        public static readonly Accessor Empty = new Accessor(AccessorType.User, Guid.Empty, "");
        internal Guid Id;
        internal Accessor(AccessorType type, Guid id, string name) { AccessorType = type; Id = id; Name = name; }
        public AccessorType AccessorType { get; }
        public string Name { get; }
    }

    /// <summary>
    /// The text values read as "true" by yes/no fields.
    /// </summary>
    public static class EmailValidation
    {
        public const string TRUE_LOWER = "true", TRUE_MIXED = "True", TRUE_UPPER = "TRUE", TRUE_CAPS = "Yes", TRUE_1 = "1", TRUE_2 = "yes", TRUE_3 = "y";
    }

    public abstract class MutableEntity
    {
        internal ActFramework fw;
        internal string kind;
        internal Rec rec;
        internal bool isNew;

        internal void Init(ActFramework framework, string k, Rec r, bool created) { fw = framework; kind = k; rec = r; isNew = created; }

        public Guid ID => rec.id;
        public Guid RecordManagerID => Guid.TryParse((string)rec.f["RecordManagerID"], out Guid g) ? g : Guid.Empty;
        public void SetRecordManager(User user) => rec.f["RecordManagerID"] = user?.ID.ToString();

        internal FieldDef Def(string column) => fw.Check().Fields(kind).FirstOrDefault(d => string.Equals(d.Column, column, StringComparison.OrdinalIgnoreCase));
        internal object Get(FieldDef d) => Store.Typed(rec.f[d.name], d.Type);
        internal void Set(FieldDef d, object v) { JToken t = Store.ToToken(v, d.Type); if (t == null) rec.f.Remove(d.name); else rec.f[d.name] = t; }
        internal object Prop(string column, FieldDataType type) { var d = Def(column); return d != null ? Get(d) : Store.Typed(rec.f[column], type); }
        internal void Prop(string column, FieldDataType type, object v) => Set(Def(column) ?? new FieldDef { name = column, type = type.ToString() }, v);
        internal string Text(string column) => (string)Prop(column, FieldDataType.Character);

        internal IEnumerable<Rec> Linked(string other) => fw.Recs(other).Where(r => rec.Links(other).Contains(r.id));

        public virtual void Update()
        {
            DateTime now = DateTime.Now;
            Prop("EditDate", FieldDataType.DateTime, now);
            if (isNew)
            {
                Prop("CreateDate", FieldDataType.DateTime, now);
                if (rec.f["RecordManagerID"] == null && fw.user != null) rec.f["RecordManagerID"] = fw.user.id.ToString();
            }
            List<Rec> all = fw.Check().Recs(kind);
            int i = all.FindIndex(r => r.id == rec.id);
            if (i >= 0) all[i] = rec.Clone(); else all.Add(rec.Clone());
            isNew = false;
            fw.Save();
        }
    }

    public class MutableEntityList : IEnumerable
    {
        internal readonly List<MutableEntity> items = new List<MutableEntity>();
        public int Count => items.Count;
        public MutableEntity this[int index] => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class MutableEntityFieldDescriptor : DBFieldDescriptor
    {
        internal MutableEntityFieldDescriptor(ActFramework fw, string kind, FieldDef def) : base(fw, kind, def) { }
        public FieldDataType ACTFieldType => def.Type;
        public FieldDataType FieldType => def.Type;
        public string VariableName => def.name;

        internal static MutableEntityFieldDescriptor Make(ActFramework fw, string kind, FieldDef d)
        {
            switch (kind)
            {
                case "Contact": return new ContactFieldDescriptor(fw, kind, d);
                case "Company": return new CompanyFieldDescriptor(fw, kind, d);
                case "Group": return new GroupFieldDescriptor(fw, kind, d);
                case "Opportunity": return new MutableEntityFieldDescriptor(fw, kind, d);
                default: return new CustomEntityFieldDescriptor(fw, kind, d);
            }
        }
    }

    public abstract class MutableEntityManager
    {
        internal readonly ActFramework fw;
        internal readonly string kind;
        internal MutableEntityManager(ActFramework framework, string k) { fw = framework; kind = k; }

        internal List<FieldDef> Defs => fw.Check().Fields(kind);
        internal T[] Descs<T>(FieldDataType[] types = null) where T : MutableEntityFieldDescriptor =>
            Defs.Where(d => types == null || types.Contains(d.Type)).Select(d => (T)MutableEntityFieldDescriptor.Make(fw, kind, d)).ToArray();
        // Any name of a field: its name, column, display name or "Table.Column"; null when none matches.
        internal T Desc<T>(string name) where T : MutableEntityFieldDescriptor
        {
            FieldDef d = Defs.FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)) ?? Defs.FirstOrDefault(x => x.Is(name));
            return d == null ? null : (T)MutableEntityFieldDescriptor.Make(fw, kind, d);
        }

        public MutableEntityFieldDescriptor[] GetMutableEntityFieldDescriptors() => Descs<MutableEntityFieldDescriptor>();
        public MutableEntityFieldDescriptor[] GetMutableEntityFieldDescriptors(FieldDataType[] types) => Descs<MutableEntityFieldDescriptor>(types);

        public Accessor[] GetAccessors()
        {
            Db db = fw.Check();
            return db.users.Select(u => new Accessor(AccessorType.User, u.id, u.login))
                .Concat(db.teams.Select(t => new Accessor(AccessorType.Team, t.id, t.name))).ToArray();
        }

        public Accessor[] GetAccessors(Guid[] ids) => GetAccessors().Where(a => ids != null && ids.Contains(a.Id)).ToArray();

        internal T Create<T>() where T : MutableEntity
        {
            T e = (T)Activator.CreateInstance(typeof(T), true);
            e.Init(fw, kind, new Rec { id = Guid.NewGuid() }, true);
            return e;
        }
    }
}

namespace Act.Framework.ComponentModel
{
    public enum AggregationType { Self, Full }

    public class AllowEmptyFieldAttribute : Attribute
    {
        public AllowEmptyFieldAttribute(bool allowEmpty) { AllowEmpty = allowEmpty; }
        public bool AllowEmpty { get; }
    }

    public class DefaultFieldValueAttribute : Attribute
    {
        public DefaultFieldValueAttribute(object value) { Value = value; }
        public object Value { get; }
        public object DefaultValue => Value;
    }

    public class StringSizeAttribute : Attribute
    {
        public StringSizeAttribute(int size) { Size = size; }
        public int Size { get; }
    }

    /// <summary>
    /// A field of a record type, read and written on its records.
    /// </summary>
    public class DBFieldDescriptor : PropertyDescriptor
    {
        internal readonly ActFramework fw;
        internal readonly string kind;
        internal readonly FieldDef def;

        internal DBFieldDescriptor(ActFramework framework, string k, FieldDef d) : base(d.name, Attrs(d))
        {
            fw = framework; kind = k; def = d;
        }

        static Attribute[] Attrs(FieldDef d)
        {
            var a = new List<Attribute> { new AllowEmptyFieldAttribute(d.allowEmpty) };
            if (Store.Kind(d.Type) == 'S') a.Add(new StringSizeAttribute(d.length > 0 ? d.length : 255));
            if (d.defaultValue != null) a.Add(new DefaultFieldValueAttribute(Store.Typed(d.defaultValue, d.Type)));
            return a.ToArray();
        }

        public string ColumnName => def.Column;
        public string TableName => def.table ?? "TBL_" + kind.ToUpperInvariant();
        public override string DisplayName => def.display ?? def.name;
        public override bool IsReadOnly => def.readOnly;
        public override Type ComponentType => typeof(MutableEntities.MutableEntity);
        public override Type PropertyType
        {
            get
            {
                switch (Store.Kind(def.Type)) { case 'D': return typeof(DateTime); case 'N': return typeof(int); case 'M': return typeof(decimal); case 'B': return typeof(bool); default: return typeof(string); }
            }
        }
        public override object GetValue(object component) => ((MutableEntities.MutableEntity)component).Get(def);
        public override void SetValue(object component, object value) => ((MutableEntities.MutableEntity)component).Set(def, value);
        public override bool CanResetValue(object component) => false;
        public override void ResetValue(object component) { }
        public override bool ShouldSerializeValue(object component) => false;
        public override bool Equals(object obj) => obj is DBFieldDescriptor o && o.kind == kind && o.def.name == def.name;
        public override int GetHashCode() => (kind + "." + def.name).GetHashCode();
    }
}

namespace Act.Framework.Contacts
{
    using Act.Framework.MutableEntities;

    public class Contact : MutableEntity
    {
        internal Contact() { }
        public string FirstName { get => Text("FIRSTNAME"); set => Prop("FIRSTNAME", FieldDataType.Character, value); }
        public string LastName { get => Text("LASTNAME"); set => Prop("LASTNAME", FieldDataType.Character, value); }
        public string FullName
        {
            get { string n = Text("CONTACTNAME"); return !string.IsNullOrEmpty(n) ? n : ((FirstName ?? "") + " " + (LastName ?? "")).Trim(); }
            set
            {
                Prop("CONTACTNAME", FieldDataType.Character, value);
                string[] parts = (value ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                FirstName = parts.Length > 0 ? parts[0] : "";
                LastName = parts.Length > 1 ? parts[parts.Length - 1] : "";
            }
        }
        public string Company { get => Text("COMPANYNAME"); set => Prop("COMPANYNAME", FieldDataType.Character, value); }
        public DateTimeOffset LastModified => Prop("EditDate", FieldDataType.DateTime) is DateTime d ? new DateTimeOffset(d) : DateTimeOffset.MinValue;
        public Guid CompanyID => rec.company ?? Guid.Empty;
        public AccessType AccessType { get => rec.access == null ? AccessType.Public : (AccessType)Enum.Parse(typeof(AccessType), rec.access); set => rec.access = value.ToString(); }
        public bool IsLimitedAccess() => AccessType != AccessType.Public;
        public CompanyList GetLinkedCompany() => fw.ById<CompanyList, Company>("Company", null, rec.company.HasValue ? new[] { rec.company.Value } : null);
        public void SetCompanyLink(Company company) => rec.company = company?.ID;
    }

    public class ContactList : MutableEntityList
    {
        public new Contact this[int index] => (Contact)items[index];
        public bool Contains(Contact contact) => contact != null && items.Any(c => c.ID == contact.ID);
    }

    public class ContactFieldDescriptor : MutableEntityFieldDescriptor
    {
        internal ContactFieldDescriptor(ActFramework fw, string kind, FieldDef def) : base(fw, kind, def) { }
    }

    public class ContactManager : MutableEntityManager
    {
        internal ContactManager(ActFramework fw) : base(fw, "Contact") { }
        public Contact CreateContact() => Create<Contact>();
        public ContactList GetContacts(SortCriteria[] sort) => fw.List<ContactList, Contact>(kind, fw.Recs(kind), sort);
        public ContactList GetContacts(SortCriteria[] sort, Guid[] ids) => GetContactsByID(sort, ids);
        public ContactList GetContactsByID(SortCriteria[] sort, Guid[] ids) => fw.ById<ContactList, Contact>(kind, sort, ids);
        public ContactList GetContactAsContactList(Contact contact) => ActFramework.ListOf<ContactList>(contact == null ? null : new[] { contact });
        public ContactList GetContactsUsers(SortCriteria[] sort) => GetContactsByID(sort, fw.Check().users.Where(u => u.contactId.HasValue).Select(u => u.contactId.Value).ToArray());
        public ContactFieldDescriptor GetContactFieldDescriptor(string name) => Desc<ContactFieldDescriptor>(name);
        public ContactFieldDescriptor GetContactFieldDescriptor(string name, bool byColumn) => Desc<ContactFieldDescriptor>(name);
        public ContactFieldDescriptor[] GetContactFieldDescriptors() => Descs<ContactFieldDescriptor>();
        public ContactFieldDescriptor[] GetContactFieldDescriptors(FieldDataType[] types) => Descs<ContactFieldDescriptor>(types);
        public ContactFieldDescriptor[] GetSecondaryContactFieldDescriptors() => fw.Check().Fields("SecondaryContact").Select(d => new ContactFieldDescriptor(fw, "SecondaryContact", d)).ToArray();
        public Company GetLinkedCompany(Contact contact) { CompanyList l = contact.GetLinkedCompany(); return l.Count > 0 ? l[0] : null; }
        public void SetAccessors(Contact contact, Accessor[] accessors) { contact.rec.accessors = accessors?.Select(a => a.Id).ToList(); contact.AccessType = AccessType.Limited; contact.Update(); }
    }
}

namespace Act.Framework.Companies
{
    using Act.Framework.MutableEntities;

    public class Company : MutableEntity
    {
        internal Company() { }
        public string Name { get => Text("NAME"); set => Prop("NAME", FieldDataType.Character, value); }
        public ContactList GetContacts(SortCriteria[] sort) => fw.List<ContactList, Contact>("Contact", fw.Recs("Contact").Where(r => r.company == ID), sort);
    }

    public class CompanyList : MutableEntityList
    {
        public new Company this[int index] => (Company)items[index];
    }

    public class CompanyFieldDescriptor : MutableEntityFieldDescriptor
    {
        internal CompanyFieldDescriptor(ActFramework fw, string kind, FieldDef def) : base(fw, kind, def) { }
    }

    public class CompanyManager : MutableEntityManager
    {
        internal CompanyManager(ActFramework fw) : base(fw, "Company") { }
        public bool Enabled => fw.Check().companiesEnabled;
        public Company CreateCompany() => Create<Company>();
        public CompanyList GetCompanies(SortCriteria[] sort) => fw.List<CompanyList, Company>(kind, fw.Recs(kind), sort);
        public CompanyList GetCompanies(SortCriteria[] sort, Guid[] ids) => GetCompaniesByID(sort, ids);
        public CompanyList GetCompaniesByID(SortCriteria[] sort, Guid[] ids) => fw.ById<CompanyList, Company>(kind, sort, ids);
        public CompanyList GetCompanyAsCompanyList(Company company) => ActFramework.ListOf<CompanyList>(company == null ? null : new[] { company });
        public CompanyFieldDescriptor GetCompanyFieldDescriptor(string name, FieldNameType nameType) => Desc<CompanyFieldDescriptor>(name);
        public CompanyFieldDescriptor[] GetCompanyFieldDescriptors() => Descs<CompanyFieldDescriptor>();
        public CompanyFieldDescriptor[] GetCompanyFieldDescriptors(FieldDataType[] types) => Descs<CompanyFieldDescriptor>(types);
    }
}

namespace Act.Framework.Groups
{
    using Act.Framework.MutableEntities;

    public class Group : MutableEntity
    {
        internal Group() { }
        public string Name { get => Text("NAME"); set => Prop("NAME", FieldDataType.Character, value); }
        public bool HasSubGroups => fw.Recs("Group").Any(r => r.parent == ID);
        public void SetParent(Group parent) => rec.parent = parent?.ID;
        public ContactList GetContacts(SortCriteria[] sort) => fw.List<ContactList, Contact>("Contact", Linked("Contact"), sort);
    }

    public class GroupList : MutableEntityList
    {
        public new Group this[int index] => (Group)items[index];
    }

    public class GroupFieldDescriptor : MutableEntityFieldDescriptor
    {
        internal GroupFieldDescriptor(ActFramework fw, string kind, FieldDef def) : base(fw, kind, def) { }
    }

    public class GroupManager : MutableEntityManager
    {
        internal GroupManager(ActFramework fw) : base(fw, "Group") { }
        public Group CreateGroup() => Create<Group>();
        public GroupList GetGroups(SortCriteria[] sort) => fw.List<GroupList, Group>(kind, fw.Recs(kind), sort);
        public GroupList GetGroupsByID(SortCriteria[] sort, Guid[] ids) => fw.ById<GroupList, Group>(kind, sort, ids);
        public GroupList GetGroupAsGroupList(Group group) => ActFramework.ListOf<GroupList>(group == null ? null : new[] { group });
        public GroupList GetGroupsByStaticContact(Contact contact, SortCriteria[] sort) => fw.List<GroupList, Group>(kind, fw.Recs(kind).Where(r => r.contacts != null && r.contacts.Contains(contact.ID)), sort);
        public GroupList GetSubGroups(Group parent, SortCriteria[] sort) => fw.List<GroupList, Group>(kind, fw.Recs(kind).Where(r => r.parent == parent.ID), sort);
        public GroupFieldDescriptor GetGroupFieldDescriptor(string name) => Desc<GroupFieldDescriptor>(name);
        public GroupFieldDescriptor[] GetGroupFieldDescriptors() => Descs<GroupFieldDescriptor>();
    }
}

namespace Act.Framework.Opportunities
{
    using Act.Framework.MutableEntities;

    public enum OpportunityStatus { Open = 0, Lost = 1, Pending = 2, Won = 3 }

    public class Opportunity : MutableEntity
    {
        internal Opportunity() { }
        public OpportunityStatus Status { get => (OpportunityStatus)((int?)Prop("STATUS", FieldDataType.Number) ?? 0); set => Prop("STATUS", FieldDataType.Number, (int)value); }
        public Stage Stage
        {
            get
            {
                string p = Text("PROCESS"), s = Text("STAGE");
                return fw.StageManager.ActiveProcesses.Where(x => p == null || x.Name == p).SelectMany(x => x.Stages).FirstOrDefault(x => x.Name == s);
            }
            set { Prop("PROCESS", FieldDataType.Character, value?.process); Prop("STAGE", FieldDataType.Character, value?.Name); }
        }
        public object User1 { get => Prop("USER1", FieldDataType.Character); set => Prop("USER1", FieldDataType.Character, value); }
        public object User2 { get => Prop("USER2", FieldDataType.Character); set => Prop("USER2", FieldDataType.Character, value); }
        public object User3 { get => Prop("USER3", FieldDataType.Character); set => Prop("USER3", FieldDataType.Character, value); }
        public object User4 { get => Prop("USER4", FieldDataType.Character); set => Prop("USER4", FieldDataType.Character, value); }
        public object User5 { get => Prop("USER5", FieldDataType.Character); set => Prop("USER5", FieldDataType.Character, value); }
        public object User6 { get => Prop("USER6", FieldDataType.Character); set => Prop("USER6", FieldDataType.Character, value); }
        public object User7 { get => Prop("USER7", FieldDataType.Character); set => Prop("USER7", FieldDataType.Character, value); }
        public object User8 { get => Prop("USER8", FieldDataType.Character); set => Prop("USER8", FieldDataType.Character, value); }
        public ContactList GetContacts(SortCriteria[] sort) => fw.List<ContactList, Contact>("Contact", Linked("Contact"), sort);
        public CompanyList GetCompanies(SortCriteria[] sort) => fw.List<CompanyList, Company>("Company", Linked("Company"), sort);
        public GroupList GetGroups(SortCriteria[] sort) => fw.List<GroupList, Group>("Group", Linked("Group"), sort);
        public CustomEntities.CustomEntityList<OpportunityProduct> GetProducts(SortCriteria[] sort) =>
            fw.List<CustomEntities.CustomEntityList<OpportunityProduct>, OpportunityProduct>("OpportunityProduct", fw.Recs("OpportunityProduct").Where(r => r.Links("Opportunity").Contains(ID)), sort);
    }

    public class OpportunityList : MutableEntityList
    {
        public new Opportunity this[int index] => (Opportunity)items[index];
    }

    public class OpportunityManager : MutableEntityManager
    {
        internal OpportunityManager(ActFramework fw) : base(fw, "Opportunity") { }
        public bool Enabled => fw.Check().opportunitiesEnabled;
        public OpportunityList GetOpportunitiesByID(SortCriteria[] sort, Guid[] ids) => fw.ById<OpportunityList, Opportunity>(kind, sort, ids);
        public OpportunityList GetOpportunityAsOpportunityList(Opportunity opportunity) => ActFramework.ListOf<OpportunityList>(opportunity == null ? null : new[] { opportunity });
        public MutableEntityFieldDescriptor GetOpportunityFieldDescriptor(string name, FieldNameType nameType) => Desc<MutableEntityFieldDescriptor>(name);
    }

    /// <summary>
    /// A product line of an opportunity: a record of the "OpportunityProduct" table.
    /// </summary>
    public class OpportunityProduct : CustomEntities.CustomSubEntity
    {
        internal OpportunityProduct() { }
        public string Name { get => Text("NAME"); set => Prop("NAME", FieldDataType.Character, value); }
        public string ItemNumber { get => Text("ITEMNUMBER"); set => Prop("ITEMNUMBER", FieldDataType.Character, value); }
        public decimal Cost { get => Dec("COST"); set => Prop("COST", FieldDataType.Currency, value); }
        public decimal Price { get => Dec("PRICE"); set => Prop("PRICE", FieldDataType.Currency, value); }
        public decimal Quantity { get => Dec("QUANTITY"); set => Prop("QUANTITY", FieldDataType.Decimal, value); }
        /// <summary>
        /// The discount in percent; the discounted price follows from it.
        /// </summary>
        public decimal Discount { get => Dec("DISCOUNT"); set => Prop("DISCOUNT", FieldDataType.Decimal, value); }
        public decimal DiscountPrice => Math.Round(Price * (100m - Discount) / 100m, 2);
        public DateTime CreateDate => Prop("CreateDate", FieldDataType.DateTime) as DateTime? ?? DateTime.MinValue;
        decimal Dec(string column) => (decimal?)Prop(column, FieldDataType.Decimal) ?? 0m;
    }

    public class OpportunityProductManager : CustomEntities.CustomSubEntityManager<OpportunityProduct>
    {
        internal OpportunityProductManager(ActFramework fw) : base(fw, "OpportunityProduct") { }
        public DBFieldDescriptor[] GetFieldDescriptors() => Descs<MutableEntityFieldDescriptor>();
    }

    public class Product
    {
        internal ProductDef def;
        internal Product(ProductDef d) { def = d; }
        public string Name => def.name;
        public string ItemNumber => def.itemNumber;
        public decimal Price => def.price;
        public decimal Cost => def.cost;
    }

    public class ProductManager
    {
        readonly ActFramework fw;
        internal ProductManager(ActFramework framework) { fw = framework; OpportunityProductManager = new OpportunityProductManager(fw); }
        public bool Enabled => fw.Check().productsEnabled;
        public OpportunityProductManager OpportunityProductManager { get; }
        public DBFieldDescriptor[] GetFieldDescriptors() => OpportunityProductManager.GetFieldDescriptors();
        public Product GetProductByName(string name) => Wrap(fw.Check().products.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase)));
        public Product GetProductByItemNumber(string itemNumber) => Wrap(fw.Check().products.FirstOrDefault(p => p.itemNumber == itemNumber));
        static Product Wrap(ProductDef d) => d == null ? null : new Product(d);
    }

    public class Stage
    {
        internal string process;
        internal Stage(string p, StageDef d) { process = p; Name = d.name; Number = d.number; }
        public string Name { get; }
        public int Number { get; }
    }

    public class Process
    {
        internal Process(ProcessDef d) { Name = d.name; Stages = d.stages.Select(s => new Stage(d.name, s)).ToArray(); }
        public string Name { get; }
        public Stage[] Stages { get; }
    }

    public class StageManager
    {
        readonly ActFramework fw;
        internal StageManager(ActFramework framework) { fw = framework; }
        public Process[] ActiveProcesses => fw.Check().processes.Select(p => new Process(p)).ToArray();
    }
}

namespace Act.Framework.CustomEntities
{
    using Act.Framework.MutableEntities;

    [Flags]
    public enum ParentEntity { Contact = 1, Company = 2, Group = 4, Opportunity = 8 }

    public class CustomEntityDescriptor
    {
        internal TableDef def;
        internal CustomEntityDescriptor(TableDef d) { def = d; }
        public string Name => def.name;
        public string DisplayName => def.display ?? def.name;
    }

    public class CustomEntityFieldDescriptor : MutableEntityFieldDescriptor
    {
        internal CustomEntityFieldDescriptor(ActFramework fw, string kind, FieldDef def) : base(fw, kind, def) { }
    }

    public class CustomEntityList<T> : MutableEntityList where T : CustomSubEntity
    {
        public new T this[int index] => (T)items[index];
    }

    public class CustomSubEntity : MutableEntity
    {
        internal CustomSubEntity() { }
        public FieldIndexer Fields => new FieldIndexer(this);
        public CompanyList GetCompanies(SortCriteria[] sort) => fw.List<CompanyList, Company>("Company", Linked("Company"), sort);
        public ContactList GetContacts(SortCriteria[] sort) => fw.List<ContactList, Contact>("Contact", Linked("Contact"), sort);
        public void SetCompanies(CompanyList companies) => SetLinks("Company", companies);
        public void SetContacts(ContactList contacts) => SetLinks("Contact", contacts);
        public void SetOpportunities(OpportunityList opportunities) => SetLinks("Opportunity", opportunities);
        public void ClearContacts() => rec.Links("Contact").Clear();
        void SetLinks(string other, MutableEntityList list)
        {
            List<Guid> l = rec.Links(other);
            l.Clear();
            if (list != null) foreach (MutableEntity e in list) l.Add(e.ID);
        }

        public class FieldIndexer
        {
            readonly CustomSubEntity e;
            internal FieldIndexer(CustomSubEntity entity) { e = entity; }
            public object this[string name, FieldNameType nameType]
            {
                get
                {
                    FieldDef d = e.fw.Check().Fields(e.kind).FirstOrDefault(x => x.Is(name)) ?? throw new ArgumentException("No field " + name);
                    return e.Get(d);
                }
            }
        }
    }

    public class CustomSubEntityManager<T> : MutableEntityManager where T : CustomSubEntity
    {
        internal CustomSubEntityManager(ActFramework fw, string table) : base(fw, table) { }

        public T CreateCustomEntity() => Create<T>();
        public void DeleteCustomEntity(T entity)
        {
            fw.Check().Recs(kind).RemoveAll(r => r.id == entity.ID);
            fw.Save();
        }
        public CustomEntityList<T> GetCustomEntities(SortCriteria[] sort) => GetCustomEntities(sort, null);
        public CustomEntityList<T> GetCustomEntities(SortCriteria[] sort, IFilterCriteria[] filter) =>
            fw.List<CustomEntityList<T>, T>(kind, fw.Recs(kind).Where(r => ActFramework.TestAll(filter, r)), sort);
        public CustomEntityList<T> GetCustomEntitiesByID(SortCriteria[] sort, params Guid[] ids) => fw.ById<CustomEntityList<T>, T>(kind, sort, ids);
        public CustomEntityList<T> GetCustomSubEntities(Contact parent, SortCriteria[] sort, IFilterCriteria[] filter) => Children("Contact", parent, sort, filter);
        public CustomEntityList<T> GetCustomSubEntities(Company parent, SortCriteria[] sort, IFilterCriteria[] filter) => Children("Company", parent, sort, filter);
        public CustomEntityList<T> GetCustomSubEntities(Group parent, SortCriteria[] sort, IFilterCriteria[] filter) => Children("Group", parent, sort, filter);
        public CustomEntityList<T> GetCustomSubEntities(Opportunity parent, SortCriteria[] sort, IFilterCriteria[] filter) => Children("Opportunity", parent, sort, filter);
        CustomEntityList<T> Children(string other, MutableEntity parent, SortCriteria[] sort, IFilterCriteria[] filter) =>
            fw.List<CustomEntityList<T>, T>(kind, fw.Recs(kind).Where(r => r.Links(other).Contains(parent.ID) && ActFramework.TestAll(filter, r)), sort);

        /// <summary>
        /// Finds a field by any of its names; throws when there is none.
        /// </summary>
        public CustomEntityFieldDescriptor GetCustomEntityFieldDescriptor(string name, FieldNameType nameType) =>
            Desc<CustomEntityFieldDescriptor>(name) ?? throw new ArgumentException("Field '" + name + "' not found in " + kind + ".");
        public CustomEntityFieldDescriptor[] GetCustomEntityFieldDescriptors() => Descs<CustomEntityFieldDescriptor>();
    }

    public class CustomEntityManager
    {
        readonly ActFramework fw;
        internal CustomEntityManager(ActFramework framework) { fw = framework; }

        TableDef Table(string name) => fw.Check().customTables.FirstOrDefault(t => string.Equals(t.name, name, StringComparison.OrdinalIgnoreCase));
        public CustomEntityDescriptor GetEntityDescriptor(string name) { TableDef t = Table(name); return t == null ? null : new CustomEntityDescriptor(t); }
        public CustomEntityDescriptor GetCustomEntityDescriptor(string name) => GetEntityDescriptor(name);
        public CustomEntityDescriptor[] GetCustomSubEntities() => fw.Check().customTables.Select(t => new CustomEntityDescriptor(t)).ToArray();
        public CustomSubEntityManager<T> GetSubEntityManager<T>(CustomEntityDescriptor descriptor) where T : CustomSubEntity =>
            new CustomSubEntityManager<T>(fw, descriptor.Name);

        public CustomEntityDescriptor CreateCustomSubEntity(string name, string displayName, ParentEntity parents, bool displayInDefineFields, string description)
        {
            if (Table(name) != null) throw new InvalidOperationException("The table " + name + " already exists.");
            var t = new TableDef { name = name, display = displayName, parents = parents.ToString(), description = description };
            fw.Check().customTables.Add(t);
            fw.Save();
            return new CustomEntityDescriptor(t);
        }

        public void DeleteCustomEntity(CustomEntityDescriptor descriptor)
        {
            fw.Check().customTables.RemoveAll(t => t.name == descriptor.Name);
            fw.Check().records.Remove(descriptor.Name);
            fw.Save();
        }
    }
}

namespace Act.Framework.Phones
{
    using Act.Framework.MutableEntities;

    public class Mask
    {
        internal string Pattern;
        internal Mask(string pattern) { Pattern = pattern; }
        public override string ToString() => Pattern;
    }

    /// <summary>
    /// A phone number: the number as entered, shown through the country's mask when its digits fit.
    /// </summary>
    public class PhoneNumber
    {
        readonly string number;
        public PhoneNumber(string number, string rawNumber, Mask mask, int countryCode)
        {
            string digits = new string((number ?? "").Where(char.IsDigit).ToArray());
            string p = mask?.Pattern ?? "";
            if (p.Count(c => c == '#') == digits.Length && digits.Length > 0)
            {
                int i = 0;
                number = new string(p.Select(c => c == '#' ? digits[i++] : c).ToArray());
            }
            this.number = number;
            CountryCode = countryCode;
        }
        public int CountryCode { get; }
        public override string ToString() => number;
    }

    public class PhoneNumberFieldDescriptor : PropertyDescriptor
    {
        internal FieldDef def;
        internal PhoneNumberFieldDescriptor(FieldDef d) : base(d.name, null) { def = d; }
        public override object GetValue(object component) { string s = ((MutableEntity)component).Get(def) as string; return s == null ? null : new PhoneNumber(s, s, null, 0); }
        public override void SetValue(object component, object value) => ((MutableEntity)component).Set(def, value?.ToString());
        public override Type ComponentType => typeof(MutableEntity);
        public override Type PropertyType => typeof(PhoneNumber);
        public override bool IsReadOnly => def.readOnly;
        public override bool CanResetValue(object component) => false;
        public override void ResetValue(object component) { }
        public override bool ShouldSerializeValue(object component) => false;
    }

    public class PhoneManager
    {
        readonly ActFramework fw;
        static readonly Dictionary<string, int> codes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            { { "Australia", 61 }, { "New Zealand", 64 }, { "United Kingdom", 44 }, { "United States", 1 }, { "Canada", 1 } };
        static readonly Dictionary<string, string> masks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            { { "Australia", "(##) #### ####" }, { "New Zealand", "(##) ### ####" }, { "United Kingdom", "(####) ### ####" }, { "United States", "(###) ###-####" }, { "Canada", "(###) ###-####" } };
        internal PhoneManager(ActFramework framework) { fw = framework; }

        public int GetCountryCodeFromCountry(string country) => codes.TryGetValue(country ?? "", out int c) ? c : 0;
        public string GetCountryFromCountryCode(int code) => codes.FirstOrDefault(x => x.Value == code).Key ?? "";
        public Mask GetDefaultMask(string country, bool useDefault) => new Mask(masks.TryGetValue(country ?? "", out string m) ? m : "");
        /// <summary>
        /// The country of a record: the first of its fields whose column starts with "COUNTRY" that holds a value.
        /// </summary>
        public string CountryNameFromEntity(MutableEntity entity) =>
            fw.Check().Fields(entity.kind).Where(d => d.Column.StartsWith("COUNTRY", StringComparison.OrdinalIgnoreCase))
              .Select(d => entity.Get(d) as string).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
        public string GetCountryCode(MutableEntity entity) { int c = GetCountryCodeFromCountry(CountryNameFromEntity(entity)); return c == 0 ? "" : c.ToString(); }

        /// <summary>
        /// The phone field named "Table.Column", "Table:Column", "PhoneNumberField.Name.Type" or by its bare name.
        /// </summary>
        public PhoneNumberFieldDescriptor GetPhoneNumberFieldDescriptor(string key)
        {
            string[] parts = (key ?? "").Split('.', ':');
            string name = parts.Length >= 3 && parts[0] == "PhoneNumberField" ? parts[1] : parts[parts.Length - 1];
            FieldDef d = fw.Check().fields.Values.Concat(fw.Check().customTables.Select(t => t.fields)).SelectMany(l => l)
                .FirstOrDefault(x => x.Type == FieldDataType.Phone && (string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(x.Column, name, StringComparison.OrdinalIgnoreCase)));
            return d == null ? null : new PhoneNumberFieldDescriptor(d);
        }
        public object GetDescriptor(string key) => GetPhoneNumberFieldDescriptor(key);
    }
}

namespace Act.Shared.Collections
{
    public class SortCriteria
    {
        internal object Descriptor; internal ListSortDirection Direction;
        public SortCriteria(object fieldDescriptor, ListSortDirection direction) { Descriptor = fieldDescriptor; Direction = direction; }
    }

    public class DataList : IEnumerable
    {
        internal readonly List<object> items = new List<object>();
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }
}
