/*
 * Defines custom fields for the record type this partial class works on, and finds team and user
 * accessors. Each field-adding method builds a FieldDescriptor through newFieldDescriptor, sets
 * type-specific entries in its Attributes collection, then saves it with actfwk.Fields.Save;
 * nothing is stored before that call. Public wrappers pass the field name as both name and alias
 * to shared or private overloads. Accessor lookups read the accessor array from actfwk.Contacts
 * and compare a key made of accessor type and name, falling back to Accessor.Empty. The last
 * helpers test primary fields for null values and turn an entity list into a contact or company
 * list by ID.
 */
using System;
using System.Collections.Generic;
using Act.Framework.Database;
using Act.Framework.MutableEntities;

namespace IxviVex
{
    public partial class MutableEntities
    {
        /// <summary>
        /// Builds an unsaved descriptor for the shared recordType, mapping allowBlank,
        /// isPrimaryField and generateHistory onto AllowEmpty, IsPrimary and IsTracked; every
        /// caller adds its attributes afterwards and then saves.
        /// </summary>
        private FieldDescriptor newFieldDescriptor(string fieldName, string fieldAlias, FieldDataType fieldType, bool allowBlank, bool isPrimaryField, bool generateHistory)
        {
            FieldDescriptor fd = new FieldDescriptor(fieldName, fieldAlias, recordType, fieldType);
            fd.AllowEmpty = allowBlank;
            fd.IsPrimary = isPrimaryField;
            fd.IsTracked = generateHistory;
            return fd;
        }

        /// <summary>
        /// Used for types that need no extra attributes (Date, DateTime, Time), so the descriptor
        /// is saved as soon as it is built.
        /// </summary>
        private void addField(string fieldName, string fieldAlias, FieldDataType fieldType, bool allowBlank, bool isPrimaryField, bool generateHistory)
        {
            FieldDescriptor fd = newFieldDescriptor(fieldName, fieldAlias, fieldType, allowBlank, isPrimaryField, generateHistory);
            actfwk.Fields.Save(fd);
        }

        /// <summary>
        /// Returns null when pickListName is null or empty, or when getPickList returns null; the
        /// add-field methods skip a null dropdownList, so the result can be passed to them
        /// unchecked.
        /// </summary>
        public PickListAttribute newPickListAttribute(string pickListName, string pickListDescription, List<Act.Framework.PickLists.PickListItem> pickListItems)
        {
            PickListAttribute attribute = null;
            if (pickListName != null && pickListName != string.Empty)
            {
                Act.Framework.PickLists.PickList pickList = ac.PickLists.getPickList(pickListName, true, pickListDescription, pickListItems, Act.Framework.PickLists.PickListType.Character);
                if (pickList != null)
                    attribute = new PickListAttribute(pickList, false, false, true, false);
            }
            return attribute;
        }

        /// <summary>
        /// The alias is always the field name. Only the four text types get length, default, mask
        /// and picklist attributes; for any other fieldType those arguments are ignored and a plain
        /// descriptor is saved.
        /// </summary>
        public void addField_Character(string fieldName, int fieldLength, FieldDataType fieldType = FieldDataType.Character, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false, string defaultValue = null, string fieldMask = null, PickListAttribute dropdownList = null)
        {
            string fieldAlias = fieldName;
            FieldDescriptor fd = newFieldDescriptor(fieldName, fieldAlias, fieldType, allowBlank, isPrimaryField, generateHistory);
            switch (fieldType)
            {
                case FieldDataType.Character:
                case FieldDataType.InitialCaps:
                case FieldDataType.Lowercase:
                case FieldDataType.Uppercase:
                    // fieldLength goes in unchanged, e.g. 50 becomes LengthAttribute(50); default
                    // and mask attributes are set even when their values are null.
                    fd.Attributes[FieldProperty.Length] = new LengthAttribute(fieldLength);
                    fd.Attributes[FieldProperty.DefaultValue] = new DefaultValueAttribute(defaultValue);
                    fd.Attributes[FieldProperty.Mask] = new MaskAttribute(fieldMask);
                    if (dropdownList != null)
                        fd.Attributes[FieldProperty.PickList] = dropdownList;
                    break;
            }
            actfwk.Fields.Save(fd);
        }

