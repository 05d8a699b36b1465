using System;
using System.Collections.Generic;
using System.Linq;
using Act.Framework.Contacts;
using Xunit;
using static IxviVex.Tests.ActSdkTests;
using Contact = Act.Framework.Contacts.Contact;

namespace IxviVex.Tests
{
    /// <summary>
    /// The sync program's CRM side over the SDK (ContactSyncActSDK) on a copy of the sample database.
    /// </summary>
    public class ActSdkSyncTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test links and edits its own copy of
        /// the sample database.
        /// </summary>
        readonly ContactSyncActSDK sync = new ContactSyncActSDK(new ContactSyncSettings { actDatabase = CopySample(), actHost = "localhost", actUsername = "Chris", actPassword = "Chris#2024" });
        readonly ContactSync_UserCredentials chris = new ContactSync_UserCredentials { emailAddress = "chris@harbour.example", SyncGroupName = "Newsletter" };

        /// <summary>
        /// Read again on each use, so a test sees the record as the database now holds it.
        /// </summary>
        Contact Jane => ((ContactList)sync.GetActContacts(null, "Newsletter")).Cast<Contact>().Single(c => c.LastName == "Citizen");

        [Fact]
        public void LinkedContactsAreNoLongerUnsynced()
        {
            // Before any link, all three members of the group count as unsynced for this mailbox.
            Assert.Equal(new[] { "Jane Citizen", "John Smith", "Mary Jones" }, Names(sync.GetNonSyncdActContacts(chris)).OrderBy(n => n));
            sync.LinkContact(Jane.ID.ToString(), "mailbox-contact-1", chris.emailAddress);

            Assert.Equal(new[] { "John Smith", "Mary Jones" }, Names(sync.GetNonSyncdActContacts(chris)).OrderBy(n => n));
            Assert.Equal("mailbox-contact-1", sync.GetEmailContactID(sync.GetLinkRecord(Jane, chris.emailAddress)));
            Assert.Null(sync.GetLinkRecord(Jane, "sam@harbour.example"));
            // Links belong to one mailbox address: a mailbox with no links sees all five contacts
            // of the database as unsynced, not only the group's three.
            Assert.Equal(5, Names(sync.GetNonSyncdActContacts(new ContactSync_UserCredentials { emailAddress = "sam@harbour.example" })).Count);

            sync.RemoveContactLink("mailbox-contact-1", chris.emailAddress);
            Assert.Null(sync.GetLinkRecord(Jane, chris.emailAddress));
        }

        [Fact]
        public void ChangedContactsAreFoundByGroupOrSyncDateAndMerged()
        {
            var since = new DateTimeOffset(2024, 4, 1, 0, 0, 0, TimeSpan.Zero);
            Assert.Equal(new[] { "John Smith", "Mary Jones" }, Names(sync.GetActContacts(since, "Newsletter")));
            // A date after every edit gives null rather than an empty list.
            Assert.Null(sync.GetActContacts(new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero), "Newsletter"));
            // With no group, every contact edited since the date is returned.
            Assert.Equal(new[] { "Jane Citizen" }, Names(sync.GetActContacts(new DateTimeOffset(2024, 2, 15, 0, 0, 0, TimeSpan.Zero), null)));
            Assert.Equal(5, Names(sync.GetActContacts(null, null)).Count);
            // An unknown group name throws; it does not give null.
            Assert.ThrowsAny<Exception>(() => sync.GetActContacts(null, "No Such Group"));

            var merged = Names(sync.MergeContactLists(sync.GetActContacts(since, "Newsletter"), sync.GetActContacts(null, "Newsletter")));
            // Contacts in both lists appear once: lists of 2 and 3 merge to 3.
            Assert.Equal(new[] { "Mary Jones", "John Smith", "Jane Citizen" }, merged);
            Assert.Null(sync.MergeContactLists(null, null));
        }

        [Fact]
        public void ToEmailContactAppliesTheFieldMap()
        {
            var map = ContactSyncSettings.DefaultFieldMap();
            // Two CRM fields joined by ';' fill one list field, in the order given.
            map.Add(new ContactSync_FieldMap { emailFieldname = "EmailAddresses", actFieldname = "e_mail;e_mail2" });
            map.Add(new ContactSync_FieldMap { emailFieldname = "BusinessPhones", actFieldname = "phoneoffice" });
            // A dotted name sets a property of a nested object.
            map.Add(new ContactSync_FieldMap { emailFieldname = "HomeAddress.City", actFieldname = "city1" });

            Microsoft.Graph.Contact contact = sync.ToEmailContact(Jane, map);

            Assert.Equal("Jane", contact.GivenName);
            Assert.Equal("Citizen", contact.Surname);
            Assert.Equal("Blue Gum Pty Ltd", contact.CompanyName);
            Assert.Equal("Operations", contact.Department);
            Assert.Equal("0412 345 678", contact.MobilePhone);
            Assert.Equal(new DateTime(1980, 5, 17), contact.Birthday.Value.DateTime);
            Assert.Equal(new[] { "Son" }, contact.Categories);
            Assert.Equal(new[] { "(02) 9555 0199" }, contact.BusinessPhones);
            Assert.Equal("Sydney", contact.HomeAddress.City);
            Assert.Equal(new[] { "jane@bluegum.example", "jane.c@mail.example" }, contact.EmailAddresses.Select(e => e.Address));
            // The first address carries the contact's full name as its display name.
            Assert.Equal("Jane Citizen", contact.EmailAddresses.First().Name);
            // Anything that is not a contact gives null.
            Assert.Null(sync.ToEmailContact("not a contact", map));
        }
    }
}
