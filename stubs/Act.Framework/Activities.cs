// Stands in for the CRM's .NET SDK (Act.Framework): activities and activity series, calendar
// delegates, histories, notes and attachments.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using Act.Framework.ActivityAccessors;
using Act.Framework.CalendarDelegates;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Framework.PickLists;
using Act.Framework.SupplementalFiles;
using Act.Shared.Collections;

namespace Act.Framework
{
    /// <summary>
    /// Histories, activities and notes: records with fixed fields, linked to contacts, companies, groups and opportunities.
    /// </summary>
    public abstract class LinkedRecord : MutableEntity
    {
        internal string S(string key) => (string)Prop(key, FieldDataType.Character);
        internal DateTime D(string key) => Prop(key, FieldDataType.DateTime) as DateTime? ?? DateTime.MinValue;
        internal bool B(string key) => Prop(key, FieldDataType.YesNo) as bool? ?? false;
        internal int I(string key) => Prop(key, FieldDataType.Number) as int? ?? 0;
        internal Guid G(string key) => Guid.TryParse(S(key), out Guid g) ? g : Guid.Empty;
        internal void Put(string key, object value, FieldDataType type = FieldDataType.Character) => Prop(key, type, value);
        internal void Link(string other, MutableEntityList list)
        {
            List<Guid> l = rec.Links(other);
            l.Clear();
            if (list != null) foreach (MutableEntity e in list) l.Add(e.ID);
        }
        internal ContactList Contacts => fw.List<ContactList, Contact>("Contact", Linked("Contact"), null);
        public DateTime CreateDate => D("CreateDate");
    }
}

namespace Act.Framework.ActivityAccessors
{
    /// <summary>
    /// The user whose calendar an activity is on.
    /// </summary>
    public class ActivityAccessor
    {
        internal Guid UserId;
        internal ActivityAccessor(Guid user) { UserId = user; }
    }
}

namespace Act.Framework.Activities
{
    public enum StandardActivityType { Call = 1, MeetingInPerson = 2, ToDo = 3 }
    public enum FirstInstanceRestriction { None, FirstInstanceOnly }
    public enum ActivityField { StartTime = 0, ScheduledTime = 0, EndTime = 1, Regarding = 2, ActivityTypeID = 3, IsCleared = 4 }

    public interface IActivityFilterCriteria { }

    public class ActivityFieldDescriptor : KeyFieldDescriptor
    {
        public ActivityFieldDescriptor(ActivityField field) : base(new[] { "StartTime", "EndTime", "Regarding", "ActivityTypeID", "IsCleared" }[(int)field]) { }
    }

    public class ActivitySortCriteria : SortCriteria
    {
        public ActivitySortCriteria(ActivityFieldDescriptor field, System.ComponentModel.ListSortDirection direction) : base(field, direction) { }
    }

    public class ActivityComparisonFilterCriteria : ComparisonFilterCriteria, IActivityFilterCriteria
    {
        public ActivityComparisonFilterCriteria(ActivityFieldDescriptor field, Operation operation, object value) : base(field, operation, value) { }
    }

    public class ActivityInFilterCriteria : InFilterCriteria, IActivityFilterCriteria
    {
        public ActivityInFilterCriteria(ActivityFieldDescriptor field, Array values) : base(field, values) { }
    }

    public class ActivityDateFilterCriteria : DateFilterCriteria, IActivityFilterCriteria
    {
        public ActivityDateFilterCriteria(ActivityFieldDescriptor field, DateTime from, DateTime to) : base(field, from, to) { }
    }

    public class ActivityType
    {
        internal ActivityTypeDef def;
        internal ActivityType(ActivityTypeDef d) { def = d; }
        public int ActivityTypeId => def.id;
        public string Name => def.name;
        public string Image => def.image;
    }

    public class ActivityPriority
    {
        public ActivityPriority(string name) { Name = name; }
        public string Name { get; }
    }

    public class ActivityContact
    {
        internal ActivityContact(Contact c) { FirstName = c.FirstName; LastName = c.LastName; }
        public string FirstName { get; }
        public string LastName { get; }
    }

