/*
 * Resolves a mail folder path separated by slashes or backslashes to a Graph MailFolder by walking
 * it one segment at a time. The first segment is looked up by display name among the folders at
 * the mail folders endpoint, paging through results until one matches. Each later segment is
 * matched against the child folders of the folder found so far. Matching ignores case under the
 * current culture, and any missing segment ends the walk with null.
 */
using Microsoft.Graph;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace IxviVex
{
    public partial class GraphAPI
    {
        public async Task<MailFolder> GetFolder(string folderPath)
        {
            MailFolder ret = null;

            // A null, empty or whitespace-only path returns null before any request is made.
            if (string.IsNullOrWhiteSpace(folderPath)) return ret;

            // Empty entries are dropped, so "Inbox//Reports/" gives ["Inbox", "Reports"]. A path
            // made only of separators leaves nothing to walk and returns null.
            var folders = folderPath.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (folders == null || folders.Length <= 0) return ret;

            MailFolder currFolder = null;
            var pathString = "";

            Logging.WriteLine("Path: " + folders[0]);

            for (int i = 0; i < folders.Length; i++)
            {
                if (i == 0)
                {
                    currFolder = await Get_MailFolder(folders[0]);
                    if (currFolder == null) 
                    {
                        Logging.WriteLine("The folder " + folders[0] + " could not be found in the root folder.");
                        return null;
                    }

                    // pathString collects the matched display names and is used only in log
                    // messages.
                    pathString = currFolder.DisplayName;
                }
                else
                {
                    Logging.Write("Searching folder " + pathString + " for '" + folders[i] + "' ...");

                    // Each segment after the first costs one child-folder lookup for the current
                    // folder's Id.
                    var childFolders = await GetChildFolders(currFolder.Id);

                    if (childFolders == null || childFolders.Count <= 0)
                    {
                        Logging.WriteLine("No child folders were found.", false, true, true);
                        return null;
                    }

                    Logging.Write($"{childFolders.Count} child folders were found.", false);

                    // If sibling folders share a display name, the first one in the returned order
                    // is taken.
                    var nextFolder = childFolders.FirstOrDefault(x => string.Equals(x.DisplayName, folders[i], StringComparison.CurrentCultureIgnoreCase));
                    if (nextFolder == null)
                    {
                        Logging.WriteLine("Folder " + folders[i] + " could not be found.", false, true, true); 
                        return null;
                    }

                    currFolder = nextFolder;
                    pathString += "/" + nextFolder.DisplayName;

                    Logging.WriteLine("Folder found.", false);
                }
            }

            ret = currFolder;

            return ret;
        }

        private async Task<MailFolder> Get_MailFolder(string folderName)
        {
            Logging.Write("Get_MailFolder " + folderName);

            var allFolders = new List<MailFolder>();

            var url = GetEndPointURL(graphAPIEndpoint_MailFolders, true);

            // Each pass fetches one page and searches every folder gathered so far, so a match
            // returns before any later pages are requested.
            do
            {
                var responseHandler = new Microsoft.Graph.ResponseHandler(new Serializer());

                HttpResponseMessage response = await GetHttpResponseWithToken(url, false, false);
                // A null response stops paging and falls through to the not-found result.
                if (response == null)
                    break;
                string retString = await response.Content.ReadAsStringAsync();

                // A status other than OK is only logged, and the response is still handed to the
                // handler.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                    Logging.Write($"Response Status FAIL: Success {response.IsSuccessStatusCode}, StatusCode {response.StatusCode}, \n{retString}", false);

                var collection = await responseHandler.HandleResponse<MailFolderChildFoldersCollectionResponse>(response);

                if (collection != null && collection.Value != null && collection.Value.Count > 0)
                    allFolders.AddRange(collection.Value);

                var ret = allFolders.FirstOrDefault(x => string.Equals(x.DisplayName, folderName, StringComparison.CurrentCultureIgnoreCase));
                if (ret != null) return ret;

                // The next-page link drives the loop, and an empty link ends it.
                url = collection.NextLink;
            }
            while (!string.IsNullOrEmpty(url));

            // Reached only when no page held a match, so every folder name seen is logged.
            Logging.WriteLine($"{allFolders.Count} folder{(allFolders.Count == 1 ? "" : "s")} were found.  Lookup complete.", false);

            foreach (var f in allFolders)
            {
                Logging.WriteLine("  Folder " + f.DisplayName, false);
            }

            return null;
        }
    }
}
