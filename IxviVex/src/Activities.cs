/*
 * Wraps the Act.Framework activity API to look up and create activity types, turn activity fields
 * into display strings, query activities by date window, create activities, apply activity series
 * templates and delete open activities. Framework calls go through one framework reference, read
 * from the ActLibrary when the object is built, and the class keeps no other state. Every
 * scheduling overload follows the same path: CreateActivity with a start and an end, then attach
 * contacts, companies, groups or opportunities, set flags, and save with Update (except the
 * ExternalId overload, which returns without saving). The second schedule_ActivitySeries writes a
 * series ID prefix into each item's Regarding, and clear_ActivitySeriesActivities later finds open
 * activities by that same prefix.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using System.Drawing;
using System.ComponentModel;
using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.ActivityAccessors;
using Act.Framework.Accounts;
using Act.Framework.ActivitySeries;
using Act.Framework.CalendarDelegates;
using Act.Framework.Opportunities;
using Act.Framework.Contacts;
using Act.Framework.Histories;
using Act.Framework.Groups;
using Act.Framework.Companies;
using Act.Framework.Users;

namespace IxviVex
{

    /// <summary>
    /// Service over actfwk.Activities, ActivitySeries, Opportunities, Companies, Groups and
    /// CalendarDelegates; nothing is cached, so each call queries the framework again.
    /// </summary>
    public class Activities
    {
        /// <summary>
        /// Read in the constructor and again only in the last fallback of newCustomActivityType.
        /// </summary>
        private ActLibrary ac;

        /// <summary>
        /// Framework handle used by nearly every method; it is copied from ac once, so a later
        /// change to ac.actfwk is not seen here.
        /// </summary>
        private ActFramework actfwk;

        // ACTIVTIES

        public Activities(ActLibrary actLibrary)
        {
            ac = actLibrary;

            // The library must already hold its framework at construction time, because this
            // reference is never refreshed.
            actfwk = ac.actfwk;
        }

        // Return a given activity type using name
        public ActivityType GetActivityType(string activityTypeName)
        {
            ActivityType[] aTypes;
            ActivityType aType = null;
            
            // The direct lookup is tried first; any exception from it is swallowed, and a null
            // result also falls through to the full scan below.
            try
            {
                ActivityType aType2 = actfwk.Activities.GetActivityType(activityTypeName);
                if(aType2 != null)
                {
                    return aType2;
                }
            }
            catch
            {
            }

            // Fallback scan over the whole type list, taking the first type whose Name equals the
            // input by string ==, which is exact and case-sensitive.
            aTypes = actfwk.Activities.GetActivityTypes(true);

            for (int i = 0; i < aTypes.Length; i++)
            {
                ActivityType at = aTypes[i];

                bool nextOne = at.Name == activityTypeName;

                if (!nextOne) continue;

                aType = at;
                break;
            }

            // Null when neither the direct lookup nor the scan found the name.
            return aType;
        }

        /// <summary>
        /// Creates a custom activity type whose results come from the string array, then returns
        /// the stored type by reading it back by name.
        /// </summary>
        public ActivityType newCustomActivityType(string _ActivityName, string[] _ActivityResults)
        {
            // One result entry per string, classed by position: for {"Cancel","Partial","Done"},
            // "Cancel" gets HistoryClearCancelled with true, "Partial" gets HistoryClearCompleted
            // and "Done" gets HistoryClearAll. A one-element array only takes the i == 0 branch,
            // and an empty array inserts the type with no results.
            BareCustomHistoryType[] result = new BareCustomHistoryType[_ActivityResults.Length];

            for (int i = 0; i < _ActivityResults.Length; i++)
            {
                if (i == 0)
                {
                    result[i] = new BareCustomHistoryType(_ActivityResults[i], "", HistoryClearType.HistoryClearCancelled, true);
                }
                else if (i == _ActivityResults.Length - 1)
                {
                    result[i] = new BareCustomHistoryType(_ActivityResults[i], "", HistoryClearType.HistoryClearAll, false);
                }
                else
                {
                    result[i] = new BareCustomHistoryType(_ActivityResults[i], "", HistoryClearType.HistoryClearCompleted, false);
                }

            }

            // The new type borrows an image: from "Task", else "Activity", else the first entry of
            // GetActivityTypes(), which throws IndexOutOfRangeException if that array is empty.
            ActivityType aType = GetActivityType("Task");
            if (aType == null) aType = GetActivityType("Activity");
            if (aType == null) aType = ac.actfwk.Activities.GetActivityTypes()[0];

            actfwk.Activities.InsertCustomActivityType(
                _ActivityName,
                "",
                aType == null ? null : aType.Image,
                true,
                result
            );

            // Reading back through the string overload returns the stored object, or null if no
            // type with exactly this name is found after the insert.
            return GetActivityType(_ActivityName);
        }

        // Return a given activity type using enum
        public Act.Framework.Activities.ActivityType GetActivityType(Act.Framework.Activities.StandardActivityType standardActivityType)
        {
            // Unlike the string overload, this has no fallback scan and no exception handling.
            ActivityType activityType = actfwk.Activities.GetActivityType(standardActivityType);
            return activityType;
        }


        /// <summary>
        /// A new list is built on each call, so a caller may change it without affecting later
        /// calls.
        /// </summary>
        public List<string> GetActivityFieldnames()
        {

            return new List<string>() { "ACTIVITY", "ACTIVITY_TYPE", "OUTCOME", "COMPANY", "CONTACT", "PHONE", "EMAIL", "PROJECT", "BUSINESS", "BUSINESS_DEPT", "COUNTRY", "POSITION", "STANDARD_INDUSTRY_CODE", "MARKETS", "DECISION_MAKING_ROLE", "LAST_TIME_OF_CONTACT", "NEXT_TIME_OF_CONTACT", "TIME_OF_CONTACT", "REASON_FOLLOWUP", "REASON_RESULT_OTHER", "RESPONSE_CAPTURE_1", "RESPONSE_CAPTURE_2" };
        }


        // Get one activity fields
        public string GetField_String(Act.Framework.Activities.IActivity activity, string fieldName, TimeZoneInfo myTimezone = null)
        {
            // Any field name that matches no case falls through and returns this empty string.
            string s = string.Empty;

            string fieldname = fieldName;

            // Keys are matched exactly and case-sensitively, spelled as they stand, such as
            // "PRIORTY", "SCHEDUL.WIT" and "TIMEZON_NAME".
            switch (fieldname)
            {
                case "TYPE":
                    s = (activity.Type.Name);
                    break;

                case "NOTES":
                    s = (activity.Details);
                    // Details are passed through Converters.ToPlainText before being returned.
                    s = Converters.ToPlainText(s);
                    break;

                case "DURATION":
                    s = activity.Duration;
                    break;

                case "ENDDATE":
                    {
                        // The date and time cases move OccurEndTime or OccurTime into myTimezone
                        // with Converters.ChangeTimezone, then format them with the current
                        // culture's short date or short time pattern.
                        DateTime edate = Converters.ChangeTimezone(activity.OccurEndTime, myTimezone);
                        s = edate.ToShortDateString();
                    }
                    break;

                case "ENDTIME":
                    {
                        DateTime etime = Converters.ChangeTimezone(activity.OccurEndTime, myTimezone);
                        s = etime.ToShortTimeString();
                    }
                    break;

                case "LOCATION":
                    s = activity.Location;
                    break;

                case "PRIORTY":
                    s = (activity.Priority.Name);
                    break;

                case "TIMEZONE_INITIALS":
                    {
                        // This case, "COMPLETION_%" and "TIMEZON_NAME" call members of myTimezone
                        // directly, so they need a non-null zone; with the default null they throw
                        // NullReferenceException. The daylight or standard name is chosen by
                        // whether OccurTime falls in daylight saving in that zone, then shortened
                        // to initials.
                        bool daylightSavTimeFlag = myTimezone.IsDaylightSavingTime(activity.OccurTime);
                        s = daylightSavTimeFlag ? Converters.ToInitials(myTimezone.DaylightName) : Converters.ToInitials(myTimezone.StandardName);
                    }
                    break;

                case "REGARDING_2":
                    s = (activity.Regarding);
                    break;

                case "SCHEDUL.BY":
                    s = activity.ScheduledBy;
                    break;

                case "SCHEDUL.FOR":
                    s = activity.ScheduledFor;
                    break;

                case "SCHEDUL.WIT":
                    s = activity.ScheduledWith;
                    break;

                case "SCHEDUL.COM":
                    s = activity.ScheduledWithCompany;
                    break;

                case "SCHEDUL.PHN":
                    s = activity.ScheduledWithPhone;
                    break;

                case "START_TIME":
                    {
                        DateTime sdate = Converters.ChangeTimezone(activity.OccurTime, myTimezone);
                        s = sdate.ToShortTimeString();
                    }
                    break;

                case "START_DATE":
                    {
                        DateTime sdate = Converters.ChangeTimezone(activity.OccurTime, myTimezone);
                        s = sdate.ToShortDateString();
                    }
                    break;

                case "COMPLETION_%":
                    {
                        TimeSpan utcOffset = myTimezone.GetUtcOffset(activity.OccurTime);

                        s = string.Format("{0}{1}", utcOffset.TotalHours > 0 ? " Day Ago" : "", utcOffset.TotalHours);
                    }
                    break;

                case "TIME_AND_DUR":
                    s = activity.TimeAndDurationString;
                    break;

                case "TIMEZON_NAME":
                    {
                        bool daylightSavTimeFlag = myTimezone.IsDaylightSavingTime(activity.OccurTime);
                        // Same daylight-or-standard choice as "TIMEZONE_INITIALS", but returns the
                        // full zone name.
                        s = daylightSavTimeFlag ? myTimezone.DaylightName : myTimezone.StandardName;
                    }
                    break;
            }

            return s;
        }

        // scheduled_activities_between_these_dates

        public ActivityList GetActivities(DateTime? scheduledFrom, DateTime? scheduledTo, List<ActivityType> activityTypes)
        {
            // Type IDs for the ActivityTypeID filter; a null or empty list leaves the list empty,
            // and then no type filter is added.
            List<int> ati = new List<int>();
            if (activityTypes != null && activityTypes.Count > 0)
            {
                foreach (ActivityType at in activityTypes)
                    ati.Add(at.ActivityTypeId);
            }

            if (!scheduledFrom.HasValue)
            {
                // With no start date, activities are fetched from DateTime.Now up to
                // MAX_SMALL_DATE_TIME, sorted by StartTime ascending; scheduledTo is ignored in
                // this branch.
                ActivityList list = actfwk.Activities.GetActivityList(
                  new ActivitySortCriteria(new ActivityFieldDescriptor(ActivityField.StartTime), System.ComponentModel.ListSortDirection.Ascending),
                  (ati.Count > 0) ?
                  new IActivityFilterCriteria[] { new ActivityInFilterCriteria(new ActivityFieldDescriptor(ActivityField.ActivityTypeID), ati.ToArray()) } :
                  new IActivityFilterCriteria[] { },
                  DateTime.Now, actfwk.Activities.MAX_SMALL_DATE_TIME);
                return list;
            }
            else
            {
                // A missing end date becomes the framework maximum, so the StartTime filter has no
                // upper limit.
                if (!scheduledTo.HasValue) scheduledTo = actfwk.Activities.MAX_SMALL_DATE_TIME;
                // The range arguments run from scheduledFrom to the maximum, and the StartTime
                // date filter is what applies scheduledTo; the type filter comes first when types
                // were given.
                ActivityList list = actfwk.Activities.GetActivityList(
                    new ActivitySortCriteria(new ActivityFieldDescriptor(ActivityField.StartTime), ListSortDirection.Ascending),
                    (ati.Count > 0) ?
                    new IActivityFilterCriteria[] { new ActivityInFilterCriteria(new ActivityFieldDescriptor(ActivityField.ActivityTypeID), ati.ToArray()), new ActivityDateFilterCriteria(new ActivityFieldDescriptor(ActivityField.StartTime), scheduledFrom.Value, scheduledTo.Value) } :
                    new IActivityFilterCriteria[] { new ActivityDateFilterCriteria(new ActivityFieldDescriptor(ActivityField.StartTime), scheduledFrom.Value, scheduledTo.Value) },
                    scheduledFrom.Value, actfwk.Activities.MAX_SMALL_DATE_TIME);
                return list;
            }
        }

        /// <summary>
        /// Same type-ID handling as GetActivities, but filters on EndTime and returns calendar
        /// instances seen through the given accessors.
        /// </summary>
        public Activity[] GetActivitiesEnding(DateTime endDateStart, DateTime endDateEnd, List<ActivityType> activityTypes, ActivityAccessor[] activityAccessors)
        {

            // Looking for activities in next 24 hours
            List<int> ati = new List<int>();
            if (activityTypes != null && activityTypes.Count > 0)
            {
                foreach (ActivityType at in activityTypes)
                    ati.Add(at.ActivityTypeId);
            }

            // The EndTime filter uses the exact times, while the fetch window is widened to whole
            // days; for an endDateStart of 10:30 on one day and an endDateEnd of 09:00 the next,
            // the window is midnight of the first day to midnight after the second.
            IActivityFilterCriteria[] crit = (ati.Count > 0) ?
                new IActivityFilterCriteria[] {
                        new ActivityInFilterCriteria(new ActivityFieldDescriptor(ActivityField.ActivityTypeID), ati.ToArray()),
                        new ActivityDateFilterCriteria(new ActivityFieldDescriptor(ActivityField.EndTime), endDateStart, endDateEnd)
                } :
                new IActivityFilterCriteria[] {
                        new ActivityDateFilterCriteria(new ActivityFieldDescriptor(ActivityField.EndTime), endDateStart, endDateEnd)

                };

            // Instances are fetched from midnight of endDateStart's day to the end of endDateEnd's
            // day; results must fall in that window and in the end-time filter both.
            return actfwk.Activities.GetActivitiesForCalendar(
                crit, activityAccessors, false,
                endDateStart.Date, endDateEnd.Date.AddHours(24)
                );

        }

        public Activity GetActivity(History history)
        {
            Activity Activity;
            // ActivityClearedId is the activity that this history record cleared; Guid.Empty
            // returns null without any query.
            Guid ActivityKey = history.ActivityClearedId;
            if (ActivityKey != Guid.Empty)
                Activity = actfwk.Activities.GetActivityInstancesByActivityId(new Guid[] { ActivityKey })[0];
            else
                Activity = null;
            return Activity;
        }

        public Contact GetFirstAcivityContact(IActivity a)
        {
            ContactList cl = actfwk.Activities.ActivityContactsAsContactList(a, null);
            // Null when the list is null or empty, otherwise the first contact in list order.
            if (cl != null && cl.Count > 0) return cl[0]; else return null;
        }
        public ContactList GetAcivityContact(IActivity a)
        {
            // Same lookup as GetFirstAcivityContact, but returns the whole list as it comes back.
            return actfwk.Activities.ActivityContactsAsContactList(a, null);
        }

        public string GetContactNames(IActivity activity)
        {
            // Joins "FirstName LastName" per contact with ", " between, for example "First1 Last1,
            // First2 Last2"; with no contacts it returns an empty string.
            StringBuilder stringBuilder = new StringBuilder();
            foreach (ActivityContact current in activity.ActivityContacts)
            {
                if (stringBuilder.Length > 0)
                {
                    stringBuilder.Append(", ");
                }
                stringBuilder.Append(current.FirstName + " " + current.LastName);
            }
            return stringBuilder.ToString();
        }

        // Scheduled NEW ACTIVITY

        public ActivityTemplate schedule_Meeting(Contact _C, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor)
        {
            // Always the MeetingInPerson type, passed through the seven-parameter Contact
            // overload, so the meeting is not timeless and has no alarm.
            ActivityType ActivityType = actfwk.Activities.GetActivityType(StandardActivityType.MeetingInPerson);
            return schedule_Activity(_C, ActivityType, _StartDateTime, _DurationMinutes, _Regarding, _Details, _ScheduleFor);
        }

        /// <summary>
        /// Saves a multi-contact activity, then links one opportunity to it as a separate,
        /// failure-tolerant step.
        /// </summary>
        public ActivityTemplate schedule_Activity(ContactList _C, Opportunity opportunity, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, System.Drawing.Color? colour = null, string location = null)
        {
            // The end is the start plus the duration: 09:00 with 45 minutes ends at 09:45, and 0
            // minutes gives equal start and end and also makes the activity timeless below.
            ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
                _Type,
                _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID
                );

            foreach (Contact contact in _C)
                activityTemplate.ActivityContacts.Add(contact);

            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;
            activityTemplate.IsTimeless = _DurationMinutes == 0;
            activityTemplate.IsAlarmed = false;
            if (colour.HasValue)
                activityTemplate.BannerColor = colour.Value;
            if (location != null)
                activityTemplate.Location = location;
            // Saving comes before the opportunity step, because that step looks the activity up by
            // ActivityId and updates the fetched instance, not the template.
            activityTemplate.Update();

            if (opportunity != null)
            {
                // Any exception while linking is swallowed; the activity stays saved without the
                // link, and the caller gets the template with no sign of the failure.
                try
                {

                    ActivityList al = actfwk.Activities.GetActivityInstancesByActivityId(new Guid[] { activityTemplate.ActivityId });
                    if (al != null && al.Count > 0)
                    {
                        al[0].SetOpportunities(actfwk.Opportunities.GetOpportunityAsOpportunityList(opportunity));
                        al[0].Update();
                    }
                }
                catch (Exception)
                {
                    // does not update linked records
                }
            }

            return activityTemplate;
        }

        public ActivityTemplate schedule_Activity(ContactList _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor)
        {

            // Shortcut into the ten-parameter overload: not timeless, no alarm, lead time 0.
            return schedule_Activity(_C, _Type, _StartDateTime, _DurationMinutes, _Regarding, _Details, _ScheduleFor, false, false, 0);
        }

        /// <summary>
        /// Here IsTimeless comes only from _isTimeless and does not depend on the duration, unlike
        /// the overload that takes an opportunity.
        /// </summary>
        public ActivityTemplate schedule_Activity(ContactList _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            ActivityTemplate activity = actfwk.Activities.CreateActivity(
                _Type,
                _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            foreach (Contact contact in _C)
                activity.ActivityContacts.Add(contact);

            activity.Regarding = _Regarding;
            activity.Details = _Details;
            activity.IsTimeless = _isTimeless;
            activity.IsAlarmed = _hasAlarm;
            // LeadMinutes is set only when an alarm is requested; otherwise it keeps the
            // template's default.
            if (_hasAlarm) activity.LeadMinutes = _AlarmLeadMinutes;
            activity.Update();
            return activity;
        }

        /// <summary>
        /// Reuses an open activity of the same type for this contact whose scheduled time equals
        /// _StartDateTime exactly, looking at first instances only; otherwise it builds a new one
        /// with the explicit end time.
        /// </summary>
        public IActivity schedule_Activity(Contact _C, ActivityType _Type, DateTime _StartDateTime, DateTime _EndDateTime, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes, string _ExternalId)
        {


            //  Check for existing activity with same type/date/contact
            ActivityList existing = actfwk.Activities.GetActivitiesForContact(null,
                                      new IActivityFilterCriteria[]
                                       {
                                       new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.ScheduledTime), ComparisonFilterCriteria.Operation.EqualTo, _StartDateTime),
                                       new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.IsCleared), ComparisonFilterCriteria.Operation.EqualTo, 0),
                                       new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.ActivityTypeID), ComparisonFilterCriteria.Operation.EqualTo, _Type.ActivityTypeId)
                                       },
                                      _C, Act.Framework.Activities.FirstInstanceRestriction.FirstInstanceOnly);

            // Only the first match is used, and only its ExternalId changes; _Details, _Regarding
            // and the other arguments are not applied to it. A new template gets no ExternalId.
            // Neither branch calls Update, so the caller must save the result.
            IActivity result;
            if (existing != null && existing.Count > 0)
            {
                existing[0].ExternalId = _ExternalId;
                result = existing[0];
            }
            else
            {
                // create NEW ACTIVITY
                ActivityTemplate template = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _EndDateTime, _ScheduleFor.ID);
                template.Details = _Details;
                template.ActivityContacts.Add(_C);
                template.IsTimeless = _isTimeless;
                template.IsAlarmed = _hasAlarm;
                template.Regarding = _Regarding;
                if (_hasAlarm) template.LeadMinutes = _AlarmLeadMinutes;

                result = template;
            }

            return result;
        }

        // Create a NEW ACTIVITY NO DUPLICATES
        public void schedule_Activity_NoDuplicate(Contact _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor)
        {
            //  Check for existing activity with same type/date/contact
            ActivityList existing = actfwk.Activities.GetActivitiesForContact(null,
                                      new IActivityFilterCriteria[]
                                       {
                                       new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.IsCleared), ComparisonFilterCriteria.Operation.EqualTo, 0), 
                                       new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.Regarding), ComparisonFilterCriteria.Operation.EqualTo, _Regarding), 
                                       new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.ActivityTypeID), ComparisonFilterCriteria.Operation.EqualTo, _Type.ActivityTypeId)
                                       },
                                      _C, Act.Framework.Activities.FirstInstanceRestriction.FirstInstanceOnly);
            // Matching is by Regarding text and type, not by time, so each open match for this
            // contact is moved to the new start and saved one by one; duration and details are not
            // applied to them. With no match, the ten-parameter overload creates and saves a new
            // activity.
            if (existing != null && existing.Count > 0)
            {
                foreach (Activity item in existing)
                {
                    item.StartTime = _StartDateTime;
                    item.Update();
                }
            }
            else
                schedule_Activity(_C, _Type, _StartDateTime, _DurationMinutes, _Regarding, _Details, _ScheduleFor, false, false, 0);
        }

        public ActivityTemplate schedule_Activity(Contact _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor)
        {
            // Shortcut into the ten-parameter Contact overload with not timeless, no alarm and
            // lead time 0.
            return schedule_Activity(_C, _Type, _StartDateTime, _DurationMinutes, _Regarding, _Details, _ScheduleFor, false, false, 0);
        }

        /// <summary>
        /// Single-contact form of the ten-parameter overload; the activity is saved by Update
        /// before it is returned.
        /// </summary>
        public ActivityTemplate schedule_Activity(Contact _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
                _Type,
                _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            activityTemplate.IsTimeless = _isTimeless;

            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;

            activityTemplate.ActivityContacts.Add(_C);
            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;

            activityTemplate.Update();

            return activityTemplate;
        }

        /// <summary>
        /// Links only the company and adds no contacts, so the activity is tied to the company
        /// record alone.
        /// </summary>
        public ActivityTemplate schedule_Activity(Company _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
               _Type,
               _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            activityTemplate.SetCompanies(actfwk.Companies.GetCompanyAsCompanyList(_C));
            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;
            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;
            activityTemplate.Update();

            return activityTemplate;
        }

        public ActivityTemplate schedule_Activity(Opportunity _O, bool _LinkToContacts, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
                        _Type,
                        _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            activityTemplate.SetOpportunities(actfwk.Opportunities.GetOpportunityAsOpportunityList(_O));
            // With _LinkToContacts, every contact from _O.GetContacts(null) is added; a null or
            // empty list leaves the activity with only the opportunity link.
            if (_LinkToContacts)
            {
                ContactList contactlist = _O.GetContacts(null);
                if (contactlist != null && contactlist.Count > 0)
                {
                    foreach (Contact _C in contactlist)
                        activityTemplate.ActivityContacts.Add(_C);
                }
            }

            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;

            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;

            activityTemplate.Update();


            return activityTemplate;
        }

        /// <summary>
        /// Location is assigned whatever was passed, including null.
        /// </summary>
        public ActivityTemplate schedule_Activity(Contact _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes, string _Location)
        {
            ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
               _Type,
               _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;

            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;

            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;
            activityTemplate.ActivityContacts.Add(_C);

            activityTemplate.Location = _Location;

            activityTemplate.Update();

            return activityTemplate;
        }

        // PRIORITIES AND COLOUR

        public ActivityTemplate schedule_Activity(Contact _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding,
                                                  string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes, ActivityPriority _Priority, System.Drawing.Color? colour)
        {
            // Adds priority and an optional banner colour; with no colour, BannerColor keeps the
            // template's default.
            ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
                _Type,
                _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            activityTemplate.ActivityContacts.Add(_C);
            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;
            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;
            activityTemplate.Priority = _Priority;
            if (colour.HasValue)
                activityTemplate.BannerColor = colour.Value;
            activityTemplate.Update();

            return activityTemplate;
        }

        public ActivityTemplate schedule_Activity(Contact _C, OpportunityList _Opportunities, ActivityType _Type,
                                                  DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details,
                                                  User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            // A null opportunity list skips SetOpportunities, so the activity is saved with the
            // contact only.
            bool _hasOpportunities = _Opportunities != null;

            ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
                _Type,
                _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            if (_hasOpportunities)
                activityTemplate.SetOpportunities(_Opportunities);

            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;

            activityTemplate.ActivityContacts.Add(_C);
            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;
            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;

            activityTemplate.Update();
            return activityTemplate;
        }

        //overloaded as the meeting adder has group
        public ActivityTemplate schedule_Activity(Group _G, ContactList _Contacts, ActivityType _Type, DateTime _StartDateTime,
                                                  int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            // Attendees come from _Contacts; a null list falls back to the scheduling user's own
            // Contact, while an empty non-null list adds no contacts.
            bool _HasContacts = _Contacts != null;

            ActivityTemplate activityTemplate = actfwk.Activities.CreateActivity(
                _Type,
                _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            activityTemplate.IsTimeless = _isTimeless;
            activityTemplate.IsAlarmed = _hasAlarm;
            // The group is wrapped in a one-item GroupList before it is set on the template.
            activityTemplate.SetGroups(actfwk.Groups.GetGroupAsGroupList(_G));

            if (_hasAlarm)
                activityTemplate.LeadMinutes = _AlarmLeadMinutes;

            if (_HasContacts)
            {
                foreach (Contact _C in _Contacts)
                    activityTemplate.ActivityContacts.Add(_C);
            }
            else
            {
                activityTemplate.ActivityContacts.Add(_ScheduleFor.Contact);
            }

            activityTemplate.Regarding = _Regarding;
            activityTemplate.Details = _Details;
            activityTemplate.Update();

            return activityTemplate;
        }

        //ACTIVITY SERIES

        public ActivitySeries get_ActivitySeries(string _SeriesName)
        {

            // Linear scan of the series templates; the first with an exactly equal Name wins, and
            // null means none matched.
            ActivitySeriesList ASL = actfwk.ActivitySeries.GetActivitySeriesTemplates();

            foreach (ActivitySeries series in ASL)
            {
                if (series.Name == _SeriesName)
                    return series;
            }
            return null;
        }

        public void schedule_ActivitySeries(User _RecordManager, string _SeriesName, ContactList _Contacts, DateTime _AnchorDate)
        {
            // Two guards: the name must exist and the template must be found, and the method
            // returns silently if either fails, scheduling nothing.
            bool nextOne = actfwk.ActivitySeries.ActivitySeriesNameExists(_SeriesName);
            if (!nextOne) return;

            ActivitySeries _ASeries = get_ActivitySeries(_SeriesName);

            if (_ASeries == null) return;

            for (int i = 0; i < _ASeries.Items.Count; i++)
            {
                // Items that have no organizer get the record manager's calendar delegate grantor;
                // items that already have one keep it.
                if (_ASeries.Items[i].Organizer == null)
                {
                    CalendarDelegateGrantor calenderDel = actfwk.CalendarDelegates.GetCalendarDelegateGrantorByAccessorId(_RecordManager.ID);
                    _ASeries.Items[i].Organizer = calenderDel;
                }

                // Each item's contacts are cleared and refilled from _Contacts, so every item ends
                // up with the same attendee list.
                _ASeries.Items[i].ActivityContacts.Clear();
                IEnumerator enumerator = _Contacts.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    Contact _C = (Contact)enumerator.Current;
                    _ASeries.Items[i].ActivityContacts.Add(_C);
                }
            }

            // Scheduling runs once, after all items are edited, with item timing anchored on
            // _AnchorDate.
            actfwk.ActivitySeries.ScheduleActivitySeries(_ASeries, _AnchorDate);
        }


        public void schedule_ActivitySeries(User _RecordManager, string _SeriesName, string _SeriesID, ContactList _Contacts, DateTime _AnchorDate)
        {
            bool nextOne = actfwk.ActivitySeries.ActivitySeriesNameExists(_SeriesName);
            if (!nextOne) return;


            ActivitySeries _ASeries = get_ActivitySeries(_SeriesName);

            if (_ASeries == null) return;

            for (int i = 0; i < _ASeries.Items.Count; i++)
            {
                // A null or empty _SeriesID leaves Regarding as it is. Otherwise, when Regarding
                // does not start with "This", the ID and a space are prefixed: "S7" with "Call
                // back" gives "S7 Call back", the prefix that clear_ActivitySeriesActivities looks
                // for. StartsWith needs a non-null Regarding on each item.
                if (!string.IsNullOrEmpty(_SeriesID))
                {
                    bool _resultCriteria = _ASeries.Items[i].Regarding.StartsWith("This");
                    if (_resultCriteria)
                    {
                        _ASeries.Items[i].Regarding = _SeriesID + _ASeries.Items[i].Regarding.Substring(1);
                    }
                    else
                    {
                        _ASeries.Items[i].Regarding = _SeriesID + " " + _ASeries.Items[i].Regarding;
                    }
                }

                // Organizer and contact handling here is the same as in the overload without a
                // series ID.
                if (_ASeries.Items[i].Organizer == null)
                {
                    CalendarDelegateGrantor calenderDel = actfwk.CalendarDelegates.GetCalendarDelegateGrantorByAccessorId(_RecordManager.ID);
                    _ASeries.Items[i].Organizer = calenderDel;
                }

                _ASeries.Items[i].ActivityContacts.Clear();
                IEnumerator enumerator = _Contacts.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    Contact _C = (Contact)enumerator.Current;
                    _ASeries.Items[i].ActivityContacts.Add(_C);
                }
            }

            actfwk.ActivitySeries.ScheduleActivitySeries(_ASeries, _AnchorDate);

        }

        //delete a single Activity
        public void delete_Activity(Activity ACTIVITY)
        {
            // Get default CALENDAR
            ActivityAccessor accessor = actfwk.CalendarDelegates.UserAsDelegationGrantor();

            //only if not cleared
            bool _Cleared = ACTIVITY.IsCleared;

            // Cleared activities are left alone with no error; open ones are deleted through the
            // current user's calendar accessor fetched above.
            if (_Cleared) { return; }
            actfwk.Activities.DeleteActivity(ACTIVITY, accessor, true);

        }

        /// <summary>
        /// Deletes open activities, per contact, whose ActivitySeriesAppliedId equals _SeriesKey.
        /// </summary>
        public void delete_ActivitySeries_OpenActivities(ContactList _Contacts, Guid _SeriesKey)
        {
            // Some criteria
            ActivitySortCriteria SORT_Followup = new ActivitySortCriteria(new ActivityFieldDescriptor(ActivityField.ScheduledTime), ListSortDirection.Ascending);

            // Get default CALENDAR
            ActivityAccessor accessor = actfwk.CalendarDelegates.UserAsDelegationGrantor();

            // Our criteria
            IActivityFilterCriteria[] criteria = new IActivityFilterCriteria[] {
             new ActivityInFilterCriteria(new ActivityFieldDescriptor(ActivityField.IsCleared), new bool[] { false })};



            foreach (Contact contact in _Contacts)
            {
                // The query asks for all instances rather than only the first, so each occurrence
                // can be tested and deleted separately.
                ActivityList activities = actfwk.Activities.GetActivitiesForContact(SORT_Followup, criteria, contact, FirstInstanceRestriction.None);

                int nActivities = activities.Count;

                foreach (Activity activity in activities)
                {
                    // IsCleared is checked again inside the loop, on top of the query's
                    // not-cleared filter.
                    bool _Cleared = activity.IsCleared;
                    if (_Cleared) { continue; }

                    bool _isMatchedByGuid = activity.ActivitySeriesAppliedId == _SeriesKey;
                    // Activities from any other series, or from no series, are skipped.
                    if (!_isMatchedByGuid) continue;

                    actfwk.Activities.DeleteActivity(activity, accessor, true);
                }
            }
        }

        /// <summary>
        /// Deletes (rather than clears) each contact's open activities, chosen by the text at the
        /// start of Regarding.
        /// </summary>
        public void clear_ActivitySeriesActivities(ContactList _Contacts, string _SeriesID)
        {
            // Some criteria
            ActivitySortCriteria SORT_Followup = new ActivitySortCriteria(new ActivityFieldDescriptor(ActivityField.ScheduledTime), ListSortDirection.Ascending);

            // Get default CALENDAR
            ActivityAccessor accessor = actfwk.CalendarDelegates.UserAsDelegationGrantor();

            // Our criteria
            IActivityFilterCriteria[] criteria = new IActivityFilterCriteria[] {
             new ActivityInFilterCriteria(new ActivityFieldDescriptor(ActivityField.IsCleared), new bool[] { false })};


            IEnumerator enumerator = _Contacts.GetEnumerator();

            while (enumerator.MoveNext())
            {
                Contact contact = (Contact)enumerator.Current;
                ActivityList activities = actfwk.Activities.GetActivitiesForContact(SORT_Followup, criteria, contact, FirstInstanceRestriction.None);

                int nActivities = activities.Count;

                // Cancel each unhandled followup activity
                foreach (Activity activity in activities)
                {
                    bool _Cleared = activity.IsCleared;
                    if (_Cleared) { continue; }

                    // An activity matches when Regarding starts with "Followup", or when a
                    // non-empty _SeriesID is its prefix: with "S7", both "Followup call" and "S7
                    // Call back" are deleted, while with an empty ID only the "Followup" ones are
                    // deleted. Regarding must be non-null for StartsWith.
                    bool _resultCriteria = (!activity.Regarding.StartsWith("This") && activity.Regarding.StartsWith("Followup"))
                                           || (!string.IsNullOrEmpty(_SeriesID) && activity.Regarding.StartsWith(_SeriesID));

                    if (!_resultCriteria) { continue; }

                    actfwk.Activities.DeleteActivity(activity, accessor, true);
                }
            }
        }

    }
}
