using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using IxviVex.WebApi;
using Microsoft.Identity.Client;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Retrieves a contact from the Act! database using the Web API
        /// </summary>
        /// <param name="contactId">The unique id of the contact to retrieve</param>
        /// <returns>A contact object that contains the properties of the contact</returns>
        public async Task<Contact> GetContactAsync(System.Guid contactId)
        {
            // An empty Guid is rejected here; the string overload sends any id it is given.
            if (contactId == Guid.Empty)
                throw new Exception("A valid Act! id for the contact (" + contactId  + ")");

            // Awaits the string overload, which does the request.
            Contact contact = await GetContactAsync(contactId.ToString());

            return contact;
        }

        /// <summary>
        /// Retrieves the history of an Act! contact using the Web API
        /// </summary>
        /// <param name="contactId">The unique id of the contact for which to retrieve the history</param>
        /// <returns>A List of Activity objects that contains the history of the contact</returns>
        public async Task<List<Activity>> GetContactActivitiesSinglePageAsync(string contactId, string filter = "", string orderBy = "", string select = "", int pageSize = 10, int requestPage = 0)
        {
            // Blocks until sign-in completes so the token is available before the header is set.
            AuthoriseAsync().Wait();

            var client = new HttpClient();

            try
            {
                // Converts a zero-based page number to an item offset, e.g. page 2 of size 10
                // skips 20 records.
                var page = requestPage * pageSize;
                List<Activity> result = new List<Activity>();
                List<Activity> activities = null;

                // An empty contact id reads the task list instead of one contact's history, using
                // the same paging and query options.
                var requestUrl = string.IsNullOrWhiteSpace(contactId)
                                     ? BaseUrl + BaseEndPoint + TasksEndPoint + "?"
                                     : BaseUrl + BaseEndPoint + ContactEndPoint + "('" + contactId + "')" + HistoryEventsExpanded + "?";
                var paging = string.Format("$top={0}&$skip={1}", pageSize, page);

                // Paging always follows the query mark, so the optional select and orderby parts
                // can each start with an ampersand.
                if (string.IsNullOrWhiteSpace(filter))
                    requestUrl = requestUrl + paging;
                else
                    requestUrl = requestUrl + "$filter=" + filter + "&" + paging;

                if (!string.IsNullOrWhiteSpace(select))
                    requestUrl = requestUrl + "&$select=" + select;

                if (!string.IsNullOrWhiteSpace(orderBy))
                    requestUrl = requestUrl + "&$orderby=" + orderBy;

                // The query always carries paging, so this trim leaves the URL unchanged in
                // practice.
                requestUrl = requestUrl.TrimEnd('?');

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Add("ActDatabaseName", ActDatabaseName);
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                var response = await client.GetAsync(requestUrl);
                // The body is read before the status is checked so the error message below can
                // include the server's reply.
                var responseJson = await response.Content.ReadAsStringAsync();

                // On 401 the request is sent once more after a forced sign-in; a second refusal is
                // reported below.
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    await AuthoriseAsync(true);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                    response = await client.GetAsync(requestUrl);
                    responseJson = await response.Content.ReadAsStringAsync();
                }

                if (response.IsSuccessStatusCode)
                {
                    activities = JsonConvert.DeserializeObject<List<Activity>>(responseJson);

                    // A null or empty page gives an empty list, while 404 gives null, so callers
                    // can tell "no more items" from "not found".
                    if (activities != null && activities.Count > 0)
                        result.AddRange(activities);

                    return result;
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new Exception(string.Format(
                        "Unable to retrieve activity. The Web API service is unauthorised. - {0}",
                        responseJson));
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    // Not found is reported as null rather than an exception.
                    return null;
                }
                else
                {
                    throw new Exception(string.Format(
                        "An exception occurred while attempting to retrieve activity. - {0} - {1}",
                        response.StatusCode, responseJson));
                }
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
