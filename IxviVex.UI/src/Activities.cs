using Act.Framework;
using System;
using System.Collections.Generic;
using System.Text;
using Act.Framework.Activities;
using Act.Framework.Histories;
using Act.Framework.CalendarDelegates;
using Act.Framework.ActivitySeries;
using Act.Framework.Opportunities;
using System.ComponentModel;
using System.Drawing;
using Act.Framework.ActivityAccessors;
using Act.Framework.Contacts;
using Act.Framework.Users;
using Act.Framework.Groups;
using Act.Shared.Collections;
using Act.Framework.Companies;

namespace IxviVex
{
    /// <summary>
    /// Stateless apart from the two framework references below; every method reads or writes
    /// through them on each call and caches nothing between calls.
    /// </summary>
    public class Activities
    {


        /// <summary>
        /// Read only for its actfwk member, which is used by the icon fallback in
        /// newCustomActivityType, the duplicate searches for a contact, and the company and
        /// opportunity list lookups in the company and opportunity overloads.
        /// </summary>
        private ActLibrary ac;
        /// <summary>
        /// Framework instance behind almost every call here; it must be non-null before any method
        /// other than GetActivityFieldnames or GetContactNames runs, or a NullReferenceException
        /// follows.
        /// </summary>
        private Act.Framework.ActFramework actfwk;


        /// <summary>
        /// GetActivityType
        /// </summary>
        /// <param name="activityTypeName"></param>
        /// <returns></returns>
        public ActivityType GetActivityType(string activityTypeName)
        {
            // Starts as null so that a name found by neither lookup returns null rather than
            // throwing.
            ActivityType returnValue = null;
            // The direct lookup by name is tried first; any exception it raises is swallowed, and
            // a null result also falls through to the scan below, so a name the direct lookup
            // cannot resolve still gets a second chance.
            try
            {
                ActivityType actType = actfwk.Activities.GetActivityType(activityTypeName);
                if (actType != null)
                {
                    return actType;
                }
            }
            catch { }

            // Fallback scan, reached when the direct lookup threw or returned null; it walks every
            // type that GetActivityTypes(true) returns.
            ActivityType[] actTypes = actfwk.Activities.GetActivityTypes(true);

            foreach (ActivityType t in actTypes)
            {
                // Exact, case-sensitive ordinal comparison; the first type with that Name wins and
                // later ones with the same name are ignored.
                if (t.Name == activityTypeName)
                {
                    returnValue = t;
                    break;
                }
            }
            return returnValue;
        }
        /// <summary>
        /// NewCustomActivityType method
        /// </summary>
        /// <param name="_ActivityName"></param>
        /// <param name="_ActivityResults"></param>
        /// <returns></returns>
        public ActivityType newCustomActivityType(string _ActivityName, string[] _ActivityResults)
        {
            // Create Array of CustomHistories
            BareCustomHistoryType[] bareCustomHistories = new BareCustomHistoryType[_ActivityResults.Length];

            // Set result codes to clears type.
            for (int i = 0; i < _ActivityResults.Length; i++)
            {
                // Each result name becomes a history type whose clear type depends on its
                // position. For results Held, Moved, Done, the first is NewCycle with the flag
                // true, the middle is ContinueCycle and the last is CycleCompleted, both with
                // false. A single result only takes the first branch, so it is NewCycle and no
                // CycleCompleted entry exists. An empty array creates the type with no results.
                bool firstclear = (i == 0);

                if (firstclear)
                    bareCustomHistories[i] = new BareCustomHistoryType(
                        _ActivityResults[i],
                        "",
                        HistoryClearType.NewCycle,
                        true);
                else if (i == _ActivityResults.Length - 1)
                    bareCustomHistories[i] = new BareCustomHistoryType(
                        _ActivityResults[i],
                        "",
                        HistoryClearType.CycleCompleted,
                        false);
                else
                    bareCustomHistories[i] = new BareCustomHistoryType(
                        _ActivityResults[i],
                        "",
                        HistoryClearType.ContinueCycle,
                        false);
            }

            // Determine which icon the new activity type uses
            ActivityType actType = GetActivityType("Personal Activity");

            // The icon source falls back from the "Personal Activity" type to "Appointment", both
            // found through the string lookup above, so a missing type moves on to the next
            // choice.
            if (actType == null)
                actType = GetActivityType("Appointment");



            // Last resort is the first entry of the type list from ac.actfwk; the conditional in
            // the insert below passes a null image only if actType is still null at that point.
            if (actType == null)
                actType = ac.actfwk.Activities.GetActivityTypes()[0];


            // Create activity type
            actfwk.Activities.InsertCustomActivityType(
                _ActivityName,
                "",
                actType!=null? actType.Image:null,
                true,
                bareCustomHistories);

            // The new type is read back by name through GetActivityType(string) rather than taken
            // from the insert call, so the result is whatever that lookup matches for
            // _ActivityName, or null.
            return GetActivityType(_ActivityName);

        }

        /// <summary>
        /// GetActivityType
        /// </summary>
        /// <param name="standardActivityType"></param>
        /// <returns></returns>
        public ActivityType GetActivityType(StandardActivityType standardActivityType)
        {
            // Thin pass-through for the built-in types, with no fallback scan and no exception
            // handling, unlike the string overload.
            return actfwk.Activities.GetActivityType(standardActivityType);
        }

