using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using Act.Shared.Collections;
using Act.Framework.Database;
using Act.Framework.ComponentModel;
using Act.Framework.MutableEntities;
using Act.Framework.Lookups;
using Act.Framework.Contacts;
using Act.Framework.Opportunities;
using Act.Framework.Companies;
using Act.Framework.CustomEntities;
using Act.Framework.Phones;
using Act.Framework.Users;
using Act.Framework.Notes;

namespace IxviVex
{
    /// <summary>
    /// Opportunity helpers for the import/export sync. It converts opportunity product field values
    /// by Act field type, reads and writes the eight opportunity user fields, reads and writes
    /// detail notes, runs lookups, and resolves processes, stages and status text.
    /// </summary>
    public class Opportunities : MutableEntities
    {
        public Opportunities(ActLibrary actLibrary) : base(actLibrary, Act.Framework.RecordType.Opportunity) { }

        //******************************************************************
        /// <summary>
        /// Determine Total Discount for Opp Products. Because users can edit discounts of each product within
        /// an opportunity this method is used for compatible total discount calculation within imports/exports/server
        /// </summary>
        /// <param name="opportunity"></param>
        /// <returns></returns>
        public decimal TotalDiscount(Opportunity opportunity)
        {
            decimal totalDiscount = 0;

            if (opportunity != null)
            {
                CustomEntityList<OpportunityProduct> oppProducts = opportunity.GetProducts((SortCriteria[])null);
                if (oppProducts != null && oppProducts.Count > 0)
                {
                    foreach (OpportunityProduct oppProduct in oppProducts)
                    {
                        // Each line's discount is the per-unit difference times the quantity. For
                        // example, price 100, discount price 80 and quantity 3 add 60. Lines with
                        // no discount add 0, and an opportunity with no products returns 0.
                        totalDiscount += (oppProduct.Price - oppProduct.DiscountPrice) * oppProduct.Quantity;
                    }
                }
            }

            return totalDiscount;
        }

        //******************************************************************
        /// <summary>
        /// Gets an opportunity based on the specified ID
        /// </summary>
        /// <param name="_ID"></param>
        /// <returns></returns>
        public Opportunity getOppportunity(Guid _ID)
        {
            return actfwk.Opportunities.GetOpportunitiesByID(null, new Guid[] { _ID })[0] as Opportunity;
        }


        //******************************************************************
        /// <summary>
        /// Returns a product record by name. If more than one product shares the given name then
        /// it is left up to Act to determine which one is returned.
        /// </summary>
        /// <param name="_Name"></param>
        /// <returns></returns>
        public Product getProduct(String _Name)
        {
            return (Product)actfwk.Products.GetProductByName(_Name);
        }

        //******************************************************************
        /// <summary>
        /// Returns a product record by Item Number. If more than one product shares the given itemnumber then
        /// it is left up to Act to determine which one is returned.
        /// </summary>
        /// <param name="_ItemNumber"></param>
        /// <returns></returns>
        public Product getProductByItemNumber(String _ItemNumber)
        {
            return (Product)actfwk.Products.GetProductByItemNumber(_ItemNumber);
        }


        //******************************************************************
        /// <summary>
        /// Returns the field descriptor for a specific field on an opportunity product.
        /// The field can be specified by display name, or by table and column name (table.column).
        /// If the field is not found, an exception is thrown.
        /// </summary>
        /// <param name="_FieldName"></param>
        /// <returns></returns>
        public CustomEntityFieldDescriptor getOpportunityProductFieldDescriptor(string _FieldName)
        {
            try
            {
                DBFieldDescriptor[] fieldDescriptors = ((Act.Framework.Opportunities.ProductManager)(actfwk.Products)).OpportunityProductManager.GetFieldDescriptors();
                for (int i = 0; i < fieldDescriptors.Length; i++)
                {
                    DBFieldDescriptor fd = fieldDescriptors[i];
                    // The exact "table.column" form is compared case-sensitively first. Each
                    // descriptor is tested in array order, so the first descriptor matching either
                    // form wins.
                    if (String.Format("{0}.{1}", fd.TableName, fd.ColumnName) == _FieldName)
                    {
                        return (CustomEntityFieldDescriptor)fd;
                    }
                    else if ((fd.DisplayName != null && fd.DisplayName.ToLower() == _FieldName.ToLower()))
                    {
                        return (CustomEntityFieldDescriptor)fd;
                    }
                }
            }
            catch
            {
            }
            // Any exception raised while reading descriptors is swallowed above. A lookup failure
            // therefore surfaces as this same "not found" exception.
            throw new Exception("Unable to locate a Product field matching the field name: " + _FieldName);
        }


        //******************************************************************
        /// <summary>
        /// Returns the field descriptor for a specific field on a super product (product and customized fields)
        /// The field is specified by its display name.
        /// If the field is not found, an exception is thrown.
        /// </summary>
        /// <param name="_FieldName"></param>
        /// <returns></returns>
        public CustomEntityFieldDescriptor getProductFieldDescriptor(string _FieldName)
        {
            return getSuperProductFieldDescriptor(_FieldName);
        }


        public CustomEntityFieldDescriptor getSuperProductFieldDescriptor(string _FieldName)
        {
            try
            {
                DBFieldDescriptor[] fieldDescriptorsArray = (DBFieldDescriptor[])(actfwk.Products.GetFieldDescriptors());
                for (int i = 0; i < fieldDescriptorsArray.Length; i++)
                {
                    DBFieldDescriptor fd = fieldDescriptorsArray[i];
                    if ((fd.DisplayName != null && _FieldName.ToLower() == fd.DisplayName.ToLower()))
                    {
                        return (CustomEntityFieldDescriptor)fd;
                    }
                }

                //Then we check the customized fields, matching on the display name
                CustomEntityFieldDescriptor[] cfieldDescriptorsArray = ((Act.Framework.Opportunities.ProductManager)(actfwk.Products)).OpportunityProductManager.GetCustomEntityFieldDescriptors();
                for (int i = 0; i < cfieldDescriptorsArray.Length; i++)
                {
                    CustomEntityFieldDescriptor fd = cfieldDescriptorsArray[i];
                    // Only customized opportunity product fields are searched here, compared
                    // case-insensitively by display name. Descriptors with no display name are
                    // skipped.
                    if ((fd.DisplayName != null && _FieldName.ToLower() == fd.DisplayName.ToLower()))
                    {
                        return fd;
                    }
                }
            }
            catch
            {
            }

            throw new Exception("Unable to locate a Product field matching the field name: " + _FieldName);

        }

        //******************************************************************
        /// <summary>
        /// Returns the field descriptor for a specific field on a product
        /// The field is specified by table and column name (table.column).
        /// If the field is not found, an exception is thrown.
        /// </summary>
        /// <param name="_FieldName"></param>
        /// <returns></returns>
        public CustomEntityFieldDescriptor getProductFieldDescriptor_ByColumnName(string _FieldName)
        {
            try
            {
                CustomEntityFieldDescriptor[] fieldDescriptors = (CustomEntityFieldDescriptor[])(((Act.Framework.Opportunities.ProductManager)(actfwk.Products)).OpportunityProductManager.GetCustomEntityFieldDescriptors());
                for (int i = 0; i < fieldDescriptors.Length; i++)
                {
                    CustomEntityFieldDescriptor fd = fieldDescriptors[i];

                    // Matching is exact and case-sensitive on "table.column". A display name never
                    // matches here.
                    if (_FieldName == String.Format("{0}.{1}", fd.TableName, fd.ColumnName))
                    {
                        return fd;
                    }

                }
            }
            catch
            {
            }
            throw new Exception($"Unable to locate a Product field matching the field name: {_FieldName}");
        }


