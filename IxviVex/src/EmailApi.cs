/*
 * Posts an email request as JSON to an HTTP endpoint. Recipient, subject and body are copied into
 * an EmailObject and serialised. The Authorization header carries the Base64 text of a GUID, taken
 * from productId, or from the fixed value of getCurrentAssemblyGuid when productId is blank. The
 * endpoint is the EmailApiUrl app setting, with a built-in default. A success status returns an
 * empty string; any other status returns the serialised request body.
 */
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace IxviVex
{
    class EmailApi
    {
        public static Guid getCurrentAssemblyGuid()
        {
            return new Guid("9eb1f618-d365-4fbe-b9ec-90b24f91c2ac");
        }
                
        public static async Task<string> SendEmail_ViaApi(string _To, string _Subject, string _BodyText, string productId)
        {
            // A non-blank productId that is not a valid GUID makes the Guid constructor throw
            // FormatException.
            var tenandGuid = string.IsNullOrWhiteSpace(productId) ? getCurrentAssemblyGuid() : new Guid(productId);

            using (var client = new HttpClient())
            {
                var uri = System.Configuration.ConfigurationManager.AppSettings["EmailApiUrl"] ?? "http://uaservice.alsavel.com/api/sendemail";

                string _AccessToken = Convert.ToBase64String(Encoding.Default.GetBytes(tenandGuid.ToString()));

                string jsonString;

                client.DefaultRequestHeaders.Accept.Clear();
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("BasicAuthCS", _AccessToken);

                EmailObject EmailObject = new EmailObject();
                EmailObject.To = _To;
                EmailObject.Subject = _Subject;
                EmailObject.BodyText = _BodyText;

                jsonString = JsonConvert.SerializeObject(EmailObject);

                HttpResponseMessage response;
                
                response = client.PostAsync(uri, new StringContent(jsonString, Encoding.UTF8, "application/json")).Result;

                string responseText = response.Content.ReadAsStringAsync().Result;
                
                var statusCode = response.IsSuccessStatusCode;

                if (statusCode)
                {
                    return "";
                }
                else
                {
                    return jsonString;
                }
            }
        }
    }
}
