using System;
using System.Collections.Generic;
using System.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Graph;
using Microsoft.Identity.Client;

namespace IxviVex
{
    public partial class GraphAPI
    {
        /// <summary>
        /// Graph's address. The program's .config appSetting "GraphApiEndpoint" can point it
        /// elsewhere.
        /// </summary>
        public string graphAPIEndpoint = (ConfigurationManager.AppSettings["GraphApiEndpoint"] ?? "https://graph.microsoft.com/v1.0").TrimEnd('/');

        // The endpoints, as full addresses; {0} and {1} are filled in by their callers.
        public string graphAPIEndpoint_Contacts => graphAPIEndpoint + "/me/contacts";
        public string graphAPIEndpoint_ContactsChildFolders => graphAPIEndpoint + "/me/contactFolders/{0}/childFolders";
        public string graphAPIEndpoint_MailFolders => graphAPIEndpoint + "/me/mailFolders";
        public string graphAPIEndpoint_MailFolderChildren => graphAPIEndpoint + "/me/mailFolders/msgfolderroot/childFolders";
        public string graphAPIEndpoint_ChildFolders => graphAPIEndpoint + "/me/mailFolders/{0}/childFolders";
        public string graphAPIEndpoint_SingleMessage => graphAPIEndpoint + "/me/messages/{0}";
        public string graphAPIEndpoint_SingleMessageValue => graphAPIEndpoint + "/me/messages/{0}/$value";
        public string graphAPIEndpoint_MessagesByFolder => graphAPIEndpoint + "/me/mailFolders/{0}/messages";
        public string graphAPIEndpoint_MoveMessageValue => graphAPIEndpoint + "/me/messages/{0}/move";
        public string graphAPIEndpoint_Categories => graphAPIEndpoint + "/me/outlook/masterCategories";
        public string graphAPIEndpoint_Get_Messages_InAnyMailFolder => graphAPIEndpoint + "/users/{0}/messages{1}";
        public string graphAPIEndpoint_MessageAttachments => graphAPIEndpoint + "/users/{0}/messages/{1}/attachments";
        public string graphAPIEndpoint_Sites => graphAPIEndpoint + "/sites";
        public string graphAPIEndpoint_Drives => graphAPIEndpoint + "/sites/{0}/drives";
        public string graphAPIEndpoint_Groups => graphAPIEndpoint + "/groups";
        public string graphAPIEndpoint_OrgContacts => graphAPIEndpoint + "/contacts";
        /// <summary>
        /// Appended to an org contact's address: the groups it belongs to.
        /// </summary>
        public string graphAPIEndpoint_Owners => "/{0}/memberOf";
        /// <summary>
        /// {0} is the address of a user or org contact, e.g. graphAPIEndpoint + "/me".
        /// </summary>
        public string graphAPIEndpoint_MemberOfGroup => "{0}/memberOf";

        /// <summary>
        /// The mailbox the master account works on; null means the signed-in account's own.
        /// </summary>
        public string accountName { get; set; }

        public AuthenticationResult authResult;

        string[] scopes = { "User.Read", "Contacts.ReadWrite", "Mail.ReadWrite" };

        string nl = Environment.NewLine;

        string RequestHeaderType => GraphApp.RequestHeaderType;

        static readonly HttpClient httpClient = new HttpClient();

        /// <summary>
        /// A client for the request builders, signing each request with this instance's token.
        /// </summary>
        GraphServiceClient graphServiceClient => new GraphServiceClient(graphAPIEndpoint, new DelegateAuthenticationProvider(async request =>
        {
            await ValidateAccessToken();
            request.Headers.Authorization = new AuthenticationHeaderValue(RequestHeaderType, authResult?.AccessToken);
        }));

        GraphService GraphService => new GraphService(this);

        /// <summary>
        /// The full address of an endpoint (one given without Graph's address gets it). With
        /// forAccount set and an accountName, a /me/ address is turned into that user's mailbox
        /// (/users/{accountName}/).
        /// </summary>
        public string GetEndPointURL(string endpoint, bool forAccount = false)
        {
            var url = endpoint.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? endpoint : graphAPIEndpoint + "/" + endpoint.TrimStart('/');
            var me = graphAPIEndpoint + "/me/";

            if (forAccount && !string.IsNullOrWhiteSpace(accountName) && url.StartsWith(me, StringComparison.OrdinalIgnoreCase))
                url = graphAPIEndpoint + "/users/" + accountName + "/" + url.Substring(me.Length);

            return url;
        }

