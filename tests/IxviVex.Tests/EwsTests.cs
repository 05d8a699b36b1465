using System;
using System.IO;
using System.Linq;
using IxviVex.EWS;
using Microsoft.Exchange.UserConfiguration;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxviVex.Tests
{
    // EWSAPI over the EWS stand-in, on copies of stubs/sample/ews-mailbox.json.
    public class EwsTests
    {
        const string Address = "jane@example.com", Password = "Passw0rd!";
        /// <summary>
        /// The sample is read from beside the test binaries.
        /// </summary>
        static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ews-mailbox.json");

        /// <summary>
        /// Each call gives a fresh copy in its own folder, because tests edit the mailbox file and
        /// the client's changes are written back to it.
        /// </summary>
        static string CopySample()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ixvivex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Sample, Path.Combine(folder, "mailbox.json"));
            return Path.Combine(folder, "mailbox.json");
        }

        /// <summary>
        /// The service URL is the mailbox file's URI.
        /// </summary>
        static EWSAPI Connect(string file, string login = Address) => new EWSAPI(login, Password, new Uri(file).AbsoluteUri);

        /// <summary>
        /// Rewrites the mailbox file between calls. The client picks the change up on its next
        /// request.
        /// </summary>
        static void Edit(string file, Action<JObject> change)
        {
            var mailbox = JObject.Parse(File.ReadAllText(file));
            change(mailbox);
            File.WriteAllText(file, mailbox.ToString());
        }

        static string[] Subjects(EWSAPI ews, System.Collections.ObjectModel.Collection<ItemId> ids) => ews.GetItems(ids).Select(m => m.Subject).ToArray();

        [Fact]
        public void ConnectsByUrlLogonAutodiscoverAndDefaultCredentials()
        {
            var file = CopySample();
            Assert.Equal("Inbox", Connect(file, @"EXAMPLE\jane").GetFolder(WellKnownFolderName.Inbox).DisplayName);
            // A wrong password fails on the first request, not when the client is built.
            Assert.Throws<ServiceRequestException>(() => new EWSAPI(Address, "wrong", new Uri(file).AbsoluteUri).GetFolder(WellKnownFolderName.Inbox));

            // For this address, autodiscover finds the mailbox at ews-mailboxes/jane.json beside
            // the binaries.
            var discovered = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ews-mailboxes", "jane.json");
            Directory.CreateDirectory(Path.GetDirectoryName(discovered));
            File.Copy(Sample, discovered, true);
            Assert.Equal(new Uri(discovered).AbsoluteUri, EWSAPI.AutodetectExchangeUrl(Address));
            Assert.Equal("Inbox", new EWSAPI(Address, Password).GetFolder(WellKnownFolderName.Inbox).DisplayName);

            // For the default-credentials sign-in, the mailbox's logon is set to the current
            // user's name.
            Edit(file, m => m["logon"] = Environment.UserName);
            Assert.Equal("Inbox", new EWSAPI(Address, null, new Uri(file).AbsoluteUri, useDefaultCredentials: true).GetFolder(WellKnownFolderName.Inbox).DisplayName);
        }

        [Fact]
        public void FindsCreatesAndListsFolders()
        {
            var ews = Connect(CopySample());
            var inbox = ews.GetFolder(WellKnownFolderName.Inbox);
            Assert.Equal("Inbox", ews.GetFolder(inbox.Id).DisplayName);
            Assert.Equal("Alpha", ews.GetFolder_ByName("Projects/Alpha").DisplayName);
            // Both "/" and "\" separate path parts, and "inbox" matches regardless of case.
            Assert.Equal("Leads", ews.GetFolder_ByName(@"inbox\Leads").DisplayName);

            var gamma = ews.CreateFolder("Gamma", ews.GetFolder_ByName("Projects").Id);
            ews.CreateFolder("Archive", WellKnownFolderName.Inbox);
            Assert.Equal(gamma.Id.ToString(), ews.GetFolder_ByName("Projects/Gamma").Id.ToString());
            // Created folders follow the existing ones.
            Assert.Equal(new[] { "Leads", "Archive" }, ews.GetSubFolders(inbox).Select(f => f.DisplayName));
            var root = ews.GetFolder(WellKnownFolderName.Root);
            Assert.Equal(new[] { "Inbox", "Sent Items", "Deleted Items", "Calendar", "Search Folders", "Projects" }, ews.GetSubFolders(root).Select(f => f.DisplayName));
            // Without the shallow default, the nine sample folders plus the two created above.
            Assert.Equal(11, ews.GetSubFolders(root, false).Count);
            ews.GetFolderHierarchy();
        }

        [Fact]
        public void PagesPastTheFirstPageAndFailsOnAMissingPath()
        {
            var file = CopySample();
            // Entry 2 in "folders" is Deleted Items, which gets 150 items received an hour apart.
            Edit(file, m => m["folders"][2]["items"] = new JArray(Enumerable.Range(0, 150).Select(i => new JObject { ["subject"] = "Old " + i, ["received"] = new DateTime(2023, 1, 1).AddHours(i) })));
            var ews = Connect(file);
            // A page of four forces several requests. Counting distinct ids shows that no folder
            // repeats across pages.
            ews.EWSFOLDERSPAGESIZE = 4;
            Assert.Equal(9, ews.GetSubFolders(ews.GetFolder(WellKnownFolderName.Root), false).Select(f => f.Id.ToString()).Distinct().Count());

            var ids = ews.GetItemIds(ews.GetFolder(WellKnownFolderName.DeletedItems), null, null, false);
            // All 150 items come back in the order received, across pages.
            Assert.Equal(Enumerable.Range(0, 150).Select(i => "Old " + i), Subjects(ews, ids));

            var ex = Assert.Throws<Exception>(() => ews.GetFolder_ByName("Projects/Omega"));
            // The message names the path part that was not found.
            Assert.Contains("'Omega'", ex.Message);
            // Nothing is received after 2030.
            Assert.Empty(ews.GetItemIds(ews.GetFolder(WellKnownFolderName.Inbox), new[] { "Customer" }, new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), false));
        }

        [Fact]
        public void FiltersBindsCategorisesAndSavesMessages()
        {
            var file = CopySample();
            var ews = Connect(file);
            var inbox = ews.GetFolder(WellKnownFolderName.Inbox);

            // Only the message with both categories is left out; the post item is found but is no e-mail message.
            var ids = ews.GetItemIds(inbox, new[] { "Customer", "Synced" }, null, false);
            Assert.Equal(2, ids.Count);
            Assert.Equal(new[] { "Price list request" }, Subjects(ews, ids));
            // A date with an offset: 15:00 at +05:00 is 10:00 UTC, before the 14:00 UTC message.
            Assert.Equal(new[] { "Meeting notes" }, Subjects(ews, ews.GetItemIds(inbox, null, new DateTimeOffset(2024, 3, 2, 15, 0, 0, TimeSpan.FromHours(5)), false)));

            var filter = ews.InitialiseSearch(new[] { "Synced" }, null, false, false, false, out var view);
            Assert.Equal(new[] { "Team notice", "Price list request" }, inbox.FindItems(filter, view).Select(i => i.Subject));
            Assert.Equal(3, inbox.FindItems(ews.InitialiseSearch(new[] { "Synced" }, null, false, false, true, out view), view).Count());

            var message = (EmailMessage)ews.GetItems(ids)[0];
            Assert.True(ews.SetItemCategory(message, "Synced"));
            // Returns false when the item already has the category.
            Assert.False(ews.SetItemCategory((EmailMessage)ews.GetItems(ids)[0], "Synced"));

            var eml = File.ReadAllText(ews.SaveToEMLFile(message, Path.Combine(Path.GetDirectoryName(file), "message.eml")));
            Assert.Contains("Subject: Price list request", eml);
            Assert.Contains("filename=\"terms.txt\"", eml);
        }

        [Fact]
        public void ReadsAndAddsMailboxCategories()
        {
            var file = CopySample();
            var ews = Connect(file);
            // GetCategoryList keeps a copy of the list on the desktop; here that is the test's folder.
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Path.GetDirectoryName(file));
            var config = ews.GetCategoriesUserConfiguration(new Mailbox(Address));
            var list = ews.GetCategoryList(config);
            // Category names match regardless of case.
            Assert.True(ews.CategoryExists(list, "synced"));
            Assert.False(ews.CategoryExists(list, "Lead"));

            // The new category goes to the end of the list with its colour. It is saved only by
            // UpdateCategories.
            ews.AddCategory(ref list, "Lead", CategoryColor.Orange);
            ews.UpdateCategories(ref list, config);
            var saved = ews.GetCategoryList(ews.GetCategoriesUserConfiguration(new Mailbox(Address)));
            Assert.Equal(new[] { "Customer", "Synced", "Lead" }, saved.Categories.Select(c => c.Name));
            Assert.Equal(CategoryColor.Orange, saved.Categories[2].Color);
        }

        [Fact]
        public void ReplacesTheSearchFolderAndKeepsItUnderSentItemsWithoutASearchFoldersFolder()
        {
            var file = CopySample();
            var ews = Connect(file);
            var filter = ews.InitialiseSearch(new[] { "Synced" }, null, false, false, false, out var view);
            // The second call replaces the folder made by the first, leaving one.
            ews.GetSearchFolder(filter, null, true, true, true);
            var search = ews.GetSearchFolder(filter, null, true, true, true);
            Assert.Single(ews.GetSubFolders(ews.GetFolder(WellKnownFolderName.SearchFolders)));
            Assert.Equal(new[] { "Price list request", "RE: Price list request", "New lead: Contoso" }, Subjects(ews, ews.GetItemIds(search, null, null, false)));

            // Entry 4 in "folders" is Search Folders. Without it, the search folder goes under
            // Sent Items.
            Edit(file, m => m["folders"][4].Remove());
            ews.CreateSearchFolder(filter, ews.GetFolder(WellKnownFolderName.Inbox).Id, false, false, false);
            Assert.Equal("ActiveSyncSearch", ews.GetSubFolders(ews.GetFolder(WellKnownFolderName.SentItems)).Single().DisplayName);
        }

        [Fact]
        public void ListsAndSavesFileAttachments()
        {
            var ews = Connect(CopySample());
            var ids = ews.GetItemIds(ews.GetFolder(WellKnownFolderName.Inbox), new[] { "Synced" }, null, false);
            var message = (EmailMessage)ews.GetItems(ids, true).Single(m => m.Subject == "Price list request");
            Assert.Equal(new[] { "terms.txt", "logo.png" }, ews.GetAttachments(message).Select(a => a.Name));

            // The inline picture is skipped.
            var saved = ews.SaveEmailAttachments(message);
            Assert.Equal(Path.Combine(Path.GetFullPath(Path.GetTempPath()), "terms.txt"), saved.Single());
            Assert.Equal("Payment within 30 days.", File.ReadAllText(saved[0]));
        }

        [Fact]
        public void SendsAMessage()
        {
            var file = CopySample();
            Connect(file).SentEmail("bob@fabrikam.com", "Your quote", "Quote attached.");
            // Sent mail is recorded in the file's "outbox".
            var sent = JObject.Parse(File.ReadAllText(file))["outbox"].Single();
            Assert.Equal(new[] { Address, "bob@fabrikam.com", "Your quote", "Quote attached." }, new[] { sent["from"], sent["to"][0], sent["subject"], sent["body"] }.Select(v => (string)v));
        }
    }
}
