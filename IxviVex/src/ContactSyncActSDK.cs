/*
 * Connects to an Act database and supplies the Act side of a contact sync with Microsoft Graph
 * contacts. The private al property opens the ActLibrary on first use and then runs
 * InitialiseDBObjects, which sets up the contact sub-entity link table and its two field
 * descriptors. Query methods return Act contact lists or null, filtered by group, edit or sync
 * date, or by whether a link record exists for a mailbox. ToEmailContact builds Graph contacts
 * from a caller-supplied field map, using reflection for the target properties. Link methods pair
 * a mailbox name with an email contact id per Act contact. GetLastSyncDateTime reads a maximum
 * sync timestamp with raw SQL.
 */
using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Core;
using Act.Framework.Core.Settings;
using Act.Framework.CustomEntities;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.IntegrationEvents;
using Act.Framework.Lookups;
using Act.Framework.Opportunities;
using Act.Framework.Users;
using Act.Shared;
using Act.Shared.Collections;
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Data.Common;
using System.Data;
using System.Reflection;
using Contact = Act.Framework.Contacts.Contact;
using Group = Act.Framework.Groups.Group;

namespace IxviVex
{
    class ContactSyncActSDK : ContactSyncAct
    {
        /// <summary>
        /// Holds either an Act user found by name or the connection's current user. GetMyUser only
        /// overwrites it on a successful lookup or when it is null, so ClearMyUser must run before
        /// switching users.
        /// </summary>
        public object myUser { get; set; }
        public ContactSyncSettings s { get; set; }

        private ActLibrary library;
        /// <summary>
        /// Link table attached to Act contacts. It is null until al has been read once, so methods
        /// that use it directly need al to have been touched first.
        /// </summary>
        private CustomTables<CustomSubEntity> subLink;
        /// <summary>
        /// Descriptor of the link field holding the mailbox name; every link lookup filters on it.
        /// </summary>
        private CustomEntityFieldDescriptor fdEmailAddress;
        /// <summary>
        /// Descriptor of the link field holding the email-side contact id for that mailbox.
        /// </summary>
        private CustomEntityFieldDescriptor fdLinkID;


        #region Properties

        /// <summary>
        /// Act Library for accessing Act database via SDK
        /// </summary>
        private ActLibrary al
        {
            get
            {
                if (library == null)
                {
                    try
                    {
                        Logging.Write("IxviVex Username: " + s.actUsername + " Host: " + s.actHost + " Db: " + s.actDatabase);

                        // The library is assigned before InitialiseDBObjects runs. That call reads
                        // al again, and because library is no longer null it returns at once
                        // instead of recursing. If initialisation then throws, library stays set,
                        // so later reads skip it.
                        library = new ActLibrary(s.actDatabase, s.actHost, s.actUsername, s.actPassword, false);

                        Logging.WriteLine("IxviVex Contact Sync initialised OK", false);

                        InitialiseDBObjects();

                    }
                    catch (Exception ex)
                    {
                        Logging.WriteLine("Error initalising IxviVex Contact Sync SDK.", false);
                        throw ex;
                    }




                }

                return library;
            }
        }

        #endregion


        #region Constructor

        /// <summary>
        /// No connection is made here. The database is only opened when al is first read.
        /// </summary>
        public ContactSyncActSDK(ContactSyncSettings settings) : base()
        {
            this.s = settings;
            library = null;
            subLink = null;
        }

        #endregion

        #region initialisation


        /// <summary>
        /// Binds the link table to contacts and looks up the mailbox and id field descriptors by
        /// their Act field names. Reading al here opens the library if needed.
        /// </summary>
        public void InitialiseDBObjects()
        {

            subLink = new CustomTables<CustomSubEntity>(al, "ACT-CONTACT");

            fdEmailAddress = (CustomEntityFieldDescriptor)subLink.getFieldDescriptor("EmailCongregateLS_StringMemo");
            fdLinkID = (CustomEntityFieldDescriptor)subLink.getFieldDescriptor("MicrosoftID_Key");

            Logging.WriteLine($"Active sub-link table= {subLink.ed.DisplayName}");

        }


