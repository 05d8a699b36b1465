/*
 * Fetches one page of notes, either all notes or those of one contact, from the Act web API as
 * JSON. The public overload always allows one retry; the private one builds an OData-style query,
 * sends it with a bearer token and database-name header, and deserializes the list. On 401 it
 * forces re-authorisation and calls itself with retries off. A 404 yields null, and any other
 * failure throws.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IxviVex
{
    public partial class ActWebApi
    {
        public async Task<List<WebApi.Note>> GetContactNoteSinglePageAsync(string contactId = "", string filter = "", string orderBy = "", string select = "", int pageSize = 30, int requestPage = 0)
        {
            return await GetContactNoteSinglePageAsync(contactId, filter, orderBy, select, pageSize, requestPage, true);
        }

        private async Task<List<WebApi.Note>> GetContactNoteSinglePageAsync(string contactId, string filter, string orderBy, string select, int pageSize, int requestPage, bool retryOnUnauthorized)
        {
            List<WebApi.Note> returnData = new List<WebApi.Note>();
            List<WebApi.Note> pageData = null;
            // Pages are zero-based: requestPage 2 with pageSize 30 gives skip 60, so items 61 to
            // 90 are returned.
            int skip = requestPage * pageSize;
            // Non-forced authorisation finishes before the headers below read BearerToken.
            this.AuthoriseAsync(false).Wait();
            using (var client = new HttpClient())
            {
                string requestUri = $"{BaseUrl}{BaseEndPoint}{NotesEndPoint}?";
                // With a contact id, the notes are addressed under that contact, e.g.
                // Contacts(42)/Notes, and the id goes in unescaped.
                if (!string.IsNullOrWhiteSpace(contactId))
                    requestUri = $"{BaseUrl}{BaseEndPoint}{ContactEndPoint}({contactId})/{NotesEndPoint}?";
                // $top and $skip are always present, so the query string is never empty.
                string query = $"$top={pageSize}&$skip={skip}";
                // The filter goes into the query unescaped, so callers pass it already escaped.
                if (!string.IsNullOrWhiteSpace(filter))
                    requestUri = $"{requestUri}$filter={filter}&{query}";
                else
                    requestUri = $"{requestUri}{query}";
                if (!string.IsNullOrWhiteSpace(select))
                    requestUri = $"{requestUri}&$select={select}";
                if (!string.IsNullOrWhiteSpace(orderBy))
                    requestUri = $"{requestUri}&$orderby={orderBy}";
                requestUri = requestUri.TrimEnd('?');
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("X-DATABASE-NAME", this.ActDatabaseName);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.BearerToken);
                HttpResponseMessage response = await client.GetAsync(requestUri);
                string responseString = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    pageData = JsonConvert.DeserializeObject<List<WebApi.Note>>(responseString);
                    // A null or empty body leaves returnData empty, so the caller gets an empty
                    // list rather than null.
                    if (pageData != null && pageData.Count > 0)
                        returnData.AddRange(pageData);
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && retryOnUnauthorized)
                {
                    await this.AuthoriseAsync(true);
                    // Access was refused, so sign-in is refreshed with force and the same page is
                    // requested once more with the same arguments; a second refusal throws.
                    return await GetContactNoteSinglePageAsync(contactId, filter, orderBy, select, pageSize, requestPage, false);
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                    return default;
                else
                    throw new Exception(string.Format("Get ContactNotes Failed due to {0} {1}", response.StatusCode, responseString));

                return returnData;
            }
        }

    }
}