    public class ActivityContactCollection : IEnumerable
    {
        readonly LinkedRecord a;
        internal ActivityContactCollection(LinkedRecord activity) { a = activity; }
        public void Add(Contact contact) { if (contact != null && !a.rec.Links("Contact").Contains(contact.ID)) a.rec.Links("Contact").Add(contact.ID); }
        public void Clear() => a.rec.Links("Contact").Clear();
        public IEnumerator GetEnumerator() => a.Contacts.Cast<Contact>().Select(c => new ActivityContact(c)).GetEnumerator();
    }

    public interface IActivity
    {
        ActivityType Type { get; }
        string Details { get; set; }
        string Duration { get; }
        string Location { get; set; }
        DateTime OccurTime { get; }
        DateTime OccurEndTime { get; }
        ActivityPriority Priority { get; set; }
        string Regarding { get; set; }
        string ScheduledBy { get; }
        string ScheduledFor { get; }
        string ScheduledWith { get; }
        string ScheduledWithCompany { get; }
        string ScheduledWithPhone { get; }
        string TimeAndDurationString { get; }
        ActivityContactCollection ActivityContacts { get; }
        Guid OrganizeUserId { get; }
    }

    /// <summary>
    /// What an activity and an activity being scheduled share: the fields of one "Activity" record.
    /// </summary>
    public abstract class ActivityRecord : LinkedRecord, IActivity
    {
        public ActivityType Type => fw.Activities.GetActivityTypes().FirstOrDefault(t => t.ActivityTypeId == I("ActivityTypeID"));
        public string Details { get => S("Details"); set => Put("Details", value); }
        public string Location { get => S("Location"); set => Put("Location", value); }
        public string Regarding { get => S("Regarding"); set => Put("Regarding", value); }
        public DateTime OccurTime => D("StartTime");
        public DateTime OccurEndTime => D("EndTime");
        public string Duration => ActivityDateTimeUtilities.DurationString(OccurEndTime - OccurTime, false);
        public ActivityPriority Priority { get => new ActivityPriority(S("Priority") ?? "Low"); set => Put("Priority", value?.Name); }
        public string ScheduledBy => UserName(G("ScheduledBy"));
        public string ScheduledFor => UserName(OrganizeUserId);
        public string ScheduledWith => string.Join(", ", Contacts.Cast<Contact>().Select(c => c.FullName));
        public string ScheduledWithCompany => Contacts.Count > 0 ? fw.Contacts.GetLinkedCompany(Contacts[0])?.Name ?? "" : "";
        public string ScheduledWithPhone => Contacts.Count > 0 ? Contacts[0].Text("PHONEOFFICE") ?? "" : "";
        public string TimeAndDurationString => IsTimeless ? "Timeless" : OccurTime.ToShortTimeString() + " (" + Duration + ")";
        public ActivityContactCollection ActivityContacts => new ActivityContactCollection(this);
        public Guid OrganizeUserId => G("ScheduledFor");
        public bool IsTimeless { get => B("IsTimeless"); set => Put("IsTimeless", value, FieldDataType.YesNo); }
        public bool IsAlarmed { get => B("IsAlarmed"); set => Put("IsAlarmed", value, FieldDataType.YesNo); }
        public int LeadMinutes { get => I("LeadMinutes"); set => Put("LeadMinutes", value, FieldDataType.Number); }
        public Color BannerColor { get => Color.FromName(S("BannerColor") ?? "Empty"); set => Put("BannerColor", value.Name); }
        public void SetOpportunities(OpportunityList opportunities) => Link("Opportunity", opportunities);
        string UserName(Guid id) { UserDef u = fw.Check().users.FirstOrDefault(x => x.id == id); return u == null ? "" : u.displayName ?? u.login; }
    }

    public class Activity : ActivityRecord
    {
        internal Activity() { }
        public DateTime StartTime
        {
            get => OccurTime;
            set { TimeSpan length = OccurEndTime - OccurTime; Put("StartTime", value, FieldDataType.DateTime); Put("EndTime", value + length, FieldDataType.DateTime); }
        }
        public bool IsCleared => B("IsCleared");
        public string ExternalId { get => S("ExternalId"); set => Put("ExternalId", value); }
        public Guid ActivitySeriesAppliedId => G("ActivitySeriesAppliedId");
    }