        #endregion



        #region Act methods


        /// <summary>
        /// A blank or unknown name falls back to the user logged on through the connection.
        /// </summary>
        public void GetMyUser(string actUsername)
        {

            if (!string.IsNullOrWhiteSpace(actUsername))
            {
                myUser = al.Users.getUser(actUsername);
            }

            if (myUser == null)
            {
                Logging.WriteLine($"Get User from Connection {actUsername}, {al.actfwk.CurrentUser.UserLogOn}");
                myUser = al.actfwk.CurrentUser;
            }
            else
            {
                Logging.WriteLine($"Get user {actUsername}");
            }

        }

        public void ClearMyUser()
        {
            myUser = null;

        }

        /// <summary>
        /// Gets contacts from the Act database, optionally modifed after a certain time
        /// </summary>
        /// <returns></returns>
        public object GetActContacts(DateTimeOffset? modifiedSince, string limitToGroup)
        {
            // Group path: the group's contacts arrive newest edit first, so the loop below can
            // stop at the first older contact. For example, with modifiedSince 10:00 and edits at
            // 12:00, 11:00 and 09:00, two ids are kept and the loop breaks at 09:00.
            if (!string.IsNullOrWhiteSpace(limitToGroup))
            {
                Logging.WriteLine("Only acting on group called " + limitToGroup);

                Group group = al.Groups.getGroup(limitToGroup);

                ContactList gcl = group.GetContacts(al.Contacts.SortBy_EditDate_Descending);

                if (modifiedSince != null)
                {
                    List<Guid> guids = new List<Guid>();

                    foreach (Contact contact in gcl)
                    {
                        if (contact.LastModified >= modifiedSince.Value)
                            guids.Add(contact.ID);
                        else
                            break;
                    }

                    // The kept ids are fetched again with a different sort. Null, not an empty
                    // list, means nothing qualified.
                    if (guids.Count > 0)
                        return al.actfwk.Contacts.GetContactsByID(al.Contacts.SortBy_EditDate, guids.ToArray());
                    else
                        return null;

                }
                else
                    return gcl;
            }

            else
            {
                List<Criteria> contactCriteria = null;

                if (modifiedSince != null)
                {

                    contactCriteria = new List<Criteria>();
                    // Without a group the filter uses the contact field InnovaSyncDate_Date rather
                    // than LastModified. The value is sent as a local-style ISO timestamp with no
                    // offset.
                    contactCriteria.Add(new Criteria(LogicalOperator.operatorAND, 0, 0, al.actfwk.Lookups.GetCriteriaColumn(al.Contacts.GetContactFieldDescriptor("InnovaSyncDate_Date")), OperatorEnum.opGreaterThanOrEquals, modifiedSince.Value.ToString("yyyy-MM-dd'T'HH:mm:ss")));

                    Logging.WriteLine($"Criteria for search is greater than {modifiedSince.Value} ");

                    return al.actfwk.Lookups.LookupContactsReplace(contactCriteria.ToArray(), true, true).GetContacts(al.Contacts.SortBy_EditDate);

                }
                else
                {
                    Logging.WriteLine($"Lookup all contacts");
                    return al.actfwk.Contacts.GetContacts(al.Contacts.SortBy_EditDate_Descending);
                }

            }




        }

        /// <summary>
        /// Returns the contacts, optionally only those in the user's sync group, that have no link
        /// record for the user's email address. Returns null when there are none.
        /// </summary>
        public object GetNonSyncdActContacts(ContactSync_UserCredentials syncUser)
        {


            ContactList contacts;

