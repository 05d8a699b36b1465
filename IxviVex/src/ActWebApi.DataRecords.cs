using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading.Tasks;

namespace IxviVex
{
    /// <summary>
    /// https://docs.microsoft.com/en-us/dynamics365/customer-engagement/web-api/com.microsoft.dynamics.crm.complexcostexpression?view=dynamics-ce-odata-9
    /// </summary>
    public partial class ActWebApi
    {
        public async Task<bool> PutRecordAsync(string recordType, string recordId, object recordChanges, bool datesUTC = true)
        {
            var rtnBool = false;
            if (recordChanges == null || string.IsNullOrWhiteSpace(recordId)) return rtnBool;
            var uri = getApiUrl_Record(recordType, "records");
            uri = uri.AppendFilterClause($"{recordType}id eq {recordId}");
            // This matches PatchRecordAsync except that it sends a PUT, so the service replaces
            // the record rather than merging fields.
            var response = await putRequest(uri, recordChanges, datesUTC);

            rtnBool = response.IsSuccessStatusCode;

            return rtnBool;
        }
        /// <summary>
        /// Get the system user whose internal e-mail address matches the logon name.
        /// </summary>
        /// <param name="userLogonName"></param>
        /// <returns></returns>
        public async Task<User> GetUserAsync(string userLogonName)
        {
            var rtnUser = (User)null;

            // The logon name is URL-encoded and inserted with '=' rather than OData "eq". The
            // first match is returned, or null if none matches.
            var filter = $"{Fields.Contact.Fields.internalemailaddress}='{WebUtility.UrlEncode(userLogonName)}'";

            var lUsers = await GetCustomEntities<User>("systemusers", filter);

            rtnUser = lUsers.FirstOrDefault();

            return rtnUser;
        }

        /// <summary>
        ///  GET /api/data/v9.2/accounts?$filter=net_accountid eq {_value}&$select=name,accountnumber
        ///  You can combine a filter with a select.
        /// </summary>
        /// <param name="entityName">Entity (Table) Name for this query</param>
        /// <param name="filter">MUST BE $filter=value syntax</param>
        /// <returns></returns>
        public async Task<List<T>> GetCustomEntities<T>(string entityName, string filter)
        {
            var returnList = new List<T>();
            // Callers pass the bare condition, since AppendFilterClause adds it to the filter. Any
            // failure, including a null response, gives an empty list, never null.
            var uri = getApiUrl_Record(entityName, "records")
                .AppendFilterClause($"{filter}");

            var response = await getRequest(uri);
            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    var stringContent = await response.Content.ReadAsStreamAsync();
                    returnList = stringContent.parseListOf<T>();
                }
            }

