using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxviVex.Tests
{
    /// <summary>
    /// Starts the Graph stand-in on the tests' port over a fresh copy of a small tenant.
    /// </summary>
    static class GraphTestServer
    {
        /// <summary>
        /// The port of this configured address is the one the host listens on.
        /// </summary>
        public static string Endpoint => ConfigurationManager.AppSettings["GraphApiEndpoint"];

        public static GraphServer.GraphHost Start(out string dataFile)
        {
            // A new data file each run keeps one test's writes out of another's.
            dataFile = Path.Combine(Path.GetTempPath(), "graph-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(dataFile, Tenant().ToString());
            // Overwrites the accounts file, so only admin and Ann can sign in; John never.
            SignedIn("admin@contoso.example", "ann@contoso.example");
            // The host serves, and writes back to, the copy just made.
            var server = new GraphServer.GraphHost(new Uri(Endpoint).Port, dataFile);
            server.Start();
            // Returned so the caller's using block stops the host.
            return server;
        }

        /// <summary>
        /// Writes the sign-in stand-in's accounts file: these accounts have signed in on this machine.
        /// </summary>
        public static void SignedIn(params string[] accounts)
        {
            var accountsFile = ConfigurationManager.AppSettings["MsalAccountsFile"];
            // Every account gets password pw, which the Microsoft365 tests send.
            File.WriteAllText(accountsFile, new JObject { ["accounts"] = new JArray(accounts.Select(a => new JObject { ["username"] = a, ["password"] = "pw" })) }.ToString());
        }

        public static async Task<GraphAPI> SignIn(string account)
        {
            var graph = new GraphAPI();
            Assert.True(await graph.Authenticate(account));
            return graph;
        }

        /// <summary>
        /// Reads the file each time, so it shows what the server has written; First throws for an
        /// unknown user.
        /// </summary>
        public static JObject Mailbox(string dataFile, string upn) =>
            (JObject)JObject.Parse(File.ReadAllText(dataFile))["users"].First(u => (string)u["userPrincipalName"] == upn)["mailbox"];

        static JObject Tenant() => JObject.FromObject(new
        {
            users = new object[]
            {
                new { id = "u1", userPrincipalName = "admin@contoso.example", displayName = "Ada Admin", mailbox = new { } },
                new
                {
                    id = "u2", userPrincipalName = "ann@contoso.example", displayName = "Ann Archer", mail = "ann@contoso.example",
                    mailbox = new
                    {
                        contacts = Enumerable.Range(1, 12).Select(i => new { id = "c" + i, displayName = $"Contact {i:00}", givenName = "Contact", companyName = "Firm " + i }),
                        contactFolders = new object[] { new { id = "cf1", displayName = "Suppliers" }, new { id = "cf2", displayName = "Local", parentFolderId = "cf1" } },
                        mailFolders = new object[]
                        {
                            new { id = "f-inbox", displayName = "Inbox", wellKnownName = "inbox" },
                            new { id = "f-proj", displayName = "Projects", parentFolderId = "f-inbox" },
                            new { id = "f-arch", displayName = "Archive" },
                        },
                        messages = new object[]
                        {
                            new
                            {
                                // m1 is the only message with the category Act or an attachment,
                                // and its date falls before the 15 May cutoff the tests use.
                                id = "m1", parentFolderId = "f-inbox", subject = "Hello", isRead = false, categories = new[] { "Act" },
                                receivedDateTime = "2024-05-01T10:00:00Z", createdDateTime = "2024-05-01T10:00:00Z",
                                from = new { emailAddress = new { name = "Olga", address = "olga@partner.example" } },
                                body = new { contentType = "text", content = "Hello Ann" },
                                attachments = new[] { new { id = "a1", name = "notes.txt", contentType = "text/plain", size = 5, contentBytes = "aGVsbG8=" } },
                            },
                            new { id = "m2", parentFolderId = "f-inbox", subject = "Invoice", isRead = true, receivedDateTime = "2024-06-01T10:00:00Z", createdDateTime = "2024-06-01T10:00:00Z" },
                        },
                        categories = new[] { new { id = "cat1", displayName = "Act", color = "preset1" } },
                    }
                },
                new { id = "u3", userPrincipalName = "john@contoso.example", displayName = "John Brown", mailbox = new { } },
            },
            groups = new[] { new { id = "g1", displayName = "Sales", mail = "sales@contoso.example", members = new[] { "u2", "oc1" } } },
            orgContacts = new[] { new { id = "oc1", displayName = "Olga Outside", mail = "olga@partner.example", companyName = "Partner" } },
            sites = new[] { new { id = "s1", name = "team", displayName = "Team Site", drives = new[] { new { id = "d1", name = "Documents", driveType = "documentLibrary" } } } },
        });
    }
}
