/*
 * Gathers all contact child folders of one parent contact folder across Graph result pages. Each
 * page's Value is appended, and NextLink is followed until a page has none. Unlike the mail
 * child-folder reader, there is no fallback to extra response data for the next page.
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
    /// https://docs.microsoft.com/en-us/graph/api/contactfolder-list-childfolders?view=graph-rest-1.0&tabs=csharp
    /// https://docs.microsoft.com/en-us/graph/api/user-list-contactfolders?view=graph-rest-1.0&tabs=http
    /// 
    /// </summary>

    public partial class GraphAPI
    {
        /// <summary>
        /// 
        /// Get child folders of the folder with the specified id
        /// 
        /// </summary>
        /// <param name="parentFolderId"></param>
        /// <returns></returns>
        public async Task<List<Microsoft.Graph.ContactFolder>> GetChildContactFolders(string parentFolderId)
        {
            // Unlike the other readers, a failed request throws instead of returning a partial
            // list.
            List<Microsoft.Graph.ContactFolder> collection = new List<Microsoft.Graph.ContactFolder>();
            // GetEndPointURL resolves the contacts child-folder template first, and then
            // parentFolderId fills its {0} placeholder.
            string url = string.Format(GetEndPointURL(graphAPIEndpoint_ContactsChildFolders, true), parentFolderId);
            string response;

            while (true)
            {
                HttpResponseMessage rm = await GetHttpResponseWithToken(url);

                if (rm.IsSuccessStatusCode)
                    response = await rm.Content.ReadAsStringAsync();
                else
                {
                    string error = await rm.Content.ReadAsStringAsync();

                    // Before the exception is raised, a full garbage collection is forced and the
                    // call waits for pending finalizers, so the throw comes only after they
                    // finish.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();

                    // The exception message carries the raw error body returned by the service.
                    throw new Exception("In call GetChildContactFolders cought exception: " + error);
                }

                ResponseHandler respHandler = new ResponseHandler(new Serializer());
                // The Graph SDK handler deserializes the HTTP response into the typed child-folder
                // page.
                var response1 = await respHandler.HandleResponse<ContactFolderChildContactFoldersCollectionResponse>(rm);

                // An empty page adds nothing but still goes on to the next-link check.
                if ((response1 != null) && response1.Value.Count > 0)
                    collection.AddRange(response1.Value);

                // If a first page has a NextLink and a second does not, two requests are sent and
                // the folders of both pages are returned.
                if (!string.IsNullOrWhiteSpace(response1.NextLink))
                    url = response1.NextLink;
                else
                    break;
            }

            return collection;
        }
    }
}
