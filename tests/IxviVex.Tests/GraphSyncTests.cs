using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Xunit;

namespace IxviVex.Tests
{
    /// <summary>The rules the mailbox sync rests on, against the Graph stand-in.</summary>
    public class GraphSyncTests
    {
        /// <summary>A CRM side with nothing to send, which records the link changes asked of it.</summary>
        class NoContactsAct : ContactSyncAct
        {
            public ContactSyncSettings s { get; set; }
            public object myUser { get; set; }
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

        // Graph's own batch address; the program's batch address is a hidden string.
        static async Task<BatchResponse> PostBatch(GraphAPI graph, BatchRequest batch)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, GraphTestServer.Endpoint + "/$batch");
            request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", graph.authResult.AccessToken);
            request.Content = new StringContent(JsonConvert.SerializeObject(batch, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }), Encoding.UTF8, "application/json");
            var response = await new HttpClient().SendAsync(request);
            return JsonConvert.DeserializeObject<BatchResponse>(await response.Content.ReadAsStringAsync());
        }

        static bool Process(ContactSync_MSGRAPH sync, string method, BatchResponse response, out List<string> errorIds, out int retryWait)
        {
            var args = new object[] { response, null, null };
            var ok = (bool)typeof(ContactSync_MSGRAPH).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(sync, args);
            errorIds = (List<string>)args[1];
            retryWait = (int)args[2];
            return ok;
        }

        [Fact]
        public async Task BatchResultsLinkCreatedContactsAndReportThrottledAndFailedSteps()
        {
            using (GraphTestServer.Start(out var dataFile))
            {
                var graph = await GraphTestServer.SignIn("ann@contoso.example");
                var act = new NoContactsAct { s = new ContactSyncSettings() };
                var sync = new ContactSync_MSGRAPH(act);
                typeof(ContactSync_MSGRAPH).GetField("user", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(sync, User("ann@contoso.example"));

                var batch = new BatchRequest();
                batch.requests.Add(graph.NewBatchStep_CreateContact("act1", new Microsoft.Graph.Contact { GivenName = "Nina" }, null, null));
                batch.requests.Add(graph.NewBatchStep_CreateContact("act2", new Microsoft.Graph.Contact { GivenName = "Nils" }, null, "c1"));
                batch.requests.Add(graph.NewBatchStep_CreateContact("act3", new Microsoft.Graph.Contact { GivenName = "Gone" }, null, "gone"));
                batch.requests.Add(graph.NewBatchStep_CreateContact("act4", new Microsoft.Graph.Contact { GivenName = "Nora" }, null, null));
                batch.requests.Add(graph.NewBatchStep_CreateContact("act5", new Microsoft.Graph.Contact { GivenName = "Noel" }, null, null));

                Assert.False(Process(sync, "ProcessBatchContactResponse", await PostBatch(graph, batch), out var errorIds, out var retryWait));
                Assert.Equal(new[] { "act3", "act5" }, errorIds);
                Assert.Equal(10, retryWait);
                var mailbox = GraphTestServer.Mailbox(dataFile, "ann@contoso.example")["contacts"];
                var nina = (string)mailbox.Single(c => (string)c["givenName"] == "Nina")["id"];
                Assert.Equal(new[] { $"link act1 {nina} ann@contoso.example", $"link act4 {(string)mailbox.Single(c => (string)c["givenName"] == "Nora")["id"]} ann@contoso.example" }, act.Links);
                Assert.Equal("Nils", (string)mailbox.Single(c => (string)c["id"] == "c1")["givenName"]);

                act.Links.Clear();
                var deletes = new BatchRequest();
                deletes.requests.Add(graph.NewBatchStep_DeleteContact("c2", new Microsoft.Graph.Contact { Id = "c2" }));
                deletes.requests.Add(graph.NewBatchStep_DeleteContact("gone", new Microsoft.Graph.Contact { Id = "gone" }));
                Assert.False(Process(sync, "ProcessBatchDeleteResponse", await PostBatch(graph, deletes), out errorIds, out _));
                Assert.Equal(new[] { "gone" }, errorIds);
                Assert.Equal(new[] { "unlink c2 ann@contoso.example" }, act.Links);

                // The program's own batch address is a hidden string that reads as nothing here, so
                // its batches go to Graph's root, which takes no batch.
                Assert.Null(await graph.SendToBatchAPI(deletes));
                Assert.Contains(GraphTestServer.Mailbox(dataFile, "ann@contoso.example")["contacts"], c => (string)c["id"] == "c3");
            }
        }

        [Fact]
        public async Task MasterAccountWorksOnEachUsersMailboxUnlessTheUserHasOwnToken()
        {
            using (GraphTestServer.Start(out _))
            {
                var master = await GraphTestServer.SignIn("admin@contoso.example");
                master.accountName = "ann@contoso.example";
                Assert.Equal(10, (await master.Get_Contacts()).Value.Count);
                Assert.Equal("/users/ann@contoso.example/contacts/c1", master.NewBatchStep_DeleteContact("c1", new Microsoft.Graph.Contact { Id = "c1" }).url);
                master.accountName = null;
                Assert.Empty((await master.Get_Contacts()).Value);

                var settings = new ContactSyncSettings { masterAccount = new ContactSync_UserCredentials { emailAccount = "admin@contoso.example" } };
                var sync = new ContactSync_MSGRAPH(new NoContactsAct { s = settings });
                Assert.True(await sync.SyncContactsAsync(User("john@contoso.example")));
                Assert.False(await sync.SyncContactsAsync(User("john@contoso.example", token: "stored token")));

                settings.masterAccount.emailAccount = "john@contoso.example";
                Assert.Throws<Exception>(() => new ContactSync_MSGRAPH(new NoContactsAct { s = settings }));
            }
        }

        [Fact]
        public async Task RunSavesEachUsersResultAndFailsWhenAnyUserFailed()
        {
            using (GraphTestServer.Start(out var dataFile))
            {
                var settingsFile = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N") + ".json");
                var settings = new ContactSyncSettings { useOAuth = true, userCredentials = new List<ContactSync_UserCredentials> { User("john@contoso.example"), User("ann@contoso.example", initialise: true) } };
                settings.Save(settingsFile);

                Assert.False(ContactSyncMain.Run(new NoContactsAct { s = settings }, settingsFile, settings));

                var saved = ContactSyncSettings.Load(settingsFile).userCredentials;
                Assert.Null(saved[0].lastRun);
                Assert.NotNull(saved[1].lastRun);
                Assert.False(saved[1].InitialiseEmailContacts);
                // The reset read the mailbox, but its delete batches went to the hidden batch address.
                Assert.Equal(12, GraphTestServer.Mailbox(dataFile, "ann@contoso.example")["contacts"].Count());
            }
        }
    }
}
