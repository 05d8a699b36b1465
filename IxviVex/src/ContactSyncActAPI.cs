/*
 * Reads and links Act! contacts through the Act! Web API for contact sync with a mailbox. The
 * constructor builds one ActWebApi client from the settings, and each later call blocks on that
 * client's async results. Contacts come either from a group found by name or from the whole
 * database. They are filtered to those with no link record for the mailbox, merged with edited
 * contacts, and converted by a field map into Microsoft Graph contacts. Link records in a custom
 * sub-table tie an Act! contact id to a mailbox contact id per mailbox name.
 */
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

        /// <summary>
        /// The one Web API client used by every method. It is created in the constructor from the
        /// URL, database, username and password in the settings.
        /// </summary>
        ActWebApi actApi;

        public ContactSyncActAPI(ContactSyncSettings settings)
        {
            s = settings;

            // s must be assigned first, because the client is built from its values.
            actApi = new ActWebApi(s.actWebApiUrl, s.actDatabase, s.actUsername, s.actPassword);

            InitialiseDBObjects();
        }

        public void InitialiseDBObjects()
        {
        }

        /// <summary>
        /// If the name is blank, no fetch happens and myUser keeps its earlier value. So the call
        /// throws only when no user has been loaded yet, or after ClearMyUser.
        /// </summary>
        public void GetMyUser(string actUsername)
        {
            if (!string.IsNullOrWhiteSpace(actUsername))
            {
                myUser = actApi.GetUserAsync(actUsername).Result;
            }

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

        /// <summary>
        /// Returns an empty list, never null, when the named group does not exist. The modified
        /// date is passed on as its DateTime part, which drops the offset.
        /// </summary>
        public object GetActContacts(DateTimeOffset? modifiedSince, string limitToGroup)
        {
            if (!string.IsNullOrWhiteSpace(limitToGroup))
            {
                Logging.Write("Calling (GetGroupsAsync) API to check group ID for " + limitToGroup);
                // Single quotes are doubled for the filter, so O'Brien is sent as 'O''Brien'. Only
                // the first matching group is used.
                List<Group> groups = actApi.GetGroupsAsync("name eq '" + limitToGroup.Replace("'", "''") + "'").Result;
                if (groups.Count > 0)
                {
                    Logging.Successful();

                    Logging.Write("Calling (GetGroupContactsAsync) to retrieve contacts in group id " + groups[0].id);

                    List<Contact> contacts = actApi.GetGroupContactsAsync(groups[0].id, modifiedSince?.DateTime).Result;

                    // The log uses a 12-hour clock without AM/PM, and prints nothing when no date
                    // is given.
                    Logging.Write($"Retrieved contacts in group {limitToGroup} modified since {(modifiedSince.HasValue ? modifiedSince.Value.ToString("dd MMM yy hh:mm") : "")}: {contacts.Count}", false);

                    return contacts;
                }
                else
                {
                    Logging.Failed();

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

        #region Link records

        // Link records are records of the contact's custom sub-table, as on the SDK path.
        const string LinkTable = "ACT-CONTACT";

        /// <summary>
        /// A record of the link table: which mailbox contact an Act! contact was copied to.
        /// </summary>
        public class LinkRecord
        {
            /// <summary>
            /// Guid string of the record itself, parsed back by RemoveContactLink when the record
            /// is rewritten.
            /// </summary>
            public string id { get; set; }
            /// <summary>
            /// Id of the Act! contact that owns this record.
            /// </summary>
            public string parentId { get; set; }
            /// <summary>
            /// Mailbox name the link belongs to, so one contact can carry links to several
            /// mailboxes.
            /// </summary>
            public string EmailCongregateLS_StringMemo { get; set; }
            /// <summary>
            /// Id of the contact in the mailbox. GetEmailContactID returns it.
            /// </summary>
            public string MicrosoftID_Key { get; set; }
        }

        /// <summary>
        /// Contacts of the user's group (or of the database) that have no link to the mailbox
        /// yet; null when there are none.
        /// </summary>
        public object GetNonSyncdActContacts(ContactSync_UserCredentials syncUser)
        {
            // Unlike GetActContacts, this ignores modification dates. The whole-database path uses
            // the paginated fetch.
            List<Contact> contacts;

            if (!string.IsNullOrWhiteSpace(syncUser.SyncGroupName))
            {
                List<Group> groups = actApi.GetGroupsAsync("name eq '" + syncUser.SyncGroupName.Replace("'", "''") + "'").Result;
                contacts = groups.Count > 0 ? actApi.GetGroupContactsAsync(groups[0].id, (DateTime?)null).Result : new List<Contact>();
            }
            else
            {
                contacts = actApi.GetContactsWithPaginationAsync(null).Result;
            }

            // Each contact costs one more API call, because GetLinkRecord queries its link records
            // separately.
            var unlinked = contacts.Where(c => GetLinkRecord(c, syncUser.emailAddress) == null).ToList();
            return unlinked.Count > 0 ? unlinked : null;
        }

        /// <summary>
        /// Both lists without repeated ids, newest edit first; null when both are empty.
        /// </summary>
        public object MergeContactLists(object unsyncd, object edited)
        {
            // The unsyncd list is read first, so when an id appears in both lists the unsyncd
            // entry is the one kept. An argument that is not a List<Contact> counts as empty.
            var merged = new List<Contact>();

            foreach (var list in new[] { unsyncd as List<Contact>, edited as List<Contact> })
            {
                if (list != null)
                    merged.AddRange(list.Where(c => c != null && !merged.Any(m => m.id == c.id)));
            }

            return merged.Count > 0 ? merged.OrderByDescending(c => c.edited).ToList() : null;
        }

        public object GetLinkRecord(object actContact, string mailboxName)
        {
            if (actContact is Contact contact)
            {
                // Fetches all link records of the contact, then keeps the first whose mailbox name
                // matches exactly, case included. The result is null when none match.
                return actApi.GetEntitiesAsync<LinkRecord>(LinkTable, $"parentId eq '{contact.id}'").Result
                    .FirstOrDefault(r => r.EmailCongregateLS_StringMemo == mailboxName);
            }

            return null;
        }

        public string GetEmailContactID(object actLinkRecord)
        {
            return (actLinkRecord as LinkRecord)?.MicrosoftID_Key;
        }

        /// <summary>
        /// Adds a link record to the contact (a Contact, or a contact id).
        /// </summary>
        public void LinkContact(object actContact, string emailContactId, string mailboxName)
        {
            // Accepts a Contact or a plain id string. Any other type, or a blank id, adds nothing.
            var contactId = actContact is Contact contact ? contact.id : actContact as string;

            if (!string.IsNullOrWhiteSpace(contactId))
            {
                var link = new LinkRecord { parentId = contactId, EmailCongregateLS_StringMemo = mailboxName, MicrosoftID_Key = emailContactId };
                // Saving under a fresh Guid creates a new record, so linking the same contact
                // twice gives two link records.
                actApi.UpdateRecordAsync(LinkTable, Guid.NewGuid(), link).Wait();
            }
        }

        /// <summary>
        /// Clears every link record of the mailbox that holds this mailbox contact id, so no
        /// contact is found linked to it any more.
        /// </summary>
        public void RemoveContactLink(string emailContactId, string mailboxName)
        {
            // Both values are quote-escaped, as in the group filter. A null id or mailbox name
            // throws here.
            var filter = $"MicrosoftID_Key eq '{emailContactId.Replace("'", "''")}' and EmailCongregateLS_StringMemo eq '{mailboxName.Replace("'", "''")}'";

            foreach (var link in actApi.GetEntitiesAsync<LinkRecord>(LinkTable, filter).Result)
            {
                // Records are kept, not deleted. Blanking both fields is enough, because
                // GetLinkRecord matches on the mailbox name.
                link.EmailCongregateLS_StringMemo = "";
                link.MicrosoftID_Key = "";
                actApi.UpdateRecordAsync(LinkTable, Guid.Parse(link.id), link).Wait();
            }
        }

        #endregion

        #region Contact conversion

        /// <summary>
        /// Converts an Act! Web API contact to a mailbox contact by the field map, the same way as
        /// the SDK path: each map entry reads the Act! field by its name (several joined by ';')
        /// or takes its fixed setValue.
        /// </summary>
        public Microsoft.Graph.Contact ToEmailContact(object actContact, List<ContactSync_FieldMap> fieldMap)
        {
            var contact = actContact as Contact;
            if (contact == null)
                return null;

            // Addresses, email list and home phones start empty rather than null before any map
            // entry is applied.
            var emailContact = new Microsoft.Graph.Contact
            {
                HomeAddress = new Microsoft.Graph.PhysicalAddress(),
                BusinessAddress = new Microsoft.Graph.PhysicalAddress(),
                OtherAddress = new Microsoft.Graph.PhysicalAddress(),
                EmailAddresses = new List<Microsoft.Graph.EmailAddress>(),
                HomePhones = new List<string>(),
            };

            foreach (var map in fieldMap ?? new List<ContactSync_FieldMap>())
            {
                // A map entry that fails (wrong property name, wrong type) is skipped.
                try
                {
                    if (string.IsNullOrWhiteSpace(map.emailFieldname))
                        continue;

                    // setValue is the default. When an Act! field name is given, its value
                    // replaces setValue even if that value is null, and a null value then sets
                    // nothing.
                    object value = map.setValue;
                    if (!string.IsNullOrWhiteSpace(map.actFieldname))
                        value = map.emailFieldname == "EmailAddresses" ? GetEmailAddresses(contact, map.actFieldname) : GetActFieldValue(contact, map.actFieldname);

                    if (value != null)
                        ContactSyncActSDK.SetEmailFieldObject(emailContact, map.emailFieldname, value);
                }
                catch (Exception)
                {
                }
            }

            // GivenName is never left null, even when no map entry sets it.
            if (emailContact.GivenName == null)
                emailContact.GivenName = "";

            return emailContact;
        }

        private static string[] FieldNames(string fieldName)
        {
            // "FirstName;;LastName" gives two names. Empty pieces are dropped, but spaces around
            // names are not trimmed.
            return fieldName.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private object GetEmailAddresses(Contact contact, string fieldName)
        {
            var addresses = new List<Microsoft.Graph.EmailAddress>();

            // Only non-blank string values become addresses. Each address is shown under the
            // contact's full name, or under the address itself when the full name is blank.
            foreach (var value in FieldNames(fieldName).Select(f => ActWebApi.getFieldValue(contact, f)).OfType<string>().Where(v => !string.IsNullOrWhiteSpace(v)))
                addresses.Add(new Microsoft.Graph.EmailAddress { Name = !string.IsNullOrWhiteSpace(contact.fullName) ? contact.fullName : value, Address = value });

            return addresses;
        }

        /// <summary>
        /// Text of several fields is joined one per line; a date becomes a DateTimeOffset.
        /// </summary>
        private object GetActFieldValue(Contact contact, string fieldName)
        {
            // value holds the last field's raw value. It is returned only when no field gave text.
            object value = null;
            var text = new System.Text.StringBuilder();

            foreach (var name in FieldNames(fieldName))
            {
                value = ActWebApi.getFieldValue(contact, name);

                if (value is DateTime date)
                    value = new DateTimeOffset(date);
                else if (value is string s && !string.IsNullOrWhiteSpace(s))
                    text.AppendLine(s);
            }

            // With "Address1;Address2" holding "1 Main St" and "Suite 2", the result is the two
            // lines joined by a line break. With one date field and no text, the result is that
            // date as a DateTimeOffset. If a later field is blank, the result is that blank value
            // instead.
            return text.Length > 0 ? text.ToString().Trim() : value;
        }

        #endregion
    }
}
