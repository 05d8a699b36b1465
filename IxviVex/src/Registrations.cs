/*
 * Posts registration requests for an email address to the "registrations" route and turns the
 * reply into a Models.Registration. Both request methods build the URL from the shared static
 * baseUrl, serialize a Registration with null members left out, send it through the inherited
 * PostHttpResponse, and read the body only on a success status.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace IxviVex
{
    internal class Registrations : RestAPI
    {
        private static string baseUrl;
        public static async Task<Models.Registration> RegisterSerialNumber(string emailAddress, string serialNumber)
        {
            var route = "registrations";
            var headers = new Dictionary<string, string>();
            var url = Registrations.baseUrl + route;
            var registration = new Models.Registration() { emailAddress = emailAddress };
            registration.serialNumber = serialNumber;
            // Ignoring nulls keeps unset members out of the JSON body, so this body carries both
            // the email and the serial number.
            var content = JsonConvert.SerializeObject(registration, Newtonsoft.Json.Formatting.None,
                                             new JsonSerializerSettings {
                                                 NullValueHandling = NullValueHandling.Ignore
                                             });
            var response = await PostHttpResponse(url, headers, content).ConfigureAwait(false);
            // A non-success status leaves json empty, and Json.NET deserializes an empty string to
            // null, so callers get null rather than an exception.
            var json = "";
            if (response.IsSuccessStatusCode)
            {
                json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            Models.Registration retValue = null;
            retValue = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.Registration>(json);
            return retValue;
        }
        public static async Task<Models.Registration> StartTrial(string emailAddress)
        {
            var route = "registrations";
            var headers = new Dictionary<string, string>();
            var url = Registrations.baseUrl + route;
            var registration = new Models.Registration() { emailAddress = emailAddress };
            // serialNumber is never set here, so null handling drops it and the body holds only
            // the email, the one difference from RegisterSerialNumber's request to the same route.
            var content = JsonConvert.SerializeObject(registration, Newtonsoft.Json.Formatting.None,
                                             new JsonSerializerSettings {
                                                 NullValueHandling = NullValueHandling.Ignore
                                             });
            var response = await PostHttpResponse(url, headers, content).ConfigureAwait(false);
            var json = "";
            if (response.IsSuccessStatusCode)
            {
                json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            // As in RegisterSerialNumber, a non-success status ends with null returned.
            Models.Registration retValue = null;
            retValue = Newtonsoft.Json.JsonConvert.DeserializeObject<Models.Registration>(json);
            return retValue;
        }
        public static void ValidateRegistration(string encryptedToken)
        {
        }
    }
}
