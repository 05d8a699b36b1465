/*
 * Wraps one custom sub-entity table of the logged-on Act database, generic over the record type T,
 * with typed helpers to read, write, create, find and delete its records. The constructor finds
 * the table descriptor and only then builds the sub-entity manager, which most other methods go
 * through. Each field helper takes either a field name or a descriptor that has already been
 * looked up. The name overloads resolve the name with getFieldDescriptor, which throws when
 * nothing matches, and then call the descriptor overloads. Reads turn stored objects into bool,
 * DateTime, decimal, int, phone or string values, with defaults for empty data. setField converts
 * incoming values by field data type and skips unchanged writes unless told otherwise, and
 * nextNumber scans existing records to build the next prefixed, padded sequence value.
 */
using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.ComponentModel;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Database;
using Act.Framework.Groups;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Framework.Phones;
using Act.Shared.Collections;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace IxviVex
{
    /// <summary>
    /// T fixes the record type that manager.CreateCustomEntity and every list query return, so one
    /// instance serves exactly one table and one record class.
    /// </summary>
    public class CustomTables<T>
        where T : CustomSubEntity
    {
        /// <summary>
        /// Supplies actfwk at construction, and later the parseDate, parseTime and formatPhone
        /// helpers used by setField and the framework used by the three-argument NewSubEntity
        /// overload.
        /// </summary>
        private ActLibrary al;
        private ActFramework actfwk;
        /// <summary>
        /// These are extra tokens that getField_Bool treats as true, checked only after
        /// bool.TryParse fails. List.Contains compares ordinally, so case must match exactly: "yes"
        /// is found but "Yes" is not.
        /// </summary>
        private List<string> TrueValues = new List<string> { "true", "yes", "Ano", "yep", "tak", "jao", "taip" };

        /// <summary>
        /// Opens the custom table of that name or display name in the logged-on database.
        /// </summary>
        public CustomTables(ActLibrary actLibrary, string entityName)
        {
            // Both fields are assigned before InitialiseEntity runs, because it reads actfwk.
            al = actLibrary;
            actfwk = actLibrary.actfwk;
            InitialiseEntity(entityName);
        }

        /// <summary>
        /// Backing field of ed, hidden from the debugger's variable view.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CustomEntityDescriptor adn;

        /// <summary>
        /// Descriptor of the open table. It is null when InitialiseEntity matched nothing, in which
        /// case EntityName reports an empty string.
        /// </summary>
        public CustomEntityDescriptor ed
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.adn;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.adn = value;
            }
        }

        /// <summary>
        /// Backing field of manager, hidden from the debugger's variable view.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private CustomSubEntityManager<T> ado;

        /// <summary>
        /// Sub-entity manager for the table in ed. It is assigned only when a descriptor was found.
        /// </summary>
        public CustomSubEntityManager<T> manager
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.ado;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.ado = value;
            }
        }

        public string EntityName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // Gives the descriptor's internal Name, not its DisplayName, even when the table
                // was opened by display name.
                return (ed != null) ? ed.Name : string.Empty;
            }
        }

        /// <summary>
        /// First asks the framework for the descriptor by exact entity name. Only when that returns
        /// null does it walk all custom sub-entities. There it takes the first whose Name or
        /// DisplayName equals the argument, ignoring case under the current culture.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InitialiseEntity(String entityName)
        {
            ed = actfwk.CustomEntities.GetEntityDescriptor(entityName);
            if (this.ed == null)
            {
                CustomEntityDescriptor[] ceds = actfwk.CustomEntities.GetCustomSubEntities();
                if (ceds != null && ceds.Length > 0)
                {
                    foreach (CustomEntityDescriptor ce in ceds)
                    {
                        if (ce.Name.Equals(entityName, StringComparison.CurrentCultureIgnoreCase) ||
                            ce.DisplayName.Equals(entityName, StringComparison.CurrentCultureIgnoreCase))
                        {
                            ed = ce;
                            // Stops at the first match, so if one table's name equals another
                            // table's display name, the one listed earlier wins.
                            break;
                        }
                    }
                }
            }
            // When no descriptor was found, manager is not assigned here and keeps whatever value
            // it already had.
            if (ed != null)
                manager = actfwk.CustomEntities.GetSubEntityManager<T>(ed);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetRecordCount()
        {
            // Loads every record with no sort criteria just to count them. A null list counts as
            // zero.
            CustomEntityList<T> records = manager.GetCustomEntities(null);
            int ret = (records != null) ? records.Count : 0;
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Company GetCompany(T record)
        {
            // Returns the first linked company, or null when the record has none. Any further
            // companies are ignored.
            CompanyList companies = record.GetCompanies(null);
            if (companies != null && companies.Count > 0)
                return companies[0];
            else
                return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Contact GetContact(T record)
        {
            ContactList contacts = record.GetContacts(null);
            if (contacts != null && contacts.Count > 0)
                return contacts[0];
            else
                return null;
        }

        /// <summary>
        /// A null contact clears all contacts. Otherwise the contacts are replaced by a one-item
        /// list when the record has none yet, or when its first contact has a different ID. If the
        /// first contact already matches, nothing is written, even when other contacts are also
        /// linked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetContact(T record, Contact contact)
        {
            Contact c = GetContact(record);
            if (contact == null)
                ClearContacts(record);
            else if ((c != null && contact != null && contact.ID != c.ID) || c == null)
                record.SetContacts(actfwk.Contacts.GetContactAsContactList(contact));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearContacts(T record)
        {
            record.ClearContacts();
        }

        /// <summary>
        /// Resolves a field name through up to four lookups and throws when all of them fail. A
        /// name that contains "s." and has an upper-case second character is looked up with
        /// FieldNameType.Auto, and any other name with ColumnName. If that lookup throws, a
        /// DisplayName lookup follows, and after that a scan of every descriptor's display name.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEntityFieldDescriptor getFieldDescriptor(String fieldName)
        {
            CustomEntityFieldDescriptor fd = null;
            // "s." is two characters long, so any name that passes this test has an index 1 and
            // the next check cannot go out of range.
            bool isCustomField = (fieldName.IndexOf("s.") > -1);

            if (isCustomField)
            {
                isCustomField = char.IsUpper(fieldName[1]);
                fd = null;
            }

            try
            {
                if (isCustomField)
                    fd = manager.GetCustomEntityFieldDescriptor(fieldName, FieldNameType.Auto);
                else
                    fd = manager.GetCustomEntityFieldDescriptor(fieldName, FieldNameType.ColumnName);
            }
            catch (Exception)
            {
                // A DisplayName lookup is tried only when the first lookup threw. Its own failure
                // is swallowed, which leaves fd null for the scan below.
                try
                {
                    fd = manager.GetCustomEntityFieldDescriptor(fieldName, FieldNameType.DisplayName);
                }
                catch (Exception)
                {
                }
            }

            // Let's check for a field with the specified display name
            if (fd == null)
            {
                // The scan runs whenever the keyed lookups gave null, whether they returned null
                // or threw. It matches display names ignoring case under the invariant culture,
                // and the first match wins.
                try
                {
                    CustomEntityFieldDescriptor[] fds = manager.GetCustomEntityFieldDescriptors();
                    foreach (CustomEntityFieldDescriptor f in fds)
                    {
                        if (fieldName.Equals(f.DisplayName, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            fd = f;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // Runs only if listing the custom descriptors threw; the mutable-entity
                    // descriptors are searched instead. A match is returned straight away through
                    // an as-cast, so the not-found check below does not run for it.
                    MutableEntityFieldDescriptor[] fds = manager.GetMutableEntityFieldDescriptors();
                    foreach (MutableEntityFieldDescriptor fd1 in fds)
                    {
                        if (fieldName.Equals(fd1.DisplayName, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return fd1 as CustomEntityFieldDescriptor;
                        }
                    }
                }
            }

            // This exception message is the only sign of a bad name, and every name-based getter
            // and setter passes it on to its caller.
            if (fd == null)
                throw new Exception(string.Format("Field '{0}' not found.", fieldName));

            return fd;
        }
    

        [MethodImpl(MethodImplOptions.NoInlining)]
        public T NewSubEntity()
        {
            // Returns the manager's new record. Nothing is linked and Update is not called here.
            return manager.CreateCustomEntity();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public T NewSubEntity(CompanyList companies, ContactList contacts)
        {
            // Returns default(T), which is null for a class, when there are no companies and no
            // contacts. A company list that is not null but is empty still passes this guard and
            // is applied.
            if (companies == null && (contacts == null || contacts.Count == 0))
                return default(T);

            T entity = NewSubEntity();
            if (companies != null)
                entity.SetCompanies(companies);
            if (contacts != null && contacts.Count > 0)
                entity.SetContacts(contacts);
            // Update runs once, after all links are set.
            entity.Update();
            return entity;
        }

        /// <summary>
        /// A call with no arguments binds to the parameterless overload, so this one is reached
        /// only when at least one argument is given. Each non-null argument is linked as a one-item
        /// list, and Update then saves the record once.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public T NewSubEntity(Company company = null, Contact contact = null, Opportunity opportunity = null)
        {
            if (company == null && contact == null && opportunity == null)
                return default(T);

            T entity = NewSubEntity();
            if (company != null)
                entity.SetCompanies(al.actfwk.Companies.GetCompanyAsCompanyList(company));
            if (contact != null)
                entity.SetContacts(al.actfwk.Contacts.GetContactAsContactList(contact));
            if (opportunity != null)
                entity.SetOpportunities(al.actfwk.Opportunities.GetOpportunityAsOpportunityList(opportunity));
            entity.Update();
            return entity;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEntityList<T> GetSubEntities(Company company, SortCriteria[] sortBy = null, IFilterCriteria[] filter = null)
        {
            // Passes the sort and filter arrays straight to the manager for records linked to this
            // company. The contact, group and opportunity overloads below work the same way.
            return manager.GetCustomSubEntities(company, sortBy, filter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEntityList<T> GetSubEntities(Contact contact, SortCriteria[] sortBy = null, IFilterCriteria[] filter = null)
        {
            return manager.GetCustomSubEntities(contact, sortBy, filter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEntityList<T> GetSubEntities(Group group, SortCriteria[] sortBy = null, IFilterCriteria[] filter = null)
        {
            return manager.GetCustomSubEntities(group, sortBy, filter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEntityList<T> GetSubEntities(Opportunity opportunity, SortCriteria[] sortBy = null, IFilterCriteria[] filter = null)
        {
            return manager.GetCustomSubEntities(opportunity, sortBy, filter);
        }

        /// <summary>
        /// Unlike the overloads above, this one takes the filter before the sort. With no arguments
        /// it is the only applicable overload and returns every record.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEntityList<T> GetSubEntities(IFilterCriteria[] filter = null, SortCriteria[] sortBy = null)
        {
            return manager.GetCustomEntities(sortBy, filter);
        }
        
        /// <summary>
        /// Accepts any format the Guid constructor parses, including the braced form from
        /// getField_String(entity, "ID"). A null or malformed string returns default(T), and so
        /// does any exception thrown by the Guid lookup, because that call is inside the same try
        /// block.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public T GetSubEntity_ById(String idString)
        {
            try
            {
                Guid id = new Guid(idString);
                return GetSubEntity_ById(id);
            }
            catch
            {
                return default(T);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public T GetSubEntity_ById(Guid id)
        {
            // Returns the first record the ID query gives back, or default(T) when none is found.
            CustomEntityList<T> records = manager.GetCustomEntitiesByID(null, id);
            if (records != null && records.Count > 0)
                return records[0];
            else
                return default(T);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PhoneNumberFieldDescriptor getPhoneNumberFieldDescriptor(MutableEntityFieldDescriptor fd)
        {
            // The phone manager keys phone descriptors by "Table.Column"; for example a TableName
            // of "X" and a ColumnName of "Y" give "X.Y".
            return actfwk.PhoneManager.GetPhoneNumberFieldDescriptor(String.Format(@"{0}.{1}", fd.TableName, fd.ColumnName));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object getField(T entity, CustomEntityFieldDescriptor fd) => fd.GetValue(entity);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object getField(T entity, String fieldName)
        {
            CustomEntityFieldDescriptor fd = getFieldDescriptor(fieldName);
            return (fd.GetValue(entity));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool getField_Bool(T entity, string fieldName) => getField_Bool(entity, getFieldDescriptor(fieldName));

        /// <summary>
        /// Returns a bool as stored. A string counts as true if bool.TryParse reads true or
        /// TrueValues holds it exactly. An int or decimal counts as true only above zero: int 1 and
        /// decimal 0.5 give true, and -3 gives false. Every other case gives false, including a
        /// null record, a null descriptor, DBNull, the string "1" and other numeric types such as
        /// double.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool getField_Bool(T entity, CustomEntityFieldDescriptor fd)
        {
            if (fd != null && entity != null) 
            {
                var o = getField(entity, fd);
                if (o != DBNull.Value && o != null) 
                {
                    if (o is bool)
                        return (bool)o;
                    else if (o is string)
                    {
                        bool ret;
                        if (bool.TryParse(o.ToString(), out ret))
                            return ret;
                        else if (TrueValues.Contains((string)o))
                            return true;
                    } 
                    else
                    {
                        if (o is int)
                            return (int)o > 0;
                        else if (o is decimal)
                            return (decimal)o > 0;
                    }
                }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public String getField_Bool(T entity, string fieldName, string trueValue, string falseValue)
        {
            // Maps the bool result to one of two caller-supplied strings, such as "Yes" and "No".
            return getField_Bool(entity, fieldName) ? trueValue : falseValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public String getField_Bool(T entity, CustomEntityFieldDescriptor fd, string trueValue, string falseValue)
        {
            return getField_Bool(entity, fd) ? trueValue : falseValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime getField_DateTime(T entity, string fieldName) => getField_DateTime(entity, getFieldDescriptor(fieldName));

        /// <summary>
        /// Returns a stored DateTime as is, and parses a string with DateTime.TryParse under the
        /// current culture. Null, DBNull, unparsable text and other types such as int all give the
        /// sentinel DateTime.MinValue.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime getField_DateTime(T entity, CustomEntityFieldDescriptor fd)
        {
            if (fd != null && entity != null) 
            {
                object o = getField(entity, fd);
                if (o != DBNull.Value && o != null) 
                {
                    if (o is DateTime)
                        return (DateTime)o;
                    else if (o.GetType() == typeof(String))
                    {
                        DateTime dt;
                        if (DateTime.TryParse(o.ToString(), out dt))
                            return dt;
                    }
                }
            }
            return DateTime.MinValue;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime? getField_DateTimeN(T entity, string fieldName) =>  getField_DateTimeN(entity, getFieldDescriptor(fieldName));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime? getField_DateTimeN(T entity, CustomEntityFieldDescriptor fd)
        {
            // The sentinel from getField_DateTime is turned into null here, so a stored
            // DateTime.MinValue also reads as null.
            DateTime? dt = getField_DateTime(entity, fd);
            if (dt == DateTime.MinValue)
                return null;
            else
                return dt;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public decimal getField_Decimal(T entity, string fieldName) => getField_Decimal(entity, getFieldDescriptor(fieldName));

        /// <summary>
        /// Falls back to 0 whenever the nullable read gives null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public decimal getField_Decimal(T entity, CustomEntityFieldDescriptor fd)
        {
            decimal? ret = getField_DecimalN(entity, fd);
            return (ret != null) ? (decimal)ret : 0m;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public decimal? getField_DecimalN(T entity, string fieldName)
        {
            CustomEntityFieldDescriptor fd = getFieldDescriptor(fieldName);
            return getField_DecimalN(entity, fd);
        }

        /// <summary>
        /// Returns a decimal as stored, widens an int, and parses a string under the current
        /// culture. DBNull, unparsable strings and any other type give null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public decimal? getField_DecimalN(T entity, CustomEntityFieldDescriptor fd)
        {
            decimal? ret = null;
            if (fd != null && entity != null)
            {
                object o = fd.GetValue(entity);
                if (o != null)
                {
                    if (o is decimal)
                    {
                        return (decimal)o;
                    }
                    else if (o is int)
                    {
                        ret = (int)o;
                    }
                    else if (o is string)
                    {
                        decimal d;
                        if (decimal.TryParse((String)o, out d))
                            return d;
                    }
                }
            }
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int getField_Int(T entity, string fieldName) => getField_Int(entity, getFieldDescriptor(fieldName));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int getField_Int(T entity, CustomEntityFieldDescriptor fd)
        {
            // Falls back to 0 whenever the nullable read gives null.
            int? ret = getField_IntN(entity, fd);
            return (ret != null) ? (int)ret : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int? getField_IntN(T entity, string fieldName) => getField_IntN(entity, getFieldDescriptor(fieldName));

        /// <summary>
        /// Returns an int as stored and parses strings with int.TryParse, so "12.0" gives null.
        /// DBNull and other types also give null.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int? getField_IntN(T entity, CustomEntityFieldDescriptor fd)
        {
            int? ret = null;
            if (fd != null && entity != null)
            {
                object o = fd.GetValue(entity);
                if (o != null)
                {
                    if (o is int)
                    {
                        return (int)o;
                    }
                    else if (o is decimal)
                    {
                        // Convert.ToInt32 rounds to the nearest even integer, so 2.5 gives 2 and
                        // 3.5 gives 4. A decimal outside the int range throws OverflowException.
                        ret = Convert.ToInt32((decimal)o);
                    }
                    else if (o is string) 
                    {
                        int i;
                        if (int.TryParse((string)o, out i))
                            return i;
                    }
                }
            }
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PhoneNumber getField_Phone(T entity, string fieldName) => getField_Phone(entity, getFieldDescriptor(fieldName));

        /// <summary>
        /// Reads through the phone descriptor built for the field's table and column, not through
        /// fd itself. It returns null when no phone descriptor exists.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PhoneNumber getField_Phone(T entity, CustomEntityFieldDescriptor fd)
        {
            if (fd != null && entity != null)
            {
                PhoneNumberFieldDescriptor pnfd = getPhoneNumberFieldDescriptor(fd);
                if (pnfd != null)
                    return (PhoneNumber)pnfd.GetValue(entity);
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_String(T entity, string fieldName, string stringFormat = null)
        {
            // "ID" in any letter case is answered from the record itself as a braced GUID string
            // and never goes through a field descriptor. The entity must not be null on this path.
            if (fieldName.Equals("ID", StringComparison.CurrentCultureIgnoreCase))
                return entity.ID.ToString("B");

            return getField_String(entity, getFieldDescriptor(fieldName), stringFormat);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_String(T entity, CustomEntityFieldDescriptor fd, string stringFormat = null)
        {
            // Turns the null from getField_StringN into an empty string, so callers never get null
            // from this overload.
            string value = getField_StringN(entity, fd, stringFormat);
            if (value == null)
                return string.Empty;
            else
                return value;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_StringN(T entity, string fieldName, string stringFormat = null) => getField_StringN(entity, getFieldDescriptor(fieldName), stringFormat);

        /// <summary>
        /// Formats a field value as text, checking its type in a fixed order. A string is returned
        /// as is, except when a phone field is read with the format "number". For any value type
        /// not handled below, o.ToString() is used; DBNull.ToString() gives an empty string. Null
        /// comes back only for a null record, a null descriptor or a null value.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_StringN(T entity, CustomEntityFieldDescriptor fd, string stringFormat = null) 
        {
            bool hasStringFormat = !string.IsNullOrWhiteSpace(stringFormat);
            if (fd != null && entity != null) 
            {
                object o = getField(entity, fd);
                if (o != null)
                {
                    if (o is string && !(fd.ACTFieldType == FieldDataType.Phone && stringFormat == "number"))
                        return (string)o;
                    else if (o is DateTime)
                    {
                        // DateTime.MinValue is the empty-date sentinel and shows as an empty
                        // string, whatever the format.
                        if ((DateTime)o == DateTime.MinValue)
                            return string.Empty;

                        // A caller's format wins. Otherwise a DateTime field gives a sortable
                        // stamp such as "2024-01-05 14:30:00.000"; a Time field gives the
                        // culture's short time and any other field the culture's short date.
                        if (hasStringFormat)
                            return ((DateTime)o).ToString(stringFormat);
                        else if (fd.ACTFieldType == FieldDataType.DateTime)
                            return ((DateTime)o).ToString("yyyy-MM-dd HH:mm:ss.fff");
                        else if (fd.ACTFieldType == FieldDataType.Time)
                            return ((DateTime)o).ToShortTimeString();
                        else
                            return ((DateTime)o).ToShortDateString();
                    }
                    else if (o is decimal)
                    {
                        // A percentage always gets two decimals and a literal percent sign, and
                        // any caller format is ignored: 12.5m gives "12.50%". Other decimals use
                        // the caller's format when one is given, and otherwise fall through to
                        // o.ToString() below.
                        if (fd.ACTFieldType == FieldDataType.Percentage)
                            return ((decimal)o).ToString("0.00'%'");
                        else if (hasStringFormat)
                            return ((decimal)o).ToString(stringFormat);
                    }
                    else if (fd.ACTFieldType == FieldDataType.Phone && stringFormat == "number" && o != null && o is string)
                    {
                        StringBuilder sb = new StringBuilder();
                        string part = (string)o;
                        for (int i = 0; i < part.Length; i++) 
                        {
                            char c = part[i];
                            if (char.IsDigit(c))
                            {
                                sb.Append(c);
                            }
                        }
                        return sb.ToString();
                    }
                    // Covers decimals without a format, bools, ints and any other type, using
                    // their default culture-aware ToString.
                    return o.ToString();
                }
            }
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_StringHTML(T entity, String fieldName, String stringFormat = null) => getField_StringHTML(entity, getFieldDescriptor(fieldName), stringFormat);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_StringHTML(T entity, CustomEntityFieldDescriptor fd, string stringFormat = null) 
        {
            // Newlines are turned into "<br>"; no other HTML conversion happens here.
            string ret = getField_StringN(entity, fd, stringFormat);
            if (!string.IsNullOrEmpty(ret))
            {
                // Environment.NewLine is replaced when it is present. Only when it is absent are
                // the four literal characters backslash, r, backslash, n replaced, because the
                // second pattern is a verbatim string.
                if (ret.Contains(Environment.NewLine))
                {
                    ret = ret.Replace(Environment.NewLine, @"<br>");
                }
                else if (ret.Contains(@"\r\n"))
                {
                    ret = ret.Replace(@"\r\n", @"<br>");
                }
            }
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_String(T entity, string fieldName, bool returnListDescription) => getField_String(entity, getFieldDescriptor(fieldName), returnListDescription);

        /// <summary>
        /// With returnListDescription set, the stored text is looked up in the field's pick list.
        /// The item's Description is returned when it is not blank; otherwise, or when there is no
        /// pick list or no matching item, the stored text is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_String(T entity, CustomEntityFieldDescriptor fd, bool returnListDescription) 
        {
            string ret = getField_String(entity, fd, null);
            if (!string.IsNullOrWhiteSpace(ret) && returnListDescription)
            {
                Act.Framework.PickLists.PickList pl = actfwk.PickLists.GetPickList(fd);
                if (pl != null)
                {
                    Act.Framework.PickLists.PickListItem item = pl.Items.FindByStringValue(ret, true);
                    if (item != null && !string.IsNullOrWhiteSpace(item.Description))
                        return item.Description;
                }
            }
            return ret;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_String_ToUpper(T entity, string fieldName) => getField_String_ToUpper(entity, getFieldDescriptor(fieldName));

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_String_ToUpper(T entity, CustomEntityFieldDescriptor fd)
        {
            // Uses the current culture's upper-casing, and gives an empty string for blank or
            // missing values.
            string ret = getField_String(entity, fd, null);
            if (!string.IsNullOrEmpty(ret))
                return ret.ToUpper();
            else
                return string.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_String_ToLower(T entity, string fieldName) => getField_String_ToLower(entity, getFieldDescriptor(fieldName));


        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_String_ToLower(T entity, CustomEntityFieldDescriptor fd)
        {
            // Uses the current culture's lower-casing, and gives an empty string for blank or
            // missing values.
            string ret = getField_String(entity, fd, null);
            if (!string.IsNullOrEmpty(ret))
                return ret.ToLower();
            else
                return string.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_String_ToInitialCaps(T entity, string fieldName) => getField_String_ToInitialCaps(entity, getFieldDescriptor(fieldName));


        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getField_String_ToInitialCaps(T entity, CustomEntityFieldDescriptor fd)
        {
            // Blank or missing values give an empty string without calling
            // ActLibrary.ToInitialCaps.
            string ret = getField_String(entity, fd, null);
            if (!string.IsNullOrEmpty(ret))
                return ActLibrary.ToInitialCaps(ret);
            else
                return string.Empty;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> getField_MultiSelect(T entity, string fieldName) => getField_MultiSelect(entity, getFieldDescriptor(fieldName));

        // Returns the items of a multi-select field
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<string> getField_MultiSelect(T entity, CustomEntityFieldDescriptor fd)
        {
            List<string> ret;
            string val = getField_String(entity, fd, null);
            if (!string.IsNullOrWhiteSpace(val))
            {
                // Splits on ';', drops empty pieces and trims each item, so "Red; Blue;;Green "
                // gives Red, Blue and Green. A piece made only of spaces is not empty when split,
                // so "a; ;b" keeps an empty string as its middle item.
                ret = new List<string>(val.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                if (ret.Count > 0)
                {
                    for (int i = 0; i < ret.Count; i++)
                        ret[i] = ret[i].Trim();
                }
            }
            else
                ret = new List<string>();

            return ret;
        }

        /// <summary>
        /// Null against a value counts as different, and two nulls count as equal. With
        /// onlyCompareDate, only the calendar dates are compared, so 10:00 and 15:00 on the same
        /// day count as equal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool areValuesDifferent(DateTime? v1, DateTime? v2, bool onlyCompareDate)
        {
            if (v1 == null && v2 != null)
                return true;
            else if (v1 != null && v2 == null)
                return true;
            else if (v1 == null && v2 == null)
                return false;
            else if (onlyCompareDate)
                return v1.Value.Date != v2.Value.Date;
            else
                return v1 != v2;
        }

        /// <summary>
        /// Null against a value counts as different. The lifted != gives false for two nulls and
        /// compares the values otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool areValuesDifferent(int? v1, int? v2)
        {
            if (v1 == null && v2 != null)
                return true;
            else if (v1 != null && v2 == null)
                return true;
            else
                return v1 != v2;
        }

        /// <summary>
        /// Same rule as the int overload: a single null differs, two nulls are equal, and otherwise
        /// the values are compared.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool areValuesDifferent(decimal? v1, decimal? v2)
        {
            if (v1 == null && v2 != null)
                return true;
            else if (v1 != null && v2 == null)
                return true;
            else
                return v1 != v2;
        }
        
        /// <summary>
        /// Uses ordinal, case-sensitive equality, so "abc" and "ABC" differ. Two nulls are equal.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool areValuesDifferent(String v1, String v2)
        {
            if (v1 == null && v2 != null)
                return true;
            else if (v1 != null)
            {
                if (v2 != null)
                    return v1 != v2;
                else
                    return true;
            }
            else
                return false;
        }

        // These set functions all return whether or not the record actually has a field
        // identified, and if it has, whether the value has changed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool setField(T entity, string fieldName, object value, bool onlyIfDifferent = true) => setField(entity, getFieldDescriptor(fieldName), value, onlyIfDifferent);

        /// <summary>
        /// Returns false when nothing was written and true when the value was written. Callers such
        /// as setField_IfDifferent log a change only on true.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool setField(T entity, CustomEntityFieldDescriptor fd, object value, bool onlyIfDifferent = true)
        {
            if (entity == null || fd == null) return false;

            // Empty values are allowed unless the field carries an AllowEmptyFieldAttribute that
            // says otherwise. If reading the attribute throws, allowEmpty stays true.
            bool allowEmpty = true;
            try
            {
                AllowEmptyFieldAttribute allowEmptyAttr = (AllowEmptyFieldAttribute)(fd.Attributes[typeof(AllowEmptyFieldAttribute)]);
                allowEmpty = allowEmptyAttr.AllowEmpty;
            }
            catch { }

            // Only null or an empty ToString counts as empty here, so a value of "  " goes on to
            // the type-specific code.
            bool isEmpty = (value == null || value.ToString() == string.Empty);
            // An empty bit field takes the value from its DefaultFieldValueAttribute instead. If
            // reading that attribute throws, the value stays empty.
            if (fd.ACTFieldType == FieldDataType.Bit && isEmpty)
            {
                try
                {
                    DefaultFieldValueAttribute defaultAttr = (DefaultFieldValueAttribute)(fd.Attributes[typeof(DefaultFieldValueAttribute)]);
                    value = defaultAttr.DefaultValue;
                    isEmpty = false;
                }
                catch { }
            }
            else if ((fd.ACTFieldType == FieldDataType.DateTime || fd.ACTFieldType == FieldDataType.AnnualEvent || fd.ACTFieldType == FieldDataType.Date) &&
                     value is DateTime && (DateTime)value == DateTime.MinValue)
                isEmpty = true;

            // A field that forbids empty values is left untouched. Otherwise, an empty value is
            // skipped when onlyIfDifferent is set and the current display string is already blank;
            // in every other case the field is set to an empty string.
            if (!allowEmpty && isEmpty)
                return false;
            else if (isEmpty)
            {
                string currentValue = getField_String(entity, fd);
                if (onlyIfDifferent && string.IsNullOrWhiteSpace(currentValue))
                {
                    return false;
                }
                else
                {
                    fd.SetValue(entity, string.Empty);
                    return true;
                }
            }

            // All type conversions below work on the trimmed text, unless the value already has
            // the target type.
            string strValue = value.ToString().Trim();
            switch (fd.ACTFieldType)
            {
                case FieldDataType.DateTime:
                case FieldDataType.Date:
                case FieldDataType.AnnualEvent:
                    // A double is read as an OLE Automation date, whose fractional part is the
                    // time of day, so 0.5 means 12:00. Other values go through al.parseDate. A
                    // parse result with no value writes null, which clears the field.
                    DateTime? dtValue = null;
                    if (value is DateTime)
                        dtValue = (DateTime)value;
                    else if (typeof(System.Double) == value.GetType())
                        dtValue = DateTime.FromOADate((Double)value);
                    else
                    {
                        DateTime? parseResult = al.parseDate(strValue);
                        if (parseResult.HasValue)
                            dtValue = parseResult.Value;
                        else
                            dtValue = null;
                    }

                    // The comparison uses dates only, so changing just the time on the same day is
                    // skipped when onlyIfDifferent is set.
                    if (onlyIfDifferent && !areValuesDifferent(getField_DateTimeN(entity, fd), dtValue, true))
                        return false;
                    
                    fd.SetValue(entity, dtValue);
                    
                    return true;
                // The time branch has no difference check and always returns true. Text that
                // al.parseTime cannot read is written as an empty string.
                case FieldDataType.Time:
                    if (value is System.DateTime)
                        fd.SetValue(entity, value);
                    else if (typeof(System.Double) == value.GetType())
                        fd.SetValue(entity, DateTime.FromOADate((double)value));
                    else
                    {
                        DateTime? dtValue1 = al.parseTime(strValue);
                        if (dtValue1 != null)
                            fd.SetValue(entity, dtValue1);
                        else
                            fd.SetValue(entity, string.Empty);
                    }
                    return true;
                // The text is cut to 32 characters, then formatted by al.formatPhone for the
                // country the phone manager derives from the record. This branch always writes and
                // returns true.
                case FieldDataType.Phone:
                    PhoneNumberFieldDescriptor pnfd = getPhoneNumberFieldDescriptor(fd);
                    String countryName = actfwk.PhoneManager.CountryNameFromEntity(entity);
                    if (strValue.Length > 32)
                        strValue = strValue.Substring(0, 32);
                    pnfd.SetValue(entity, al.formatPhone(strValue, countryName, false));
                    return true;
                case FieldDataType.Integer:
                    int? intValue = null;
                    if (value is Int32)
                        intValue = (int)value;
                    else
                    {
                        try
                        {
                            // Strips one leading '$' run and one trailing '%' run, so "$42" gives
                            // 42 and "15%" gives 15. Text such as "1,234" makes Convert.ToInt32
                            // throw, and the digit-collecting fallback below then runs.
                            intValue = Convert.ToInt32(strValue.TrimStart('$').TrimEnd('%'));
                        }
                        catch
                        {
                            // Handle float values sent to a Numeric property
                            var part = "";
                            // The fallback collects digits up to the first '.', dropping
                            // everything else except a '-' before the first digit. "1,234.56" gives
                            // 1234, and "-5.2" gives -5. If no digits are found, the part is empty,
                            // Convert.ToInt32 throws, and the exception leaves this method.
                            for (int i = 0; i < strValue.Length; i++)
                            {
                                char c = strValue[i];
                                if (char.IsDigit(c))
                                    part += c.ToString();
                                else if (c == '-' && part.Length == 0)
                                    part += c.ToString();
                                else if (c == '.')
                                    break;
                            }
                            intValue = Convert.ToInt32(part);
                        }
                    }
                    // The current value is read with getField_IntN, so a stored decimal is rounded
                    // before it is compared.
                    if (onlyIfDifferent && !areValuesDifferent(getField_IntN(entity, fd), intValue))
                        return false;
                    fd.SetValue(entity, intValue);
                    return true;
                // Removes '$' and ',' and any trailing '%' before converting under the current
                // culture, so "$1,250.50" gives 1250.50. Text that still cannot be converted
                // throws FormatException out of this method.
                case FieldDataType.Currency:
                case FieldDataType.Percentage:
                    decimal? decValue = null;
                    if (value is decimal)
                        decValue = (decimal)value;
                    else
                        decValue = Convert.ToDecimal(strValue.Replace(@"$", string.Empty).Replace(",", String.Empty).TrimEnd('%'));
                    if (onlyIfDifferent && !areValuesDifferent(getField_DecimalN(entity, fd), decValue))
                        return false;
                    fd.SetValue(entity, decValue);
                    return true;
                case FieldDataType.Bit:
                    bool boolValue = false;
                    if (value is bool)
                        boolValue = (bool)value;
                    else
                    {
                        // Only "yes", "true", "y" and "1", in any letter case, count as true.
                        // Every other text gives false, including "on".
                        switch (strValue.ToLower())
                        {
                            case "yes":
                            case "true":
                            case "y":
                            case "1":
                                boolValue = true;
                                break;
                        }
                    }
                    // Compares against getField_Bool, so a stored string or number is first turned
                    // into a bool the way that method does it.
                    if (onlyIfDifferent && getField_Bool(entity, fd) == boolValue)
                        return false;
                    fd.SetValue(entity, boolValue);
                    return true;
                case FieldDataType.Text_VariableLength:
                case FieldDataType.Text_FixedLength:
                case FieldDataType.Text_VariableLength_Unlimited:
                case FieldDataType.Text_FixedLength_Unlimited:
                    string str = null;
                    // Text longer than the StringSizeAttribute size is cut to that size: with size
                    // 10, "abcdefghijkl" is stored as "abcdefghij".
                    StringSizeAttribute ssAttr = (StringSizeAttribute)(fd.Attributes[typeof(StringSizeAttribute)]);
                    if (ssAttr.Size < strValue.Length)
                        str = strValue.Substring(0, (int)ssAttr.Size);
                    else
                        str = strValue;
                    // The comparison is against the current display string and is case-sensitive,
                    // so a change in letter case alone still writes.
                    if (onlyIfDifferent && !areValuesDifferent(getField_String(entity, fd), str)) 
                        return false;
                    fd.SetValue(entity, str);
                    return true;
            }
            // Any other field type gets the trimmed text with no difference check and always
            // returns true.
            fd.SetValue(entity, strValue);

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setField_IfFieldBlank(T entity, string fieldName, object value) => setField_IfFieldBlank(entity, getFieldDescriptor(fieldName), value);

        /// <summary>
        /// A field counts as blank when its display string is empty; a bit field holding false
        /// reads as "False" and is therefore not blank. When the field is blank, the value is
        /// written with onlyIfDifferent off.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setField_IfFieldBlank(T entity, CustomEntityFieldDescriptor fd, object value)
        {
            string currentValue = getField_String(entity, fd);
            if (string.IsNullOrEmpty(currentValue))
                setField(entity, fd, value, false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool setField_IfDifferent(T entity, string fieldname, object value, bool notBlank = true, string formatString = null)
        {
            // With notBlank set, a null or whitespace-only value returns false before the field is
            // looked up, so even an unknown field name then gives false instead of an exception.
            if (notBlank && (value == null || String.IsNullOrWhiteSpace(value.ToString())))
                return false;

            CustomEntityFieldDescriptor fd = getFieldDescriptor(fieldname);
            if (fd != null)
            {
                return setField_IfDifferent(entity, fd, value, notBlank, formatString);
            }
            return false;
        }

        /// <summary>
        /// The old display string is captured before the write so the log line can show both the
        /// old and the new value. A line is logged only when setField reports a write, and setField
        /// runs with onlyIfDifferent on. Passing notBlank as false lets blank values clear the
        /// field.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool setField_IfDifferent(T entity, CustomEntityFieldDescriptor fd, object value, bool notBlank = true, string formatString = null)
        {
            if (notBlank && (value == null || String.IsNullOrWhiteSpace(value.ToString())))
                return false;

            if (fd != null)
            {
                string oldValue = getField_String(entity, fd);
                string valueStr = (value != null) ? value.ToString() : "";
                bool ret = setField(entity, fd, value);
                if (ret)
                {
                    Logging.WriteLine(fd.DisplayName + ": Set to '" + valueStr + "' from '" + oldValue + "'", null, true, false, false, null);
                }
                return ret;
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeleteEntity(T record)
        {
            // The thread culture is switched to en-AU only for the delete call and then set back
            // to the culture it had before.
            CultureInfo c = new CultureInfo(@"en-AU");
            CultureInfo oldC = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = c;
            manager.DeleteCustomEntity(record);
            Thread.CurrentThread.CurrentCulture = oldC;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DeleteTable()
        {
            // Deletes the whole table definition when a descriptor is held. This instance keeps
            // its ed and manager values afterwards.
            if (ed != null)
                actfwk.CustomEntities.DeleteCustomEntity(ed);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public String nextNumber(string _FieldName, string _Prefix, char _PadChar, int _PadLength, int _InitialValue)
        {
            CustomEntityFieldDescriptor _Field = getFieldDescriptor(_FieldName);
            return nextNumber(_Field, _Prefix, _PadChar, _PadLength, _InitialValue);
        }

        /// <summary>
        /// Builds the next sequence value as the prefix plus a padded number that is one more than
        /// the highest number already in use, or _InitialValue if that is higher. With prefix
        /// "INV-", pad '0', length 5, initial 1 and existing values "INV-00041" and "INV-00007",
        /// the result is "INV-00042". PadLeft never shortens, so 123456 at length 5 stays "123456".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public String nextNumber(CustomEntityFieldDescriptor _Field, string _Prefix, char _PadChar, int _PadLength, int _InitialValue)
        {
            int counter = _InitialValue;
            if (_Field == null)
                throw new Exception(string.Concat(ed.DisplayName, ": numbering field '", _Field?.DisplayName, "' not found."));

            // Records are read sorted descending by the numbering field, so an integer field gives
            // its highest number first.
            SortCriteria[] scs = new SortCriteria[] { new SortCriteria(_Field, ListSortDirection.Descending) };
            CustomEntityList<T> customEntities = manager.GetCustomEntities(scs);
            if (customEntities.Count > 0)
            {
                int number = counter;
                foreach (T ce in customEntities)
                {
                    String s = getField_String(ce, _Field);
                    // A value is skipped when it is blank, lacks the prefix, ends right after the
                    // prefix, or does not have a digit straight after the prefix.
                    if (string.IsNullOrEmpty(s) || !s.StartsWith(_Prefix) || s.Length <= _Prefix.Length || !char.IsDigit(s[_Prefix.Length]))
                        continue;

                    string digits = s;
                    if (_Prefix != string.Empty)
                        digits = digits.Substring(_Prefix.Length);

                    string part = string.Empty;
                    // Keeps the digits and dots from anywhere in the remainder, so "12a3" gives
                    // "123". A dot makes int.TryParse fail, so "12.5" is ignored.
                    for (int i = 0; i < digits.Length; i++)
                    {
                        char c = digits[i];
                        if (char.IsDigit(c) || c == '.')
                            part += c.ToString();
                    }

                    if (int.TryParse(part, out number))
                    {
                        // The counter only rises. Smaller numbers leave it unchanged, and a match
                        // of 41 makes it 42.
                        if (number >= counter)
                            counter = number + 1;
                        // Only an integer field sorts numerically, so only there does the scan
                        // stop at the first parsable value; other fields are scanned in full.
                        if (_Field.ACTFieldType == FieldDataType.Integer)
                            break;
                    }
                }
            }
            // The counter is formatted without culture-specific grouping and left-padded with
            // _PadChar up to _PadLength characters.
            string ret = String.Format("{0}{1}", _Prefix, counter.ToString().PadLeft(_PadLength, _PadChar));
            return ret;
        }
    }
}
