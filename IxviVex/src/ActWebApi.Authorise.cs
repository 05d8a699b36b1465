/*
 * Gets a bearer token for the IxviVex web API and caches it on the instance. It sends a GET with
 * Basic credentials and an ACT-DATABASE header to an authorise URL built from BaseUrl,
 * BaseEndPoint and AuthoriseEndPoint. On success the response body is stored in BearerToken and
 * null is returned. On failure it returns a readable message chosen from the status code, the
 * reason phrase, any error JSON in the body, or the exception chain, and logs details for some
 * cases.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using IxviVex.WebApi;

#pragma warning disable CS0219 //  The variable '' is assigned but its value is never used

namespace IxviVex
{
    public partial class ActWebApi
    {
        /// <summary>
        /// Check authorisation and set the Bearer token
        /// </summary>
        /// <returns>null for success,  a message on error</returns>
        public async Task<string> Authorise(bool forceNew = false)
        {
            string message;

            // A cached token short-circuits the call, so a second call makes no request unless
            // forceNew is true.
            if (BearerToken != null && !forceNew)
                return null;

            using (HttpClient http = new HttpClient())
            {
                if (!BaseUrl.EndsWith("/")) BaseUrl = BaseUrl + "/";
                string url = $"{BaseUrl}{this.BaseEndPoint}";
                if (!url.EndsWith("/")) url += "/";
                url += AuthoriseEndPoint;
                Logging.WriteLine(url);

                http.DefaultRequestHeaders.Accept.Clear();
                http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                // The database name goes in its own header on every authorise request, alongside
                // the credentials.
                http.DefaultRequestHeaders.Add("ACT-DATABASE", ActDatabaseName);

                // add the authentication header to the request
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Base64.Encode(ActUsername + ":" + ActPassword));

                try
                {
                    // Send the request and await the response
                    var response = http.GetAsync(url).Result;
                    // The response is taken with .Result instead of await, so a transport failure
                    // arrives as an AggregateException, which the catch block unwraps.
                    bool success = response.IsSuccessStatusCode;

                    if (success)
                    {
                        // The whole body is used as the token without any parsing or trimming.
                        string token = await response.Content.ReadAsStringAsync();
                        this.BearerToken = token;
                        return null;
                    }

                    // The body is read once here and reused by both the error-JSON branch and the
                    // 404 logging below.
                    string json = await response.Content.ReadAsStringAsync();

                    if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        // An empty or "null" body deserialises to null and falls through to the
                        // reason-phrase checks. Non-JSON text throws and is reported by the catch
                        // block.
                        var responseObject = Newtonsoft.Json.JsonConvert.DeserializeObject<AuthoriseException>(json);
                        if (responseObject != null)
                        {
                            Logging.WriteLine($"REST 'Authorise' exception: StatusCode={response.StatusCode}, ReasonPhrase={response.ReasonPhrase}");
                            Logging.WriteLine($"Database: {ActDatabaseName}");
                            Logging.WriteLine(url);
                            Logging.WriteLine(json);
                            Logging.WriteLine($"{responseObject.message}: {responseObject.exceptionMessage}");

                            message = "Could not connect to IxviVex server, see the log for details";
                            return message;
                        }

                        // This is reached only when the body gave no error object. It compares the
                        // reason-phrase text, not the status code.
                        if (response.ReasonPhrase == "Unauthorized")
                        {
                            message = "Could not log in to the IxviVex server, check the user name and password";
                            return message;
                        }

                        message = "Could not connect to IxviVex server";
                        return message;
                    }

                    // A 404 whose reason phrase is not exactly "Not Found" skips the logging and
                    // gets the shorter message below.
                    if (response.ReasonPhrase == "Not Found")
                    {
                        Logging.WriteLine($"HttpResponse: {response.StatusCode}, {response.ReasonPhrase}");
                        Logging.WriteLine(url);
                        Logging.WriteLine(json);

                        message = $"Could not connect to IxviVex server {BaseUrl} (database '{ActDatabaseName}'), 'version/authorise' not found";
                        return message;
                    }

                    message = "Could not connect to IxviVex server, 'version/authorise' not found";
                    return message;
                }
                catch (Exception e)
                {
                    // Only the chain AggregateException, then HttpRequestException, then
                    // WebException is given a specific message; any other shape falls through to
                    // the generic handler.
                    if (e is AggregateException) {
                        AggregateException ae = (AggregateException)e;
                        if (ae.InnerException != null) {
                            if (ae.InnerException is HttpRequestException) {
                                HttpRequestException hre = (HttpRequestException)ae.InnerException;
                                if (hre.InnerException != null && hre.InnerException is WebException) {
                                    // A WebException message with this prefix is turned into a
                                    // hint to check that the service is running and the port is
                                    // reachable.
                                    if (hre.InnerException.Message.StartsWith("Skipping SSL validation")) {
                                        message = $"Could not connect to IxviVex server. Is ActWebService running and have you tested port {BaseUrl}?";
                                        return message;
                                    }
                                    message = hre.InnerException.Message;
                                    return message;
                                }
                            }
                        }
                    }

                    // Every other exception, including JSON parse errors, is turned into text by
                    // Logging.InnerExceptionMessage with its flag set to true.
                    message = Logging.InnerExceptionMessage(e, true);
                    return message;
                }
            }
        }
    }
}
