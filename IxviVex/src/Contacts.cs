/*
 * Wraps the Act framework's contact manager, reached through the inherited actfwk, with helpers
 * that resolve field descriptors, split stored names, hand out the next numeric ID, run field
 * lookups, build sort orders and copy a contact. Each lookup turns a descriptor into a criteria
 * column and builds a Criteria chain in which every entry carries the logical operator joining it
 * to the next, and the last one carries End. That chain goes to LookupContactsReplace with
 * suppressPartyCheck set to true, and the result is sorted with the caller's criteria or
 * SortBy_ContactName. The class keeps no state of its own, and descriptors and sort arrays are
 * fetched again on every access.
 */
using System;
using System.Collections.Generic;

namespace IxviVex {
    public class Contacts : MutableEntities {
        public static string MenuURN = "sec:abc13747-cad9-48be-adc4-54e3d85d5044";
        /// <summary>
        /// Binds the base class to the contact record type, so inherited helpers such as
        /// getFieldDescriptor and getField_String work against contact fields.
        /// </summary>
        public Contacts(ActLibrary actLibrary) : base(actLibrary, Act.Framework.RecordType.ACT_RECORD_TYPE_CONTACT) {{}}

        /// <summary>
        /// Gets a contact field descriptor by name
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public Act.Framework.Contacts.ContactFieldDescriptor GetContactFieldDescriptor(string fieldName) {
            // The cast throws InvalidCastException if the base lookup returns a descriptor that is
            // not a ContactFieldDescriptor, and a null result passes through unchanged.
            return (Act.Framework.Contacts.ContactFieldDescriptor)getFieldDescriptor(fieldName);
        }
        /// <summary>
        /// The contact field descriptor for fdContactName.
        /// </summary>
        public Act.Framework.Contacts.ContactFieldDescriptor fdContactName { get { return GetContactFieldDescriptor("fdContactName");} }
        /// <summary>
        /// The contact field descriptor for fdCompanyName.
        /// </summary>
        public Act.Framework.Contacts.ContactFieldDescriptor fdCompanyName { get { return GetContactFieldDescriptor("fdCompanyName");} }
        /// <summary>
        /// The contact field descriptor for fdEmail
        /// </summary>
        public Act.Framework.Contacts.ContactFieldDescriptor fdEmail { get { return GetContactFieldDescriptor("fdEmail"); } }

        /// <summary>
        /// Gets a secondary contact field descriptor by display name, or throws if not found.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public Act.Framework.Contacts.ContactFieldDescriptor GetSecondaryContactFieldDescriptor(string fieldName) {
            // Only secondary descriptors are searched here, and they are matched on DisplayName
            // rather than Name, so callers pass the label users see.
            Act.Framework.Contacts.ContactFieldDescriptor[] searchList = actfwk.Contacts.GetSecondaryContactFieldDescriptors();
            Act.Framework.Contacts.ContactFieldDescriptor foundDescriptor = null;

            for (int fieldDescriptorCount = 0; fieldDescriptorCount < searchList.Length; fieldDescriptorCount++) {
                Act.Framework.Contacts.ContactFieldDescriptor fd = searchList[fieldDescriptorCount];
                bool foundMatch = false;
                // The match ignores case under the invariant culture, and the first descriptor
                // that matches wins. A null fieldName throws NullReferenceException on this call.
                if (fieldName.Equals(fd.DisplayName, StringComparison.InvariantCultureIgnoreCase))
                    foundMatch = true;

                if (foundMatch) {
                    foundDescriptor = fd;
                    break;
                }
            }

            // Unlike GetContactFieldDescriptor, a miss raises a plain Exception naming the field
            // rather than returning null.
            if (foundDescriptor == null)
                throw new Exception(String.Format("Cannot find SECONDARY contact Field Descriptor '{0}'. FIELD DOES NOT EXIST!", fieldName));

            return foundDescriptor;
        }

