/*
 * Provides contact access over the Act framework: it finds contacts by field value, by a list of
 * values, by date range or by company and contact name, derives name parts, produces the next
 * padded ID and copies a contact. Lookups follow one path. A field descriptor becomes a criteria
 * column, and one or more Criteria are chained with And or Or and closed by End.
 * LookupContactsReplace runs the chain, and GetContacts applies a sort array, by default
 * SortBy_ContactName. The string-named overloads resolve a descriptor and then call the descriptor
 * overloads, and every call goes through the shared actfwk instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Documents;
using Act.Framework.Lookups;
using Act.Framework.MutableEntities;
using Act.Framework.Phones;
using Act.Shared.Collections;

namespace IxviVex
{
    /// <summary>
    /// Wrapper for ActFramework.ContactManager.
    /// </summary>
    public class Contacts : MutableEntities
    {
        public static string MenuURN = "";

        /// <summary>
        /// Passes RecordType.Contact to the base class together with the library; no other state is
        /// set here.
        /// </summary>
        public Contacts(ActLibrary actLibrary) : base(actLibrary, RecordType.Contact)
        {
        }

        /// <summary>
        /// Convenience method to get ContactFieldDescriptor by field name.
        /// </summary>
        public ContactFieldDescriptor GetContactFieldDescriptor(string fieldName)
        {
            // The cast throws InvalidCastException if the returned descriptor is of another type,
            // while a null result passes through as null.
            return (ContactFieldDescriptor) getFieldDescriptor(fieldName);
        }

        /// <summary>
        /// Get ContactFieldDescriptor for Name field.
        /// </summary>
        public ContactFieldDescriptor fdContactName => GetContactFieldDescriptor("ContactName");

        /// <summary>
        /// Get ContactFieldDescriptor for Company field.
        /// </summary>
        public ContactFieldDescriptor fdCompanyName => GetContactFieldDescriptor("CompanyName");

        /// <summary>
        /// Get ContactFieldDescriptor for Email field.
        /// </summary>
        public ContactFieldDescriptor fdEmail => GetContactFieldDescriptor("Email");

        /// <summary>
        /// Convenience method to get secondary ContactFieldDescriptor by field name.
        /// </summary>
        public ContactFieldDescriptor GetSecondaryContactFieldDescriptor(string fieldName)
        {
            // Matching is against DisplayName, not Name, ignoring case under the invariant
            // culture, and the first match wins; with no match a plain Exception naming the field
            // is thrown instead of returning null.
            ContactFieldDescriptor[] fieldDescriptors = actfwk.Contacts.GetSecondaryContactFieldDescriptors();
            foreach (ContactFieldDescriptor fd in fieldDescriptors)
                if (fieldName.Equals(fd.DisplayName, StringComparison.InvariantCultureIgnoreCase))
                    return fd;
            throw new Exception(string.Format("Invalid secondary field name '{0}'.", fieldName));
        }
        #region Helper methods

        /// <summary>
        /// Gets the given names by cutting LastName's length off the end of FullName. Example:
        /// FullName "Mary Ann Smith" (14 chars) and LastName "Smith" (5) give Substring(0, 9) =
        /// "Mary Ann ", trimmed to "Mary Ann". A blank FullName, or one equal to LastName, gives
        /// "", and a blank LastName returns FullName whole. The cut is by length only, so the
        /// result assumes FullName ends with LastName.
        /// </summary>
        public string Get_GivenNames(Contact c)
        {
            string strGivenNames;
            if (string.IsNullOrWhiteSpace(c.FullName))
                strGivenNames = "";
            else if (c.FullName.Equals(c.LastName))
                strGivenNames = "";
            else
            {
                bool bHaveLastName = string.IsNullOrWhiteSpace(c.LastName) == false;
                if (bHaveLastName == false)
                    strGivenNames = c.FullName;
                else
                {
                    strGivenNames =
                        c.FullName.Substring(0, c.FullName.Length - c.LastName.Length).Trim();
                }
            }

            return strGivenNames;
        }

        /// <summary>
        /// Removes FirstName's length from the front and LastName's length from the back of
        /// FullName, then trims the rest. Example: "John Paul Smith" with FirstName "John" and
        /// LastName "Smith" becomes " Paul Smith", then " Paul ", then "Paul". The cuts are by
        /// length, as in Get_GivenNames, so the result is only meaningful when FullName starts with
        /// FirstName and ends with LastName.
        /// </summary>
        public string GetMiddleName(Contact c)
        {
            bool bHaveFirstName, bHaveLastName;
            string strFullName;
            string rslt;

            if (string.IsNullOrEmpty(c.FullName))
                rslt = "";
            else
            {
                bHaveFirstName = string.IsNullOrEmpty(c.FirstName) == false;

                strFullName = c.FullName;
                if (bHaveFirstName)
                    strFullName = strFullName.Substring(c.FirstName.Length);

                bHaveLastName = string.IsNullOrEmpty(c.LastName) == false;
                if (bHaveLastName)
                    strFullName = strFullName.Substring(0, strFullName.Length - c.LastName.Length);

                // When FirstName and LastName together cover all of FullName, nothing is left and
                // string.Empty is returned.
                if (string.IsNullOrEmpty(strFullName))
                    rslt = string.Empty;
                else
                    rslt = strFullName.Trim();
            }

            return rslt;
        }

        // Provide ID Padding
        public string nextID(string _FieldName, int _Default, int _PaddingCount, char _PaddingCharacter)
        {
            // Returns one more than the largest integer found in _FieldName across all contacts,
            // left-padded to _PaddingCount with _PaddingCharacter; if no value parses, _Default +
            // 1 is used. Example: values "9", "10" and "A7" with padding 5 and '0' give 10 + 1 =
            // "00011". PadLeft never shortens, so a number longer than _PaddingCount comes back
            // whole.
            int iCurrent = _Default;
            bool bFound = false;
            // Every contact is loaded here; the descending order does not decide the result,
            // because each value is compared in turn.
            ContactList contacts = actfwk.Contacts.GetContacts(new SortCriteria[1]
            {
                new SortCriteria(getFieldDescriptor(_FieldName), ListSortDirection.Descending)
            });
            if (contacts != null && contacts.Count > 0)
            {
                foreach (Contact contact in contacts)
                {
                    // A contact whose field read throws is skipped, and the running maximum stays
                    // as it was.
                    try
                    {
                        string s = getField_String(contact, _FieldName, null, "");
                        // The sort is on the field's text, so "9" comes before "10"; every
                        // parseable value is checked to find the largest number.
                        if (int.TryParse(s, out int parsed) && (!bFound || parsed > iCurrent))
                        {
                            iCurrent = parsed;
                            bFound = true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return (iCurrent + 1).ToString().PadLeft(_PaddingCount, _PaddingCharacter);
        }

        /// <summary>
        /// Returns the first of the activity's contacts in contact-name order, or null when the
        /// list is null or empty.
        /// </summary>
        public Contact GetContact(Activity _Activity)
        {
            ContactList cl;
            Contact contact;
            cl = actfwk.Activities.ActivityContactsAsContactList(_Activity, SortBy_ContactName);

            if (cl != null && cl.Count > 0)
            {
                contact = cl[0];
            }
            else
            {
                contact = null;
            }

            return contact;
        }

        /// <summary>
        /// Only a CompanyID other than Guid.Empty leads to the call. Any exception from it,
        /// including indexing an empty result, is caught and gives null, so callers must handle a
        /// null company.
        /// </summary>
        public Company GetLinkedCompany(Contact c)
        {
            Company co;
            if (c.CompanyID != Guid.Empty)
            {
                try
                {
                    co = c.GetLinkedCompany()[0];
                }
                catch
                {
                    co = null;
                }
            }
            else
            {
                co = null;
            }

            return co;
        }

        #endregion

        #region GetContacts

        /// <summary>
        /// Get all contacts fitting the specified search criteria.
        /// </summary>
        public ContactList GetContacts(ContactFieldDescriptor searchField, object searchValue,
            OperatorEnum searchOperation = OperatorEnum.EqualTo, SortCriteria[] sortCriterias = null,
            bool includeUsers = true)
        {
            CriteriaColumn cc = GetCriteriaColumn(searchField);

            // One criterion closed by End, so the lookup tests a single field against searchValue
            // with searchOperation; a null sortCriterias is passed on as given.
            Criteria[] cr = new Criteria[] {new Criteria(LogicalOperator.End, 0, 0, cc, searchOperation, searchValue)};
            return actfwk.Lookups.LookupContactsReplace(cr, true, includeUsers).GetContacts(sortCriterias);
        }

        public ContactList GetContacts(ContactFieldDescriptor searchField, object[] searchValues,
            OperatorEnum searchOperation = OperatorEnum.EqualTo, SortCriteria[] sortCriterias = null,
            bool includeUsers = true)
        {
            // Builds one Or criterion per value, all on the same column and operator. Example:
            // values "A", "B" and "C" give A Or B Or C End once the last link is changed. An empty
            // array skips the lookup and returns null.
            List<Criteria> cs = new List<Criteria>();

            CriteriaColumn cc = GetCriteriaColumn(searchField);

            foreach (object searchValue in searchValues)
            {
                cs.Add(new Criteria(LogicalOperator.Or, 0, 0, cc, searchOperation, searchValue));
            }

            if (cs.Count > 0)
            {
                // The last criterion closes the chain, so it carries End instead of Or.
                cs[cs.Count - 1].LogicalOperator = LogicalOperator.End;
                return (ContactList) (actfwk.Lookups.LookupContactsReplace(cs.ToArray(), true, includeUsers).GetContacts(
                    sortCriterias));
            }

            return null;
        }

        /// <summary>
        /// Returns the first match under sortCriterias, or null when the lookup finds nothing or
        /// returns null.
        /// </summary>
        public Contact GetContact(ContactFieldDescriptor searchField, object searchValue,
            OperatorEnum searchOperation = OperatorEnum.EqualTo, SortCriteria[] sortCriterias = null,
            bool includeUsers = true)
        {
            ContactList cl;
            Contact contact;
            // Any null or blank value returns null without a lookup. A non-string value is
            // looked up as given.
            if (searchValue == null || (searchValue is string strValue && string.IsNullOrWhiteSpace(strValue)))
            {
                contact = null;
            }
            else
            {
                cl = GetContacts(searchField, searchValue, searchOperation, sortCriterias, includeUsers);
                if (cl != null && cl.Count > 0)
                {
                    contact = cl[0];
                }
                else
                {
                    contact = null;
                }
            }

            return contact;
        }

        /// <summary>
        /// Passes null as the first argument and a single-ID array, then returns the first match or
        /// null.
        /// </summary>
        public Contact GetContactBy_Id(Guid contactId)
        {
            var contacts = actfwk.Contacts.GetContactsByID(null, new Guid[] { contactId });
            if (contacts != null && contacts.Count > 0)
                return contacts[0];
            return null;
        }

        public Contact GetContactBy_Id(string idStr)
        {
            // new Guid(string) throws ArgumentNullException on null and FormatException on text
            // that is not a GUID, so a bad ID string raises an exception instead of returning
            // null.
            return GetContactBy_Id(new Guid(idStr));
        }

        #endregion

        #region lookupContacts

        public ContactList lookupContacts(string fieldName, object fieldValue, OperatorEnum operater = OperatorEnum.EqualTo, string sortByFieldName = null)
        {
            return lookupContacts(GetContactFieldDescriptor(fieldName), fieldValue, operater, sortByFieldName);
        }

        /// <summary>
        /// This single-criterion lookup always includes users, because its third lookup argument is
        /// true, and it takes the column straight from actfwk.Lookups. It sorts ascending on
        /// sortByFieldName, or by contact name when none is given, and a null descriptor returns
        /// null without a lookup.
        /// </summary>
        public ContactList lookupContacts(ContactFieldDescriptor fd, object fieldValue,
            OperatorEnum operater = OperatorEnum.EqualTo, string sortByFieldName = null)
        {
            ContactList cl;

            if (fd != null)
            {
                Criteria[] cr = new Criteria[]
                {
                    new Criteria(LogicalOperator.End, 0, 0, actfwk.Lookups.GetCriteriaColumn(fd), operater, fieldValue)
                };

                SortCriteria[] sc;
                if (sortByFieldName == null)
                {
                    sc = SortBy_ContactName;
                }
                else
                {
                    sc = new SortCriteria[]
                    {
                        new SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending)
                    };
                }

                cl = (ContactList) (actfwk.Lookups.LookupContactsReplace(cr, true, true).GetContacts(sc));
            }
            else
            {
                cl = null;
            }

            return cl;
        }
        #endregion

        public ContactList lookupContacts_DateRange(string fieldName, DateTime? fromDate, DateTime? toDate,
            string sortByFieldName = null)
        {
            return lookupContacts_DateRange(GetContactFieldDescriptor(fieldName), fromDate, toDate, sortByFieldName);
        }

        /// <summary>
        /// Builds date criteria from whichever bounds are given. Only fromDate gives &gt;=, only
        /// toDate gives &lt;=, both on one calendar day give EqualTo, and otherwise the result is
        /// from &gt;= And to &lt;=. Neither bound, or a null descriptor, returns null. Dates go in
        /// as text in the current culture's short date pattern ("d"), so the time of day is
        /// dropped: a 14:30 start and an end four days later become &gt;= the first day's text And
        /// &lt;= the last day's text.
        /// </summary>
        public ContactList lookupContacts_DateRange(ContactFieldDescriptor fd, DateTime? fromDate, DateTime? toDate,
            string sortByFieldName = null)
        {
            if (fd != null)
            {
                var column = actfwk.Lookups.GetCriteriaColumn(fd);
                Criteria[] cr = null;

                if (fromDate != null && toDate == null)
                    cr = new[] {new Criteria(LogicalOperator.End, 0, 0, column, OperatorEnum.GreaterThanOrEqualTo, fromDate.Value.ToString("d"))};
                else if (fromDate == null && toDate != null)
                    cr = new[] {new Criteria(LogicalOperator.End, 0, 0, column, OperatorEnum.LessThanOrEqualTo, toDate.Value.ToString("d"))};
                else if (fromDate != null && toDate != null)
                    if (fromDate.Value.Date == toDate.Value.Date)
                        cr = new[] {new Criteria(LogicalOperator.End, 0, 0, column, OperatorEnum.EqualTo, fromDate.Value.ToString("d"))};
                    else
                        cr = new[] {new Criteria(LogicalOperator.And, 0, 0, column, OperatorEnum.GreaterThanOrEqualTo, fromDate.Value.ToString("d")), new Criteria(LogicalOperator.End, 0, 0, column, OperatorEnum.LessThanOrEqualTo, toDate.Value.ToString("d"))};

                if (cr != null)
                {
                    var sc = sortByFieldName == null
                        ? SortBy_ContactName
                        : new[] {new SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending)};

                    return (actfwk.Lookups.LookupContactsReplace(cr, true, true).GetContacts(sc));
                }
            }

            return null;
        }

        /// <summary>
        /// Matches contacts whose company and contact name both equal the given text, joined with
        /// And. It returns null when either descriptor is null, and both descriptors are resolved
        /// by name on each read.
        /// </summary>
        public ContactList lookupContactsBy_CompanyContact(string companyName, string contactName,
            string sortByFieldName = null)
        {
            ContactFieldDescriptor fdContactName = this.fdContactName;
            ContactFieldDescriptor fdCompanyName = this.fdCompanyName;
            if (fdCompanyName != null && fdContactName != null)
            {
                Criteria[] criteria = new Criteria[]
                {
                    new Criteria(LogicalOperator.And, 0, 0, actfwk.Lookups.GetCriteriaColumn(fdCompanyName),
                        OperatorEnum.EqualTo, companyName),
                    new Criteria(LogicalOperator.End, 0, 0, actfwk.Lookups.GetCriteriaColumn(fdContactName),
                        OperatorEnum.EqualTo, contactName)
                };

                ContactList cl = (ContactList) (actfwk.Lookups.LookupContactsReplace(criteria, true, true)
                    .GetContacts(sortByFieldName == null
                        ? SortBy_ContactName
                        : new SortCriteria[]{new SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending)}));
                return cl;
            }

            return null;
        }

        /// <summary>
        /// Calls the range lookup with only a lower bound, so the test is &gt;= on the date's short
        /// text and the given day itself matches; results sort by ContactName.
        /// </summary>
        public ContactList lookupContacts_CreatedAfter(DateTime createDate)
        {
            return lookupContacts_DateRange("CreateDate", createDate, null, "ContactName");
        }

        /// <summary>
        /// Uses the same lower-bound-only range as lookupContacts_CreatedAfter, applied to
        /// EditDate, with the given day included.
        /// </summary>
        public ContactList lookupContacts_EditedAfter(DateTime editDate)
        {
            return lookupContacts_DateRange("EditDate", editDate, null, "ContactName");
        }
        #region Sort Constants

        /// <summary>
        /// Each sort property builds a new array on every read, so a caller that changes one does
        /// not affect later reads. These properties resolve names through
        /// actfwk.Contacts.GetContactFieldDescriptor(name, true), while the date sorts use
        /// getFieldDescriptor.
        /// </summary>
        public SortCriteria[] SortBy_ContactName
        {
            get
            {
                return new[]
                {
                    new SortCriteria(actfwk.Contacts.GetContactFieldDescriptor("ContactName", true),
                        ListSortDirection.Ascending)
                };
            }
        }

        /// <summary>
        /// Sorts by FirstName, with LastName deciding ties.
        /// </summary>
        public SortCriteria[] SortBy_FirstNameSurname
        {
            get
            {
                return new[]
                {
                    new SortCriteria(actfwk.Contacts.GetContactFieldDescriptor("FirstName", true),
                        ListSortDirection.Ascending),
                    new SortCriteria(actfwk.Contacts.GetContactFieldDescriptor("LastName", true), ListSortDirection.Ascending)
                };
            }
        }

        public SortCriteria[] SortBy_FirstName
        {
            get
            {
                return new[]
                {
                    new SortCriteria(actfwk.Contacts.GetContactFieldDescriptor("FirstName", true),
                        ListSortDirection.Ascending)
                };
            }
        }

        public SortCriteria[] SortBy_Company
        {
            get
            {
                return new[]
                {
                    new SortCriteria(
                        actfwk.Contacts.GetContactFieldDescriptor("CompanyName", true),
                        ListSortDirection.Ascending)
                };
            }
        }

        public SortCriteria[] SortBy_CreateDate
        {
            get
            {
                return new[]
                {
                    new SortCriteria(
                        getFieldDescriptor("CreateDate"), ListSortDirection.Ascending)
                };
            }
        }

        public SortCriteria[] SortBy_EditDate
        {
            get
            {
                return new[]
                {
                    new SortCriteria(getFieldDescriptor("EditDate"),
                        ListSortDirection.Ascending)
                };
            }
        }

        /// <summary>
        /// Descending EditDate puts the latest edit first.
        /// </summary>
        public SortCriteria[] SortBy_EditDate_Descending
        {
            get
            {
                return new[]
                {
                    new SortCriteria(getFieldDescriptor("EditDate"),
                        ListSortDirection.Descending)
                };
            }
        }

        #endregion
        /// <summary>
        /// Creates a new contact and copies each writable field from _Source, then the company
        /// link, then access settings. Read-only descriptors are skipped. Phone fields are written
        /// twice, first through the PhoneManager's phone descriptor and then through the generic
        /// SetValue. A descriptor with an empty Name gets FullName assigned directly instead of
        /// SetValue. The copy is saved with Update before it is returned.
        /// </summary>
        public Contact duplicateContact(Contact _Source)
        {
            Contact contact = actfwk.Contacts.CreateContact();
            ContactFieldDescriptor[] fdsTemp = actfwk.Contacts.GetContactFieldDescriptors();
            foreach (var fd in fdsTemp)
            {
                if (fd.IsReadOnly)
                    continue;

                if (fd.Name == "")
                {
                    contact.FullName = _Source.FullName;
                }
                else
                {
                    if (fd.ACTFieldType == Act.Framework.Database.FieldDataType.Phone)
                    {
                        var phoneFD = actfwk.PhoneManager.GetPhoneNumberFieldDescriptor(fd.Name);
                        phoneFD.SetValue(contact, phoneFD.GetValue(_Source));
                    }

                    fd.SetValue(contact, fd.GetValue(_Source));
                }
            }

            // The link is copied only when CompanyID is not Guid.Empty, and it is fetched through
            // actfwk.Contacts.GetLinkedCompany instead of this class's wrapper.
            if (_Source.CompanyID != Guid.Empty)
                contact.SetCompanyLink(actfwk.Contacts.GetLinkedCompany(_Source));

            // check if no access to this contact
            var hasNoAccess = contact.IsLimitedAccess();
            // For a limited-access copy, the current user's accessors are fetched first. The
            // contact is then made Public and saved, and only after that are those accessors
            // applied. Update runs once more afterwards for every copy.
            if (hasNoAccess)
            {
                Guid[] userIds = new Guid[] { actfwk.CurrentUser.ID };
                var accessors = actfwk.Contacts.GetAccessors(userIds);
                contact.AccessType = AccessType.Public;
                contact.Update();
                actfwk.Contacts.SetAccessors(contact, accessors);
            }

            contact.Update();
            return contact;
        }

        /// <summary>
        /// Returns whether CONTACT appears in the list from GetContactsUsers(null), using that
        /// list's Contains.
        /// </summary>
        public bool IsUserMyRecord(Contact CONTACT)
        {
            return ac.actfwk.Contacts.GetContactsUsers(null).Contains(CONTACT);
        }
    }
}
