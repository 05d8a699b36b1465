/*
 * Reads users from Graph whose display names start with a fixed prefix, ordered by display name
 * and asking for up to 99 per page. Each page's JSON is parsed into Contact items, and NextLink is
 * followed until it is blank.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Dynamic;
using System.Xml.Serialization;

using Act.Shared.Collections;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Graph.Auth;

namespace IxviVex
{
    /// <summary>
    ///
    /// https://docs.microsoft.com/en-us/graph/api/chatmessage-get?view=graph-rest-beta&tabs=csharp
    ///
    /// </summary>

    public partial class GraphAPI
    {
        public async Task<List<Microsoft.Graph.Contact>> GetContacts1()
        {
            List<Contact> result = new List<Contact>();

            // defaule limit is 10 so custom:
            string url = graphAPIEndpoint + "/users?&$top=99&$select=displayName&$orderby=displayName&$filter=startswith(displayName, 'John')";
            
            string response;

            while (true)
            {
                // Each page, including the first built from the query URL, is requested with a
                // token.
                HttpResponseMessage hrm = await GetHttpResponseWithToken(url);

                if (hrm.IsSuccessStatusCode)
                    response = await hrm.Content.ReadAsStringAsync();
                else
                {
                    string error = await hrm.Content.ReadAsStringAsync();
                    Logging.WriteLine("failed here: ", true, false, false, false, false);
                    // A failed page is logged with fixed text only, and the entries gathered from
                    // earlier pages are returned.
                    return result;
                }

                // The page's JSON text is parsed by the project's contact collection type, whose
                // Value is added only when present.
                IxviVex.Graph.UserContactsCollectionResponse graphResults = new IxviVex.Graph.UserContactsCollectionResponse(response);

                if (graphResults.Value != null)
                    result.AddRange(graphResults.Value);

                // NextLink is cast to string before it becomes the next URL. A blank value ends
                // the walk.
                url = (string)graphResults.NextLink;

                if (string.IsNullOrWhiteSpace(url))
                    break;
            }

            return result;
        } 
    }
}
