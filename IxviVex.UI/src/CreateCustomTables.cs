/*
 * Creates custom sub-entities (custom tables) and their typed fields through the Act framework
 * reached via the ActLibrary given to the constructor, then reads and writes field values on
 * sub-entity records. Entity creation first looks the entity up and only creates it when that
 * lookup returns null or throws. The typed add-field methods first call
 * getFieldDescriptor(fieldname, ed), which throws when no field has that name, so their catch
 * block is the creation path and a found field means nothing is built. Their short overloads fill
 * in defaults and funnel into one full-parameter method per type. Value getters read by alias and
 * fall back to an empty string, DateTime.MinValue or zero on null or on any exception.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Act.Framework.CustomEntities;
using Act.Framework.Database;
using Act.Framework.MutableEntities;
using Act.Framework.PickLists;

namespace IxviVex
{
    class CreateCustomTables
    {
        /// <summary>
        /// Gives every method its framework access through actLib.actfwk, plus pick list lookup
        /// through actLib.PickLists.
        /// </summary>
        private ActLibrary actLib;

        public CreateCustomTables(ActLibrary actLibrary)
        {
            actLib = actLibrary;
        }

        /// <summary>
        /// The name doubles as the display name and as the description.
        /// </summary>
        public CustomEntityDescriptor createCustomEntity(string entityName) => createCustomEntity(entityName, entityName);

        /// <summary>
        /// Defaults the parents to Contact, Company and Group together.
        /// </summary>
        public CustomEntityDescriptor createCustomEntity(string entityName, string description)
        => createCustomEntity(entityName, entityName, ParentEntity.Contact | ParentEntity.Company | ParentEntity.Group, description);

        /// <summary>
        /// Defaults displayInDefineFields to true, and the name doubles as the display name.
        /// </summary>
        public CustomEntityDescriptor createCustomEntity(string entityName, ParentEntity parents, string description)
           => createCustomEntity(entityName, entityName, parents, true, description);

        public CustomEntityDescriptor createCustomEntity(string entityName, string displayName, ParentEntity parents, string description)
          => createCustomEntity(entityName, displayName, parents, true, description);

        /// <summary>
        /// Returns the existing descriptor when one is found, so repeated calls with the same
        /// entityName do not create duplicates.
        /// </summary>
        public CustomEntityDescriptor createCustomEntity(string entityName, string displayName, ParentEntity parents, bool displayInDefineFields, string description)
        {
            // Any exception from the lookup is swallowed, so both a null result and a failed
            // lookup fall through to creation.
            try
            {
                CustomEntityDescriptor result = getCustomEntity(entityName);

                if (result != null)
                    return result;
            }
            catch { }

            //Table does not exist, create it
            return actLib.actfwk.CustomEntities.CreateCustomSubEntity(entityName, displayName, parents, displayInDefineFields, description);
        }

        public CustomEntityDescriptor getCustomEntity(string entityName) => (CustomEntityDescriptor)actLib.actfwk.CustomEntities.GetCustomEntityDescriptor(entityName);

        /// <summary>
        /// Unlike createCustomEntity, an exception thrown by the lookup here reaches the caller
        /// instead of being read as "absent".
        /// </summary>
        public bool exists_Entity(string _EntityName) => getCustomEntity(_EntityName) != null;

        public CustomEntityDescriptor[] getAllCustomSubEntities() => (CustomEntityDescriptor[])actLib.actfwk.CustomEntities.GetCustomSubEntities();


        /// <summary>
        /// Saves unconditionally, without the existence check the typed add-field methods make. The
        /// display name is the field name plus " Display Name", so "Qty" becomes "Qty Display
        /// Name". A save failure is shown in a message box titled with the exception type and the
        /// field name, and is not rethrown.
        /// </summary>
        public void addFieldToCustomEntity(CustomEntityDescriptor ed, string fieldname, FieldDataType type, bool allowEmpty, bool isPrimary, bool genHistory)
        {
            string displayname;

            FieldDescriptor fd;

            displayname = string.Format("{0} Display Name", fieldname);

            fd = new FieldDescriptor(fieldname, displayname, ed, type);

            fd.AllowEmpty = allowEmpty;
            fd.IsPrimary = isPrimary;
            fd.IsTracked = genHistory;

            try
            {
                actLib.actfwk.Fields.Save(fd);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message,
                         ex.GetType().ToString() + " - " + fieldname);
            }

        }


        // By default, this method should allow empty, & not enable-tracking for this field =  unless otherwise specified.
        public bool addFieldToCustomEntity_Date(CustomEntityDescriptor ed, string fieldname)
        => addFieldToCustomEntity_Date(ed, fieldname, FieldDataType.Date, true, false, false);

        /// <summary>
        /// Routes through the Date method's full overload, passing FieldDataType.DateTime as the
        /// type, so the same existence check and save path apply.
        /// </summary>
        public bool addFieldToCustomEntity_DateTime(CustomEntityDescriptor ed, string fieldname)
        => addFieldToCustomEntity_Date(ed, fieldname, FieldDataType.DateTime, true, false, false);

        /// <summary>
        /// Returns false when the field already exists or the save fails, and true only after a
        /// successful save. Save errors are also shown in a message box.
        /// </summary>
        public bool addFieldToCustomEntity_Date(CustomEntityDescriptor ed, string fieldname, FieldDataType type, bool allowEmpty, bool isPrimary, bool genHistory)
        {
            try
            {
                // The lookup throws when no field matches, which sends control into the creation
                // block below.
                FieldDescriptor fd = getFieldDescriptor(fieldname, ed);

                return false; // Present already
            }
            catch
            {
                string displayname = $"{fieldname} Display Name";
                FieldDescriptor fd = new FieldDescriptor(fieldname, displayname, ed, type);

                fd.AllowEmpty = allowEmpty;

                fd.IsPrimary = isPrimary;
                fd.IsTracked = genHistory;

                try
                {
                    actLib.actfwk.Fields.Save(fd);

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message,
                             ex.GetType().ToString() + " - " + fieldname);

                    return false;
                }
            }
        }

        /// <summary>
        /// Shortcut for a 50-character field that allows empty values, is neither primary nor
        /// tracked, and has no pick list.
        /// </summary>
        public bool addFieldToCustomEntity_Character(CustomEntityDescriptor ed, string fieldname, int length = 50)
        => addFieldToCustomEntity_Character(ed, fieldname, FieldDataType.Character, true, false, false, "", "", length, null);
        public bool addFieldToCustomEntity_Character(CustomEntityDescriptor ed, string fieldname, int length, string _PickListName, string _PickListDescription)
        {
            PickListAttribute pla = null;

            PickList pl = null;

            // A null or empty pick list name skips the pick list entirely and creates a plain
            // character field.
            if (_PickListName != null && _PickListName != string.Empty)
            {
                // The name, the flag true and the description are handed to
                // actLib.PickLists.getPickList. A null result also leaves the field without a pick
                // list.
                pl = (PickList)actLib.PickLists.getPickList(_PickListName, true, _PickListDescription);

                if (pl != null)
                {
                    // Going by the argument order AssignPicklist uses, the list is not limited to
                    // its entries, is single-select, has type-ahead on and does not show
                    // descriptions.
                    pla = new PickListAttribute(pl, false, false, true, false);
                }
            }

            bool b = addFieldToCustomEntity_Character(ed, fieldname, FieldDataType.Character, true, false, false, "", "", length, pla);

            return b;
        }

        public bool addFieldToCustomEntity_Character(CustomEntityDescriptor ed, string fieldname, int length, PickList _PickList, bool _LimitToList, bool _MultiSelect)
        {
            // A null pick list yields a plain field. Otherwise the caller chooses limit-to-list
            // and multi-select, while type-ahead is on and descriptions are off.
            PickListAttribute pla = _PickList == null ? null : new PickListAttribute(_PickList, _LimitToList, _MultiSelect, true, false);

            return addFieldToCustomEntity_Character(ed, fieldname, FieldDataType.Character, true, false, false, "", "", length, pla);
        }

        public bool addFieldToCustomEntity_Character(CustomEntityDescriptor ed, string fieldname, int length, PickList _PickList)
        {
            PickListAttribute pla = _PickList == null ? null : new PickListAttribute(_PickList, false, false, true, false);

            return addFieldToCustomEntity_Character(ed, fieldname, FieldDataType.Character, true, false, false, "", "", length, pla);
        }

        /// <summary>
        /// Returns false when the field already exists or the save fails. Unlike the Date path,
        /// failures go to Logging rather than to a message box.
        /// </summary>
        public bool addFieldToCustomEntity_Character(CustomEntityDescriptor ed, string fieldname, FieldDataType type, bool allowEmpty, bool isPrimary, bool genHistory, string defaultvalue, string mask, int length, PickListAttribute dropdown)
        {
            try
            {
                FieldDescriptor fd = getFieldDescriptor(fieldname, ed);
                return false;
            }
            catch
            {
                string displayname = string.Format("{0} Display Name", fieldname);
                FieldDescriptor fd = new FieldDescriptor(fieldname, displayname, ed, type);

                fd.AllowEmpty = allowEmpty;

                fd.IsPrimary = isPrimary;
                fd.IsTracked = genHistory;

                // Length, default value, mask and pick list are set only when type lies from
                // Character up to, but not including, Memo. A Memo field therefore gets none of
                // them, including the 455 length passed by addFieldToCustomEntity_Memo.
                if (type >= FieldDataType.Character && type < FieldDataType.Memo)
                {
                    fd.Attributes[FieldProperty.Length] = new LengthAttribute(length);
                    // The overloads pass an empty string for both default value and mask, so those
                    // attributes are always set, just empty.
                    fd.Attributes[FieldProperty.DefaultValue] = new DefaultValueAttribute(defaultvalue);
                    fd.Attributes[FieldProperty.Mask] = new MaskAttribute(mask);
                    if (dropdown != null) fd.Attributes[FieldProperty.PickList] = dropdown;
                }

                try
                {
                    actLib.actfwk.Fields.Save(fd);
                    Logging.WriteLine("Field Added - " + fieldname);

                    return true;
                }
                catch (Exception ex)
                {
                    Logging.WriteLine("Field Not Added - " + fieldname + " Exception - " + ex.Message);

                    return false;
                }
            }
        }

        /// <summary>
        /// Sends the Memo type through the character path. The range check above means the 455
        /// length is never applied.
        /// </summary>
        public bool addFieldToCustomEntity_Memo(CustomEntityDescriptor _Ed, string _FieldName)
        => addFieldToCustomEntity_Character(_Ed, _FieldName, FieldDataType.Memo, true, false, false, string.Empty, "", 455, null);

        public bool addFieldToCustomEntity_Number(CustomEntityDescriptor ed, string fieldname)
        => addFieldToCustomEntity_Number(ed, fieldname, FieldDataType.Number, true, false, false, null, null);

        /// <summary>
        /// Returns false when the field exists or the save fails, and true on a successful save.
        /// </summary>
        public bool addFieldToCustomEntity_Number(CustomEntityDescriptor ed, string fieldname, FieldDataType type, bool allowEmpty, bool isPrimary, bool genHistory, object defaultvalue, PickListAttribute dropdown)
        {
            try
            {
                FieldDescriptor fd = getFieldDescriptor(fieldname, ed);

                return false;
            }
            catch
            {
                string displayname = $"{fieldname} Display Name";
                FieldDescriptor fd = new FieldDescriptor(fieldname, displayname, ed, type);

                fd.AllowEmpty = allowEmpty;

                fd.IsPrimary = isPrimary;
                fd.IsTracked = genHistory;

                switch (type)
                {
                    case FieldDataType.Number:
                        // The unboxing cast needs defaultvalue to be a boxed int exactly. A boxed
                        // long or a string throws here, outside the inner try, so the exception
                        // reaches the caller.
                        if (defaultvalue != null) fd.Attributes[FieldProperty.DefaultValue] = new DefaultValueAttribute((Int32)defaultvalue);
                        // The default value and pick list are applied only to Number. Any other
                        // type passed in is saved without them.
                        if (dropdown != null) fd.Attributes[FieldProperty.PickList] = dropdown;
                        break;
                }
                try
                {
                    actLib.actfwk.Fields.Save(fd);
                    Logging.WriteLine($"Field Added - {fieldname}");

                    return true;
                }
                catch (Exception ex)
                {
                    Logging.WriteLine($"Field Not Added - {fieldname} Exception - {ex.Message}");

                    return false;
                }
            }
        }

        /// <summary>
        /// A Currency field with 16 digits left and 2 right of the point.
        /// </summary>
        public void addFieldToCustomEntity_Currency(CustomEntityDescriptor ed, string fieldname) => addFieldToCustomEntity_Decimal(ed, fieldname, FieldDataType.Currency, true, false, false, default(decimal), 16, 2, null);
        /// <summary>
        /// This overload creates a Decimal field whose precision is given by leftDigits and
        /// rightDigits.
        /// </summary>
        public void addFieldToCustomEntity_Decimal(CustomEntityDescriptor ed, string fieldname, int leftDigits, int rightDigits) => addFieldToCustomEntity_Decimal(ed, fieldname, FieldDataType.Decimal, true, false, false, default(decimal),leftDigits, rightDigits, null);
        /// <summary>
        /// Defaults the precision to 16 digits left and 9 right of the point.
        /// </summary>
        public void addFieldToCustomEntity_Decimal(CustomEntityDescriptor ed, string fieldname) => addFieldToCustomEntity_Decimal(ed, fieldname, FieldDataType.Decimal, true, false, false, default(decimal), 16, 9, null);
        /// <summary>
        /// When the field already exists the method returns without changes. It gives no success or
        /// failure result, because outcomes are only written to Logging.
        /// </summary>
        public void addFieldToCustomEntity_Decimal(CustomEntityDescriptor ed, string fieldname, FieldDataType type, bool allowEmpty, bool isPrimary, bool genHistory, decimal? defaultvalue, int left, int right, PickListAttribute dropdown)
        {
            try
            {
                // The lookup throws on a missing name, and only then does the catch below build
                // the field.
                FieldDescriptor fd = getFieldDescriptor(fieldname, ed);
            }
            catch
            {
                string displayname = string.Format("{0} Display Name", fieldname);
                FieldDescriptor fd = new FieldDescriptor(fieldname, displayname, ed, type);

                fd.AllowEmpty = allowEmpty;
                
                fd.IsPrimary = isPrimary;
                fd.IsTracked = genHistory;


                // Precision, default and pick list are set only for Decimal and Currency.
                switch (type)
                {
                    case FieldDataType.Currency:
                    case FieldDataType.Decimal:
                        fd.Attributes[FieldProperty.DecimalPrecision] = new DecimalPrecisionAttribute(left, right);
                        // The shorter overloads pass default(decimal), which is 0 and not null, so
                        // they always store a default value of 0.
                        if (defaultvalue.HasValue) fd.Attributes[FieldProperty.DefaultValue] = new DefaultValueAttribute(defaultvalue.Value);
                        if (dropdown != null) fd.Attributes[FieldProperty.PickList] = dropdown;

                        break;
                }
                try
                {
                    actLib.actfwk.Fields.Save(fd);

                    Logging.WriteLine("Field Added - " + fieldname);
                }
                catch (Exception ex)
                {
                    Logging.WriteLine("Field Not Added - " + fieldname + " Exception - " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Creates a YesNo field with a default of false unless stated otherwise. An existing field
        /// is left untouched, and save errors appear in a message box.
        /// </summary>
        public void addFieldToCustomEntity_Bool(CustomEntityDescriptor ed, string fieldname, bool allowEmpty = true, bool isPrimary = false, bool genHistory = false, bool defaultvalue = false)
        {
            try
            {
                FieldDescriptor fd = getFieldDescriptor(fieldname, ed);
            }
            catch
            {
                string displayname = string.Format("{0} Display Name", fieldname);
                FieldDescriptor fd = new FieldDescriptor(fieldname, displayname, ed, FieldDataType.YesNo);

                fd.AllowEmpty = allowEmpty;

                fd.IsPrimary = isPrimary;
                fd.IsTracked = genHistory;

                // The default value attribute is always set, even when defaultvalue is false.
                fd.Attributes[FieldProperty.DefaultValue] = new DefaultValueAttribute(defaultvalue);

                try
                {
                    actLib.actfwk.Fields.Save(fd);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message,
                             ex.GetType().ToString() + " - " + fieldname);
                }
            }
        }

        /// <summary>
        /// Sets the field's default access, then grants the resolved teams an access entry and
        /// saves. The readonlyTeams list is not read.
        /// </summary>
        public void setFieldSecurity_ByTeam(FieldDescriptor fd, List<string> readwriteTeams, List<string> readonlyTeams, FieldSecurityAccessEnum defaultAccess)
        {
            actLib.actfwk.Fields.SecuritySetDefaultAccess(fd, defaultAccess);

            List<FieldSecurityAccessListItem> fal = new List<FieldSecurityAccessListItem>();

            if (readwriteTeams == null)
                readwriteTeams = new List<string>();

            // These two team names are appended to the caller's list itself, so a passed-in list
            // grows on every call, and the list is never empty at the Count check below.
            readwriteTeams.Add("Sales Team");
            readwriteTeams.Add("Business Administrator");

            if (readwriteTeams != null && readwriteTeams.Count > 0)
            {
                foreach (string s in readwriteTeams)
                {
                    // Do we have a valid team to work with?
                    var t = actLib.actfwk.Teams.GetTeam(s);

                    // Names that GetTeam cannot resolve are skipped. Each resolved team gets an
                    // entry built by reflection from the field, the team ID as a string, the team
                    // name and the constants shown.
                    if (t != null)
                        fal.Add((FieldSecurityAccessListItem)Reflection.invokeConstructor(typeof(FieldSecurityAccessListItem), new Type[] { fd.GetType(), typeof(string), typeof(string), typeof(char), typeof(int) }, new object[] { fd, t.ID.ToString(), t.Name, 'D', 2 }));
                }
            }

            // Teams are assigned and the field saved only when at least one team resolved. The
            // default access call above runs either way.
            if (fal.Count > 0)
            {
                actLib.actfwk.Fields.SecuritySetTeams(fd, fal.ToArray());

                actLib.actfwk.Fields.Save(fd);
            }
        }

        /// <summary>
        /// Matching is done on the exact name, and a missing field throws from getFieldDescriptor
        /// before any delete is attempted.
        /// </summary>
        public void deleteFieldFromCustomEntity(CustomEntityFieldDescriptor FD, CustomEntityDescriptor ed)
        {
            // Looks the field up by the descriptor's Name, which getFieldDescriptor matches on.
            FieldDescriptor fd = getFieldDescriptor(FD.Name, ed);

            ((FieldDescriptorManager) actLib.actfwk.Fields).Delete(fd);
        }

        /// <summary>
        /// The manager returned here is the one the field lookups, value reads and record deletion
        /// below take as input.
        /// </summary>
        public CustomSubEntityManager<CustomSubEntity> getCustomEntityManager(CustomEntityDescriptor ed)
        {
           return actLib.actfwk.CustomEntities.GetSubEntityManager<CustomSubEntity>(ed);
        }


        public CustomEntityFieldDescriptor[] getFieldDescriptors(CustomSubEntityManager<CustomSubEntity> mgr) => mgr.GetCustomEntityFieldDescriptors();


        /// <summary>
        /// Any lookup failure, including an unknown alias, yields null instead of an exception.
        /// </summary>
        public CustomEntityFieldDescriptor getFieldDescriptor_FromAlias(CustomSubEntityManager<CustomSubEntity> mgr, string alias)
        {
            try
            {
                return mgr.GetCustomEntityFieldDescriptor(alias, FieldNameType.Alias);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Same as the alias lookup, but the caller picks how the name is matched through nametype.
        /// </summary>
        public CustomEntityFieldDescriptor getFieldDescriptor(CustomSubEntityManager<CustomSubEntity> mgr, string alias, FieldNameType nametype)
        {
            try
            {
                return mgr.GetCustomEntityFieldDescriptor(alias, nametype);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Coerces the value to the field's type before setting it, and a null value is passed
        /// through as null to clear the field. For a Number field, "42" becomes 42 and the double
        /// 3.7 rounds to 4 through Convert.ToInt32. A value that cannot be converted throws to the
        /// caller.
        /// </summary>
        public void setFieldValue(CustomEntityFieldDescriptor fd, CustomSubEntity record, object value)
        {
            object valueToSet = null;

            if (value != null)
            {
                var ft = fd.ACTFieldType;

                switch (ft)
                {
                    // Types other than Character, Decimal and Number receive the value unchanged,
                    // so a Date field needs an already-typed value.
                    default:
                        valueToSet = value;
                        break;

                    case FieldDataType.Character:
                        var isStr = value.GetType() == typeof(string);

                        valueToSet = isStr ? value : value.ToString();
                        break;

                    case FieldDataType.Decimal:
                        var isDec = value.GetType() == typeof(decimal);

                        valueToSet = isDec ? value : Convert.ToDecimal(value);
                        break;

                    case FieldDataType.Number:
                        bool isInt = value.GetType() == typeof(int);

                        valueToSet = isInt ? value : Convert.ToInt32(value);
                        break;
                }
            }
            

            
            fd.SetValue(record, valueToSet);
        }


        /// <summary>
        /// A null descriptor, null record or null stored value all give an empty string.
        /// </summary>
        public string getFieldValue_String(CustomEntityFieldDescriptor fd, CustomSubEntity record)
        {
            if(fd != null && record != null)
            {
                object val = fd.GetValue(record);

                return val == null ? string.Empty : val.ToString();
            }
            else
            {
                return string.Empty;
            }
        }

        public string getFieldValue_String(string fieldname, CustomSubEntity record)
        {
            try
            {
                // The field is found by alias. An unknown alias, a null record or any other
                // failure returns an empty string.
                object temp = record.Fields[fieldname, FieldNameType.Alias];

                return temp == null ? string.Empty : temp.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }

        public DateTime getFieldValue_Date(string fieldname, CustomSubEntity record)
        {
            try
            {
                object temp = record.Fields[fieldname, FieldNameType.Alias];

                // The cast needs the stored value to be a DateTime. Any other type is caught and
                // returns DateTime.MinValue, so MinValue stands for "no usable date".
                return temp == null ? DateTime.MinValue : (DateTime)temp;
            }
            catch
            {
                return DateTime.MinValue;
            }
        }

        public decimal getFieldValue_Decimal(string fieldname, CustomSubEntity record)
        {
            try
            {
                object temp = record.Fields[fieldname, FieldNameType.Alias];

                // The unboxing cast needs the stored value to be a boxed decimal exactly. A boxed
                // int of 5 fails the cast and returns zero, not 5.
                return temp == null ? decimal.Zero : (decimal)temp;
            }
            catch
            {
                return decimal.Zero;
            }
        }

        /// <summary>
        /// The thread culture is switched to en-US only for the duration of the delete call, then
        /// the previous culture is restored.
        /// </summary>
        public void deleteCustomSubEntity(CustomSubEntity ent, CustomSubEntityManager<CustomSubEntity> mgr)
        {
            var defaultCulture = System.Threading.Thread.CurrentThread.CurrentCulture;

            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            mgr.DeleteCustomEntity(ent);

            System.Threading.Thread.CurrentThread.CurrentCulture = defaultCulture;
        }

        /// <summary>
        /// With a blank name, or a name GetPickList does not find, the field's pick list is cleared
        /// to None. A found list is attached only if the field can bind to PickListType.CC. The
        /// field is saved only when SaveChanges is true.
        /// </summary>
        public void AssignPicklist(FieldDescriptor Field, string PickList, bool isLimitToList, bool isMultiSelect, bool isTypeAhead, bool ShowDescription, bool SaveChanges)
        {
            Act.Framework.PickLists.PickList pl = null;

            if (!string.IsNullOrWhiteSpace(PickList))
            {
                 pl = (Act.Framework.PickLists.PickList)actLib.actfwk.PickLists.GetPickList(PickList);
            }


            if (pl != null)
            {
                if (Field != null && Field.CanBindTo(PickListType.CC))
                {
                    Field.Attributes[FieldProperty.PickList] = new PickListAttribute(pl, isLimitToList, isMultiSelect, isTypeAhead, ShowDescription);
                }
            }
            else
            {
                Field.Attributes[FieldProperty.PickList] = PickListAttribute.None;
            }
                // Commit the changes to the primary ACT! database
            if (SaveChanges)
            {
                actLib.actfwk.Fields.Save(Field);
            }
        }

        /// <summary>
        /// Always saves after setting the precision. A null descriptor does nothing, and ED is not
        /// read.
        /// </summary>
        public void SetDecimalPlaces(FieldDescriptor FD, CustomEntityDescriptor ED, int left, int right)
        {
            if (FD != null)
            {
                FD.Attributes[FieldProperty.DecimalPrecision] = new DecimalPrecisionAttribute(left, right);
                actLib.actfwk.Fields.Save(FD);
            }
        }

        /// <summary>
        /// Saving is optional, so several attribute changes can be batched before a single
        /// Fields.Save.
        /// </summary>
        public void SetLength(FieldDescriptor FD, int LENGTH, bool SAVE_CHANGES)
        {
            if (FD != null)
            {
                FD.Attributes[FieldProperty.Length] = new LengthAttribute(LENGTH);

                if (SAVE_CHANGES)
                {
                    actLib.actfwk.Fields.Save(FD);
                }
            }
        }

        /// <summary>
        /// Maps a source type label to an Act field type. Both MultiChoice labels map to Character,
        /// and "Integer8" maps to Currency. Any unlisted label, such as "Text", falls back to Memo.
        /// </summary>
        public FieldDataType GetFieldDataType(string TYPE_STR)
        {
            FieldDataType mFDT;

            switch (TYPE_STR)
            {
                case "Wide Memo":
                    mFDT = FieldDataType.Memo;
                    break;
                case "MultiChoice Multi":
                    mFDT = FieldDataType.Character;
                    break;
                case "MultiChoice Single":
                    mFDT = FieldDataType.Character;
                    break;
                case "Decimal":
                    mFDT = FieldDataType.Decimal;
                    break;
                case "Narrow":
                    mFDT = FieldDataType.Number;
                    break;
                case "Boolean Checkbox":
                    mFDT = FieldDataType.YesNo;
                    break;
                case "Integer8":
                    mFDT = FieldDataType.Currency;
                    break;
                default:
                    mFDT = FieldDataType.Memo;
                    break;
            }

            return mFDT;
        }

        public bool CanConvert(FieldDescriptor Field, FieldDataType NewFieldType)
        {
            return Field.CanConvertTo(NewFieldType);
        }

        /// <summary>
        /// Scans every field of the entity with an exact, case-sensitive name comparison. It throws
        /// instead of returning null when nothing matches, and the add-field methods depend on that
        /// throw to detect a missing field.
        /// </summary>
        public FieldDescriptor getFieldDescriptor(string fieldname, CustomEntityDescriptor ed)
        {
            FieldDescriptorCollection coll_fdc;
            
            coll_fdc = actLib.actfwk.Fields.GetFields(ed);

            foreach (FieldDescriptor fd in coll_fdc)
            {
                if (fd.Name == fieldname)
                {
                    return fd;
                }
            }

            throw new Exception($"Error Retrieving Field Descriptor: {fieldname}");
        }
    }
}