        //******************************************************************
        /// <summary>
        /// Returns the value of the specified field as a DateTime.
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldName"></param>
        /// <returns></returns>
        public DateTime getProductField_DateTime(OpportunityProduct _OppProduct, String _FieldName)
        {
            // The name resolves through the inherited getFieldDescriptor, not through the
            // product-specific lookups in this class.
            MutableEntityFieldDescriptor fd = getFieldDescriptor(_FieldName);
            return getProductField_DateTime(_OppProduct, fd);
        }


        //******************************************************************
        /// <summary>
        /// Returns the value of the specified field as a DateTime. 
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldDescriptor"></param>
        /// <returns></returns>
        public DateTime getProductField_DateTime(OpportunityProduct _OppProduct, MutableEntityFieldDescriptor _FieldDescriptor)
        {
            DateTime rtnvalue;

            if ((_FieldDescriptor != null) && (_OppProduct != null))
            {
                Object obj = _FieldDescriptor.GetValue(_OppProduct);

                if ((obj == null) || (obj == DBNull.Value))
                {
                    // DateTime.MinValue stands for "no date". Callers test for MinValue rather
                    // than null.
                    rtnvalue = DateTime.MinValue; //empty, sentinel value of DateTime
                }
                else
                {
                    bool isDateTimeObject = (obj.GetType() == typeof(DateTime) ? true : false);
                    if (isDateTimeObject == true)
                    {
                        rtnvalue = (DateTime)obj;  //we've verified it can be represented as a DateTime so direct conversion
                    }
                    else
                    {
                        bool objIsString = (obj.GetType() == typeof(string));
                        DateTime _parseDt;
                        // Only string values are parsed, using the current culture. Any other
                        // non-DateTime type yields MinValue.
                        if (objIsString && DateTime.TryParse(obj.ToString(), out _parseDt))
                        {
                            rtnvalue = _parseDt;
                        }
                        else
                        {
                            rtnvalue = DateTime.MinValue;
                        }
                    }
                }
            }
            else
            {
                rtnvalue = DateTime.MinValue; //naught, sentinal value of DateTime here in case of error
            }

            return rtnvalue;

        }

        //******************************************************************
        /// <summary>
        /// Returns the value of the field as a string
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldName"></param>
        /// <param name="_LongDateFormat"></param>
        /// <returns></returns>
        public string getProductField_String(OpportunityProduct _OppProduct, String _FieldName, bool _LongDateFormat = false)
        {
            bool _ProductLoaded = (_OppProduct != null);

            String valueAsString;
            if (_ProductLoaded == true)
            {
                // This lookup throws when no field matches, so an unknown name raises an exception
                // instead of returning an empty string.
                CustomEntityFieldDescriptor fd = this.getOpportunityProductFieldDescriptor(_FieldName);
                object value = this.getProductField(_OppProduct, fd);
                // Date and AnnualEvent values are shown without a time part. With the long format
                // "D", the text depends on the current culture.
                bool isDateField = (fd.ACTFieldType == FieldDataType.Date) || (fd.ACTFieldType == FieldDataType.AnnualEvent);
                if ((value != null) && isDateField && (value.GetType() == typeof(DateTime)))
                {
                    DateTime obj = (DateTime)value;
                    if (_LongDateFormat == true)
                    {
                        valueAsString = obj.ToString("D");
                    }
                    else
                    {
                        valueAsString = obj.ToShortDateString();
                    }
                }
                else if ((value != null) && (fd.ACTFieldType == FieldDataType.Decimal) && (value.GetType() == typeof(decimal)))
                {
                    // "N2" gives two decimals with group separators. For example, 1234.5 becomes
                    // "1,234.50" under an en-US culture.
                    valueAsString = ((decimal)value).ToString("N2");
                }
                else if (value == DBNull.Value)
                {
                    valueAsString = "";
                }
                else if (value != null)
                {
                    valueAsString = value.ToString();
                }
                else
                {
                    valueAsString = "";
                }
            }
            else
            {
                valueAsString = String.Empty;
            }

            return valueAsString;

        }

        //******************************************************************
        /// <summary>
        /// Returns the value of the field as a string prepared for use in an HTML email:
        /// line breaks are converted to HTML breaks.
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldDescriptor"></param>
        /// <param name="_StringFormat"></param>
        /// <returns></returns>
        public string getProductField_StringHTML(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, string _StringFormat = null)
        {
            string strValue = getProductField_String(_OppProduct, _FieldDescriptor, _StringFormat);

            if (!String.IsNullOrEmpty(strValue))
            {
                // Environment.NewLine is "\r\n" on Windows, so a bare "\n" is not converted.
                // Values with no line breaks have "<br/" rewritten to "<br", which turns "<br/>"
                // into "<br>".
                bool containsCRLF = strValue.Contains(System.Environment.NewLine);
                if (containsCRLF == true)
                {
                    strValue = strValue.Replace(System.Environment.NewLine, "<br/>");
                }
                else if (strValue.Contains("<br/"))
                {
                    strValue = strValue.Replace("<br/", "<br");
                }
            }

            return strValue;
        }

        //******************************************************************
        /// <summary>
        /// Returns the value of the field as a string
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldDescriptor"></param>
        /// <param name="_StringFormat"></param>
        /// <returns></returns>
        public string getProductField_String(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, string _StringFormat = null)
        {
            String valueAsString;
            if ((_FieldDescriptor == null) || (_OppProduct == null))
            {
                valueAsString = string.Empty;
            }
            else
            {
                object obj = getProductField(_OppProduct, _FieldDescriptor);
                FieldDataType fieldType = _FieldDescriptor.ACTFieldType;

                // Date-only types drop the time, Time keeps only the short time, and DateTime uses
                // the full culture format. A DateTime held in any other field type falls to
                // ToString at the end.
                if ((obj != null) && ((fieldType == FieldDataType.Date) || (fieldType == FieldDataType.AnnualEvent)) && (obj.GetType() == typeof(DateTime)))
                {
                    DateTime src = (DateTime)obj;

                    //no hours/minutes specified
                    valueAsString = src.ToShortDateString();
                }
                else if ((obj != null) && (fieldType == FieldDataType.Time) && (obj is System.DateTime))
                {
                    DateTime src = (DateTime)obj;

                    //gets its Short Time....
                    valueAsString = src.ToShortTimeString();
                }
                else if ((obj != null) && (fieldType == FieldDataType.DateTime) && (obj is System.DateTime))
                {
                    valueAsString = ((System.DateTime)obj).ToString();
                }
                else if ((obj != null) && (fieldType == FieldDataType.Decimal) && (obj.GetType() == typeof(decimal)))
                {
                    // Decimal fields always give two decimals, for example 7 becomes "7.00".
                    // Currency values are not in this branch and use plain ToString.
                    valueAsString = ((Decimal)obj).ToString("N2");
                }
                else if ((obj == null) || (obj == DBNull.Value))
                {
                    valueAsString = "";
                }
                else
                {
                    valueAsString = obj.ToString();
                }
            }

            return valueAsString;
        }