    public class ActivityTemplate : ActivityRecord
    {
        internal ActivityTemplate() { }
        public Guid ActivityId => ID;
        public CalendarDelegateGrantor Organizer
        {
            get => rec.f["ScheduledFor"] == null ? null : new CalendarDelegateGrantor(fw, OrganizeUserId);
            set => Put("ScheduledFor", value?.UserId.ToString());
        }
        public void SetCompanies(CompanyList companies) => Link("Company", companies);
        public void SetGroups(GroupList groups) => Link("Group", groups);
    }

    public class ActivityList : MutableEntityList
    {
        public new Activity this[int index] => (Activity)items[index];
    }

    public class BareCustomHistoryType
    {
        internal string Name; internal HistoryClearType ClearType; internal bool IsDefault;
        public BareCustomHistoryType(string name, string description, HistoryClearType clearType, bool isDefault) { Name = name; ClearType = clearType; IsDefault = isDefault; }
    }

    public static class ActivityDateTimeUtilities
    {
        public static string DurationString(TimeSpan duration, bool abbreviate)
        {
            var parts = new List<string>();
            if (duration.Days > 0) parts.Add(duration.Days + (duration.Days == 1 ? " day" : " days"));
            if (duration.Hours > 0) parts.Add(duration.Hours + (duration.Hours == 1 ? " hour" : " hours"));
            if (duration.Minutes > 0 || parts.Count == 0) parts.Add(duration.Minutes + (duration.Minutes == 1 ? " minute" : " minutes"));
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Reads "1:30", or numbers with units such as "1 hour 30 minutes", "2 days", "45 min".
        /// </summary>
        public static TimeSpan ParseDurationString(string text)
        {
            if (TimeSpan.TryParse(text, out TimeSpan t)) return t;
            TimeSpan total = TimeSpan.Zero;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text ?? "", @"(\d+(?:\.\d+)?)\s*([a-zA-Z]+)"))
            {
                double n = double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                char u = char.ToLowerInvariant(m.Groups[2].Value[0]);
                total += u == 'd' ? TimeSpan.FromDays(n) : u == 'h' ? TimeSpan.FromHours(n) : u == 'w' ? TimeSpan.FromDays(7 * n) : TimeSpan.FromMinutes(n);
            }
            return total;
        }
    }

    public class ActivityManager
    {
        readonly ActFramework fw;
        internal ActivityManager(ActFramework framework) { fw = framework; }

        public DateTime MAX_SMALL_DATE_TIME => new DateTime(2079, 6, 6);
        public ActivityType[] GetActivityTypes() => fw.Check().activityTypes.Select(t => new ActivityType(t)).ToArray();
        public ActivityType[] GetActivityTypes(bool includeCustom) => GetActivityTypes();
        public ActivityType GetActivityType(string name) => GetActivityTypes().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public ActivityType GetActivityType(StandardActivityType type) => GetActivityTypes().FirstOrDefault(t => t.ActivityTypeId == (int)type);

        public void InsertCustomActivityType(string name, string description, string image, bool enabled, BareCustomHistoryType[] results)
        {
            Db db = fw.Check();
            int id = db.activityTypes.Select(t => t.id).DefaultIfEmpty(0).Max() + 1;
            db.activityTypes.Add(new ActivityTypeDef { id = id, name = name, image = image });
            int hid = db.historyTypes.Select(t => t.id).DefaultIfEmpty(100).Max() + 1;
            foreach (BareCustomHistoryType r in results ?? new BareCustomHistoryType[0])
                db.historyTypes.Add(new HistoryTypeDef { id = hid++, activityTypeId = id, name = r.Name, clearType = r.ClearType.ToString(), isDefault = r.IsDefault });
            fw.Save();
        }

        public PickList GetRegardingPicklist(ActivityType type) =>
            new PickList(fw, new PickDef { name = type.Name, items = (type.def.regarding ?? new List<string>()).Select(r => new PickItemDef { value = r }).ToList() });

        /// <summary>
        /// A new activity of the given type and time on a user's calendar; saved by Update.
        /// </summary>
        public ActivityTemplate CreateActivity(ActivityType type, DateTime start, DateTime end, Guid scheduledFor)
        {
            var a = (ActivityTemplate)Activator.CreateInstance(typeof(ActivityTemplate), true);
            a.Init(fw, "Activity", new Rec { id = Guid.NewGuid() }, true);
            a.Put("ActivityTypeID", type?.ActivityTypeId ?? 0, FieldDataType.Number);
            a.Put("StartTime", start, FieldDataType.DateTime);
            a.Put("EndTime", end, FieldDataType.DateTime);
            a.Put("ScheduledFor", scheduledFor.ToString());
            a.Put("ScheduledBy", fw.user.id.ToString());
            a.Put("IsCleared", false, FieldDataType.YesNo);
            return a;
        }

        IEnumerable<Rec> Find(IEnumerable<Rec> recs, SortCriteria sort, IActivityFilterCriteria[] filters) =>
            ActFramework.Sort(recs.Where(r => ActFramework.TestAll(filters, r)), sort == null ? null : new[] { sort });
        ActivityList List(IEnumerable<Rec> recs) => ActFramework.ListOf<ActivityList>(recs.Select(r => fw.Wrap<Activity>("Activity", r)));
        static DateTime Start(Rec r) => Store.Typed(r.f["StartTime"], FieldDataType.DateTime) as DateTime? ?? DateTime.MinValue;
        static DateTime End(Rec r) => Store.Typed(r.f["EndTime"], FieldDataType.DateTime) as DateTime? ?? Start(r);

        public ActivityList GetActivityList(ActivitySortCriteria sort, IActivityFilterCriteria[] filters, DateTime from, DateTime to) =>
            List(Find(fw.Recs("Activity").Where(r => Start(r) >= from && Start(r) <= to), sort, filters));

        public ActivityList GetActivitiesForContact(ActivitySortCriteria sort, IActivityFilterCriteria[] filters, Contact contact, FirstInstanceRestriction restriction) =>
            List(Find(fw.Recs("Activity").Where(r => contact == null || r.Links("Contact").Contains(contact.ID)), sort, filters));

        /// <summary>
        /// Activities on the given users' calendars (all when none are given) that overlap the period.
        /// </summary>
        public Activity[] GetActivitiesForCalendar(IActivityFilterCriteria[] filters, ActivityAccessor[] accessors, bool includePrivate, DateTime from, DateTime to)
        {
            var users = accessors?.Where(a => a != null).Select(a => a.UserId.ToString()).ToList();
            return List(Find(fw.Recs("Activity").Where(r => Start(r) < to && End(r) >= from && (users == null || users.Count == 0 || users.Contains((string)r.f["ScheduledFor"]))), null, filters)).Cast<Activity>().ToArray();
        }

        public ActivityList GetActivityInstancesByActivityId(Guid[] ids) => List(fw.Recs("Activity").Where(r => ids.Contains(r.id)));

        public ContactList ActivityContactsAsContactList(IActivity activity, SortCriteria[] sort) =>
            fw.List<ContactList, Contact>("Contact", ((ActivityRecord)activity).Linked("Contact"), sort);

        public void DeleteActivity(Activity activity, ActivityAccessor accessor, bool deleteSeries)
        {
            fw.Check().Recs("Activity").RemoveAll(r => r.id == activity.ID);
            fw.Save();
        }
    }
}

