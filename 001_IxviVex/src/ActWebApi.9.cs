using IxviVex.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using static Act.Framework.ActEnums;

namespace IxviVex
{
    /// <summary>Provides access to Act Web Api calls</summary>
    public partial class ActWebApi
    {
        /// <summary>Returns contact by Id</summary>
        /// <param name="contactId">Act contact Id</param>
        public async Task<Contact> GetContactAsync(string contactId)
        {
            if (!string.IsNullOrWhiteSpace(contactId))
            {
                using (var client = new HttpClient())
                {
                    var requestUri = BaseUrl + BaseEndPoint + ContactEndPoint + @"(" + contactId + @")";

                    client.DefaultRequestHeaders.Accept.Clear();
                    client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(@"application/json"));
                    client.DefaultRequestHeaders.Add(@"X-Act-Database", ActDatabaseName); //Optional, set to your database guid or name
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(@"Bearer", BearerToken);

                    // Blocks on the task instead of awaiting it.
                    var response = client.GetAsync(requestUri).Result; //GetAsync returns task

                    // The body is read before the status is checked so error responses can report
                    // it.
                    var responseJson = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        var contact = JsonConvert.DeserializeObject<Contact>(responseJson);
                        return contact;
                    }
                    else if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        //First try a reauth
                        await AuthoriseAsync(true);

                        // After a forced reauthorisation the same request is sent again; this
                        // repeats for as long as the server answers Unauthorized.
                        var contact = await GetContactAsync(contactId);
                        return contact;
                    }

                    throw new Exception(string.Format(@"Error {0}, {1}", response.StatusCode, responseJson));
                }
            }

            // A blank or whitespace id is reported as not found without any request being made.
            throw new Exception(string.Format(@"No contact found with id ""{0}""", contactId));
        }

        private async Task<List<History>> GetContactHistoriesSinglePageAsync(string contactId, string filter, string orderBy, string select, int pageSize, int requestPage)
        {
            // Blocks until the non-forced authorisation finishes so BearerToken is set before the
            // header is built.
            AuthoriseAsync(false).Wait();

            using (var client = new HttpClient())
            {
                // Zero-based page index: page 2 with a page size of 50 skips 100 records.
                int skip = requestPage * pageSize;

                var histories = new List<History>();

                // With no contact id the request goes to the documents count endpoint, not to a
                // contact's histories.
                var requestUri = string.IsNullOrWhiteSpace(contactId) ? BaseUrl + BaseEndPoint + DocumentsEndPoint + @"/$count?" :
                                    BaseUrl + BaseEndPoint + ContactEndPoint + @"(" + contactId + @")/histories?";

                var paging = $@"$top={pageSize}&$skip={skip}";

                bool hasFilter = !string.IsNullOrWhiteSpace(filter);

                if (hasFilter)
                    requestUri += @"$filter=" + filter + @"&" + paging;
                else
                    requestUri += paging;

                if (!string.IsNullOrWhiteSpace(select))
                    requestUri += $"&$select={select}";

                if (!string.IsNullOrWhiteSpace(orderBy))
                    requestUri += $"&$orderby={orderBy}";

                // Removes the trailing '?' only when no query text follows it; once paging is
                // always appended the '?' stays, so this matters only if that changes.
                requestUri = requestUri.TrimEnd('?');

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(@"application/json"));
                client.DefaultRequestHeaders.Add(@"X-Act-Database", ActDatabaseName); //Optional
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(@"Bearer", BearerToken);

                var response = await client.GetAsync(requestUri);

                var responseJson = await response.Content.ReadAsStringAsync();

                if (response.IsSuccessStatusCode)
                {
                    var histRecords = JsonConvert.DeserializeObject<List<History>>(responseJson);

                    // A null or empty array in the response gives an empty list, never null.
                    if (histRecords != null && histRecords.Count > 0)
                        histories.AddRange(histRecords);

                    return histories;
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    //Try a reauth first
                    await AuthoriseAsync(true);

                    // Retries with the same arguments after a forced reauthorisation; a second
                    // Unauthorized response recurses again, so this never stops while the server
                    // keeps refusing.
                    var histRecords = await GetContactHistoriesSinglePageAsync(contactId, filter, orderBy, select, pageSize, requestPage);

                    return histRecords;
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // Not found yields null instead of an empty list, so callers must check for
                    // both.
                    return null;
                }
                else
                {
                    throw new Exception(string.Format(@"Error {0}, {1}", response.StatusCode, responseJson));
                }
            }
        }
    }
}
