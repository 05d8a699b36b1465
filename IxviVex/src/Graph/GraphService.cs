using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace IxviVex
{
    /// <summary>
    /// What a Make_API_Call writes about its reply.
    /// </summary>
    public enum MsGraphReturnObjectDebugMode
    {
        None
    }

    /// <summary>
    /// Calls Graph with a GraphAPI's token; paths are relative to its graphAPIEndpoint.
    /// </summary>
    public class GraphService
    {
        static readonly HttpClient httpClient = new HttpClient();
        readonly GraphAPI api;

        public GraphService(GraphAPI api)
        {
            this.api = api;
        }

        public async Task<HttpResponseMessage> Make_API_Call(string method, string path, string body, string contentType, MsGraphReturnObjectDebugMode debugMode)
        {
            await api.ValidateAccessToken();

            var request = new HttpRequestMessage(new HttpMethod(method), api.graphAPIEndpoint + path);
            request.Headers.Authorization = new AuthenticationHeaderValue(GraphApp.RequestHeaderType, api.authResult.AccessToken);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, contentType);

            return await httpClient.SendAsync(request);
        }
    }

    /// <summary>
    /// One step's result in a batch response.
    /// </summary>
    public class BatchResult
    {
        public string id { get; set; }
        /// <summary>
        /// The HTTP status, e.g. "201".
        /// </summary>
        public string status { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public BatchResultBody body { get; set; }
    }

    /// <summary>
    /// A step's body: the contact it wrote, or the error it failed with.
    /// </summary>
    public class BatchResultBody : Microsoft.Graph.Contact
    {
        public BatchError error { get; set; }
    }

    public class BatchError
    {
        public string code { get; set; }
        public string message { get; set; }
    }
}
