/*
 * Looks up Act field descriptors, criteria columns, field name lists and address fields for
 * contacts, companies, opportunities, groups and opportunity products through the ActFramework
 * held by the passed ActLibrary. Most lookups funnel into getFieldDescriptor(RecordType, string),
 * which asks the matching framework manager first and then falls back to a case-insensitive
 * display-name scan over getFieldDescriptors. Overloads that take a record type name, an example
 * record or nothing turn their input into a RecordType. The parameterless ones use recordType,
 * which only the second constructor sets.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Act.Framework;
using Act.Framework.ValueTypes;
using Act.Framework.Database;
using Act.Framework.Lookups;
using Act.Framework.Messages;
using Act.Framework.MutableEntities;
using Act.Framework.Phones;
using Act.Shared.Collections;
using Microsoft.Exchange.WebServices.Data;

namespace IxviVex
{
    // Has Contact, Company, Opportunity and Group.
    public partial class MutableEntities
    {
        internal ActLibrary ac;
        /// <summary>
        /// Copied from ac when the object is built, so replacing ac.actfwk afterwards does not
        /// change the framework used here.
        /// </summary>
        internal ActFramework actfwk;
        /// <summary>
        /// Left at the enum's default value by the one-argument constructor, so GetFieldNames,
        /// getFieldDescriptor(string), GetCriteriaColumn(string) and
        /// getAddressFields(AddressTemplate) then work on that default type.
        /// </summary>
        public RecordType recordType { get; private set; }
        /// <summary>
        /// Holds the EmailValidation true-value constants; it is built the same way in both
        /// constructors, so a change to the set must be made in both.
        /// </summary>
        private List<string> TrueValues;

        /// <summary>
        /// Use this constructor when callers always pass a RecordType or record explicitly.
        /// </summary>
        public MutableEntities(ActLibrary actlibrary)
        {
            this.ac = actlibrary;
            this.actfwk = ac.actfwk;

            TrueValues = new List<string>
                {
                    Act.Framework.MutableEntities.EmailValidation.TRUE_LOWER,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_MIXED,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_UPPER,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_CAPS,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_1,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_2,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_3,
                };
        }

        public MutableEntities(ActLibrary actlibrary, RecordType rt)
        {
            this.ac = actlibrary;
            this.actfwk = ac.actfwk;
            // The only place recordType is assigned; its setter is private.
            this.recordType = rt;

            TrueValues = new List<string>
                {
                    Act.Framework.MutableEntities.EmailValidation.TRUE_LOWER,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_MIXED,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_UPPER,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_CAPS,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_1,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_2,
                    Act.Framework.MutableEntities.EmailValidation.TRUE_3,
                };
        }

        public Act.Framework.Lookups.CriteriaColumn GetCriteriaColumn(string fieldName)
        {
            // Resolves the name against recordType, including the case-insensitive fallback,
            // before asking Lookups for a matching column.
            return GetCriteriaColumn(getFieldDescriptor(fieldName));
        }

        public Act.Framework.Lookups.CriteriaColumn GetCriteriaColumn(MutableEntityFieldDescriptor field)
        {
            // The result of GetCompatibleColumn is cast to CriteriaColumn, so a column of another
            // type raises InvalidCastException.
            return (Act.Framework.Lookups.CriteriaColumn)actfwk.Lookups.GetCompatibleColumn(field);
        }

        // returns the sortted list of field names for selected record type
        public List<string> GetFieldNames()
        {
            MutableEntityFieldDescriptor[] fds = getFieldDescriptors(this.recordType);
            List<string> fieldNames = new List<string>();
            foreach (var fd in fds)
            {
                // Descriptors whose display name is null, empty or whitespace are left out, so the
                // list can be shorter than the descriptor array.
                if (!string.IsNullOrWhiteSpace(fd.DisplayName))
                    fieldNames.Add(fd.DisplayName);
            }
            // Sorted with the default string comparer, which is culture-sensitive; an empty list
            // is returned unsorted and empty.
            if (fieldNames.Count > 0)
                fieldNames.Sort();
            return fieldNames;
        }

        // returns the record field descriptor based on name
        public MutableEntityFieldDescriptor getFieldDescriptor(MutableEntity ExampleRecord, string fieldName)
        {
            MutableEntityFieldDescriptor fd;
            // Dispatches on the runtime type of the record; a null or unlisted type falls through
            // to the exception below, and the message includes the type name or "(null)".
            if (ExampleRecord is Act.Framework.Contacts.Contact)
            {
                fd = getFieldDescriptor(RecordType.Contact, fieldName);
            }
            else if (ExampleRecord is Act.Framework.Companies.Company)
            {
                fd = getFieldDescriptor(RecordType.Company, fieldName);
            }
            else if (ExampleRecord is Act.Framework.Opportunities.Opportunity)
            {
                fd = getFieldDescriptor(RecordType.Opportunity, fieldName);
            }
            else if (ExampleRecord is Act.Framework.Groups.Group)
            {
                fd = getFieldDescriptor(RecordType.Group, fieldName);
            }
            else if (ExampleRecord is Act.Framework.Opportunities.OpportunityProduct)
            {
                fd = getFieldDescriptor(RecordType.OpportunityProduct, fieldName);
            }
            else
                throw new System.Exception("Unrecogonized type " +
                    (ExampleRecord != null ? ExampleRecord.GetType().ToString() : "(null)") + " for field name =\"" + fieldName);
            return fd;
        }

        // The caller needs to check availability of returned field descriptor. null returned when couldn't find during iteration.
        public MutableEntityFieldDescriptor getFieldDescriptor(string recordTypeName, string fieldName)
        {
            // A name that GetRecordType does not know silently becomes Contact, so the lookup then
            // searches contact fields.
            Act.Framework.RecordType rt = this.GetRecordType(recordTypeName);

            return getFieldDescriptor(rt, fieldName);
        }

        public Act.Framework.RecordType GetRecordType(string recordTypeName)
        {
            Act.Framework.RecordType rt;

            // Matching is exact and case-sensitive, and only "Company" is singular: "Companies" or
            // "contacts" both yield Contact, as do null and any other text.
            if (recordTypeName == "Company")
            {
                rt = RecordType.Company;
            }
            else if (recordTypeName == "Contacts")
            {
                rt = RecordType.Contact;
            }
            else if (recordTypeName == "Groups")
            {
                rt = RecordType.Group;
            }
            else if (recordTypeName == "Opportunities")
            {
                rt = RecordType.Opportunity;
            }
            else
                rt = RecordType.Contact;

            return rt;
        }

        // returns the record field descriptor based on name
        public MutableEntityFieldDescriptor getFieldDescriptor(RecordType rt, string fieldName)
        {
            MutableEntityFieldDescriptor fd = null;
            // Any exception from a framework manager is swallowed and leaves fd null, which sends
            // the lookup to the fallback scan below.
            try
            {
                // A RecordType without a case here also leaves fd null and goes to the fallback.
                switch (rt)
                {
                    case RecordType.Contact:
                        fd = (MutableEntityFieldDescriptor)actfwk.Contacts.GetContactFieldDescriptor(fieldName); // Both display and variable name work.
                        break;

                    case RecordType.Company:

                        // With the module enabled the name is looked up as a display name,
                        // otherwise as a variable name; the same rule holds for opportunities and
                        // products.
                        if (actfwk.Companies.Enabled)
                            fd = (MutableEntityFieldDescriptor)actfwk.Companies.GetCompanyFieldDescriptor(fieldName, FieldNameType.DisplayName);
                        else
                            fd = (MutableEntityFieldDescriptor)actfwk.Companies.GetCompanyFieldDescriptor(fieldName, FieldNameType.VariableName);
                        break;

                    case RecordType.Opportunity:
                        if (actfwk.Opportunities.Enabled)
                            fd = (MutableEntityFieldDescriptor)actfwk.Opportunities.GetOpportunityFieldDescriptor(fieldName, FieldNameType.DisplayName);
                        else
                            fd = (MutableEntityFieldDescriptor)actfwk.Opportunities.GetOpportunityFieldDescriptor(fieldName, FieldNameType.VariableName);
                        break;

                    case RecordType.OpportunityProduct:
                        if (actfwk.Products.Enabled)
                            fd = (MutableEntityFieldDescriptor)actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptor(
                                fieldName, FieldNameType.DisplayName);
                        else
                            fd = ((Act.Framework.Opportunities.ProductManager)actfwk.Products).OpportunityProductManager.GetCustomEntityFieldDescriptor(
                                fieldName, FieldNameType.VariableName);
                        break;

                    case RecordType.Group:
                        fd = (MutableEntityFieldDescriptor)actfwk.Groups.GetGroupFieldDescriptor(fieldName); // Both display and variable name work.
                        break;
                }
            }
            catch (System.Exception ex)
            {
            }

            // Fallback: compares the name with each descriptor's DisplayName ignoring case under
            // the invariant culture, so "company name" finds a field displayed as "Company Name".
            if (fd == null)
            {
                // Check field name ignoring case.
                var fds = getFieldDescriptors(rt);

                // Only a null descriptor array throws here; an empty array simply yields null.
                if (fds == null) throw new System.NullReferenceException("Unexpected: fds is null.");

                foreach (var fdi in fds)
                {
                    // The first matching descriptor is returned, so with duplicate display names
                    // the earlier one in the array wins.
                    if (fieldName.Equals(fdi.DisplayName, StringComparison.InvariantCultureIgnoreCase))
                        return fdi;
                }

                // Callers must check for null; no field matched either way.
                return null;
            }
            return fd;
        }

        // returns the record field descriptor based on name
        public MutableEntityFieldDescriptor getFieldDescriptor(string fieldName)
        {
            return getFieldDescriptor(this.recordType, fieldName);
        }

        // returns phone number field descriptor
        public PhoneNumberFieldDescriptor getPhoneNumberFieldDescriptor(MutableEntityFieldDescriptor fd)
        {
            // The key is built as "PhoneNumberField." + VariableName + "." + FieldType, e.g.
            // variable name X with field type Y gives "PhoneNumberField.X.Y"; a non-null
            // descriptor of another type makes the cast throw.
            return (PhoneNumberFieldDescriptor)ac.actfwk.PhoneManager.GetDescriptor("PhoneNumberField." + fd.VariableName + "." + fd.FieldType.ToString());
        }

        // returns address fields (city, state and zip fields for Home, Mailing, and Other address)
        public FieldDescriptor[] getAddressFields(AddressTemplate addressTemplate)
        {
            // Uses recordType rather than a parameter, so the one-argument constructor affects
            // which descriptors are scanned.
            FieldDescriptorCollection adrCollection = actfwk.GetDescriptors(this.recordType);

            List<FieldDescriptor> adrList = new List<FieldDescriptor>();

            foreach (FieldDescriptor adr in adrCollection)
            {
                // use first 10 chars of variable name to determine contact fields
                try
                {
                    // Fields whose variable name begins with "associated" are skipped; shorter
                    // names are kept.
                    if (!adr.VariableName.StartsWith("associated", StringComparison.Ordinal))
                    {
                        // Only fields tied to the given template are kept, by comparing
                        // VirtualTypeID with the template ID.
                        if (adr.VirtualTypeID == addressTemplate.ID)
                            adrList.Add(adr);
                    }
                }
                catch
                {
                }
            }

            // Keeps the collection's order; an empty array comes back when nothing matches.
            return adrList.ToArray();
        }
        // returns address fields
        public FieldDescriptor[] getAddressFields(RecordType entityType, AddressTemplate addressTemplate)
        {
            // Same filter as the other overload, but over the descriptors of the record type
            // passed in.
            FieldDescriptorCollection adrCollection = actfwk.GetDescriptors(entityType);

            List<FieldDescriptor> adrList = new List<FieldDescriptor>();

            foreach (FieldDescriptor adr in adrCollection)
            {
                // Function argument is made to skip associated fields, for example, ChildContact1.Birthday like fields.
                try
                {
                    // The check is ordinal and case-sensitive, so a name starting with
                    // "Associated" is not skipped; an exception from any single field, such as a
                    // null VariableName, only drops that field.
                    if (!adr.VariableName.StartsWith("associated", StringComparison.Ordinal))
                    {
                        bool matched = (adr.VirtualTypeID == addressTemplate.ID);
                        if (matched)
                            adrList.Add(adr);
                    }
                }
                catch
                {
                }
            }

            // Returns a new array each call, in collection order, possibly empty.
            return adrList.ToArray();
        }
    }
}
