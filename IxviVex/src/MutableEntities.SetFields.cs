/*
 * Converts loosely typed input into the form each entity field type expects and writes it through
 * the field's descriptor. The core setField rejects read-only fields, decides whether the input
 * counts as blank, and then coerces the value by the descriptor's field type before calling
 * SetValue. The conditional wrappers decide whether to write at all and then delegate to setField:
 * one skips blank input, one skips fields that already hold a value, and one skips values that
 * match the current one. The change-detection path also logs each change and, for contacts, can
 * record a history entry. isLimitList reads whether a field's pick list is restricted to its
 * listed entries.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Act.Framework;
using Act.Framework.PickLists;
using Act.Framework.Contacts;
using Act.Shared.Collections;
using Act.Framework.MutableEntities;
using Act.Shared;
using Act.Framework.Database;
using Act.Framework.Phones;
using Act.Framework.Extensions;
using Act.Framework.Tasks;
using Act.Framework.Activities;
using Act.Framework.Documents;
using Act.Framework.Support.BackgroundTasks;
using Act.Framework.Modules;
using Act.Framework.ComponentModel;

namespace IxviVex
{
    public partial class MutableEntities
    {
        /// <summary>  
        /// Sets the specified field value and returns a bool, if the field has been updated
        /// </summary> 
        /// <param name="value">Any type of data value.</param>
        /// <param name="formatString">DateTime format (e.g. yyyy-MM-dd)</param>        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool setField(MutableEntity entity, MutableEntityFieldDescriptor fd, object value, string formatString = null)
        {
            string stringvalue;
            PhoneNumberFieldDescriptor phoneNumberFieldDescriptor;
            string countryCode;
            string fieldValue_Digits;
            StringSizeAttribute StringSize;
            DateTime? DateTimeValue;
            bool setvalue = false;
            bool AllowEmpyField;
            bool flgItIsBlank;
            bool flgBoolValue;
            string s_BoolDest;
            string fieldValue;

            // Returns false before anything is read, so a missing entity or descriptor simply
            // leaves nothing written.
            if (entity == null || fd == null)
                return setvalue;

            if (fd.IsReadOnly)
                return setvalue;

            // Defaults to allowing blanks, so if the attribute lookup or cast throws, the
            // swallowed exception leaves blanks permitted.
            AllowEmpyField = true;
            try
            {
                AllowEmpyField = ((AllowEmptyFieldAttribute)fd.Attributes[typeof(AllowEmptyFieldAttribute)]).AllowEmpty;
            }
            catch
            {
            }

            // Blank means null or an empty ToString(); whitespace-only input is not blank here,
            // unlike the IfValueNotBlank wrappers.
            if (null == value)
                flgItIsBlank = true;
            else
                flgItIsBlank = value.ToString() == string.Empty;

            // A blank Yes/No value is replaced by the field's default and then treated as
            // non-blank; if the default cannot be read, it stays blank.
            if (fd.ACTFieldType == FieldDataType.YesNo && flgItIsBlank)
            {
                try
                {
                    value = ((DefaultFieldValueAttribute)fd.Attributes[typeof(DefaultFieldValueAttribute)]).Value;
                    flgItIsBlank = false;
                }
                catch
                {
                }
            }
            else if ((fd.ACTFieldType == FieldDataType.Date || fd.ACTFieldType == FieldDataType.DateTime || fd.ACTFieldType == FieldDataType.AnnualEvent)
                     && value is DateTime && (DateTime)value == DateTime.MinValue)
                flgItIsBlank = true;

            // Blank input on a field that forbids empties returns false with no write.
            if (!AllowEmpyField && flgItIsBlank)
                return setvalue;

            if (flgItIsBlank)
            {
                // Blank input on a field that allows empties clears the field with an empty string
                // and counts as an update.
                fd.SetValue(entity, "");
                setvalue = true;
                return setvalue;
            }

            // Every conversion below works on this trimmed text unless the raw value already has
            // the target CLR type.
            fieldValue = value.ToString().Trim();

            switch (fd.ACTFieldType)
            {
                case FieldDataType.YesNo:
                    if (value is bool)
                        fd.SetValue(entity, value);
                    else
                    {
                        s_BoolDest = fieldValue.ToLower();
                        // Only these four tokens, compared in lower case, give true, so "Y" or
                        // "YES" set true while "no", "2" or any other text set false.
                        flgBoolValue = s_BoolDest == "true" || s_BoolDest == "yes" || s_BoolDest == "1" || s_BoolDest == "y";
                        fd.SetValue(entity, flgBoolValue);
                    }
                    break;

                case FieldDataType.Character:
                case FieldDataType.Email:
                case FieldDataType.Initials:
                case FieldDataType.Url:
                case FieldDataType.Address:
                    // Text longer than the declared size is cut rather than rejected; with a size
                    // of 5, "abcdefg" is stored as "abcde".
                    StringSize = (StringSizeAttribute)fd.Attributes[typeof(StringSizeAttribute)];
                    if (StringSize.Size < fieldValue.Length)
                        fieldValue = fieldValue.Substring(0, StringSize.Size);

                    fd.SetValue(entity, fieldValue);
                    break;

                case FieldDataType.Number:
                    if (value is int)
                        fd.SetValue(entity, value);
                    else
                    {
                        try
                        {
                            // First tries a strict parse after removing one leading "$" and
                            // trailing "%", so "$42" gives 42.
                            fd.SetValue(entity, int.Parse(fieldValue.TrimStart('$').TrimEnd('%')));
                        }
                        catch
                        {
                            // Fallback that rebuilds an integer from the digits: "$1,234.56" fails
                            // int.Parse, then yields 1234 because the '.' stops the scan and the
                            // comma is skipped.
                            fieldValue_Digits = "";
                            foreach (char c_fieldValue in fieldValue)
                            {
                                // A minus sign is kept only before any digit, so "-12abc" gives
                                // -12 and "5-3" gives 53.
                                if (char.IsDigit(c_fieldValue))
                                    fieldValue_Digits = fieldValue_Digits + c_fieldValue.ToString();
                                else if (c_fieldValue == '-' && fieldValue_Digits.Length == 0)
                                    fieldValue_Digits = "-";
                                else if (c_fieldValue == '.')
                                    break;
                            }

                            // If no digit was collected, the string is empty or just "-", and
                            // Convert.ToInt32 throws, which leaves setField without a write.
                            fd.SetValue(entity, Convert.ToInt32(fieldValue_Digits));
                        }
                    }
                    break;

                case FieldDataType.Currency:
                case FieldDataType.Percent:
                    if (value is decimal)
                        fd.SetValue(entity, value);
                    else
                    {
                        // Removes every "%" and "$" and leaves the rest, including thousands
                        // separators, to Convert.ToDecimal under the current culture.
                        stringvalue = fieldValue.Replace("%", "").Replace("$", "").TrimEnd('%');
                        try
                        {
                            fd.SetValue(entity, Convert.ToDecimal(stringvalue));
                        }
                        catch (Exception ex2)
                        {
                            // Rethrows with the stripped string in the message and the original
                            // exception as the inner exception, so callers see the exact text that
                            // failed.
                            throw new Exception("SET / Convert To String Error: [" + stringvalue + "]  Message: " + ex2.Message, ex2);
                        }
                    }
                    break;

                case FieldDataType.Date:
                case FieldDataType.DateTime:
                case FieldDataType.AnnualEvent:
                    // Native date values pass through, a DateTimeOffset is shifted to local time
                    // before taking its DateTime, and an exact double is read as an OLE Automation
                    // date.
                    if (value is DateTime)
                        fd.SetValue(entity, value);
                    else if (value is DateTimeOffset)
                        fd.SetValue(entity, ((DateTimeOffset)value).ToLocalTime().DateTime);
                    else if (value.GetType() == typeof(double))
                        fd.SetValue(entity, DateTime.FromOADate((double)value));
                    else
                    {
                        // Text goes through ac.parseDate with the optional format; when that
                        // yields no value, the field is cleared instead of raising an error.
                        DateTimeValue = ac.parseDate(fieldValue, formatString);
                        if (DateTimeValue.HasValue)
                            fd.SetValue(entity, DateTimeValue);
                        else
                            fd.SetValue(entity, "");
                    }
                    break;

                case FieldDataType.Time:
                    if (value is DateTime)
                        fd.SetValue(entity, value);
                    else if (value.GetType() == typeof(double))
                        fd.SetValue(entity, DateTime.FromOADate((double)value));
                    else
                    {
                        // Unlike the date branch, no DateTimeOffset case and no format string
                        // apply here; text goes through ac.parseTime and no result clears the
                        // field.
                        DateTimeValue = ac.parseTime(fieldValue);
                        if (DateTimeValue.HasValue)
                            fd.SetValue(entity, DateTimeValue);
                        else
                            fd.SetValue(entity, "");
                    }
                    break;

                case FieldDataType.Picture:
                    // The value is passed through unchanged, with no trimming or conversion.
                    fd.SetValue(entity, value);
                    break;

                case FieldDataType.Phone:
                    //special handling of phone display
                    phoneNumberFieldDescriptor = getPhoneNumberFieldDescriptor(fd);
                    // The entity's country code is passed with the text to ac.formatPhoneNumber,
                    // and the result goes through the phone descriptor from
                    // getPhoneNumberFieldDescriptor rather than through fd.
                    countryCode = actfwk.Phones.GetCountryCode(entity);
                    // Input is cut to 32 characters before formatting.
                    if (fieldValue.Length > 32)
                        fieldValue = fieldValue.Substring(0, 32);

                    phoneNumberFieldDescriptor.SetValue(entity, ac.formatPhoneNumber(fieldValue, countryCode, false));
                    break;

                default:
                    // Other field types receive the trimmed text.
                    fd.SetValue(entity, fieldValue);
                    break;
            }

            // Reached only when no branch threw; the result reports that a write was attempted,
            // not that the stored value changed.
            setvalue = true;
            return setvalue;
        }

        /// <summary>  
        /// Sets the specified field value if it is not blank, and returns a bool, if the field has been updated
        /// </summary> 
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool setField_IfValueNotBlank(MutableEntity entity, string fieldName, object value, string formatString = null)
        {
            bool setvalue;
            bool ValueIsNotblank;
            if (value != null)
            {
                // Null, empty and whitespace-only values all count as blank here, so "   " is
                // skipped without touching the field.
                if (!string.IsNullOrWhiteSpace(value.ToString()))
                    ValueIsNotblank = true;
                else
                    ValueIsNotblank = false;
            }
            else
                ValueIsNotblank = false;

            if (ValueIsNotblank)
                setvalue = setField_IfDifferent(entity, fieldName, value, true, formatString);
            else
                setvalue = false;

            return setvalue;
        }

        /// <summary>  
        /// Sets the specified field value if it is not blank and returns a bool, if the field has been updated
        /// </summary> 
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool setField_IfValueNotBlank(MutableEntity entity, MutableEntityFieldDescriptor fd, object value)
        {
            bool setvalue;
            bool ValueIsNotblank;
            if (value != null)
            {
                if (!string.IsNullOrWhiteSpace(value.ToString()))
                    ValueIsNotblank = true;
                else
                    ValueIsNotblank = false;
            }
            else
                ValueIsNotblank = false;

            if (ValueIsNotblank)
                setvalue = setField_IfDifferent(entity, fd, value);
            else
                setvalue = false;

            return setvalue;
        }

        /// <summary>  
        /// Sets the specified field value if the existing target field is blank
        /// </summary> 
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setField_IfFieldBlank(MutableEntity entity, string fieldName, object value, string formatString = null)
        {
          // Resolves the descriptor from the entity and field name, then drops the bool result of
          // the overload.
          setField_IfFieldBlank(entity,  getFieldDescriptor(entity, fieldName), value, formatString);
        }

        /// <summary>  
        /// Sets the specified field value if the existing target field is blank
        /// </summary> 
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool setField_IfFieldBlank(MutableEntity entity, MutableEntityFieldDescriptor fd, object value, string formatString = null)
        {
            string s;
            bool flgIsBlank;
            bool setvalue;

           
                // The current value is read as a string with "" as the fallback, so both a missing
                // and an empty value count as blank.
                s = getField_String(entity, fd, (string)null, "");
                flgIsBlank = string.IsNullOrEmpty(s);

            //If the field is blank
            if (flgIsBlank)
            {
                // Returns true whenever setField is called here, whatever setField itself returns.
                setField(entity, fd, value, formatString);
                setvalue = true;
            }
            else
                //If the field already has a value, don't update it.
                setvalue = false;

            return setvalue;
        }


        /// <summary>  
        /// Sets the specified field value if the value is different from current existing valuey
        /// </summary>                 
        /// <param name="value">Any type of data value.</param>
        /// <param name="formatString">DateTime format (e.g. yyyy-MM-dd)</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool setField_IfDifferent(MutableEntity entity, string fieldname, object value, bool notBlank = true, string formatString = null, bool addFieldChangeHistory = false)
        {
            MutableEntityFieldDescriptor fd;
            bool setvalue;
            bool ValueIsBlank;

            // With notBlank false, even null is passed on, and the descriptor overload then
            // compares it as "".
            if (notBlank)
            {
                if (value != null)
                    ValueIsBlank = string.IsNullOrWhiteSpace(value.ToString());
                else
                    ValueIsBlank = true;
            }
            else
                ValueIsBlank = false;

            if (ValueIsBlank)
                setvalue = false;
            else
            {
                // The descriptor is looked up by name alone, and an unknown name returns false
                // without a write.
                fd = getFieldDescriptor(fieldname);
                
                if (fd != null)
                {
                    setvalue = setField_IfDifferent(entity, fd, value, formatString, addFieldChangeHistory);
                }
                else
                    setvalue = false;
            }

            return setvalue;
        }

        /// <summary>  
        /// Sets the specified field value if the value is different from current existing value
        /// </summary>         
        /// <param name="value">Any type of data value.</param>
        /// <param name="formatString">DateTime format (e.g. yyyy-MM-dd)</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool setField_IfDifferent(MutableEntity entity, MutableEntityFieldDescriptor fd, object value, string formatString = null, bool addFieldChangeHistory = false)
        {
            string existingValue;
            bool diffValue;
            bool retval;
            string strnewValue;
            bool flgIsContactRecord;

            // Both sides are compared as strings, so the existing value is read in text form with
            // "" as the fallback.
            existingValue = getField_String(entity, fd, (string)null, "");

            strnewValue = value != null ? value.ToString() : "";
            // The comparison ignores case under invariant rules, so "ACME" against a stored "acme"
            // counts as unchanged and nothing is written or logged.
            diffValue = !string.Equals(strnewValue, existingValue, StringComparison.InvariantCultureIgnoreCase);

            if (diffValue)
            {                
                // The log line is written before setField, so it still records the change if the
                // conversion then throws.
                Logging.WriteLine(string.Concat(new string[] { fd.DisplayName, " (", existingValue, " → ", strnewValue, ")" }), null, true, false, false, null);

                setField(entity, fd, value, formatString);

                if (addFieldChangeHistory)
                {
                    // History is recorded only for Contact entities; other entity types get the
                    // write and the log line but no history entry.
                    flgIsContactRecord = entity is Contact;
                    if (flgIsContactRecord)
                    {
                        // Creates a history entry that uses DateTime.Now for both of its time
                        // values and the same "Name (old → new)" text as the log line.
                        actfwk.HistoryManager.CreateHistory((Contact)entity, System.Guid.Empty, actfwk.HistoryManager.HistoryType("Added by DorrinexRuleEngine"), false, DateTime.Now, DateTime.Now
                                                           , "ContactSyncRuleEngine.setField"
                                                           , string.Concat(new string[] { fd.DisplayName, " (" , existingValue, " → ", strnewValue, ")" }));                    
                    }
                }

                // True means the string forms differed and setField was called, even if the stored
                // text ends up matching the old value after conversion.
                retval = true;
            }
            else
                retval = false;

            return retval;            
        }

        /// <summary>
        /// Returns whether the pick list bound to the given field only accepts its listed entries;
        /// the cast throws if the pick list manager does not implement IPickListControlSupport.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool isLimitList(MutableEntityFieldDescriptor FD)
        {
            IPickListControlSupport pls;           
            PickListFieldBindingInfo plcontrol;
            bool flgIsLimitList;

            pls = (IPickListControlSupport)actfwk.PickListManager;
            plcontrol = pls.GetPickListControlBindingInfoByFieldDescriptor(FD);
            flgIsLimitList = plcontrol.IsLimitToList;

            return flgIsLimitList;
        }

    }
}