namespace Act.Framework.ActivitySeries
{
    using Act.Framework.Activities;

    public class ActivitySeries
    {
        internal Guid Id;
        internal ActivitySeries(ActFramework fw, SeriesDef d)
        {
            Id = d.id; Name = d.name;
            foreach (SeriesItemDef i in d.items)
            {
                ActivityType type = fw.Activities.GetActivityTypes().FirstOrDefault(t => t.ActivityTypeId == i.activityTypeId);
                ActivityTemplate a = fw.Activities.CreateActivity(type, DateTime.MinValue, DateTime.MinValue.AddMinutes(i.duration), Guid.Empty);
                a.rec.f.Remove("ScheduledFor");
                if (i.organizer.HasValue) a.Put("ScheduledFor", i.organizer.Value.ToString());
                a.Regarding = i.regarding; a.Details = i.details;
                a.Put("DayOffset", i.dayOffset, FieldDataType.Number);
                Items.Add(a);
            }
        }
        public string Name { get; }
        public List<ActivityTemplate> Items { get; } = new List<ActivityTemplate>();
    }

    public class ActivitySeriesList : IEnumerable
    {
        internal readonly List<ActivitySeries> items = new List<ActivitySeries>();
        public int Count => items.Count;
        public ActivitySeries this[int index] => items[index];
        public IEnumerator GetEnumerator() => items.GetEnumerator();
    }

