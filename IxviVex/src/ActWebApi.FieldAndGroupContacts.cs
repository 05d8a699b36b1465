using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Gets the first Act! field matching the record type and display name.
        /// </summary>
        /// <param name="recordType">Act! record type of field</param>
        /// <param name="displayName">Act! display name of field</param>
        /// <returns>The matching field, or null when none is found.</returns>
        public async Task<WebApi.Field> GetFieldAsync(string recordType, string displayName)
        {
            Debug.WriteLine("In GetFieldAsync");

            WebApi.Field result = null;

            using (HttpClient httpClient = new HttpClient())
            {
                string url = BaseUrl + BaseEndPoint + FieldEndPoint
                    + "?$filter=recordType eq '" + EscapeFilterValue(recordType) + "' and displayName eq '" + EscapeFilterValue(displayName) + "'";

                // Set HttpClient header
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.DefaultRequestHeaders.Add("actDatabaseName", ActDatabaseName);

                HttpResponseMessage response = await httpClient.GetAsync(url);

                var json = await response.Content.ReadAsStringAsync();

                var fields = JsonConvert.DeserializeObject<List<WebApi.Field>>(json);

                // The deserializer returns null for a "null" or empty body, so the
                // null-conditional check covers that case as well as an empty list. Only the first
                // match is returned.
                if (fields?.Count > 0)
                    result = fields[0];
            }

            return result;
        }

        private static string EscapeFilterValue(string value)
        {
            // Single quotes are doubled so the value stays inside the quoted OData string literal,
            // then the whole value is percent-encoded for the URL. A null value becomes an empty
            // literal.
            return Uri.EscapeDataString((value ?? "").Replace("'", "''"));
        }

        #region Act! Contacts
        /// <summary>
        /// Gets all contacts of a group, optionally only those edited since a date.
        /// </summary>
        /// <param name="groupId">Act! group id</param>
        /// <param name="editedSince">Only contacts edited since this date, when set</param>
        /// <returns>The group's contacts.</returns>        
        public async Task<List<WebApi.Contact>> GetGroupContactsAsync(string groupId, DateTime? editedSince)
        {
            Debug.WriteLine("In GetGroupContactsAsync with editedSince: " + editedSince);

            string filter = "";
            if (editedSince.HasValue)
                filter = Uri.EscapeDataString(string.Format(EditSinceFilter, editedSince.Value.ToString("s"))); 

            // An empty filter and an empty select leave only the paging and expand parameters in
            // the query.
            return await  GetGroupContactsAsync(groupId, filter,  "");
        }

        /// <summary>
        /// Gets all contacts of a group, requested page by page.
        /// </summary>
        /// <param name="groupId">Act! group id</param>
        /// <param name="filter">OData filter expression</param>
        /// <param name="select">OData select list</param>
        /// <returns>The group's contacts.</returns>     
        public async Task<List<WebApi.Contact>> GetGroupContactsAsync(string groupId, string filter, string select)
        {
            Debug.WriteLine("In GetGroupContactsAsync");

            // Placeholder {0} is the page size and {1} is the skip count, so the arguments to
            // string.Format must keep that order.
            const string pageParameter = "$expand=recordType&$count=true&$skip={1}&$top={0}";
            const int requestCountLimit = 50;// WebApi request count limit

            // Authorisation runs before the loop, so every page request reads BearerToken after
            // this call has completed.
            await AuthoriseAsync(false);

            using (HttpClient httpClient = new HttpClient())
            {

                int skip = 0;
                // Each request asks for at most 50 contacts.
                const int take = requestCountLimit;
                var result = new List<WebApi.Contact>();

                List<WebApi.Contact> contacts = null;

                do
                {
                    string url = $"{BaseUrl}{BaseEndPoint}{GroupEndPoint}{groupId}/{AssociatedContactsEndPoint}";

                    string pageString = string.Format(pageParameter, take, skip);

                    string queryString = "";

                    // add filter to the query string  
                    if (!String.IsNullOrEmpty(filter))
                    {
                        // The filter is inserted as given, so callers must pass it already
                        // URL-escaped.
                        queryString = string.Format("$filter={0}&", filter);
                    }

                    // add 'select' list to query string
                    if (!String.IsNullOrEmpty(select))
                    {
                        queryString = $"{queryString}$select={select}&";
                    }

                    // The page parameters always come last, so the query never ends with an
                    // ampersand here.
                    queryString = queryString + pageString;

                    // remove trailing ampersand and append query string
                    url = $"{url}?{queryString.TrimEnd('&')}";

                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    // Set Act! database header
                    httpClient.DefaultRequestHeaders.Remove("actDatabaseName");
                    httpClient.DefaultRequestHeaders.Add("actDatabaseName", ActDatabaseName);

                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                    HttpResponseMessage response = httpClient.GetAsync(url).Result;

                    var json = await response.Content.ReadAsStringAsync();

                    string responseContent = json;

                    // Any status other than 200 stops the whole collection, and contacts already
                    // gathered are discarded.
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    {
                        throw new Exception($"Fail: {response.StatusCode}, {responseContent}");
                    }

                    contacts = Newtonsoft.Json.JsonConvert.DeserializeObject<List<WebApi.Contact>>(responseContent);

                    if (contacts?.Count > 0)
                        result.AddRange(contacts);

                    // Skip advances by a full page on every pass: 0, 50, 100 and so on.
                    skip += take;
                }
                while (contacts?.Count > 0);

                return result;
            }
        }
        #endregion
    }
}
