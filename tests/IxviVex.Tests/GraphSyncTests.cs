/*
 * Checks how the Graph contact sync reads batch replies, reaches other users' mailboxes through a
 * master account, and records per-user results during a full run. A recording CRM side with no
 * contacts lets each test see only the link and unlink calls the sync makes. Private batch
 * handlers are reached by reflection, and the `user` field must be set first because link records
 * carry that user's address as the mailbox name. The server is started per test and disposed at
 * the end of its block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;

namespace IxviVex.Tests
{
    /// <summary>
    /// The rules the mailbox sync rests on, against the Graph stand-in.
    /// </summary>
    public class GraphSyncTests
    {
        /// <summary>
        /// A CRM side with nothing to send, which records the link changes asked of it.
        /// </summary>
        class NoContactsAct : ContactSyncAct
        {
            public ContactSyncSettings s { get; set; }
            public object myUser { get; set; }
            /// <summary>
            /// Holds one "link …" or "unlink …" entry per call, in call order, so the assertions
            /// can compare the exact sequence.
            /// </summary>
            public List<string> Links = new List<string>();
            public DateTimeOffset? GetLastSyncDateTime(DateTimeOffset? previousLastSyncDate) => null;
            public object GetActContacts(DateTimeOffset? modifiedSince, string limitToGroup) => null;
            public object GetNonSyncdActContacts(ContactSync_UserCredentials syncUser) => null;
            public object MergeContactLists(object unsyncd, object edited) => null;
            public Microsoft.Graph.Contact ToEmailContact(object actContact, List<ContactSync_FieldMap> fieldMap) => null;
            public object GetLinkRecord(object actContact, string mailboxName) => null;
            public string GetEmailContactID(object actLinkRecord) => null;
            public void LinkContact(object actContact, string emailContactId, string mailboxName) => Links.Add($"link {actContact} {emailContactId} {mailboxName}");
            public void RemoveContactLink(string emailContactId, string mailboxName) => Links.Add($"unlink {emailContactId} {mailboxName}");
        }

        static ContactSync_UserCredentials User(string address, bool initialise = false, string token = null) =>
            new ContactSync_UserCredentials { emailAddress = address, InitialiseEmailContacts = initialise, SyncEmailContacts = true, accessToken = token };

        /// <summary>
        /// Calls a private handler whose second and third parameters are `out`; reflection writes
        /// those values back into the argument array, so they are read from slots 1 and 2 after the
        /// call.
        /// </summary>
        static bool Process(ContactSync_MSGRAPH sync, string method, BatchResponse response, out List<string> errorIds, out int retryWait)
        {
            var args = new object[] { response, null, null };
            var ok = (bool)typeof(ContactSync_MSGRAPH).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sync, args);
            errorIds = (List<string>)args[1];
            retryWait = (int)args[2];
            return ok;
        }

        /// <summary>
        /// A step with no contact id gets an error body, and a Retry-After header is only added
        /// when a wait is given.
        /// </summary>
        static BatchResult Result(string id, string status, string contactId = null, string retryAfter = null) =>
            new BatchResult
            {
                id = id, status = status,
                headers = retryAfter == null ? null : new Dictionary<string, string> { ["Retry-After"] = retryAfter },
                body = new BatchResultBody { Id = contactId, DisplayName = id, error = contactId == null ? new BatchError { message = "failed" } : null }
            };

        [Fact]
        public void BatchResultsLinkCreatedContactsAndReportThrottledAndFailedSteps()
        {
            var act = new NoContactsAct { s = new ContactSyncSettings() };
            var sync = new ContactSync_MSGRAPH(act);
            typeof(ContactSync_MSGRAPH).GetField("user", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sync, User("ann@contoso.example"));

            var created = new BatchResponse { responses = new List<BatchResult> {
                Result("act1", "201", "m1"), Result("act2", "200", "c1"), Result("act3", "404"),
                Result("act4", "429", retryAfter: "3"), Result("act5", "429", retryAfter: "10"), Result("act6", "201", "m6") } };
            // Only 201 replies that carry an id are linked. The 200 reply is neither linked nor
            // reported, while the 404 and both 429 replies count as failures, so the call returns
            // false.
            Assert.False(Process(sync, "ProcessBatchContactResponse", created, out var errorIds, out var retryWait));
            Assert.Equal(new[] { "act3", "act4", "act5" }, errorIds);
            // The wait is the largest Retry-After among the failed steps: 3 and 10 give 10.
            Assert.Equal(10, retryWait);
            Assert.Equal(new[] { "link act1 m1 ann@contoso.example", "link act6 m6 ann@contoso.example" }, act.Links);
            // A batch with nothing but successes returns true.
            Assert.True(Process(sync, "ProcessBatchContactResponse", new BatchResponse { responses = new List<BatchResult> { Result("act7", "201", "m7") } }, out errorIds, out retryWait));

            act.Links.Clear();
            var deleted = new BatchResponse { responses = new List<BatchResult> {
                Result("c2", "204"), Result("c3", "200"), Result("gone", "404"), Result("c4", "429", retryAfter: "7") } };
            // For deletes, 204 and 200 both unlink, and 404 is still reported as an error rather
            // than treated as already gone. The wait comes from the single 429 reply, which is 7.
            Assert.False(Process(sync, "ProcessBatchDeleteResponse", deleted, out errorIds, out retryWait));
            Assert.Equal(new[] { "gone", "c4" }, errorIds);
            Assert.Equal(7, retryWait);
            Assert.Equal(new[] { "unlink c2 ann@contoso.example", "unlink c3 ann@contoso.example" }, act.Links);
        }

        [Fact]
        public async Task MasterAccountWorksOnEachUsersMailboxUnlessTheUserHasOwnToken()
        {
            using (GraphTestServer.Start(out _))
            {
                var master = await GraphTestServer.SignIn("admin@contoso.example");
                // Setting an account name points the master sign-in at that user's mailbox, both
                // for reads and for the `/users/{account}/…` URLs of batch steps.
                master.accountName = "ann@contoso.example";
                Assert.Equal(10, (await master.Get_Contacts()).Value.Count);
                Assert.Equal("/users/ann@contoso.example/contacts/c1", master.NewBatchStep_DeleteContact("c1", new Microsoft.Graph.Contact { Id = "c1" }).url);
                master.accountName = null;
                // With no account name, the master reads its own mailbox, which is empty here.
                Assert.Empty((await master.Get_Contacts()).Value);

                var settings = new ContactSyncSettings { masterAccount = new ContactSync_UserCredentials { emailAccount = "admin@contoso.example" } };
                var sync = new ContactSync_MSGRAPH(new NoContactsAct { s = settings });
                // A user with no token of their own is synced through the master account and
                // succeeds.
                Assert.True(await sync.SyncContactsAsync(User("john@contoso.example")));
                // Ann's reset sends its deletes to the hidden batch address and fails, so her
                // mailbox is not initialised.
                Assert.False(await sync.InitialiseEmailContactsAsync(User("ann@contoso.example")));
                // The same user carrying their own token is not served by the master account, and
                // here the sync returns false.
                Assert.False(await sync.SyncContactsAsync(User("john@contoso.example", token: "stored token")));

                settings.masterAccount.emailAccount = "john@contoso.example";
                // The constructor is expected to throw a plain `Exception` once the master account
                // is switched to this other address.
                Assert.Throws<Exception>(() => new ContactSync_MSGRAPH(new NoContactsAct { s = settings }));
            }
        }

        [Fact]
        public async Task RunSavesEachUsersResultAndFailsWhenAnyUserFailed()
        {
            using (GraphTestServer.Start(out var dataFile))
            {
                // A GUID in the file name gives each run its own settings file in the temp folder.
                var settingsFile = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N") + ".json");
                var settings = new ContactSyncSettings { useOAuth = true, userCredentials = new List<ContactSync_UserCredentials> { User("john@contoso.example"), User("ann@contoso.example", initialise: true) } };
                settings.Save(settingsFile);

                // One failing user is enough for the whole run to return false, yet each user's
                // outcome is still written back to the settings file.
                Assert.False(ContactSyncMain.Run(new NoContactsAct { s = settings }, settingsFile, settings));

                var saved = ContactSyncSettings.Load(settingsFile).userCredentials;
                // The first user failed, so no last-run time is saved for them.
                Assert.Null(saved[0].lastRun);
                Assert.NotNull(saved[1].lastRun);
                // After the second user's reset, the initialise flag is saved as cleared alongside
                // the run time.
                Assert.False(saved[1].InitialiseEmailContacts);
                // The reset read the mailbox, but its delete batches went to the hidden batch address.
                Assert.Equal(12, GraphTestServer.Mailbox(dataFile, "ann@contoso.example")["contacts"].Count());
            }
        }
    }
}