    public class ActivitySeriesManager
    {
        readonly ActFramework fw;
        internal ActivitySeriesManager(ActFramework framework) { fw = framework; }
        public bool ActivitySeriesNameExists(string name) => fw.Check().activitySeries.Any(s => s.name == name);
        public ActivitySeriesList GetActivitySeriesTemplates()
        {
            var l = new ActivitySeriesList();
            l.items.AddRange(fw.Check().activitySeries.Select(s => new ActivitySeries(fw, s)));
            return l;
        }

        /// <summary>
        /// Schedules each step on its day after the anchor date, tagged with the series.
        /// </summary>
        public void ScheduleActivitySeries(ActivitySeries series, DateTime anchor)
        {
            foreach (ActivityTemplate a in series.Items)
            {
                TimeSpan length = a.OccurEndTime - a.OccurTime;
                DateTime start = anchor.AddDays(a.I("DayOffset"));
                a.rec.f.Remove("DayOffset");
                a.rec.id = Guid.NewGuid();
                a.Put("StartTime", start, FieldDataType.DateTime);
                a.Put("EndTime", start + length, FieldDataType.DateTime);
                if (a.rec.f["ScheduledFor"] == null) a.Put("ScheduledFor", fw.user.id.ToString());
                a.Put("ActivitySeriesAppliedId", series.Id.ToString());
                a.isNew = true;
                a.Update();
            }
        }
    }
}

namespace Act.Framework.CalendarDelegates
{
    public enum CalendarAccessLevel { None, Read, Edit }

    public class CalendarDelegateGrantor : ActivityAccessor
    {
        internal CalendarDelegateGrantor(ActFramework fw, Guid user) : base(user) { }
    }

    public class UserCalendarDelegate
    {
        internal Guid UserId;
        internal UserCalendarDelegate(Guid user, Guid role, CalendarAccessLevel level) { UserId = user; RoleID = role; CalendarAccessLevel = level; }
        public Guid RoleID { get; }
        public CalendarAccessLevel CalendarAccessLevel { get; set; }
    }

    public class CalendarDelegateManager
    {
        readonly ActFramework fw;
        internal CalendarDelegateManager(ActFramework framework) { fw = framework; }
        public CalendarDelegateGrantor GetCalendarDelegateGrantorByAccessorId(Guid userId) => new CalendarDelegateGrantor(fw, userId);
        public CalendarDelegateGrantor UserAsDelegationGrantor() => new CalendarDelegateGrantor(fw, fw.Check() == null ? Guid.Empty : fw.user.id);

        /// <summary>
        /// The users and the access each has to the current user's calendar.
        /// </summary>
        public UserCalendarDelegate[] UserDelegateList()
        {
            Db db = fw.Check();
            return db.users.Select(u => new UserCalendarDelegate(u.id, Roles.Role.Get(u.role).RoleID,
                (CalendarAccessLevel)Enum.Parse(typeof(CalendarAccessLevel), db.delegates.FirstOrDefault(d => d.grantor == fw.user.id && d.user == u.id)?.level ?? "None"))).ToArray();
        }