        /// <summary>
        /// GetActivityFieldNames
        /// </summary>
        /// <returns></returns>
        public List<string> GetActivityFieldnames()
        {
            // Returns a new list on each call, so callers may change it freely. GetField_String
            // has cases for only some of these names. OccurDayOfWeek, TimeOpen, Elapsed, Overdue,
            // PriorityName, IsTimeless, ActivityTypeId and Owner fall through its switch and give
            // an empty string. Its TimeZone, TimeZoneName and UtcOffset cases are not listed here.
            return new List<string>
            {
                "OccurDate",
                "OccurTime",
                "OccurEndDate",
                "OccurEndTime",
                "OccurDayOfWeek",
                "TimeOpen",
                "Elapsed",
                "Overdue",
                "Duration",
                "Priority",
                "PriorityName",
                "IsTimeless",
                "TimeAndDurationString",
                "Regarding",
                "Details",
                "ScheduledWith",
                "ScheduledWithCompany",
                "ScheduledWithPhone",
                "ActivityTypeId",
                "Type",
                "ScheduledBy",
                "ScheduledFor",
                "Owner",
                "Location"
            };

        }

        /// <summary>
        /// GetField_as_string
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="fieldName"></param>
        /// <param name="myTimezone"></param>
        /// <returns></returns>
        public string GetField_String(IActivity activity, string fieldName, TimeZoneInfo myTimezone = null)
        {
            // Names with no matching case keep this empty string, so an unknown field name returns
            // "" instead of throwing.
            string field = string.Empty;
            TimeSpan myBias;
            DateTime tempDate;

            // Matching is exact and case-sensitive, as a C# string switch compares ordinally;
            // "type" would match nothing and give "".
            switch (fieldName)
            {
                case "Type":
                    field = activity.Type.Name;
                    break;
                case "Details":
                    // Details is not returned raw: it passes through Converters.ToPlainText, and
                    // that result is cast to string.
                    field = (string)Converters.ToPlainText(activity.Details);
                    break;
                case "Location":
                    field = activity.Location;
                    break;
                case "Priority":
                    field = activity.Priority.Name;
                    break;
                // TimeZone, TimeZoneName and UtcOffset call members on myTimezone directly, so
                // they need a non-null zone even though the parameter defaults to null. Daylight
                // time is tested at the activity's OccurTime, so one zone can give different names
                // for activities on either side of a clock change.
                case "TimeZone":
                    if (myTimezone.IsDaylightSavingTime(activity.OccurTime))
                        field = Converters.ToInitials(myTimezone.DaylightName);
                    else
                        field = Converters.ToInitials(myTimezone.StandardName);
                    break;
                case "Duration":
                    field = activity.Duration;
                    break;
                case "OccurEndDate":
                    // Date and time cases pass OccurTime or OccurEndTime through
                    // Converters.ChangeTimezone with myTimezone. They then format with the current
                    // culture's short date or short time pattern, so the text depends on the
                    // machine's culture settings.
                    tempDate = Converters.ChangeTimezone(activity.OccurEndTime, myTimezone);
                    field = tempDate.ToShortDateString();
                    break;
                case "OccurEndTime":
                    tempDate = Converters.ChangeTimezone(activity.OccurEndTime, myTimezone);
                    field = tempDate.ToShortTimeString();
                    break;
                case "Regarding":
                    field = activity.Regarding;
                    break;
                case "OccurDate":
                    tempDate = Converters.ChangeTimezone(activity.OccurTime, myTimezone);
                    field = tempDate.ToShortDateString();
                    break;
                case "OccurTime":
                    tempDate = Converters.ChangeTimezone(activity.OccurTime, myTimezone);
                    field = tempDate.ToShortTimeString();
                    break;
                case "UtcOffset":
                    // The offset is taken at OccurTime. A plus sign is added only for positive
                    // hours, because negative values already carry a minus from number formatting,
                    // and zero gets no sign. So 5.5 hours gives "UTC+5.5", -8 gives "UTC-8" and 0
                    // gives "UTC0". The number uses the current culture, so the decimal separator
                    // can differ.
                    myBias = myTimezone.GetUtcOffset(activity.OccurTime);
                    field = string.Format("UTC{0}{1}", myBias.TotalHours > 0 ? "+" : "", myBias.TotalHours);
                    break;
                case "ScheduledBy":
                    field = activity.ScheduledBy;
                    break;
                case "ScheduledFor":
                    field = activity.ScheduledFor;
                    break;
                case "ScheduledWith":
                    field = activity.ScheduledWith;
                    break;
                case "TimeZoneName":
                    // Same daylight test as the TimeZone case, but the full zone name is returned
                    // instead of being passed to Converters.ToInitials.
                    if (myTimezone.IsDaylightSavingTime(activity.OccurTime))
                        field = myTimezone.DaylightName;
                    else
                        field = myTimezone.StandardName;
                    break;
                case "ScheduledWithPhone":
                    field = activity.ScheduledWithPhone;
                    break;
                case "ScheduledWithCompany":
                    field = activity.ScheduledWithCompany;
                    break;
                case "TimeAndDurationString":
                    field = activity.TimeAndDurationString;
                    break;
            }

            return field;
        }