        //******************************************************************
        /// <summary>
        /// Returns the value of the specified field on an opportunity product.
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldDescriptor"></param>
        /// <returns></returns>
        public object getProductField(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            Object rtnObj;
            if (_FieldDescriptor != null && _OppProduct != null)
            {

                rtnObj = _FieldDescriptor.GetValue(_OppProduct);

            }
            else
            {
                rtnObj = null;
            }
            return rtnObj;
        }

        /// <summary>
        /// Gets the product int field.
        /// </summary>
        /// <param name="oppProduct">The opp product.</param>
        /// <param name="fieldName">The fieldname.</param>
        /// <returns></returns>
        public int? getProductField_IntN(OpportunityProduct oppProduct, string fieldName)
        {
            return getProductField_IntN(oppProduct, getProductFieldDescriptor(fieldName));
        }

        /// <summary>
        /// Gets the product int field.
        /// </summary>
        /// <param name="_OppProduct">The opp product.</param>
        /// <param name="_FieldDescriptor">The field descriptor.</param>
        /// <returns></returns>
        public int? getProductField_IntN(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            if ((_FieldDescriptor != null) && (_OppProduct != null))
            {
                Object obj = _FieldDescriptor.GetValue(_OppProduct);
                if (obj != null)
                {
                    // Number fields return here only when the value is a boxed int. Decimal and
                    // Currency values are rounded by Convert.ToInt32, which rounds half to even,
                    // so 2.5 gives 2 and 3.5 gives 4.
                    if (_FieldDescriptor.ACTFieldType == FieldDataType.Number)
                    {
                        if (obj is Int32)
                            return (int?)(int)obj;
                    }
                    else if ((_FieldDescriptor.ACTFieldType == FieldDataType.Decimal || _FieldDescriptor.ACTFieldType == FieldDataType.Currency) && obj is decimal)
                        return (int?)Convert.ToInt32(obj);
                }

                // Any other non-null, non-DBNull value is unboxed directly as int.
                if (obj != DBNull.Value && obj != null)
                {
                    return (int?)((int)obj);
                }
                else
                {
                    return default(int?);
                }

            }
            else
            {
                return default(int?);
            }
        }

        public decimal getProductField_Decimal(OpportunityProduct _OppProduct, string _FieldName)
        {
            CustomEntityFieldDescriptor fd = this.getProductFieldDescriptor(_FieldName);
            return getProductField_Decimal(_OppProduct, fd);
        }


        //******************************************************************
        /// <summary>
        /// Returns the value of the specified field as a decimal.
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldName"></param>
        /// <returns></returns>
        public Decimal? getProductField_DecimalN(OpportunityProduct _OppProduct, string _FieldName)
        {
            CustomEntityFieldDescriptor fd = this.getProductFieldDescriptor(_FieldName);
            // This delegates to the non-nullable overload, so the result here always has a value.
            // A null or empty field reads as 0.
            return getProductField_Decimal(_OppProduct, fd);
        }


        /// <summary>
        /// Gets the product field_ decimal.
        /// </summary>
        /// <param name="_OppProduct">The opp product.</param>
        /// <param name="_FieldName">Name of the field.</param>
        /// <param name="_DefaultValue">The default value.</param>
        /// <returns></returns>
        public Decimal getProductField_Decimal(OpportunityProduct _OppProduct, String _FieldName, decimal _DefaultValue)
        {
            decimal retVal;
            CustomEntityFieldDescriptor fd = this.getProductFieldDescriptor(_FieldName);
            Decimal? nullableValue = this.getProductField_Decimal(_OppProduct, fd, _DefaultValue);
            bool hasValue = nullableValue.HasValue;
            if (hasValue == true)
            {
                retVal = nullableValue.Value;
            }
            else
            {
                retVal = _DefaultValue;
            }
            return retVal;
        }

        /// <summary>
        /// Returns the value of the specified field as a decimal. The default value is returned
        /// when the field descriptor or the product is missing.
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldDescriptor"></param>
        /// <param name="_DefaultValue"></param>
        /// <returns></returns>
        public Decimal getProductField_Decimal(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, decimal _DefaultValue)
        {
            decimal retVal;
            if ((_FieldDescriptor != null) && (_OppProduct != null))
            {
                object value = getProductField(_OppProduct, _FieldDescriptor);
                bool isNumericField = (_FieldDescriptor.ACTFieldType == FieldDataType.Decimal) ||
                        (_FieldDescriptor.ACTFieldType == FieldDataType.Currency);
                // A null or DBNull field reads as zero, not as the default. The default applies
                // only when the descriptor or the product is missing.
                if ((value != null) && (_FieldDescriptor.ACTFieldType == FieldDataType.Currency) && (value is decimal))
                {
                    retVal = (decimal)value;
                }
                else if ((value != null) && isNumericField && (value is decimal))
                {
                    retVal = Convert.ToDecimal(value);
                }
                else if ((value == null) || (value == DBNull.Value))
                {
                    retVal = decimal.Zero;
                }
                else
                    retVal = (decimal)value;
            }
            else
            {
                retVal = _DefaultValue; //default value
            }
            return retVal;
        }

        /// <summary>
        /// Returns the value of the specified field as a decimal.
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldDescriptor"></param>
        /// <returns></returns>
        public Decimal getProductField_Decimal(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            decimal retVal;
            if ((_FieldDescriptor != null) && (_OppProduct != null))
            {
                object value = getProductField(_OppProduct, _FieldDescriptor);
                bool isNumericField = (_FieldDescriptor.ACTFieldType == FieldDataType.Decimal) ||
                        (_FieldDescriptor.ACTFieldType == FieldDataType.Currency);
                // This mirrors the overload above, except that a missing descriptor or product
                // gives zero.
                if ((value != null) && (_FieldDescriptor.ACTFieldType == FieldDataType.Currency) && (value is decimal))
                {
                    retVal = (decimal)value;
                }
                else if ((value != null) && isNumericField && (value is decimal))
                {
                    retVal = Convert.ToDecimal(value);
                }
                else if ((value == null) || (value == DBNull.Value))
                {
                    retVal = decimal.Zero;
                }
                else
                    retVal = (decimal)value;
            }
            else
            {
                retVal = decimal.Zero; //default value
            }
            return retVal;

        }