        public void UpdateDelegateAccess(Guid grantor, UserCalendarDelegate[] delegates)
        {
            Db db = fw.Check();
            foreach (UserCalendarDelegate d in delegates.Where(x => x.UserId != grantor))
            {
                db.delegates.RemoveAll(x => x.grantor == grantor && x.user == d.UserId);
                db.delegates.Add(new DelegateDef { grantor = grantor, user = d.UserId, level = d.CalendarAccessLevel.ToString() });
            }
            fw.Save();
        }
    }
}

namespace Act.Framework.Histories
{
    using Act.Framework.Activities;

    public enum HistoryClearType
    {
        ClearNothing = 0,
        ClearCompleteActivity = 1, HistoryClearCompleted = 1,
        HistoryClearCancelled = 2, HistoryClearAll = 3,
    }

    public enum HistoryField { CreateDate, HistoryTypeID, Regarding, StartTime }

    public class HistoryFieldDescriptor : KeyFieldDescriptor
    {
        public HistoryFieldDescriptor(HistoryField field) : base(field.ToString()) { }
    }

    public class HistorySortCriteria : SortCriteria
    {
        public HistorySortCriteria(HistoryFieldDescriptor field, System.ComponentModel.ListSortDirection direction) : base(field, direction) { }
    }

    public class HistoryType
    {
        internal HistoryTypeDef def; readonly string activity;
        internal HistoryType(HistoryTypeDef d, string activityName) { def = d; activity = activityName; }
        public int HistoryTypeId => def.id;
        public string Name => def.name;
        public string ActivityTypeName => activity;
        public bool IsDefault => def.isDefault;
        public HistoryClearType ClearType => def.clearType == null ? HistoryClearType.ClearNothing : (HistoryClearType)Enum.Parse(typeof(HistoryClearType), def.clearType);
    }

    public class History : LinkedRecord
    {
        internal History() { }
        public int HistoryTypeID => I("HistoryTypeID");
        public HistoryType HistoryType => fw.Histories.Types().FirstOrDefault(t => t.HistoryTypeId == HistoryTypeID);
        public Guid ActivityClearedId => G("ActivityClearedId");
        public string Regarding { get => S("Regarding"); set => Put("Regarding", value); }
        public string Details { get => S("Details"); set => Put("Details", value); }
        public DateTime StartTime => D("StartTime");
        public DateTime EndTime => D("EndTime");
        public DateTime EditDate => D("EditDate");
        public string Duration => ActivityDateTimeUtilities.DurationString(EndTime - StartTime, false);
        public string ManageUserName { get { Guid id = RecordManagerID; return fw.Check().users.FirstOrDefault(u => u.id == id)?.displayName ?? ""; } }
        public bool HasAttachment => !string.IsNullOrEmpty(AttachmentFileName);
        public string AttachmentFileName => S("AttachmentFileName");
        public string AttachmentDisplayName => S("AttachmentDisplayName");
        public OpportunityList OpportunityList => fw.List<OpportunityList, Opportunity>("Opportunity", Linked("Opportunity"), null);
    }

    public class HistoryList : MutableEntityList
    {
        public new History this[int index] => (History)items[index];
    }

    public class HistoryManager
    {
        readonly ActFramework fw;
        internal HistoryManager(ActFramework framework) { fw = framework; }

        internal IEnumerable<HistoryType> Types() => fw.Check().historyTypes.Select(t => new HistoryType(t, fw.Check().activityTypes.FirstOrDefault(a => a.id == t.activityTypeId)?.name ?? ""));
        public HistoryType GetHistoryType(string name) => Types().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        public HistoryType HistoryType(string name) => GetHistoryType(name);
        public HistoryType[] GetHistoryTypes(ActivityType type, bool includeCustom) => Types().Where(t => t.def.activityTypeId == type.ActivityTypeId).ToArray();
        public HistoryType[] GetHistoryTypes(ActivityType type, bool includeCustom, bool includeSystem) => GetHistoryTypes(type, includeCustom);
        public PickList GetPicklistForHistoryType(HistoryType type) =>
            fw.PickLists.GetPickList(type.Name) ?? new PickList(fw, new PickDef { name = type.Name });

