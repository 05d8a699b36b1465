/*
 * Sends a history record to the service as JSON in an HTTP POST and returns the record the service
 * sends back. The public overload enters the private one with retry turned on. On a 401 the
 * private overload refreshes the token through AuthoriseAsync(true) and calls itself again with
 * retry turned off. Both read the shared instance state BaseUrl, BaseEndPoint, HistoryEndPoint and
 * BearerToken, and the call also rewrites BaseUrl. Non-success bodies are read as an error
 * response and turned into an exception.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Newtonsoft.Json;

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Posts NewHistory and returns the record the service sends back; any failure other than
        /// a first 401 throws, with a message only for the duplicate and 404 cases.
        /// </summary>
        public async Task<WebApi.History> CreateHistoryAsync(WebApi.History NewHistory, bool datesUTC)
        {
            return await CreateHistoryAsync(NewHistory, datesUTC, true);
        }

        /// <summary>
        /// The retryOnUnauthorized flag ends the recursion: the inner call passes false, so a
        /// second 401 falls through to the throw.
        /// </summary>
        private async Task<WebApi.History> CreateHistoryAsync(WebApi.History NewHistory, bool datesUTC, bool retryOnUnauthorized)
        {
            using (var client = new HttpClient())
            {
                string requestUrl;
                // BaseUrl is changed on the instance itself, so a base of "x" becomes "x/" for
                // this call and all later ones, and the URL is then plain concatenation with no
                // further separators.
                if (!BaseUrl.EndsWith("/"))
                    BaseUrl = BaseUrl + "/";
                Logging.WriteLine($"Using the Act Base Uri {BaseUrl}");
                Logging.WriteLine($"  using base end point {BaseEndPoint}");
                Logging.WriteLine($"  using controller {HistoryEndPoint}");
                requestUrl = $"{BaseUrl}{BaseEndPoint}{HistoryEndPoint}";
                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
                // send as post 
                HttpResponseMessage response = null;
                // Null properties are left out of the body. With datesUTC the format only appends
                // a literal 'Z' and does not convert the value, so the caller must already hold
                // UTC times.
                string NewHistoryJSON = JsonConvert.SerializeObject(NewHistory, Formatting.Indented,
                    new JsonSerializerSettings
                    {
                        NullValueHandling = NullValueHandling.Ignore,
                        DateFormatHandling = DateFormatHandling.IsoDateFormat,
                        DateFormatString = "yyyy'-'MM'-'dd'T'HH':'mm':'ss" + (datesUTC ? "'Z'" : "")
                    });
                response = await client.PostAsync(requestUrl, new StringContent(NewHistoryJSON, Encoding.UTF8, "application/json"));
                // The body is read before the status check because both the success path and the
                // error path parse it.
                string responseData = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var r = JsonConvert.DeserializeObject<WebApi.History>(responseData);
                    return r;
                }
                // The error body may fail to parse into anything, for example when it is empty, so
                // the next check guards against null.
                var error = JsonConvert.DeserializeObject<WebApi.ErrorResponse>(responseData);
                string errMessage = "";
                // The duplicate text is only set when this exact top-level message is present and
                // some relationships entry matches; otherwise the message stays empty.
                if (error != null && (string)error.message == "You are not allowed to post histories for this company")
                {
                    if (error.modelState != null && error.modelState.relationships != null && error.modelState.relationships.Length != 0)
                    {
                        var relationships = error.modelState.relationships;
                        string[] msgs = relationships;
                        for (int i = 0; i < msgs.Length; i++)
                        {
                            string msg = msgs[i];
                            if (msg == "Duplicate Exchange History")
                            {
                                errMessage = "Duplicate Exchange History\n\n" +
                                    "This History record has already been uploaded from another user (probably)\n" +
                                    "You will need to tell this user to link it through the \"Previously Exchanged Item\" section of the History page";
                            }
                        }
                    }
                }
                else if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    // This branch is only reached when the permission message above did not match,
                    // even on a 404.
                    errMessage = "No endpoint found to send the message";
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized && retryOnUnauthorized)
                {
                    // fudge replace the bearer token with a new one if it's been 401, then try again
                    await AuthoriseAsync(true);
                    // Only one retry is made: if the refreshed token is also rejected, the call
                    // throws.
                    return await CreateHistoryAsync(NewHistory, datesUTC, false);
                }
                // Every remaining failure lands here, including a second 401 and any unmatched
                // status, often with an empty message.
                throw new Exception(errMessage);
            }
        }
    }
}
