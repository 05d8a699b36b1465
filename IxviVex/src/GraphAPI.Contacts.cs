/*
 * Deletes, creates and updates Outlook contacts through Microsoft Graph REST calls.
 * DeleteEmailContact appends the contact id to the contacts endpoint URL and sends it through
 * DeleteHttpResponseWithToken, which validates the access token and attaches it as a bearer
 * header. AddUpdateEmailContact serializes the contact to JSON, sends it to Graph, and
 * deserializes the contact that Graph returns. Failed HTTP calls are reported as false or null,
 * and callers get no error detail.
 */
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace IxviVex
{
    public partial class GraphAPI
    {

        /// <summary>
        /// Returns true only for a success status. Both a null response, which means the send
        /// threw, and any non-success status give false; for example, a 404 for an unknown id
        /// returns false.
        /// </summary>
        public async Task<bool> DeleteEmailContact(string emailContactId)
        {
            string url = null;
            string response = null;
            HttpResponseMessage httpResponse = null;
            ResponseHandler responseHandler = null;

            try
            {
                url = GetEndPointURL(graphAPIEndpoint_Contacts, true) + @"/" + emailContactId;
                responseHandler = new ResponseHandler(new Serializer());
                httpResponse = await DeleteHttpResponseWithToken(url);

                if (httpResponse == null)
                {
                    return false;
                }

                if (!httpResponse.IsSuccessStatusCode)
                {
                    response = await httpResponse.Content.ReadAsStringAsync();
                    return false;
                }

                return true;
            }
            finally
            {
                url = null;
                responseHandler = null;
                httpResponse = null;
            }
        }

        public async Task<HttpResponseMessage> DeleteHttpResponseWithToken(string url)
        {
            HttpResponseMessage response = null;
            HttpRequestMessage httpRequestMsg = null;
            Exception exception = null;

            // Changes the TLS setting for the whole process on every delete call, not just for
            // this request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Must finish before the request is built, because the bearer header reads
            // authResult.AccessToken.
            await ValidateAccessToken();
            HttpClient client = new HttpClient();

            try
            {
                httpRequestMsg = new HttpRequestMessage(HttpMethod.Delete, url);
                httpRequestMsg.Headers.Authorization = new AuthenticationHeaderValue("Bearer", authResult.AccessToken);
                // Asks Graph to express date-times in Pacific Standard Time instead of UTC.
                httpRequestMsg.Headers.Add("Prefer", "outlook.timezone=\"Pacific Standard Time\"");
                response = await client.SendAsync(httpRequestMsg);
            }
            catch (Exception ex)
            {
                exception = ex;
                response = null;
            }

            return response;
        }

        async Task<Contact> AddUpdateEmailContact(Contact emailContact)
        {
            string url = null;
            string json = null;
            HttpResponseMessage httpResponse = null;
            ResponseHandler responseHandler = null;

            try
            {
                url = GetEndPointURL(graphAPIEndpoint_Contacts, true);
                // Clears ODataType so that the null-ignoring serializer leaves the OData type
                // property out of the body.
                emailContact.ODataType = null;
                // Null properties are dropped, so a PATCH sends only the fields that are set.
                // Dates are converted to UTC and written with a zzz offset such as +00:00.
                json = JsonConvert.SerializeObject(emailContact, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateTimeZoneHandling = DateTimeZoneHandling.Utc, DateFormatHandling = DateFormatHandling.IsoDateFormat, DateFormatString = "yyyy-MM-ddTHH:mm:sszzz" });
                responseHandler = new ResponseHandler(new Microsoft.Graph.Serializer());
                // A null or empty id means a new contact and is POSTed to the collection.
                // Otherwise the contact is PATCHed at contacts/{id}.
                if (string.IsNullOrEmpty(emailContact.Id))
                {
                    httpResponse = await PostHttpResponseWithToken(url, json);
                }
                else
                {
                    httpResponse = await PatchHttpResponseWithToken(url + @"/" + emailContact.Id, json);
                }

                // If the request throws, the helper returns null, like the delete helper does.
                if (httpResponse == null)
                    return null;
                if (!httpResponse.IsSuccessStatusCode)
                {
                    string errorMessage = await httpResponse.Content.ReadAsStringAsync();
                    return null;
                }

                // Uses the Graph serializer to turn the response body into the contact as Graph
                // returned it.
                return await responseHandler.HandleResponse<Contact>(httpResponse);
            }
            finally
            {
                url = null;
                json = null;
                responseHandler = null;
                httpResponse = null;
            }
        }
    }
}
