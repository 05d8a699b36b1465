using System;
using System.Collections.Generic;
using System.Linq;

using Act.Framework;
using Act.Framework.ComponentModel;
using Act.Framework.Database;
using Act.Framework.MutableEntities;
using Act.Framework.Phones;
using Act.Framework.PickLists;
using Act.Framework.StringUtilities;

namespace IxviVex
{
    public partial class MutableEntities
    {
        /// <summary>
        /// Convert a Phone field type to an Act.Net PhoneNumber.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>Act.Net PhoneNumber object.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public PhoneNumber getField_Phone(MutableEntity entity, string fieldName) => getField_Phone(entity, getFieldDescriptor(fieldName));

        /// <summary>
        /// Convert a Phone field type to an Act.Net PhoneNumber.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fd">Field descriptor of the field.</param>
        /// <returns>Act.Net PhoneNumber object.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public PhoneNumber getField_Phone(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // A null entity or descriptor returns null instead of throwing.
            if (fd != null && entity != null)
            {
                // A field that is not a phone type gives a null descriptor, and the method returns
                // null rather than casting.
                PhoneNumberFieldDescriptor dfd = getPhoneNumberFieldDescriptor(fd);
                return dfd != null ? (PhoneNumber)dfd.GetValue(entity) : null;
            }
            else return null;
        }

        /// <summary>
        /// Get a string value from an entity.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="stringFormat">Optional value formatting similar to .NET ToString formatting rules.</param>
        /// <param name="emptyValue">Value to return if entity value is null or empty.</param>
        /// <returns>Value.</returns>
        /// <remarks>Value is converted to a string value using the default value formatting rules.</remarks>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_String(MutableEntity entity, string fieldName, string stringFormat = null, string emptyValue = "")
        {
            // The pseudo-field "ID" in any case never reads a field value; it returns the entity id
            // as a hyphenated GUID string, so stringFormat and emptyValue are ignored for it.
            bool isDate = fieldName.Equals("ID", StringComparison.CurrentCultureIgnoreCase);
            if (isDate)
            {
                // The "D" format gives 32 hex digits in hyphenated groups, e.g.
                // 00000000-0000-0000-0000-000000000000 shape, without braces.
                Guid id = getEntityId(entity);
                return id.ToString("D");
            }
            else return getField_String(entity, getFieldDescriptor(entity, fieldName), stringFormat, emptyValue);
        }

        /// <summary>
        /// Get a string value from an entity.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fd">Field descriptor of the field.</param>
        /// <param name="stringFormat">Optional value formatting similar to .NET ToString formatting rules.</param>
        /// <param name="emptyValue">Value to return if entity value is null or empty.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_String(MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null, string emptyValue = "")
        {
            // Only null and empty are replaced; a value of spaces is returned as is.
            string val = getField_StringN(entity, fd, stringFormat);
            bool isNullOrEmpty = string.IsNullOrEmpty(val);
            return (isNullOrEmpty ? emptyValue : val);
        }

        /// <summary>
        /// Get a string value from an entity.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="stringFormat">Optional value formatting similar to .NET ToString formatting rules.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_StringN(MutableEntity entity, string fieldName, string stringFormat = null) =>
            getField_StringN(entity, getFieldDescriptor(fieldName), stringFormat);

        /// <summary>
        /// Get a string value from an entity.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fd">Field descriptor of the field.</param>
        /// <param name="stringFormat">Optional value formatting similar to .NET ToString formatting rules.</param>
        /// <returns>Value.</returns>
        /// <remarks>Value is converted to a string value using the default value formatting rules.</remarks>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_StringN(MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null)
        {
            string r;
            bool useFormatting = !string.IsNullOrEmpty(stringFormat);
            if (fd != null && entity != null)
            {
                object val = getField(entity, fd);
                if (val != null)
                {
                    if (val is string) r = (string)val;
                    else if (val is DateTime)
                    {
                        DateTime dateVal = (DateTime)val;
                        // DateTime.MinValue marks an unset date, so it becomes an empty string
                        // rather than a formatted year 1 date; callers then see it as empty.
                        if (dateVal == DateTime.MinValue) r = string.Empty;
                        else if (useFormatting) r = dateVal.ToString(stringFormat);
                        else if (fd.ACTFieldType == FieldDataType.DateTime) r = dateVal.ToString("g");
                        else if (fd.ACTFieldType == FieldDataType.Time) r = dateVal.ToShortTimeString();
                        else r = dateVal.ToShortDateString();
                    }
                    else if (val is decimal && fd.ACTFieldType == FieldDataType.Currency) r = ((decimal)val).ToString("G");
                    else if (val is decimal && useFormatting) r = ((decimal)val).ToString(stringFormat);
                    else r = val.ToString();
                } else r = null;
            } else r = null;
            // Null means a missing entity, missing descriptor or null value; an empty string can
            // still come back for MinValue dates or empty text.
            return r;
        }

        /// <summary>
        /// Get an HTML string value from an entity.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="stringFormat">Optional value formatting similar to .NET ToString formatting rules.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_StringHTML(MutableEntity entity, string fieldName, string stringFormat = null) =>
            getField_StringHTML(entity, getFieldDescriptor(fieldName), stringFormat);

