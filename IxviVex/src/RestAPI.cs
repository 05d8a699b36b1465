/*
 * Sends GET, POST, PATCH, PUT and DELETE requests, mostly expecting JSON replies, with optional
 * Basic or Bearer authorization and one optional extra header. The public wrappers build an
 * Authorization value and pass it to a core method per verb. Each core method creates a new
 * HttpClient and request, adds headers and a body, sends it, and hands back the raw response
 * without checking its status. The GET, POST, PATCH and DELETE cores block on the send, while the
 * PUT core awaits it. The Content helpers read the response body as a string.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace IxviVex
{
    class RestAPI
    {
        /// <summary>
        /// Passing null as the auth value sends the GET with no Authorization header.
        /// </summary>
        public async static Task<HttpResponseMessage> GetHttpResponse(string url)
        {
            return await GetHttpResponse(url, null);
        }

        /// <summary>
        /// The header value is Base64.Encode applied to username, a colon and password. For user
        /// "u" and password "p" the string encoded is "u:p".
        /// </summary>
        public async static Task<HttpResponseMessage> GetHttpResponseWithBasicAuth(string url, string username, string password)
        {
            return await GetHttpResponse(url, new AuthenticationHeaderValue("Basic", Base64.Encode(username + ":" + password)));
        }

        /// <summary>
        /// The caller's string goes after "Basic " exactly as given, with no encoding or checking.
        /// </summary>
        public async static Task<HttpResponseMessage> GetHttpResponseWithBasicAuth(string url, string encodedCredentials)
        {
            return await GetHttpResponse(url, new AuthenticationHeaderValue("Basic", encodedCredentials));
        }

        /// <summary>
        /// The token follows "Bearer ", and the optional header is passed through to the core
        /// method unchanged.
        /// </summary>
        public async static Task<HttpResponseMessage> GetHttpResponseWithBearerToken(string url, string token, string additionalHeader = null, string additionalHeaderValue = null)
        {
            return await GetHttpResponse(url, new AuthenticationHeaderValue("Bearer", token), additionalHeader, additionalHeaderValue);
        }

        /// <summary>
        /// This is the core for every GET wrapper. A null authHeader leaves out the Authorization
        /// header, and a null or whitespace additionalHeader leaves out the extra header.
        /// </summary>
        private async static Task<HttpResponseMessage> GetHttpResponse(string url, AuthenticationHeaderValue authHeader, string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpClient httpClient = new HttpClient();
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url);

            if (authHeader != null)
            {
                httpRequestMessage.Headers.Authorization = authHeader;
            }

            // The Accept header is application/json on every GET, whatever the caller expects
            // back.
            httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            // A whitespace-only name such as "  " is skipped. Headers.Add checks the name and
            // throws for names that belong on content headers, such as Content-Type.
            if (!string.IsNullOrWhiteSpace(additionalHeader))
            {
                httpRequestMessage.Headers.Add(additionalHeader, additionalHeaderValue);
            }

            // ServicePointManager.SecurityProtocol is a process-wide static. It is set before each
            // GET, so the setting also applies to later requests of any verb in the process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            // Wait blocks the calling thread until the response arrives, so this async method
            // completes before it returns its task. A failed send comes out of Wait as an
            // AggregateException.
            var task = httpClient.SendAsync(httpRequestMessage);
            task.Wait();

            return task.Result;
        }

        /// <summary>
        /// The body is read whatever the status code, so error responses come back as their body
        /// text.
        /// </summary>
        private async static Task<string> GetHttpResponseContent(string url, AuthenticationHeaderValue authHeader)
        {
            var httpResponse = await GetHttpResponse(url, authHeader);

            return (await httpResponse.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The headers dictionary must not be null, because the loop reads its Keys. Each entry
        /// goes through Headers.Add, so a name already in the dictionary and also passed as
        /// additionalHeader gets a second value.
        /// </summary>
        public async static Task<HttpResponseMessage> PostHttpResponse(string url, Dictionary<string, string> headers, string content, string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpClient httpClient = new HttpClient();
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);

            foreach (var key in headers.Keys)
            {
                httpRequestMessage.Headers.Add(key, headers[key]);
            }

            httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrWhiteSpace(additionalHeader))
            {
                httpRequestMessage.Headers.Add(additionalHeader, additionalHeaderValue);
            }

            // When content is null or whitespace no body is attached, and contentType then has no
            // effect.
            if (!string.IsNullOrWhiteSpace(content))
            {
                httpRequestMessage.Content = new StringContent(content, Encoding.UTF8, contentType);
            }

            // This send blocks in the same way as the GET core.
            var task = httpClient.SendAsync(httpRequestMessage);
            task.Wait();

            return task.Result;
        }

        /// <summary>
        /// The second argument is an AuthenticationHeaderValue, which selects the auth-based POST
        /// overload rather than the dictionary one, and no extra header is sent.
        /// </summary>
        public async static Task<HttpResponseMessage> PostHttpResponseWithBasicAuth(string url, string username, string password, string content, string contentType = "application/json")
        {
            return await PostHttpResponse(url, new AuthenticationHeaderValue("Basic", Base64.Encode(username + ":" + password)), content, contentType);
        }

        /// <summary>
        /// This works like the dictionary POST, but sets a single Authorization value, which may be
        /// null, instead of arbitrary headers.
        /// </summary>
        public async static Task<HttpResponseMessage> PostHttpResponse(string url, AuthenticationHeaderValue authHeader, string content, string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpClient httpClient = new HttpClient();
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, url);

            if (authHeader != null)
            {
                httpRequestMessage.Headers.Authorization = authHeader;
            }

            httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrWhiteSpace(additionalHeader))
            {
                httpRequestMessage.Headers.Add(additionalHeader, additionalHeaderValue);
            }

            if (!string.IsNullOrWhiteSpace(content))
            {
                httpRequestMessage.Content = new StringContent(content, Encoding.UTF8, contentType);
            }

            var task = httpClient.SendAsync(httpRequestMessage);
            task.Wait();

            return task.Result;
        }

        public async static Task<HttpResponseMessage> PostHttpResponseWithBearerToken(string url, string token, string content, string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            return await PostHttpResponse(url, new AuthenticationHeaderValue("Bearer", token), content, contentType, additionalHeader, additionalHeaderValue);
        }

        /// <summary>
        /// It returns the body text of the auth-based POST without checking the status.
        /// </summary>
        private async static Task<string> PostHttpResponseContent(string url, AuthenticationHeaderValue authHeader, string content, string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            var httpResponse = await PostHttpResponse(url, authHeader, content, contentType, additionalHeader, additionalHeaderValue);

            return (await httpResponse.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// This wraps PatchHttpResponse with a Bearer token.
        /// </summary>
        public async static Task<HttpResponseMessage> PatchHttpResponseWithBearerToken(string url, string token, string content, string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            return await PatchHttpResponse(url, new AuthenticationHeaderValue("Bearer", token), content, contentType, additionalHeader, additionalHeaderValue);
        }

        /// <summary>
        /// PATCH is built with new HttpMethod("PATCH"). The steps are the same as the POST core,
        /// including the blocking send.
        /// </summary>
        public async static Task<HttpResponseMessage> PatchHttpResponse(string url, AuthenticationHeaderValue authHeader, string content, string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpClient httpClient = new HttpClient();
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(new HttpMethod("PATCH"), url);

            if (authHeader != null)
            {
                httpRequestMessage.Headers.Authorization = authHeader;
            }

            httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrWhiteSpace(additionalHeader))
            {
                httpRequestMessage.Headers.Add(additionalHeader, additionalHeaderValue);
            }

            if (!string.IsNullOrWhiteSpace(content))
            {
                httpRequestMessage.Content = new StringContent(content, Encoding.UTF8, contentType);
            }

            var task = httpClient.SendAsync(httpRequestMessage);
            task.Wait();

            return task.Result;
        }

        /// <summary>
        /// This is the only core method that awaits SendAsync instead of blocking. A failed send
        /// therefore comes out as the original exception, not an AggregateException.
        /// </summary>
        private async static Task<HttpResponseMessage> PutHttpResponse(string url, AuthenticationHeaderValue authHeader, string content, string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpClient httpClient = new HttpClient();
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, url);

            if (authHeader != null)
            {
                httpRequestMessage.Headers.Authorization = authHeader;
            }

            httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (!string.IsNullOrWhiteSpace(additionalHeader))
            {
                httpRequestMessage.Headers.Add(additionalHeader, additionalHeaderValue);
            }

            if (!string.IsNullOrWhiteSpace(content))
            {
                httpRequestMessage.Content = new StringContent(content, Encoding.UTF8, contentType);
            }

            return await httpClient.SendAsync(httpRequestMessage);
        }

        /// <summary>
        /// The body is read whatever the status code, as in the other Content helpers.
        /// </summary>
        public async static Task<string> PutHttpResponseContent(string url, AuthenticationHeaderValue authHeader, string content, string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            var httpResponse = await PutHttpResponse(url, authHeader, content, contentType, additionalHeader, additionalHeaderValue);

            return (await httpResponse.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// This wraps the private PUT core with a Bearer token and returns the response itself
        /// rather than its body.
        /// </summary>
        public async static Task<HttpResponseMessage> PutHttpResponseWithBearerToken(string url, string token, string content, string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            return await PutHttpResponse(url, new AuthenticationHeaderValue("Bearer", token), content, contentType, additionalHeader, additionalHeaderValue);
        }

        /// <summary>
        /// Basic credentials are encoded as in the GET wrapper. No extra header is sent.
        /// </summary>
        public async static Task<HttpResponseMessage> DeleteHttpResponseWithBasicAuth(string url, string username, string password, string content, string contentType = "application/json")
        {
            return await DeleteHttpResponse(url, new AuthenticationHeaderValue("Basic", Base64.Encode(username + ":" + password)), content, contentType);
        }


        /// <summary>
        /// DELETE can carry a body. It is attached under the same rule as POST, only when content
        /// is not blank.
        /// </summary>
        public async static Task<HttpResponseMessage> DeleteHttpResponse(string url, AuthenticationHeaderValue authHeader, string content, string contentType = "application/json", string additionalHeader = null, string additionalHeaderValue = null)
        {
            HttpClient httpClient = new HttpClient();
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Delete, url);

            if (authHeader != null)
            {
                httpRequestMessage.Headers.Authorization = authHeader;
            }

            // Unlike the other verbs, DELETE uses contentType for the Accept header. With the
            // default it asks for application/json, and with a blank contentType it sends no
            // Accept header.
            if (!string.IsNullOrWhiteSpace(contentType))
            {
                httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
            }

            if (!string.IsNullOrWhiteSpace(additionalHeader))
            {
                httpRequestMessage.Headers.Add(additionalHeader, additionalHeaderValue);
            }

            if (!string.IsNullOrWhiteSpace(content))
            {
                httpRequestMessage.Content = new StringContent(content, Encoding.UTF8, contentType);
            }

            // This send blocks the caller in the same way as the GET and POST cores.
            var task = httpClient.SendAsync(httpRequestMessage);
            task.Wait();

            return task.Result;
        }
    }
}
