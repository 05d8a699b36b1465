/*
 * Wraps Act framework calls for opportunities and the products attached to them, using the actfwk,
 * ac and getFieldDescriptor members inherited from MutableEntities. Product fields are found by
 * name through three lookups (display name, 'Table:Column' key, or either one). Their values are
 * read with PropertyDescriptor.GetValue and converted into typed results that fall back to zero,
 * false, empty text, null or DateTime.MinValue. Product field writes from setProductField go
 * through setField, which clears, truncates, parses or reformats a value according to the field's
 * ACT data type; the one exception is the 'User' shortcut. Product creation sets values in memory
 * and calls Update only after an opportunity is linked. The remaining members read and write the
 * eight User fields, fetch and add notes, run criteria lookups, resolve processes and stages by
 * name, and translate status numbers and words.
 */
using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.Runtime.CompilerServices;
using Act.Shared.Collections;
using Act.Framework;
using Act.Framework.Opportunities;
using Act.Framework.Contacts;
using Act.Framework.Companies;
using Act.Framework.Notes;
using Act.Framework.MutableEntities;
using Act.Framework.ComponentModel;
using Act.Framework.CustomEntities;
using Act.Framework.Lookups;
using ACT_Template.Act.Design.Sdk;

using Act.Framework.Database;
using Act.Framework.Users;
using Act.Framework.Phones;

