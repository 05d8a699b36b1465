namespace IxviVex
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.Graph;
    using Newtonsoft.Json;
    using StringTable = global::eibMRcQ0Ks0IoRspGg.e4C95TCrIaf4yGe7oL;

    public partial class GraphAPI
    {
        // PostHttpResponseWithToken(string, string) is written twice; the copy in GraphAPI.MoveMessage.cs is kept.

        /// <summary>
        /// Callers must treat a null result as a skipped batch rather than an error.
        /// </summary>
        public async Task<BatchResponse> SendToBatchAPI(BatchRequest batchRequest)
        {
            // The batch path is appended to graphAPIEndpoint, so the endpoint's trailing slash
            // must match what the path expects.
            string batchUrl = this.graphAPIEndpoint + StringTable.e6ehhpDAp(55888);

            // Nulls are left out so unset fields are not sent, and dates are written as local time
            // without an offset or fractional seconds.
            string batchJson = JsonConvert.SerializeObject(batchRequest, Newtonsoft.Json.Formatting.None,
                new JsonSerializerSettings
                    { NullValueHandling = NullValueHandling.Ignore, 
                        DateTimeZoneHandling = DateTimeZoneHandling.Local, 
                        DateFormatHandling = DateFormatHandling.IsoDateFormat,
                        DateFormatString = "yyyy-MM-ddTHH:mm:ss"
                    });

            ResponseHandler responseHandler = new ResponseHandler(new Serializer());

            HttpResponseMessage response = await PostHttpResponseWithToken(batchUrl, batchJson);
            if (response == null)
            {
                return null;
            }

            BatchResponse batchResponse;

            // Non-success replies return null like a failed send; the error body is read but not
            // passed back.
            if (response.IsSuccessStatusCode)
            {
                string responseContent = await response.Content.ReadAsStringAsync();
                batchResponse = JsonConvert.DeserializeObject<BatchResponse>(responseContent);
            }
            else
            {
                string errorContent = await response.Content.ReadAsStringAsync();
                batchResponse = null;
            }
            return batchResponse;
        }
    }
}
