/*
 * Fetches a single page of contact history records or contact notes from a web API over HTTP. Each
 * method signs in first, then builds a query URL with $top/$skip paging and optional filter,
 * select and orderby parts. When a contact id is given, the URL is scoped to that contact. Each
 * request is a GET that carries a JSON Accept header, the database name header and the current
 * bearer token, and the JSON body is read back as a list. A 401 triggers one forced sign-in and a
 * retry, a 404 returns null, and any other failure throws with the status and body.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Returns the histories page as a list, which can be empty, or null when the server
        /// answers 404.
        /// </summary>
        public async Task<List<WebApi.History>> GetContactHistoriesSinglePageAsync(string contactId, string filter, string orderBy, string select, int pageSize, int requestPage)
        {
            // Signing in here sets BearerToken before the headers below read it.
            AuthoriseAsync().Wait();
            using (HttpClient httpClient = new HttpClient())
            {
                List<WebApi.History> histories = null;
                bool reauthorised = false;

                // The page number is zero-based, so requestPage 2 with pageSize 25 gives skip 50
                // and the query part $top=25&$skip=50.
                int skip = requestPage * pageSize;

                // Both URLs end in "?", ready for the query.
                var request = string.IsNullOrWhiteSpace(contactId)
                    ? BaseUrl + BaseEndPoint + HistoryEndPoint + "?"
                    : BaseUrl + BaseEndPoint + ContactEndPoint + $"({contactId})/" + HistoryEndPoint + "?";

                var sort = $"$top={pageSize}&$skip={skip}";

                // With a filter, paging follows it after "&". Without one, paging comes straight
                // after "?", giving for example "...History?$top=25&$skip=50&$orderby=Date".
                if (!string.IsNullOrWhiteSpace(filter)) request += "$filter=" + filter + "&" + sort;
                else request += sort;
                if (!string.IsNullOrWhiteSpace(select)) request += "&$select=" + select;
                if (!string.IsNullOrWhiteSpace(orderBy)) request += "&$orderby=" + orderBy;

                var uri = request.TrimEnd('?');

                // The loop normally runs once. It repeats only through the continue after a 401
                // sign-in, so at most two requests are sent.
                while (true)
                {
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.DefaultRequestHeaders.Remove("ACT-Database");
                    httpClient.DefaultRequestHeaders.Add("ACT-Database", this.ActDatabaseName);
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", this.BearerToken);

                    Logging.WriteLine(uri);

                    HttpResponseMessage response = await httpClient.GetAsync(uri);

                    var json = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        List<WebApi.History> retrievedHistories = JsonConvert.DeserializeObject<List<WebApi.History>>(json);

                        // A successful response always leaves a non-null list, even for an empty
                        // page, so callers can tell an empty page from the null returned on 404.
                        if (histories == null)
                        {
                            histories = new List<WebApi.History>();
                        }
                        if (retrievedHistories != null && retrievedHistories.Count > 0)
                        {
                            histories.AddRange(retrievedHistories);
                        }
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // On 401 it forces a fresh sign-in and retries the request once more in the
                        // loop. A second rejection is reported as an error.
                        if (reauthorised) throw new Exception($"Error: {response.StatusCode} {json}");
                        await AuthoriseAsync(true);
                        reauthorised = true;
                        continue;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // A 404 means no data rather than an error, so null is returned instead of
                        // an exception.
                        histories = null;
                        break;
                    }
                    else
                    {
                        throw new Exception($"Error: {response.StatusCode} {json}");
                    }

                    break;
                }
                return histories;
            }
        }

        /// <summary>
        /// Returns the notes page, or null on 404. The query is built differently from the
        /// histories method, so filter strings are not interchangeable between the two.
        /// </summary>
        public async Task<List<WebApi.Note>> GetContactNotesSinglePageAsync(string contactId, string filter, string orderBy, string select, int pageSize, int requestPage)
        {
            await AuthoriseAsync();
            using (HttpClient httpClient = new HttpClient())
            {
                List<WebApi.Note> notes = null;
                bool reauthorised = false;

                // This uses the same zero-based paging, so requestPage 0 with pageSize 10 gives
                // $top=10&$skip=0.
                int skip = requestPage * pageSize;

                var request = string.IsNullOrWhiteSpace(contactId)
                    ? BaseUrl + BaseEndPoint + NoteEndPoint
                    : BaseUrl + BaseEndPoint + ContactEndPoint + $"({contactId})/" + NoteEndPoint;

                var sort = $"$top={pageSize}&$skip={skip}";

                // NoteEndPoint ends in "?". The filter is appended raw, so it must carry its own
                // "$filter=" prefix. Paging is joined last with "&".
                if (!string.IsNullOrWhiteSpace(filter)) request += filter;
                if (!string.IsNullOrWhiteSpace(orderBy)) request += "&$orderby=" + orderBy;
                if (!string.IsNullOrWhiteSpace(select)) request += "&$select=" + select;

                // Paging is appended last. For example, the filter "$filter=x" with pageSize 10
                // and page 0 yields "...Note?$filter=x&$top=10&$skip=0".
                var uri = $"{request}&{sort}";

                while (true)
                {
                    // As in the histories loop, the headers are set again on each pass so that a
                    // new bearer token replaces the old one.
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
                    httpClient.DefaultRequestHeaders.Remove("ACT-Database");
                    httpClient.DefaultRequestHeaders.Add("ACT-Database", this.ActDatabaseName);
                    httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", this.BearerToken);

                    HttpResponseMessage response = await httpClient.GetAsync(uri);

                    var json = await response.Content.ReadAsStringAsync();

                    Logging.WriteLine(uri);

                    if (response.IsSuccessStatusCode)
                    {
                        IEnumerable<WebApi.Note> retrievedNotes = JsonConvert.DeserializeObject<List<WebApi.Note>>(json);

                        // The list is created on success so that an empty page returns an empty
                        // list rather than null.
                        if (notes == null)
                        {
                            notes = new List<WebApi.Note>();
                        }
                        notes.AddRange(retrievedNotes);
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        // A second rejection after a fresh sign-in is reported as an error.
                        if (reauthorised) throw new Exception($"Error: {response.StatusCode} {json}");
                        await AuthoriseAsync(true);
                        reauthorised = true;
                        continue;
                    }
                    else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                    {
                        // As with histories, a 404 returns null rather than throwing.
                        notes = null;
                        break;
                    }
                    else
                    {
                        throw new Exception($"Error: {response.StatusCode} {json}");
                    }

                    break;
                }
                // The result is null only after a 404. Otherwise it holds just this one page, and
                // callers must advance requestPage to read more.
                return notes;
            }
        }
    }
}