        /// <summary>
        /// Records a history on the contact; it is saved at once.
        /// </summary>
        public History CreateHistory(Contact contact, Guid activityClearedId, HistoryType type, bool isPrivate, DateTime start, DateTime end, string regarding, string details) =>
            CreateHistory(fw.Contacts.GetContactAsContactList(contact), null, null, null, activityClearedId, type, isPrivate, start, end, regarding, details, null, fw.user.id, fw.user.id);

        public History CreateHistory(ContactList contacts, GroupList groups, CompanyList companies, OpportunityList opportunities, Guid activityClearedId, HistoryType type,
            bool isPrivate, DateTime start, DateTime end, string regarding, string details, Attachment attachment, Guid createdBy, Guid recordManager)
        {
            var h = (History)Activator.CreateInstance(typeof(History), true);
            h.Init(fw, "History", new Rec { id = Guid.NewGuid() }, true);
            h.Link("Contact", contacts); h.Link("Group", groups); h.Link("Company", companies); h.Link("Opportunity", opportunities);
            h.Put("HistoryTypeID", type?.HistoryTypeId ?? 0, FieldDataType.Number);
            if (activityClearedId != Guid.Empty) h.Put("ActivityClearedId", activityClearedId.ToString());
            h.Put("IsPrivate", isPrivate, FieldDataType.YesNo);
            h.Put("StartTime", start, FieldDataType.DateTime);
            h.Put("EndTime", end, FieldDataType.DateTime);
            h.Regarding = regarding; h.Details = details;
            if (attachment != null) { h.Put("AttachmentFileName", attachment.FileName); h.Put("AttachmentDisplayName", attachment.DisplayName); }
            h.rec.f["RecordManagerID"] = recordManager.ToString();
            h.Update();
            return h;
        }

        HistoryList Find(Func<Rec, bool> linked, HistorySortCriteria[] sort, IFilterCriteria[] filters) =>
            ActFramework.ListOf<HistoryList>(ActFramework.Sort(fw.Recs("History").Where(r => linked(r) && ActFramework.TestAll(filters, r)), sort)
                .Select(r => fw.Wrap<History>("History", r)));

        public HistoryList GetHistories(Activity activity) => Find(r => (string)r.f["ActivityClearedId"] == activity.ID.ToString(), null, null);
        public HistoryList GetHistories(HistorySortCriteria[] sort, Contact contact, IFilterCriteria[] filters, bool includePrivate) => Find(r => r.Links("Contact").Contains(contact.ID), sort, filters);
        public HistoryList GetHistories(HistorySortCriteria[] sort, Opportunity opportunity, IFilterCriteria[] filters, bool includePrivate) => Find(r => r.Links("Opportunity").Contains(opportunity.ID), sort, filters);

        /// <summary>
        /// A company's or group's histories; Full also takes those of its contacts.
        /// </summary>
        public HistoryList GetHistories(HistorySortCriteria[] sort, Company company, ComponentModel.AggregationType aggregation, IFilterCriteria[] filters, bool includePrivate)
        {
            var contacts = aggregation == ComponentModel.AggregationType.Full ? company.GetContacts(null).Cast<Contact>().Select(c => c.ID).ToList() : new List<Guid>();
            return Find(r => r.Links("Company").Contains(company.ID) || r.Links("Contact").Any(contacts.Contains), sort, filters);
        }

        public HistoryList GetHistories(HistorySortCriteria[] sort, Group group, ComponentModel.AggregationType aggregation, IFilterCriteria[] filters, bool includePrivate)
        {
            var contacts = aggregation == ComponentModel.AggregationType.Full ? group.rec.Links("Contact").ToList() : new List<Guid>();
            return Find(r => r.Links("Group").Contains(group.ID) || r.Links("Contact").Any(contacts.Contains), sort, filters);
        }

        public History GetHistoryByID(Guid id) { Rec r = fw.Find("History", id); return r == null ? null : fw.Wrap<History>("History", r); }
    }
}

namespace Act.Framework.Notes
{
    public enum NoteField { CreateDate, DisplayDate }
    public enum SystemNoteType { Other, StoreInLogOnly }

