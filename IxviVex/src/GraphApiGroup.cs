/*
 * Lists Graph groups and the group memberships read through the memberOf endpoint. Each page is
 * requested with a token, its JSON text is parsed into the project's collection types, and
 * NextLink is followed until it is blank. A failed page is logged with a fixed message and ends
 * the walk, and whatever earlier pages added is returned.
 */
using Microsoft.Graph.Auth;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using IxviVex.Graph;
using System.Runtime.CompilerServices;

namespace IxviVex
{
    /// <summary>
    ///
    /// docs:
    /// https://docs.microsoft.com/en-us/graph/api/resources/group?view=graph-rest-1.0
    /// https://docs.microsoft.com/en-us/graph/api/group-post-groups?view=graph-rest-1.0&tabs=csharp
    /// https://docs.microsoft.com/en-us/graph/api/user-list-memberof?view=graph-rest-1.0&tabs=csharp
    /// https://docs.microsoft.com/en-us/graph/api/group-post-members?view=graph-rest-1.0&tabs=csharp
    ///
    /// members of group: https://graph.microsoft.com/v1.0/me/memberOf
    ///
    /// </summary>

    public partial class GraphAPI
    {
        public async Task<List<Microsoft.Graph.Group>> GetGroups()
        {
            List<Microsoft.Graph.Group> result = new List<Microsoft.Graph.Group>();

            // The groups endpoint string is used as the first page URL as is, without going
            // through GetEndPointURL.
            string url = graphAPIEndpoint_Groups;
            string response;

            while (true)
            {
                HttpResponseMessage hrm = await GetHttpResponseWithToken(url);

                if (hrm.IsSuccessStatusCode)
                    response = await hrm.Content.ReadAsStringAsync();
                else
                {
                    string error = await hrm.Content.ReadAsStringAsync();
                    // The log line holds only fixed text, so the error body read just above is not
                    // written out.
                    Logging.WriteLine("failed here: ", true, false, false, false, false);
                    return result;
                }

                // The raw JSON of each page is parsed by the project's group collection type, not
                // by the SDK response handler.
                IxviVex.Graph.GroupsCollectionResponse graphResults = new IxviVex.Graph.GroupsCollectionResponse(response);

                if (graphResults.Value != null)
                    result.AddRange(graphResults.Value);

                // NextLink replaces url directly. A missing or blank value ends the loop at the
                // check below.
                url = graphResults.NextLink;

                if (string.IsNullOrWhiteSpace(url))
                    break;
            }

            return result;
        }

        // members
        public async Task<List<Microsoft.Graph.Group>> GetMemberOfGroup(string addressBookUrl)
        {
            List<Microsoft.Graph.Group> result = new List<Microsoft.Graph.Group>();

            // addressBookUrl fills the {0} placeholder of the memberOf template, so it chooses
            // whose memberships are read.
            string url = string.Format(graphAPIEndpoint_MemberOfGroup, addressBookUrl);
            string response;

            while (true)
            {
                HttpResponseMessage hrm = await GetHttpResponseWithToken(url);

                if (hrm.IsSuccessStatusCode)
                    response = await hrm.Content.ReadAsStringAsync();
                else
                {
                    string error = await hrm.Content.ReadAsStringAsync();
                    Logging.WriteLine("failed here: ", true, false, false, false, false);
                    // As in GetGroups, a failure returns the groups from earlier pages, with no
                    // sign that the list is incomplete.
                    return result;
                }

                // Graph here resolves to the IxviVex.Graph namespace, the project's own parser for
                // raw JSON, not the SDK type.
                Graph.UserMemberOfCollectionResponse graphResults = new Graph.UserMemberOfCollectionResponse(response);

                if (graphResults.Value != null)
                    result.AddRange(graphResults.Value);

                url = graphResults.NextLink;

                if (string.IsNullOrWhiteSpace(url))
                    break;
            }

            return result;
        }

        public async Task<string> AddMemberToGroup()
        {
            return "";
        }
    }

}