        /// <summary>
        /// Returns the value of the specified field as a boolean.
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldName"></param>
        /// <returns></returns>
        public bool getProductField_Bool(OpportunityProduct _OppProduct, string _FieldName)
        {
            bool theBoolVal;

            // An empty name returns false without any lookup. A name that matches no field makes
            // getProductFieldDescriptor throw rather than return null.
            bool defaultFieldNameSpecified = !String.IsNullOrEmpty(_FieldName);
            if (defaultFieldNameSpecified == true)
            {

                CustomEntityFieldDescriptor fd = this.getProductFieldDescriptor(_FieldName);
                if (fd != null)
                {
                    bool _ProductLoaded = (_OppProduct != null);
                    Object obj;
                    if (_ProductLoaded == true)
                    {
                        obj = this.getProductField(_OppProduct, fd);
                    }
                    else
                    {
                        obj = null;
                    }
                    if (obj != null)
                    {
                        bool isYesNoBool = (fd.ACTFieldType == FieldDataType.YesNo) && (obj is bool);
                        if (isYesNoBool == true)
                        {
                            theBoolVal = (bool)obj;
                        }
                        else
                        {
                            // Values that are not a YesNo bool are parsed with bool.TryParse. That
                            // accepts "True" or "false" in any case, but "Yes" or "1" give false.
                            bool parsedSuccesfully = bool.TryParse(obj.ToString(), out theBoolVal);
                            if (parsedSuccesfully == false)
                            {
                                theBoolVal = false;
                            }
                        }
                    }
                    else
                    {
                        theBoolVal = false;
                    }
                }
                else
                {
                    theBoolVal = false;
                }
            }
            else
            {
                theBoolVal = false;
            }
            return theBoolVal;
        }


        /// <summary>
        /// Returns the value of the specified field as a boolean.
        /// </summary>
        /// <param name="_OppProduct"></param>
        /// <param name="_FieldDescriptor"></param>
        /// <returns></returns>
        public bool getProductField_Bool(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            bool v;
            bool _FieldDescriptorNotNull = (_FieldDescriptor != null);
            if (_FieldDescriptorNotNull == true)
            {
                bool _ProductLoaded = (_OppProduct != null);
                if (_ProductLoaded == true)
                {
                    Object obj = this.getProductField(_OppProduct, _FieldDescriptor);
                    bool isBoolValue = (obj != null);
                    if (isBoolValue == true)
                    {
                        bool field = (_FieldDescriptor.ACTFieldType == FieldDataType.YesNo) && (obj is bool);
                        if (field == true)
                        {
                            v = (bool)obj;
                        }
                        else
                        {
                            // The parse rules match the name-based overload above.
                            bool tryParse = bool.TryParse(obj.ToString(), out v);
                            if (!tryParse)
                                v = false;
                        }
                    }
                    else
                    {
                        v = false;
                    }
                }
                else
                {
                    v = false;
                }
            }
            else
            {
                v = false;
            }

            return v;

        }


        /// <summary>
        /// Gets the product int field.
        /// </summary>
        /// <param name="oppProduct">The opp product.</param>
        /// <param name="fieldname">Name of the field.</param>
        /// <param name="defaultValue">The default value.</param>
        /// <returns></returns>
        public int getProductField_Int(OpportunityProduct oppProduct, string fieldname, int defaultValue)
        {
            int? intValue = this.getProductField_IntN(oppProduct, fieldname);

            bool nullableIntegerHasValue = intValue.HasValue;
            int retVal;
            if (nullableIntegerHasValue == true)
            {
                retVal = intValue.Value;
            }
            else
            {
                retVal = defaultValue;
            }
            return retVal;
        }

        /// <summary>
        /// Gets the product int field.
        /// </summary>
        /// <param name="_OppProduct">The opp product.</param>
        /// <param name="_FieldDescriptor">The field descriptor.</param>
        /// <param name="_DefaultValue">The default value.</param>
        /// <returns></returns>
        public int getProductField_Int(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, int _DefaultValue)
        {
            int retVal;
            int? intValue = this.getProductField_IntN(_OppProduct, _FieldDescriptor);
            bool nullableIntegerHasValue = intValue.HasValue;
            if (nullableIntegerHasValue == true)
            {
                retVal = intValue.Value;
            }
            else
            {
                retVal = _DefaultValue;
            }
            return retVal;
        }

        /// <summary>
        /// Sets the field value. The user field name sets the record manager from a user name.
        /// </summary>
        /// <param name="_Product"></param>
        /// <param name="_FieldName"></param>
        /// <param name="_FieldValue"></param>
        public void setProductField(OpportunityProduct _Product, string _FieldName, object _FieldValue)
        {
            User userObj;
            CustomEntityFieldDescriptor fd;
            try
            {
                // Only the exact lowercase name "user" is treated as the record manager. An
                // unknown user name leaves the product unchanged, and an empty value falls through
                // to an ordinary field lookup.
                bool _FieldNameBool = _FieldName == "user";
                if ((_FieldNameBool == true) && (_FieldValue != null) && !String.IsNullOrEmpty(_FieldValue.ToString()))
                {
                    userObj = ac.Users.getUser((string)null, _FieldValue.ToString(), false);
                    if (userObj != null)
                    {
                        _Product.SetRecordManager(userObj);
                    }
                    return;
                }

                // This lookup throws when no field matches. The catch below rewraps that with the
                // field name.
                fd = this.getSuperProductFieldDescriptor(_FieldName);
                if (fd != null)
                {
                    if (_FieldValue != null)
                    {
                        setField(_Product, fd, _FieldValue);
                    }
                    else
                    {
                        // A null value is passed as an empty string, which setField stores as ""
                        // to clear the field.
                        setField(_Product, fd, "");
                    }
                }
            }
            catch (Exception ex2)
            {
                throw new Exception("Failed to set record field " + _FieldName + " with error " + ex2.Message);
            }
        }

        /// <summary>
        /// Sets the field value.
        /// </summary>
        /// <param name="_Product">The opp product.</param> 
        /// <param name="_FieldDescriptor">The field descriptor.</param>
        /// <param name="_FieldValue">The field value.</param>
        public void setProductField(OpportunityProduct _Product, CustomEntityFieldDescriptor _FieldDescriptor, object _FieldValue)
        {
            try
            {
                bool fieldDescriptorNotNull = (_FieldDescriptor != null);
                if (fieldDescriptorNotNull == true)
                {
                    bool objNotNull = _FieldValue != null;
                    if (objNotNull == true)
                    {
                        this.setField(_Product, _FieldDescriptor, _FieldValue);
                    }
                    else
                    {
                        String temp = "";
                        this.setField(_Product, _FieldDescriptor, temp);
                    }
                } //end if val != null

            }
            catch (Exception e2)
            {
                // The inner message is kept, but the original exception type and stack are
                // replaced.
                throw new Exception("Failed to set record field with error " + e2.Message);
            }
        }