            return returnList;
        }

        /// <summary>
        /// PATCH [Organization URI]/api/data/v9.1/{entityName}({recordId})
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entityName"></param>
        /// <param name="recordId"></param>
        /// <param name="updateRecord"></param>
        /// <returns></returns>
        public async Task<T> UpdateCustomEntities<T>(string entityName, System.Guid recordId, T updateRecord)
        {
            // This returns default(T) without sending a request, whatever the arguments.
            var rtnRecord = default(T);

            return rtnRecord;
        }

        /// <summary>
        /// Retrieve the metadata definition for a single picklist (optionset) using its identifier 
        /// OptionSetMetadata
        /// </summary>
        /// <param name="pickListId"></param>
        /// <returns></returns>
        public async Task<IxviVex.WebApi.DropDown> GetDropDownAsync_ById(string pickListId)
        {
            var rtnDropDown = (IxviVex.WebApi.DropDown)null;
            // The id is trimmed and put in the key segment without quotes, so it must already be
            // in key form.
            var uri = getApiUrl_Record("OptionSetDefinitions(" + pickListId.Trim() + ")");

            var response = await getRequest(uri);
            if (response != null)
            {
                if (response.IsSuccessStatusCode)
                {
                    var stringContent = await response.Content.ReadAsStreamAsync();
                    // The single-object response is parsed as a list and the first item is taken.
                    // A parse that yields an empty list returns null.
                    rtnDropDown = stringContent.parseListOf<IxviVex.WebApi.DropDown>().FirstOrDefault();
                }
            }

            return rtnDropDown;
        }

        /// <summary>
        /// Set the record value IF the record and new value are not empty, otherwise will ignore the set
        /// </summary>
        /// <param name="record"></param>
        /// <param name="fieldName"></param>
        /// <param name="newValue"></param>
        /// <returns></returns>
        public static bool setField_IfValueNotBlank(ActRecord record, string fieldName, object newValue) 
        {
            var rtnBool = false;

            // newValue is tested through ToString(), so an empty string or whitespace is skipped
            // and false is returned.
            if (newValue != null && !string.IsNullOrWhiteSpace(newValue.ToString()))
            {
                rtnBool = setField(record, fieldName, newValue);
            }

            return rtnBool;
        }
        /// <summary>
        /// Only writes the field value if the field in Act! is BLANK.
        /// </summary>
        /// <param name="record"></param>
        /// <param name="fieldName"></param>
        /// <param name="newValue"></param>
        /// <returns></returns>
        public static bool setField_IfFieldBlank(ActRecord record, string fieldName, object newValue)
        {
            var rtnBool = false;

            // A blank incoming value is never written, even when the record field is also blank.
            if (newValue == null || string.IsNullOrWhiteSpace(newValue.ToString()))
            {
                //Only want to proceed if this is blank, so if its value null or empty then return false
                return rtnBool;
            }
            else
            {
                //try to grab the Act value to see if its blank
                var actValue = getFieldValue(record, fieldName);

                if (actValue == null || string.IsNullOrWhiteSpace(actValue.ToString()))
                {
                    //Act! field is blank
                    //Write the value to Act!
                    rtnBool = setFieldValue(record, fieldName, newValue);
                }
            }

            return rtnBool;
        }

        /// <summary>
        /// Set a property of the record.
        /// If the property cannot be set, the value is added to or updated in the record's Extended_Properties.
        /// </summary>
        /// <param name="record"></param>
        /// <param name="fieldName"></param>
        /// <param name="newValue"></param>
        /// <returns></returns>
        public static bool setField(ActRecord record, string fieldName, object newValue)
        {
            var rtnBool = false;
            try
            {
                // Any exception from the reflection setter, including a value of the wrong type
                // for an existing property, sends the value into Extended_Properties under
                // fieldName. A true result does not prove the typed property changed.
                var oldValue = Reflection.setProperty(record, fieldName, newValue);
                rtnBool = true;
            }
            catch
            {
                var UserFields = Reflection.getProperty(record, "Extended_Properties") as Dictionary<string, object>;
                if (UserFields != null)
                {
                    // The indexer alone would both add and update. Either branch reports success.
                    if (UserFields.ContainsKey(fieldName)) 
                    {
                        UserFields[fieldName] = newValue;
                        rtnBool = true;
                    }
                    else
                    {
                        UserFields.Add(fieldName, newValue);
                        rtnBool = true;
                    }
                }
                else
                {
                    rtnBool = false;
                }
            }

            return rtnBool;
        }
        /// <summary>
        /// fieldName may be a plain property name or a path such as primaryaddress/city.
        /// </summary>
        /// <param name="record"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static string getFieldValue_String(object record, string fieldName, string stringFormat = null, string emptyValue = null)
        {
            bool hasProperty;
            string rtnStr;

            var value = getFieldValue(record, fieldName, stringFormat, emptyValue);
            if (value != null)
            {
                // hasProperty is assigned but never read.
                hasProperty = value != null ? true : false;
                rtnStr = value.ToString();
            }
            else
            {
                rtnStr = emptyValue;
            }

            return rtnStr;
        }
        /// <summary>
        /// Returns the field value as a DateTime, or null when the value is not a date.
        /// </summary>
        /// <param name="record"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        public static DateTime? getFieldValue_DateTimeN(object record, string fieldName, string stringFormat = null)
        {
            var value = getFieldValue(record, fieldName, stringFormat);

            // The "is" test already rules out null. A stringFormat turns a DateTime into a string
            // in getFieldValue, so passing a format always yields null here.
            if (value != null && value is DateTime)
                return (DateTime)value;
            else
                return null;
        }
        /// <summary>
        /// Returns null for the fieldValue by default if nothing other value is set.
        /// If you needs this to return an empty string,
        /// Pass a value for emptyValue of string.empty
        /// 
        /// </summary>
        /// <param name="record"></param>
        /// <param name="fieldName"></param>
        /// <param name="stringFormat"></param>
        /// <param name="emptyValue"></param>
        /// <returns></returns>
        static public object getFieldValue(object record, string fieldName, string stringFormat = null, string emptyValue = null)
        {
            string[] subNames;
            object val = null;
            bool hasProperty = false;
            object fieldValue;

            // A name without '/' gives a one-element array, so only the plain property path below
            // is taken. Only the part before the first slash picks the case, and only subNames[1]
            // is used, so "primaryaddress/city/x" reads the city.
            subNames = fieldName.Split('/');

            try
            {
                if (subNames.Length > 1)
                {
                    PropertyInfo property;
                    string subName;

                    subName = subNames[0];

                    switch (subName)
                    {
                        case "addresses":       //Address type field
                            property = record.GetType().GetProperty(subNames[0]);
                            if (property != null)
                            {
                                var addressObj = property.GetValue(record, null);
                                if (addressObj != null)
                                {
                                    var itemValues = addressObj as Dictionary<string, object>;
                                    // The null check repeats the one on addressObj. If the
                                    // property holds something other than a Dictionary<string,
                                    // object>, itemValues is null and ContainsKey throws, which
                                    // sends the read to the Extended_Properties lookup.
                                    if (addressObj != null && itemValues.ContainsKey(subNames[1]))
                                    {
                                        val = itemValues[subNames[1]];
                                        hasProperty = true;
                                    }
                                }
                            }
                            break;
                        case "address1":             //Address record type field
                            // A missing address1 property throws here, and the read falls back to
                            // Extended_Properties. A property that exists but holds null leaves
                            // hasProperty false, so the plain lookup below fails the same way.
                            var address = record.GetType().GetProperty(subNames[0]).GetValue(record, null) as IxviVex.WebApi.Address;
                            if (address != null)
                            {
                                val = address
                                .GetType()
                                .GetProperty(subNames[1])
                                .GetValue(address, null);
                                hasProperty = true;
                            }
                            break;
                        case "primaryaddress":       //Address type field
                            var address2 = record.GetType().GetProperty(subNames[0]).GetValue(record, null) as IxviVex.WebApi.Address;
                            if (address2 != null)
                            {
                                val = address2
                                .GetType()
                                .GetProperty(subNames[1])
                                .GetValue(address2, null);
                                hasProperty = true;
                            }
                            break;
                    }
                }

                // Runs when the name has no slash, when the prefix is not one of the three handled
                // cases, or when an "addresses" key is missing. The whole name, slash included, is
                // then looked up as a plain property, which throws and falls through to
                // Extended_Properties.
                if (!hasProperty)
                    val = record.GetType().GetProperty(fieldName).GetValue(record, null);

                // Whitespace-only values count as empty. For example, a property holding "  "
                // comes back as emptyValue, which is null by default.
                if (val != null && !string.IsNullOrWhiteSpace(val.ToString()))
                {
                    if (!string.IsNullOrWhiteSpace(stringFormat))
                    {
                        // stringFormat only affects DateTime values. Any other type is returned
                        // unchanged, so the result is a string for dates and the raw object
                        // otherwise.
                        if (val is DateTime)
                            fieldValue = ((DateTime)val).ToString(stringFormat);
                        else
                            fieldValue = val;
                    }
                    else
                    {
                        fieldValue = val;
                    }
                }
                else
                {
                    fieldValue = emptyValue;
                }
            }
            catch
            {
                //the property cannot be mapped.  check to see if its in Extended_Properties Dictionary object

                try
                {
                    // Reached after any reflection failure, including a missing address
                    // subproperty. The lookup uses the full fieldName, so "primaryaddress/city" is
                    // looked up in Extended_Properties under that exact key.
                    var UserFields = record.GetType().GetProperty("Extended_Properties").GetValue(record, null) as Dictionary<string, object>;

                    if (UserFields != null && UserFields.ContainsKey(fieldName))
                    {
                        fieldValue = UserFields[fieldName];
                    }
                    else
                    {
                        // Here null stands for "not found". emptyValue is not applied, so callers
                        // cannot tell a missing field from a stored null.
                        fieldValue = null; //<< need to send back a null value to let the caller know to try its value
                    }
                }
                catch
                {
                    fieldValue = null; //<< need to send back a null value to let the caller know to try its value
                }
            }

            return fieldValue;
        }
        /// <summary>
        /// Set a value for a full Act Record.
        /// If the property cannot be set, the value is added to or updated in Extended_Properties.
        /// </summary>
        /// <param name="record"></param>
        /// <param name="fieldName"></param>
        /// <param name="fieldValue"></param>
        /// <returns></returns>
        public static bool setFieldValue(object record, string fieldName, object fieldValue)
        {
            string[] subNames;
            var rtnBool = false;

            subNames = fieldName.Split('/');

            try
            {
                // Each address case returns as soon as it writes. Any other outcome falls through
                // to the plain SetValue with the full slashed name, which throws and stores the
                // value in Extended_Properties under that name.
                if (subNames.Length > 1)
                {
                    Dictionary<string, object> itemValues;
                    IxviVex.WebApi.Address address;
                    string subName;

                    subName = subNames[0];

                    switch (subName)
                    {
                        case "addresses":       //Address type field
                            itemValues = record.GetType().GetProperty(subNames[0]).GetValue(record, null) as Dictionary<string, object>;
                            // This only overwrites existing keys in the addresses dictionary. A
                            // new key falls through and ends up in Extended_Properties instead.
                            if (itemValues != null && itemValues.ContainsKey(subNames[1]))
                            {
                                itemValues[subNames[1]] = fieldValue;
                                rtnBool = true;
                                return rtnBool;
                            }
                            break;
                        case "address1":        //Address record type field
                            address = record.GetType().GetProperty(subNames[0]).GetValue(record, null) as IxviVex.WebApi.Address;
                            if (address != null)
                            {
                                address
                                    .GetType()
                                    .GetProperty(subNames[1])
                                    .SetValue (address, fieldValue);
                                rtnBool = true;
                                return rtnBool;
                            }
                            break;
                        case "primaryaddress":       //Address type field
                            address = record.GetType().GetProperty(subNames[0]).GetValue(record, null) as IxviVex.WebApi.Address;
                            if (address != null)
                            {
                                address
                                    .GetType()
                                    .GetProperty(subNames[1])
                                    .SetValue(address, fieldValue);
                                rtnBool = true;
                                return rtnBool;
                            }
                            break;
                    }
                }
                
                // This throws on a missing property or a type mismatch. Both cases are caught, and
                // the value goes to Extended_Properties rather than being lost.
                record.GetType().GetProperty(fieldName).SetValue(record, fieldValue);
                rtnBool = true;
            }
            catch
            {
                try
                {
                    var UserFields = record.GetType().GetProperty("Extended_Properties").GetValue(record, null) as Dictionary<string, object>;
                    // When the record has no Extended_Properties dictionary, rtnBool stays false
                    // and nothing is written.
                    if (UserFields != null)
                    {
                        if (UserFields.ContainsKey(fieldName))
                        {
                            UserFields[fieldName] = fieldValue;
                            rtnBool = true;
                        }
                        else
                        {
                            UserFields.Add(fieldName, fieldValue);
                            rtnBool = true;
                        }
                    }
                }
                catch 
                {
                    rtnBool = false;
                }                
            }

            return rtnBool;
        }
    }
}