        /// <summary>
        /// Get an HTML string value from an entity.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fd">Field descriptor of the field.</param>
        /// <param name="stringFormat">Optional value formatting similar to .NET ToString formatting rules.</param>
        /// <returns>Value.</returns>
        /// <remarks>Value is converted to a string value using the default value formatting rules.</remarks>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_StringHTML(MutableEntity entity, MutableEntityFieldDescriptor fd, string stringFormat = null)
        {
            string val = getField_StringN(entity, fd, stringFormat);
            bool emptyString = isStringEmptyString(val);
            if (!emptyString)
            {
                // CRLF is checked first so a "\r\n" pair becomes one break; replacing "\n" alone
                // would leave a stray "\r" before each break.
                bool hasCRLF = StringExists(val, Environment.NewLine);
                if (hasCRLF)
                {
                    // The text itself is not HTML encoded, so angle brackets or ampersands in the
                    // value pass through unchanged.
                    val = val.Replace(Environment.NewLine, "<br />");
                }
                else
                {
                    // This branch runs only when no Environment.NewLine is present, so text with
                    // both CRLF and lone LF keeps its lone LFs unconverted.
                    bool hasEmbeddedLineFeed = StringExists(val, "\n");
                    if (hasEmbeddedLineFeed)
                    {
                        val = val.Replace("\n", "<br />");
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Get a string description of listNbr field value
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <param name="returnListDescription">If the field is list type, return the description, not the value.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_String(MutableEntity entity, string fieldName, bool returnListDescription) =>
            getField_String(entity, getFieldDescriptor(fieldName), returnListDescription);

        /// <summary>
        /// Get a string description of listNbr field value
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fd">Field descriptor of the field.</param>
        /// <param name="returnListDescription">If the field is list type, return the description, not the value.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_String(MutableEntity entity, MutableEntityFieldDescriptor fd, bool returnListDescription)
        {
            // This call uses the default emptyValue, so a missing value yields an empty string,
            // not null.
            string val = getField_String(entity, fd);
            // Whitespace-only values skip the lookup and are returned as they are.
            if (!string.IsNullOrWhiteSpace(val) && returnListDescription)
            {
                // A null pick list means the field has no list, and the value is returned
                // unchanged.
                PickList pickList = actfwk.Pick.GetPickList(fd);
                if (pickList != null)
                {
                    // The stored value is looked up with the second argument set to true; when no
                    // item matches or its description is empty, the raw value is returned.
                    PickListItem item = pickList.Items.FindByStringValue(val, true);
                    if (item != null && !string.IsNullOrEmpty(item.Description))
                    {
                        val = item.Description;
                    }
                }
            }
            return val;
        }

        /// <summary>
        /// Get a string value from an entity in uppercase format to ignore case sensativity.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_String_ToUpper(MutableEntity entity, string fieldName) => getField_String_ToUpper(entity, getFieldDescriptor(fieldName));

        /// <summary>
        /// Get a string value from an entity in uppercase format to ignore case sensativity.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fd">FieldDescriptor of field.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_String_ToUpper(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            // getField_String turns a null value into an empty string, so this method never
            // returns null.
            string val = getField_String(entity, fd);
            string result;
            bool nullOrEmpty = string.IsNullOrEmpty(val);
            // A null or empty value yields string.Empty without calling the conversion.
            if (!nullOrEmpty) result = (string)callToUpper(val); else result = string.Empty;
            return result;
        }

        /// <summary>
        /// Get a string value from an entity in lowercase format to assist with string compares in search.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_String_ToLower(MutableEntity entity, string fieldName) => getField_String_ToLower(entity, getFieldDescriptor(fieldName));

        /// <summary>
        /// Get a string value from an entity in lowercase format to assist with string compares in search.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fd">FieldDescriptor of field.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_String_ToLower(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            string val = getField_String(entity, fd);
            string result;
            bool nullOrEmpty = string.IsNullOrEmpty(val);
            // A null or empty value yields string.Empty without calling the conversion.
            if (!nullOrEmpty) result = (string)callToLower(val); else result = string.Empty;
            return result;
        }

        /// <summary>
        /// Get a string value from an entity in initial caps format.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_String_ToInitialCaps(MutableEntity entity, string fieldName) => getField_String_ToInitialCaps(entity, getFieldDescriptor(fieldName));

        /// <summary>
        /// Get a string value from an entity in initial caps format.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fd">FieldDescriptor of field.</param>
        /// <returns>Value.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string getField_String_ToInitialCaps(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            string val = getField_String(entity, fd);
            string result;
            bool nullOrEmpty = string.IsNullOrEmpty(val);
            // A null or empty value yields string.Empty without calling the conversion.
            if (!nullOrEmpty) result = (string)callProperCase(val); else result = string.Empty;
            return result;
        }

        /// <summary>
        /// Get a list of strings from a multi-select string field.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fieldName">Name of the field.</param>
        /// <returns>Values.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<string> getField_MultiSelect(MutableEntity entity, string fieldName) => getField_MultiSelect(entity, getFieldDescriptor(fieldName));

        /// <summary>
        /// Get a list of strings from a multi-select string field.
        /// </summary>
        /// <param name="entity">Entity to get the value from.</param>
        /// <param name="fd">FieldDescriptor of field.</param>
        /// <returns>Values.</returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<string> getField_MultiSelect(MutableEntity entity, MutableEntityFieldDescriptor fd)
        {
            string mutliSelectField = getField_String(entity, fd);
            List<string> tmpList;
            bool result = !string.IsNullOrWhiteSpace(mutliSelectField);
            if (result)
            {
                // Values are separated by semicolons; empty entries are dropped before trimming,
                // so "a; ;b" gives "a", "", "b" because the middle entry holds a space.
                tmpList = new List<string>(mutliSelectField.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
                if (tmpList.Count > 0)
                {
                    // Each entry is trimmed in place, so "Red; Blue" becomes "Red" and "Blue".
                    for (int i = 0; i < tmpList.Count; ++i) tmpList[i] = tmpList[i].Trim();
                }
            }
            else tmpList = new List<string>();
            return tmpList;
        }
    }
}