        /// <summary>
        /// Currency always gets precision 16 on the left and 2 on the right and no picklist, e.g.
        /// addField_Currency("Price") saves a blank-allowed, untracked field defaulting to 0.
        /// </summary>
        public void addField_Currency(string fieldName, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false, decimal defaultValue = 0m)
        {
            addField_Decimal(fieldName, fieldName, FieldDataType.Currency, allowBlank, isPrimaryField, generateHistory, defaultValue, 16, 2, null);
        }

        public void addField_Date(string fieldname, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false)
        {
            addField(fieldname, fieldname, FieldDataType.Date, allowBlank, isPrimaryField, generateHistory);
        }

        public void addField_DateTime(string fieldName, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false)
        {
            addField(fieldName, fieldName, FieldDataType.DateTime, allowBlank, isPrimaryField, generateHistory);
        }

        public void addField_Time(string fieldName, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false)
        {
            addField(fieldName, fieldName, FieldDataType.Time, allowBlank, isPrimaryField, generateHistory);
        }

        /// <summary>
        /// Precision defaults to 16 and 9; the field always allows blanks, is not primary, is not
        /// tracked, defaults to zero and has no picklist.
        /// </summary>
        public void addField_Decimal(string fieldName, int leftPrecision = 16, int rightPrecision = 9)
        {
            addField_Decimal(fieldName, fieldName, FieldDataType.Decimal, true, false, false, decimal.Zero, leftPrecision, rightPrecision, null);
        }

        /// <summary>
        /// Shared by the Currency and Decimal wrappers; the default value attribute is written even
        /// when it is zero.
        /// </summary>
        private void addField_Decimal(string fieldName, string fieldAlias, FieldDataType fieldType, bool allowBlank, bool isPrimaryField, bool generateHistory, decimal defaultValue, int leftPrecision, int rightPrecision, PickListAttribute dropdownList)
        {
            FieldDescriptor fd = newFieldDescriptor(fieldName, fieldAlias, fieldType, allowBlank, isPrimaryField, generateHistory);
            // Precision, default and picklist are applied only for Decimal and Currency.
            if (fieldType == FieldDataType.Decimal || fieldType == FieldDataType.Currency)
            {
                fd.Attributes[FieldProperty.DecimalPrecision] = new DecimalPrecisionAttribute(leftPrecision, rightPrecision);
                fd.Attributes[FieldProperty.DefaultValue] = new DefaultValueAttribute(defaultValue);
                if (dropdownList != null)
                    fd.Attributes[FieldProperty.PickList] = dropdownList;
            }
            actfwk.Fields.Save(fd);
        }

        public void addField_YesNo(string fieldName, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false, bool defaultValue = false)
        {
            addField_YesNo(fieldName, fieldName, allowBlank, isPrimaryField, generateHistory, defaultValue);
        }

        /// <summary>
        /// Lets the alias differ from the name; the public overload passes the name for both.
        /// </summary>
        private void addField_YesNo(string fieldName, string fieldAlias, bool allowBlank = true, bool isPrimaryField = false, bool generateHistory = false, bool defaultValue = false)
        {
            FieldDescriptor fd = newFieldDescriptor(fieldName, fieldAlias, FieldDataType.YesNo, allowBlank, isPrimaryField, generateHistory);
            fd.Attributes[FieldProperty.DefaultValue] = new DefaultValueAttribute(defaultValue);
            actfwk.Fields.Save(fd);
        }

        /// <summary>
        /// Reads t.Name directly, so a null team throws NullReferenceException before any lookup.
        /// </summary>
        public Accessor getAccessor_ForTeam(Act.Framework.Teams.Team t)
        {
            return getAccessor_ForTeam(t.Name);
        }