        /// <summary>
        /// GetActivities
        /// </summary>
        /// <param name="scheduledFrom"></param>
        /// <param name="scheduledTo"></param>
        /// <param name="activityTypes"></param>
        /// <returns></returns>
        public ActivityList GetActivities(DateTime? scheduledFrom, DateTime? scheduledTo, List<ActivityType> activityTypes)
        {
            // Gathers the IDs of every given type; a null or empty list leaves this empty, so no
            // type filter is added below.
            List<int> activityTypeIDs = new List<int>();
            if (activityTypes != null && activityTypes.Count > 0)
            {
                foreach (ActivityType t in activityTypes)
                    activityTypeIDs.Add(t.ActivityTypeId);
            }

            // With no start, scheduledTo is ignored entirely, and the range passed to
            // GetActivityList runs from DateTime.Now to the framework's MAX_SMALL_DATE_TIME.
            if (!scheduledFrom.HasValue)
            {
                // The filter array is either a single type filter or empty; no date filter is
                // added, so the window comes only from the range arguments of GetActivityList.
                IActivityFilterCriteria[] filters = activityTypeIDs.Count > 0 ?
               new IActivityFilterCriteria[] {new ActivityInFilterCriteria(new ActivityFieldDescriptor(ActivityField.TypeId), activityTypeIDs.ToArray()),
                    }
                   : new IActivityFilterCriteria[] { };


                // Results are sorted ascending by OccurTime in both branches.
                return actfwk.Activities.GetActivityList(
                    new ActivitySortCriteria(new ActivityFieldDescriptor(ActivityField.OccurTime), System.ComponentModel.ListSortDirection.Ascending), filters, DateTime.Now, actfwk.Activities.MAX_SMALL_DATE_TIME);
            }
            else
            {
                // An open end is treated as MAX_SMALL_DATE_TIME, so a start alone means everything
                // from that start onward.
                if (!scheduledTo.HasValue)
                    scheduledTo = actfwk.Activities.MAX_SMALL_DATE_TIME;

                // Here the OccurTime date filter carries scheduledTo, while the range passed to
                // GetActivityList below still ends at MAX_SMALL_DATE_TIME, so the upper bound
                // comes from this filter. For example, with scheduledFrom at 9:00 and scheduledTo
                // at 17:00 on one day, the filter and the range both start at 9:00, and only the
                // filter stops at 17:00.
                IActivityFilterCriteria[] filters = activityTypeIDs.Count > 0 ?
                    new IActivityFilterCriteria[] {new ActivityInFilterCriteria(new ActivityFieldDescriptor(ActivityField.TypeId), activityTypeIDs.ToArray()),
                    new ActivityDateFilterCriteria(new ActivityFieldDescriptor(ActivityField.OccurTime), scheduledFrom.Value, scheduledTo.Value)  }
                   : new IActivityFilterCriteria[] { new ActivityDateFilterCriteria(new ActivityFieldDescriptor(ActivityField.OccurTime), scheduledFrom.Value, scheduledTo.Value) };

                return actfwk.Activities.GetActivityList(
          new ActivitySortCriteria(new ActivityFieldDescriptor(ActivityField.OccurTime), System.ComponentModel.ListSortDirection.Ascending), filters, scheduledFrom.Value, actfwk.Activities.MAX_SMALL_DATE_TIME);
            }

        }
        /// <summary>
        /// GetActivitiesEnding
        /// </summary>
        /// <param name="endDateStart"></param>
        /// <param name="endDateEnd"></param>
        /// <param name="activityTypes"></param>
        /// <param name="activityAccessors"></param>
        /// <returns></returns>
        public Act.Framework.Activities.Activity[] GetActivitiesEnding(DateTime endDateStart, DateTime endDateEnd, List<ActivityType> activityTypes, ActivityAccessor[] activityAccessors)
        {
            // Same type-ID gathering as GetActivities; a null or empty activityTypes means no type
            // filter.
            List<int> activityTypeIDs = new List<int>();
            if (activityTypes != null && activityTypes.Count > 0)
            {
                foreach (ActivityType t in activityTypes)
                    activityTypeIDs.Add(t.ActivityTypeId);
            }

            // Filters on OccurEndTime rather than OccurTime, so activities are chosen by when they
            // end, using the exact times given. For endDateStart at 14:00 and endDateEnd at 10:00
            // the next day, the calendar window runs from the first day's midnight to the midnight
            // after the second day, and the end-time filter narrows that to 14:00 through 10:00.
            IActivityFilterCriteria[] filters = activityTypeIDs.Count > 0 ?
               new IActivityFilterCriteria[] {new ActivityInFilterCriteria(new ActivityFieldDescriptor(ActivityField.TypeId), activityTypeIDs.ToArray()),
                new ActivityDateFilterCriteria(new ActivityFieldDescriptor(ActivityField.OccurEndTime), endDateStart, endDateEnd)
                    }
                   : new IActivityFilterCriteria[] { new ActivityDateFilterCriteria(new ActivityFieldDescriptor(ActivityField.OccurEndTime), endDateStart, endDateEnd) };

            // The calendar window runs from endDateStart's calendar day to the end of endDateEnd's
            // day. Results must fall in that window and in the end-time filter both.
            return actfwk.Activities.GetActivitiesForCalendar(filters, activityAccessors, false, endDateStart.Date, endDateEnd.Date.AddHours(24));
        }

