/*
 * Collects every mail child folder under one parent by walking Graph's paged results. Each page is
 * requested with a token and deserialized by the Graph SDK response handler. The next page comes
 * from the response's NextLink, or, when that is blank, from whatever GetNextPageUrl finds in the
 * response's extra data. The loop ends when neither source gives a URL.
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

namespace IxviVex
{
    public partial class GraphAPI
    {
        /// <summary>
        ///
        /// Get child folders of the folder with the specified id
        ///
        /// </summary>
        /// <param name="parentFolderId"></param>
        /// <returns></returns>
        public async Task<List<Microsoft.Graph.MailFolder>> GetChildFolders(string parentFolderId)
        {
            List<Microsoft.Graph.MailFolder> collection = new List<Microsoft.Graph.MailFolder>();
            // The resolved endpoint template needs a {0} placeholder, which parentFolderId fills.
            string url = string.Format(GetEndPointURL(graphAPIEndpoint_ChildFolders, true), parentFolderId);
            string response;

            while (true)
            {
                // The token request is made with both flags false, unlike the readers that use the
                // single-argument call.
                HttpResponseMessage rm = await GetHttpResponseWithToken(url, false, false);

                if (rm.IsSuccessStatusCode)
                    response = await rm.Content.ReadAsStringAsync();
                else
                {
                    string error = await rm.Content.ReadAsStringAsync();
                    Logging.WriteLine("GetChildFolders Error: " + error, null, true, false, false, null);
                    // A failed page is logged and the folders from earlier pages are returned.
                    // With pages of 10 and 10 and a failure on the third, the caller gets 20
                    // folders and no error.
                    return collection;
                }


                ResponseHandler respHandler = new ResponseHandler(new Serializer());
                var response1 = await respHandler.HandleResponse<Microsoft.Graph.MailFolderChildFoldersCollectionResponse>(rm);

                // A null deserialized page ends paging, and what has been gathered so far is
                // returned.
                if (response1 == null)
                    break;

                if ((response1.Value != null) && response1.Value.Count > 0)
                    collection.AddRange(response1.Value);

                if (!string.IsNullOrWhiteSpace(response1.NextLink))
                    url = response1.NextLink;
                else
                    url = GetNextPageUrl(response1.AdditionalData);

                if (string.IsNullOrWhiteSpace(url))
                    break;
            }

            return collection;
        }
    }
}