            if (!string.IsNullOrWhiteSpace(syncUser.SyncGroupName))
            {
                Group g;

                g = al.Groups.getGroup(syncUser.SyncGroupName);

                contacts = g.GetContacts(al.Contacts.SortBy_EditDate_Descending);

            }
            else
            {
                contacts = al.actfwk.Contacts.GetContacts(al.Contacts.SortBy_EditDate_Descending);
            }


            if (contacts != null && contacts.Count > 0)
            {

                List<Guid> guids = new List<Guid>();

                // Runs one link-table query per contact, so the cost grows with the size of the
                // group or database.
                foreach (Contact contact in contacts)
                {
                    object linkRecord = GetLinkRecord(contact, syncUser.emailAddress);

                    if (linkRecord == null)
                        guids.Add(contact.ID);
                }



                if (guids != null && guids.Count > 0)
                {
                    // No sort order is passed when re-fetching the unlinked contacts.
                    return al.actfwk.Contacts.GetContactsByID(null, guids.ToArray());

                }
                else
                    return null;

            }

            return null;
        }

        #endregion

        #region Contact&Link Conversion


        /// <summary>
        /// Converts any object from ACT to an email/graph contact, applying any specified field map
        /// </summary>
        /// <param name="actContact"></param>
        /// <param name="fieldMap"></param>
        /// <returns></returns>
        public Microsoft.Graph.Contact ToEmailContact(Object actContact, List<ContactSync_FieldMap> fieldMap)
        {

            // Stays null when the input isn't an Act Contact, so callers get null for any other
            // type.
            Microsoft.Graph.Contact emailContact = null;

            if (actContact is Contact)
            {


                Contact edContact = (Contact)actContact;

                emailContact = NewEmailContact(edContact);
                // Replaces the nulls set by NewEmailContact with empty objects, so dotted map
                // targets such as an address sub-property have a non-null object to write into.
                emailContact.HomeAddress = new PhysicalAddress();
                emailContact.BusinessAddress = new PhysicalAddress();
                emailContact.OtherAddress = new PhysicalAddress();
                emailContact.EmailAddresses = new List<EmailAddress>();
                emailContact.HomePhones = new List<string>();

                if (fieldMap != null && fieldMap.Count > 0)
                {
                    foreach (ContactSync_FieldMap map in fieldMap)
                    {

                        // Any exception from one map entry is swallowed and the loop moves to the
                        // next entry. Examples are a bad reflection path or a cast of a non-string
                        // to a phone field.
                        try
                        {
                            if (!string.IsNullOrWhiteSpace(map.emailFieldname))
                            { 

                                // setValue is the default. A non-blank actFieldname replaces it
                                // with data read from the contact.
                                Object valueObject = map.setValue;

                                if (!String.IsNullOrWhiteSpace(map.actFieldname))
                                { 
                                    if (map.emailFieldname == "EmailAddresses")
                                    {
                                        valueObject = GetEmailAddresses(edContact, map.actFieldname);
                                    }
                                    else
                                    {
                                        valueObject = GetActFieldValue(edContact, map.actFieldname);

                                    }
                                }



                                // Null values are skipped, so a field keeps whatever an earlier
                                // entry wrote. When several entries target one field, the last
                                // non-null one wins.
                                if (valueObject != null)
                                    SetEmailFieldObject(emailContact, map.emailFieldname, valueObject);

                            }
                        }
                        catch (Exception)
                        {
                        }
                        
                    }

                }


                // Check for some special cases, and tune them
                // The given name cannot be null, because it is not nullable. However, it can be an empty string
                if (emailContact.GivenName == null)
                    emailContact.GivenName = "";

            }

            





            return emailContact;
        }

        /// <summary>
        /// Creates a new, empty email contact for an ACT contact
        /// </summary>
        /// <param name="actContact"></param>
        /// <returns></returns>

