/*
 * Fetches data from a remote JSON web API and turns the responses into HistoryType and Contact
 * objects. Each method makes its own HttpClient and sends an Accept header for JSON, an
 * ActDatabaseName header and the stored bearer token. GetHistoryTypesAsync calls AuthoriseAsync
 * first, but GetMyRecordAsync does not, so it depends on BearerToken already being set.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using IxviVex.WebApi;

using Newtonsoft.Json;

namespace IxviVex
{
    public partial class ActWebApi
    {
        #region Methods

        /// <summary>
        /// Returns the list built from the response body of the history-type endpoint.
        /// </summary>
        public async Task<List<WebApi.HistoryType>> GetHistoryTypesAsync()
        {
            List<HistoryType> historyTypes = new List<HistoryType>();

            // Authorisation runs before the headers are built, so the BearerToken read below is
            // the current one.
            await this.AuthoriseAsync(false);

            using (HttpClient httpClient = new HttpClient())
            {
                // The URL joins three string parts with no separators added, so they must already
                // carry their own slashes.
                string url = this.BaseUrl + this.BaseEndPoint + this.HistoryTypeEndPoint;
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.DefaultRequestHeaders.Add("ActDatabaseName", this.ActDatabaseName);
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.BearerToken);

                HttpResponseMessage httpResponseMessage = await httpClient.GetAsync(url);
                string content = await httpResponseMessage.Content.ReadAsStringAsync();
                historyTypes = JsonConvert.DeserializeObject<List<HistoryType>>(content);
            }
            return historyTypes;
        }

        /// <summary>
        /// Reads the record from the my-record endpoint using whatever BearerToken is already held.
        /// </summary>
        public async Task<Contact> GetMyRecordAsync()
        {
            Contact contact = null;

            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Accept.Clear();
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                httpClient.DefaultRequestHeaders.Add("ActDatabaseName", this.ActDatabaseName);
                httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.BearerToken);

                string url = this.BaseUrl + this.BaseEndPoint + this.MyRecordEndPoint;
                Logging.WriteLine(url);

                HttpResponseMessage httpResponseMessage = await httpClient.GetAsync(url);
                // The body is read only for a success status. Any other status throws a plain
                // Exception with no message.
                if (httpResponseMessage.IsSuccessStatusCode)
                {
                    string content = await httpResponseMessage.Content.ReadAsStringAsync();
                    contact = JsonConvert.DeserializeObject<Contact>(content);
                }
                else
                {
                    throw new Exception();
                }
            }
            return contact;
        }

        #endregion        
    }
}
