/*
 * Sends edits to a remote web API, one method per kind of object, reading BaseUrl, BaseEndPoint
 * and BearerToken from the rest of the class. Each method creates its own HttpClient and sets a
 * JSON Accept header and bearer authorization. It serializes the object with null properties left
 * out and sends it to a URL ending in the object's key in parentheses. Custom records go by PUT
 * with an extra ActDatabaseName header and throw on failure. Drop-downs go by PUT and throw on
 * failure, returning true on success. Histories go by PATCH and return null on failure.
 */
namespace IxviVex
{
    using IxviVex.WebApi;
    using Newtonsoft.Json;
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;

    public partial class ActWebApi
    {

        /// <summary>
		/// Update an existing Record.
		/// </summary>
		/// <param name="entityName">Indicates the record type defined in Act! for Web on the server.</param>
		/// <param name="recordId">Indicates the id of the record to update.</param>
		/// <param name="updateRecord">Indicates the record to update.</param>
		/// <returns>The updated record with the new values.</returns>
		public async Task<T> UpdateRecordAsync<T>(string entityName, Guid recordId, T updateRecord)
        {
            // Assigned only on success; every other path throws, so the return always has a value.
            T result;
            // A null, empty or whitespace entityName, or a null updateRecord, takes the else
            // branch. The message names only entityName, even when the record is the problem.
            // recordId is not checked, so Guid.Empty passes.
            if (!string.IsNullOrWhiteSpace(entityName) && updateRecord != null)
            {
                using (var httpClient = new HttpClient())
                {
                    // The Guid is written in its default hyphenated form inside the parentheses
                    // after the entity name.
                    var getEntityUrl = string.Format("{0}{1}{2}{3}({4})", BaseUrl, BaseEndPoint, CustomTableEndPoint, entityName, recordId);
                    httpClient.DefaultRequestHeaders.Accept.Clear();
                    httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    // This header is added only in this method, not for drop-downs or histories.
                    httpClient.DefaultRequestHeaders.Add("ActDatabaseName", ActDatabaseName);
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                    JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings();
                    // Properties that are null are omitted from the body, so only set values are
                    // sent.
                    jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                    var inputJson = JsonConvert.SerializeObject(updateRecord, Formatting.Indented, jsonSerializerSettings);

                    // The task is not awaited here; reading .Result on the next line blocks until
                    // the response arrives.
                    var responseMessageTask = httpClient.PutAsync(getEntityUrl, new StringContent(inputJson, System.Text.Encoding.UTF8, "application/json"));

                    // The body is read before the status check so the error message can include
                    // it.
                    var contentStream = await responseMessageTask.Result.Content.ReadAsStringAsync();

                    if (responseMessageTask.Result.IsSuccessStatusCode)
                        result = JsonConvert.DeserializeObject<T>(contentStream);
                    else
                        throw new Exception(String.Format("Http Status Code '{0}': {1}", responseMessageTask.Result.StatusCode, contentStream));
                }
            }
            else
                throw new Exception(String.Concat("UpdateRecordAsync: Not a valid entityName: ", entityName));

            return result;
        }


        /// <summary>
        /// Updates a DropDown
        /// </summary>
        /// <param name="dropDown">Indicates the DropDown to update.</param>
        public async Task<bool> UpdateDropDownAsync(DropDown dropDown)
        {
            // This is set to true only after EnsureSuccessStatusCode passes; a failed status
            // throws instead, so false is never returned.
            bool result = false;
            using (var client = new HttpClient())
            {
                // dropDown is dereferenced without a null check, so a null argument throws here.
                var getEntityUrl = String.Concat(BaseUrl, BaseEndPoint, DropDownEndPoint, "DropDownGroup(", dropDown.id, ")");

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);

                JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings();
                jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                var inputJson = JsonConvert.SerializeObject(dropDown, Formatting.Indented, jsonSerializerSettings);

                // Unlike the other two methods, the response is awaited.
                var responseMessageTask = await client.PutAsync(getEntityUrl, new StringContent(inputJson, System.Text.Encoding.UTF8, "application/json"));

                responseMessageTask.EnsureSuccessStatusCode();
                result = true;
            }
            return result;
        }


        /// <summary>
        /// Updates a History
        /// </summary>
        /// <param name="editedHistory">Indicates the History to update.</param>
        public async Task<History> UpdateHistoryAsync(History editedHistory)
        {
            History result;
            using (var client = new HttpClient())
            {
                // The key comes from editedHistory.id; a null editedHistory throws here.
                var getEntityUrl = String.Concat(BaseUrl, BaseEndPoint, HistoryEndPoint, "History(", editedHistory.id, ")");

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);


                JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings();
                jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
                var inputJson = JsonConvert.SerializeObject(editedHistory, Formatting.Indented, jsonSerializerSettings);

                // PATCH is sent through a hand-built HttpRequestMessage with a custom HttpMethod.
                var requestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), getEntityUrl);
                requestMessage.Content = new StringContent(inputJson, System.Text.Encoding.UTF8, "application/json");

                // Both calls block with .Result, and the method contains no await, so it runs
                // synchronously and returns an already completed task.
                var responseMessage = client.SendAsync(requestMessage).Result;
                var contentStream = responseMessage.Content.ReadAsStringAsync().Result;

                // Failure yields null rather than an exception, so callers must check the result.
                if (responseMessage.IsSuccessStatusCode)
                    result = JsonConvert.DeserializeObject<History>(contentStream);
                else
                    result = null;

                // The response is disposed explicitly; the client is disposed when the using block
                // ends.
                responseMessage.Dispose();
            }

            return result;
        }
    }
}