        /// <summary>
        /// An address under graphAPIEndpoint as a batch step writes it, e.g. "/me/contacts".
        /// </summary>
        string BatchStepUrl(string url) => url.Substring(graphAPIEndpoint.Length);

        /// <summary>
        /// Refreshes the token when it is about to expire.
        /// </summary>
        public Task<bool> ValidateAccessToken() => ForceMSGraphSync();

        /// <summary>
        /// GETs url with the token, and with prefer as the Prefer header when given. A timeout or a
        /// failed connection is logged (unless asked not to) and gives null.
        /// </summary>
        public async Task<HttpResponseMessage> GetHttpResponseWithToken(string url, bool doNotWriteToLogOnHttpTimeout = false, bool doNotWriteToLogOnHttpConnectionError = false, string prefer = null)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            await ValidateAccessToken();

            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Authorization = new AuthenticationHeaderValue(RequestHeaderType, authResult.AccessToken);
                if (prefer != null) request.Headers.Add("Prefer", prefer);
                return await httpClient.SendAsync(request);
            }
            catch (TaskCanceledException ex)
            {
                if (!doNotWriteToLogOnHttpTimeout) Logging.WriteLine("GET " + url + " timed out." + nl + Logging.InnerExceptionMessage(ex), null, true, true);
            }
            catch (HttpRequestException ex)
            {
                if (!doNotWriteToLogOnHttpConnectionError) Logging.WriteLine("GET " + url + " failed." + nl + Logging.InnerExceptionMessage(ex), null, true, true);
            }
            return null;
        }

        /// <summary>
        /// PATCHes json to url with the token; a failed send gives null.
        /// </summary>
        async Task<HttpResponseMessage> PatchHttpResponseWithToken(string url, string json)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            await ValidateAccessToken();

            try
            {
                var request = new HttpRequestMessage(new HttpMethod("PATCH"), url);
                request.Headers.Authorization = new AuthenticationHeaderValue(RequestHeaderType, authResult.AccessToken);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                return await httpClient.SendAsync(request);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// One page of the mailbox's contacts (of the contact folder with the id folderName, when
        /// given), with only the select properties when given; null when the request fails.
        /// </summary>
        public async Task<UserContactsCollectionResponse> Get_Contacts(string folderName = null, string select = null)
        {
            var endpoint = string.IsNullOrWhiteSpace(folderName) ? graphAPIEndpoint_Contacts : graphAPIEndpoint + "/me/contactFolders/" + folderName + "/contacts";
            var url = GetEndPointURL(endpoint, true) + (string.IsNullOrWhiteSpace(select) ? "" : "?$select=" + select);

            return await GetContactsSince(null, url, null);
        }

        /// <summary>
        /// One batch step that creates the contact in the mailbox or, when linkID names the mailbox
        /// contact it was copied to before, updates that one. id (the Act! contact's id) comes back
        /// with the step's result. extraInfo is not sent.
        /// </summary>
        public BatchStep NewBatchStep_CreateContact(string id, Microsoft.Graph.Contact contact, object extraInfo, string linkID)
        {
            var url = GetEndPointURL(graphAPIEndpoint_Contacts, true);
            var update = !string.IsNullOrWhiteSpace(linkID);

            // The type annotation is left out of the body.
            contact.ODataType = null;

            return new BatchStep
            {
                id = id,
                method = update ? "PATCH" : "POST",
                url = BatchStepUrl(update ? url + "/" + linkID : url),
                headers = new Dictionary<string, string> { { "Content-Type", "application/json" } },
                body = contact
            };
        }

        /// <summary>
        /// The next page's address kept in a response's additional data, or null.
        /// </summary>
        public string GetNextPageUrl(IDictionary<string, object> additionalData)
        {
            if (additionalData != null && additionalData.TryGetValue("@odata.nextLink", out object nextLink))
                return nextLink?.ToString();

            return null;
        }
    }
}
