/*
 * Reads records from the Act web API over HTTP with JSON responses, either from a named custom
 * table or, page by page, from the contact endpoint. Both methods build the URL from BaseUrl,
 * BaseEndPoint and an endpoint suffix, then send the ActDatabaseName header and a bearer token
 * from BearerToken. Newtonsoft.Json turns each response into a list. Any failed response is thrown
 * as an exception whose message holds the status code and the response body.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

using IxviVex.WebApi;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Sends a single GET and returns the whole response as a List of T, with no paging.
        /// </summary>
        public async Task<List<T>> GetEntitiesAsync<T>(string entityName, string filter)
        {
            List<T> entityList = new List<T>();

            // A null, empty or whitespace entity name throws before any request is sent.
            if (!string.IsNullOrWhiteSpace(entityName))
            {
                using (var client = new HttpClient())
                {
                    // Construct URL with query parameters for filtering
                    var url = $"{BaseUrl}{BaseEndPoint}{CustomTableEndPoint}{entityName}";
                    // With no filter the URL has no query string at all, so the server returns the
                    // table without a $filter restriction.
                    if (!string.IsNullOrWhiteSpace(filter))
                    {
                        // The filter is appended as an OData $filter query parameter.
                        url = $"{url}?$filter={filter}";
                    }

                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    client.DefaultRequestHeaders.Add("ActDatabaseName", ActDatabaseName);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                    HttpResponseMessage response = client.GetAsync(url).Result;

                    string jsonData = await response.Content.ReadAsStringAsync();

                    // The body is read before the status is checked, so a failed response can
                    // include the server's text in the exception.
                    if (response.IsSuccessStatusCode)
                    {
                        entityList = JsonConvert.DeserializeObject<List<T>>(jsonData);
                    }
                    else
                    {
                        throw new System.Exception(string.Format("HTTP StatusCode - {0} : {1}", response.StatusCode, jsonData));
                    }
                }
            }
            else
            {
                throw new System.Exception("Could not find entity for entity name : " + entityName);
            }

            return entityList;
        }

        /// <summary>
        /// Fetches contacts with automatic pagination support using $top and $skip parameters
        /// </summary>
        /// <param name="Filter">OData filter string</param>
        /// <returns>List of all contacts matching the filter</returns>
        public async Task<List<Contact>> GetContactsWithPaginationAsync(string Filter)
        {
            var allContacts = new List<Contact>();
            // Each page asks for 50 rows. With 120 matching contacts the skips are 0, 50, 100 and
            // 150, and the fourth request returns no rows and ends the loop.
            int pageSize = 50;
            int skip = 0;
            bool hasMoreRecords = false;
            // This counter is never reset, so the token is refreshed at most once for the whole
            // paging run and a second 401 throws.
            int authAttempts = 0;
            List<Contact> pageResults = null;

            // Ensure we have authentication
            await AuthoriseAsync();

            using (var client = new HttpClient())
            {
                do
                {
                    // This is cleared on every pass, so only a 401 retry sets it again and keeps
                    // the loop going.
                    hasMoreRecords = false;

                    // Construct URL with $top, $skip, and optional $filter
                    var url = $"{BaseUrl}{BaseEndPoint}{ContactEndPoint}";

                    // Build OData query parameters
                    var queryParams = string.Format("$top={0}&$skip={1}", pageSize, skip);
                    // When a filter is given it comes first in the query string and the paging
                    // options are joined to it with '&'.
                    if (!string.IsNullOrWhiteSpace(Filter))
                    {
                        url = $"{url}?$filter={Filter}&{queryParams}";
                    }
                    else
                    {
                        url = $"{url}?{queryParams}";
                    }

                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // The same client is used on every pass, and adding to an existing header
                    // appends another value. Removing it first keeps exactly one ActDatabaseName
                    // value.
                    client.DefaultRequestHeaders.Remove("ActDatabaseName");
                    client.DefaultRequestHeaders.Add("ActDatabaseName", ActDatabaseName);
                    // The authorization header is set again on every pass, so the request after a
                    // re-authorisation reads the current BearerToken.
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                    HttpResponseMessage response = client.GetAsync(url).Result;

                    string jsonData = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // Try to deserialize as a list of Contact objects
                        pageResults = JsonConvert.DeserializeObject<List<Contact>>(jsonData);
                        // A null or empty page adds nothing, and it also ends the loop unless a
                        // retry is pending.
                        if (pageResults != null && pageResults.Count > 0)
                        {
                            allContacts.AddRange(pageResults);
                        }

                        // Move to next page
                        skip += pageSize;
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (authAttempts == 0)
                        {
                            authAttempts++;
                            await AuthoriseAsync(true);
                            // pageResults is not changed on a 401, so the loop's exit test depends
                            // on this flag to run the same page again.
                            hasMoreRecords = true; // Retry
                        }
                        else
                        {
                            throw new System.Exception(string.Format("HTTP StatusCode - {0} : {1}", response.StatusCode, jsonData));
                        }
                    }
                    else
                    {
                        throw new System.Exception(string.Format("HTTP StatusCode - {0} : {1}", response.StatusCode, jsonData));
                    }
                }
                while ((pageResults != null && pageResults.Count > 0) || hasMoreRecords);
            }

            // Holds every page in the order it was fetched. It is empty if the first page had no
            // rows.
            return allContacts;
        }

        #region DropDown Methods

        #endregion
    }
}