        /// <summary>
        /// Get the givennames of the contact record.
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public string Get_GivenNames(Act.Framework.Contacts.Contact c) {
            string givenNames = "";
            // A null or whitespace FullName yields "", and LastName is never read in that case.
            if (!string.IsNullOrWhiteSpace(c.FullName)) {

                string ln = c.LastName;
                if (string.IsNullOrWhiteSpace(ln)) {

                    givenNames = c.FullName;


                } else {

                    // This comparison is ordinal and case-sensitive, so a FullName that is only
                    // the surname yields no given names.
                    bool usesFirstLastName = !c.FullName.Equals(c.LastName);

                    // Cuts the surname's length off the end of FullName and trims the rest. For
                    // example, FullName "X Y Z" with LastName "Z" keeps the first four characters,
                    // "X Y ", and returns "X Y". The cut counts characters and does not check that
                    // FullName actually ends with LastName.
                    if (usesFirstLastName)
                        givenNames = c.FullName.Substring(0, c.FullName.Length - c.LastName.Length).Trim();
                    else
                        givenNames = "";
                }
            }
            return givenNames;
        }

        /// <summary>
        /// Get the middlename of the contact, or "" if the contact has no middlename.
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public string GetMiddleName(Act.Framework.Contacts.Contact c) {
            string s;
            // These checks use IsNullOrEmpty, not IsNullOrWhiteSpace, so a name part made only of
            // spaces still has its length removed.
            bool hasFullName = !string.IsNullOrEmpty(c.FullName);
            if (hasFullName) {
                string startOfString = c.FullName;
                bool hasFirstName = !string.IsNullOrEmpty(c.FirstName);
                if (hasFirstName)
                    startOfString = startOfString.Substring(c.FirstName.Length);
                bool hasLastName = !string.IsNullOrEmpty(c.LastName);
                if (hasLastName)
                    startOfString = startOfString.Substring(0, startOfString.Length - c.LastName.Length);
                if (!string.IsNullOrEmpty(startOfString))
                    s = startOfString.Trim();
                else
                    s = string.Empty;
            } else {
                s = string.Empty;
            }
            return s;
        }

        /// <summary>
        /// Returns the next ID for a numerical field ContactList: uses the highest Field Value for the current dataset, so make sure it works ;)
        /// </summary>
        /// <param name="_FieldName">Field Name</param>
        /// <param name="_Default">Default Value</param>
        /// <param name="_PaddingCount">Pad count to the left of the value</param>
        /// <param name="_PaddingCharacter">Padding Character to the left of the value</param>
        /// <returns>The next ID including any padding</returns>
        public string nextID(string _FieldName, int _Default, int _PaddingCount, char _PaddingCharacter) {
            // Fetches every contact sorted descending on the target field, so the first value that
            // parses is taken as the current highest.
            Act.Framework.Contacts.ContactList c = actfwk.Contacts.GetContacts(new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria( getFieldDescriptor(_FieldName), System.ComponentModel.ListSortDirection.Descending )});
            int r = _Default;
            if (c != null && c.Count > 0) {
                // Walks past contacts whose field is empty or not numeric. Errors from reading the
                // field are swallowed, so one unreadable record does not stop the scan.
                foreach (Act.Framework.Contacts.Contact _Contact in c) {
                    try {
                        string s = this.getField_String(_Contact, _FieldName, null, "");
                        if (int.TryParse(s, out int parsed)) {
                            // Stops at the first integer found. If no contact yields one, r keeps
                            // _Default.
                            r = parsed;
                            break;
                        }
                    } catch {
                        
                    }
                }
            }
            // For example, if the highest parsed value is 41, or _Default is 41 when nothing
            // parses, r2 is 42. An Int32.MaxValue input wraps to Int32.MinValue in the default
            // unchecked context.
            int r2 = r + 1;

