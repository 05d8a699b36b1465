using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxviVex.Tests
{
    /// <summary>
    /// The Graph client's public calls against the Graph stand-in.
    /// </summary>
    public class GraphApiTests
    {
        /// <summary>
        /// Only accounts written to the accounts file by Start (admin and Ann) can sign in; John
        /// never can.
        /// </summary>
        [Fact]
        public async Task SignInFindsOnlyAccountsThatSignedInBefore()
        {
            using (GraphTestServer.Start(out _))
            {
                // The upper-case address still finds Ann, and the cached username comes back as
                // written in the accounts file.
                var graph = await GraphTestServer.SignIn("ANN@contoso.example");
                Assert.Equal("ann@contoso.example", (await graph.GetCachedAccount("ann@contoso.example")).Username);
                // The first page holds 10 of Ann's 12 contacts, so 10 + 2 gives the tenant's 12.
                Assert.Equal(12, (await graph.Get_Contacts(select: "id")).Value.Count + 2);

                // John is missing from the accounts file, so Authenticate answers false rather
                // than throwing.
                Assert.False(await new GraphAPI().Authenticate("john@contoso.example"));
                Assert.Null(await graph.GetCachedAccount("john@contoso.example"));
            }
        }

        [Fact]
        public async Task ContactCalls()
        {
            using (GraphTestServer.Start(out var dataFile))
            {
                var graph = await GraphTestServer.SignIn("ann@contoso.example");

                // Only id and displayName are selected, so CompanyName stays null although every
                // contact has one.
                var page = await graph.Get_Contacts(select: "id,displayName");
                Assert.Equal(10, page.Value.Count);
                Assert.Null(page.Value[0].CompanyName);
                // The next link gives the last 2 of 12, and a null NextLink marks the end.
                var next = await graph.GetContactsSince(null, page.NextLink, null);
                Assert.Equal(new[] { "Contact 11", "Contact 12" }, next.Value.Select(c => c.DisplayName));
                Assert.Null(next.NextLink);

                // A client built outside GraphAPI, carrying the same bearer token, shows
                // GetContacts takes a request from any client.
                var client = new GraphServiceClient(GraphTestServer.Endpoint, new DelegateAuthenticationProvider(async r => r.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", graph.authResult.AccessToken)));
                Assert.Equal("Contact 01", (await graph.GetContacts(client.Me.Contacts.Request())).Value.First().DisplayName);

                Assert.True(await graph.DeleteEmailContact("c1"));
                // The second delete of c1 finds nothing and returns false.
                Assert.False(await graph.DeleteEmailContact("c1"));
                Assert.True(await graph.Delete_Contact("c2"));
                // 12 contacts less c1 and c2 leaves 10.
                Assert.Equal(10, GraphTestServer.Mailbox(dataFile, "ann@contoso.example")["contacts"].Count());
            }
        }

        [Fact]
        public async Task FolderCalls()
        {
            using (GraphTestServer.Start(out _))
            {
                var graph = await GraphTestServer.SignIn("ann@contoso.example");

                // Path parts match folder names regardless of case.
                Assert.Equal("f-proj", (await graph.GetFolder("inbox/PROJECTS")).Id);
                Assert.Null(await graph.GetFolder("Inbox/Missing"));
                // Projects has a parent folder, so only Inbox and Archive are roots, in tenant
                // order.
                Assert.Equal(new[] { "Inbox", "Archive" }, (await graph.Get_MailFolders()).Select(f => f.DisplayName));
                Assert.Equal(new[] { "Inbox", "Archive" }, (await graph.GetMailRootFolders()).Select(f => f.DisplayName));
                Assert.Equal("Projects", (await graph.GetChildFolders("f-inbox")).Single().DisplayName);
                Assert.Equal("Projects", (await graph.GetMailFolders("f-inbox")).Single().DisplayName);
                // With null the call lists Inbox's children.
                Assert.Equal("Projects", (await graph.GetMailFoldersAsync(null)).Single().DisplayName);
                Assert.Equal("f-inbox", (await graph.GetMailFolderByName("Inbox")).Id);
                Assert.Null(await graph.GetMailFolderByName("nowhere"));
                Assert.Equal("Local", (await graph.GetChildContactFolders("cf1")).Single().DisplayName);
            }
        }

        [Fact]
        public async Task MessageAndCategoryCalls()
        {
            using (GraphTestServer.Start(out var dataFile))
            {
                var graph = await GraphTestServer.SignIn("ann@contoso.example");

                System.IO.Directory.CreateDirectory("DataOut");
                // The name GetFolderMessagesAsync writes for this account name, folder and
                // direction.
                var outFile = "DataOut/GraphAPI_Act_GetFolderMessages_f-inbox_IN.json";
                // Deleting first keeps a file from an earlier run from satisfying the read below.
                File.Delete(outFile);
                // The 15 May cutoff falls between m1 (1 May) and m2 (1 June), so only m2 is
                // written.
                await graph.GetFolderMessagesAsync("f-inbox", "Act", true, new DateTimeOffset(2024, 5, 15, 0, 0, 0, TimeSpan.Zero), false, false, null);
                var written = File.ReadAllText(outFile);
                Assert.Contains("m2", written);
                Assert.DoesNotContain("m1", written);

                Assert.Contains("Subject: Hello", await graph.GetMessageContent("m1"));
                Assert.Equal(2, (await graph.GetMessages("ann@contoso.example")).Count);
                Assert.Equal("notes.txt", (await graph.GetMessageAttachments("ann@contoso.example", "m1")).Single().Name);

                // Messages can be asked for by user id as well as by address; u2 is Ann.
                var message = (await graph.GetMessages("u2")).First(m => m.Id == "m1");
                // m1 starts with the category Act; afterwards only Done remains.
                Assert.Equal(new[] { "Done" }, (await graph.Categorize(message, "Done", "act")).Categories);
                Assert.Equal("f-arch", (await graph.MoveMailMessage(message, "f-arch")).ParentFolderId);

                // Act already exists, yet the call still returns true and the mailbox keeps a
                // single Act.
                Assert.True(await graph.CreateCategory("Act"));
                Assert.True(await graph.CreateCategory("Synced"));
                Assert.Equal(new[] { "Act", "Synced" }, GraphTestServer.Mailbox(dataFile, "ann@contoso.example")["categories"].Select(c => (string)c["displayName"]));
            }
        }

        [Fact]
        public async Task DirectoryAndSiteCalls()
        {
            using (GraphTestServer.Start(out _))
            {
                var graph = await GraphTestServer.SignIn("admin@contoso.example");
                var endpoint = GraphTestServer.Endpoint;

                Assert.Equal("Sales", (await graph.GetGroups()).Single().DisplayName);
                // This call takes the user's full address, not only an id.
                Assert.Equal("Sales", (await graph.GetMemberOfGroup(endpoint + "/users/ann@contoso.example")).Single().DisplayName);
                // Sales lists the organisation contact oc1 among its members.
                Assert.Equal("Sales", (await graph.GetOrgContactOwnersOfGroupSiminarlay("oc1", null, null)).Value.Single().DisplayName);
                Assert.Equal("Partner", (await graph.GetOrgContactsSimilarly(endpoint + "/contacts", null)).Value.Single().CompanyName);
                Assert.Equal("John Brown", (await graph.GetContacts1()).Single().DisplayName);

                var client = new GraphServiceClient(endpoint, new DelegateAuthenticationProvider(async r => r.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", graph.authResult.AccessToken)));
                // All three tenant users come back.
                Assert.Equal(3, (await graph.GetContactUsers(client.Users.Request())).Count);

                Assert.Equal("Documents", (await graph.GetSiteDrives("s1")).Single().Name);
            }
        }

        [Fact]
        public async Task Microsoft365Calls()
        {
            using (GraphTestServer.Start(out var dataFile))
            {
                var m365 = new Microsoft365();
                // NetworkCredential only turns the text into a SecurePassword; pw matches the
                // accounts file.
                var password = new NetworkCredential("", "pw").SecurePassword;
                Assert.True(await m365.Authenticate("client", "tenant", new[] { "Mail.ReadWrite" }, "ann@contoso.example", password));
                // A wrong password throws instead of returning false.
                await Assert.ThrowsAnyAsync<Exception>(() => new Microsoft365().Authenticate("client", "tenant", null, "ann@contoso.example", new NetworkCredential("", "wrong").SecurePassword));

                // The name inbox returns the Inbox itself, and the subfolder lookup ignores case.
                var inbox = await m365.GetEmailInboxSubfolder("inbox");
                Assert.Equal("f-inbox", inbox.Id);
                Assert.Equal("f-proj", (await m365.GetEmailInboxSubfolder("projects")).Id);
                Assert.Equal("f-arch", (await m365.GetEmailRootFolder("Archive")).Id);

                var seen = 0;
                // The callback runs once, for the single message returned.
                Assert.Equal("m2", (await m365.GetEmail(inbox, m => ++seen > 0, "Act", true)).Single().Id);
                Assert.Equal(1, seen);
                // The delta passes both inbox messages to the callback, taking seen from 1 to 3.
                await m365.GetEmailDelta(inbox, m => ++seen > 0);
                Assert.Equal(3, seen);

                Assert.Equal("cat1", (await m365.GetOutlookCategory("Act")).Id);
                // With create set to false a missing category gives null; by default it is
                // created.
                Assert.Null(await m365.GetOutlookCategory("New", create: false));
                Assert.Equal("New", (await m365.GetOutlookCategory("New")).DisplayName);

                var created = await m365.CreateContacts(new Contact { GivenName = "Nina", Surname = "New" });
                // DisplayName is built from the given name and surname.
                Assert.Equal("Nina New", created.DisplayName);
                // The tenant's 12 contacts plus the one just created.
                Assert.Equal(13, (await m365.GetContacts(null)).Count);
            }
        }
    }
}
