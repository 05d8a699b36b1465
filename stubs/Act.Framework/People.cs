// Stands in for the CRM's .NET SDK (Act.Framework): users, teams, roles, pick lists and
// relationships between contacts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Newtonsoft.Json.Linq;

namespace Act.Framework.Roles
{
    public class Role
    {
        static readonly Dictionary<string, Role> roles = new Dictionary<string, Role>(StringComparer.OrdinalIgnoreCase);
        Role(string name) { Name = name; RoleID = new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes("role:" + name.ToLowerInvariant()))); }
        public string Name { get; }
        public Guid RoleID { get; }
        /// <summary>
        /// One object per role name, so roles compare with ==.
        /// </summary>
        internal static Role Get(string name) { name = string.IsNullOrEmpty(name) ? "Standard" : name; lock (roles) return roles.TryGetValue(name, out Role r) ? r : roles[name] = new Role(name); }
    }

    public class RoleManager
    {
        internal RoleManager(ActFramework framework) { }
        public Role Role_Administrator => Role.Get("Administrator");
        public Role Role_Manager => Role.Get("Manager");
        public Role Role_Standard => Role.Get("Standard");
    }
}

namespace Act.Framework.Users
{
    public class User
    {
        readonly ActFramework fw; internal readonly UserDef def;
        internal User(ActFramework framework, UserDef d) { fw = framework; def = d; }
        public Guid ID => def.id;
        public string Name => def.login;
        public string UserLogOn => def.login;
        public string DisplayName => def.displayName ?? def.login;
        public Roles.Role Role => Roles.Role.Get(def.role);
        public Contact Contact { get { Rec r = def.contactId.HasValue ? fw.Find("Contact", def.contactId.Value) : null; return r == null ? null : fw.Wrap<Contact>("Contact", r); } }
    }

    public class UserManager
    {
        readonly ActFramework fw;
        internal UserManager(ActFramework framework) { fw = framework; }
        public IEnumerable<User> Users => fw.Check().users.Select(u => new User(fw, u)).ToArray();
        public User GetUser(string login) => Users.FirstOrDefault(u => string.Equals(u.UserLogOn, login, StringComparison.OrdinalIgnoreCase));
        public User GetUser(Guid id) => Users.FirstOrDefault(u => u.ID == id);
    }
}

namespace Act.Framework.Teams
{
    using Act.Framework.Users;

    public class Team
    {
        readonly TeamDef def;
        internal Team(TeamDef d) { def = d; }
        public Guid ID => def.id;
        public string Name => def.name;
        public bool ContainsUser(User user) => user != null && def.users.Any(u => string.Equals(u, user.UserLogOn, StringComparison.OrdinalIgnoreCase));
    }

    public class TeamManager
    {
        readonly ActFramework fw;
        internal TeamManager(ActFramework framework) { fw = framework; }
        public Team[] Teams => fw.Check().teams.Select(t => new Team(t)).ToArray();
        public Team GetTeam(string name) => Teams.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public Team[] GetUsersTeams(User user) => Teams.Where(t => t.ContainsUser(user)).ToArray();
    }
}

namespace Act.Framework.PickLists
{
    public enum PickListType { Character, GenericDescriptionSingleSelect, UserDefined, CC }

    public class PickListItem
    {
        public PickListItem(object value, string description) { Value = value; Description = description; }
        public object Value { get; }
        public string Description { get; }
        public override bool Equals(object obj) => obj is PickListItem o && string.Equals(o.Value?.ToString(), Value?.ToString(), StringComparison.OrdinalIgnoreCase);
        public override int GetHashCode() => (Value?.ToString() ?? "").ToLowerInvariant().GetHashCode();
        public override string ToString() => Value?.ToString() ?? "";
    }

