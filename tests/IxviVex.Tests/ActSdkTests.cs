/*
 * Exercises the ActLibrary helper layer against a private copy of the sample CRM database. Each
 * test instance copies crm.json to a fresh temp folder and logs on as Chris. The tests then call
 * the helpers for contacts, companies, groups, opportunities, histories, activities, pick lists,
 * relationships, custom tables, users, text merge and parsing. Most writes are checked through a
 * second ActLibrary on the same file, often as another user, so the assertions read the data
 * through a separate log-on. The last test also copies the file under a new name before reading it
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Act.Framework;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Database;
using Act.Framework.Histories;
using Act.Framework.Lookups;
using Xunit;
using Activity = Act.Framework.Activities.Activity;
using Contact = Act.Framework.Contacts.Contact;

namespace IxviVex.Tests
{
    /// <summary>
    /// The helper layer over the CRM SDK, as ActLibrary joins it, on a copy of the sample database.
    /// </summary>
    public class ActSdkTests
    {
        // A copy of stubs/sample/crm.json in a folder of its own.
        internal static string CopySample()
        {
            // Walks up from the test binary folder until some parent holds stubs/sample/crm.json;
            // at the file-system root Parent is null, so the loop throws FileNotFoundException
            // instead of running on.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "sample", "crm.json")))
                dir = dir.Parent ?? throw new FileNotFoundException("stubs/sample/crm.json");
            // A GUID-named folder per call keeps each test's writes, and the copy.json made by the
            // last test, apart from other tests and from the sample itself.
            string folder = Path.Combine(Path.GetTempPath(), "ixvivex-crm-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "crm.json");
            File.Copy(Path.Combine(dir.FullName, "stubs", "sample", "crm.json"), file);
            return file;
        }

        /// <summary>
        /// Defaults to the Chris account; a wrong password, an unknown user or a missing file is
        /// expected to throw rather than return a library.
        /// </summary>
        internal static ActLibrary LogOn(string db, string user = "Chris", string password = "Chris#2024") => new ActLibrary(db, "localhost", user, password);

        /// <summary>
        /// Turns a ContactList, passed as object, into full names in list order. Null gives an
        /// empty list, so a lookup that finds nothing compares equal to an empty array. Any other
        /// type fails the cast with InvalidCastException.
        /// </summary>
        internal static List<string> Names(object contacts) => contacts == null ? new List<string>() : ((ContactList)contacts).Cast<Contact>().Select(c => c.FullName).ToList();

        /// <summary>
        /// Field initialisers run before the constructor body, so db is already the copied path
        /// when the constructor logs on. xUnit builds a new instance per test, so each test gets
        /// its own copy.
        /// </summary>
        readonly string db = CopySample();
        readonly ActLibrary al;

        public ActSdkTests() { al = LogOn(db); }

        /// <summary>
        /// Takes the first match of lookupContacts on the "last" field.
        /// </summary>
        Contact Person(string last) => al.Contacts.lookupContacts("last", last)[0];

        [Fact]
        public void LogOnChecksUserAndPassword()
        {
            Assert.True(al.isLoggedIn());
            Assert.Equal("Chris Palmer", al.actfwk.CurrentUser.DisplayName);
            Assert.Throws<UnauthorizedAccessException>(() => LogOn(db, "Chris", "wrong"));
            Assert.Throws<UnauthorizedAccessException>(() => LogOn(db, "Nobody", "Chris#2024"));
            // db + ".missing" names a file that does not exist, which must fail with
            // FileNotFoundException rather than an access error.
            Assert.Throws<FileNotFoundException>(() => LogOn(db + ".missing"));
            // After LogOff the same library's isLoggedIn is expected to throw NotLoggedOnException
            // rather than return false, so this step has to come last.
            al.actfwk.LogOff();
            Assert.Throws<NotLoggedOnException>(() => al.isLoggedIn());
        }

        [Fact]
        public void FieldDescriptorsResolveByNameColumnOrDisplayName()
        {
            // One descriptor is found by its field name ("first"), by "FirstName", or by its
            // display name in other letter case ("birth date").
            Assert.Equal("First Name", al.Contacts.GetContactFieldDescriptor("first").DisplayName);
            Assert.Equal("first", al.Contacts.GetContactFieldDescriptor("FirstName").Name);
            Assert.Equal(FieldDataType.Date, al.Contacts.GetContactFieldDescriptor("birth date").ACTFieldType);
            Assert.Equal("Company Name", al.Companies.fdCompanyName.DisplayName);
            Assert.Equal("Group Name", al.Groups.fdGroupName.DisplayName);
            // An unknown field gives null from getFieldDescriptor and false from FieldExists, not
            // an exception.
            Assert.Null(al.MutableEntities.getFieldDescriptor(RecordType.Contact, "No Such Field"));
            Assert.False(al.Contacts.FieldExists("No Such Field"));
        }

        [Fact]
        public void TypedFieldsReadBackAsWritten()
        {
            Contact jane = Person("Citizen");
            // These two values are read before any write, so they come from the sample file.
            // getField returns a typed value (a DateTime here), while getField_String returns
            // text.
            Assert.Equal(new DateTime(1980, 5, 17), al.Contacts.getField(jane, "FortuneDate"));
            Assert.Equal("New South Wales", al.Contacts.getField_String(jane, "Province1", true));
            // setField takes text and converts it to the field's type, as the reads below show:
            // "7" becomes int 7, "$99.95" decimal 99.95 with the currency sign dropped,
            // "1981-06-01" a date, and "no" false.
            al.Contacts.setField(jane, "Visits", "7");
            al.Contacts.setField(jane, "Spend", "$99.95");
            al.Contacts.setField(jane, "Birth Date", "1981-06-01");
            al.Contacts.setField(jane, "Customer", "no");
            // The bare digits are stored formatted: 0299998888 reads back as "(02) 9999 8888".
            al.Contacts.setField(jane, "Phone", "0299998888");
            al.Contacts.setField(jane, "Sync Date", "2024-05-15 09:30");
            // Update writes the changes. The reads below use a contact fetched through a fresh
            // log-on as Sam, while al is reused only for its getField helpers.
            jane.Update();

            Contact again = LogOn(db, "Sam", "Sam#2024").Contacts.lookupContacts("last", "Citizen")[0];
            Assert.Equal(7, al.Contacts.getField(again, "Visits"));
            Assert.Equal(99.95m, al.Contacts.getField(again, "Spend"));
            Assert.Equal(new DateTime(1981, 6, 1), al.Contacts.getField(again, "Birth Date"));
            Assert.Equal(false, al.Contacts.getField(again, "Customer"));
            Assert.Equal("(02) 9999 8888", al.Contacts.getField_String(again, "Phone"));
            // The expected text is built with the current culture's general "g" format, so the
            // comparison holds under any culture.
            Assert.Equal(new DateTime(2024, 5, 15, 9, 30, 0).ToString("g"), al.Contacts.getField_String(again, "Sync Date"));
        }

        [Fact]
        public void LookupsApplyEachOperator()
        {
            // BeginsWith and Contains ignore case here: "j" matches Jane and John, and "AR"
            // matches Mary.
            Assert.Equal(new[] { "Jane Citizen", "John Smith" }, Names(al.Contacts.lookupContacts("first", "j", OperatorEnum.BeginsWith)));
            Assert.Equal(new[] { "Mary Jones" }, Names(al.Contacts.lookupContacts("first", "AR", OperatorEnum.Contains)));
            // A numeric comparison on Visits. Only Jane reaches 4, since the Visits write in the
            // typed-field test went to a different copy of the file.
            Assert.Equal(new[] { "Jane Citizen" }, Names(al.Contacts.lookupContacts("Visits", 4, OperatorEnum.GreaterThanOrEqualTo)));
            // GetContacts with one descriptor and several values returns the contacts matching any
            // of them.
            Assert.Equal(new[] { "Jane Citizen", "Mary Jones" }, Names(al.Contacts.GetContacts(al.Contacts.GetContactFieldDescriptor("last"), new object[] { "Citizen", "Jones" })));
            // Only Mary was edited after 1 May 2024 in the sample file.
            Assert.Equal(new[] { "Mary Jones" }, Names(al.Contacts.lookupContacts_EditedAfter(new DateTime(2024, 5, 1))));
            // Matches on company name and contact name together.
            Assert.Equal(new[] { "John Smith" }, Names(al.Contacts.lookupContactsBy_CompanyContact("Blue Gum Pty Ltd", "John Smith")));
            Assert.Equal("Harbour Trading", al.Companies.lookupCompanies("Company Name", "harbour", OperatorEnum.BeginsWith)[0].Name);
            // With a descriptor and an operator, getGroup returns a single group, not a list.
            Assert.Equal("VIP", al.Groups.getGroup(al.Groups.fdGroupName, "VI", OperatorEnum.BeginsWith).Name);
        }

        [Fact]
        public void FindsAndCreatesContactsCompaniesAndGroups()
        {
            // Newsletter holds all three sample contacts, sorted by contact name. GetAllSubGroups
            // includes the group itself, followed by its subgroup VIP.
            Assert.Equal(new[] { "Jane Citizen", "John Smith", "Mary Jones" }, Names(al.Groups.getGroup("Newsletter").GetContacts(al.Contacts.SortBy_ContactName)));
            Assert.Equal(new[] { "Newsletter", "VIP" }, al.Groups.GetAllSubGroups(al.Groups.getGroup("Newsletter")).Select(g => g.Name));
            // An unknown group name gives null.
            Assert.Null(al.Groups.getGroup("No Such Group"));
            Assert.Equal("Blue Gum Pty Ltd", al.Contacts.GetLinkedCompany(Person("Smith")).Name);

            // getGroup with true and a parent yields a "Prospects" group under Newsletter, which
            // the later log-on finds by name. The new contact is linked to the new company.
            var company = al.Companies.new_Company("Tidewater");
            var group = al.Groups.getGroup("Prospects", true, al.Groups.getGroup("Newsletter"));
            Contact peter = al.actfwk.Contacts.CreateContact();
            peter.FullName = "Peter Pan";
            peter.SetCompanyLink(company);
            // Only the contact gets an explicit Update. The company and group are expected to be
            // saved by their helpers, since the fresh log-on below reads all three.
            peter.Update();

            var other = LogOn(db);
            Assert.Equal(company.ID, other.Contacts.lookupContacts("last", "Pan")[0].CompanyID);
            Assert.Equal(group.ID, other.Groups.getGroup("Prospects").ID);
            Assert.Equal("Tidewater", other.Companies.getCompany("Tidewater").Name);
            // nextID left-pads the result to the given width with the pad character, so "01004" is
            // five characters and "501" three. The numbers themselves depend on the values already
            // stored in that field.
            Assert.Equal("01004", other.Companies.nextID("CompanyID", 0, 5, '0'));
            Assert.Equal("501", other.Companies.nextID("Company Name", 500, 3, '0'));
        }

        [Fact]
        public void OpportunityProductsAndStages()
        {
            // The opportunity is fetched by a fixed id from the sample file.
            var opp = al.Opportunities.getOppportunity(new Guid("00000000-0000-0000-0000-000000001191"));
            Assert.Equal("Qualified", opp.Stage.Name);
            // The sample opportunity's products total a discount of 3, and adding the Gadget
            // product raises it by 2 to 5.
            Assert.Equal(3m, al.Opportunities.TotalDiscount(opp));
            al.Opportunities.add_OpportunityProduct(opp, "Gadget", "G-1", 2m, 5m, 2m, 20m);
            Assert.Equal(5m, al.Opportunities.TotalDiscount(opp));
            // A stage is looked up by process name and stage name; Closed is stage 4 of Standard
            // Sales.
            Assert.Equal(4, al.Opportunities.GetStage("Standard Sales", "Closed").Number);
        }

        [Fact]
        public void HistoriesAreRecordedAndFiltered()
        {
            Contact jane = Person("Citizen");
            HistoryType call = al.Histories.GetHistoryType("Call Completed");
            // _Contacts takes a ContactList, so the single contact is wrapped by
            // GetContactAsContactList. The duration of 15 reads back below as "15 minutes".
            al.Histories.NewHistory(call, new DateTime(2024, 7, 1, 9, 0, 0), 15, "Rang about invoice", "Left details", _Contacts: al.actfwk.Contacts.GetContactAsContactList(jane));
            al.Histories.NewHistory(al.Histories.GetHistoryType("Call Left Message"), new DateTime(2024, 7, 2), 0, "No answer", "", _Contacts: al.actfwk.Contacts.GetContactAsContactList(jane));

            // Jane already had one history in the sample, so the two new ones make three.
            Assert.Equal(3, al.Histories.GetContactHistories(jane).Count);
            // Filtering by a list of types and by text in Regarding leaves only the first call;
            // the Left Message history fails both tests.
            HistoryList invoice = al.Histories.GetContactHistories(jane, new List<HistoryType> { call }, "invoice");
            Assert.Equal("Rang about invoice", Assert.Single(invoice.Cast<History>()).Regarding);
            Assert.Equal("15 minutes", invoice[0].Duration);
            // The default history type for the Call activity type is Call Completed.
            Assert.Equal(call.Name, al.Histories.GetDefaultHistoryType(al.Activities.GetActivityType("Call")).Name);
        }

        [Fact]
        public void ActivitiesAndSeriesAreScheduledAndCleared()
        {
            Contact john = Person("Smith");
            // An empty criteria array, under which every activity of the contact is expected back.
            var open = new Act.Framework.Activities.IActivityFilterCriteria[0];
            al.Activities.schedule_Activity(john, al.Activities.GetActivityType("Call"), new DateTime(2030, 1, 2, 9, 0, 0), 30, "Check in", "", al.actfwk.CurrentUser);
            // The Welcome Series scheduled under prefix S1 adds two activities whose Regarding
            // starts with "S1". The second is a week after the 1 February start (8 February,
            // 9:00).
            al.Activities.schedule_ActivitySeries(al.actfwk.CurrentUser, "Welcome Series", "S1", al.actfwk.Contacts.GetContactAsContactList(john), new DateTime(2030, 2, 1, 9, 0, 0));

            // Sorted by StartTime, so the expected order does not depend on how the library lists
            // activities.
            var activities = al.actfwk.Activities.GetActivitiesForContact(null, open, john, Act.Framework.Activities.FirstInstanceRestriction.None).Cast<Activity>().OrderBy(a => a.StartTime).ToList();
            Assert.Equal(new[] { "Check in", "S1 Followup welcome call", "S1 Followup send brochure" }, activities.Select(a => a.Regarding));
            Assert.Equal(new DateTime(2030, 2, 8, 9, 0, 0), activities[2].StartTime);
            Assert.Equal("Chris Palmer", activities[0].ScheduledFor);
            // The query for 1 to 3 January 2030 finds only the Check in call.
            Assert.Single(al.Activities.GetActivities(new DateTime(2030, 1, 1), new DateTime(2030, 1, 3), null).Cast<Activity>());
            // An activity can also be scheduled against a company. The returned activity, with its
            // 30-minute duration, is expected not to be timeless.
            Assert.False(al.Activities.schedule_Activity(al.Companies.getCompany("Blue Gum Pty Ltd"), al.Activities.GetActivityType("Call"), new DateTime(2030, 1, 5, 9, 0, 0), 30, "Visit", "", al.actfwk.CurrentUser, false, false, 0).IsTimeless);

            // Clearing by prefix S1 removes both series activities and leaves the separately
            // scheduled call.
            al.Activities.clear_ActivitySeriesActivities(al.actfwk.Contacts.GetContactAsContactList(john), "S1");
            Assert.Equal("Check in", Assert.Single(al.actfwk.Activities.GetActivitiesForContact(null, open, john, Act.Framework.Activities.FirstInstanceRestriction.None).Cast<Activity>()).Regarding);
        }

        [Fact]
        public void PickListsAreReadAndExtended()
        {
            Assert.Equal(new[] { "", "NSW", "VIC", "QLD" }, al.PickLists.getPickListValues("COUNTRY_STATE", true));
            // The new state is written to the file, and a fresh log-on then finds it with its
            // description.
            al.PickLists.addItem("COUNTRY_STATE", "WA", "Western Australia");
            var states = LogOn(db).PickLists.getPickList("COUNTRY_STATE", false);
            Assert.Equal("Western Australia", al.PickLists.findDescription(states, "WA"));
            // Regions is requested with true, must come back non-null, and must appear among the
            // GenericDescriptionSingleSelect pick lists.
            Assert.NotNull(al.PickLists.getPickList("Regions", true));
            Assert.Contains("Regions", al.PickLists.getPickListNames(Act.Framework.PickLists.PickListType.GenericDescriptionSingleSelect));
        }

        [Fact]
        public void RelationshipsFindRelatedContacts()
        {
            // getRelatedContact returns one contact for a relationship name: Jane's Employee
            // points to John. Mary has no such relationship, so the list form is empty.
            Assert.Equal("John Smith", al.Relationships.getRelatedContact(Person("Citizen"), "Employee").FullName);
            Assert.True(al.Relationships.relationshipExists(Person("Smith"), "Manager"));
            Assert.Empty(al.Relationships.getRelatedContacts(Person("Jones"), "Employee"));
        }

        [Fact]
        public void CustomTableRecordsAreLinkedFilteredAndDeleted()
        {
            // CustomTables wraps one custom table opened by name, and getFieldDescriptor finds a
            // field by its internal name.
            var links = new CustomTables<CustomSubEntity>(al, "Mailbox Links");
            var mailbox = links.getFieldDescriptor("EmailCongregateLS_StringMemo");
            // The record's contact is Mary Jones, which GetContact returns for it below.
            var record = links.NewSubEntity(null, Person("Jones"), null);
            // setField returns true when the value changes and false when the same value is
            // written again.
            Assert.True(links.setField(record, mailbox, "box@example.com"));
            Assert.False(links.setField(record, mailbox, "box@example.com"));
            // Set here by display name, the field reads back below under its internal name
            // MicrosoftID_Key.
            links.setField(record, "Mailbox Contact ID", "id-1");
            record.Update();

            // The comparison filter on the memo field narrows Mary's records to the one just
            // written; Smith has none at all.
            var found = links.GetSubEntities(Person("Jones"), null, new IFilterCriteria[] { new ComparisonFilterCriteria(mailbox, ComparisonFilterCriteria.Operation.EqualTo, "box@example.com") });
            Assert.Equal("id-1", links.getField_String(Assert.Single(found.Cast<CustomSubEntity>()), "MicrosoftID_Key"));
            Assert.Equal("Mary Jones", links.GetContact(found[0]).FullName);
            Assert.Equal(0, links.GetSubEntities(Person("Smith")).Count);
            // The count is taken on the table by its name ACT-CONTACT through a fresh log-on, and
            // zero records shows the delete reached the file.
            links.DeleteEntity(found[0]);
            Assert.Equal(0, new CustomTables<CustomSubEntity>(LogOn(db), "ACT-CONTACT").GetRecordCount());
        }

        [Fact]
        public void CreateCustomTablesAddsTablesAndFields()
        {
            // CreateCustomTables is the setup window's own class.
            Type type = Type.GetType("IxviVex.CreateCustomTables, IxviVex.UI", true);
            // Type.GetType with true throws at once if the IxviVex.UI assembly or the class cannot
            // be loaded. The instance is built with the logged-on library.
            object cc = Activator.CreateInstance(type, al);
            // call picks the public method by name and by the exact runtime types of the
            // arguments, so int literals must meet int parameters and a null argument cannot be
            // matched. Single throws if zero or several overloads fit.
            Func<string, object[], object> call = (name, args) => type.GetMethods().Single(m => m.Name == name && m.GetParameters().Length == args.Length
                && m.GetParameters().Select(p => p.ParameterType).SequenceEqual(args.Select(a => a.GetType()))).Invoke(cc, args);

            // createCustomEntity returns the new table's descriptor; the table's parent entity is
            // Company.
            var table = (CustomEntityDescriptor)call("createCustomEntity", new object[] { "Character", "Website Field Map", ParentEntity.Company, "Field map" });
            // Adding the same field name twice returns false the second time.
            Assert.Equal(true, call("addFieldToCustomEntity_Character", new object[] { table, "Act Fieldname", 250 }));
            Assert.Equal(false, call("addFieldToCustomEntity_Character", new object[] { table, "Act Fieldname", 250 }));
            call("addFieldToCustomEntity_Decimal", new object[] { table, "Rate", 10, 3 });

            var records = new CustomTables<CustomSubEntity>(LogOn(db), "Website Field Map");
            // The 250 passed above comes back as the field's StringSizeAttribute size, read
            // through a fresh log-on.
            Assert.Equal(250, ((Act.Framework.ComponentModel.StringSizeAttribute)records.getFieldDescriptor("Act Fieldname").Attributes[typeof(Act.Framework.ComponentModel.StringSizeAttribute)]).Size);
            Assert.Equal(FieldDataType.Decimal, records.getFieldDescriptor("Rate").ACTFieldType);
            // A new row under the company Blue Gum; setField parses "1.25" into the decimal field.
            var row = records.NewSubEntity(al.Companies.getCompany("Blue Gum Pty Ltd"), null, null);
            records.setField(row, "Rate", "1.25");
            Assert.Equal(1.25m, records.getField_Decimal(row, "Rate"));
        }

        [Fact]
        public void UsersTeamsAndAccessors()
        {
            // getUser finds a user by login name, or by display name with case ignored ("sam
            // lee"). isAdimistrator with null is expected true while Chris is logged on, and Sam
            // is neither administrator nor manager.
            var sam = al.Users.getUser("Sam", null, true);
            Assert.Equal("Sam Lee", al.Users.getUser(null, "sam lee", false).DisplayName);
            Assert.True(al.Users.isAdimistrator(null));
            Assert.False(al.Users.isAdimistratorOrManager(sam));
            Assert.Equal("Sam Lee", al.Users.GetMyRecord(sam).FullName);
            // Team membership is checked per user: Sam is in Support, Chris is not.
            Assert.True(al.Teams.isUserInTeam(sam, "Support"));
            Assert.False(al.Teams.isUserInTeam(al.actfwk.CurrentUser, "Support"));
            // Accessors are found for a team by its name and for a user; the user's accessor is
            // named by the login, "Sam".
            Assert.Equal("Sales Team", al.MutableEntities.getAccessor_ForTeam("Sales Team").Name);
            Assert.Equal("Sam", al.MutableEntities.getAccessor_ForUser(sam).Name);
        }

        [Fact]
        public void TextMergeFillsContactAndMyRecordFields()
        {
            var merge = new TextMerge(al);
            // After UseCurlyBrackets, {...} placeholders are merged. contact.* fields come from
            // the given contact, my.* from the current user's own record, and :upper upper-cases
            // the value.
            merge.UseCurlyBrackets();
            Assert.Equal("Dear JANE of Blue Gum Pty Ltd, from Chris", merge.MergeText("Dear {contact.first:upper} of {contact.company}, from {my.first}", Person("Citizen")));
        }

        [Fact]
        public void FormattingAndParsingHelpers()
        {
            // The two phone helpers lay out numbers differently: Format_Phone groups ten digits
            // 4-3-3, while formatPhone for Australia puts the area code in brackets.
            Assert.Equal("0212 345 678", ActLibrary.Format_Phone("(02) 1234 5678"));
            Assert.Equal("(02) 1234 5678", al.formatPhone("0212345678", "Australia", false).ToString());
            // parseDate accepts year-first text and six-digit year-month-day ("240515" gives 15
            // May 2024), and returns null for day-first "05/03/2024".
            Assert.Equal(new DateTime(2024, 3, 5), al.parseDate("2024/03/05"));
            Assert.Null(al.parseDate("05/03/2024"));
            Assert.Equal(new DateTime(2024, 5, 15), al.parseDate("240515"));
            // "930" is read as 9:30. parseTime returns a nullable date-time, and only its time
            // part is checked.
            Assert.Equal(new TimeSpan(9, 30, 0), al.parseTime("930").Value.TimeOfDay);
            Assert.True(ActLibrary.validate_EmailAddress("john@example.com"));
            Assert.Equal(new TimeSpan(1, 30, 0), ActLibrary.ParseDuration("1 hour 30 minutes"));
            Assert.Equal(TimeUnits.WEEKS, al.getTimeUnit("weeks"));
            // clean_Details drops the HTML tags, turns the paragraph end into a line break and
            // &nbsp; into a non-breaking space. The test maps that space back to a plain one
            // before comparing.
            Assert.Equal("Line one" + Environment.NewLine + "Line two", ActLibrary.clean_Details("<html><body><p>Line one</p>Line&nbsp;two</body></html>").Replace("\u00a0", " "));
        }

        [Fact]
        public void GroupContactsGetAFieldAndAHistoryThatALaterLogOnReadsFromTheFile()
        {
            HistoryType call = al.Histories.GetHistoryType("Call Completed");
            // GetContacts(null) lists the group's members with no sort order given.
            foreach (Contact c in al.Groups.getGroup("Newsletter").GetContacts(null))
            {
                // setField_IfDifferent changes Customer only where it differs, and Update then
                // writes each contact.
                al.Contacts.setField_IfDifferent(c, "Customer", "yes");
                c.Update();
                al.Histories.NewHistory(call, DateTime.Now, 5, "Newsletter call", "", _Contacts: al.actfwk.Contacts.GetContactAsContactList(c));
            }

            // The file is copied after all writes and opened under a new name, so Sam's log-on can
            // only see what went into the file itself.
            string copy = Path.Combine(Path.GetDirectoryName(db), "copy.json");
            File.Copy(db, copy);
            var later = LogOn(copy, "Sam", "Sam#2024");
            foreach (Contact c in later.Groups.getGroup("Newsletter").GetContacts(null))
            {
                Assert.True(later.Contacts.getField_Bool(c, "Customer"), c.FullName);
                Assert.Single(later.Histories.GetContactHistories(c, null, "Newsletter call").Cast<History>());
            }
            // Chris Palmer is not in Newsletter, so his Customer flag is expected to stay false.
            Assert.False(later.Contacts.getField_Bool(later.Contacts.lookupContacts("last", "Palmer")[0], "Customer"));
        }
    }
}