    public class NoteType
    {
        internal SystemNoteType Type;
        public NoteType(SystemNoteType type) { Type = type; }
    }

    public class NoteFieldDescriptor : KeyFieldDescriptor
    {
        public NoteFieldDescriptor(NoteField field) : base(field.ToString()) { }
    }

    public class NoteSortCriteria : SortCriteria
    {
        public NoteSortCriteria(NoteFieldDescriptor field, System.ComponentModel.ListSortDirection direction) : base(field, direction) { }
    }

    public class Note : LinkedRecord
    {
        internal Note() { }
        public string NoteText { get => S("NoteText"); set => Put("NoteText", value); }
    }

    public class NoteList : MutableEntityList
    {
        public new Note this[int index] => (Note)items[index];
    }

    public class NoteManager
    {
        readonly ActFramework fw;
        internal NoteManager(ActFramework framework) { fw = framework; }

        public Note CreateNote(NoteType type, string text, DateTime displayDate, bool isPrivate, Attachment attachment, ContactList contacts, CompanyList companies,
            OpportunityList opportunities, GroupList groups, Guid createdBy, Guid recordManager)
        {
            var n = (Note)Activator.CreateInstance(typeof(Note), true);
            n.Init(fw, "Note", new Rec { id = Guid.NewGuid() }, true);
            n.Link("Contact", contacts); n.Link("Company", companies); n.Link("Opportunity", opportunities); n.Link("Group", groups);
            n.NoteText = text;
            n.Put("DisplayDate", displayDate, FieldDataType.DateTime);
            n.Put("Type", type.Type.ToString());
            n.rec.f["RecordManagerID"] = recordManager.ToString();
            return n;
        }

        public NoteList GetNotes(NoteSortCriteria[] sort, MutableEntity entity, IFilterCriteria[] filters, bool includePrivate) =>
            ActFramework.ListOf<NoteList>(ActFramework.Sort(fw.Recs("Note").Where(r => r.Links(entity.kind).Contains(entity.ID) && ActFramework.TestAll(filters, r)), sort)
                .Select(r => fw.Wrap<Note>("Note", r)));
    }
}

namespace Act.Framework.SupplementalFiles
{
    public enum AttachmentMate { History }

    public class Attachment
    {
        internal Attachment(string file, string display) { FileName = file; DisplayName = display; }
        public string FileName { get; }
        public string DisplayName { get; }
    }

    public class Workgroup
    {
        internal Workgroup(string path) { Path = path; }
        public string Path { get; }
    }

    public class SupplementalFileManager
    {
        readonly ActFramework fw;
        internal SupplementalFileManager(ActFramework framework) { fw = framework; }

        /// <summary>The database's files folder, with its Attachments, Dashboards, Layouts, Reports and Templates:
        /// "workgroup" in the file, else "&lt;name&gt;-files" beside the database.</summary>
        public Workgroup Workgroup
        {
            get
            {
                string p = fw.Check().workgroup ?? System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fw.path), System.IO.Path.GetFileNameWithoutExtension(fw.path) + "-files");
                foreach (string d in new[] { "Attachments", "Dashboards", "Layouts", "Reports", "Templates" }) Directory.CreateDirectory(System.IO.Path.Combine(p, d));
                return new Workgroup(p.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()) ? p : p + System.IO.Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Copies the file into the database's Attachments folder.
        /// </summary>
        public Attachment CreateAttachment(AttachmentMate mate, string file, string displayName, bool deleteOriginal)
        {
            string dir = System.IO.Path.Combine(Workgroup.Path, "Attachments");
            Directory.CreateDirectory(dir);
            string target = System.IO.Path.Combine(dir, Guid.NewGuid().ToString("N") + "_" + System.IO.Path.GetFileName(file));
            File.Copy(file, target);
            if (deleteOriginal) File.Delete(file);
            return new Attachment(target, displayName);
        }

        public Attachment CreateShortcutAttachment(AttachmentMate mate, string file, string displayName, bool deleteOriginal) => new Attachment(file, displayName);
    }
}