        public Accessor getAccessor_ForTeam(string teamName)
        {
            // A null or empty name skips the search and yields Accessor.Empty.
            if (!string.IsNullOrEmpty(teamName))
            {
                Accessor[] accessors = ((MutableEntityManager)actfwk.Contacts).GetAccessors();
                // The empty string adds nothing, so for team "Sales" the wanted key is
                // "TeamSales"; a user accessor named "Sales" gives "UserSales" and is passed over,
                // and the first match wins.
                string wanted = string.Concat(AccessorType.Team.ToString(), "", teamName);
                for (int i = 0; i < accessors.Length; i++)
                {
                    AccessorType accessorType = accessors[i].AccessorType;
                    // The key is the accessor type name plus its Name, matched against "Team" plus
                    // the team name.
                    string key = string.Concat(accessorType.ToString(), "", accessors[i].Name);
                    if (key == wanted)
                        return accessors[i];
                }
            }
            return Accessor.Empty;
        }

        public Accessor getAccessor_ForUser(Act.Framework.Users.User u)
        {
            return getAccessor_ForUser(u.Name);
        }

        /// <summary>
        /// Same key scheme as the team lookup with the User type, e.g. "User" plus "Ann" gives
        /// "UserAnn"; the first accessor with that key is returned, otherwise Accessor.Empty.
        /// </summary>
        public Accessor getAccessor_ForUser(string userName)
        {
            Accessor[] accessors = actfwk.Contacts.GetAccessors();
            string wanted = string.Concat(AccessorType.User.ToString(), "", userName);
            for (int i = 0; i < accessors.Length; i++)
            {
                AccessorType accessorType = accessors[i].AccessorType;
                string key = string.Concat(accessorType.ToString(), "", accessors[i].Name);
                if (key == wanted)
                    return accessors[i];
            }
            return Accessor.Empty;
        }

        public Accessor getAccessor_ForUser_FromField(MutableEntity entity, string fieldName)
        {
            // Resolves the name through getFieldDescriptor; if that gives null the overload below
            // returns Accessor.Empty.
            return getAccessorForUser_FromField(entity, getFieldDescriptor(fieldName));
        }

        /// <summary>
        /// Reads the field as a string with "" as fallback, then resolves it to a user and that
        /// user's accessor; a null descriptor, an empty value, no user found or any exception
        /// during the lookup all end in Accessor.Empty.
        /// </summary>
        public Accessor getAccessorForUser_FromField(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            if (fd != null)
            {
                string userName = getField_String(entity, fd, null, "");
                if (userName != string.Empty)
                {
                    try
                    {
                        Act.Framework.Users.User user = ac.Users.getUser(userName, null, true);
                        if (user != null)
                            return getAccessor_ForUser(user);
                    }
                    catch
                    {
                    }
                }
            }
            return Accessor.Empty;
        }

        /// <summary>
        /// Only a null value counts as empty, so an empty string or zero is treated as filled;
        /// emptyFields is always a new list of display names, and the result is true exactly when
        /// that list is empty.
        /// </summary>
        public bool check_AllPrimaryFieldsHaveValues(MutableEntity entity, out List<string> emptyFields)
        {
            emptyFields = new List<string>();
            MutableEntityFieldDescriptor[] primaryFields = GetPrimaryFieldDescriptors();
            foreach (MutableEntityFieldDescriptor fd in primaryFields)
            {
                object value = fd.GetValue(entity);
                if (value == null)
                    emptyFields.Add(fd.DisplayName);
            }
            return emptyFields.Count == 0;
        }

        /// <summary>
        /// IDs are collected in list order and fetched in one GetContacts call; an empty meList
        /// passes an empty ID array.
        /// </summary>
        public Act.Framework.Contacts.ContactList ConvertToContactList(MutableEntityList meList)
        {
            List<Guid> ids = new List<Guid>();
            foreach (MutableEntity entity in meList)
            {
                ids.Add(entity.ID);
            }
            return actfwk.Contacts.GetContacts(null, ids.ToArray());
        }

        /// <summary>
        /// Same ID collection as ConvertToContactList, fetched through GetCompanies instead.
        /// </summary>
        public Act.Framework.Companies.CompanyList ConvertToCompanyList(MutableEntityList meList)
        {
            List<Guid> ids = new List<Guid>();
            foreach (MutableEntity entity in meList)
            {
                ids.Add(entity.ID);
            }
            return actfwk.Companies.GetCompanies(null, ids.ToArray());
        }
    }
}
