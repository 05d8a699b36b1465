using Act.Library;
using IxviVex.WebApi;
using Act.Library.Tracing.Interfaces;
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
        /// Sends a history edit as a JSON PATCH and returns true on success; any other non-401
        /// outcome throws, with an empty message unless a known failure is recognised.
        /// </summary>
        private async Task<bool> PatchHistoryAsync(History historyChanges, bool datesUTC = false)
        {
            await AuthoriseAsync(false);
            // Appending only when missing keeps repeated calls from stacking "/api" onto the
            // shared base URL.
            if (!BaseUrl.EndsWith(@"/api"))
                BaseUrl += @"/api";
            Logging.WriteLine("Base URL: " + BaseUrl);
            Logging.WriteLine("Base Endpoint: " + BaseEndPoint);
            Logging.WriteLine("History Endpoint: " + HistoryEndPoint);

            // set up request
            var requestUrl = BaseUrl + BaseEndPoint + HistoryEndPoint + $"/{historyChanges.id}";
            // Null properties are left out so only the fields being changed are sent; with
            // datesUTC each date is written as noon UTC on its day, e.g. 2024-03-05 becomes
            // "2024-03-05T12:00:00Z".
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
            var responseContent = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                return true;
            }
            // check for authorisation issue
            var unauthorized = response.StatusCode == HttpStatusCode.Unauthorized;
            if (unauthorized)
            {
                // get a new bearer token
                await AuthoriseAsync(true);
                // redo this method with the new bearer token
                return await PatchHistoryAsync(historyChanges, true);
            }

            var responseError = JsonConvert.DeserializeObject<ErrorResponse>(responseContent);
            var errorMessage = "";
            // A relationship failure is recognised only by this exact message text from the
            // service.
            var sharepointHistoryAssetRelationshipError = responseError != null && responseError.message == "There has been an error updating the item";

            if (sharepointHistoryAssetRelationshipError)
            {
                var responseErrorRelationshipsError = responseError.modelState != null && responseError.modelState.relationships != null && responseError.modelState.relationships.Length > 0;
                if (responseErrorRelationshipsError)
                {
                    foreach (var relationshipError in responseError.modelState.relationships)
                    {
                        // The message is set when any relationship entry is "404"; several such
                        // entries still give one message.
                        if (relationshipError == "404")
                        {
                            errorMessage = "Relationship error";
                        }
                    }
                }
            }
            else
            {
                // A 404 is mapped to the retry-later message only when the relationship failure
                // was not matched.
                var notFound = response.StatusCode == HttpStatusCode.NotFound;
                if (notFound)
                {
                    errorMessage = "Looks like we hit an error with Workflo that can occur if a change is made too quickly. Please try again.";
                }
            }

            throw new Exception(errorMessage);
        }

        /// <summary>
        /// Unlike the history patch, this neither refreshes the token first nor adjusts BaseUrl,
        /// and the retry's result is discarded, so a 401 always returns false.
        /// </summary>
        private async Task<bool> PatchRecordAsync(string recordType, string recordId, object recordChanges, bool datesUTC = false)
        {
            var success = false;

            // set up request
            var requestUrl = BaseUrl + BaseEndPoint + $"/{recordType}/{recordId}";
            var requestContent = JsonConvert.SerializeObject(recordChanges,
                Newtonsoft.Json.Formatting.Indented,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DateFormatHandling = DateFormatHandling.IsoDateFormat,
                    DateFormatString = "yyyy-MM-dd" + (datesUTC ? "T12:00:00Z" : "")
                });
            // make request
            var response = await RestAPI.PatchHttpResponseWithBearerToken(requestUrl, BearerToken, requestContent);
            // check for authorisation issue
            var unauthorized = response.StatusCode == HttpStatusCode.Unauthorized;
            var responseContent = default(string);
            if (response == null)
            {
            }
            else
            {
                responseContent = await response.Content.ReadAsStringAsync();
            }
            // The error body is parsed only on 401 and is not read afterwards.
            var responseError = unauthorized ? JsonConvert.DeserializeObject<ErrorResponse>(responseContent) : default(ErrorResponse);
            if (unauthorized)
            {
                // get a new bearer token
                await AuthoriseAsync(true);
                // redo this method with the new bearer token
                await PatchRecordAsync(recordType, recordId, recordChanges, datesUTC);
            }
            else
            {
                var notFound = response.StatusCode == HttpStatusCode.NotFound;
                if (notFound)
                {
                    throw new Exception("Looks like we hit an error with Workflo that can occur if a change is made too quickly. Please try again.");
                }
                // get actual response
                success = response.IsSuccessStatusCode;
            }

            return success;
        }

    }

}
