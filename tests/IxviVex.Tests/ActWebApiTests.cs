/*
 * Runs the ActWebApi client against a local web API server on port 18104 that serves JSON database
 * files from a temp folder. The class fixture creates that folder, starts one server for all tests
 * in the class and disposes it afterwards. Each test calls Client, which writes a new, uniquely
 * named database through NewDatabase, so each test has its own data. Signed in as Chris, the tests
 * check sign-in, contacts, paging, groups, histories, notes and activities, attachments, fields
 * and drop-downs, custom-table records, and users.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IxviVex.WebApi;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxviVex.Tests
{
    /// <summary>
    /// The CRM Web API stand-in on its test port, serving database files written for each test.
    /// </summary>
    public class ActWebApiServerFixture : IDisposable
    {
        /// <summary>
        /// The port in this URL must match the one passed to WebApiServer in the constructor.
        /// </summary>
        public const string Url = "http://127.0.0.1:18104/";
        /// <summary>
        /// A GUID-named temp folder keeps separate runs from reading each other's database files.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ixvivex-webapi-" + Guid.NewGuid().ToString("N"));
        readonly ActWebApiServer.WebApiServer server;

        public ActWebApiServerFixture()
        {
            Directory.CreateDirectory(Folder);
            // The client's contact list and update write a log to C:\temp (under Mono, "C:/temp"
            // in the working folder).
            Directory.CreateDirectory("C:/temp");
            // Started once for the class; each database NewDatabase writes into Folder is then
            // reached by the name it returns.
            server = new ActWebApiServer.WebApiServer(18104, Folder);
            server.Start();
        }

        /// <summary>
        /// Stops the server after the last test of the class.
        /// </summary>
        public void Dispose() => server.Dispose();
    }

    public class ActWebApiTests : IClassFixture<ActWebApiServerFixture>
    {
        /// <summary>
        /// Static, so these ids are fixed for the whole run: every database NewDatabase builds uses
        /// them, and tests compare results against them. Me is Chris's own contact record.
        /// </summary>
        public static readonly Guid Ann = Guid.NewGuid(), Bob = Guid.NewGuid(), Cat = Guid.NewGuid(), Call = Guid.NewGuid(), Me = Guid.NewGuid();
        readonly ActWebApiServerFixture fixture;

        public ActWebApiTests(ActWebApiServerFixture fixture) { this.fixture = fixture; }

        /// <summary>
        /// One field definition in the shape the database file uses; pickList names a drop-down
        /// list and stays null for plain fields.
        /// </summary>
        static JObject Field(string name, string column, string display, string type = "Character", string pickList = null) =>
            new JObject { ["name"] = name, ["column"] = column, ["display"] = display, ["type"] = type, ["pickList"] = pickList };

        /// <summary>
        /// One record: its id, its field values under "f", and the ids of its linked contacts as
        /// strings.
        /// </summary>
        static JObject Rec(Guid id, JObject fields, params Guid[] contacts) =>
            new JObject { ["id"] = id, ["f"] = fields, ["contacts"] = new JArray(contacts.Select(c => c.ToString())) };

        /// <summary>
        /// EditDate is written in sortable "s" form, and the date-since queries in the tests
        /// compare against it.
        /// </summary>
        static JObject Person(Guid id, string first, string last, string email, DateTime edited, string company = "Acme") =>
            Rec(id, new JObject { ["first"] = first, ["last"] = last, ["e_mail"] = email, ["company"] = company, ["EditDate"] = edited.ToString("s"), ["Birthday"] = "1980-05-17T00:00:00" });

        /// <summary>
        /// A new database in the server's folder: Ann, Bob and Cat (Ann and Bob in the group
        /// "Customers"), plus extra contacts edited long ago; a history and an activity for Ann.
        /// Returns its name.
        /// </summary>
        public static string NewDatabase(string folder, int extraContacts = 0)
        {
            // Edit dates of 1, 10, 20 and 30 days ago let the since-date filters split the
            // contacts; for example, 5 days back keeps Ann only.
            var contacts = new JArray(
                Person(Ann, "Ann", "Archer", "ann@example.com", DateTime.Now.AddDays(-1)),
                Person(Bob, "Bob", "Baker", "bob@example.com", DateTime.Now.AddDays(-10)),
                Person(Cat, "Cat", "Cole", "cat@example.com", DateTime.Now.AddDays(-20), "Cole Ltd"),
                Person(Me, "Chris", "Smith", "chris@example.com", DateTime.Now.AddDays(-30)));
            // Extra contacts were edited a year ago, one minute apart, so they fall outside every
            // recent filter and sort after the four named contacts.
            for (int i = 0; i < extraContacts; i++)
                contacts.Add(Person(Guid.NewGuid(), "Old", "Contact" + i, $"old{i}@example.com", DateTime.Now.AddYears(-1).AddMinutes(-i)));

            // Chris logs in with "secret" as the Administrator tied to Me's contact, and Sam has
            // no contactId. The records refer to history type 1 and activity type 1 by id.
            var db = new JObject
            {
                ["users"] = new JArray(new JObject { ["id"] = Guid.NewGuid(), ["login"] = "Chris", ["password"] = "secret", ["displayName"] = "Chris Smith", ["role"] = "Administrator", ["contactId"] = Me },
                    new JObject { ["id"] = Guid.NewGuid(), ["login"] = "Sam", ["password"] = "secret", ["displayName"] = "Sam Lee", ["role"] = "Standard" }),
                ["fields"] = new JObject
                {
                    ["Contact"] = new JArray(Field("first", "FIRSTNAME", "First Name"), Field("last", "LASTNAME", "Last Name"), Field("company", "COMPANYNAME", "Company"),
                        Field("e_mail", "EMAIL", "E-mail", "Email"), Field("Birthday", "BIRTHDAY", "Birth Date", "Date"), Field("EditDate", "EDITDATE", "Edit Date", "DateTime"),
                        Field("ID/Status", "IDSTATUS", "ID/Status", "Character", "ID/Status")),
                    ["Group"] = new JArray(Field("Name", "NAME", "Group Name")),
                },
                ["customTables"] = new JArray(new JObject
                {
                    ["name"] = "ACT-CONTACT", ["display"] = "Mailbox links", ["parents"] = "Contact",
                    ["fields"] = new JArray(Field("EmailCongregateLS_StringMemo", "EMAILCONGREGATELS_STRINGMEMO", "Mailbox", "Memo"), Field("MicrosoftID_Key", "MICROSOFTID_KEY", "Mailbox contact")),
                }),
                ["records"] = new JObject
                {
                    ["Contact"] = contacts,
                    ["Group"] = new JArray(Rec(Guid.NewGuid(), new JObject { ["Name"] = "Customers" }, Ann, Bob)),
                    ["History"] = new JArray(Rec(Guid.NewGuid(), new JObject { ["HistoryTypeID"] = 1, ["Regarding"] = "Called Ann", ["StartTime"] = "2024-01-02T10:00:00", ["EndTime"] = "2024-01-02T10:15:00" }, Ann)),
                    ["Activity"] = new JArray(Rec(Call, new JObject { ["ActivityTypeID"] = 1, ["Regarding"] = "Call Ann back", ["StartTime"] = DateTime.Now.AddDays(1).ToString("s"), ["EndTime"] = DateTime.Now.AddDays(1).AddHours(1).ToString("s") }, Ann)),
                    ["Note"] = new JArray(Rec(Guid.NewGuid(), new JObject { ["NoteText"] = "Likes tea", ["CreateDate"] = "2024-01-03T09:00:00" }, Ann)),
                },
                ["activityTypes"] = new JArray(new JObject { ["id"] = 1, ["name"] = "Call" }),
                ["historyTypes"] = new JArray(new JObject { ["id"] = 1, ["activityTypeId"] = 1, ["name"] = "Call Completed" }, new JObject { ["id"] = 2, ["activityTypeId"] = 1, ["name"] = "Call Left Message" }),
                ["pickLists"] = new JArray(new JObject { ["name"] = "ID/Status", ["items"] = new JArray(new JObject { ["value"] = "Customer" }, new JObject { ["value"] = "Prospect" }) }),
            };
            // A random name per call keeps each test's database apart within the shared folder;
            // the file is written as that name plus .json.
            string name = "Demo-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            File.WriteAllText(Path.Combine(folder, name + ".json"), db.ToString());
            return name;
        }

        /// <summary>
        /// Each client gets a new database, and the password can be overridden to test a refused
        /// sign-in.
        /// </summary>
        ActWebApi Client(int extraContacts = 0, string password = "secret") =>
            new ActWebApi(ActWebApiServerFixture.Url, NewDatabase(fixture.Folder, extraContacts), "Chris", password);

        [Fact]
        public void AuthoriseGetsATokenAndARefusalGivesAnError()
        {
            var api = Client();
            // AuthoriseAsync reports "OK" on success and sets BearerToken.
            Assert.Equal("OK", api.AuthoriseAsync().Result);
            Assert.False(string.IsNullOrEmpty(api.BearerToken));
            // The basic-credentials sign-in answers null when it succeeds.
            Assert.Null(api.Authorise(true).Result);
            Assert.Equal("OK", api.AuthoriseAsync(true).Result);

            var refused = Client(password: "wrong");
            // A refused sign-in reports text beginning "Error: " and leaves BearerToken null;
            // Authorise gives its own message instead.
            Assert.StartsWith("Error: ", refused.AuthoriseAsync().Result);
            Assert.Null(refused.BearerToken);
            Assert.Equal("Could not log in to the IxviVex server, check the user name and password", refused.Authorise().Result);
            // Without a token, a later request fails, and .Result wraps the failure in
            // AggregateException.
            Assert.Throws<AggregateException>(() => refused.GetGroupsAsync("name eq 'Customers'").Result);
        }

        [Fact]
        public void ContactsAreCreatedReadListedUpdatedAndDeleted()
        {
            var api = Client();
            // Only fullName is sent, yet lastName comes back as "Dale".
            var created = api.CreateContactAsync(new Contact { fullName = "Dan Dale", emailAddress = "dan@example.com" }).Result;
            Assert.Equal("Dale", created.lastName);

            var read = api.GetContactAsync(created.ContactId).Result;
            Assert.Equal("dan@example.com", read.emailAddress);

            read.company = "Dale & Co";
            read.emailAddress = "dan@dale.example";
            // UpdateContactAsync returns the updated contact, and the separate reads confirm both
            // changed fields were stored.
            Assert.Equal("Dale & Co", api.UpdateContactAsync(read).Result.company);
            Assert.Equal("Dale & Co", api.GetContactAsync(created.id).Result.company);
            Assert.Equal("dan@dale.example", api.GetContactAsync(created.id).Result.emailAddress);

            // Only contacts edited since the date; all without one.
            Assert.Equal(new[] { created.id, Ann.ToString() }, api.GetContactsAsync(DateTime.Now.AddDays(-5)).Result.Select(c => c.id));
            // With null, all five contacts come back, the four from NewDatabase plus Dan; deleting
            // Dan leaves four.
            Assert.Equal(5, api.GetContactsAsync((DateTime?)null).Result.Count);

            Assert.True(api.DeleteContactAsync(created.id).Result);
            Assert.Equal(4, api.GetContactsAsync((DateTime?)null).Result.Count);
        }

        [Fact]
        public void ListsArePagedToTheEnd()
        {
            // 120 extra contacts plus the four named ones make 124, more than one page of 50, so
            // the paginated call has to follow every further page to count them all.
            var api = Client(extraContacts: 120);
            api.AuthoriseAsync().Wait();
            Assert.Equal(124, api.GetContactsWithPaginationAsync(null).Result.Count);
            // A plain contact list answers the first page only, newest edit first.
            Assert.Equal(50, api.GetContactsAsync("").Result.Count);
            // A filter narrows the paged list to the one extra contact whose last name is
            // Contact7.
            Assert.Single(api.GetContactsWithPaginationAsync("lastName eq 'Contact7'").Result);
        }

        [Fact]
        public void GroupsAndTheirContacts()
        {
            var api = Client();
            // Filters use OData-style text. The doubled quote in 'Nobody''s' is an escaped
            // apostrophe and must not break the query.
            var groups = api.GetGroupsAsync("name eq 'Customers'").Result;
            Assert.Equal("Customers", Assert.Single(groups).name);
            Assert.Empty(api.GetGroupsAsync("name eq 'Nobody''s'").Result);
            // No group was edited after tomorrow, so the date-based overload returns an empty
            // list.
            Assert.Empty(api.GetGroupsAsync(DateTime.Now.AddDays(1)).Result);

            // Ann and Bob are the group's members. Since 5 days ago only Ann (edited a day ago)
            // remains, because Bob was edited 10 days ago.
            Assert.Equal(new[] { Ann.ToString(), Bob.ToString() }, api.GetGroupContactsAsync(groups[0].id, (DateTime?)null).Result.Select(c => c.id));
            Assert.Equal(new[] { Ann.ToString() }, api.GetGroupContactsAsync(groups[0].id, DateTime.Now.AddDays(-5)).Result.Select(c => c.id));
            // The overload taking 0 and 50 also returns both members.
            Assert.Equal(2, api.GetGroupContactsAsync(groups[0].id, null, null, 0, 50).Result.Count);
        }

        [Fact]
        public void HistoriesAreWrittenAndRead()
        {
            var api = Client();
            api.AuthoriseAsync().Wait();
            var ann = Ann.ToString();
            // The history is linked to Ann by id, and its type is given by name rather than id.
            var created = api.CreateHistoryAsync(new History { regarding = "Sent the offer", historyTypeName = "Call Completed", startTime = new DateTime(2024, 2, 1, 9, 0, 0), contacts = new List<LinkedRecord> { new LinkedRecord { id = ann } } }, false).Result;
            Assert.Equal("Sent the offer", created.regarding);

            // Newest first: the new history of 1 February 2024 comes before the sample's call of 2
            // January 2024.
            Assert.Equal(new[] { "Sent the offer", "Called Ann" }, api.GetContactHistoriesAsync(ann, null, 1).Result.Select(h => h.regarding));
            // Neither history carries a file, so Ann has no documents.
            Assert.Empty(api.GetContactDocumentSinglePageAsync(ann, null, null, null, 10, 0).Result);
            // With Ann's id GetHistoryAsync lists her two histories; with a Guid it fetches one
            // history.
            Assert.Equal(2, api.GetHistoryAsync(ann, null, 1).Result.Count);
            Assert.Equal(created.id, api.GetHistoryAsync(Guid.Parse(created.id)).Result.id);

            created.regarding = "Sent the new offer";
            // PatchHistoryAsync reports success as a bool, while UpdateHistoryAsync returns the
            // stored history.
            Assert.True(api.PatchHistoryAsync(created, false).Result);
            created.details = "By post";
            Assert.Equal("By post", api.UpdateHistoryAsync(created).Result.details);
            // The re-read shows the patched regarding survived the later full update.
            Assert.Equal("Sent the new offer", api.GetHistoryAsync(Guid.Parse(created.id)).Result.regarding);

            Assert.Equal(new[] { "Call Completed", "Call Left Message" }, api.GetHistoryTypesAsync().Result.Select(t => t.name));
            // History type ids come back as strings; "Call Left Message" is id 2 in the database
            // file.
            Assert.Equal("2", api.GetHistoryTypeAsync("Call Left Message").Result.id);
        }

        [Fact]
        public void NotesActivitiesAndFollowUps()
        {
            var api = Client();
            api.AuthoriseAsync().Wait();
            var ann = Ann.ToString();
            // Ann's one note comes back through both note methods, and Bob has none.
            Assert.Equal("Likes tea", Assert.Single(api.GetContactNoteSinglePageAsync(ann).Result).noteText);
            Assert.Single(api.GetContactNotesSinglePageAsync(ann, null, null, null, 10, 0).Result);
            Assert.Empty(api.GetContactNoteSinglePageAsync(Bob.ToString()).Result);
            // The only activity in the file is the call linked to Ann, so a null contact id also
            // yields just that one.
            Assert.Equal(Call.ToString(), Assert.Single(api.GetContactActivitiesSinglePageAsync(ann).Result).id);
            Assert.Single(api.GetContactActivitiesSinglePageAsync(null).Result);
            // The follow-up list for Ann holds one entry; the file's only activity is her call due
            // tomorrow.
            Assert.Single(api.GetContactFollowupsAsync(ann, null, null, null, 10, 0).Result);
        }

        [Fact]
        public void AttachmentsAreUploadedDownloadedAndDeleted()
        {
            var api = Client();
            api.AuthoriseAsync().Wait();
            // The first history in Ann's list owns the attachment.
            var history = api.GetHistoryAsync(Ann.ToString(), null, 10).Result[0];
            var file = Path.Combine(fixture.Folder, "offer.txt");
            File.WriteAllText(file, "The offer");

            // The uploaded file keeps its name, offer.txt.
            Assert.Equal("offer.txt", api.CreateHistoryAttachmentAsync(history, file).Result.fileName);
            var copy = Path.Combine(fixture.Folder, "copy.txt");
            // GetAttachmentAsync saves to the given path and returns that path; after the delete
            // it returns null instead.
            Assert.Equal(copy, api.GetAttachmentAsync("history", history.id, copy).Result);
            Assert.Equal("The offer", File.ReadAllText(copy));

            Assert.True(api.DeleteAttachmentAsync("history", history.id).Result);
            Assert.Null(api.GetAttachmentAsync("history", history.id, copy).Result);
        }

        [Fact]
        public void FieldsAndDropDowns()
        {
            var api = Client();
            api.AuthoriseAsync().Wait();
            // GetFieldAsync finds a field by display name "E-mail" and returns its internal name
            // e_mail.
            Assert.Equal("e_mail", api.GetFieldAsync("Contact", "E-mail").Result.name);
            var status = api.GetDropDownAsync("Contact", "ID/Status").Result;
            // The items come from the ID/Status pick list named on the field.
            Assert.Equal(new[] { "Customer", "Prospect" }, status.items);

            // The items are changed on the returned object and sent back whole, and the re-read
            // shows three.
            status.items.Add("Lead");
            Assert.True(api.UpdateDropDownAsync(status).Result);
            Assert.Equal(3, api.GetDropDownAsync("Contact", "ID/Status").Result.items.Count);
        }

        /// <summary>
        /// One row of the ACT-CONTACT table; its property names are the JSON names read and written
        /// for that table's rows.
        /// </summary>
        public class Link
        {
            public string id { get; set; }
            public string parentId { get; set; }
            public string MicrosoftID_Key { get; set; }
        }

        [Fact]
        public void RecordsAndCustomTables()
        {
            var api = Client();
            api.AuthoriseAsync().Wait();
            // PatchRecordAsync sends an anonymous object holding only the field to change, and the
            // contact read back shows it.
            Assert.True(api.PatchRecordAsync("contacts", Bob.ToString(), new { company = "Baker Bros" }).Result);
            Assert.Equal("Baker Bros", api.GetContactAsync(Bob.ToString()).Result.company);

            // With a new Guid, UpdateRecordAsync creates the row under Bob; with the row's own id
            // below, it changes MicrosoftID_Key from m-1 to m-2.
            var link = api.UpdateRecordAsync("ACT-CONTACT", Guid.NewGuid(), new Link { parentId = Bob.ToString(), MicrosoftID_Key = "m-1" }).Result;
            Assert.Equal("m-1", Assert.Single(api.GetEntitiesAsync<Link>("ACT-CONTACT", $"parentId eq '{Bob}'").Result).MicrosoftID_Key);
            link.MicrosoftID_Key = "m-2";
            api.UpdateRecordAsync("ACT-CONTACT", Guid.Parse(link.id), link).Wait();
            // The filter on the new value finds the same row and the old value finds nothing, so
            // the update changed the row rather than adding one.
            Assert.Equal(link.id, Assert.Single(api.GetEntitiesAsync<Link>("ACT-CONTACT", "MicrosoftID_Key eq 'm-2'").Result).id);
            Assert.Empty(api.GetEntitiesAsync<Link>("ACT-CONTACT", "MicrosoftID_Key eq 'm-1'").Result);
        }

        [Fact]
        public void MyRecordAndUsers()
        {
            var api = Client();
            api.AuthoriseAsync().Wait();
            // GetMyRecordAsync returns the contact linked to Chris's user, Me.
            Assert.Equal(Me.ToString(), api.GetMyRecordAsync().Result.id);
            // "chris@" is matched as the start of an e-mail address, and "Chris Smith" as a
            // display name.
            Assert.Equal("Chris Smith", api.GetUserByEmailPrefixOrName("chris@").Result.displayName);
            Assert.Equal("Chris", api.GetUserByEmailPrefixOrName("Chris Smith").Result.username);
            // Sam has no contact record, so no e-mail address.
            Assert.Equal("Sam", api.GetUserByEmailPrefixOrName("Sam Lee").Result.username);
        }
    }
}
