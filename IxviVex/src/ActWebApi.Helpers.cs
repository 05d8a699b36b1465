using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using IxviVex.WebApi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IxviVex
{
    /// <summary>
    /// The address builders, clients and request helpers the other ActWebApi pieces call.
    /// </summary>
    public partial class ActWebApi
    {
        private const string ACT_MIME_TYPE = "application/json";
        private const string ACT_DATABASE_NAME_HEADER = "ActDatabaseName";

        private string NoteEndPoint => NotesEndPoint + "?";
        private string FollowupEndPoint => "/followups/";
        private string HistoryEventsExpanded => "/" + TasksEndPoint;

        /// <summary>
        /// No caller sets it, so requests go to the database's own endpoints.
        /// </summary>
        private bool LicenceRequired { get; set; }

        /// <summary>
        /// True when the authorise address built on baseUrl is an absolute http(s) address.
        /// </summary>
        private bool CheckBaseUrl(string baseUrl, string authoriseEndPoint)
        {
            return Uri.TryCreate(baseUrl + authoriseEndPoint, UriKind.Absolute, out Uri uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private HttpClient CreateNewClient(bool licenceRequired = false)
        {
            var client = new HttpClient();
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(ACT_MIME_TYPE));
            if (BearerToken != null)
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", BearerToken);
            return client;
        }

        private HttpContent CreatePostContent(object content)
        {
            return new StringContent(JsonConvert.SerializeObject(content), Encoding.UTF8, ACT_MIME_TYPE);
        }

        private static bool IsJson(string text)
        {
            text = (text ?? "").Trim();
            return (text.StartsWith("[") && text.EndsWith("]")) || (text.StartsWith("{") && text.EndsWith("}"));
        }

        private string BuildPostUri(string endPoint) => $"{BaseUrl}{BaseEndPoint}{endPoint}";

        private string BuildUpdateUri(string endPoint, string id) => BuildPostUri(endPoint) + id;

        private string BuildContactUri(string contactId) => BuildUpdateUri(ContactEndPoint, contactId);

        /// <summary>
        /// One page of a collection; pages count from 0.
        /// </summary>
        private string BuildRetrieveUri(string endPoint, string filter, string orderBy, string select, int pageSize, int page)
        {
            var uri = BuildPostUri(endPoint) + "?";
            if (!string.IsNullOrWhiteSpace(filter)) uri += $"$filter={filter}&";
            uri += $"$top={pageSize}&$skip={page * pageSize}";
            if (!string.IsNullOrWhiteSpace(orderBy)) uri += $"&$orderby={orderBy}";
            if (!string.IsNullOrWhiteSpace(select)) uri += $"&$select={select}";
            return uri;
        }

        /// <summary>
        /// The OData options that follow the paging options of a query.
        /// </summary>
        private static string GetODataUrlString(string filter, string orderBy, string select)
        {
            var query = "";
            if (!string.IsNullOrWhiteSpace(filter)) query += $"&$filter={filter}";
            if (!string.IsNullOrWhiteSpace(orderBy)) query += $"&$orderby={orderBy}";
            if (!string.IsNullOrWhiteSpace(select)) query += $"&$select={select}";
            return query;
        }

        /// <summary>
        /// The collection of records of one type (a table name or an entity set).
        /// </summary>
        private string getApiUrl_Record(string recordType, string kind = "records")
        {
            return $"{BaseUrl}{BaseEndPoint}{recordType}";
        }

        private async Task<HttpResponseMessage> getRequest(string uri)
        {
            await AuthoriseAsync();
            return await RestAPI.GetHttpResponseWithBearerToken(uri, BearerToken);
        }

        private async Task<HttpResponseMessage> putRequest(string uri, object record, bool datesUTC = true)
        {
            await AuthoriseAsync();
            var json = JsonConvert.SerializeObject(record, Formatting.Indented, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                DateFormatString = "yyyy'-'MM'-'dd'T'HH':'mm':'ss" + (datesUTC ? "'Z'" : "")
            });
            return await RestAPI.PutHttpResponseWithBearerToken(uri, BearerToken, json);
        }

        /// <summary>
        /// Field names of the record types the .2 queries filter on.
        /// </summary>
        private static class Fields
        {
            public static class Contact
            {
                public static class Fields
                {
                    public const string internalemailaddress = "internalemailaddress";
                }
            }
        }
    }

    static class ActWebApiExtensions
    {
        /// <summary>
        /// Adds a condition to the address's $filter, joined with "and" to one already there.
        /// </summary>
        public static string AppendFilterClause(this string uri, string condition)
        {
            return uri + (uri.Contains("$filter=") ? " and " : (uri.Contains("?") ? "&$filter=" : "?$filter=")) + condition;
        }

        /// <summary>
        /// Reads a JSON array, an OData {"value":[...]} answer or a single object as a list.
        /// </summary>
        public static List<T> parseListOf<T>(this Stream stream)
        {
            string json;
            using (var reader = new StreamReader(stream))
                json = reader.ReadToEnd();
            var token = string.IsNullOrWhiteSpace(json) ? null : JToken.Parse(json);
            if (token is JObject obj && obj["value"] is JArray value)
                token = value;
            if (token is JArray array)
                return array.ToObject<List<T>>();
            return token is JObject ? new List<T> { token.ToObject<T>() } : new List<T>();
        }
    }
}
