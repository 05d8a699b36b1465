/*
 * Sends a partial history update as an indented JSON PATCH with the current bearer token. If the
 * first reply is 401, it reauthorises and retries exactly once. Success returns true. Every other
 * outcome throws, with a message only when a relationship error or a 404 is recognised in the
 * final response. BaseUrl is shared state and may be extended here, so later calls see the change.
 */
using IxviVex.WebApi;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Runtime.CompilerServices;
namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Sends a history edit as a JSON PATCH and returns true on success; any other outcome
        /// than a first 401 throws, with an empty message unless a known failure is recognised.
        /// </summary>
        public async Task<bool> PatchHistoryAsync(History historyChanges, bool datesUTC = false)
        {
            // The non-forced authorisation runs first because BearerToken is read by both PATCH
            // calls below.
            await AuthoriseAsync(false);
            // The trailing slash is trimmed only for this check, so a base ending in "/api/" gets
            // no second "/api", and the suffix is added at most once.
            if (!BaseUrl.TrimEnd('/').EndsWith(@"/api"))
                BaseUrl += @"/api";
            Logging.WriteLine("Base URL: " + BaseUrl);
            Logging.WriteLine("Base Endpoint: " + BaseEndPoint);
            Logging.WriteLine("History Endpoint: " + HistoryEndPoint);

            // set up request
            var requestUrl = BaseUrl + BaseEndPoint + HistoryEndPoint + $"{historyChanges.id}";
            // Nulls are skipped so only populated fields are sent. Dates become year-month-day,
            // and with datesUTC they also get the fixed suffix "T12:00:00Z" (midday UTC).
            var requestContent = JsonConvert.SerializeObject(historyChanges,
                Newtonsoft.Json.Formatting.Indented,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    DateFormatString = "yyyy-MM-dd" + (datesUTC ? "T12:00:00Z" : "")
                });
            // make request
            var response = await RestAPI.PatchHttpResponseWithBearerToken(requestUrl, BearerToken, requestContent);
            // The body is read before the status check but is used only on failure.
            var responseContent = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                return true;
            }
            // check for authorisation issue
            var unauthorized = response.StatusCode == HttpStatusCode.Unauthorized;
            // Only the first 401 triggers the retry. A second 401 falls through to the error
            // handling below.
            if (unauthorized)
            {
                // get a new bearer token
                await AuthoriseAsync(true);
                // redo the request once with the new bearer token; a second refusal is reported
                // below
                response = await RestAPI.PatchHttpResponseWithBearerToken(requestUrl, BearerToken, requestContent);
                responseContent = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                    return true;
            }

            // The body of the last response is parsed, so after a retry the second reply's error
            // is reported.
            var responseError = JsonConvert.DeserializeObject<ErrorResponse>(responseContent);
            var errorMessage = "";
            var sharepointHistoryAssetRelationshipError = responseError != null && responseError.message == "There has been an error updating the item";

            // When this message matches, the 404 branch is skipped. A 404 is then reported only if
            // a relationship entry reads "404".
            if (sharepointHistoryAssetRelationshipError)
            {
                var responseErrorRelationshipsError = responseError.modelState != null && responseError.modelState.relationships != null && responseError.modelState.relationships.Length > 0;
                if (responseErrorRelationshipsError)
                {
                    // Any matching entry sets the same text, so repeated "404" entries change
                    // nothing.
                    foreach (var relationshipError in responseError.modelState.relationships)
                    {
                        if (relationshipError == "404")
                        {
                            errorMessage = "Relationship error";
                        }
                    }
                }
            }
            else
            {
                var notFound = response.StatusCode == HttpStatusCode.NotFound;
                if (notFound)
                {
                    errorMessage = "Looks like we hit an error with Workflo that can occur if a change is made too quickly. Please try again.";
                }
            }

            // The generic Exception is thrown even when no case matched, leaving its message
            // empty.
            throw new Exception(errorMessage);
        }

    }

}