        private Microsoft.Graph.Contact NewEmailContact(Contact actContact)
        {

            Microsoft.Graph.Contact migratedEmailContact = new Microsoft.Graph.Contact();
            migratedEmailContact.HomeAddress = null;

            migratedEmailContact.BusinessAddress = null;
            migratedEmailContact.OtherAddress = null;
            migratedEmailContact.EmailAddresses = new List<EmailAddress>();

            return migratedEmailContact;
        }




        /// <summary>
        /// Deciphers a string (reflected from the act interface) that may actually be a list of email addresses.
        /// </summary>
        /// <param name="actContact"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private Object GetEmailAddresses(Contact actContact, string fieldName)
        {
            // fieldName may list several Act fields separated by semicolons. Each non-blank string
            // value becomes one address, and the contact's full name is the display name, falling
            // back to the address itself.
            string[] fieldNames;
            List<EmailAddress> emailAddresses = new List<EmailAddress>();



            if (fieldName.Contains(';'))
                fieldNames = fieldName.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            else
                fieldNames = new string[] { fieldName };



            Object valueObject = null;

            for (int i = 0; i < fieldNames.Length; i++)
            {
                string fname = fieldNames[i];

                valueObject = al.Contacts.getField(actContact, fname);


                if (valueObject is string && !string.IsNullOrWhiteSpace((string)valueObject))
                {
                    emailAddresses.Add(new EmailAddress { Name = !string.IsNullOrWhiteSpace(actContact.FullName) ? actContact.FullName : (string)valueObject, Address = (string)valueObject });

                }

            }




            // Always a list, possibly empty. An empty list is not null, so it still overwrites
            // EmailAddresses in the caller.
            return emailAddresses;


        }

        /// <summary>
        /// Reads one or more semicolon-separated Act fields. For example, "A;B" with A="x" and
        /// B="y" returns "x" and "y" on separate lines, trimmed. If no string value is found, it
        /// returns the last field's value, even when that is null and an earlier field held a date.
        /// </summary>
        private Object GetActFieldValue(Contact actContact, string fieldName)
        {

            string[] fieldNames;


            if (fieldName.Contains(';'))
                fieldNames = fieldName.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            else
                fieldNames = new string[] { fieldName };



            Object valueObject = null;
            StringBuilder sb = new StringBuilder();


            for (int i = 0; i < fieldNames.Length; i++)
            {
                string fname = fieldNames[i];


                valueObject = al.Contacts.getField(actContact, fname);

                if (valueObject != null && valueObject is DateTime)
                {
                    // The DateTimeOffset constructor takes its offset from the DateTime's Kind.
                    // Unspecified and local values get the machine's local offset.
                    valueObject = new DateTimeOffset((DateTime)valueObject);
                }
                else if (valueObject != null && valueObject is string && !string.IsNullOrWhiteSpace((string)valueObject))
                {
                    sb.AppendLine((string)valueObject);
                }
            }

            if (sb.Length > 0)
                return sb.ToString().Trim();

            return valueObject;

        }

        /// <summary>
        /// Writes a value into a Graph contact by property name. The three collection fields get a
        /// single-element array and need a string value. Other names are set by reflection: a
        /// dotted name uses only its first two segments, the second one read from the object held
        /// by the first. Unknown names are ignored.
        /// </summary>
        internal static Object SetEmailFieldObject(Microsoft.Graph.Contact emailContact, string fieldName, Object fieldValue)
        {
            string[] fieldNames;
            PropertyInfo pi;
            object target;


            if (fieldName == "BusinessPhones")
            {
                emailContact.BusinessPhones = new string[] { (string)fieldValue };
            }
            else if (fieldName == "HomePhones")
            {
                emailContact.HomePhones = new string[] { (string)fieldValue };
            }
            else if (fieldName == "Categories")
            {
                emailContact.Categories = new string[] { (string)fieldValue };
            }
            else
            {
                pi = null;
                target = emailContact;

                if (fieldName.Contains('.'))
                {
                    fieldNames = fieldName.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries);

                    if (fieldNames.Length > 1)
                    {
                        // An unknown first segment gives a null PropertyInfo here and throws.
                        // ToEmailContact catches that per map entry.
                        target = emailContact.GetType().GetProperty(fieldNames[0]).GetValue(emailContact);
                        pi = target.GetType().GetProperty(fieldNames[1]);
                    }
                }
                else
                {
                    pi = emailContact.GetType().GetProperty(fieldName);
                }

                if (pi != null)
                {
                    // SetValue throws if the value's type doesn't match the property, for example
                    // a string for a DateTimeOffset? field.
                    pi.SetValue(target, fieldValue);
                }
            }