        //******************************************************************
        /// <summary>
        /// Sets the field value, converting it according to the Act field type.
        /// </summary>
        /// <param name="_Product"></param>
        /// <param name="_FieldDescriptor"></param>
        /// <param name="_FieldValue"></param>
        public void setField(OpportunityProduct _Product, CustomEntityFieldDescriptor _FieldDescriptor, Object _FieldValue)
        {
            bool _FieldDescriptorIsNull = (_FieldDescriptor == null);
            if (_FieldDescriptorIsNull == true)
            {
                return;
            }

            // Null, or anything whose ToString is empty, clears the field before any type
            // conversion.
            bool valueIsEmpty = (_FieldValue == null) || (_FieldValue.ToString() == string.Empty);
            if (valueIsEmpty == true)
            {
                _FieldDescriptor.SetValue(_Product, "");
                return;
            }

            string strFieldValue = _FieldValue.ToString();

            // The "User" field is not written as a value. The text is resolved as a user and set
            // as the record manager.
            bool isUserLookupField = _FieldDescriptor.DisplayName == "User";
            if (isUserLookupField == true)
            {
                User userObj = ac.Users.getUser((string)null, strFieldValue, false);
                if (userObj != null)
                {
                    _Product.SetRecordManager(userObj);
                }
                return;
            }

            switch (_FieldDescriptor.ACTFieldType)
            {
                case FieldDataType.YesNo:
                    bool boolValue;
                    // bool.TryParse takes "true"/"false" in any case, and "yes" in any case also
                    // gives true. Anything else, including "1", stores false.
                    if (bool.TryParse(strFieldValue, out boolValue))
                    {
                        _FieldDescriptor.SetValue(_Product, (object)boolValue);
                    }
                    else if (strFieldValue.ToLower() == "yes")
                    {
                        _FieldDescriptor.SetValue(_Product, (object)true);
                    }
                    else
                    {
                        _FieldDescriptor.SetValue(_Product, (object)false);
                    }
                    break;
                case FieldDataType.Character:
                case FieldDataType.InitialCaps:
                case FieldDataType.Lowercase:
                case FieldDataType.Uppercase:
                    // Text longer than the field size is cut to fit. For example, size 5 with
                    // "abcdefg" stores "abcde".
                    StringSizeAttribute attrib = (StringSizeAttribute)_FieldDescriptor.Attributes[typeof(StringSizeAttribute)];
                    if (attrib.Size < strFieldValue.Length)
                    {
                        _FieldDescriptor.SetValue(_Product, strFieldValue.Substring(0, attrib.Size));
                    }
                    else
                    {
                        _FieldDescriptor.SetValue(_Product, strFieldValue);
                    }
                    break;
                case FieldDataType.Number:
                    // A lone "-" clears the field. Boxed int.MinValue and int.MaxValue are also
                    // written as empty.
                    if (strFieldValue == "-")
                    {
                        _FieldDescriptor.SetValue(_Product, "");
                    }
                    else if (_FieldValue is int)
                    {
                        if (((int)_FieldValue == int.MinValue) || ((int)_FieldValue == int.MaxValue))
                        {
                            _FieldDescriptor.SetValue(_Product, "");
                        }
                        else
                        {
                            _FieldDescriptor.SetValue(_Product, _FieldValue);
                        }
                    }
                    else
                    {
                        // A trailing '%' is removed and the decimal is truncated toward zero, so
                        // "12.7%" stores 12. Unparsable text throws a FormatException to the
                        // caller.
                        _FieldDescriptor.SetValue(_Product, (int)Convert.ToDecimal(strFieldValue.TrimEnd(new char[] { '%' })));
                    }
                    break;
                case FieldDataType.Decimal:
                case FieldDataType.Currency:
                    // A lone "-" clears the field. Decimal values are stored as they are, and
                    // doubles are converted.
                    if (strFieldValue == "-")
                    {
                        _FieldDescriptor.SetValue(_Product, "");
                    }
                    else if (_FieldValue.GetType() == typeof(decimal))
                    {
                        _FieldDescriptor.SetValue(_Product, _FieldValue);
                    }
                    else if (_FieldValue.GetType() == typeof(double))
                    {
                        _FieldDescriptor.SetValue(_Product, Convert.ToDecimal(_FieldValue));
                    }
                    else
                    {
                        // Currency symbols "$", commas and a trailing '%' are stripped before
                        // conversion, so "$1,250.50" stores 1250.50. Conversion uses the current
                        // culture and throws on text that is still unparsable.
                        strFieldValue = strFieldValue.Replace("$", "").Replace(",", "").TrimEnd(new char[] { '%' });
                        _FieldDescriptor.SetValue(_Product, Convert.ToDecimal(strFieldValue));
                    }
                    break;
                case FieldDataType.Phone:
                    string CountryCode;
                    // The phone text is formatted for the country name taken from the product
                    // entity before it is stored.
                    Act.Framework.Phones.PhoneNumberFieldDescriptor pnFD = (Act.Framework.Phones.PhoneNumberFieldDescriptor)(actfwk.PhoneManager.GetPhoneNumberFieldDescriptor(_FieldDescriptor.TableName + "." + _FieldDescriptor.ColumnName));
                    CountryCode = actfwk.PhoneManager.CountryNameFromEntity(_Product);
                    pnFD.SetValue(_Product, ac.formatPhone(strFieldValue, CountryCode, false));
                    break;
                case FieldDataType.Date:
                case FieldDataType.DateTime:
                case FieldDataType.AnnualEvent:
                    try
                    {
                        bool valueIsDateTimeDataType = typeof(System.DateTime) == _FieldValue.GetType();
                        // A DateTime equal to MinValue is not stored directly. It falls through to
                        // parsing its own text.
                        if ((valueIsDateTimeDataType == true) && ((DateTime)_FieldValue != DateTime.MinValue))
                        {
                            _FieldDescriptor.SetValue(_Product, _FieldValue);
                        }
                        else if (_FieldValue is double)
                        {
                            // Doubles are read as OLE Automation dates, counted in days from
                            // 1899-12-30. For example, 1.5 becomes 1899-12-31 12:00.
                            _FieldDescriptor.SetValue(_Product, DateTime.FromOADate((double)_FieldValue));
                        }
                        else if (_FieldValue is decimal)
                        {
                            _FieldDescriptor.SetValue(_Product, DateTime.FromOADate(Convert.ToDouble((decimal)_FieldValue)));
                        }
                        else
                        {
                            //convert valuefield to a datetime
                            DateTime? parsedDate = ac.parseDate(strFieldValue);

                            bool hasValue = parsedDate.HasValue;
                            if (hasValue == true)
                            {
                                _FieldDescriptor.SetValue(_Product, parsedDate.Value);
                            }
                            else
                            {
                                // Text that ac.parseDate cannot read clears the date.
                                _FieldDescriptor.SetValue(_Product, "");
                            }
                        }
                    }
                    catch { }
                    break;
                default:
                    _FieldDescriptor.SetValue(_Product, strFieldValue);
                    break;
            }
        }




        /// <summary>
        /// Creates a new opportunity product. When an opportunity is given, the product is linked to it and saved.
        /// </summary>
        /// <param name="_Name"></param>
        /// <param name="_Cost"></param>
        /// <param name="_Price"></param>
        /// <param name="_Quantity"></param>
        /// <param name="opportunity"></param>
        /// <returns></returns>
        public OpportunityProduct new_OpportunityProduct(string _Name, decimal _Cost, decimal _Price, decimal _Quantity, Opportunity opportunity = null)
        {
            return new_OpportunityProduct(_Name, "", _Cost, _Price, _Quantity, 0.0m, opportunity);
        }