        /// <summary>
        /// GetActivity
        /// </summary>
        /// <param name="history"></param>
        /// <returns></returns>
        public Activity GetActivity(History history)
        {
            // Get completing activity type
            bool historyHaveClearedId;
            // A Guid.Empty ActivityClearedId is taken to mean the history has no cleared activity
            // behind it, and null is returned. Otherwise the single ID is looked up and the first
            // instance in the result is returned.
            if (history.ActivityClearedId != Guid.Empty)
                historyHaveClearedId = true;
            else
                historyHaveClearedId = false;

            if (historyHaveClearedId)
                return actfwk.Activities.GetActivityInstancesByActivityId(new Guid[] { history.ActivityClearedId })[0];
            else
                return null;
        }
        /// <summary>
        /// GetFirstAcivityContact
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public Contact GetFirstAcivityContact(Act.Framework.Activities.IActivity a)
        {
            // Contacts come from ActivityContactsAsContactList with null as the second argument; a
            // null or empty list gives null, otherwise the first entry in the order the framework
            // returned them.
            ContactList _Contacts = actfwk.Activities.ActivityContactsAsContactList(a, null);

            if (_Contacts != null && _Contacts.Count > 0)
                return _Contacts[0];
            else
                return null;
        }

        /// <summary>
        /// GetAcivityContact
        /// </summary>
        /// <param name="a"></param>
        /// <returns></returns>
        public ContactList GetAcivityContact(Act.Framework.Activities.IActivity a)
        {
            // Returns the framework's list unchanged, which may be null; unlike
            // GetFirstAcivityContact, nothing here checks it.
            ContactList _Contacts = actfwk.Activities.ActivityContactsAsContactList(a, null);
            return _Contacts;
        }

        /// <summary>
        /// GetContactNames
        /// </summary>
        /// <param name="activity"></param>
        /// <returns></returns>
        public string GetContactNames(IActivity activity)
        {

            // Works on the activity's own ActivityContacts rather than a framework query, so it
            // does not touch actfwk. Names are joined with ", ": contacts "A B" and "C D" give "A
            // B, C D", and no contacts give an empty string.
            StringBuilder ar = new StringBuilder();
            foreach (ActivityContact contact in activity.ActivityContacts)
            {
                // The separator goes before every name but the first, which keeps a trailing comma
                // out of the text.
                if (ar.Length > 0)
                    ar.Append(", ");


                // A null first or last name concatenates as an empty string while the space stays,
                // so a contact with only a last name "D" appears as " D".
                ar.Append(contact.FirstName + " " + contact.LastName);

            }

            return ar.ToString();

        }
        /// <summary>
        /// Schedule Meeting
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Meeting(Contact _C, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor)
        {
            // The Meeting type comes from the standard types. The call resolves to the
            // single-Contact seven-argument schedule_Activity, which passes no timeless flag, no
            // alarm and a lead time of 0.
            ActivityType _Type = actfwk.Activities.GetActivityType(StandardActivityType.Meeting);
            return this.schedule_Activity(_C,
            _Type,
            _StartDateTime,
            _DurationMinutes,
            _Regarding,
            _Details,
            _ScheduleFor);
        }
        /// <summary>
        /// Schedule Activity
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="opportunity"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(ContactList _C, Opportunity opportunity, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, Color? colour = null, string location = null)
        {
            // The end time is start plus _DurationMinutes. _ScheduleFor must be non-null because
            // its ID is read, and _C must be non-null because it is enumerated.
            ActivityTemplate at = this.actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            foreach (Contact c in _C)
                at.ActivityContacts.Add(c);

            at.Regarding = _Regarding;
            at.Details = _Details;
            // Unlike the other overloads, timelessness is derived here: 0 minutes makes the
            // activity timeless, while 30 gives a timed half-hour slot. The alarm is always
            // switched off in this overload.
            at.IsTimeless = (_DurationMinutes == 0);
            at.IsAlarmed = false;
            // Banner colour and location are set only when supplied, so a null leaves whatever
            // CreateActivity put on the template.
            if (colour != null)
                at.BannerColor=colour.Value;
            if (location != null)
                at.Location = location;

            // The activity is stored before any opportunity link is made. The link step below
            // works on the instance fetched by this template's ActivityId, not on the template
            // itself.
            at.Update();

            if (opportunity != null)
            {
                // Linking is best effort. Any exception from the lookup, SetOpportunities or the
                // second Update is swallowed, so the activity stays stored and the template is
                // still returned even when the link fails, and the caller gets no sign of it.
                try
                {
                    // Only the first returned instance is linked and updated again; a null or
                    // empty list skips linking without error.
                    ActivityList newActivityList = actfwk.Activities.GetActivityInstancesByActivityId(new Guid[] { at.ActivityId });
                    if (newActivityList != null && newActivityList.Count > 0)
                    {
                        newActivityList[0].SetOpportunities(actfwk.Opportunities.GetOpportunityAsOpportunityList(opportunity));
                        newActivityList[0].Update();
                    }
                }
                catch (Exception)
                {
                }
            }

            return at;
        }

        /// <summary>
        /// Schedule Activity
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(ContactList _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor)
        {
            // Delegates to the ten-argument ContactList overload with not timeless, no alarm and
            // lead time 0.
            return this.schedule_Activity(_C,
                _Type,
                _StartDateTime,
                _DurationMinutes,
                _Regarding,
                _Details,
                _ScheduleFor,
                false, false, 0);

        }