    public class PickListItemCollection : IEnumerable
    {
        internal readonly List<PickListItem> items = new List<PickListItem>();
        public int Count => items.Count;
        public void Add(PickListItem item) => items.Add(item);
        public bool Contains(PickListItem item) => items.Contains(item);
        public PickListItem FindByStringValue(string value, bool ignoreCase) =>
            items.FirstOrDefault(i => string.Equals(i.Value?.ToString(), value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class PickList
    {
        internal PickDef def;
        internal PickList(ActFramework fw, PickDef d)
        {
            def = d;
            foreach (PickItemDef i in d.items) Items.Add(new PickListItem(Store.Plain(i.value), i.description));
        }
        public string Name => def.name;
        public PickListType Type => def.type == null ? PickListType.Character : (PickListType)Enum.Parse(typeof(PickListType), def.type);
        public PickListItemCollection Items { get; } = new PickListItemCollection();
    }

    public class PickListCollection : IEnumerable
    {
        readonly List<PickList> items;
        internal PickListCollection(IEnumerable<PickList> l) { items = l.ToList(); }
        public int Count => items.Count;
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class PickListFieldBindingInfo
    {
        internal PickListFieldBindingInfo(FieldDef d) { IsLimitToList = d.limitToList; IsMultiSelect = d.multiSelect; }
        public bool IsLimitToList { get; }
        public bool IsMultiSelect { get; }
    }

    public interface IPickListControlSupport
    {
        PickListFieldBindingInfo GetPickListBindingInfo(DBFieldDescriptor fd);
        PickListFieldBindingInfo GetPickListControlBindingInfoByFieldDescriptor(DBFieldDescriptor fd);
    }

    public class PickListManager : IPickListControlSupport
    {
        readonly ActFramework fw;
        internal PickListManager(ActFramework framework) { fw = framework; }

        PickDef Def(string name) => fw.Check().pickLists.FirstOrDefault(p => string.Equals(p.name, name, StringComparison.OrdinalIgnoreCase));
        public PickList GetPickList(string name) { PickDef d = Def(name); return d == null ? null : new PickList(fw, d); }
        /// <summary>
        /// The pick list a field is bound to, or null.
        /// </summary>
        public PickList GetPickList(DBFieldDescriptor fd) => fd?.def.pickList == null ? null : GetPickList(fd.def.pickList);
        public PickListCollection GetPickLists() => new PickListCollection(fw.Check().pickLists.Select(p => new PickList(fw, p)));
        public PickList CreatePickList(PickListType type, string name) => CreatePickList(type, name, null);

        public PickList CreatePickList(PickListType type, string name, string description)
        {
            if (Def(name) != null) throw new InvalidOperationException("The pick list " + name + " already exists.");
            var d = new PickDef { name = name, description = description, type = type.ToString() };
            fw.Check().pickLists.Add(d);
            fw.Save();
            return new PickList(fw, d);
        }

        /// <summary>
        /// Saves the list's items.
        /// </summary>
        public void UpdatePickList(PickList list)
        {
            PickDef d = Def(list.Name) ?? list.def;
            if (!fw.Check().pickLists.Contains(d)) fw.Check().pickLists.Add(d);
            d.items = list.Items.items.Select(i => new PickItemDef { value = i.Value == null ? null : JToken.FromObject(i.Value), description = i.Description }).ToList();
            fw.Save();
        }

        public PickListFieldBindingInfo GetPickListBindingInfo(DBFieldDescriptor fd) => new PickListFieldBindingInfo(fd.def);
        public PickListFieldBindingInfo GetPickListControlBindingInfoByFieldDescriptor(DBFieldDescriptor fd) => new PickListFieldBindingInfo(fd.def);
    }
}

namespace Act.Framework.Associations
{
    public enum StandardField { RoleNameOne, RoleNameTwo }

    /// <summary>
    /// A relationship seen from one contact: EntityTwo is the other contact, RoleNameTwo its role.
    /// </summary>
    public class Association
    {
        readonly string one, two;
        internal Association(object other, string roleOne, string roleTwo) { EntityTwo = other; one = roleOne; two = roleTwo; }
        public object EntityTwo { get; }
        public FieldValues Fields => new FieldValues(this);

        public class FieldValues
        {
            readonly Association a;
            internal FieldValues(Association association) { a = association; }
            public object this[StandardField field] => field == StandardField.RoleNameOne ? a.one : a.two;
        }
    }

    public class AssociationManager
    {
        readonly ActFramework fw;
        internal AssociationManager(ActFramework framework) { fw = framework; }
        public Association[] GetAssociations(Contact contact) =>
            fw.Check().relationships.Where(r => r.one == contact.ID || r.two == contact.ID).Select(r =>
            {
                bool first = r.one == contact.ID;
                Rec other = fw.Find("Contact", first ? r.two : r.one);
                return new Association(other == null ? null : fw.Wrap<Contact>("Contact", other), first ? r.roleOne : r.roleTwo, first ? r.roleTwo : r.roleOne);
            }).ToArray();
    }

    public class AssociationsManager
    {
        readonly ActFramework fw;
        internal AssociationsManager(ActFramework framework) { fw = framework; }
        public AssociationManager GetAssociationManager(MutableEntities.MutableEntity one, MutableEntities.MutableEntity two) => new AssociationManager(fw);
    }
}

// Namespaces the code imports without using a type from them (a namespace exists only through a type).
namespace Act.Framework.Accounts { static class Marker { } }
namespace Act.Framework.Attachments { static class Marker { } }
namespace Act.Framework.Categories { static class Marker { } }
namespace Act.Framework.Channels { static class Marker { } }
namespace Act.Framework.Core { static class Marker { } }
namespace Act.Framework.Core.Settings { static class Marker { } }
namespace Act.Framework.CustomFields { static class Marker { } }
namespace Act.Framework.Documents { static class Marker { } }
namespace Act.Framework.Entities { static class Marker { } }
namespace Act.Framework.Exceptions { static class Marker { } }
namespace Act.Framework.Extensions { static class Marker { } }
namespace Act.Framework.FileFolders { static class Marker { } }
namespace Act.Framework.Glossary { static class Marker { } }
namespace Act.Framework.GoDocuments { static class Marker { } }
namespace Act.Framework.HistoryTypes { static class Marker { } }
namespace Act.Framework.IntegrationEvents { static class Marker { } }
namespace Act.Framework.Locations { static class Marker { } }
namespace Act.Framework.Messages { static class Marker { } }
namespace Act.Framework.Modules { static class Marker { } }
namespace Act.Framework.MutableEntityClasses { static class Marker { } }
namespace Act.Framework.MutableEntityDefs { static class Marker { } }
namespace Act.Framework.OpportunityStages { static class Marker { } }
namespace Act.Framework.PipelinePaths { static class Marker { } }
namespace Act.Framework.Products { static class Marker { } }
namespace Act.Framework.Reminders { static class Marker { } }
namespace Act.Framework.Reports { static class Marker { } }
namespace Act.Framework.StringUtilities { static class Marker { } }
namespace Act.Framework.Support.BackgroundTasks { static class Marker { } }
namespace Act.Framework.Tasks { static class Marker { } }
namespace Act.Framework.TeamRoles { static class Marker { } }
namespace Act.Framework.ValueTypes { static class Marker { } }
namespace Act.Shared { static class Marker { } }