        /// <summary>
        /// Creates a new opportunity product. When an opportunity is given, the product is linked to it and saved.
        /// </summary>
        /// <param name="_Name"></param>
        /// <param name="_ItemNumber"></param>
        /// <param name="_Cost"></param>
        /// <param name="_Price"></param>
        /// <param name="_Quantity"></param>
        /// <param name="_Discount"></param>
        /// <param name="opportunity"></param>
        /// <returns></returns>
        public OpportunityProduct new_OpportunityProduct(string _Name, string _ItemNumber, decimal _Cost, decimal _Price, decimal _Quantity, decimal _Discount, Opportunity opportunity = null)
        {
            OpportunityProduct rtnOppProduct = actfwk.Products.OpportunityProductManager.CreateCustomEntity();
            rtnOppProduct.Name = _Name;
            rtnOppProduct.ItemNumber = _ItemNumber;
            rtnOppProduct.Cost = _Cost;
            rtnOppProduct.Price = _Price;
            rtnOppProduct.Quantity = _Quantity;
            rtnOppProduct.Discount = _Discount;
            // The product is saved only when linked to an opportunity. Otherwise the caller must
            // link and Update it.
            if (opportunity != null)
            {
                rtnOppProduct.SetOpportunities(actfwk.Opportunities.GetOpportunityAsOpportunityList(opportunity));
                rtnOppProduct.Update();
            }


            return rtnOppProduct;
        }


        /// <summary>
        /// Adds a new product to the parent opportunity
        /// </summary>
        /// <param name="_Opp"></param>
        /// <param name="_Name"></param>
        /// <param name="_Cost"></param>
        /// <param name="_Price"></param>
        /// <param name="_Quantity"></param>
        /// <returns></returns>
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, String _Name, decimal _Cost, decimal _Price, decimal _Quantity)
        {
            return add_OpportunityProduct(_Opp, _Name, "", _Cost, _Price, _Quantity);
        }