namespace IxviVex
{
	/// <summary>
	/// Most framework calls below go through the inherited actfwk and ac members and the inherited
	/// getFieldDescriptor; the product-field helpers add their own name lookups on top.
	/// </summary>
	public class Opportunities : MutableEntities
    {
		// helper to calculate the total discount for entire order
		[System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
		public decimal TotalDiscount(Opportunity opportunity)
		{
			decimal retVal = 0;
			// A null opportunity, a null product list or an empty list all yield zero, so callers
			// can total any opportunity without checking first.
			if (opportunity != null)
			{
				CustomEntityList<OpportunityProduct> products = opportunity.GetProducts(null);
				if (products != null && products.Count > 0)
				{
					foreach (OpportunityProduct oppProduct in products)
					{
						decimal fulllAmount = oppProduct.Price;
						decimal afterDiscount = oppProduct.DiscountPrice;
						decimal discount = fulllAmount - afterDiscount;
						// Each line adds the per-unit gap between Price and DiscountPrice times
						// Quantity. For Price 100, DiscountPrice 80 and Quantity 3 that is 20 × 3
						// = 60, and a line with equal prices adds 0. A DiscountPrice above Price
						// makes the line negative and lowers the total.
						retVal += discount * oppProduct.Quantity;
					}
				}
			}
			return retVal;
		}
		
		
        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Opportunity getOppportunity(Guid _ID)
        {
            // Sends a one-element ID array and returns element 0 of the list that comes back, so
            // the caller receives the one opportunity for that ID.
            return actfwk.Opportunities.GetOpportunitiesByID(null, new Guid[] { _ID })[0];
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Product getProduct(string _Name)
        {
            // Passes the name straight to actfwk.Products; whatever that returns for an unknown
            // name reaches the caller unchanged, as with the item-number variant below.
            return actfwk.Products.GetProductByName(_Name);
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Product getProductByItemNumber(string _ItemNumber)
        {
            return actfwk.Products.GetProductByItemNumber(_ItemNumber);
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEntityFieldDescriptor getOpportunityProductFieldDescriptor(string _FieldName)
        {
            try
            {
                // GetFieldDescriptors yields DBFieldDescriptor entries, so each match below is
                // cast to CustomEntityFieldDescriptor before it is returned.
                Act.Framework.ComponentModel.DBFieldDescriptor[] descriptorList = actfwk.Products.OpportunityProductManager.GetFieldDescriptors();

                //search table directly for FieldName, then for DisplayName aka Fieldname
                for (int i = 0; i < descriptorList.Length; i++)
                {
                    // First test for each descriptor is an exact, case-sensitive match on
                    // TableName + ':' + ColumnName. Both tests run on each descriptor in turn, so
                    // an earlier descriptor whose display name matches wins over a later one whose
                    // column key matches.
                    if ((string)descriptorList[i].TableName + ":" + (string)descriptorList[i].ColumnName == _FieldName)
                    {
                        return (CustomEntityFieldDescriptor)descriptorList[i];
                    }

                    // Second test compares display names after lowercasing both sides, so 'unit
                    // cost' matches 'Unit Cost'. A null _FieldName or a null DisplayName throws
                    // here, and the catch below ends the search.
                    if (((string)_FieldName).ToLower() == ((string)descriptorList[i].DisplayName).ToLower())
                    {
                        return (CustomEntityFieldDescriptor)descriptorList[i];
                    }
                }
            }
            catch
            {
            }

            // Reached when the loop finds no match or when anything inside the try threw and was
            // swallowed, such as a failed cast. Both cases surface as this one not-found
            // exception, so this method never returns null.
            throw new Exception(String.Format("Error in method 'getOpportunityProductFieldDescriptor'. No Opportunity Product Field found for Field Name '{0}' and Column Name '{0}'.", _FieldName));
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEntityFieldDescriptor getProductFieldDescriptor(string _FieldName)
        {
            // Delegates to the display-name search only, so 'Table:Column' keys are not recognised
            // by this entry point, which the name-based typed getters and setters below all use.
            return getSuperProductFieldDescriptor(_FieldName);
        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEntityFieldDescriptor getSuperProductFieldDescriptor(string _FieldName)
        {
            int i = 0;
            try
            {
                // GetCustomEntityFieldDescriptors already returns CustomEntityFieldDescriptor, so
                // no cast is needed here, unlike getOpportunityProductFieldDescriptor.
                CustomEntityFieldDescriptor[] descriptorList = actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptors();
                for (i = 0; i < descriptorList.Length; i++)
                {
                    // Descriptors with a null display name are skipped rather than throwing, and
                    // the comparison ignores case. A null _FieldName throws inside the try and
                    // ends up as the not-found exception below.
                    if (descriptorList[i].DisplayName != null && _FieldName.ToLower() == descriptorList[i].DisplayName.ToLower())
                    {
                        return descriptorList[i];
                    }
                }
            }
            catch
            {
            }

            // Thrown both for no match and for any swallowed failure, so callers such as
            // setProductField and the typed getters never receive null from this lookup.
            throw new Exception(String.Format("Error in method 'getSuperProductFieldDescriptor'. No Product Field found for Field Name '{0}'.", _FieldName));
        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public CustomEntityFieldDescriptor getProductFieldDescriptor_ByColumnName(string _FieldName)
        {
            try
            {
                Act.Framework.CustomEntities.CustomEntityFieldDescriptor[] descriptorList = actfwk.Products.OpportunityProductManager.GetCustomEntityFieldDescriptors();
                for (int i = 0; i < descriptorList.Length; i++)
                {
                    // Exact, case-sensitive key match. With TableName 'Products' and ColumnName
                    // 'X', only the string 'Products:X' hits, and a bare display name never does.
                    if (_FieldName == String.Format("{0}:{1}", descriptorList[i].TableName, descriptorList[i].ColumnName))
                    {
                        return descriptorList[i];
                    }
                }
            }
            catch
            {
            }

            throw new Exception(String.Format("Error in method 'getProductFieldDescriptor'. No Custom Entity Field found for Field Name '{0}'. Add the prefix 'Products:' to make this fucntion find Products fields.", _FieldName));
        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime getProductField_DateTime(OpportunityProduct _OppProduct, string _FieldName)
        {
            // Resolves the name through the inherited getFieldDescriptor rather than the
            // product-field lookups in this class, then delegates to the descriptor overload.
            MutableEntityFieldDescriptor fieldDescriptor = getFieldDescriptor(_FieldName);
            return getProductField_DateTime(_OppProduct, fieldDescriptor);
        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime getProductField_DateTime(OpportunityProduct _OppProduct, MutableEntityFieldDescriptor _FieldDescriptor)
        {
            object sDate = null;

            // A null descriptor or product leaves sDate null, which falls through to the
            // DateTime.MinValue result.
            if (_FieldDescriptor != null && _OppProduct != null)
            {
                sDate = _FieldDescriptor.GetValue(_OppProduct);
            }

            if ((sDate != null) && (sDate != DBNull.Value))
            {
                // Exact type checks decide the result. A boxed DateTime is returned as is, a
                // string is parsed with the current culture, and any other type, such as a number,
                // yields DateTime.MinValue.
                if (sDate.GetType() == typeof(DateTime))
                {
                    return (DateTime)sDate;
                }

                if (sDate.GetType() == typeof(string))
                {
                    DateTime date2;
                    if (DateTime.TryParse(sDate.ToString(), out date2))
                    {
                        return date2;
                    }
                }
            }

            // DateTime.MinValue stands for no value: an empty cell, DBNull or an unparseable
            // string. Callers must compare against it rather than expect null.
            return DateTime.MinValue;
        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public string getProductField_String(OpportunityProduct _OppProduct, string _FieldName, bool _LongDateFormat = false)
        {
            CustomEntityFieldDescriptor fieldDescriptor = null;
            object fieldValue = null;
            string retVal;

            // The product check comes before the descriptor lookup, so a null product returns
            // empty text even for a field name that does not exist. With a product present, an
            // unknown name throws from getOpportunityProductFieldDescriptor, which accepts either
            // a display name or a 'Table:Column' key.
            if (_OppProduct != null)
            {
                fieldDescriptor = getOpportunityProductFieldDescriptor(_FieldName);
                _FieldName = fieldDescriptor.DisplayName;
                // The cast to PropertyDescriptor selects the standard GetValue, which returns the
                // boxed value and may return DBNull.
                fieldValue = ((PropertyDescriptor)fieldDescriptor).GetValue(_OppProduct);
            }
            else
            {
                return string.Empty;
            }

            // Date and short date-time fields show only the date by default. With _LongDateFormat
            // the fixed pattern gives month first, then day, a four-digit year and a 12-hour time
            // with its AM/PM designator.
            if ((fieldValue != null) && (fieldDescriptor.ACTFieldType == FieldDataType.Date || fieldDescriptor.ACTFieldType == FieldDataType.ShortDateAndTime) && fieldValue.GetType() == typeof(DateTime))
            {
                DateTime sDate = (DateTime)fieldValue;
                if (_LongDateFormat)
                {
                    retVal = sDate.ToString("MM/dd/yyyy h:mm:ss tt");
                }
                else
                {
                    retVal = sDate.ToShortDateString();
                }
            }
            else if ((fieldValue != null) && (fieldDescriptor.ACTFieldType == FieldDataType.Currency) && fieldValue.GetType() == typeof(decimal))
            {
                // Currency keeps exactly two decimals without thousands separators: 1234.5m
                // becomes '1234.50' and 7m becomes '7.00'.
                retVal = ((decimal)fieldValue).ToString("0.00");
            }
            else if ((fieldValue != null) && (fieldValue != (object)DBNull.Value))
            {
                // All other values, including date fields whose value is not a DateTime, fall back
                // to ToString; null or DBNull gives empty text.
                retVal = fieldValue.ToString();
            }
            else
            {
                retVal = "";
            }

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public string getProductField_StringHTML(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, string _StringFormat = null)
        {
            // Formats through the descriptor overload, then turns line breaks into HTML break tags
            // for display.
            string s = getProductField_String(_OppProduct, _FieldDescriptor, _StringFormat);

            if (!string.IsNullOrEmpty(s))
            {
                // Environment.NewLine sequences are replaced first, and bare '\n' characters are
                // replaced only when none are present. So 'a\r\nb' becomes 'a<br />b' on Windows,
                // while text that holds both forms keeps its lone '\n' characters.
                if (s.Contains(Environment.NewLine))
                {
                    s = s.Replace(Environment.NewLine, "<br />");
                }
                else if (s.Contains("\n"))
                {
                    s = s.Replace("\n", "<br />");
                }
            }

            return s;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public string getProductField_String(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, string _StringFormat = null)
        {
            object fieldValue = null;
            string retVal;

            // A null descriptor or product gives empty text rather than an exception, unlike the
            // name-based overload, which throws on an unknown field name.
            if (_FieldDescriptor == null || _OppProduct == null)
            {
                return string.Empty;
            }

            fieldValue = ((PropertyDescriptor)_FieldDescriptor).GetValue(_OppProduct);

            // null == NULL
            if (fieldValue == null || fieldValue == DBNull.Value)
            {
                return "";
            }

            // format value
            if ((_FieldDescriptor.ACTFieldType == FieldDataType.Date || _FieldDescriptor.ACTFieldType == FieldDataType.ShortDateAndTime) && fieldValue is DateTime)
            {
                // Each date-like type gets its own culture-dependent form: Date and
                // ShortDateAndTime show only the date, Time only the short time, and DateAndTime
                // the full default date and time. The 'is DateTime' checks send a non-DateTime
                // value in these fields to plain ToString.
                retVal = ((DateTime)fieldValue).ToShortDateString();
            }
            else if (_FieldDescriptor.ACTFieldType == FieldDataType.Time && fieldValue is DateTime)
            {
                retVal = ((DateTime)fieldValue).ToShortTimeString();
            }
            else if (_FieldDescriptor.ACTFieldType == FieldDataType.DateAndTime && fieldValue is DateTime)
            {
                retVal = ((DateTime)fieldValue).ToString();
            }
            else if (_FieldDescriptor.ACTFieldType == FieldDataType.Currency && fieldValue.GetType() == typeof(decimal))
            {
                // Currency decimals use the fixed two-place pattern, so 3.456m shows as '3.46'.
                retVal = ((decimal)fieldValue).ToString("0.00");
            }
            else
            {
                // Every other type, including Decimal fields, uses plain ToString, so a Decimal
                // field shows all its stored digits.
                retVal = fieldValue.ToString();
            }

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public object getProductField(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            object retVal;

            // Returns the raw boxed value with no conversion, so callers may receive DBNull and
            // must handle it. A null descriptor or product gives null.
            if (_FieldDescriptor != null && _OppProduct != null)
            {
                retVal = ((PropertyDescriptor)_FieldDescriptor).GetValue(_OppProduct);
            }
            else
            {
                retVal = null;
            }

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public int? getProductField_IntN(OpportunityProduct oppProduct, string fieldName)
        {
            // The field is found by display name only, through getProductFieldDescriptor, which
            // throws when no field matches.
            return getProductField_IntN(oppProduct, getProductFieldDescriptor(fieldName));
        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public int? getProductField_IntN(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {

            if (_FieldDescriptor != null && _OppProduct != null)
            {
                object oInt = _FieldDescriptor.GetValue(_OppProduct);
                if (oInt != null)
                {
                    // An Integer field holding a boxed int is returned as is.
                    if (_FieldDescriptor.ACTFieldType == FieldDataType.Integer && oInt is int)
                        return (int)oInt;

                    // Currency and Decimal values go through Convert.ToInt32, which rounds to the
                    // nearest integer and sends halves to the even neighbour: 2.5 gives 2, 3.5
                    // gives 4 and 2.6 gives 3. Values outside the int range throw
                    // OverflowException.
                    if ((_FieldDescriptor.ACTFieldType == FieldDataType.Currency || _FieldDescriptor.ACTFieldType == FieldDataType.Decimal) && oInt is decimal)
                        return Convert.ToInt32(oInt);
                }

                // For the remaining cases, null or DBNull gives null. Any other value is unboxed
                // as int, which works only for a boxed int and throws InvalidCastException for
                // types such as long or string.
                return (int?)((oInt != DBNull.Value && oInt != null) ? (int)oInt : (int?)null);

            }
            else
            {
                return null;
            }


        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public decimal getProductField_Decimal(OpportunityProduct _OppProduct, string _FieldName)
        {
            // The name lookup throws on an unknown field; the descriptor overload then returns 0
            // for empty values.
            CustomEntityFieldDescriptor fieldDescriptor = getProductFieldDescriptor(_FieldName);
            return getProductField_Decimal(_OppProduct, fieldDescriptor);
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public decimal? getProductField_DecimalN(OpportunityProduct _OppProduct, string _FieldName)
        {
            CustomEntityFieldDescriptor fieldDescriptor = getProductFieldDescriptor(_FieldName);
            // Calls the non-nullable two-argument overload, so the result always has a value; an
            // empty cell comes back as 0, never null.
            return getProductField_Decimal(_OppProduct, fieldDescriptor);
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public decimal getProductField_Decimal(OpportunityProduct _OppProduct, string _FieldName, decimal _DefaultValue)
        {
            CustomEntityFieldDescriptor fieldDescriptor;
            decimal? retVal;
            fieldDescriptor = getProductFieldDescriptor(_FieldName);
            retVal = getProductField_Decimal(_OppProduct, fieldDescriptor, _DefaultValue);
            // retVal always has a value because the called overload returns a plain decimal.
            // _DefaultValue comes back only when the product is null, since the name lookup throws
            // rather than returning null; an empty cell still yields 0.
            return retVal.HasValue ? retVal.Value : _DefaultValue;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public decimal getProductField_Decimal(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, decimal _DefaultValue)
        {
            object fieldValue;
            decimal retVal;

            if (_FieldDescriptor != null && _OppProduct != null)
            {
                fieldValue = ((PropertyDescriptor)_FieldDescriptor).GetValue(_OppProduct);
                // The first two branches return the same decimal, so a Currency or Decimal field
                // holding a decimal is returned unchanged.
                if (_FieldDescriptor.ACTFieldType == FieldDataType.Decimal && fieldValue is decimal)
                {

                    retVal = (decimal)fieldValue;
                }
                else if ((_FieldDescriptor.ACTFieldType == FieldDataType.Currency || _FieldDescriptor.ACTFieldType == FieldDataType.Decimal) && fieldValue is decimal)
                {
                    retVal = Convert.ToDecimal(fieldValue);

                }
                else if (fieldValue != DBNull.Value && fieldValue != null)
                {
                    // Any other non-empty value is unboxed as decimal, so a boxed int or double
                    // here throws InvalidCastException rather than converting.
                    retVal = (decimal)fieldValue;
                }
                else
                {
                    // Null and DBNull become 0, not _DefaultValue; the default applies only to a
                    // missing descriptor or product.
                    retVal = decimal.Zero;
                }

            }
            else
            {
                retVal = _DefaultValue;
            }

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public decimal getProductField_Decimal(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            object fieldValue;
            decimal retVal;

            if (_FieldDescriptor != null && _OppProduct != null)
            {
                fieldValue = ((PropertyDescriptor)_FieldDescriptor).GetValue(_OppProduct);
                if (_FieldDescriptor.ACTFieldType == FieldDataType.Decimal && fieldValue is decimal)
                {

                    retVal = (decimal)fieldValue;
                }
                else if ((_FieldDescriptor.ACTFieldType == FieldDataType.Currency || _FieldDescriptor.ACTFieldType == FieldDataType.Decimal) && fieldValue is decimal)
                {
                    retVal = Convert.ToDecimal(fieldValue);

                }
                else if (fieldValue != DBNull.Value && fieldValue != null)
                {
                    retVal = (decimal)fieldValue;
                }
                else
                {
                    retVal = decimal.Zero;
                }

            }
            else
            {
                // Matches the overload above except that a missing descriptor or product also
                // yields 0, so the caller cannot tell 0 apart from an empty field or a missing
                // input.
                retVal = decimal.Zero;
            }

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public bool getProductField_Bool(OpportunityProduct _OppProduct, string _FieldName)
        {
            CustomEntityFieldDescriptor fieldDescriptor = null;
            object fieldValue = null;
            bool retVal = false, parsed;


            // A null or empty name returns false before any lookup; a non-empty unknown name
            // throws from getProductFieldDescriptor instead.
            if (String.IsNullOrEmpty(_FieldName))
            {
                return retVal;
            }

            fieldDescriptor = getProductFieldDescriptor(_FieldName);
            // Only a null product takes this early false, because the lookup above throws rather
            // than returning null.
            if (fieldDescriptor == null || _OppProduct == null)
            {
                return retVal;
            }

            fieldValue = ((PropertyDescriptor)fieldDescriptor).GetValue(_OppProduct);
            if (fieldValue == null)
            {
                return retVal;
            }

            // A Boolean field holding a bool is returned directly. Otherwise the value's text is
            // parsed, so 'True' or ' false ' parse regardless of case and surrounding spaces,
            // while '1', 'Y' or a DBNull's empty text all give false.
            if (fieldDescriptor.ACTFieldType == FieldDataType.Boolean && fieldValue is bool)
            {
                return (bool)fieldValue;
            }

            if (Boolean.TryParse(fieldValue.ToString(), out parsed))
            {
                retVal = parsed;
            }

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public bool getProductField_Bool(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor)
        {
            object fieldValue = null;
            bool retVal = false;

            if (_FieldDescriptor != null && _OppProduct != null)
            {
                fieldValue = ((PropertyDescriptor)_FieldDescriptor).GetValue(_OppProduct);
            }

            // fieldValue stays null when the descriptor or product is missing, which gives false.
            // DBNull passes this check, but its empty text fails TryParse and also gives false.
            if (fieldValue != null)
            {
                if (_FieldDescriptor.ACTFieldType == FieldDataType.Boolean && fieldValue is bool)
                {
                    retVal = (bool)fieldValue;
                }
                else
                {
                    bool parsed;
                    if (Boolean.TryParse(fieldValue.ToString(), out parsed))
                        retVal = parsed;
                }
            }


            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public int getProductField_Int(OpportunityProduct oppProduct, string fieldname, int defaultValue)
        {
            int retVal;
            // The default is used when the product is null or the stored value is null or DBNull.
            // An unknown name throws, and a value of an unexpected boxed type throws from
            // getProductField_IntN instead of falling back.
            int? n = getProductField_IntN(oppProduct, fieldname);
            if (n.HasValue)
                retVal = n.Value;
            else
                retVal = defaultValue;

            return retVal;

        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public int getProductField_Int(OpportunityProduct _OppProduct, CustomEntityFieldDescriptor _FieldDescriptor, int _DefaultValue)
        {
            int? iRetVal;
            int retVal;


            // Same fallback rule as the name-based overload, plus a null descriptor, for which
            // getProductField_IntN returns null.
            iRetVal = getProductField_IntN(_OppProduct, _FieldDescriptor);

            if (iRetVal.HasValue)
                retVal = iRetVal.Value;
            else
                retVal = _DefaultValue;

            return retVal;


        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public void setProductField(OpportunityProduct _Product, string _FieldName, object _FieldValue)
        {

            try
            {
                // The name 'User' is matched case-sensitively before any descriptor lookup. A
                // non-empty value is handed to ac.Users.getUser, and a returned User becomes the
                // product's record manager; a null result leaves the product unchanged. A null or
                // empty value skips this block and is treated as an ordinary field named 'User'.
                if (_FieldName == "User")
                {
                    User oUser;

                    if (_FieldValue != null && !String.IsNullOrEmpty(_FieldValue.ToString()))
                    {

                        oUser = ac.Users.getUser(null, _FieldValue.ToString(), false);
                        if (oUser == null)
                        {
                            return;
                        }

                        _Product.SetRecordManager(oUser);

                        return;
                    }
                }


                CustomEntityFieldDescriptor fieldDescriptor;

                // Display-name lookup only. An unknown name throws, and the catch below rewraps it
                // with the field name, so callers see one exception type for lookup and conversion
                // failures alike.
                fieldDescriptor = getSuperProductFieldDescriptor(_FieldName);
                if (fieldDescriptor != null)
                {
                    if (_FieldValue != null)
                    {
                        setField(_Product, fieldDescriptor, _FieldValue);
                    }
                    else
                    {
                        // A null value is sent as empty text, which setField treats as a request
                        // to clear the field.
                        setField(_Product, fieldDescriptor, "");
                    }
                    return;
                }

            }
            catch (Exception ex)
            {
                // Only the original message text survives in the new exception; the caught
                // exception is not attached as InnerException.
                throw new Exception(String.Format("Error in setProductField. Field Name '{0}' & Error:{1}.", _FieldName, ex.Message));
            }

        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public void setProductField(OpportunityProduct _Product, CustomEntityFieldDescriptor _FieldDescriptor, object _FieldValue)
        {
            try
            {
                // A null descriptor returns silently without touching the product.
                if (_FieldDescriptor != null)
                {
                    if (_FieldValue != null)
                    {
                        setField(_Product, _FieldDescriptor, _FieldValue);
                    }
                    else
                    {
                        setField(_Product, _FieldDescriptor, "");
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                // Wraps any setField failure, such as a FormatException from number parsing,
                // keeping only the inner message text.
                throw new Exception(String.Format("Error in setProductField. Field Name '{0}'.", ex.Message));
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public void setField(OpportunityProduct _Product, CustomEntityFieldDescriptor _FieldDescriptor, object _FieldValue)
        {
            FieldDataType fieldDataType;
            User retrievedUser;
            string fieldValue;
            DateTime? date;

            // Common writer for both setProductField overloads: it converts the value according to
            // the field's ACT type before calling SetValue, and a null descriptor makes it do
            // nothing.
            if (_FieldDescriptor == null)
            {
                return;
            }

            // Null values and values whose text is empty clear the field by writing empty text,
            // for every field type, before any type handling runs.
            if (_FieldValue == null || _FieldValue.ToString() == string.Empty)
            {
                _FieldDescriptor.SetValue(_Product, "");
                return;
            }

            fieldValue = _FieldValue.ToString();

            // A descriptor whose display name is exactly 'User' is not written directly. The value
            // text goes to ac.Users.getUser, a returned User becomes the record manager, and
            // nothing is written when no User comes back.
            if (_FieldDescriptor.DisplayName == "User")
            {
                retrievedUser = ac.Users.getUser(null, fieldValue, false);
                if (retrievedUser != null)
                {
                    _Product.SetRecordManager(retrievedUser);
                }
                return;
            }

            fieldDataType = _FieldDescriptor.ACTFieldType;

            // Boolean text is parsed first. Text that does not parse counts as true only when it
            // is 'y' in any case, so 'Y' gives true while 'yes' or '1' give false.
            if (fieldDataType == FieldDataType.Boolean)
            {
                bool b;
                if (Boolean.TryParse(fieldValue, out b))
                    ((PropertyDescriptor)_FieldDescriptor).SetValue(_Product, b);
                else
                    ((PropertyDescriptor)_FieldDescriptor).SetValue(_Product, fieldValue.ToLower() == "y");
            }
            else if (fieldDataType == FieldDataType.Character || fieldDataType == FieldDataType.InitialCaps || fieldDataType == FieldDataType.Lowercase || fieldDataType == FieldDataType.Uppercase)
            {
                // Text types are cut to the column size from StringSizeAttribute. With Size 10, a
                // 12-character value keeps its first 10 characters, and shorter text is stored
                // whole.
                StringSizeAttribute sizeAttribute = (StringSizeAttribute)_FieldDescriptor.Attributes[typeof(StringSizeAttribute)];
                if (sizeAttribute.Size < fieldValue.Length)
                    ((PropertyDescriptor)_FieldDescriptor).SetValue(_Product, fieldValue.Substring(0, sizeAttribute.Size));
                else
                    ((PropertyDescriptor)_FieldDescriptor).SetValue(_Product, fieldValue);
            }
            else if (fieldDataType == FieldDataType.Integer)
            {
                // 'N/A' clears an Integer field. A boxed int equal to int.MinValue or int.MaxValue
                // also clears the field instead of being stored.
                if (fieldValue == "N/A")
                {
                    _FieldDescriptor.SetValue(_Product, "");
                }
                else if (_FieldValue.GetType() == typeof(int))
                {
                    if (((int)_FieldValue == int.MinValue) || ((int)_FieldValue == int.MaxValue))
                        ((PropertyDescriptor)_FieldDescriptor).SetValue(_Product, "");
                    else
                        ((PropertyDescriptor)_FieldDescriptor).SetValue(_Product, _FieldValue);
                }
                else
                {
                    // Other input is read as text: a trailing '%' is dropped, and the rest is
                    // parsed as a decimal in the current culture and cast to int, which truncates
                    // toward zero. So '12.7%' stores 12 and '-3.9' stores -3, and text that is not
                    // a number throws FormatException to the caller.
                    _FieldDescriptor.SetValue(_Product, (int)(Convert.ToDecimal(fieldValue.TrimEnd(new char[] { '%' }))));
                }
            }
            else if ((fieldDataType == FieldDataType.Currency) || (fieldDataType == FieldDataType.Decimal))
            {
                // 'N/A' clears Currency and Decimal fields too. Boxed decimals are stored as they
                // are, and doubles are converted with Convert.ToDecimal.
                if (fieldValue == "N/A")
                {
                    _FieldDescriptor.SetValue(_Product, "");
                }
                else if (_FieldValue.GetType() == typeof(decimal))
                {
                    ((PropertyDescriptor)_FieldDescriptor).SetValue(_Product, _FieldValue);
                }
                else if (_FieldValue.GetType() == typeof(double))
                {
                    ((PropertyDescriptor)_FieldDescriptor).SetValue(_Product, Convert.ToDecimal(_FieldValue));
                }
                else
                {
                    // Other text loses every '$' and ',' and any trailing '%' before parsing, so
                    // '$1,234.50' becomes '1234.50' and stores 1234.50. Parsing uses the current
                    // culture, and non-numeric text throws FormatException.
                    fieldValue = fieldValue.Replace("$", "").Replace(",", "").TrimEnd(new char[] { '%' });
                    _FieldDescriptor.SetValue(_Product, Convert.ToDecimal(fieldValue));
                }
            }
            else if (fieldDataType == FieldDataType.Date || fieldDataType == FieldDataType.DateAndTime || fieldDataType == FieldDataType.ShortDateAndTime)
            {
                // Every failure in date handling is swallowed by the empty catch below, leaving
                // the field as it was.
                try
                {
                    // A DateTime is stored directly unless it equals DateTime.MinValue. That
                    // value, like any other value that is not a number, goes through ac.parseDate
                    // as text.
                    if (typeof(DateTime) == _FieldValue.GetType() && (DateTime)_FieldValue != DateTime.MinValue)
                    {
                        _FieldDescriptor.SetValue(_Product, _FieldValue);
                    }
                    else if (_FieldValue is double)
                    {
                        // Doubles and decimals are read as OLE Automation serial dates: the whole
                        // part counts days and the fraction is the time of day, so adding 0.5 to a
                        // day number means noon of that day.
                        _FieldDescriptor.SetValue(_Product, DateTime.FromOADate((double)_FieldValue));
                    }
                    else if (_FieldValue is decimal)
                    {
                        _FieldDescriptor.SetValue(_Product, DateTime.FromOADate(Convert.ToDouble((decimal)_FieldValue)));
                    }
                    else
                    {
                        date = ac.parseDate(fieldValue);
                        // When ac.parseDate returns no value, the field is cleared.
                        if (date.HasValue)
                        {
                            ((PropertyDescriptor)_FieldDescriptor).SetValue(_Product, date.Value);
                        }
                        else
                        {
                            _FieldDescriptor.SetValue(_Product, "");
                        }
                    }
                }
                catch
                {
                }
            }
            else if (fieldDataType == FieldDataType.PhoneNumber)
            {
                // Phone fields are written through the phone-number descriptor found by the same
                // column's 'Table:Column' key. The text is passed to ac.formatPhone together with
                // the country name that actfwk.PhoneManager takes from the product, and its result
                // is stored.
                PhoneNumberFieldDescriptor parmaneField = (PhoneNumberFieldDescriptor)actfwk.PhoneManager.GetPhoneNumberFieldDescriptor(((DBFieldDescriptor)_FieldDescriptor).TableName + ":" + ((DBFieldDescriptor)_FieldDescriptor).ColumnName);
                string countryName = actfwk.PhoneManager.CountryNameFromEntity(_Product);
                ((PropertyDescriptor)parmaneField).SetValue(_Product, ac.formatPhone(fieldValue, countryName, false));
            }
            else
            {
                // Any remaining field type receives the raw value text.
                _FieldDescriptor.SetValue(_Product, fieldValue);
            }
        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public OpportunityProduct new_OpportunityProduct(string _Name, decimal _Cost, decimal _Price, decimal _Quantity, Opportunity opportunity = null)
        {
            // Convenience form that passes an empty item number and a zero discount.
            return new_OpportunityProduct(_Name, "", _Cost, _Price, _Quantity, decimal.Zero, opportunity);
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public OpportunityProduct new_OpportunityProduct(string _Name, string _ItemNumber, decimal _Cost, decimal _Price, decimal _Quantity, decimal _Discount, Opportunity opportunity = null)
        {
            OpportunityProduct oppProduct;
            // The product is created in memory and its values are set. It is linked and saved only
            // when an opportunity is given; otherwise the caller must link it and call Update.
            oppProduct = actfwk.Products.OpportunityProductManager.CreateCustomEntity();
            oppProduct.Name = _Name;
            oppProduct.ItemNumber = _ItemNumber;
            oppProduct.Cost = _Cost;
            oppProduct.Price = _Price;
            oppProduct.Quantity = _Quantity;
            oppProduct.Discount = _Discount;

            if (opportunity != null)
            {
                oppProduct.SetOpportunities(actfwk.Opportunities.GetOpportunityAsOpportunityList(opportunity));
                // Update runs only after the product is attached to the one-element opportunity
                // list.
                oppProduct.Update();
            }

            return oppProduct;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, string _Name, decimal _Cost, decimal _Price, decimal _Quantity)
        {
            return add_OpportunityProduct(_Opp, _Name, "", _Cost, _Price, _Quantity);
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, string _Name, string _ItemNumber, decimal _Cost, decimal _Price, decimal _Quantity)
        {
            OpportunityProduct retVal = null;
            int  tryCount = 0;
            while(true)
            {
                try
                {
                    // Retries the full create-and-save call. Each of the first four failures shows
                    // a modal error box and retries, and the fifth shows a warning and gives up,
                    // so at most five attempts run and the caller gets null after the last
                    // failure.
                    retVal = add_OpportunityProduct(_Opp, _Name, _ItemNumber, _Cost, _Price, _Quantity, decimal.Zero);
                    break;
                }
                catch(Exception e)
                {
                    tryCount++;
                    // tryCount counts failures, so after failure n it holds n: n from 1 to 4
                    // retries, and n = 5 ends the loop.
                    if(tryCount < 5 )                    
                    {
                        // MessageBox.Show is modal, so each retry waits until the user closes the
                        // box, and this path needs an interactive desktop session.
                        MessageBox.Show("MULTIPLE ATTEMTS FAILED\n"+e.Message, "EXPORT ATTEMPTS NOTICE", MessageBoxButtons.OK , MessageBoxIcon.Error);
                        continue;
                    }

                    MessageBox.Show("*** THIS PRODUCT IS OVERWRITEN" + e.Message, "WARNING", MessageBoxButtons.OK , MessageBoxIcon.Error);                    
                    retVal = null;
                    break;

                }
            }

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, string _Name, decimal _Cost, decimal _Price, decimal _Quantity, decimal _Discount)
        {
            // Forwards with an empty item number.
            return add_OpportunityProduct(_Opp, _Name, "", _Cost, _Price, _Quantity, _Discount);
        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public OpportunityProduct add_OpportunityProduct(Opportunity _Opp, string _Name, string _ItemNumber, decimal _Cost, decimal _Price, decimal _Quantity, decimal _Discount)
        {
            OpportunityProduct retVal, oppProduct;
            // Calls new_OpportunityProduct without an opportunity, so nothing is saved there.
            // Discount and item number are set here, and the single Update below saves everything
            // after the product is linked to _Opp.
            oppProduct = new_OpportunityProduct(_Name, _Cost, _Price, _Quantity);
            oppProduct.SetOpportunities(actfwk.Opportunities.GetOpportunityAsOpportunityList(_Opp));
            oppProduct.Discount = _Discount;
            oppProduct.ItemNumber = _ItemNumber;
            oppProduct.Update();

            retVal = oppProduct;

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        private object getUserFieldValue(Opportunity _Opportunity, int _UserFieldNumber)
        {
            object fieldValue = null;
            // Maps numbers 1 to 8 onto User1 through User8. Any other number yields null, which
            // the typed getters below turn into their empty values.
            switch (_UserFieldNumber)
            {
                case 1:
                    fieldValue = _Opportunity.User1;
                    break;
                case 2:
                    fieldValue = _Opportunity.User2;
                    break;
                case 3:
                    fieldValue = _Opportunity.User3;
                    break;
                case 4:
                    fieldValue = _Opportunity.User4;
                    break;
                case 5:
                    fieldValue = _Opportunity.User5;
                    break;
                case 6:
                    fieldValue = _Opportunity.User6;
                    break;
                case 7:
                    fieldValue = _Opportunity.User7;
                    break;
                case 8:
                    fieldValue = _Opportunity.User8;
                    break;
                default:
                    fieldValue = null;
                    break;
            }
            return fieldValue;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public decimal getUserField_Decimal(Opportunity _Opportunity, int _UserFieldNumber)
        {
            object fieldValue;
            decimal retVal;

            fieldValue = getUserFieldValue(_Opportunity, _UserFieldNumber);
            // Only a boxed decimal counts; strings, ints and empty values all return 0.
            if ((fieldValue != null) && (fieldValue.GetType() == typeof(decimal)))
            {
                retVal = (decimal)fieldValue;
            }
            else
            {
                retVal = decimal.Zero;
            }
            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime getUserField_DateTime(Opportunity _Opportunity, int _UserFieldNumber)
        {
            object fieldValue = null;
            DateTime tryParseValue = DateTime.MinValue, retVal = DateTime.MinValue;
            bool parseSuccess = false;

            fieldValue = getUserFieldValue(_Opportunity, _UserFieldNumber);
            // A boxed DateTime is returned directly and a string is parsed with the current
            // culture. Everything else, including a number outside 1 to 8, gives
            // DateTime.MinValue.
            if ((fieldValue != null) && (fieldValue.GetType() == typeof(DateTime)))
            {
                retVal = (DateTime)fieldValue;
            }
            else if ((fieldValue != null) && (fieldValue.GetType() == typeof(string)))
            {
                parseSuccess = DateTime.TryParse(fieldValue.ToString(), out tryParseValue);
            }
            else
            {
                parseSuccess = false;
            }

            if (parseSuccess)
            {
                retVal = tryParseValue;
            }

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public void setUserField(Opportunity _Opportunity, int _UserFieldNumber, object _FieldValue)
        {
            // Numbers outside 1 to 8 match no case and are ignored without error; the value object
            // is assigned without conversion.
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
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDetailsText(Opportunity opportunity)
        {
            string detailsNoteText;
            NoteSortCriteria[] sortCriteria;
            NoteList noteList;

            // Notes are sorted by creation date ascending, so element 0 is the earliest note
            // linked to the opportunity; Converters.ToPlainText converts its text to plain text.
            sortCriteria = new NoteSortCriteria[] { new NoteSortCriteria(new NoteFieldDescriptor(NoteField.CreateDate), System.ComponentModel.ListSortDirection.Ascending) };
            noteList = (NoteList)this.actfwk.Notes.GetNotes(sortCriteria, opportunity, null, false);
            if ((null != noteList) && (noteList.Count > 0))
            {
                detailsNoteText = Converters.ToPlainText(noteList[0].NoteText);
            }
            else
            {
                // No notes gives empty text rather than null.
                detailsNoteText = string.Empty;
            }

            return detailsNoteText;
        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Note GetDetailsNote(Opportunity opportunity)
        {
            NoteSortCriteria[] sortCriteria;
            NoteList noteList;
            Note note;

            sortCriteria = new NoteSortCriteria[] { new NoteSortCriteria(new NoteFieldDescriptor(NoteField.CreateDate), System.ComponentModel.ListSortDirection.Ascending) };
            noteList = (NoteList)this.actfwk.Notes.GetNotes(sortCriteria, opportunity, null, false);
            if ((null != noteList) && (noteList.Count > 0))
            {
                // Same query and ordering as GetDetailsText; returns the earliest note itself, or
                // null when there is none.
                note = noteList[0];
            }
            else
            {
                note = null;
            }

            return note;
        }


        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public void AddDetailsNote(Opportunity opportunity, string noteDetails, DateTime? noteDateTime = null)
        {
            // A missing date defaults to the current local time.
            if (!noteDateTime.HasValue)
                noteDateTime = DateTime.Now;

            OpportunityList opportunityList = actfwk.Opportunities.GetOpportunityAsOpportunityList(opportunity);
            Act.Framework.Notes.NoteType noteType = new Act.Framework.Notes.NoteType(SystemNoteType.Other);
            // The note has type Other and is attached through a one-element opportunity list, with
            // the current user's ID passed for both user arguments; Update saves it.
            Act.Framework.Notes.Note note = actfwk.Notes.CreateNote(noteType, noteDetails, noteDateTime.Value, false, null, null, null, opportunityList, null, actfwk.CurrentUser.ID, actfwk.CurrentUser.ID);
            note.Update();
        }

 
        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public OpportunityList getOpportunitiesEditedAfter(DateTime _EditDate)
        {
            MutableEntityFieldDescriptor fieldDescriptor = null;
            Criteria[] criteriaArr;
            OpportunityList oppList;

            // The descriptor comes from the inherited getFieldDescriptor by the display name 'Edit
            // Date'. When it is null the method returns null rather than an empty list.
            fieldDescriptor = getFieldDescriptor("Edit Date");
            if (fieldDescriptor != null)
            {
                // A single GreaterThan criterion compares the column with _EditDate turned into
                // text in the current culture, so only opportunities edited strictly after that
                // moment match.
                criteriaArr = new Act.Framework.Lookups.Criteria[] { new Criteria(Act.Framework.Lookups.LogicalOperator.And, (byte)0, (byte)0,
                actfwk.Lookups.GetCriteriaColumn(fieldDescriptor),
                Act.Framework.Lookups.OperatorEnum.GreaterThan, _EditDate.ToString())};
                oppList = (OpportunityList)actfwk.Lookups.LookupOpportunitiesReplace(criteriaArr).GetOpportunities(null);
                return oppList;
            }
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public OpportunityList getOpportunitiesByField(string _SearchFieldName, object _SearchValue)
        {

            MutableEntityFieldDescriptor searchField = getFieldDescriptor(_SearchFieldName);
            return getOpportunitiesByField(searchField, _SearchValue);

        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public OpportunityList getOpportunitiesByField(MutableEntityFieldDescriptor _SearchField, object _SearchValue)
        {
            Criteria[] criteriaArr;
            OpportunityList oppList;

            if (_SearchField != null)
            {
                // Builds a single Equal criterion on the given field; the search value object is
                // passed without conversion.
                criteriaArr = new Act.Framework.Lookups.Criteria[] { new Criteria(Act.Framework.Lookups.LogicalOperator.And, (byte)0, (byte)0,
                actfwk.Lookups.GetCriteriaColumn(_SearchField),
                Act.Framework.Lookups.OperatorEnum.Equal, _SearchValue)};
                // Results come back ordered by creation date ascending through SortByCreateDate.
                oppList = (OpportunityList)((LookupManager)actfwk.Lookups).LookupOpportunitiesReplace(criteriaArr).GetOpportunities(SortByCreateDate);
                return oppList;
            }

            // A null field gives null, not an empty list; the name-based overload reaches this
            // when its name lookup yields null.
            return null;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public SortCriteria[] SortByField(string _FieldName)
        {
            // One ascending criterion on the field that getFieldDescriptor resolves for the name.
            return new Act.Shared.Collections.SortCriteria[] { new SortCriteria(this.getFieldDescriptor(_FieldName), ListSortDirection.Ascending) };
        }

        public SortCriteria[] SortByCreateDate
        {
            [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                // A new array is built on every read, so callers may keep or change it without
                // affecting other callers.
                return new Act.Shared.Collections.SortCriteria[] { new SortCriteria(this.getFieldDescriptor("CreateDate"), ListSortDirection.Ascending) };
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Contact getContact(Opportunity _Opportunity)
        {
            ContactList conList;
            Contact retVal;

            // Picks the first contact in the order that ac.Contacts.SortBy_ContactName gives, or
            // null when the opportunity has no contacts.
            conList = (ContactList)_Opportunity.GetContacts(ac.Contacts.SortBy_ContactName);
            if ((conList != null) && (conList.Count > 0))
            {
                retVal = (Contact)conList[0];
            }
            else
            {
                retVal = null;
            }

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Company getCompany(Opportunity _Opportunity)
        {
            CompanyList comList;
            Company retVal;

            // Picks the first company in the order that ac.Companies.SortBy_CompanyName gives, or
            // null when the opportunity has no companies.
            comList = (CompanyList)_Opportunity.GetCompanies(this.ac.Companies.SortBy_CompanyName);
            if ((comList != null) && (comList.Count > 0))
            {
                retVal = (Company)comList[0];
            }
            else
            {
                retVal = null;
            }
            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Process GetProcess(string processName)
        {
            Process[] processes;

            processes = this.actfwk.StageManager.ActiveProcesses;
            for (int i = 0; i < processes.Length; i++)
            {
                Process process = processes[i];
                // Only the stored process name is trimmed; the argument is compared as given and
                // case-sensitively. So a stored ' Sales ' matches 'Sales', but 'sales' or ' Sales'
                // do not.
                if (process.Name.Trim().Equals(processName))
                {
                    return process;
                }
            }

            // No active process with that name throws instead of returning null.
            throw new Exception(string.Format("An unknown process was specified '{0}'.", processName));
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Act.Framework.Opportunities.Stage GetStage(string processStageNames)
        {
            string[] tokens;
            Act.Framework.Opportunities.Stage returnStage;

            // Expects 'Process/Stage': 'A/B' resolves stage B of process A, and text without '/'
            // returns null. Tokens beyond the second are ignored, so 'A/B/C' still resolves stage
            // B of A.
            tokens = processStageNames.Split(new char[] { '/' });
            if (tokens.Length > 1)
            {
                returnStage = this.GetStage(tokens[0], tokens[1]);
            }
            else
            {
                returnStage = null;
            }

            return returnStage;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Act.Framework.Opportunities.Stage GetStage(string processName, string stageName)
        {
            Process process;
            Act.Framework.Opportunities.Stage returnStage;

            // Both steps throw when the process or the stage is unknown.
            process = this.GetProcess(processName);
            returnStage = this.GetStage(process, stageName);
            return returnStage;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Act.Framework.Opportunities.Stage GetStage(Process process, string stageName)
        {
            Act.Framework.Opportunities.Stage[] stages;
            Act.Framework.Opportunities.Stage retVal = null;

            stages = process.Stages;
            for (int i = 0; i < stages.Length; i++)
            {
                retVal = stages[i];
                // Stage names are matched exactly and case-sensitively, and the first match in
                // process.Stages wins.
                if (retVal.Name == stageName)
                {
                    return retVal;
                }
            }

            // No stage with that name throws; the message shows the process and stage as
            // 'Process/Stage'.
            throw new Exception(string.Format("An unknown stage was specified '{0}/{1}'.", process.Name, stageName));
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Act.Framework.Opportunities.Stage GetStage(string processName, int stageNumber)
        {
            Process process;
            Act.Framework.Opportunities.Stage returnStage;

            process = this.GetProcess(processName);
            returnStage = this.GetStage(process, stageNumber);
            return returnStage;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public Act.Framework.Opportunities.Stage GetStage(Process process, int stageNumber)
        {
            Act.Framework.Opportunities.Stage[] stages;
            Act.Framework.Opportunities.Stage retVal = null;

            stages = process.Stages;
            for (int i = 0; i < stages.Length; i++)
            {
                retVal = stages[i];
                // Matches the stage's Number property, not its position in the array, so number 1
                // need not be element 0.
                if (retVal.Number == stageNumber)
                {
                    return retVal;
                }
            }

            // No stage with that number throws, with the message in the same 'Process/number'
            // form.
            throw new Exception(string.Format("An unknown stage was specified '{0}/{1}'.", process.Name, stageNumber));
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public string StatusNumberToString(int statusNumber)
        {
            string retVal;
            // Maps 0 to 3 onto status names; any other number gives empty text.
            switch (statusNumber)
            {
                case 1:
                    retVal = "Warehouse";
                    break;
                case 2:
                    retVal = "Processed";
                    break;
                case 3:
                    retVal = "Quarantine";
                    break;
                case 0:
                    retVal = "Current";
                    break;
                default:
                    retVal = "";
                    break;
            }

            return retVal;
        }

        [System.Runtime.CompilerServices.MethodImpl(MethodImplOptions.NoInlining)]
        public OpportunityStatus GetOpportunityStatus(string statusString)
        {
            OpportunityStatus retVal;

            // Matching is case-sensitive on lowercase text, so the capitalised names from
            // StatusNumberToString fall to the default Open unless they are lowered first.
            // 'processed' maps to ClosedLost and 'warehouse' to ClosedWon, and unknown text also
            // gives Open.
            switch (statusString)
            {
                case "processed":
                    retVal = OpportunityStatus.ClosedLost;
                    break;
                case "warehouse":
                    retVal = OpportunityStatus.ClosedWon;
                    break;
                case "quarantine":
                    retVal = OpportunityStatus.Inactive;
                    break;
                case "current":
                    retVal = OpportunityStatus.Open;
                    break;
                default:
                    retVal = OpportunityStatus.Open;
                    break;
            }

            return retVal;

        }

    }
}
