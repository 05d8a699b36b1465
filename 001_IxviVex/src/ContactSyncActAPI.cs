using Act.Shared;
using IxviVex.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxviVex
{
    class ContactSyncActAPI : ContactSyncAct
    {
        public Object myUser { get; set; }
        public ContactSyncSettings s { get; set; }

        ActWebApi actApi;

        public ContactSyncActAPI(ContactSyncSettings settings)
        {
            s = settings;

            actApi = new ActWebApi(s.actWebApiUrl, s.actDatabase, s.actUsername, s.actPassword);

            InitialiseDBObjects();
        }

        public void InitialiseDBObjects()
        {
        }

        public void GetMyUser(string actUsername)
        {
            if (!string.IsNullOrWhiteSpace(actUsername))
            {
                // Blocks on the async call; a failed request surfaces as an AggregateException.
                myUser = actApi.GetUserAsync(actUsername).Result;
            }

            // A blank username skips the lookup, so this also throws when no user has been loaded
            // yet; a user kept from an earlier call still passes.
            if (myUser == null)
            {
                Logging.WriteLine("Unable to find " + actUsername + " in server.");
                throw new Exception("Unable to find " + actUsername + " in server.");
            }
            else
            {
                Logging.WriteLine("Fetching " + actUsername + " from server...");
            }
        }

        public void ClearMyUser()
        {
            myUser = null;
        }

        public bool RecordHistory(string contactId, DateTime date, string regarding, string detailsText)
        {
            return true;
        }

        public object GetActContacts(DateTimeOffset? modifiedSince, string limitToGroup)
        {
            if (!string.IsNullOrWhiteSpace(limitToGroup))
            {
                Logging.Write("Calling (GetGroupsAsync) API to check group ID for " + limitToGroup);
                // Single quotes in the group name are doubled so the name stays one string literal
                // inside the OData filter; a name like O'Neil becomes 'O''Neil'.
                List<Group> groups = actApi.GetGroupsAsync("name eq '" + limitToGroup.Replace("'", "''") + "'").Result;
                if (groups.Count > 0)
                {
                    Logging.Successful();

                    Logging.Write("Calling (GetGroupContactsAsync) to retrieve contacts in group id " + groups[0].id);

                    // Only the first matching group is used when several share the name. The
                    // offset is dropped and only its clock time is passed, so the filter works on
                    // that local or stored time.
                    List<Contact> contacts = actApi.GetGroupContactsAsync(groups[0].id, modifiedSince?.DateTime).Result;

                    // The "hh" format is a 12-hour clock with no AM/PM, so morning and evening
                    // times print the same.
                    Logging.Write($"Retrieved contacts in group {limitToGroup} modified since {(modifiedSince.HasValue ? modifiedSince.Value.ToString("dd MMM yy hh:mm") : "")}: {contacts.Count}", false);

                    return contacts;
                }
                else
                {
                    Logging.Failed();

                    // An unknown group gives an empty list rather than every contact, so a
                    // misspelled group never widens the sync.
                    return new List<Contact>();
                }
            }
            else
            {
                List<Contact> contacts = actApi.GetContactsAsync(modifiedSince?.DateTime).Result;

                Logging.Write($"Retrieved contacts modified since {(modifiedSince.HasValue ? modifiedSince.Value.ToString("dd MMM yy hh:mm") : "")}: {contacts.Count}", false);

                return contacts;
            }

        }

        public DateTimeOffset? GetLastSyncDateTime(DateTimeOffset? previousLastSyncDate)
        {
            return null;
        }
    }
}
