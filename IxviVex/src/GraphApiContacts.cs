/*
 * Reads contacts and organisational contacts from Graph one page at a time. Two methods send raw
 * HTTP requests with a token and return null on failure, and leave paging to the caller, who can
 * pass a returned next link back in as url. Two others run a request object built by the Graph SDK
 * and unwrap its result. Org-contact and owner responses are parsed from raw JSON into the
 * project's own collection types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Dynamic;
using System.Xml.Serialization;

using Act.Shared.Collections;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Graph.Auth;
using Newtonsoft.Json;

namespace IxviVex
{
    public partial class GraphAPI
    {
        public async Task<UserContactsCollectionResponse> GetContactsSince(DateTimeOffset? modifiedSince, string url, string urlParameters)
        {
            // A blank url means a first page, built from the contacts endpoint plus urlParameters.
            // Any non-blank url, such as a NextLink from an earlier result, is sent unchanged, and
            // urlParameters is then ignored.
            if (string.IsNullOrWhiteSpace(url))
            {
                url = GetEndPointURL(graphAPIEndpoint_Contacts, true) + urlParameters;
            }

            string response;
            HttpResponseMessage rm = await GetHttpResponseWithToken(url, false, false);

            if (rm.IsSuccessStatusCode)
            {
                response = await rm.Content.ReadAsStringAsync();
            }
            else
            {
                string error = await rm.Content.ReadAsStringAsync();
                // Failure gives null without logging the body, so null means the request failed,
                // not that there are no contacts.
                return null;
            }

            ResponseHandler respHandler = new ResponseHandler(new Serializer());
            // The SDK handler deserializes the body into a typed page, whose NextLink the caller
            // can feed back as url for the next call.
            return await respHandler.HandleResponse<UserContactsCollectionResponse>(rm);
        }

        public async Task<Microsoft.Graph.UserContactsCollectionResponse> GetContacts(Microsoft.Graph.IUserContactsCollectionRequest contactsCollectionRequest)
        {
            // Sends the prepared SDK request and returns one deserialized page, not a full list.
            // Further pages need another request.
            return await (await contactsCollectionRequest.GetResponseAsync()).GetResponseObjectAsync();
        }

        public async Task<List<Microsoft.Graph.User>> GetContactUsers(IUsersCollectionRequest usersCollectionRequest)
        {
            // ToList copies only the items of the page that GetAsync returned, and no later pages
            // are fetched.
            return (await usersCollectionRequest.GetAsync()).ToList();
        }

        public async Task<IxviVex.Graph.GroupsCollectionResponse> GetOrgContactOwnersOfGroupSiminarlay(string groupId, string url, DateTimeOffset? lastcall)
        {
            // E G (for owners of org contact): https://graph.microsoft.com/beta/groups/groupId/owners

            string urlParameters = string.Format(graphAPIEndpoint_Owners, groupId);

            // The owners template is formatted with groupId. If that gives a blank string, the
            // bare org-contacts endpoint is requested; otherwise the owners path is appended to
            // it. The url argument is overwritten in both branches.
            if (string.IsNullOrWhiteSpace(urlParameters))
            {
                url = GetEndPointURL(graphAPIEndpoint_OrgContacts, false);
            }
            else
            {
                url = GetEndPointURL(graphAPIEndpoint_OrgContacts, false) + urlParameters;
            }

            string response;
            HttpResponseMessage rm = await GetHttpResponseWithToken(url);

            if (rm.IsSuccessStatusCode)
            {
                response = await rm.Content.ReadAsStringAsync();
            }
            else
            {
                string error = await rm.Content.ReadAsStringAsync();
                Logging.WriteLine("GetOrgContactOwnersOfGroupSimilarly Error: " + error, true, false, false, false, false);
                // On failure the error body is logged and null is returned in place of a page.
                return null;
            }

            // The whole JSON body is handed to the project's group collection type for parsing.
            return new IxviVex.Graph.GroupsCollectionResponse(response);
        }

        public async Task<IxviVex.Graph.OrgContactCollectionResponse> GetOrgContactsSimilarly(string url, DateTimeOffset? lastcall)
        {
            // E G: https://graph.microsoft.com/beta/contacts/?$filter=lastModifiedDateTime gt 2019-09-01T19:19:02.601Z

            string response;
            // The url must already hold the complete query, including any lastModifiedDateTime
            // filter like the one in the example above. It is sent exactly as given.
            HttpResponseMessage rm = await GetHttpResponseWithToken(url);

            if (rm.IsSuccessStatusCode)
            {
                response = await rm.Content.ReadAsStringAsync();
            }
            else
            {
                string error = await rm.Content.ReadAsStringAsync();
                Logging.WriteLine("GetContactsSimilarly Error: " + error, true, false, false, false, false);
                // A failed request is logged with its body and gives null, so callers must tell
                // this apart from an empty result.
                return null;
            }

            // The raw JSON text is parsed into the project's org-contact collection type.
            return new IxviVex.Graph.OrgContactCollectionResponse(response);
        }
    }
}
