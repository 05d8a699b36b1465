using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using IxviVex.WebApi;
using System.Net.Http.Headers;

namespace IxviVex
{
    ///

    /// Class to encapsulate calls to the Act! Today! service.
    /// Most of the heavy lifting work is done by the RestAPI class.
    /// 
    public partial class ActWebApi
    {
        ///

        /// Internal function to patch (PATCH verb) a record to the Act! Today! web service, and return success.
        /// We cannot recover the original payload to the Act! Today! web api, at this point, in our return.
        /// Note that this function is complicated slightly by the random HTTP 401 we get back, out of the blue. In these instances we just re-authorise and try again. Hence you will see a single retry on this call in those error paths.
        /// 
        /// Record type, e.g. company or contact
        /// The Act! Today! record id.
        /// The changes. Make sure that you do not send any modified or created fields.
        /// Technically, you can set this to false and we wont check. It plays safe and we default to UTC.
        /// 
        public async Task<bool> PatchRecordAsync(string recordType, string recordId, object recordChanges, bool datesUTC = true)
        {
            // Signs in before every attempt. The retry path below forces a fresh sign-in instead
            // of relying on this call.
            await AuthoriseAsync();

            // Keeps exactly one slash between the base address and the endpoint. This changes
            // BaseUrl itself, so later calls reuse the fixed value.
            if (!BaseUrl.EndsWith("/"))
                BaseUrl += '/';

            string apiUrl = $"{BaseUrl}{BaseEndPoint}{recordType}/{recordId}";

            // Only the changed fields should be sent. With nulls ignored, a property left null is
            // omitted rather than cleared on the server.
            var payLoad = recordChanges;

            // We set the formatting because Act! Today! likes its PATCH payload to have dignity and to be indented with values on each line.
            // Further, Newtonsoft.Json uses ISO 8601 standard by default. All of this is the same in Act! Today!
            string recordJsonSerialised =
                JsonConvert.SerializeObject(payLoad,
                                            Newtonsoft.Json.Formatting.Indented,
                                            new JsonSerializerSettings
                                            {
                                                NullValueHandling = NullValueHandling.Ignore,
                                                DateFormatHandling = DateFormatHandling.IsoDateFormat,
                                                DateTimeZoneHandling = datesUTC ? DateTimeZoneHandling.Utc : DateTimeZoneHandling.RoundtripKind,
                                                DateFormatString = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK"
                                            }
                                           );

            var response = await
                RestAPI.PatchHttpResponseWithBearerToken(apiUrl,
                                                        this.BearerToken,
                                                        recordJsonSerialised,
                                                        "application/json"
                                                       );

            // Get the 'free text' version of the error..
            var responseContent = response.Content;
            // The body is read before the status is checked, so it is available for parsing the
            // error below.
            var responseContentAsString = await responseContent.ReadAsStringAsync();

            if (response.IsSuccessStatusCode)
                return true;

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Handle 'Your token is expired' and 'Your token has been revoked'.
                await AuthoriseAsync(true);
                // Retry once after a fresh sign-in; a second refusal falls through to the error
                // handling below.
                response = await
                    RestAPI.PatchHttpResponseWithBearerToken(apiUrl,
                                                            this.BearerToken,
                                                            recordJsonSerialised,
                                                            "application/json"
                                                           );
                responseContentAsString = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                    return true;
            }

            // A body that isn't JSON, or that is empty, can make this fail or return null. A null
            // result falls through to the not-found check.
            ErrorResponse errorResponse = JsonConvert.DeserializeObject<ErrorResponse>(responseContentAsString);
            string errorResponseMessage = "";

            // A relationship error is checked first. If it matches but no relationship entry
            // matches, the message stays empty.
            if (errorResponse != null && errorResponse.message == eibMRcQ0Ks0IoRspGg.e4C95TCrIaf4yGe7oL.e6ehhpDAp(49068))
            {
                if (errorResponse.modelState != null && ((ModelState)errorResponse.modelState).relationships != null)
                {
                    foreach (var relationShip in ((ModelState)errorResponse.modelState).relationships)
                    {
                        if (relationShip == eibMRcQ0Ks0IoRspGg.e4C95TCrIaf4yGe7oL.e6ehhpDAp(49118))
                            errorResponseMessage = eibMRcQ0Ks0IoRspGg.e4C95TCrIaf4yGe7oL.e6ehhpDAp(49294);
                    }
                }
            }
            else if (response.StatusCode == HttpStatusCode.NotFound)
                errorResponseMessage = eibMRcQ0Ks0IoRspGg.e4C95TCrIaf4yGe7oL.e6ehhpDAp(49332);

            // Every refusal other than 401 ends here. Unmatched cases throw with an empty message,
            // and the method never returns false.
            throw new Exception(errorResponseMessage);
        }
    }
}
