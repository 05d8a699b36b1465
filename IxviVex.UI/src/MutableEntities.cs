/*
 * Wraps an Act.Framework session (held in ac and actfwk) with helpers for contacts, opportunities,
 * opportunity products, companies and groups. The helpers resolve field descriptors, then read,
 * convert, compare and write entity field values through them. Calls that take a name first
 * resolve a descriptor, either from the entity's runtime type or from the recordType chosen at
 * construction, and then delegate to the overload that takes the descriptor. Typed getters go
 * through getField or the descriptor's GetValue and turn missing or unparsable values into
 * defaults such as false, 0, DateTime.MinValue, Guid.Empty or an empty string. The class also
 * creates custom fields for recordType, finds user and team accessors, and reloads generic entity
 * lists as typed lists by ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Act.Framework;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Entities;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.Lookups;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using Act.Framework.PickLists;
using Act.Framework.Phones;
using Act.Framework.Users;
using Act.Shared.Collections;

namespace IxviVex
{
    public partial class MutableEntities
    {
        /// <summary>
        /// Library wrapper supplied by the constructors; it is used here for its framework session,
        /// its pick-list helper and its user lookup.
        /// </summary>
        internal ActLibrary ac;

        /// <summary>
        /// Framework session taken from ac at construction; every manager call (Contacts,
        /// Opportunities, Companies, Groups, Fields, PickLists, Histories and so on) goes through
        /// it.
        /// </summary>
        internal Act.Framework.ActFramework actfwk;

        /// <summary>
        /// Lower-case words that getField_Bool accepts as true when a string is not a plain
        /// True/False; List.Contains is case-sensitive, so "y" counts as true but "Y" does not.
        /// </summary>
        private System.Collections.Generic.List<string> TrueValues;

        /// <summary>
        /// Record type used by every overload that resolves a field by name alone, by GetFieldNames
        /// and GetPrimaryFieldDescriptors, and by the addField methods; only the two-argument
        /// constructor sets it.
        /// </summary>
        public Act.Framework.RecordType recordType { get; private set; }

        /// <summary>
        /// Builds a helper without a record type, so recordType keeps its default value; suited to
        /// the calls that take an entity or a RecordType explicitly.
        /// </summary>
        public MutableEntities(ActLibrary actlibrary)
        {
            TrueValues = new List<string> { "t", "true", "on", "1", "checked", "yes", "y" };

            ac = actlibrary;

            this.actfwk = ac.actfwk;
        }

        /// <summary>
        /// Builds a helper bound to one record type, which the name-only lookups, the primary-field
        /// check and the field-creation methods depend on.
        /// </summary>
        public MutableEntities(ActLibrary actlibrary, Act.Framework.RecordType rt)
        {
            TrueValues = new List<string> { "t", "true", "on", "1", "checked", "yes", "y" };

            ac = actlibrary;
            actfwk = ac.actfwk;

            recordType = rt;
        }

        /// <summary>
        /// Returns a criteria column object for a field name
        /// </summary>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public Act.Framework.Lookups.CriteriaColumn GetCriteriaColumn(string fieldName)
        {
            // Resolves the name against recordType rather than an entity, so an unknown name
            // throws from getFieldDescriptor before the Lookups manager is asked.
            return GetCriteriaColumn(getFieldDescriptor(fieldName));
        }

        /// <summary>
        /// Returns a criteria column object for a field descriptor
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        public Act.Framework.Lookups.CriteriaColumn GetCriteriaColumn(Act.Framework.MutableEntities.MutableEntityFieldDescriptor field)
        {
            // Passes the descriptor straight to the Lookups manager, so a descriptor of any record
            // type can be used here whatever recordType is.
            return actfwk.Lookups.GetCriteriaColumn(field);
        }

        /// <summary>
        /// Returns a list of the friendly names of all the fields for this entity type
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.List<string> GetFieldNames()
        {
            var result = new List<string>();
            // Takes every descriptor of recordType; blank display names are dropped, duplicates
            // are kept, and the list is sorted with the default string comparer.
            var fields = getFieldDescriptors(recordType);

            foreach (var field in fields)
            {
                if (!string.IsNullOrWhiteSpace(field.DisplayName)) result.Add(field.DisplayName);
            }

            if (result.Count > 0)
            {
                result.Sort();
            }

            return result;
        }

        /// <summary>
        /// Chooses the RecordType from the runtime class of ExampleRecord and defers to the
        /// RecordType overload. Only Contact, Opportunity, OpportunityProduct, Company and Group
        /// are handled; anything else, including null, throws with the type name or "null" and the
        /// field name in the message.
        /// </summary>
        public MutableEntityFieldDescriptor getFieldDescriptor(MutableEntity ExampleRecord, string fieldName)
        {
            Act.Framework.MutableEntities.MutableEntityFieldDescriptor retVal = null;

            if (ExampleRecord is Contact)
            {
                retVal = this.getFieldDescriptor(Act.Framework.RecordType.Contact, fieldName);
            }
            else if (ExampleRecord is Opportunity)
            {
                retVal = this.getFieldDescriptor(Act.Framework.RecordType.Opportunity, fieldName);
            }
            else if (ExampleRecord is OpportunityProduct)
            {
                retVal = this.getFieldDescriptor(Act.Framework.RecordType.OpportunityProduct, fieldName);
            }
            else if (ExampleRecord is Company)
            {
                retVal = this.getFieldDescriptor(Act.Framework.RecordType.Company, fieldName);
            }
            else if (ExampleRecord is Group)
            {
                retVal = this.getFieldDescriptor(Act.Framework.RecordType.Group, fieldName);
            }
            else { throw new Exception("getFieldDescriptor: Unknown type " + (ExampleRecord == null ? "null" : ExampleRecord.GetType().ToString()) + ". Point 1. Field: " + fieldName); }

            return retVal;
        }

        public MutableEntityFieldDescriptor getFieldDescriptor(string recordTypeName, string fieldName)
        {
            // Converts the type name first, so the mapping rules of GetRecordType decide which
            // record type the field is looked up in.
            var record = this.GetRecordType(recordTypeName);
            return this.getFieldDescriptor(record, fieldName);
        }

        /// <summary>
        /// Maps an exact, case-sensitive name to a RecordType: "Contact", "Opportunity", "Company"
        /// and "Group" are recognised, and every other string, including "contact",
        /// "OpportunityProduct", an empty string or null, yields Contact.
        /// </summary>
        public Act.Framework.RecordType GetRecordType(string recordTypeName)
        {
            string test = recordTypeName;

            Act.Framework.RecordType retVal = Act.Framework.RecordType.Contact;

            if (test == "Contact") retVal = Act.Framework.RecordType.Contact;
            else if (test == "Opportunity") retVal = Act.Framework.RecordType.Opportunity;
            else if (test == "Company") retVal = Act.Framework.RecordType.Company;
            else if (test == "Group") retVal = Act.Framework.RecordType.Group;
            else
            {
                retVal = Act.Framework.RecordType.Contact;
            }

            return retVal;
        }

        /// <summary>
        /// Resolves a descriptor in two stages: first the type's own manager is asked by column
        /// name or by alias, with any exception treated as not found; then the full descriptor list
        /// is scanned for a matching display name. If both stages fail an exception is thrown, so
        /// this method never returns null.
        /// </summary>
        public MutableEntityFieldDescriptor getFieldDescriptor(Act.Framework.RecordType rt, string fieldName)
        {
            MutableEntityFieldDescriptor foundFieldDescriptor = null;

            // A name counts as a column name only when it contains "CustomValueTable." and its
            // second character is upper case; any other name uses the alias lookup. A null
            // fieldName throws here, outside the try block.
            bool isColumnName = fieldName.IndexOf("CustomValueTable.") > -1 && char.IsUpper(fieldName[1]);

            try
            {
                // first try and get the field from the manager of the record type
                switch (rt)
                {
                    case RecordType.Contact:
                        {
                            // Contact aliases are looked up with a "C_" prefix, so "Status" asks
                            // for the alias "C_Status"; the other record types pass the name
                            // unchanged.
                            if (isColumnName) foundFieldDescriptor = this.actfwk.Contacts.GetContactFieldDescriptor(fieldName, FieldNameType.Column);
                            else foundFieldDescriptor = this.actfwk.Contacts.GetContactFieldDescriptor("C_" + fieldName, FieldNameType.Alias);
                            break;
                        }
                    case RecordType.Opportunity:
                        {
                            if (isColumnName) foundFieldDescriptor = (MutableEntityFieldDescriptor)this.actfwk.Opportunities.GetOpportunityFieldDescriptor(fieldName, FieldNameType.Column);
                            else foundFieldDescriptor = (MutableEntityFieldDescriptor)this.actfwk.Opportunities.GetOpportunityFieldDescriptor(fieldName, FieldNameType.Alias);
                            break;
                        }
                    case RecordType.OpportunityProduct:
                        {
                            if (isColumnName) foundFieldDescriptor = (MutableEntityFieldDescriptor)this.actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptor(fieldName, FieldNameType.Column);
                            else foundFieldDescriptor = (MutableEntityFieldDescriptor)this.actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptor(fieldName, FieldNameType.Alias);
                            break;
                        }
                    case RecordType.Company:
                        {
                            if (isColumnName) foundFieldDescriptor = (MutableEntityFieldDescriptor)this.actfwk.Companies.GetCompanyFieldDescriptor(fieldName, FieldNameType.Column);
                            else foundFieldDescriptor = (MutableEntityFieldDescriptor)this.actfwk.Companies.GetCompanyFieldDescriptor(fieldName, FieldNameType.Alias);
                            break;
                        }
                    case RecordType.Group:
                        {
                            if (isColumnName) foundFieldDescriptor = (MutableEntityFieldDescriptor)this.actfwk.Groups.GetGroupFieldDescriptor(fieldName, FieldNameType.Column);
                            else foundFieldDescriptor = (MutableEntityFieldDescriptor)this.actfwk.Groups.GetGroupFieldDescriptor(fieldName, FieldNameType.Alias);
                            break;
                        }
                }
            }
            catch (Exception)
            {
                // not found by name, search the field list below
            }

            // stop if found
            if (foundFieldDescriptor != null) return foundFieldDescriptor;

            // Fallback scan over every descriptor of the type, so friendly display names, such as
            // those returned by GetFieldNames, also resolve.
            MutableEntityFieldDescriptor[] fields = getFieldDescriptors(rt);

            // A null list means the record type has no case in getFieldDescriptors.
            if (fields == null) throw new NullReferenceException("Field descriptors could not be loaded for the record type.");

            for (int i = 0; i < fields.Length; i++)
            {
                var field = fields[i];

                // The display name is compared ignoring case under the invariant culture; if
                // display names repeat, the first in the manager's order wins.
                if (field != null && fieldName.Equals(field.DisplayName, StringComparison.InvariantCultureIgnoreCase))
                {
                    return field;
                }
            }

            // Reached only when both the manager lookup and the display-name scan have failed.
            throw new Exception(string.Format("fieldName {1} does not exist for the type {0}.", recordType, fieldName));
        }

        /// <summary>
        /// Resolves against recordType, so an instance built with the one-argument constructor
        /// looks names up in whatever type that default value selects.
        /// </summary>
        public MutableEntityFieldDescriptor getFieldDescriptor(string fieldName)
        {
            return getFieldDescriptor(recordType, fieldName);
        }

        public Act.Framework.Phones.PhoneNumberFieldDescriptor getPhoneNumberFieldDescriptor(MutableEntityFieldDescriptor fd)
        {
            // Phone descriptors are keyed by the ordinary descriptor's "TableName.ColumnName"; fd
            // must not be null.
            return this.ac.actfwk.PhoneManager.GetPhoneNumberFieldDescriptor(string.Format("{0}.{1}", fd.TableName, fd.ColumnName));
        }

        /// <summary>
        /// Returns the fields of this record type that belong to an address template
        /// </summary>
        /// <param name="addressTemplate"></param>
        /// <returns></returns>
        public Act.Framework.Database.FieldDescriptor[] getAddressFields(Act.Framework.Database.AddressTemplate addressTemplate)
        {
            return getAddressFields(this.recordType, addressTemplate);
        }

        /// <summary>
        /// Returns the fields of a record type that belong to an address template
        /// </summary>
        /// <param name="entityType"></param>
        /// <param name="addressTemplate"></param>
        /// <returns></returns>
        public Act.Framework.Database.FieldDescriptor[] getAddressFields(Act.Framework.RecordType entityType, Act.Framework.Database.AddressTemplate addressTemplate)
        {
            List<FieldDescriptor> result = new List<FieldDescriptor>();
            // Takes every field of the type from the Fields manager and keeps those whose
            // VirtualTypeID equals the template's ID; if the check throws for a field, that field
            // is skipped and the search goes on.
            Act.Framework.Database.FieldDescriptorCollection fields = this.ac.actfwk.Fields.GetFields(entityType);

            foreach (FieldDescriptor fd in fields)
            {
                try
                {
                    if (fd.VirtualTypeID == addressTemplate.ID)
                    {
                        result.Add(fd);
                    }
                }
                catch
                {
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Returns the field descriptors for a record type
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private MutableEntityFieldDescriptor[] getFieldDescriptors(Act.Framework.RecordType type)
        {
            MutableEntityFieldDescriptor[] fields = null;
            RecordType rt = type;

            // Returns the manager's full descriptor list for the type; a type without a case here
            // yields null, which getFieldDescriptor turns into an exception.
            switch (rt)
            {
                case Act.Framework.RecordType.Contact:
                    {
                        fields = this.actfwk.Contacts.GetContactFieldDescriptors();
                        break;
                    }
                case Act.Framework.RecordType.Opportunity:
                    {
                        fields = this.actfwk.Opportunities.GetMutableEntityFieldDescriptors();
                        break;
                    }
                case Act.Framework.RecordType.OpportunityProduct:
                    {
                        fields = this.actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptors();
                        break;
                    }
                case Act.Framework.RecordType.Company:
                    {
                        fields = this.actfwk.Companies.GetCompanyFieldDescriptors();
                        break;
                    }
                case Act.Framework.RecordType.Group:
                    {
                        fields = this.actfwk.Groups.GetGroupFieldDescriptors();
                        break;
                    }
            }

            return fields;
        }

        /// <summary>
        /// Returns the field descriptors of the given data types for this record type
        /// </summary>
        /// <param name="fieldDataTypes"></param>
        /// <returns></returns>
        public MutableEntityFieldDescriptor[] getFieldDescriptors(Act.Framework.Database.FieldDataType[] fieldDataTypes)
        {
            MutableEntityFieldDescriptor[] fields = null;
            RecordType rt = this.recordType;

            // Same dispatch as the private overload but on recordType, passing the data-type
            // filter on to each manager; other record types return null.
            switch (rt)
            {
                case Act.Framework.RecordType.Contact:
                    {
                        fields = this.actfwk.Contacts.GetContactFieldDescriptors(fieldDataTypes);
                        break;
                    }
                case Act.Framework.RecordType.Opportunity:
                    {
                        fields = this.actfwk.Opportunities.GetOpportunityFieldDescriptors(fieldDataTypes);
                        break;
                    }
                case Act.Framework.RecordType.OpportunityProduct:
                    {
                        fields = this.actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptors(fieldDataTypes);
                        break;
                    }
                case Act.Framework.RecordType.Company:
                    {
                        fields = this.actfwk.Companies.GetCompanyFieldDescriptors(fieldDataTypes);
                        break;
                    }
                case Act.Framework.RecordType.Group:
                    {
                        fields = this.actfwk.Groups.GetGroupFieldDescriptors(fieldDataTypes);
                        break;
                    }
            }

            return fields;
        }

        public MutableEntityFieldDescriptor[] GetPrimaryFieldDescriptors()
        {
            MutableEntityFieldDescriptor[] fields = null;

            RecordType rt = this.recordType;

            // Primary descriptors come from the manager of recordType; the default case leaves the
            // result null.
            switch (rt)
            {
                case Act.Framework.RecordType.Contact:
                    {
                        fields = this.actfwk.Contacts.GetPrimaryFieldDescriptors();
                        break;
                    }
                case Act.Framework.RecordType.Opportunity:
                    {
                        fields = this.actfwk.Opportunities.GetPrimaryFieldDescriptors();
                        break;
                    }
                case Act.Framework.RecordType.OpportunityProduct:
                    {
                        fields = this.actfwk.Products.OpportunityProductManager.GetPrimaryFieldDescriptors();
                        break;
                    }
                case Act.Framework.RecordType.Company:
                    {
                        fields = this.actfwk.Companies.GetPrimaryFieldDescriptors();
                        break;
                    }
                case Act.Framework.RecordType.Group:
                    {
                        fields = this.actfwk.Groups.GetPrimaryFieldDescriptors();
                        break;
                    }
                default:
                    {
                        break;
                    }
            }

            return fields;
        }

        /// <summary>
        /// Get the field descriptor by looking for starts with.
        /// </summary>
        /// <param name="columnName"></param>
        /// <returns></returns>
        public ContactFieldDescriptor getFieldDescriptor_ColumnName_StartsWith(string columnName)
        {
            Act.Framework.MutableEntities.MutableEntityFieldDescriptor[] fields = null;
            
            int counter = 0;
            ContactFieldDescriptor fld;
            bool isMatch = false;
            ContactFieldDescriptor result = null;

            // Scans the descriptors of recordType in order and returns the first whose ColumnName
            // starts with columnName, ignoring case. Each descriptor is cast to
            // ContactFieldDescriptor, so the record type must yield contact descriptors. An empty
            // columnName matches the first descriptor.
            fields = this.getFieldDescriptors(this.recordType);

            while (counter < fields.Length)
            {
                fld = (ContactFieldDescriptor)fields[counter];

                isMatch = fld.ColumnName.StartsWith(columnName, StringComparison.InvariantCultureIgnoreCase);
                if (isMatch)
                {
                    result = fld;
                    break;
                }
                else {
                    counter++;
                }
            }

            if (result == null)
            {
                // No match, including an empty descriptor list, ends in this exception rather than
                // a null result.
                throw new Exception(string.Format("Column Name could not be found: {0}", columnName));
            } else return result;
        }

        public bool FieldExists(string fieldName)
        {
            try
            {
                // getFieldDescriptor throws instead of returning null, so any exception, including
                // one for a null name, is read as false; the name resolves against recordType.
                return this.getFieldDescriptor(fieldName) != null;
            }
            catch
            {
                return false;
            }
        }

        public object getField(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // Raw value as the descriptor reads it, which may be null, DBNull or any boxed type;
            // the typed getters below convert it.
            return fd.GetValue(entity);
        }

        public object getField(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            // Resolves the descriptor from the entity's runtime type rather than recordType, so
            // this works on an instance built without a record type.
            var fd = getFieldDescriptor(entity, fieldName);
            return fd.GetValue(entity);
        }

        public Boolean getField_Bool(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            return getField_Bool(entity, getFieldDescriptor(entity, fieldName));
        }

        /// <summary>
        /// Converts the raw value to bool. A null descriptor, null entity, null or DBNull give
        /// false; a bool is returned as it is; strings go through bool.TryParse and then
        /// TrueValues; int and decimal count only when greater than zero; any other type gives
        /// false.
        /// </summary>
        public Boolean getField_Bool(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            Boolean retVal = false;

            if (fd != null && entity != null)
            {
                object val = getField(entity, fd);

                if (val != null && val != DBNull.Value)
                {
                    if (val is bool)
                    {
                        retVal = (bool)val;
                    }
                    else if (val is string)
                    {
                        bool parsed;

                        // bool.TryParse accepts "True" or "false" in any case; other text falls
                        // back to the case-sensitive TrueValues check, so "yes" is true, "Yes" is
                        // false and "0" is false.
                        if (bool.TryParse(val.ToString(), out parsed)) retVal = parsed;
                        else retVal = TrueValues.Contains((string)val);
                    }
                    else if (val is int)
                    {
                        int v = (int)val;

                        // Only positive numbers count: -1 and 0 are false, 1 is true.
                        retVal = v > 0;
                    }
                    else if (val is decimal)
                    {
                        decimal v = (decimal)val;

                        retVal = v > 0;
                    }
                }
            }

            return retVal;
        }

        public string getField_Bool(Act.Framework.MutableEntities.MutableEntity entity, string fieldName, string trueValue, string falseValue)
        {
            // Maps the bool result to caller-chosen text, for example "Yes" and "No"; the name
            // resolves from the entity's type.
            return getField_Bool(entity, fieldName) ? trueValue : falseValue;
        }

        public string getField_Bool(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd, string trueValue, string falseValue)
        {
            return getField_Bool(entity, fd) ? trueValue : falseValue;
        }

        public DateTime getField_DateTime(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            // Resolves the name against recordType, unlike the bool and decimal overloads, which
            // use the entity's type.
            return getField_DateTime(entity, this.getFieldDescriptor(fieldName));
        }

        public DateTime getField_DateTime(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // DateTime.MinValue is the no-value marker, returned for a null descriptor, null
            // entity, null or DBNull, unparsable text or any type other than DateTime.
            DateTime retVal = DateTime.MinValue;

            if (fd != null && entity != null)
            {
                object val = getField(entity, fd);

                if (val != null && val != DBNull.Value)
                {
                    // Text is parsed with DateTime.TryParse under the current culture; on failure
                    // val stays a string and the MinValue default is kept.
                    if (val.GetType() == typeof(String))
                    {
                        DateTime a;
                        if (DateTime.TryParse(val.ToString(), out a))
                            val = a;
                    }

                    if (val is DateTime)
                    {
                        retVal = (DateTime)val;
                    }
                }
            }
            
            return retVal;
        }

        public DateTime? getField_DateTimeN(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            return getField_DateTimeN(entity, getFieldDescriptor(fieldName));
        }

        public DateTime? getField_DateTimeN(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // Turns the MinValue marker into null, so a stored value that really is
            // DateTime.MinValue also reads as null.
            var date = getField_DateTime(entity, fd);
            if (date == DateTime.MinValue) return null;
            return date;
        }

        public decimal getField_Decimal(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            return getField_Decimal(entity, getFieldDescriptor(entity, fieldName));
        }

        public decimal getField_Decimal(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // A missing or unparsable value becomes 0, so a stored zero and no value look the same
            // here; getField_DecimalN keeps them apart.
            var retVal = getField_DecimalN(entity, fd);
            var hasValue = retVal.HasValue;

            return hasValue ? retVal.Value : 0;
        }

        public decimal? getField_DecimalN(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            MutableEntityFieldDescriptor fd = this.getFieldDescriptor(entity, fieldName);
            
            return this.getField_DecimalN(entity, fd);
        }

        public decimal? getField_DecimalN(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // Converts decimal and int directly; strings use decimal.TryParse under the current
            // culture; anything else, such as DBNull, double or unparsable text, yields null.
            if (fd != null)
            {
                if (entity != null)
                {
                    var val = fd.GetValue(entity);

                    if (val != null)
                    {
                        if (val is decimal)
                            return (decimal)val;
                        else if (val is int)
                            return (decimal)(int)val;
                        else if (val is string)
                        {
                            decimal d;
                            if (decimal.TryParse((string)val, out d))
                                return d;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Get  Guid, checks to see if field value is id. if so returns the guid, otheriwse if the string format is not null, user the format to retrieve a guid.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public Guid getField_Guid(Act.Framework.MutableEntities.MutableEntity entity, string fieldName, string stringFormat = null)
        {
            Guid retVal;

            // The pseudo-field "ID", in any case, returns the entity's own ID without a descriptor
            // lookup; other names resolve against recordType.
            if (fieldName.Equals("ID", StringComparison.CurrentCultureIgnoreCase))
            {
                retVal = entity.ID;
            } else retVal = getField_Guid(entity, this.getFieldDescriptor(fieldName), stringFormat);

            return retVal;
        }

        public Guid getField_Guid(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null)
        {
            Guid retVal;
            string value = null;

            // Reads the value as text through getField_StringN, passing stringFormat on, and then
            // parses that text into a Guid.
            value = getField_StringN(entity, fd, stringFormat);
                    
            if (value == null)
            {
                retVal = Guid.Empty;
            }
            else
            {
                try
                {
                    // The Guid constructor accepts the usual text layouts, such as 32 hex digits
                    // with or without hyphens, braces or parentheses; anything else throws and is
                    // caught as Guid.Empty.
                    retVal = new Guid(value);
                }
                catch
                {
                    retVal = Guid.Empty;
                }
            }
         
            return retVal;
        }

        public int getField_Int(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            return getField_Int(entity, getFieldDescriptor(fieldName));
        }

        public int getField_Int(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // Returns 0 when getField_IntN finds no value.
            var val = getField_IntN(entity, fd);
            var hasValue = val.HasValue;

            return hasValue ? val.Value : 0;
        }

        public int? getField_IntN(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            return getField_IntN(entity, getFieldDescriptor(fieldName));
        }

        /// <summary>
        /// Converts int directly and decimal with Convert.ToInt32, which rounds to the nearest
        /// integer with halves going to the even neighbour (2.5 gives 2, 3.5 gives 4) and throws
        /// OverflowException outside the Int32 range. Strings use int.TryParse, so "12.0" yields
        /// null.
        /// </summary>
        public int? getField_IntN(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            if (fd != null)
            {
                if (entity != null)
                {
                    var val = fd.GetValue(entity);

                    if (val != null)
                    {
                        if (val is int) return (int)val;
                        else if (val is decimal)
                            return Convert.ToInt32((decimal)val);
                        else if (val is string)
                        {
                            int d;
                            if (int.TryParse((string)val, out d))
                                return d;
                        }
                    }
                }
            }

            return null;
        }

        public Act.Framework.Phones.PhoneNumber getField_Phone(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            return getField_Phone(entity, getFieldDescriptor(fieldName));
        }

        public Act.Framework.Phones.PhoneNumber getField_Phone(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // Swaps the ordinary descriptor for its phone descriptor and reads through that,
            // casting to PhoneNumber; a null descriptor, entity or phone descriptor gives null.
            Act.Framework.Phones.PhoneNumberFieldDescriptor phonefd = null;

            if (fd != null && entity != null)
            {
                phonefd = getPhoneNumberFieldDescriptor(fd);
            }

            if (phonefd != null)
            {
                return (Act.Framework.Phones.PhoneNumber)phonefd.GetValue(entity);
            }

            return null;
        }

        public string getField_String(Act.Framework.MutableEntities.MutableEntity entity, string fieldName, string stringFormat = null, string emptyValue = "")
        {
            string retVal;

            // "ID", in any case, returns the entity ID in the "B" format: 32 hex digits in
            // hyphenated groups inside braces. Other names resolve from the entity's type.
            if (fieldName.Equals("ID", StringComparison.CurrentCultureIgnoreCase))
            {
                retVal = entity.ID.ToString("B");
            }
            else retVal = getField_String(entity, this.getFieldDescriptor(entity, fieldName), stringFormat, emptyValue);

            return retVal;
        }

        public string getField_String(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null, string emptyValue = "")
        {
            string retVal;

            // Like getField_StringN, but null, empty or whitespace-only text is replaced by
            // emptyValue, so with the default emptyValue the result is never null.
            retVal = getField_StringN(entity, fd, stringFormat);

            if (string.IsNullOrWhiteSpace(retVal))
            {
                retVal = emptyValue;
            }

            return retVal;
        }

        public string getField_StringN(Act.Framework.MutableEntities.MutableEntity entity, string fieldName, string stringFormat = null)
        {
            return getField_StringN(entity, this.getFieldDescriptor(fieldName), stringFormat);
        }

        public string getField_StringN(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null)
        {
            // Formats the raw value as text. Strings come back untouched even when a format is
            // given, and a null descriptor, entity or value gives null.
            bool hasFormat = !string.IsNullOrWhiteSpace(stringFormat);

            if (fd == null || entity == null)
            {
                return null;
            }

            object val = getField(entity, fd);

            if (val == null)
            {
                return null;
            }

            string sVal;
            
            if (val is string)
            {
                return (string)val;
            }

            if (val is DateTime)
            {
                DateTime dVal = (DateTime)val;

                // MinValue is the no-value marker, so it prints as empty text rather than as a
                // year-one date.
                if (dVal == DateTime.MinValue)
                {
                    return "";
                }

                // For dates a caller format wins; otherwise the field's Act type picks the layout:
                // DateTime fields use "M/d/yyyy h:mm tt" (a 14:05 time prints as 2:05 PM), Time
                // fields use the short time and all others the short date, both in the current
                // culture.
                if (hasFormat)
                {
                    sVal = dVal.ToString(stringFormat);
                }
                else if (fd.ACTFieldType == FieldDataType.DateTime)
                {
                    sVal = dVal.ToString("M/d/yyyy h:mm tt");
                }
                else if (fd.ACTFieldType == FieldDataType.Time)
                {
                    sVal = dVal.ToShortTimeString();
                }
                else
                {
                    sVal = dVal.ToShortDateString();
                }
            }
            else if (val is decimal)
            {
                decimal dVal = (decimal)val;

                // Currency fields always use "N" and ignore stringFormat: 1234.5 prints as
                // 1,234.50 in a culture with comma grouping and two decimals.
                if (fd.ACTFieldType == FieldDataType.Currency)
                {
                    sVal = dVal.ToString("N");
                }
                else if (hasFormat)
                {
                    sVal = dVal.ToString(stringFormat);
                }
                else
                {
                    sVal = val.ToString();
                }
            }
            else
            {
                // Any other type, such as int or bool, uses its plain ToString, and stringFormat
                // is not applied.
                sVal = val.ToString();
            }

            return sVal;
        }

        public string getField_StringHTML(Act.Framework.MutableEntities.MutableEntity entity, string fieldName, string stringFormat = null)
        {
            return getField_StringHTML(entity, this.getFieldDescriptor(fieldName), stringFormat);
        }

        public string getField_StringHTML(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null)
        {
            // Replaces line breaks with <br>: if the text contains Environment.NewLine, only those
            // are replaced, otherwise bare "\n" is. With a "\r\n" newline, text that holds both
            // forms keeps its bare "\n" breaks. Null or empty text is returned unchanged.
            string stringN = getField_StringN(entity, fd, stringFormat);
            string clean = stringN;

            if (!string.IsNullOrEmpty(stringN))
            {
                if (stringN.Contains(Environment.NewLine))
                {
                    clean = stringN.Replace(Environment.NewLine, "<br>");
                }
                else if (stringN.Contains("\n"))
                {
                    clean = stringN.Replace("\n", "<br>");
                }
            }

            return clean;
        }

        public string getField_String(Act.Framework.MutableEntities.MutableEntity entity, string fieldName, bool returnListDescription)
        {
            return getField_String(entity, this.getFieldDescriptor(fieldName), returnListDescription);
        }

        public string getField_String(Act.Framework.MutableEntities.MutableEntity entity,
            MutableEntityFieldDescriptor fd,
            bool returnListDescription)
        {
            // Reads the text with default formatting; when asked and the text is non-blank, it
            // looks the text up in the field's pick list. The item's Description replaces the text
            // only when an item is found and its description is non-blank.
            string retVal = getField_String(entity, fd);

            if (!string.IsNullOrWhiteSpace(retVal) && returnListDescription)
            {
                // The descriptor is cast to DBFieldDescriptor for the pick-list manager.
                Act.Framework.PickLists.PickList pl = actfwk.PickLists.GetPickList((Act.Framework.ComponentModel.DBFieldDescriptor)fd);

                if (pl != null)
                {
                    Act.Framework.PickLists.PickListItem item = pl.Items.FindByStringValue(retVal, true);
                    if (item != null && !string.IsNullOrWhiteSpace(item.Description))
                    {
                        retVal = item.Description;
                    }
                }
            }

            return retVal;
        }

        public string getField_String_ToUpper(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            return getField_String_ToUpper(entity, getFieldDescriptor(fieldName));
        }

        public string getField_String_ToUpper(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // Upper-cases with the current culture's rules; a blank field gives an empty string.
            string temp = getField_String(entity, fd);
            string retVal;
            
            if (!string.IsNullOrEmpty(temp))
            {
                retVal = temp.ToUpper();
            }
            else
            {
                retVal = string.Empty;
            }

            return retVal;
        }

        public string getField_String_ToLower(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            return getField_String_ToLower(entity, getFieldDescriptor(fieldName));
        }

        public string getField_String_ToLower(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // Lower-cases with the current culture's rules; a blank field gives an empty string.
            string temp = getField_String(entity, fd);
            string retVal;

            if (!string.IsNullOrEmpty(temp))
            {
                retVal = temp.ToLower();
            }
            else
            {
                retVal = string.Empty;
            }

            return retVal;
        }

        public string getField_String_ToInitialCaps(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            return getField_String_ToInitialCaps(entity, getFieldDescriptor(fieldName));
        }

        public string getField_String_ToInitialCaps(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // Casing is done by ActLibrary.ToInitialCaps; blank text gives an empty string without
            // calling it.
            string temp = getField_String(entity, fd);
            string retVal;

            if (!string.IsNullOrEmpty(temp))
            {
                retVal = ActLibrary.ToInitialCaps(temp);
            }
            else
            {
                retVal = string.Empty;
            }

            return retVal;
        }

        public System.Collections.Generic.List<string> getField_MultiSelect(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            return getField_MultiSelect(entity, getFieldDescriptor(fieldName));
        }

        public System.Collections.Generic.List<string> getField_MultiSelect(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            System.Collections.Generic.List<string> retVal;
            // Splits the stored text on ';', dropping empty entries and trimming each item: "a;
            // b;;c " gives "a", "b" and "c", but "a; ;b" gives "a", "" and "b", because empty
            // entries are removed before the trimming. A blank field gives an empty list, never
            // null.
            string temp = getField_String(entity, fd);

            if (!string.IsNullOrWhiteSpace(temp))
            {
                retVal = new List<string>(temp.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));

                if (retVal.Count > 0)
                {
                    for (int i = 0; i < retVal.Count; i++)
                        retVal[i] = retVal[i].Trim();
                }
            }
            else
                retVal = new List<string>();

            return retVal;
        }

        /// <summary>
        /// Gets a single line address string
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="addressFieldPrefix"></param>
        /// <param name="countryName"></param>
        /// <param name="includeCountry"></param>
        /// <param name="lineSeparator"></param>
        /// <param name="includeBlankValues"></param>
        /// <returns></returns>
        public string GetSingleLineAddress(Act.Framework.MutableEntities.MutableEntity entity, string addressFieldPrefix, out string countryName, Boolean includeCountry = false, char lineSeparator = ',', Boolean includeBlankValues = false)
        {
            // Joins Line1, Line2, Line3, Line4 (or State), City, PostalCode and, if asked,
            // Country, each followed by lineSeparator with no space. Each field is read in its own
            // try block, so a field that does not exist for the entity's type is skipped and the
            // rest of the address still builds. Names resolve from the entity's runtime type.
            StringBuilder address;
            string val;

            address = new StringBuilder();

            if (!string.IsNullOrWhiteSpace(addressFieldPrefix))
            {
                // A prefix "X" becomes "X_", giving names like "X_Line1"; a blank prefix leaves
                // plain names such as "Line1".
                addressFieldPrefix = addressFieldPrefix + "_";
            }
            
            // Line1
            try
            {
                val = this.getField_String(entity, addressFieldPrefix + "Line1", null);
                // getField_String returns an empty string for blank fields, so without
                // includeBlankValues a blank part is skipped together with its separator.
                if (!string.IsNullOrWhiteSpace(val) || includeBlankValues == true)
                {
                    address.Append(val);
                    address.Append(lineSeparator);
                }
            }
            catch { }

            // Line2
            try
            {
                val = this.getField_String(entity, addressFieldPrefix + "Line2", null);
                if (!string.IsNullOrWhiteSpace(val) || includeBlankValues == true)
                {
                    address.Append(val);
                    address.Append(lineSeparator);
                }
            }
            catch { }

            // Line3
            try
            {
                val = this.getField_String(entity, addressFieldPrefix + "Line3", null);
                if (!string.IsNullOrWhiteSpace(val) || includeBlankValues == true)
                {
                    address.Append(val);
                    address.Append(lineSeparator);
                }
            }
            catch
            {
            }

            // Line4
            try
            {
                // Line4 falls back to State when Line4 is empty or its lookup throws; if the State
                // lookup in the outer catch also throws, the enclosing catch drops this part.
                string line4 = null;

                try
                {
                    line4 = this.getField_String(entity, addressFieldPrefix + "Line4", null);
                    if (string.IsNullOrEmpty(line4))
                    {
                        try
                        {
                            line4 = this.getField_String(entity, addressFieldPrefix + "State", null);
                        }
                        catch
                        {
                            // there was no field, we can ignore that
                        }
                    }
                }
                catch
                {
                    line4 = this.getField_String(entity, addressFieldPrefix + "State", null);
                }

                if (!string.IsNullOrWhiteSpace(line4) || includeBlankValues == true)
                {
                    address.Append(line4);
                    address.Append(lineSeparator);
                }
            }
            catch
            {
            }

            // City
            try
            {
                val = this.getField_String(entity, addressFieldPrefix + "City", null);
                if (!string.IsNullOrWhiteSpace(val) || includeBlankValues == true)
                {
                    address.Append(val);
                    address.Append(lineSeparator);
                }
            }
            catch
            {
            }

            // PostalCode
            try
            {
                val = this.getField_String(entity, addressFieldPrefix + "PostalCode", null);

                if (!string.IsNullOrWhiteSpace(val) || includeBlankValues == true)
                {
                    address.Append(val);
                    address.Append(lineSeparator);
                }
            }
            catch
            {
            }

            // Set before the lookup, so the out parameter is an empty string when Country cannot
            // be read; it receives the country text even when includeCountry is false.
            countryName = "";

            // Get the country
            try
            {
                countryName = this.getField_String(entity, addressFieldPrefix + "Country", null);
                // Country is appended only when includeCountry is true, and then only if it is
                // non-blank or blanks are kept.
                if (includeCountry == true && (!string.IsNullOrWhiteSpace(countryName) || includeBlankValues == true))
                {
                    address.Append(countryName);
                    address.Append(lineSeparator);
                }
            }
            catch
            {
            }

            string retVal;

            // Blanks kept: the trailing separator stays; otherwise all trailing separators are
            // trimmed. With ',' and Line1 "A", Line2 blank, Line3 "B" and the other parts blank,
            // the result is "A,B", or "A,,B,,,," with includeBlankValues and no country.
            if (includeBlankValues == true)
            {
                retVal = address.ToString();
            }
            else
            {
                retVal = address.ToString().TrimEnd(new char[] { lineSeparator });
            }

            return retVal;
        }

        public void setRecordManager(Act.Framework.MutableEntities.MutableEntity entity, string userLogon)
        {
            Act.Framework.Users.User rm;

            // Looks the user up by logon name and makes them record manager; if GetUser returns
            // null the entity is left unchanged.
            rm = this.actfwk.Users.GetUser(userLogon);

            if (rm != null)
            {
                entity.SetRecordManager(rm);
            }
        }

        public void setField(Act.Framework.MutableEntities.MutableEntity entity, string fieldName, object value, string formatString = null)
        {
            // Special names are handled before the generic write: for opportunities "O_Stage" and
            // "O_Status" are set through the typed properties, and "RecordManager" with a
            // non-empty value is treated as a user logon. Other names resolve a descriptor from
            // the entity's type and go to the descriptor overload with formatString.
            if (entity is Opportunity)
            {
                if (fieldName == "O_Stage")
                {
                    // The method returns after this branch even when value is not a Stage, so a
                    // value of the wrong type is dropped without error; the same holds for
                    // O_Status.
                    if (value is Stage)
                    {
                        (entity as Opportunity).Stage = (Stage)value;
                    }
                    return;
                }
                else if (fieldName == "O_Status")
                {
                    if (value is OpportunityStatus)
                    {
                        (entity as Opportunity).Status = (OpportunityStatus)value;
                    }
                    return;
                }
            }
            
            // A null or empty value for "RecordManager" falls through to the ordinary descriptor
            // lookup below.
            if (fieldName == "RecordManager" && value != null && !string.IsNullOrEmpty(value.ToString()))
            {
                this.setRecordManager(entity, value.ToString());

                return;
            }

            this.setField(entity, getFieldDescriptor(entity, fieldName), value, formatString);
        }

        public bool setField_IfValueNotBlank(Act.Framework.MutableEntities.MutableEntity entity, string fieldName, object value, string formatString = null)
        {
            // Writes only when the value's text is not null, empty or whitespace and differs from
            // the current text; returns true only if a write happened. The name resolves against
            // recordType and no change history is added.
            bool retVal;

            if (value != null)
            {
                if (!string.IsNullOrWhiteSpace(value.ToString()))
                {
                    retVal = this.setField_IfDifferent(entity, getFieldDescriptor(fieldName), value, formatString, false);
                }
                else
                {
                    retVal = false;
                }
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }

        public bool setField_IfValueNotBlank(Act.Framework.MutableEntities.MutableEntity entity,
            MutableEntityFieldDescriptor fd,
            object value)
        {
            // Same rule for an already resolved descriptor, using setField_IfDifferent's defaults
            // for format and history.
            bool retVal;

            if (value != null)
            {
                if (!string.IsNullOrWhiteSpace(value.ToString()))
                {
                    retVal = this.setField_IfDifferent(entity, fd, value);
                }
                else
                {
                    retVal = false;
                }
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }

        public void setField_IfFieldBlank(Act.Framework.MutableEntities.MutableEntity entity, string fieldName, object value, string formatString = null)
        {
            // Resolves from the entity's type and discards whether the write happened.
            setField_IfFieldBlank(entity, getFieldDescriptor(entity, fieldName), value, formatString);
        }

        public bool setField_IfFieldBlank(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd, object value, string formatString = null)
        {
            // The field counts as blank when its text is empty; getField_String maps
            // whitespace-only text to an empty string, so a field holding only spaces is
            // overwritten too.
            string s;
            bool result;

            s = this.getField_String(entity, fd);
            if (string.IsNullOrEmpty(s))
            {
                this.setField(entity, fd, value, formatString);
                result = true;
            }
            else
            {
                result = false;
            }
            
            return result;
        }

        /// <summary>
        /// Sets a field value only if the current value is different from the supplied value.
        /// </summary>
        public bool setField_IfDifferent(Act.Framework.MutableEntities.MutableEntity entity, string fieldname, object value, bool notBlank = true, string formatString = null, bool addFieldChangeHistory = false)
        {
            // Parameter order differs from the descriptor overload: notBlank comes before
            // formatString here. With notBlank true, a null or blank value returns false without
            // touching the field; with it false, null compares as an empty string.
            bool output = false;
            
            if (notBlank == true && (value == null || string.IsNullOrWhiteSpace(value.ToString())))
            {
                return false;
            }

            // Resolves against recordType; getFieldDescriptor throws for unknown names, so this
            // check only guards against a null result.
            var fd = getFieldDescriptor(fieldname);
            if (fd != null)
            {
                output = setField_IfDifferent(entity, fd, value, formatString, addFieldChangeHistory);
            }

            return output;
        }

        public bool setField_IfDifferent(Act.Framework.MutableEntities.MutableEntity entity, MutableEntityFieldDescriptor fd, object value, string formatString = null, bool addFieldChangeHistory = false)
        {
            // Compares the current text from getField_String, formatted and mapped to "" when
            // blank, with value.ToString(), ignoring case under the invariant culture, and writes
            // only when they differ. A stored "ABC" and a new "abc" count as equal, as does a null
            // value on a blank field, so both return false.
            string existing, current;
            bool addFieldHistory = addFieldChangeHistory;

            existing = this.getField_String(entity, fd);

            // A null value compares as an empty string, while setField still receives the original
            // value, not the compared text.
            if (value == null) current = "";
            else
                current = value.ToString();
            
            if (!current.Equals(existing, StringComparison.InvariantCultureIgnoreCase))
            {
                // Logs the change as "DisplayName: old->new" before writing.
                Logging.WriteLine(fd.DisplayName + ": " + existing + "->" + current, null, true, false, false, null);

                this.setField(entity, fd, value, formatString);

                // Change history is recorded only for contacts and only when requested; it is
                // created after the write and repeats the logged text as its details.
                if (addFieldHistory && entity is Act.Framework.Contacts.Contact)
                {
                    // The history type is looked up by its name "Data Sync" each time a history is
                    // created.
                    Act.Framework.Histories.HistoryType htype = ((Act.Framework.Histories.HistoryManager)actfwk.Histories).GetHistoryType("Data Sync");

                    ((Act.Framework.Histories.HistoryManager)actfwk.Histories).CreateHistory((Act.Framework.Contacts.Contact)entity,
                        Guid.Empty,
                        htype,
                        false, //complete
                        System.DateTime.Now,
                        System.DateTime.Now,
                        "Data Sync",
                        fd.DisplayName + ": " + existing + "->" + current
                        );
                }

                return true;// it was different
            }

            return false;
        }

        public bool isLimitList(MutableEntityFieldDescriptor FD)
        {
            PickListFieldBindingInfo pi;
            IPickListControlSupport ipl;
            ipl = actfwk.PickLists;
            // Asks the pick-list manager for the field's binding info and reports its
            // IsLimitToList flag.
            pi = ipl.GetPickListBindingInfo(FD);

            return pi.IsLimitToList;
        }

        /// <summary>
        /// Internal function to create a field descriptor of the given name and type.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldAlias"></param>
        /// <param name="fieldType"></param>
        /// <param name="allowBlank"></param>
        /// <param name="isPrimaryField"></param>
        /// <returns></returns>
        Act.Framework.Database.FieldDescriptor newFieldDescriptor(string fieldName, string fieldAlias,
            Act.Framework.Database.FieldDataType fieldType, Boolean allowBlank,
            Boolean isPrimaryField, Boolean generateHistory)
        {
            Act.Framework.Database.FieldDescriptor fd;
            
            // Builds an unsaved descriptor for recordType with the given name and alias and sets
            // AllowEmpty, IsPrimary and IsTracked; callers add attributes and then save it through
            // actfwk.Fields.
            fd = new Act.Framework.Database.FieldDescriptor(fieldName, fieldAlias, this.recordType,
                        fieldType);
            fd.AllowEmpty = allowBlank;
            fd.IsPrimary = isPrimaryField;
            fd.IsTracked = generateHistory;

            return fd;
        }

        void addField(string fieldName, string fieldAlias, FieldDataType fieldType, bool allowBlank, bool isPrimaryField, bool generateHistory)
        {
            FieldDescriptor fd;

            // Creates and saves a field with no attributes beyond the base flags; the date and
            // time helpers use it.
            fd = newFieldDescriptor(fieldName, fieldAlias, fieldType, allowBlank, isPrimaryField, generateHistory);

            // Save persists the new field definition through the Fields manager.
            this.actfwk.Fields.Save(fd);
        }

        /// <summary>
        /// Gets a picklist wrapped inside a dropdown list attribute
        /// </summary>
        /// <param name="pickListName"></param>
        /// <param name="pickListItems"></param>
        /// <returns></returns>
        public Act.Framework.Database.PickListAttribute newPickListAttribute(string pickListName, string pickListDescription, List<PickListItem> pickListItems)
        {
            Act.Framework.Database.PickListAttribute retVal = null;
            Act.Framework.PickLists.PickList existingPL;

            // Returns null when the name is null or empty or when the ActLibrary pick-list helper
            // returns no list; otherwise wraps the list it returns in a PickListAttribute for use
            // as a field lookup.
            if (pickListName != null && pickListName != string.Empty)
            {
                existingPL = this.ac.PickLists.getPickList(pickListName, true, pickListDescription, pickListItems, PickListType.UserDefined);

                if (existingPL != null)
                    retVal = new Act.Framework.Database.PickListAttribute(existingPL, false, false, true, false);
            }

            return retVal;
        }

        /// <summary>
        /// Adds a character field, allows a length, can set the field type to a type of string and can be assigned
        /// a pick list.
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="fieldLength"></param>
        /// <param name="fieldType"></param>
        /// <param name="isPrimaryField"></param>
        /// <param name="generateHistory"></param>
        /// <param name="dropdownList"></param>
        public void addField_Character(string fieldName, int fieldLength, FieldDataType fieldType = FieldDataType.Character, Boolean allowBlank = true,
            Boolean isPrimaryField = false, Boolean generateHistory = false, string defaultValue = null, string fieldMask = null, PickListAttribute dropdownList = null)
        {
            FieldDescriptor fd;

            // fieldName serves as both name and alias. Length, default value, mask and optional
            // lookup are attached only for the Character, InitialCaps, Lowercase and Uppercase
            // types; any other type is saved with just the base settings.
            fd = newFieldDescriptor(fieldName, fieldName, fieldType, allowBlank, isPrimaryField, generateHistory);

            switch (fieldType)
            {
                case FieldDataType.Character:
                case FieldDataType.InitialCaps:
                case FieldDataType.Lowercase:
                case FieldDataType.Uppercase:
                    // The length goes in a LengthAttribute, and defaultValue and fieldMask are
                    // wrapped even when they are null.
                    fd.Attributes[FieldProperty.Length] = new LengthAttribute((Int32)fieldLength);
                    fd.Attributes[FieldProperty.DefaultValue] = new Act.Framework.Database.DefaultValueAttribute(defaultValue);
                    fd.Attributes[FieldProperty.Mask] = new Act.Framework.Database.MaskAttribute(fieldMask);

                    if (dropdownList != null)
                        fd.Attributes[FieldProperty.Lookup] = dropdownList;
                    break;
            }

            this.actfwk.Fields.Save(fd);
        }

        /// <summary>
        /// Adds a currency field
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="isPrimaryField"></param>
        /// <param name="generateHistory"></param>
        public void addField_Currency(string fieldName, Boolean allowBlank = true, Boolean isPrimaryField = false,
            Boolean generateHistory = false, decimal defaultValue = 0)
        {
            // Delegates to the private decimal helper with FieldDataType.Currency, 16 and 2 as
            // left and right precision, and defaultValue.
            this.addField_Decimal(fieldName, fieldName, FieldDataType.Currency, true, false, false, defaultValue, 16, 2, null);
        }

        /// <summary>
        /// Adds a date field
        /// </summary>
        /// <param name="fieldname"></param>
        /// <param name="allowBlank"></param>
        /// <param name="isPrimaryField"></param>
        /// <param name="generateHistory"></param>
        public void addField_Date(string fieldname, Boolean allowBlank = true, Boolean isPrimaryField = false, Boolean generateHistory = false)
        {
            // Date, DateTime and Time fields are created with the name as their alias and no
            // attributes beyond the base flags.
            this.addField(fieldname, fieldname, FieldDataType.Date, allowBlank, isPrimaryField, generateHistory);
        }

        public void addField_DateTime(string fieldName, Boolean allowBlank = true, Boolean isPrimaryField = false, Boolean generateHistory = false)
        {
            this.addField(fieldName, fieldName, FieldDataType.DateTime, allowBlank, isPrimaryField, generateHistory);
        }

        public void addField_Time(string fieldName, Boolean allowBlank = true, Boolean isPrimaryField = false, Boolean generateHistory = false)
        {
            this.addField(fieldName, fieldName, FieldDataType.Time, allowBlank, isPrimaryField, generateHistory);
        }

        /// <summary>
        /// Adds a decimal field
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="leftPrecision"></param>
        /// <param name="rightPrecision"></param>
        public void addField_Decimal(string fieldName, int leftPrecision = 16, int rightPrecision = 9)
        {
            // Shortcut for a Number field that allows blanks, is not primary, keeps no history,
            // defaults to 0 and has no lookup.
            this.addField_Decimal(fieldName, fieldName, FieldDataType.Number, true, false, false, 0, leftPrecision, rightPrecision, null);
        }

        /// <summary>
        /// Adds a decimal field
        /// </summary>
        /// <param name="fieldName"></param>
        /// <param name="leftPrecision"></param>
        /// <param name="rightPrecision"></param>
        void addField_Decimal(string fieldName, string fieldAlias, FieldDataType fieldType,
            Boolean allowBlank, Boolean isPrimaryField, Boolean generateHistory, decimal defaultValue,
            int leftPrecision, int rightPrecision, PickListAttribute dropdownList)
        {
            FieldDescriptor fd;

            fd = newFieldDescriptor(fieldName, fieldAlias, fieldType, allowBlank, isPrimaryField, generateHistory);

            // Precision, default value and lookup are attached only when fieldType is Number; the
            // descriptor is saved whatever the type.
            switch (fieldType)
            {
                case FieldDataType.Number:
                    fd.Attributes[FieldProperty.DecimalPrecision] = new Act.Framework.Database.DecimalPrecisionAttribute(leftPrecision, rightPrecision);
                    fd.Attributes[FieldProperty.DefaultValue] = new Act.Framework.Database.DefaultValueAttribute(defaultValue);

                    if (dropdownList != null)
                        fd.Attributes[FieldProperty.Lookup] = dropdownList;
                    break;
            }

            this.actfwk.Fields.Save(fd);
        }

        /// <summary>
        /// Add a yes / no field (a true false field)
        /// </summary>
        /// <param name="fieldName"></param>
        public void addField_YesNo(string fieldName, Boolean allowBlank = true, Boolean isPrimaryField = false, Boolean generateHistory = false, bool defaultValue = false)
        {
            // Uses fieldName as the alias as well.
            this.addField_YesNo(fieldName,fieldName,allowBlank,isPrimaryField,generateHistory,defaultValue);
        }

        /// <summary>
        /// Add a yes / no field (a true false field)
        /// </summary>
        /// <param name="fieldName"></param>
        void addField_YesNo(string fieldName, string fieldAlias, Boolean allowBlank = true, Boolean isPrimaryField = false, Boolean generateHistory = false, bool defaultValue = false)
        {
            FieldDescriptor fd;

            fd = newFieldDescriptor(fieldName, fieldAlias, FieldDataType.YesNo, allowBlank, isPrimaryField, generateHistory);

            // YesNo fields get a default value attribute built from defaultValue before being
            // saved.
            fd.Attributes[FieldProperty.DefaultValue] = new Act.Framework.Database.DefaultValueAttribute(defaultValue);

            this.actfwk.Fields.Save(fd);
        }

        public Act.Framework.MutableEntities.Accessor getAccessor_ForTeam(Act.Framework.Teams.Team t)
        {
            // Matches by the team's Name.
            return getAccessor_ForTeam(t.Name);
        }

        public Act.Framework.MutableEntities.Accessor getAccessor_ForTeam(string teamName)
        {
            Accessor[] accessors;
            Accessor accessorToReturn;
            string name;
            bool found;

            // Builds "AccessorType|Name" for each accessor and returns the first that equals
            // "Team|" plus teamName, compared exactly and case-sensitively; a null or empty name
            // or no match gives Accessor.Empty.
            if (!string.IsNullOrEmpty(teamName))
            {
                // Accessors are always read from the contact manager, whatever recordType is.
                accessors = actfwk.Contacts.GetAccessors();

                for (int i = 0; i < accessors.Length; i++)
                {
                    var accType = accessors[i].AccessorType;
                    name = accType.ToString() + "|" + accessors[i].Name;

                    found = name == "Team|" + teamName;

                    if (found)
                    {
                        accessorToReturn = accessors[i];
                        return accessorToReturn;
                    }
                }
            }

            return Accessor.Empty;
        }

        public Act.Framework.MutableEntities.Accessor getAccessor_ForUser(Act.Framework.Users.User u)
        {
            // Matches on the user's DisplayName, not on the logon name.
            return getAccessor_ForUser((string)u.DisplayName);
        }

        /// <summary>
        /// Locates an accessor object for a user
        /// Returns an empty accessor if nothing is found
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public Act.Framework.MutableEntities.Accessor getAccessor_ForUser(string userName)
        {
            Accessor[] accessors;
            Accessor accessorToReturn;
            string name;
            bool found;

            accessors = actfwk.Contacts.GetAccessors();
            // Same search as the team lookup with the "User|" prefix; there is no blank-name
            // guard, so an empty name matches only an accessor whose Name is empty.
            string newUsername = "User|" + userName;

            for (int i = 0; i < accessors.Length; i++)
            {
                var accType = accessors[i].AccessorType;
                name = accType.ToString() + "|" + accessors[i].Name;

                found = name == newUsername;
                if (found)
                {
                    accessorToReturn = accessors[i];
                    return accessorToReturn;
                }
            }

            return Accessor.Empty;
        }

        /// <summary>
        /// Gets Accessor based on a field name. If none found or the field is blank,
        /// then an Empty accessor is returned.
        /// </summary>
        /// <param name="entity"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public Act.Framework.MutableEntities.Accessor getAccessor_ForUser_FromField(Act.Framework.MutableEntities.MutableEntity entity, string fieldName)
        {
            // Resolves the field name against recordType before reading it.
            return this.getAccessorForUser_FromField(entity, this.getFieldDescriptor(fieldName));
        }

        public Act.Framework.MutableEntities.Accessor getAccessorForUser_FromField(Act.Framework.MutableEntities.MutableEntity entity, Act.Framework.MutableEntities.MutableEntityFieldDescriptor fd)
        {
            string userLogon;
            Accessor accessorToReturn;

            // The do/while(1 != 1) body runs once; each break is an early exit that returns
            // Accessor.Empty.
            do
            {
                accessorToReturn = Accessor.Empty;
                if (fd == null) break;
                userLogon = this.getField_String(entity, fd);
                // getField_String maps blank text to an empty string, so a blank field exits here.
                if (userLogon == string.Empty)
                {
                    break;
                }

                // attempt to see if the user exists (which they should)
                // if not, then do not fail. this will stop a "toString" method
                // from bragging about a missing user.
                try
                {
                    // The field text is treated as a user logon; any exception from the user
                    // lookup or the accessor search is swallowed and leaves the empty accessor.
                    var u = ac.Users.getUser(userLogon, null, true);

                    bool exists = u != null;

                    if (exists)
                    {
                        accessorToReturn = this.getAccessor_ForUser(u);
                    }
                }
                catch { }
            } while (1 != 1);

            return accessorToReturn;
        }

        public bool check_AllPrimaryFieldsHaveValues(Act.Framework.MutableEntities.MutableEntity entity, out List<string> emptyFields)
        {
            MutableEntityFieldDescriptor[] fds;
            object fieldValue;

            // Lists the display names of primary fields whose raw value is null; DBNull and empty
            // strings count as filled. Returns true when nothing was listed.
            emptyFields = new List<string>();

            // Primary fields come from recordType, not from the entity's own type, so the instance
            // must be bound to the entity's record type.
            fds = this.GetPrimaryFieldDescriptors();
            fieldValue = null;
            int counter = 0;
            MutableEntityFieldDescriptor fd;

            while (counter < fds.Length)
            {
                fd = fds[counter];

                fieldValue = fd.GetValue(entity);

                if (fieldValue == null)
                {
                    emptyFields.Add(fd.DisplayName);
                }

                counter++;
            }

            return emptyFields.Count == 0;
        }

        /// <summary>
        /// For Contacts only, converts the mutable entity list to a contact list
        /// </summary>
        /// <param name="meList"></param>
        /// <returns></returns>
        public ContactList ConvertToContactList(Act.Framework.MutableEntities.MutableEntityList meList)
        {
            List<Guid> ids;
            ContactList theList;

            ids = new List<Guid>();
            // Takes the ID of each element, which must be a MutableEntity, and reloads the records
            // from the contact manager with no sort criteria, so the result comes from
            // GetContactsByID rather than from meList itself.
            foreach (object o in meList)
            {
                ids.Add(((MutableEntity)o).ID);
            }

            // The returned list is cast to ContactList.
            theList = (ContactList)(this.actfwk.Contacts.GetContactsByID((SortCriteria[])null, ids.ToArray()));

            return theList;
        }

        public Act.Framework.Companies.CompanyList ConvertToCompanyList(Act.Framework.MutableEntities.MutableEntityList meList)
        {
            List<Guid> ids;
            Act.Framework.Companies.CompanyList theList;

            // Same ID round trip through the company manager, with the result cast to CompanyList.
            ids = new List<Guid>();
            foreach (object o in meList)
            {
                ids.Add(((MutableEntity)o).ID);
            }

            theList = (Act.Framework.Companies.CompanyList)((Act.Framework.Companies.CompanyManager)this.actfwk.Companies).GetCompaniesByID((SortCriteria[])null, ids.ToArray());

            return theList;
        }

        public GroupList ConvertToGroupList(MutableEntityList meList)
        {
            List<Guid> ids;
            GroupList theList;

            // Same ID round trip through the group manager, with the result cast to GroupList.
            ids = new List<Guid>();
            foreach (object o in meList)
            {
                ids.Add(((MutableEntity)o).ID);
            }

            theList = (GroupList)this.actfwk.Groups.GetGroupsByID((SortCriteria[])null, ids.ToArray());

            return theList;
        }

        public OpportunityList ConvertToOpportunityList(MutableEntityList meList)
        {
            List<Guid> ids;
            OpportunityList theList;

            // Same ID round trip through the opportunity manager, with the result cast to
            // OpportunityList.
            ids = new List<Guid>();
            foreach (object o in meList)
            {
                ids.Add(((MutableEntity)o).ID);
            }

            theList = (OpportunityList)this.actfwk.Opportunities.GetOpportunitiesByID((SortCriteria[])null, ids.ToArray());

            return theList;
        }
    }
}
