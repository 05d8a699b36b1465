// Stand-in for the Microsoft Graph .NET client library (Microsoft.Graph 4.x): GraphServiceClient,
// its HTTP provider, the request builders and requests this code calls, ResponseHandler and
// Serializer. Requests go over HTTP to the client's base URL. Its default is the appSetting
// "GraphApiEndpoint" of the running program, else https://graph.microsoft.com/v1.0.
// A request answered with an error status throws ServiceException.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Graph
{
    public interface IAuthenticationProvider
    {
        Task AuthenticateRequestAsync(HttpRequestMessage request);
    }

    public class DelegateAuthenticationProvider : IAuthenticationProvider
    {
        readonly Func<HttpRequestMessage, Task> authenticate;
        public DelegateAuthenticationProvider(Func<HttpRequestMessage, Task> authenticateRequestAsyncDelegate) { authenticate = authenticateRequestAsyncDelegate; }
        public Task AuthenticateRequestAsync(HttpRequestMessage request) => authenticate(request);
    }

    public interface IHttpProvider
    {
        Task<HttpResponseMessage> SendAsync(HttpRequestMessage request);
    }

    /// <summary>
    /// Sends a request after the client's authentication provider has signed it.
    /// </summary>
    public class HttpProvider : IHttpProvider
    {
        static readonly HttpClient httpClient = new HttpClient();
        readonly IAuthenticationProvider authenticationProvider;

        public HttpProvider(IAuthenticationProvider authenticationProvider) { this.authenticationProvider = authenticationProvider; }

        public async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            if (authenticationProvider != null) await authenticationProvider.AuthenticateRequestAsync(request);
            return await httpClient.SendAsync(request);
        }
    }

    public class GraphServiceClient
    {
        public GraphServiceClient(IAuthenticationProvider authenticationProvider)
            : this(ConfigurationManager.AppSettings["GraphApiEndpoint"] ?? "https://graph.microsoft.com/v1.0", authenticationProvider) { }

        public GraphServiceClient(string baseUrl, IAuthenticationProvider authenticationProvider)
        {
            BaseUrl = baseUrl.TrimEnd('/');
            AuthenticationProvider = authenticationProvider;
            HttpProvider = new HttpProvider(authenticationProvider);
        }

        public string BaseUrl { get; }
        public IAuthenticationProvider AuthenticationProvider { get; }
        public IHttpProvider HttpProvider { get; }

        public UserRequestBuilder Me => new UserRequestBuilder(BaseUrl + "/me", this);
        public UsersCollectionRequestBuilder Users => new UsersCollectionRequestBuilder(BaseUrl + "/users", this);
    }

    public class BaseRequestBuilder
    {
        public BaseRequestBuilder(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }
        public GraphServiceClient Client { get; }
        protected string AppendSegmentToRequestUrl(string segment) => RequestUrl + "/" + segment;
    }

    public class UserRequestBuilder : BaseRequestBuilder
    {
        public UserRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }
        public EntityRequest<User> Request() => new EntityRequest<User>(RequestUrl, Client);
        public UserMailFoldersCollectionRequestBuilder MailFolders => new UserMailFoldersCollectionRequestBuilder(AppendSegmentToRequestUrl("mailFolders"), Client);
        public UserContactsCollectionRequestBuilder Contacts => new UserContactsCollectionRequestBuilder(AppendSegmentToRequestUrl("contacts"), Client);
        public OutlookUserRequestBuilder Outlook => new OutlookUserRequestBuilder(AppendSegmentToRequestUrl("outlook"), Client);
    }

    public class CollectionRequestBuilder<T> : BaseRequestBuilder
    {
        public CollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }
        public CollectionRequest<T> Request() => new CollectionRequest<T>(RequestUrl, Client);
    }

    public class UserMailFoldersCollectionRequestBuilder : CollectionRequestBuilder<MailFolder>
    {
        public UserMailFoldersCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }
        public MailFolderRequestBuilder this[string id] => new MailFolderRequestBuilder(AppendSegmentToRequestUrl(id), Client);
    }

    public class MailFolderRequestBuilder : BaseRequestBuilder
    {
        public MailFolderRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }
        public EntityRequest<MailFolder> Request() => new EntityRequest<MailFolder>(RequestUrl, Client);
        public CollectionRequestBuilder<MailFolder> ChildFolders => new CollectionRequestBuilder<MailFolder>(AppendSegmentToRequestUrl("childFolders"), Client);
        public MailFolderMessagesCollectionRequestBuilder Messages => new MailFolderMessagesCollectionRequestBuilder(AppendSegmentToRequestUrl("messages"), Client);
    }

    public class MailFolderMessagesCollectionRequestBuilder : CollectionRequestBuilder<Message>
    {
        public MailFolderMessagesCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }
        public CollectionRequestBuilder<Message> Delta() => new CollectionRequestBuilder<Message>(AppendSegmentToRequestUrl("delta"), Client);
    }

    public class OutlookUserRequestBuilder : BaseRequestBuilder
    {
        public OutlookUserRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }
        public CollectionRequestBuilder<OutlookCategory> MasterCategories => new CollectionRequestBuilder<OutlookCategory>(AppendSegmentToRequestUrl("masterCategories"), Client);
    }

    public class UserContactsCollectionRequestBuilder : BaseRequestBuilder
    {
        public UserContactsCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }
        public UserContactsCollectionRequest Request() => new UserContactsCollectionRequest(RequestUrl, Client);
    }

    public class UsersCollectionRequestBuilder : BaseRequestBuilder
    {
        public UsersCollectionRequestBuilder(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }
        public UsersCollectionRequest Request() => new UsersCollectionRequest(RequestUrl, Client);
    }

    public class Option
    {
        public Option(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }

    public class HeaderOption : Option
    {
        public HeaderOption(string name, string value) : base(name, value) { }
    }

    public interface IBaseRequest
    {
        string RequestUrl { get; }
        IList<HeaderOption> Headers { get; }
        IDictionary<string, object> MiddlewareOptions { get; }
    }

    public class BaseRequest : IBaseRequest
    {
        protected readonly List<Option> QueryOptions = new List<Option>();

        public BaseRequest(string requestUrl, GraphServiceClient client)
        {
            RequestUrl = requestUrl;
            Client = client;
        }

        public string RequestUrl { get; }
        public GraphServiceClient Client { get; }
        public IList<HeaderOption> Headers { get; } = new List<HeaderOption>();
        /// <summary>
        /// Per-request settings handed to the authentication provider (in the HTTP request's Properties).
        /// </summary>
        public IDictionary<string, object> MiddlewareOptions { get; } = new Dictionary<string, object>();

        protected async Task<HttpResponseMessage> SendRequestAsync(HttpMethod method, object body)
        {
            var url = RequestUrl;
            if (QueryOptions.Count > 0)
                url += (url.Contains("?") ? "&" : "?") + string.Join("&", QueryOptions.Select(o => o.Name + "=" + Uri.EscapeDataString(o.Value)));

            var request = new HttpRequestMessage(method, url);
            foreach (var header in Headers) request.Headers.TryAddWithoutValidation(header.Name, header.Value);
            foreach (var option in MiddlewareOptions) request.Properties[option.Key] = option.Value;
            if (body != null)
                request.Content = new StringContent(new Serializer().SerializeObject(body), Encoding.UTF8, "application/json");

            var response = await Client.HttpProvider.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync();
                Error error = null;
                try { error = JObject.Parse(text)["error"]?.ToObject<Error>(); } catch (JsonException) { }
                // An error body without an "error" object gives the status name as Code and the
                // raw body as Message in this stub. The Graph library gives a general-exception
                // code and a fixed message instead.
                throw new ServiceException(error ?? new Error { Code = response.StatusCode.ToString(), Message = text }, response.StatusCode);
            }
            return response;
        }

        protected async Task<T> SendAsync<T>(HttpMethod method, object body)
        {
            var response = await SendRequestAsync(method, body);
            return await new ResponseHandler(new Serializer()).HandleResponse<T>(response);
        }
    }

    public class EntityRequest<T> : BaseRequest
    {
        public EntityRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }
        public Task<T> GetAsync() => SendAsync<T>(HttpMethod.Get, null);
    }

    public class CollectionRequest<T> : BaseRequest
    {
        public CollectionRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public CollectionRequest<T> Filter(string value) { QueryOptions.Add(new Option("$filter", value)); return this; }
        public CollectionRequest<T> OrderBy(string value) { QueryOptions.Add(new Option("$orderby", value)); return this; }
        public CollectionRequest<T> Top(int value) { QueryOptions.Add(new Option("$top", value.ToString())); return this; }

        public async Task<CollectionPage<T>> GetAsync()
        {
            var response = await SendAsync<CollectionResponse<CollectionPage<T>>>(HttpMethod.Get, null);
            var page = response?.Value ?? new CollectionPage<T>();
            page.AdditionalData = response?.AdditionalData;
            if (!string.IsNullOrEmpty(response?.NextLink)) page.NextPageRequest = new CollectionRequest<T>(response.NextLink, Client);
            return page;
        }

        public Task<T> AddAsync(T item) => SendAsync<T>(HttpMethod.Post, item);
    }

    public interface IUserContactsCollectionRequest : IBaseRequest
    {
        Task<GraphResponse<UserContactsCollectionResponse>> GetResponseAsync();
    }

    public class UserContactsCollectionRequest : CollectionRequest<Contact>, IUserContactsCollectionRequest
    {
        public UserContactsCollectionRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }

        public async Task<GraphResponse<UserContactsCollectionResponse>> GetResponseAsync() =>
            new GraphResponse<UserContactsCollectionResponse>(await SendRequestAsync(HttpMethod.Get, null));
    }

    public interface IUsersCollectionRequest : IBaseRequest
    {
        Task<CollectionPage<User>> GetAsync();
    }

    public class UsersCollectionRequest : CollectionRequest<User>, IUsersCollectionRequest
    {
        public UsersCollectionRequest(string requestUrl, GraphServiceClient client) : base(requestUrl, client) { }
    }

    public class GraphResponse<T>
    {
        public GraphResponse(HttpResponseMessage response) { HttpResponseMessage = response; }
        public HttpResponseMessage HttpResponseMessage { get; }
        public System.Net.HttpStatusCode StatusCode => HttpResponseMessage.StatusCode;
        public Task<T> GetResponseObjectAsync() => new ResponseHandler(new Serializer()).HandleResponse<T>(HttpResponseMessage);
    }

    public interface ISerializer
    {
        T DeserializeObject<T>(string inputString);
        string SerializeObject(object serializeableObject);
    }

    public class Serializer : ISerializer
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

        public T DeserializeObject<T>(string inputString) =>
            string.IsNullOrWhiteSpace(inputString) ? default(T) : JsonConvert.DeserializeObject<T>(inputString, settings);

        public string SerializeObject(object serializeableObject) => JsonConvert.SerializeObject(serializeableObject, settings);
    }

    /// <summary>
    /// Reads a response's JSON body into the type asked for, whatever its status.
    /// </summary>
    public class ResponseHandler
    {
        readonly ISerializer serializer;

        public ResponseHandler(ISerializer serializer) { this.serializer = serializer; }

        public async Task<T> HandleResponse<T>(HttpResponseMessage response)
        {
            if (response?.Content == null) return default(T);
            // Only the body is read here. The Graph library's handler also puts the response
            // headers and status code into the object's AdditionalData, which this stub never
            // does.
            return serializer.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
        }
    }

    public class Error
    {
        [JsonProperty("code")] public string Code { get; set; }
        [JsonProperty("message")] public string Message { get; set; }
    }

    public class ServiceException : Exception
    {
        /// <summary>
        /// The message here is the code and message joined by a colon. In the Graph library it is
        /// built from the Error's text, with each field labelled on its own line.
        /// </summary>
        public ServiceException(Error error, System.Net.HttpStatusCode statusCode) : base(error?.Code + ": " + error?.Message)
        {
            Error = error;
            StatusCode = statusCode;
        }

        public Error Error { get; }
        public System.Net.HttpStatusCode StatusCode { get; }
    }
}
