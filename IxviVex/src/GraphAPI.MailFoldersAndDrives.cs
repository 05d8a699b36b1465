using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using Microsoft.Graph;
using System.Linq;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System.Net.Http.Headers;

namespace IxviVex
{
    public partial class GraphAPI 
    {
        // GetFolder(string) is written twice; the fuller copy, which follows a folder path, is in GraphAPI.FolderLookup.cs.

        /// <summary>
        /// Returns an empty list, never null, when nothing can be read.
        /// </summary>
        public async Task<List<Microsoft.Graph.MailFolder>> Get_MailFolders()
        {
            List<Microsoft.Graph.MailFolder> MailFolders = new List<MailFolder>();

            string endpoint = GetEndPointURL(graphAPIEndpoint_MailFolderChildren);

            var graphAPIResponse = await GetHttpResponseWithToken(endpoint);

            if (graphAPIResponse != null && graphAPIResponse.IsSuccessStatusCode)
            { 
                ResponseHandler responseHandler = new ResponseHandler(new Serializer());

                MailFolderChildFoldersCollectionResponse mailFolderCollectionResponse;

                string collection = await graphAPIResponse.Content.ReadAsStringAsync();

                //Build the Graph API response...

                mailFolderCollectionResponse = await responseHandler.HandleResponse<MailFolderChildFoldersCollectionResponse>(graphAPIResponse);
                
                //Loop until we have all the Folders...

                while ( mailFolderCollectionResponse != null )
                {
                    if (mailFolderCollectionResponse.Value.Count() > 0 )
                        MailFolders.AddRange(mailFolderCollectionResponse.Value);

                    // An empty or missing NextLink marks the last page; each non-empty NextLink is
                    // requested as-is, so paging stops only on the last page or a failed request.
                    if ( string.IsNullOrEmpty(mailFolderCollectionResponse.NextLink))
                        break;

                    endpoint = mailFolderCollectionResponse.NextLink;

                    graphAPIResponse = await GetHttpResponseWithToken(endpoint);

                    // A null or non-success page stops paging and keeps the folders gathered so
                    // far, so callers can get a partial list with no error.
                    if (graphAPIResponse == null || graphAPIResponse.IsSuccessStatusCode == false )
                        break;

                    string jsonResponse = await graphAPIResponse.Content.ReadAsStringAsync();

                    mailFolderCollectionResponse = await responseHandler.HandleResponse<MailFolderChildFoldersCollectionResponse>(graphAPIResponse);
                }
            }

            return MailFolders;
        }

        public async Task<List<Drive>> GetSiteDrives(string siteId)
        {
            Logging.Write("Get_SiteDrive: Started ", null, false, false);

            List<Drive> Drives = new List<Drive>();

            string endpoint = GetEndPointURL(string.Format(graphAPIEndpoint_Drives, siteId));

            // The first pass uses the site's drives endpoint; each later pass follows the previous
            // page's NextLink.
            do
            {
                ResponseHandler responseHandler = new ResponseHandler(new Serializer());

                var graphAPIResponse = await GetHttpResponseWithToken(endpoint);

                if (graphAPIResponse == null)
                    break;

                string jsonResponse = await graphAPIResponse.Content.ReadAsStringAsync();

                SiteDrivesCollectionResponse driveItemCollectionResponse = await responseHandler.HandleResponse<SiteDrivesCollectionResponse>(graphAPIResponse);

                if (driveItemCollectionResponse != null && driveItemCollectionResponse.Value != null && driveItemCollectionResponse.Value.Count > 0)
                    Drives.AddRange(driveItemCollectionResponse.Value);

                // A null response also ends the loop, so a page that can't be parsed ends paging
                // instead of looping forever.
                endpoint = driveItemCollectionResponse?.NextLink; // null when finished
            }
            while (!string.IsNullOrEmpty(endpoint));

            Logging.WriteLine(string.Format("Get_SiteDrive: {0} Drive{1}", Drives.Count, Drives.Count == 1 ? "" : "s"));

            return Drives;
        }
    }
}