            // PadLeft only adds characters. With _PaddingCount 5 and '0', 42 becomes "00042",
            // while a count at or below the length of the digits leaves them unchanged.
            return r2.ToString().PadLeft(_PaddingCount, _PaddingCharacter);
        }

        /// <summary>
        /// Returns the primary contact for the Activity
        /// </summary>
        /// <param name="_Activity"></param>
        /// <returns></returns>
        public Act.Framework.Contacts.Contact GetContact(Act.Framework.Activities.Activity _Activity) {
            Act.Framework.Contacts.Contact _Contact = null;
            // Orders the activity's contacts by contact name, so "primary" here means the first
            // name alphabetically.
            Act.Framework.Contacts.ContactList cl = actfwk.Activities.ActivityContactsAsContactList(_Activity, SortBy_ContactName);
            // The null-conditional makes a null list compare as false, so both a null and an empty
            // list give null.
            if (cl?.Count > 0) {
                _Contact = cl[0];
            } else {
                _Contact = null;
            }
            return _Contact;
        }

        /// <summary>
        /// Gets the linked company (or returns null if it cannot connect to the company!)
        /// </summary>
        /// <param name="c"></param>
        /// <returns></returns>
        public Act.Framework.Companies.Company GetLinkedCompany(Act.Framework.Contacts.Contact c) {
            Act.Framework.Companies.Company co;
            // An empty CompanyID means there is no link, so the framework is not called.
            if (c.CompanyID != System.Guid.Empty) {
                try {
                    // Any exception, including an empty array from GetLinkedCompany, is turned
                    // into null. When there are several linked companies, only the first is
                    // returned.
                    co = c.GetLinkedCompany()[0];
                } catch {
                    co = null;
                }
            } else {
                co = null;
            }
            return co;
        }

        /// <summary>
        /// Builds a single criterion closed with End, resolves the column through the inherited
        /// GetCriteriaColumn, and returns the lookup's contacts in sortCriterias order. A null
        /// sortCriterias is handed to GetContacts unchanged.
        /// </summary>
        public Act.Framework.Contacts.ContactList GetContacts(Act.Framework.Contacts.ContactFieldDescriptor searchField, object searchValue, Act.Framework.Lookups.OperatorEnum searchOperation = Act.Framework.Lookups.OperatorEnum.Equals, Act.Shared.Collections.SortCriteria[] sortCriterias = null, bool includeUsers = true) {
            return (Act.Framework.Contacts.ContactList)actfwk.Lookups.LookupContactsReplace( new Act.Framework.Lookups.Criteria[]{ new Act.Framework.Lookups.Criteria( Act.Framework.Lookups.LogicalOperator.End, 0, 0, GetCriteriaColumn(searchField), searchOperation, searchValue)}, suppressPartyCheck: true, includeUsers).GetContacts(sortCriterias);
        }

        /// <summary>
        /// Returns all Contacts that match any of the Search Values specified.
        /// </summary>
        /// <param name="searchField"></param>
        /// <param name="searchValues"></param>
        /// <param name="searchOperation"></param>
        /// <param name="sortCriterias"></param>
        /// <param name="includeUsers"></param>
        /// <returns></returns>
        public Act.Framework.Contacts.ContactList GetContacts(Act.Framework.Contacts.ContactFieldDescriptor searchField, object[] searchValues, Act.Framework.Lookups.OperatorEnum searchOperation = Act.Framework.Lookups.OperatorEnum.Equals, Act.Shared.Collections.SortCriteria[] sortCriterias = null, bool includeUsers = true) {
            List<Act.Framework.Lookups.Criteria> lookupCriterias = new List<Act.Framework.Lookups.Criteria>();
            Act.Framework.Lookups.CriteriaColumn searchColumn = GetCriteriaColumn(searchField);
            
                
            // Each value becomes its own criterion on the same column and operator, linked with
            // Or, so a contact matches if any value matches. A null array throws
            // NullReferenceException in the foreach.
            object[] _SearchValues = searchValues;
            foreach (var _SV in _SearchValues) {
                lookupCriterias.Add(new Act.Framework.Lookups.Criteria(Act.Framework.Lookups.LogicalOperator.Or, 0, 0, searchColumn, searchOperation, _SV));
            }
            
            // An empty array gives no criteria, and the method returns null without running a
            // lookup.
            if (lookupCriterias.Count > 0) { 
                // For example, with values {a, b, c} the chain reads a Or b Or c End, because only
                // the last criterion's operator is changed.
                lookupCriterias[lookupCriterias.Count - 1].LogicalOperator = Act.Framework.Lookups.LogicalOperator.End; // The last criteria ends the lookup.
                return (Act.Framework.Contacts.ContactList)actfwk.Lookups.LookupContactsReplace(lookupCriterias.ToArray(), suppressPartyCheck: true, includeUsers).GetContacts(sortCriterias);
            }
            return null;
        }

        /// <summary>
        /// Gets the first contact found based on a search criteria
        /// </summary>
        /// <param name="searchField"></param>
        /// <param name="searchValue"></param>
        /// <param name="searchOperation"></param>
        /// <param name="sortCriterias"></param>
        /// <returns></returns>
        public Act.Framework.Contacts.Contact GetContact(Act.Framework.Contacts.ContactFieldDescriptor searchField, object searchValue, Act.Framework.Lookups.OperatorEnum searchOperation = Act.Framework.Lookups.OperatorEnum.Equals, Act.Shared.Collections.SortCriteria[] sortCriterias = null, bool includeUsers = true) {
            Act.Framework.Contacts.ContactList c;
            // Only a non-blank string triggers a lookup. Any other type, such as a Guid or int,
            // returns null even though GetContacts would accept it as an object.
            bool useString = searchValue is string s && !string.IsNullOrWhiteSpace(s);
            if (useString) {

                c = GetContacts(searchField, searchValue, searchOperation, sortCriterias, includeUsers);
                if (c != null && c.Count > 0) {
                    // With several matches, the one that sorts first under sortCriterias is
                    // returned.
                    return c[0];
                } else {
                    return null;
                }
            } else {
                return null;
            }
        }

        /// <summary>
        /// Get a Contact by ID ("Unique Identifier" = internal ID, as a GUID)
        /// </summary>
        /// <param name="contactId"></param>
        /// <returns></returns>
        public Act.Framework.Contacts.Contact GetContactBy_Id(System.Guid contactId) {
            // The first argument is passed as null, and only the first record of the returned list
            // is used.
            Act.Framework.Contacts.ContactList cl = actfwk.Contacts.GetContactsByID(null, new System.Guid[]{contactId});
            if (cl != null && cl.Count > 0)
                return cl[0];
            return null;
        }
        /// <summary>
        /// new Guid throws ArgumentNullException for null and FormatException for text that is not
        /// a GUID, before any lookup runs.
        /// </summary>
        public Act.Framework.Contacts.Contact GetContactBy_Id(string idStr) => GetContactBy_Id(new Guid(idStr) );
        public Act.Framework.Contacts.ContactList lookupContacts(string fieldName, object fieldValue, Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.Equals, string sortByFieldName = null) => lookupContacts(GetContactFieldDescriptor(fieldName), fieldValue, operater, sortByFieldName);
        public Act.Framework.Contacts.ContactList lookupContacts(Act.Framework.Contacts.ContactFieldDescriptor fd, object fieldValue, Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.Equals, string sortByFieldName = null) {
            Act.Framework.Contacts.ContactList cl;
            // A missing descriptor gives null instead of an exception, so the string overload
            // returns null for an unknown field name when the base lookup yields null.
            if (fd != null) {
                Act.Framework.Lookups.Criteria[] criteria = new Act.Framework.Lookups.Criteria[]{new Act.Framework.Lookups.Criteria(Act.Framework.Lookups.LogicalOperator.End, 0, 0, actfwk.Lookups.GetCriteriaColumn(fd), operater, fieldValue)};
                // A named sort field is always ascending. Without one, the contact name order is
                // used.
                Act.Shared.Collections.SortCriteria[] sortCriteria = (sortByFieldName != null ? new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria(getFieldDescriptor(sortByFieldName), System.ComponentModel.ListSortDirection.Ascending)} : SortBy_ContactName);
                cl = (Act.Framework.Contacts.ContactList)(actfwk.Lookups.LookupContactsReplace(criteria, suppressPartyCheck: true, includeUsers: true).GetContacts( sortCriteria ));

            } else {
                cl = null;
            }
            return cl;
        }

        /// <summary>
        /// Look-up all contacts that has the specified DateTime field in that value range
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="sortByFieldName"></param>
        public Act.Framework.Contacts.ContactList lookupContacts_DateRange(string fieldName, DateTime? fromDate, DateTime? toDate, string sortByFieldName = null) => lookupContacts_DateRange(GetContactFieldDescriptor(fieldName), fromDate, toDate, sortByFieldName);
        /// <summary>
        /// Look-up all contacts that has the specified DateTime field in that value range
        /// </summary>
        /// <param name="fd"></param>
        /// <param name="fromDate"></param>
        /// <param name="toDate"></param>
        /// <param name="sortByFieldName"></param>
        public Act.Framework.Contacts.ContactList lookupContacts_DateRange(Act.Framework.Contacts.ContactFieldDescriptor fd, DateTime? fromDate, DateTime? toDate, string sortByFieldName = null) {
            if (fd != null) {
                Act.Framework.Lookups.CriteriaColumn fdCC = actfwk.Lookups.GetCriteriaColumn(fd);
                // The criteria depend on which bounds are set. Each date is sent as text in the
                // current culture's long date pattern, "D", so only the calendar date is compared
                // and the time of day is dropped.
                Act.Framework.Lookups.Criteria[] criteria = null;
                if (fromDate != null && toDate == null)
                    criteria = new Act.Framework.Lookups.Criteria[]{new Act.Framework.Lookups.Criteria(Act.Framework.Lookups.LogicalOperator.End, 0, 0, fdCC, Act.Framework.Lookups.OperatorEnum.GreaterThanOrEquals, fromDate.Value.ToString("D"))};
                else if (fromDate == null && toDate != null)
                    criteria = new Act.Framework.Lookups.Criteria[]{new Act.Framework.Lookups.Criteria(Act.Framework.Lookups.LogicalOperator.End, 0, 0, fdCC, Act.Framework.Lookups.OperatorEnum.LessThanOrEquals, toDate.Value.ToString("D"))}; else {
                    if (fromDate != null && toDate != null) {
                        // If both bounds fall on the same calendar day, for example two times on
                        // one day, a single Equals test replaces the range.
                        if (fromDate.Value.Date == toDate.Value.Date)
                            criteria = new Act.Framework.Lookups.Criteria[]{new Act.Framework.Lookups.Criteria(Act.Framework.Lookups.LogicalOperator.End, 0, 0, fdCC, Act.Framework.Lookups.OperatorEnum.Equals, fromDate.Value.ToString("D")) }; else
                            criteria = new Act.Framework.Lookups.Criteria[]{new Act.Framework.Lookups.Criteria(Act.Framework.Lookups.LogicalOperator.And, 0, 0, fdCC, Act.Framework.Lookups.OperatorEnum.GreaterThanOrEquals, fromDate.Value.ToString("D")), new Act.Framework.Lookups.Criteria(Act.Framework.Lookups.LogicalOperator.End, 0, 0, fdCC, Act.Framework.Lookups.OperatorEnum.LessThanOrEquals, toDate.Value.ToString("D"))};
                    }
                }
                // With both bounds null, no criteria are built and the method returns null.
                if (criteria != null) {
                    Act.Shared.Collections.SortCriteria[] sortCriteria = (sortByFieldName != null ? new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria(getFieldDescriptor(sortByFieldName), System.ComponentModel.ListSortDirection.Ascending)} : SortBy_ContactName);
                    return actfwk.Lookups.LookupContactsReplace(criteria, suppressPartyCheck: true, includeUsers:true).GetContacts(sortCriteria);
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up companies and contacts having a companyname and contactname field
        /// </summary>
        /// <param name="companyName"></param>
        /// <param name="contactName"></param>
        /// <param name="sortByFieldName"></param>
        /// <returns></returns>
        public Act.Framework.Contacts.ContactList lookupContactsBy_CompanyContact(string companyName, string contactName, string sortByFieldName = null) {
            // The contact name descriptor is read once into a local, but the fdCompanyName
            // property is read again for each use, and each read calls GetContactFieldDescriptor.
            Act.Framework.Contacts.ContactFieldDescriptor _FD_fdContactName = fdContactName;
            if (_FD_fdContactName != null && fdCompanyName != null) {
                // Both tests are exact Equals matches joined with And, so a contact must match the
                // company name and the contact name.
                Act.Framework.Lookups.Criteria[] criteria = new Act.Framework.Lookups.Criteria[]{new Act.Framework.Lookups.Criteria(Act.Framework.Lookups.LogicalOperator.And, 0, 0, actfwk.Lookups.GetCriteriaColumn(fdCompanyName), Act.Framework.Lookups.OperatorEnum.Equals, companyName), new Act.Framework.Lookups.Criteria(Act.Framework.Lookups.LogicalOperator.End, 0, 0, actfwk.Lookups.GetCriteriaColumn(_FD_fdContactName), Act.Framework.Lookups.OperatorEnum.Equals, contactName)};
                if (criteria != null) {
                    Act.Shared.Collections.SortCriteria[] sortCriteria = (sortByFieldName != null ? new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria(getFieldDescriptor(sortByFieldName), System.ComponentModel.ListSortDirection.Ascending)} : SortBy_ContactName);
                    return actfwk.Lookups.LookupContactsReplace(criteria, suppressPartyCheck: true, includeUsers:true).GetContacts(sortCriteria);
                }
            }
            return null;
        }

        /// <summary>
        /// Lookup all contacts created after the specified date.
        /// </summary>
        /// <param name="createDate"></param>
        /// <returns></returns>
        public Act.Framework.Contacts.ContactList lookupContacts_CreatedAfter(DateTime createDate) => lookupContacts_DateRange("fdRecordCreated", createDate, null, "fdEditDate");
        /// <summary>
        /// Lookup all contacts edited after the specified date.
        /// </summary>
        /// <param name="editDate"></param>
        /// <returns></returns>
        public Act.Framework.Contacts.ContactList lookupContacts_EditedAfter(DateTime editDate) => lookupContacts_DateRange("fdEditDate", editDate, null, "fdEditDate");

        /// <summary>
        /// Each getter builds a new one-element array, so callers may change the result without
        /// affecting later calls. This one is the default order for the lookups above.
        /// </summary>
        public Act.Shared.Collections.SortCriteria[] SortBy_ContactName {
            get {
                // Unlike the other sort properties, this one casts actfwk.Contacts to
                // ContactManager before asking for the descriptor. The cast throws if that object
                // is another type.
                return new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria(((Act.Framework.Contacts.ContactManager)actfwk.Contacts).GetContactFieldDescriptor("fdContactName", true), System.ComponentModel.ListSortDirection.Ascending)};
            }
        }
        public Act.Shared.Collections.SortCriteria[] SortBy_FirstNameSurname {
            get {
                // Sorts by first name, then by last name to break ties.
                return new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria(actfwk.Contacts.GetContactFieldDescriptor("fdFirstName", true), System.ComponentModel.ListSortDirection.Ascending),
                    new Act.Shared.Collections.SortCriteria(actfwk.Contacts.GetContactFieldDescriptor("fdLastName", true), System.ComponentModel.ListSortDirection.Ascending)};
            }
        }
        public Act.Shared.Collections.SortCriteria[] SortBy_FirstName {
            get {
                return new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria(actfwk.Contacts.GetContactFieldDescriptor("fdFirstName", true), System.ComponentModel.ListSortDirection.Ascending)};
            }
        }
        public Act.Shared.Collections.SortCriteria[] SortBy_Company {
            get {
                return new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria(actfwk.Contacts.GetContactFieldDescriptor("fdCompanyName", true), System.ComponentModel.ListSortDirection.Ascending)};
            }
        }
        public Act.Shared.Collections.SortCriteria[] SortBy_CreateDate {
            get {
                // This and the edit-date sorts resolve their fields through the inherited
                // getFieldDescriptor, not through the contact manager.
                return new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria(this.getFieldDescriptor( "fdRecordCreated"), System.ComponentModel.ListSortDirection.Ascending)};
            }
        }
        public Act.Shared.Collections.SortCriteria[] SortBy_EditDate {
            get {
                return new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria(this.getFieldDescriptor( "fdEditDate"), System.ComponentModel.ListSortDirection.Ascending)};
            }
        }
        public Act.Shared.Collections.SortCriteria[] SortBy_EditDate_Descending {
            get {
                return new Act.Shared.Collections.SortCriteria[]{new Act.Shared.Collections.SortCriteria(this.getFieldDescriptor( "fdEditDate"), System.ComponentModel.ListSortDirection.Descending)};
            }
        }

        /// <summary>
        /// Duplicates a contact's fields from the Source contact. The company link is duplicated.
        /// </summary>
        /// <param name="_Source">Source Contact to duplicate from</param>
        /// <returns>New Contact record, with a unique ID</returns>
        public Act.Framework.Contacts.Contact duplicateContact(Act.Framework.Contacts.Contact _Source) {
            // The new contact exists only in memory until Update is called below.
            Act.Framework.Contacts.Contact _Dest = actfwk.Contacts.CreateContact();

            Act.Framework.Contacts.ContactFieldDescriptor[] cfdList = actfwk.Contacts.GetContactFieldDescriptors();
            for (int i = 0; i < cfdList.Length; i++) {
                Act.Framework.Contacts.ContactFieldDescriptor cfd = cfdList[i];
                // Read-only fields are skipped because they cannot be set on the new record.
                if (cfd.IsReadOnly)
                    continue;

                // For this descriptor, the destination's FullName is set from the source in place
                // of copying the field value, and the generic copy below is skipped.
                bool doDuplicateField = cfd.Name.Equals("fdRecordCreated");
                if (doDuplicateField) {
                    _Dest.FullName = _Source.FullName;
                    continue;
                }

                bool isPhone = cfd.ACTFieldType == Act.Framework.Database.FieldDataType.Phone;
                // Phone fields are first copied through the phone descriptor of the same name and
                // then copied again by the generic SetValue below.
                if (isPhone) {
                    Act.Framework.Phones.PhoneNumberFieldDescriptor pfd = actfwk.PhoneManager.GetPhoneNumberFieldDescriptor(cfd.Name);
                    pfd.SetValue(_Dest, pfd.GetValue(_Source));
                }
                cfd.SetValue(_Dest, cfd.GetValue(_Source));
            }

            // The company link is copied only when the source has a CompanyID, and the framework's
            // linked company is passed straight to SetCompanyLink.
            bool doCompanyLink = _Source.CompanyID != System.Guid.Empty;
            if (doCompanyLink) {
                _Dest.SetCompanyLink(actfwk.Contacts.GetLinkedCompany(_Source));
            }

            // For a limited-access record, the accessors are looked up for the current user's ID
            // only, and the access type is set to Modify.
            bool doAccessModify = _Dest.IsLimitedAccess();
            if (doAccessModify) {
                Guid[] guids = new Guid[]{actfwk.CurrentUser.ID};
                Act.Framework.MutableEntities.Accessor[] accessors = actfwk.Contacts.GetAccessors(guids);
                _Dest.AccessType = Act.Framework.MutableEntities.AccessType.Modify;
                // The record is saved before SetAccessors is called on it, and it is saved again
                // at the end after the accessors are set.
                _Dest.Update();
                actfwk.Contacts.SetAccessors(_Dest, accessors);
            }

            _Dest.Update();

            return _Dest;
        }

        public bool IsUserMyRecord(Act.Framework.Contacts.Contact CONTACT) {
            // Loads the contacts linked to users, reached through ac and with a null argument, and
            // reports whether this contact is in that list. The check uses the list's Contains, so
            // what counts as a match is decided by the framework's list.
            Act.Framework.Contacts.ContactList users = ac.actfwk.Contacts.GetContactsUsers(null);
            return users.Contains(CONTACT);
        }

    }
}
