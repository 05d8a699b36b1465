using Microsoft.Graph;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Act.Framework;
using Microsoft.Graph.Auth;

namespace IxviVex
{
    public partial class GraphAPI
    {
        /// <summary>
        /// Rebuilds the message's category list as JSON and PATCHes it, dropping removeCategory
        /// (case-insensitive, current culture) and appending newCategory last. Returns the updated
        /// message, or null on a non-success status. Names are inserted unescaped, so a quote or
        /// backslash in a category yields invalid JSON.
        /// </summary>
        public async Task<Message> Categorize(Message message, string newCategory, string removeCategory)
        {
            StringBuilder json = new StringBuilder();
            HttpResponseMessage response;
            ResponseHandler handler;

            handler = new Microsoft.Graph.ResponseHandler(new Microsoft.Graph.Serializer());

            // Add the new category
            json.Append("{\n  \"categories\": [\n");

            // Iterate through their existing categories
            for (int i = 0; i < message.Categories.Count(); i++)
            {
                // Skip if this is the one we're removing
                if (!string.IsNullOrWhiteSpace(removeCategory) && message.Categories.ElementAt(i).Equals(removeCategory, StringComparison.CurrentCultureIgnoreCase))
                    continue;
                else
                    json.Append("    \"" + message.Categories.ElementAt(i) + "\",\n");
            }

            // Append the new category
            json.Append("    \"" + newCategory + "\"\n  ]\n}");

            // Commit the change to the categories
            response = await PatchHttpResponseWithToken(
                       String.Format(GetEndPointURL(graphAPIEndpoint_SingleMessage, true), message.Id), json.ToString());

            // Only a success status is deserialized; any failure falls through to null.
            if (response.IsSuccessStatusCode)
                return await handler.HandleResponse<Message>(response);

            string responseContent = await response.Content.ReadAsStringAsync();

            return null;
        }

        /// <summary>
        /// Refreshes the MSGraph authentication when the current token is about to expire
        /// </summary> 
        public async Task<bool> ForceMSGraphSync()
        {
            // Uses local time with offset; comparison against ExpiresOn is by absolute instant, so
            // time zones do not matter.
            DateTimeOffset currentDateTimeOffset = DateTimeOffset.Now;

            // Force an MSGraph authentication check if our token is within 1 minute of expiring
            if (authResult?.Account != null && currentDateTimeOffset >= authResult.ExpiresOn.AddMinutes(-1))
            {
                // Reauthenticates using the cached account and token. A failed attempt is not
                // reported, since the method returns true either way.
                bool authenticated = await Authenticate(authResult.Account.Username, authResult.AccessToken, false, false);
                if (authenticated)
                    Logging.WriteLine("MSGraph token invalidated, refreshing!\n");
            }
            // Always true, whether or not a refresh ran or succeeded.
            return true;
        }
    }

    public class BatchRequest
    {
        /// <summary>
        /// Lowercase property names are serialized as-is to match the batch request's JSON keys.
        /// </summary>
        public List<BatchStep> requests { get; set; }

        public BatchRequest()
        {
            requests = new List<BatchStep>();
        }
    }

    public class BatchResponse
    {
        public List<BatchResult> responses { get; set; }
    }

    public class BatchStep
    {
        public string id { get; set; }
        public string method { get; set; }
        public string url { get; set; }
        public Dictionary<string, string> headers { get; set; }
        public object body { get; set; }
        /// <summary>
        /// Ids of steps that must finish before this one runs.
        /// </summary>
        public string[] dependsOn { get; set; }
    }
}
