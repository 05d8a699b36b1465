using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;
using static IxviVex.Tests.ActSdkTests;
using WebContact = IxviVex.WebApi.Contact;

namespace IxviVex.Tests
{
    /// <summary>
    /// The sync program's CRM side over the Web API (ContactSyncActAPI), on a copy of the sample
    /// database that the SDK path (ContactSyncActSDK) opens too.
    /// </summary>
    public class ActWebApiSyncTests : IClassFixture<ActWebApiServerFixture>
    {
        readonly string file;
        readonly ContactSyncActAPI api;
        readonly ContactSync_UserCredentials chris = new ContactSync_UserCredentials { emailAddress = "chris@harbour.example", SyncGroupName = "Newsletter" };

        /// <summary>
        /// xUnit builds a new instance for each test, so each test works on its own copy of the
        /// sample. Links written by one test never reach another.
        /// </summary>
        public ActWebApiSyncTests(ActWebApiServerFixture fixture)
        {
            string name = "crm-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            file = Path.Combine(fixture.Folder, name + ".json");
            // The Web API opens the copy by its name without ".json", and the SDK path by the full
            // file path. Both must point at the same file.
            File.Copy(CopySample(), file);
            api = new ContactSyncActAPI(new ContactSyncSettings { actWebApiUrl = ActWebApiServerFixture.Url, actDatabase = name, actUsername = "Chris", actPassword = "Chris#2024" });
        }

        /// <summary>
        /// A null list, which is what an unknown group gives, reads as empty, so that case can be
        /// checked with Assert.Empty.
        /// </summary>
        static List<string> WebNames(object contacts) => contacts == null ? new List<string>() : ((List<WebContact>)contacts).Select(c => c.fullName).ToList();

        /// <summary>
        /// Read afresh on each use. Single throws unless exactly one group contact has that last
        /// name.
        /// </summary>
        WebContact Jane => ((List<WebContact>)api.GetActContacts(null, "Newsletter")).Single(c => c.lastName == "Citizen");

        [Fact]
        public void GroupContactsAreFoundAndAnUnknownGroupGivesNone()
        {
            Assert.Equal(new[] { "Mary Jones", "John Smith", "Jane Citizen" }, WebNames(api.GetActContacts(null, "Newsletter")));
            Assert.Equal(new[] { "Mary Jones", "John Smith" }, WebNames(api.GetActContacts(new DateTimeOffset(2024, 4, 1, 0, 0, 0, TimeSpan.Zero), "Newsletter")));
            Assert.Empty(WebNames(api.GetActContacts(null, "No Such Group")));
        }

        [Fact]
        public void LinkedContactsAreNoLongerUnsyncedOnBothPaths()
        {
            // Sorted so the check does not depend on the order the unsynced list comes back in.
            Assert.Equal(new[] { "Jane Citizen", "John Smith", "Mary Jones" }, WebNames(api.GetNonSyncdActContacts(chris)).OrderBy(n => n));
            api.LinkContact(Jane.id, "mailbox-contact-1", chris.emailAddress);

            Assert.Equal(new[] { "John Smith", "Mary Jones" }, WebNames(api.GetNonSyncdActContacts(chris)).OrderBy(n => n));
            Assert.Equal("mailbox-contact-1", api.GetEmailContactID(api.GetLinkRecord(Jane, chris.emailAddress)));
            Assert.Null(api.GetLinkRecord(Jane, "sam@harbour.example"));
            // Sam has no links of his own, so he sees all five contacts of the database as
            // unsynced, not only the three in the group.
            Assert.Equal(5, WebNames(api.GetNonSyncdActContacts(new ContactSync_UserCredentials { emailAddress = "sam@harbour.example" })).Count);

            // The SDK path reads the link the Web API wrote.
            var sdk = new ContactSyncActSDK(new ContactSyncSettings { actDatabase = file, actHost = "localhost", actUsername = "Chris", actPassword = "Chris#2024" });
            var sdkJane = ((Act.Framework.Contacts.ContactList)sdk.GetActContacts(null, "Newsletter")).Cast<Act.Framework.Contacts.Contact>().Single(c => c.LastName == "Citizen");
            Assert.Equal("mailbox-contact-1", sdk.GetEmailContactID(sdk.GetLinkRecord(sdkJane, chris.emailAddress)));

            api.RemoveContactLink("mailbox-contact-1", chris.emailAddress);
            Assert.Null(api.GetLinkRecord(Jane, chris.emailAddress));

            // Merging two contacts with three gives three, with no repeats, in the order of the
            // fuller list.
            var merged = WebNames(api.MergeContactLists(api.GetActContacts(new DateTimeOffset(2024, 4, 1, 0, 0, 0, TimeSpan.Zero), "Newsletter"), api.GetActContacts(null, "Newsletter")));
            Assert.Equal(new[] { "Mary Jones", "John Smith", "Jane Citizen" }, merged);
            // A null first list gives null even when the second list is empty.
            Assert.Null(api.MergeContactLists(null, new List<WebContact>()));
        }

        [Fact]
        public async Task TheMailboxSyncUploadsTheWebApiContacts()
        {
            using (GraphTestServer.Start(out _))
            {
                // The sync writes its counts to the log, which is read back only after logging has
                // ended.
                Logging.StartLogging(Path.Combine(Path.GetTempPath(), "webapi-sync-" + Guid.NewGuid().ToString("N") + ".log"));
                var sync = new ContactSync_MSGRAPH(api);
                await sync.SyncContactsAsync(new ContactSync_UserCredentials { emailAddress = "ann@contoso.example", SyncGroupName = "Newsletter", SyncEmailContacts = true, direction = SyncDirection.toEmail });
                Logging.EndLogging();

                var log = Logging.CurrentLog.ToString();
                Assert.Contains("Found 3 Act! contacts not yet synced.", log);
                Assert.Contains("Found 3 Act! contacts to sync since last run date.", log);
                Assert.Contains("Processing 3 Act! Web API Contacts to email server", log);
            }
        }

        [Fact]
        public void ToEmailContactGivesTheSameMailboxContactAsTheSdkPath()
        {
            var map = ContactSyncSettings.DefaultFieldMap();
            // One mailbox field fed by two CRM fields joined with ";" gives two addresses, in that
            // order.
            map.Add(new ContactSync_FieldMap { emailFieldname = "EmailAddresses", actFieldname = "e_mail;e_mail2" });
            map.Add(new ContactSync_FieldMap { emailFieldname = "HomeAddress.City", actFieldname = "city1" });

            var sdk = new ContactSyncActSDK(new ContactSyncSettings { actDatabase = file, actHost = "localhost", actUsername = "Chris", actPassword = "Chris#2024" });
            var sdkJane = ((Act.Framework.Contacts.ContactList)sdk.GetActContacts(null, "Newsletter")).Cast<Act.Framework.Contacts.Contact>().Single(c => c.LastName == "Citizen");

            Microsoft.Graph.Contact contact = api.ToEmailContact(Jane, map);
            Assert.Equal("Jane", contact.GivenName);
            Assert.Equal("Sydney", contact.HomeAddress.City);
            Assert.Equal(new[] { "jane@bluegum.example", "jane.c@mail.example" }, contact.EmailAddresses.Select(e => e.Address));
            // Comparing the serialized JSON checks every mapped property, not just the few
            // asserted above.
            Assert.Equal(JsonConvert.SerializeObject(sdk.ToEmailContact(sdkJane, map)), JsonConvert.SerializeObject(contact));
            Assert.Null(api.ToEmailContact("not a contact", map));
        }
    }
}