        /// <summary>
        /// schedule_Activity
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <param name="_isTimeless"></param>
        /// <param name="_hasAlarm"></param>
        /// <param name="_AlarmLeadMinutes"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(ContactList _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            // Contacts from the list are added in enumeration order; an empty list gives an
            // activity with no contacts, and a null list throws when enumerated.
            ActivityTemplate at = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            foreach (Contact c in _C)
                at.ActivityContacts.Add(c);


            at.Regarding = _Regarding;
            at.Details = _Details;
            // Timelessness comes only from _isTimeless, so a 0-minute duration here still makes a
            // timed activity whose end equals its start.
            at.IsTimeless = _isTimeless;
            at.IsAlarmed = _hasAlarm;
            // LeadMinutes is written only when the alarm is on; with _hasAlarm false,
            // _AlarmLeadMinutes is ignored.
            if (_hasAlarm)
                at.LeadMinutes = _AlarmLeadMinutes;

            // Update stores the activity before the template is returned to the caller.
            at.Update();

            return at;
        }

        /// <summary>
        /// schedule_Activity
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_EndDateTime"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <param name="_isTimeless"></param>
        /// <param name="_hasAlarm"></param>
        /// <param name="_AlarmLeadMinutes"></param>
        /// <param name="_ExternalId"></param>
        /// <returns></returns>
        public IActivity schedule_Activity(Contact _C, ActivityType _Type, DateTime _StartDateTime, DateTime _EndDateTime, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes, string _ExternalId)
        {
            // Search for an open activity of the same type and start time for the contact.
            ActivityList _ActivityInstances = ac.actfwk.Activities.GetActivitiesForContact(null, new Act.Framework.Activities.IActivityFilterCriteria[] {
                new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.StartTime), Act.Framework.ComparisonFilterCriteria.Operation.Equals, _StartDateTime),
                new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.Cleared), Act.Framework.ComparisonFilterCriteria.Operation.Equals, 0),
                new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.TypeId), Act.Framework.ComparisonFilterCriteria.Operation.Equals, _Type.ActivityTypeId) }, _C, FirstInstanceRestriction.No1st);

            // A match needs the same contact, a StartTime exactly equal to _StartDateTime, Cleared
            // equal to 0 and the same type ID; if several match, only the first in the returned
            // list is used.
            if (_ActivityInstances != null && _ActivityInstances.Count > 0)
            {
                // On a match, ExternalId is set on the existing activity and that activity is
                // returned instead of a new one. No Update is called here, and _EndDateTime,
                // _Regarding, _Details and the alarm values are not applied to it.
                _ActivityInstances[0].ExternalId = _ExternalId;
                return _ActivityInstances[0];
            }

            // This overload takes an explicit end instead of a duration. The new template is
            // returned without Update being called, and _ExternalId is not written to it.
            ActivityTemplate nat = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _EndDateTime, _ScheduleFor.ID);
            nat.ActivityContacts.Add(_C);
            nat.Regarding = _Regarding;
            nat.Details = _Details;
            nat.IsTimeless = _isTimeless;
            nat.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                nat.LeadMinutes = _AlarmLeadMinutes;
            return nat;
        }


        /// <summary>
        /// schedule_Activity_NoDuplicate
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        public void schedule_Activity_NoDuplicate(Contact _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor)
        {
            // Duplicates are judged by contact, open state (Cleared 0), exact Regarding text and
            // type ID. Start time is not part of the match, so an open activity with the same
            // Regarding at any time counts.
            ActivityList existingActivities = ac.actfwk.Activities.GetActivitiesForContact(null,
                new Act.Framework.Activities.IActivityFilterCriteria[] {
                 new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.Cleared), Act.Framework.ComparisonFilterCriteria.Operation.Equals, 0),
                 new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.Regarding), Act.Framework.ComparisonFilterCriteria.Operation.Equals, _Regarding),
                 new ActivityComparisonFilterCriteria(new ActivityFieldDescriptor(ActivityField.TypeId), Act.Framework.ComparisonFilterCriteria.Operation.Equals, _Type.ActivityTypeId)
                 },  _C, FirstInstanceRestriction.No1st);

            // With no match, a new activity is created through the ten-argument Contact overload,
            // not timeless and without alarm. With matches, no new activity is made.
            if (existingActivities != null
                && existingActivities.Count > 0)
            {
                // Every match is moved, not just the first: each gets StartTime set to
                // _StartDateTime and is updated in turn. Duration, details and scheduled user stay
                // as they were on those activities.
                foreach (Activity a_ in existingActivities)
                {
                    a_.StartTime = _StartDateTime;
                    a_.Update();
                }
            }
            else
                schedule_Activity(_C,
              _Type,
              _StartDateTime,
              _DurationMinutes,
              _Regarding,
              _Details,
              _ScheduleFor,
                false, false, 0);
        }


        /// <summary>
        /// schedule_Activity
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(Contact _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor)
        {
            // Delegates to the ten-argument Contact overload with no timeless flag, no alarm and
            // lead time 0; schedule_Meeting also ends up here.
            return this.schedule_Activity(_C,
                _Type,
                _StartDateTime,
                _DurationMinutes,
                _Regarding,
                _Details,
                _ScheduleFor,
                false, false, 0);

        }

        /// <summary>
        /// schedule_Activity
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <param name="_isTimeless"></param>
        /// <param name="_hasAlarm"></param>
        /// <param name="_AlarmLeadMinutes"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(Contact _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            // Single-contact path: one contact is added, the end is start plus _DurationMinutes,
            // the timeless and alarm values are taken as passed, then Update stores it. A 10:00
            // start with 45 minutes ends at 10:45.
            ActivityTemplate at = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            at.ActivityContacts.Add(_C);
            at.Regarding = _Regarding;
            at.Details = _Details;

            at.IsTimeless = _isTimeless;
            at.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                at.LeadMinutes = _AlarmLeadMinutes;

            at.Update();

            return at;
        }

        /// <summary>
        /// schedule_Activity
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <param name="_isTimeless"></param>
        /// <param name="_hasAlarm"></param>
        /// <param name="_AlarmLeadMinutes"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(Act.Framework.Companies.Company _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            // Company-linked variant: no contacts are added.
            ActivityTemplate at = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            // The company is wrapped in a one-item list through ac.actfwk and set with
            // SetCompanies.
            at.SetCompanies(ac.actfwk.Companies.GetCompanyAsCompanyList(_C));

            at.Regarding = _Regarding;
            at.Details = _Details;
            at.IsTimeless = _isTimeless;
            at.IsAlarmed = _hasAlarm;

            if (_hasAlarm)
                at.LeadMinutes = _AlarmLeadMinutes;

            at.Update();
            return at;
        }

        /// <summary>
        /// schedule_Activity
        /// </summary>
        /// <param name="_O"></param>
        /// <param name="_LinkToContacts"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <param name="_isTimeless"></param>
        /// <param name="_hasAlarm"></param>
        /// <param name="_AlarmLeadMinutes"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(Opportunity _O, bool _LinkToContacts, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            // Opportunity-linked variant. The opportunity is set on the template before Update,
            // unlike the ContactList overload, which links after storing.
            ActivityTemplate at = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            at.SetOpportunities(ac.actfwk.Opportunities.GetOpportunityAsOpportunityList(_O));

            // With _LinkToContacts true, every contact from the opportunity's GetContacts(null) is
            // added, and a null or empty result adds none. With false, the activity gets no
            // contacts.
            if (_LinkToContacts)
            {
                ContactList C = _O.GetContacts(null);

                if (C != null && C.Count > 0)
                    foreach (Contact c in C) at.ActivityContacts.Add(c);
            }


            at.Regarding = _Regarding;
            at.Details = _Details;
            at.IsTimeless = _isTimeless;
            at.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                at.LeadMinutes = _AlarmLeadMinutes;
            at.Update();
            return at;
        }

        /// <summary>
        /// schedule_Activity for Recruiter
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <param name="_isTimeless"></param>
        /// <param name="_hasAlarm"></param>
        /// <param name="_AlarmLeadMinutes"></param>
        /// <param name="_Location"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(Contact _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes, string _Location)
        {
            // Same as the ten-argument Contact overload, plus a location.
            ActivityTemplate at = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            at.ActivityContacts.Add(_C);

            at.Regarding = _Regarding;
            at.Details = _Details;

            at.IsTimeless = _isTimeless;
            at.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                at.LeadMinutes = _AlarmLeadMinutes;

            // Location is assigned even when _Location is null, unlike the optional location of
            // the ContactList overload, which is skipped on null.
            at.Location = _Location;

            at.Update();

            return at;
        }
        /// <summary>
        /// schedule_Activity
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <param name="_isTimeless"></param>
        /// <param name="_hasAlarm"></param>
        /// <param name="_AlarmLeadMinutes"></param>
        /// <param name="_Priority"></param>
        /// <param name="colour"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(Contact _C, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes, ActivityPriority _Priority, Color? colour)

        {
            ActivityTemplate at = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);
            at.ActivityContacts.Add(_C);
            at.Regarding = _Regarding;
            at.Details = _Details;
            at.IsTimeless = _isTimeless;
            at.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                at.LeadMinutes = _AlarmLeadMinutes;

            // Priority is always assigned from _Priority, while colour is optional and becomes the
            // banner colour only when given.
            at.Priority = _Priority;

            if (colour != null)
                at.BannerColor = colour.Value;
            at.Update();
            return at;
        }

        /// <summary>
        /// schedule_Activity
        /// </summary>
        /// <param name="_C"></param>
        /// <param name="_Opportunities"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <param name="_isTimeless"></param>
        /// <param name="_hasAlarm"></param>
        /// <param name="_AlarmLeadMinutes"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(Contact _C, OpportunityList _Opportunities, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            ActivityTemplate at = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            at.ActivityContacts.Add(_C);

            // A null _Opportunities leaves the activity without opportunity links; a non-null list
            // is set as it is.
            if (_Opportunities != null)
                at.SetOpportunities(_Opportunities);

            at.Regarding = _Regarding;
            at.Details = _Details;
            at.IsTimeless = _isTimeless;
            at.IsAlarmed = _hasAlarm;
            if (_hasAlarm)
                at.LeadMinutes = _AlarmLeadMinutes;

            at.Update();
            return at;
        }

        /// <summary>
        /// schedule_Activity
        /// </summary>
        /// <param name="_G"></param>
        /// <param name="_Contacts"></param>
        /// <param name="_Type"></param>
        /// <param name="_StartDateTime"></param>
        /// <param name="_DurationMinutes"></param>
        /// <param name="_Regarding"></param>
        /// <param name="_Details"></param>
        /// <param name="_ScheduleFor"></param>
        /// <param name="_isTimeless"></param>
        /// <param name="_hasAlarm"></param>
        /// <param name="_AlarmLeadMinutes"></param>
        /// <returns></returns>
        public ActivityTemplate schedule_Activity(Group _G, ContactList _Contacts, ActivityType _Type, DateTime _StartDateTime, int _DurationMinutes, string _Regarding, string _Details, User _ScheduleFor, bool _isTimeless, bool _hasAlarm, int _AlarmLeadMinutes)
        {
            ActivityTemplate at;

            at = actfwk.Activities.CreateActivity(_Type, _StartDateTime, _StartDateTime.AddMinutes(_DurationMinutes), _ScheduleFor.ID);

            // The group is attached through a one-item group list.
            at.SetGroups(actfwk.Groups.GetGroupAsGroupList(_G));

            at.Regarding = _Regarding;
            at.Details = _Details;
            at.IsTimeless = _isTimeless;
            at.IsAlarmed = _hasAlarm;

            if (_hasAlarm)
                at.LeadMinutes = _AlarmLeadMinutes;

            // Contacts fall back to the scheduling user's own Contact only when _Contacts is null;
            // an empty list adds no contacts at all.
            if (_Contacts == null)
                at.ActivityContacts.Add(_ScheduleFor.Contact);
            else
            {
                foreach (Contact c in _Contacts)
                    at.ActivityContacts.Add(c);
            }

            at.Update();
            return at;
        }

        /// <summary>
        /// Get Activity Series
        /// </summary>
        /// <param name="_SeriesName"></param>
        public ActivitySeries get_ActivitySeries(string _SeriesName)
        {
            // Series templates are searched by exact, case-sensitive name; the first match is
            // returned, or null if none.
            ActivitySeriesList _Series = actfwk.ActivitySeries.GetActivitySeriesTemplates();

            foreach (ActivitySeries _s in _Series)
            {
                if (_s.Name == _SeriesName)
                    return _s;
            }
            return null;
        }

        /// <summary>
        /// Schedule Activity Series
        /// </summary>
        /// <param name="_RecordManager"></param>
        /// <param name="_SeriesName"></param>
        /// <param name="_Contacts"></param>
        /// <param name="_AnchorDate"></param>
        public void schedule_ActivitySeries(User _RecordManager, string _SeriesName, ContactList _Contacts, DateTime _AnchorDate)
        {
            // The name check comes before the lookup. If the name exists but get_ActivitySeries
            // still finds no template, nothing is scheduled and no error is raised.
            if (!actfwk.ActivitySeries.ActivitySeriesNameExists(_SeriesName))
                return;

            ActivitySeries _Series = get_ActivitySeries(_SeriesName);

            if (_Series != null)
            {
                // Items are changed on the template object from get_ActivitySeries before it is
                // passed to ScheduleActivitySeries. An item that already has an organizer keeps
                // it; only a null one gets the grantor for _RecordManager's ID.
                for (int i = 0; i < _Series.Items.Count; i++)
                {
                    // Update the organizer with the record manager.
                    if (_Series.Items[i].Organizer == null)
                        _Series.Items[i].Organizer = actfwk.CalendarDelegates.GetCalendarDelegateGrantorByAccessorId(_RecordManager.ID);

                    // Contacts are replaced, not appended: each item loses its current contacts
                    // and gets all of _Contacts, so every item ends up with the same list.
                    _Series.Items[i].ActivityContacts.Clear();

                    foreach (Contact _C in _Contacts)
                    {
                        _Series.Items[i].ActivityContacts.Add(_C);
                    }
                }
                // All items are scheduled in one call, with _AnchorDate passed unchanged.
                actfwk.ActivitySeries.ScheduleActivitySeries(_Series, _AnchorDate);
            }
        }

        /// <summary>
        /// schedule_ActivitySeries
        /// </summary>
        /// <param name="_RecordManager"></param>
        /// <param name="_SeriesName"></param>
        /// <param name="_SeriesID"></param>
        /// <param name="_Contacts"></param>
        /// <param name="_AnchorDate"></param>
        public void schedule_ActivitySeries(User _RecordManager, string _SeriesName, string _SeriesID, ContactList _Contacts, DateTime _AnchorDate)
        {
            // Same flow as the four-argument overload, plus Regarding tagging when _SeriesID is
            // non-empty; a null or empty ID leaves every Regarding untouched.
            if (!actfwk.ActivitySeries.ActivitySeriesNameExists(_SeriesName))
                return;

            ActivitySeries series = get_ActivitySeries(_SeriesName);

            if (series != null)
            {
                for (int i = 0; i < series.Items.Count; i++)
                {
                    if (!String.IsNullOrEmpty(_SeriesID))
                    {
                        // When a series ID is given, it is written into each item's Regarding, so
                        // later the open activities of this run can be found by text. A plain
                        // Regarding gets the prefix that clear_ActivitySeriesActivities looks for:
                        // ID "42" and "Call back" become "REQ::42::Call back".
                        if (series.Items[i].Regarding.StartsWith("REQ:::"))
                            series.Items[i].Regarding = string.Format("REQ:::{0}{1}", _SeriesID, series.Items[i].Regarding.Substring(1));
                        else
                            series.Items[i].Regarding = string.Format("REQ::{0}::{1}", _SeriesID, series.Items[i].Regarding);
                    }

                    // Update the organizer with the record manager.
                    if (series.Items[i].Organizer == null)
                        series.Items[i].Organizer = actfwk.CalendarDelegates.GetCalendarDelegateGrantorByAccessorId(_RecordManager.ID);

                    // As in the other overload, each item's contacts are cleared and replaced by
                    // the whole of _Contacts.
                    series.Items[i].ActivityContacts.Clear();

                    foreach (Contact _C in _Contacts)
                        series.Items[i].ActivityContacts.Add(_C);
                }

                actfwk.ActivitySeries.ScheduleActivitySeries(series, _AnchorDate);
            }

        }

        /// <summary>
        /// Delete_Activity
        /// </summary>
        /// <param name="ACTIVITY"></param>
        public void delete_Activity(Activity ACTIVITY)
        {
            ActivityAccessor a;
            bool aClear;

            // The current user as delegation grantor is cast to ActivityAccessor for
            // DeleteActivity; the explicit cast throws InvalidCastException if the returned object
            // is of another type.
            a = (ActivityAccessor)actfwk.CalendarDelegates.UserAsDelegationGrantor();

            // Only open activities are deleted; a cleared one is left alone and the method returns
            // without any signal.
            aClear = !ACTIVITY.IsCleared;

            if (aClear)
                actfwk.Activities.DeleteActivity(ACTIVITY, a, true);
        }

        /// <summary>
        /// deleteActivitySeries_OpenActivities
        /// </summary>
        /// <param name="_Contacts"></param>
        /// <param name="_SeriesKey"></param>
        public void delete_ActivitySeries_OpenActivities(ContactList _Contacts, Guid _SeriesKey)
        {
            // Same accessor as delete_Activity, taken once and reused for every deletion.
            ActivityAccessor a;
            a = (ActivityAccessor)actfwk.CalendarDelegates.UserAsDelegationGrantor();

            // new bool[1] is a one-element array holding false, so this In filter asks for
            // activities whose Cleared value is false.
            IActivityFilterCriteria[] activityFilters = new IActivityFilterCriteria[]
            {
                    new ActivityInFilterCriteria(
                        new ActivityFieldDescriptor(ActivityField.Cleared),
                        (Array) new bool[1])
            };



            // Sorting by StartTime only sets the order in which deletions run; every open match is
            // deleted either way.
            ActivitySortCriteria _sort = new ActivitySortCriteria(new ActivityFieldDescriptor(ActivityField.StartTime), System.ComponentModel.ListSortDirection.Ascending);
            foreach (Contact c in _Contacts)
            {

                // Each contact is queried on its own with FirstInstanceRestriction.None.
                ActivityList Activity_List = actfwk.Activities.GetActivitiesForContact(_sort,
                        activityFilters,
                        c, FirstInstanceRestriction.None);

                foreach (Activity ACTIVITY in Activity_List)
                {
                    // IsCleared is checked again on each returned activity, on top of the Cleared
                    // filter.
                    bool aClear = !ACTIVITY.IsCleared;
                    if (aClear)
                    {
                        // Series membership is judged only by ActivitySeriesAppliedId equal to
                        // _SeriesKey; Regarding text plays no part, unlike
                        // clear_ActivitySeriesActivities.
                        bool inSeries = ACTIVITY.ActivitySeriesAppliedId == _SeriesKey;
                        if (inSeries)
                        {
                            actfwk.Activities.DeleteActivity(ACTIVITY, a, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// clear_ActivitySeriesActivities
        /// </summary>
        /// <param name="_Contacts"></param>
        /// <param name="_SeriesID"></param>
        public void clear_ActivitySeriesActivities(ContactList _Contacts, string _SeriesID)
        {
            ActivityAccessor a;
            a = (ActivityAccessor)actfwk.CalendarDelegates.UserAsDelegationGrantor();

            // Same open-activity filter, sort and per-contact query as
            // delete_ActivitySeries_OpenActivities.
            IActivityFilterCriteria[] activityFilters = new IActivityFilterCriteria[]
            {
                    new ActivityInFilterCriteria(
                        new ActivityFieldDescriptor(ActivityField.Cleared),
                        (Array) new bool[1])
            };

            ActivitySortCriteria _sort = new ActivitySortCriteria(new ActivityFieldDescriptor(ActivityField.StartTime), System.ComponentModel.ListSortDirection.Ascending);
            foreach (Contact c in _Contacts)
            {

                ActivityList Activity_List = actfwk.Activities.GetActivitiesForContact(_sort,
                        activityFilters,
                        c, FirstInstanceRestriction.None);

                foreach (Activity ACTIVITY in Activity_List)
                {
                    bool aClear = !ACTIVITY.IsCleared;

                    if (aClear)
                    {
                        // Matches by Regarding prefix. With ID "42", an activity regarding
                        // "REQ::42::Call back" is deleted, while "REQ::421::Call back" is not,
                        // because the prefix ends in "::". Matches are deleted through
                        // DeleteActivity, not marked cleared.
                        if ((!ACTIVITY.Regarding.StartsWith("REQ::") && ACTIVITY.Regarding.StartsWith("REQ::"))
                            || ACTIVITY.Regarding.StartsWith("REQ::" + _SeriesID + "::"))
                        {
                            actfwk.Activities.DeleteActivity(ACTIVITY, a, true);
                        }
                    }
                }
            }
        }
    }
}
