/*
 * Fetches history records from the Act web API page by page, either for all records or for one
 * contact and optionally narrowed by a filter, and returns them as one list. Each pass builds the
 * URL with $top and $skip, resets the request headers, and deserialises a JSON array, then adds it
 * to the result. Paging stops when a page comes back null or empty. A 401 triggers one
 * reauthorisation and a retry of the same page, a 404 returns null, and any other failure throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using User = Microsoft.Graph.User;
using Group = Microsoft.Graph.Group;
using System.Text.RegularExpressions;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;
using Microsoft.Exchange.WebServices.Data;
using task = System.Threading.Tasks.Task;

namespace IxviVex
{
    /// <summary>
    /// Class for interfacing with the Act API
    /// </summary>
    public partial class ActWebApi
    {
        #region History

        public async Task<List<WebApi.History>> GetHistoryAsync(
            string contactId = null,
            string filter = null,
            int pageSize = 100
        )
        {
            using (var httpClient = new HttpClient())
            {
                var offset = 0;

                var reauthorised = false;

                // Counts reauthorisations across the whole call, not per page, so a second 401 on
                // any page throws.
                var authoriseCount = 0;

                var result = new List<WebApi.History>();

                List<WebApi.History> singleResponse = null;

                // The loop ends only when a page returns nothing, so one extra request follows the
                // last data: with 250 records and pageSize 100, skips 0, 100 and 200 return 100,
                // 100 and 50 records, then skip 300 returns none and the loop stops with 250.
                do
                {
                    reauthorised = false;

                    var endpoint = String.IsNullOrWhiteSpace(contactId)
                        ? $"{BaseUrl}{BaseEndPoint}{HistoryEndPoint}"
                        : $"{BaseUrl}{BaseEndPoint}{ContactEndPoint}{contactId}/{HistoryEndPoint}";

                    var query = $"$top={pageSize}&$skip={offset}";

                    if (!String.IsNullOrWhiteSpace(filter))
                    {
                        // The filter goes first and the paging query follows after &, giving for
                        // example ...?$filter=X&$top=100&$skip=0.
                        endpoint = $"{endpoint}{@"?$filter="}{filter}&{query}";
                    }
                    else
                    {
                        endpoint = $"{endpoint}?{query}";
                    }

                    // Headers are rebuilt on every pass so a retry after AuthoriseAsync sends
                    // whatever BearerToken then holds, and Remove before Add keeps
                    // X-ActDataBaseName from carrying two values.
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.DefaultRequestHeaders.Remove("X-ActDataBaseName");
                    httpClient.DefaultRequestHeaders.Add("X-ActDataBaseName",ActDatabaseName);
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                    var response = await httpClient.GetAsync(endpoint);

                    var responseString = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        singleResponse = JsonConvert.DeserializeObject<List<WebApi.History>>(responseString);

                        if (singleResponse != null && singleResponse.Count > 0)
                        {
                            result.AddRange(singleResponse);
                        }

                        // Offset advances only on success, so a retried page is requested again at
                        // the same skip.
                        offset = offset + pageSize;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // Pages already gathered are discarded, and the caller gets null rather
                        // than a partial list.
                        return null;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        if (authoriseCount != 0)
                        {
                            throw new Exception($"Failed to get History  Status Code: {response.StatusCode},  Error Message: {responseString}");
                        }

                        authoriseCount = authoriseCount + 1;

                        await AuthoriseAsync(true);

                        // Keeps the loop running even though singleResponse may still be null or
                        // hold the previous page.
                        reauthorised = true;
                    }
                    else
                    {
                        throw new Exception($"Failed to get History  Status Code: {response.StatusCode},  Error Message: {responseString}");
                    }
                }
                while ((singleResponse != null && singleResponse.Count > 0) || reauthorised);

                return result;
            }
        }

        #endregion
    }
}