        /// <summary>
        /// Adds a new product to the parent opportunity, retrying when an error occurs.
        /// </summary>
        /// <param name="_Opp"></param>
        /// <param name="_Name"></param>
        /// <param name="_ItemNumber"></param>
        /// <param name="_Cost"></param>
        /// <param name="_Price"></param>
        /// <param name="_Quantity"></param>
        /// <returns></returns>
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, String _Name, string _ItemNumber, decimal _Cost, decimal _Price, decimal _Quantity)
        {
            int errCount = 0;
            OpportunityProduct rtnOppProduct = null;
            bool tryAgain = true;
            while (tryAgain)
            {
                try
                {
                    // There are up to five attempts. Each failure shows a modal message box on the
                    // calling thread, and after the fifth failure the method returns null.
                    rtnOppProduct = add_OpportunityProduct(_Opp, _Name, _ItemNumber, _Cost, _Price, _Quantity, 0.0m);
                    tryAgain = false;
                }
                catch (Exception e)
                {
                    errCount++;
                    if (errCount < 5)
                    {
                        System.Windows.Forms.MessageBox.Show("Could not add product due to the following error: " + e.Message, "Error Adding Product", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    else
                    {
                        System.Windows.Forms.MessageBox.Show("Failed to Add Product due to the following error: " + e.Message, "Failed to Add Product", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        rtnOppProduct = null;
                        tryAgain = false;
                    }
                }
            }
            return rtnOppProduct;
        }


        //******************************************************************
        /// <summary>
        /// Adds a new opportunity product to an opportunity and saves the product.
        /// Returns the new opportunity product
        /// </summary>
        /// <param name="_Opp"></param>
        /// <param name="_Name"></param>
        /// <param name="_Cost"></param>
        /// <param name="_Price"></param>
        /// <param name="_Quantity"></param>
        /// <param name="_Discount"></param>
        /// <returns></returns>
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, String _Name, decimal _Cost, decimal _Price, decimal _Quantity, decimal _Discount)
        {
            return add_OpportunityProduct(_Opp, _Name, "", _Cost, _Price, _Quantity, _Discount);
        }



        //******************************************************************
        /// <summary>
        /// Adds a new opportunity product to an opportunity and saves the product.
        /// Returns the new opportunity product
        /// </summary>
        /// <param name="_Opp"></param>
        /// <param name="_Name"></param>
        /// <param name="_ItemNumber"></param>
        /// <param name="_Cost"></param>
        /// <param name="_Price"></param>
        /// <param name="_Quantity"></param>
        /// <param name="_Discount"></param>
        /// <returns></returns>
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, String _Name, string _ItemNumber, decimal _Cost, decimal _Price, decimal _Quantity, decimal _Discount)
        {
            OpportunityProduct rtnOppProduct;

            // The product is created without an opportunity, so it is not saved until the Update
            // below.
            rtnOppProduct = new_OpportunityProduct(_Name, _Cost, _Price, _Quantity);
            rtnOppProduct.SetOpportunities(actfwk.Opportunities.GetOpportunityAsOpportunityList(_Opp));
            rtnOppProduct.ItemNumber = _ItemNumber;
            rtnOppProduct.Discount = _Discount;
            // This single Update saves the opportunity link, item number and discount together.
            rtnOppProduct.Update();

            return rtnOppProduct;
        }

        //******************************************************************
        /// <summary>
        /// Gets the value of the specified user field on an opportunity.
        /// </summary>
        /// <param name="_Opportunity"></param>
        /// <param name="_UserFieldNumber"></param>
        /// <returns></returns>
        private object getUserFieldValue(Opportunity _Opportunity, int _UserFieldNumber)
        {
            object rtnVal;
            // Only user fields 1 to 8 exist. Any other number yields null.
            switch (_UserFieldNumber)
            {
                case 1:
                    rtnVal = _Opportunity.User1;
                    break;
                case 2:
                    rtnVal = _Opportunity.User2;
                    break;
                case 3:
                    rtnVal = _Opportunity.User3;
                    break;
                case 4:
                    rtnVal = _Opportunity.User4;
                    break;
                case 5:
                    rtnVal = _Opportunity.User5;
                    break;
                case 6:
                    rtnVal = _Opportunity.User6;
                    break;
                case 7:
                    rtnVal = _Opportunity.User7;
                    break;
                case 8:
                    rtnVal = _Opportunity.User8;
                    break;
                default:
                    rtnVal = null;
                    break;
            }
            return rtnVal;
        }


        //******************************************************************
        /// <summary>
        /// Gets the value of the specified field on an opportunity.
        /// </summary>
        /// <param name="_Opportunity"></param>
        /// <param name="_UserFieldNumber"></param>
        /// <returns></returns>
        public decimal getUserField_Decimal(Opportunity _Opportunity, int _UserFieldNumber)
        {
            decimal val;
            object obj = getUserFieldValue(_Opportunity, _UserFieldNumber);

            // Only a value whose exact type is decimal is returned. Null or any other type reads
            // as 0.
            bool notDecimal = (obj == null) || (obj.GetType() != typeof(decimal));
            if (notDecimal == true)
            {
                val = decimal.Zero;
            }
            else
            {
                val = (decimal)obj;
            }

            return val;
        }


        //******************************************************************
        /// <summary>
        /// Gets the value of the specified field on an opportunity.
        /// </summary>
        /// <param name="_Opportunity"></param>
        /// <param name="_UserFieldNumber"></param>
        /// <returns></returns>
        public DateTime getUserField_DateTime(Opportunity _Opportunity, int _UserFieldNumber)
        {
            DateTime retVal;

            Object obj = getUserFieldValue(_Opportunity, _UserFieldNumber);

            // A non-DateTime string is parsed with the current culture. An unparsable or missing
            // value gives MinValue, the "no date" sentinel.
            bool objDateTimeDataType = (obj != null) && (obj.GetType() == typeof(DateTime));
            if (objDateTimeDataType == true)
            {
                retVal = (DateTime)obj;
            }
            else if ((obj != null) && (obj.GetType() == typeof(string))) //see if its a string. If so, parse it to a date time
            {
                DateTime parsedDate;
                bool parsed = DateTime.TryParse(obj.ToString(), out parsedDate);
                if (parsed == true)
                {
                    retVal = parsedDate;
                }
                else
                {
                    retVal = DateTime.MinValue;
                }
            }
            else
            {
                retVal = DateTime.MinValue;
            }


            return retVal;

        }


        //******************************************************************
        /// <summary>
        /// Sets the value of the specified field on an opportunity. Do not call save on the opportunity
        /// here, that will be handled automatically at a higher level.
        /// </summary>
        /// <param name="_Opportunity"></param>
        /// <param name="_UserFieldNumber"></param>
        /// <param name="_FieldValue"></param>
        public void setUserField(Opportunity _Opportunity, int _UserFieldNumber, object _FieldValue)
        {
            // Numbers outside 1 to 8 are ignored without error.
            switch (_UserFieldNumber)
            {
                case 1:
                    _Opportunity.User1 = _FieldValue;
                    break;
                case 2:
                    _Opportunity.User2 = _FieldValue;
                    break;
                case 3:
                    _Opportunity.User3 = _FieldValue;
                    break;
                case 4:
                    _Opportunity.User4 = _FieldValue;
                    break;
                case 5:
                    _Opportunity.User5 = _FieldValue;
                    break;
                case 6:
                    _Opportunity.User6 = _FieldValue;
                    break;
                case 7:
                    _Opportunity.User7 = _FieldValue;
                    break;
                case 8:
                    _Opportunity.User8 = _FieldValue;
                    break;
                default:
                    break;
            }
        }





        /// <summary>
        /// Gets the details text of the first note regarding the opportunity record.
        /// </summary>
        /// <param name="opportunity"></param>
        /// <returns></returns>
        public string GetDetailsText(Opportunity opportunity)
        {
            // Notes are sorted ascending by display date, so index 0 is the earliest note, not the
            // newest.
            NoteSortCriteria[] sortCriteria = new NoteSortCriteria[] { new NoteSortCriteria(new NoteFieldDescriptor(NoteField.DisplayDate), ListSortDirection.Ascending) };

            NoteList notes = (NoteList)actfwk.Notes.GetNotes(sortCriteria, opportunity, (Act.Framework.IFilterCriteria[])null, false);

            if (notes != null && notes.Count > 0)
            {
                return Converters.ToPlainText(notes[0].NoteText);
            }
            else
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the first note regarding the opportunity record.
        /// </summary>
        /// <param name="opportunity"></param>
        /// <returns></returns>
        public Note GetDetailsNote(Opportunity opportunity)
        {
            // This uses the same ascending order as GetDetailsText, so the note returned is the
            // earliest one.
            NoteSortCriteria[] sortCriteria = new NoteSortCriteria[] { new NoteSortCriteria(new NoteFieldDescriptor(NoteField.DisplayDate), ListSortDirection.Ascending) };

            NoteList notes = (NoteList)actfwk.Notes.GetNotes(sortCriteria, opportunity, (Act.Framework.IFilterCriteria[])null, false);

            if (notes != null && notes.Count > 0)
            {
                return notes[0];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a new details note with text for the specified opportunity.
        /// </summary>
        /// <param name="opportunity"></param>
        /// <param name="noteDetails"></param>
        public void AddDetailsNote(Opportunity opportunity, string noteDetails, DateTime? noteDateTime = null)
        {
            // With no date given, the note is stamped with local time now.
            if (noteDateTime == null) noteDateTime = DateTime.Now;
            OpportunityList opList = actfwk.Opportunities.GetOpportunityAsOpportunityList(opportunity);
            // The note is created as a log-only system note type, with the current user as both
            // user IDs.
            NoteType noteType = new NoteType(SystemNoteType.StoreInLogOnly);
            Note note = actfwk.Notes.CreateNote(noteType, noteDetails, noteDateTime.Value, false, null, null, null, opList, null, actfwk.CurrentUser.ID, actfwk.CurrentUser.ID);
            note.Update();
        }

        /// <summary>
        /// Returns a list of opportunities that have been edited after the specified _EditDate.
        /// </summary>
        /// <param name="_EditDate"></param>
        /// <returns></returns>
        public OpportunityList getOpportunitiesEditedAfter(DateTime _EditDate)
        {
            MutableEntityFieldDescriptor lookupField = getFieldDescriptor("EditDate");
            OpportunityList returnList;
            if (lookupField != null)
            {
                Criteria[] lookupCriteria = new Criteria[]
                        {
                            new Criteria(LogicalOperator.None, 0, 0, actfwk.Lookups.GetCriteriaColumn(lookupField), OperatorEnum.GreaterThan, _EditDate.ToString())
                        };

                // The lookup replaces the current opportunity lookup rather than adding to it.
                returnList = actfwk.Lookups.LookupOpportunitiesReplace(lookupCriteria).GetOpportunities((SortCriteria[])null);
            }
            else
            {
                returnList = null;
            }
            return returnList;
        }

        /// <summary>
        /// Returns a list of opportunities where the specified user field matches the specified value. Will return
        /// an empty list if no opportunities match.
        /// </summary>
        /// <param name="_SearchFieldName"></param>
        /// <param name="_SearchValue"></param>
        /// <returns></returns>
        public OpportunityList getOpportunitiesByField(string _SearchFieldName, object _SearchValue)
        {
            //First look up the field descriptor for the field name
            MutableEntityFieldDescriptor lookupField = getFieldDescriptor(_SearchFieldName);
            // This resolves through the inherited getFieldDescriptor. A null descriptor leads to a
            // null list, not an empty one.
            return getOpportunitiesByField(lookupField, _SearchValue);
        }

        /// <summary>
        /// Returns a list of opportunities where the specified user field matches the specified value. Will return
        /// an empty list if no opportunities match.
        /// </summary>
        /// <param name="_SearchField"></param>
        /// <param name="_SearchValue"></param>
        /// <returns></returns>
        public OpportunityList getOpportunitiesByField(MutableEntityFieldDescriptor _SearchField, object _SearchValue)
        {
            bool _SearchFieldNotNull = _SearchField != null;
            OpportunityList rtnList;
            if (_SearchFieldNotNull == true)
            {
                //Build the lookup criteria array
                Criteria[] lookupCriteria = new Criteria[]
                        {
                            new Criteria(LogicalOperator.None, 0, 0, actfwk.Lookups.GetCriteriaColumn(_SearchField), OperatorEnum.Contains, _SearchValue)
                        };

                //We pass the lookup criteria and sort the result by create date
                rtnList = actfwk.Lookups.LookupOpportunitiesReplace(lookupCriteria).GetOpportunities(SortByCreateDate);
            }
            else
            {
                // A null descriptor gives a null list, not an empty one.
                rtnList = null;
            }

            return rtnList;
        }

        /// <summary>
        /// Returns a list of criteria to sort a record list by a specified field (by display name). The field is looked up based on the current
        /// schema. If the field isn't found, an error will be thrown.
        /// </summary>
        /// <param name="_FieldName"></param>
        /// <returns></returns>
        public SortCriteria[] SortByField(string _FieldName)
        {
            return new SortCriteria[]
                {
                    new SortCriteria(getFieldDescriptor(_FieldName), ListSortDirection.Ascending)
                };
        }

        /// <summary>
        /// Gets the sort order for opportunities, ascending by their create date.
        /// </summary>
        public SortCriteria[] SortByCreateDate
        {
            get
            {
                // This depends on a field named "OpCreatedate" resolving through
                // getFieldDescriptor.
                return new SortCriteria[]
                {
                    new SortCriteria(getFieldDescriptor("OpCreatedate"), ListSortDirection.Ascending)
                };
            }
        }

        /// <summary>
        /// Gets the first contact associated with the opportunity.
        /// </summary>
        /// <param name="_Opportunity"></param>
        /// <returns></returns>
        public Contact getContact(Opportunity _Opportunity)
        {
            // Contacts are sorted by name, so the "first" contact is alphabetical, not the
            // earliest linked.
            ContactList clist = (ContactList)_Opportunity.GetContacts(ac.Contacts.SortBy_ContactName);
            Contact rtnContact;
            bool condition = clist != null && clist.Count > 0;
            if (condition == true)
            {
                rtnContact = (Contact)clist[0];
            }
            else
            {
                rtnContact = null;
            }
            return rtnContact;

        }

        /// <summary>
        /// Gets the first company associated with the opportunity.
        /// </summary>
        /// <param name="_Opportunity"></param>
        /// <returns></returns>
        public Company getCompany(Opportunity _Opportunity)
        {
            // Companies are sorted by name, so the "first" company is alphabetical.
            CompanyList clist = (CompanyList)_Opportunity.GetCompanies(ac.Companies.SortBy_CompanyName);
            Company rtnCompany;
            bool condition = clist != null && clist.Count > 0;
            if (condition == true)
            {
                rtnCompany = (Company)clist[0];
            }
            else
            {
                rtnCompany = null;
            }
            return rtnCompany;

        }

        /// <summary>
        /// Gets the process.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <returns></returns>
        public Process GetProcess(string processName)
        {
            // Only active processes are searched, so an inactive process name throws.
            Process[] processes = (Process[])(actfwk.StageManager.ActiveProcesses);

            for (int i = 0; i < processes.Length; i++)
            {
                Process p = (Process)processes[i];


                // Only the stored name is trimmed. The argument must match exactly, case-sensitive
                // and with no surrounding spaces.
                if (p.Name.Trim() == processName)
                {
                    return p;
                }
            }

            throw new Exception("Unable to locate the process by the following name: " + processName);
        }

        /// <summary>
        /// Gets the stage.
        /// </summary>
        /// <param name="processStageNames">Names of the process stage names, both separated by a / for instance: Careers/Hired</param>
        /// <returns></returns>
        public Stage GetStage(string processStageNames)
        {
            string[] names;

            bool containsSlash;

            // Only the first two segments are used, so "A/B/C" looks up process "A" and stage "B".
            // Text with no '/' returns null without any lookup.
            names = processStageNames.Split(new char[] { '/' });
            bool countOver1 = names.Length > 1;
            containsSlash = (countOver1);
            if (containsSlash == true)
            {
                return GetStage(names[0], names[1]);
            }

            return null;

        }

        /// <summary>
        /// Gets the stage.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <param name="stageName">Name of the stage.</param>
        /// <returns></returns>
        public Stage GetStage(string processName, string stageName)
        {
            Process process = this.GetProcess(processName);
            return GetStage(process, stageName);
        }

        /// <summary>
        /// Gets the stage.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <param name="stageName">Name of the stage.</param>
        /// <returns></returns>
        public Stage GetStage(Process process, string stageName)
        {
            Stage[] stages = (Stage[])(process.Stages);

            for (int i = 0; i < stages.Length; i++)
            {
                Stage s = (Stage)stages[i];
                // The stage name comparison is exact and case-sensitive, and the first stage in
                // order wins.
                if (s.Name == stageName)
                {
                    return s;
                }
            }

            throw new Exception("Unable to locate the stage by the following name for the specified process: " + process.Name + " - " + stageName);
        }

        /// <summary>
        /// Gets the stage by its number.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <param name="stageNumber">The stage number.</param>
        /// <returns></returns>
        public Stage GetStage(string processName, int stageNumber)
        {
            Process process = this.GetProcess(processName);
            return GetStage(process, stageNumber);
        }

        /// <summary>
        /// Gets the stage.
        /// </summary>
        /// <param name="process">The process.</param>
        /// <param name="stageNumber">The stage number.</param>
        /// <returns></returns>
        public Stage GetStage(Process process, int stageNumber)
        {
            Stage[] stages = (Stage[])(process.Stages);

            for (int i = 0; i < stages.Length; i++)
            {
                Stage s = (Stage)stages[i];
                // The stage is matched by its Number property, not by its position in the array.
                if (s.Number == stageNumber)
                {
                    return s;
                }
            }

            throw new Exception("Unable to locate the stage by the following name for the specified process: " + process.Name + " - " + stageNumber);
        }

        /// <summary>
        /// Converts a status number to it's out of box equivelant
        /// </summary>
        /// <param name="statusNumber"></param>
        /// <returns></returns>
        public string StatusNumberToString(int statusNumber)
        {
            var val = statusNumber;
            string currentStatus;
            // This maps 0 to Open, 1 to Lost, 2 to Pending and 3 to Won. Any other number gives an
            // empty string.
            if (val == 0)
            {
                currentStatus = "Open";
            }
            else if(val == 1)
            {
                currentStatus = "Lost";
            }
            else if (val == 2)
            {
                currentStatus = "Pending";
            }
            else if (val == 3)
            {
                currentStatus = "Won";
            }
            else
            {
                currentStatus = "";
            }
            return currentStatus;
        }

        /// <summary>
        /// Converts a status string to it's value equivilant, enum
        /// </summary>
        /// <param name="statusString"></param>
        /// <returns></returns>
        public OpportunityStatus GetOpportunityStatus(string statusString)
        {

            string sts = statusString;
            OpportunityStatus rtn;
            // Matching is exact and case-sensitive, so "open" or " Won" fall to the default.
            if (sts == "Open")
            {

                rtn = OpportunityStatus.Open;
            }
            else if (sts == "Lost")
            {

                rtn = OpportunityStatus.Lost;
            }
            else if (sts == "Pending")
            {

                rtn = OpportunityStatus.Pending;
            }
            else if (sts == "Won")
            {

                rtn = OpportunityStatus.Won;
            }
            else
            {
                // Unknown, null or empty text maps to Open, so this method never fails on bad
                // input.
                rtn = OpportunityStatus.Open;
            }

            return rtn;
        }

    }
}