            return emailContact;

        }



        #endregion


        #region Act link table operations

        /// <summary>
        /// Create a link record between the contact and her email contact id
        /// </summary>
        /// <returns></returns>

        public void LinkContact(Object actContact, string emailContactId, string mailboxName)
        {

            Contact contact;
            CustomSubEntity linkRecord;

            if (actContact is Contact)
            {

                linkRecord = subLink.NewSubEntity(null, actContact as Contact, null);

                subLink.setField(linkRecord, fdEmailAddress, mailboxName, true);
                subLink.setField(linkRecord, fdLinkID, emailContactId, true);

                // The record is only saved to the database when Update is called.
                linkRecord.Update();

            }
            else if (actContact is string)
            {

                contact = al.Contacts.GetContactBy_Id((string)actContact);

                if (contact != null)
                    LinkContact(contact, emailContactId, mailboxName);
            }

        }


        /// <summary>
        /// Deletes all link records of the contact for the mailbox
        /// </summary>
        /// <param name="actContact"></param>
        /// <param name="mailboxName"></param>
        public void UnLinkContact(Object actContact, string mailboxName)
        {
            // Deletes every link record of this contact whose mailbox field equals mailboxName.
            // Non-Contact input is ignored.
            CustomEntityList<CustomSubEntity> ael;

            if (actContact is Contact)
            {

                ael = subLink.GetSubEntities((Contact)actContact, null, new IFilterCriteria[] { new ComparisonFilterCriteria(fdEmailAddress, ComparisonFilterCriteria.Operation.opEqualTo, mailboxName) } ) ;

                for (int i = 0; i < ael.Count; i++)
                {
                    subLink.DeleteEntity(ael[i]);

                }
            }



        }

        /// <summary>
        /// Merge two contact lists without duplicate Ids
        /// </summary>
        /// <param name="unsyncd"></param>
        /// <param name="edited"></param>
        /// <returns></returns>
        public object MergeContactLists(Object unsyncd, Object edited)
        {
            List<Guid> guids = new List<Guid>();


            if (unsyncd is ContactList)
            {
                foreach (Contact contact in (ContactList)unsyncd)
                {
                    if (contact != null)
                        guids.Add(contact.ID);
                }
            }

            if (edited != null)
            {
                if (edited is ContactList)
                {
                    foreach (Contact contact in (ContactList)edited)
                    {
                        // List.Contains is a linear scan, so merging large lists costs time
                        // proportional to the product of their sizes.
                        if (contact != null && !guids.Contains(contact.ID))
                            guids.Add(contact.ID);

                    }
                }

            }







            if (guids.Count > 0)
            {
                return al.actfwk.Contacts.GetContactsByID(al.Contacts.SortBy_EditDate_Descending, guids.ToArray());
            }

            return null;
        }


        /// <summary>
        /// Returns the first link record for this contact and mailbox, or null when there is none
        /// or the input isn't a Contact. Callers use null to mean "not yet synced".
        /// </summary>
        public object GetLinkRecord(Object actContact, String mailboxName)
        {
            CustomEntityList<CustomSubEntity> sles;
            object r2r;

            if (actContact is Contact)
            {

                r2r = null;


            }
            else
                return null;


            sles = subLink.GetSubEntities((Contact)actContact, null, new IFilterCriteria[] { new ComparisonFilterCriteria(fdEmailAddress, ComparisonFilterCriteria.Operation.opEqualTo, mailboxName) });


            if (sles != null && sles.Count > 0)
                return sles[0];



            return r2r;
        }


        /// <summary>
        /// Return the email contact id held in the link record
        /// </summary>
        /// <param name="actLinkRecord"></param>
        /// <returns></returns>
        public string GetEmailContactID(Object actLinkRecord)
        {
            string cid;

            if (actLinkRecord != null && actLinkRecord is CustomSubEntity)
            {
                cid = subLink.getField_String((CustomSubEntity)actLinkRecord, fdLinkID);


            }
            else
                cid = null;

            return cid;

        }


        /// <summary>
        /// Remove link table entry
        /// </summary>
        /// <param name="emailContactId"></param>
        /// <param name="mailboxName"></param>
        public void RemoveContactLink(string emailContactId, string mailboxName)
        {
            CustomEntityList<CustomSubEntity> linkRecords;
            bool ok;
            int i;

            // Ensure the library and link table are initialised
            ActLibrary actLibrary = al;

            linkRecords = subLink.GetSubEntities(
                new IFilterCriteria[] {
                    new ComparisonFilterCriteria(fdEmailAddress, ComparisonFilterCriteria.Operation.opEqualTo, mailboxName),
                    new ComparisonFilterCriteria(fdLinkID, ComparisonFilterCriteria.Operation.opEqualTo, emailContactId) },
                null ) ;

            if (linkRecords != null)
            {
                if (linkRecords.Count > 0)
                {
                    i = 0;
                    ok = i < linkRecords.Count;

                    while (ok)
                    {
                        subLink.DeleteEntity(linkRecords[i]);
                        i++;
                        ok = i < linkRecords.Count;

                    }



                }
            }



        }

        #endregion

        #region Miscellaneous 

        /// <summary>
        /// Lookup the timestamp for the last ACT entry put into outlook provided later than
        /// some date already known
        /// </summary>
        /// <param name="previousLastSyncDate"></param>
        /// <returns></returns>
        public DateTimeOffset? GetLastSyncDateTime(DateTimeOffset? previousLastSyncDate)
        {
            DateTimeOffset? lsdm;


            lsdm = null;

            if (!string.IsNullOrWhiteSpace(s.sqlConnection))
            { 
                // previousLastSyncDate must have a value; .Value throws on null. Its .DateTime
                // drops the offset, giving an Unspecified-kind value, which ToUniversalTime treats
                // as local time.
                string dateTimeToFind = previousLastSyncDate.Value.DateTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");

                // Counts only contacts whose INNOVAID_KEY is set and has exactly 28 characters,
                // and only sync dates up to the current UTC time.
                string sql = "SELECT MAX(synt.InnovaSyncDate_Date) AS lastsynctime " +
                                               "FROM TABLE_CONTACT c INNER JOIN  xtbl_ACT_CONTACT synt ON c.RECORDID = synt.LINKID " +
                                               $"WHERE (synt.INNOVASYNCDATE_DATE > '{dateTimeToFind}') AND (synt.INNOVASYNCDATE_DATE <= '{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}') AND c.INNOVAID_KEY IS NOT NULL and len(c.INNOVAID_KEY) = 28 ";

                Logging.WriteLine(sql);


                ActSQL asql;
                object r;

                asql = new ActSQL(s.sqlConnection);
                r = asql.ExecuteScalar(sql);

                if (r != null)
                {
                    // A result that is not a DateTime is treated as no result, which includes a
                    // database null from MAX over no rows.
                    if (r is DateTime datetimeResult)
                    {
                        lsdm = datetimeResult.ToLocalTime();
                        Logging.WriteLine($"Greater date found {datetimeResult}");
                    }
                    else
                    {
                        Logging.WriteLine("Greater date not found");
                    }

                }
            }
            return lsdm;

        }
        #endregion

    }

}
