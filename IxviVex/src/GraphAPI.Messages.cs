using Act.Framework;
using Act.Shared.Collections;
using Microsoft.Graph;
using Microsoft.Graph.Auth;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;


namespace IxviVex
{
    public partial class GraphAPI
    {
        #region MAILBOX


        /// <summary>
        /// Pages through every mail folder and returns them all in one list. A failed page ends the
        /// loop but keeps the folders gathered so far. An empty list means nothing was retrieved.
        /// </summary>
        async Task<List<MailFolder>> GetMailFoldersAsync()
        {
            // Summary: Get a list of mail folders in the current Mailbox.

            Logging.Write("Attempting [GraphAPI.GetMailFoldersAsync]");

            List<MailFolder> folders = new List<MailFolder>();

            string url = GetEndPointURL(graphAPIEndpoint_MailFolders);

            // Loop through the results until there are no more.
            while (true)
            {
                // A new handler is built for each page. Only this page's response passes through
                // it.
                ResponseHandler responseHandler = new ResponseHandler(new Serializer());

                var response = await GetHttpResponseWithToken(url);

                if (response == null)
                    break;

                string responseMessage = await response.Content.ReadAsStringAsync();

                // Success codes other than 200 are logged here but still handled as success below.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    Logging.Write(string.Format("Response: [{0}]: [{1}]", response.IsSuccessStatusCode, response.StatusCode));
                }

                if (response.IsSuccessStatusCode == false)
                {
                    string errorContent = response.Content.ReadAsStringAsync().Result;

                    Logging.WriteLine();
                    Logging.WriteLine(errorContent, null, true, true, false, null);
                    // Error details are logged in full, and the partial list is returned.
                    break; // then exit the while loop
                }

                // Returns a MailFolderChildFoldersCollectionResponse deserialized from the JSON
                MailFolderChildFoldersCollectionResponse responseObject = await responseHandler.HandleResponse<MailFolderChildFoldersCollectionResponse>(response);

                // If the response holds folders, they are accumulated
                if (responseObject != null
                                    && responseObject.Value != null
                                    && responseObject.Value.Count > 0)
                {
                    folders.AddRange(responseObject.Value);
                }

                // If there is a link for more results, get it.
                url = (string)responseObject.NextLink;

                // A missing or empty next link means the last page has been read.
                if (string.IsNullOrEmpty(url))
                {
                    break; // then exit the while loop
                }
            }

            Logging.WriteLine(string.Format("~~~~~~Retrieved [{0}] Mail.Folder{1}", folders.Count, folders.Count == 1 ? "" : "s"), toConsole: true);

            return folders;
        }
        /// <summary>
        /// Returns the raw response body as a string, whatever the status code. The caller must
        /// tell a message body from an error payload.
        /// </summary>
        public async Task<string> GetMessageContent(string messageId)
        {
            // Summary: Get the mail content for a specified message ID

            string content = null;

            Logging.WriteLine("[" + messageId + "] ");

            ResponseHandler responseHandler = new ResponseHandler(new Serializer());
            // The single-message endpoint is a format string, and the message ID fills its {0}
            // placeholder.
            string url = string.Format(GetEndPointURL(graphAPIEndpoint_SingleMessageValue), messageId);

            var response = await GetHttpResponseWithToken(url);

            if (response == null)
                return null;

            content = await response.Content.ReadAsStringAsync();

            response = null;

            return content;
        }
        /// <summary>
        /// Writes each page of message IDs and dates to a JSON file instead of returning them. A
        /// non-empty url resumes from a saved next link. An empty url starts at the folder's first
        /// page.
        /// </summary>
        public async Task<MailFolderMessagesCollectionResponse> GetFolderMessagesAsync(string folderId, string inActCategory, bool isReceived, DateTimeOffset? receivedSince, bool plainTextBody, bool includeAttachments, string url)
        {
            // Summary: Get a list of (received or sent) mail messages in the specified Mail Folder.
            MailFolderMessagesCollectionResponse messages = null;

            Logging.Write("Attempting [GraphAPI.GetFolderMessagesAsync]");

            ResponseHandler responseHandler = new ResponseHandler(new Serializer());

            // Check for a previously determined URL (for example, if this is an initial - or a continuation - of a total download)
            if (string.IsNullOrEmpty(url) == true)
            {
                // The folder ID is put into the endpoint template before the base URL is added.
                url = GetEndPointURL(string.Format(graphAPIEndpoint_MessagesByFolder, folderId));
            }

            // Loop through the results until there are no more.
            while (true)
            {
                // The path is the same for every page of one folder and direction. Because the
                // file is opened in append mode, pages from this run and from earlier runs pile up
                // in one file.
                var path = string.Format(@"DataOut/GraphAPI_{0}_GetFolderMessages_{1}{2}.json",
                                            inActCategory,
                                            folderId,
                                            (isReceived ? "_IN" : "_OUT"));

                // Apply the OData Filter
                StringBuilder filter = new StringBuilder();
                // The page size is 50. Larger folders are read through repeated next links.
                filter.Append(string.Format("&$top={0}", 50));

                if (isReceived == true)
                {
                    // Only the ID, a date and the read flag are requested, so each page stays
                    // small. Received and sent mail use different date fields.
                    filter = filter.Append("&$select=id,receivedDateTime,isRead");
                }
                else
                {
                    filter = filter.Append("&$select=id,sentDateTime,isRead");
                }

                if (receivedSince != null)
                {
                    // 2022-01-01T00:00:00Z
                    DateTimeOffset earliest = (DateTimeOffset)receivedSince;

                    // A value of 2022-01-01 01:00 with a +01:00 offset gives
                    // "2022-01-01T00:00:00Z".
                    string odataDateFormat = string.Format("{0:yyyy-MM-ddTHH:mm:ssZ}", earliest.UtcDateTime);

                    filter = filter.Append(string.Format("&$filter=receivedDateTime ge {0}", odataDateFormat));
                }

                // Sent as the Prefer header of each page's request.
                string prefer = null;
                if (plainTextBody == true)
                {
                    // Defaults to HTML if not specified
                    // https://docs.microsoft.com/en-us/graph/api/resources/message?view=graph-rest-1.0#properties

                    prefer = "outlook.body-content-type='text'";
                }

                if (url.IndexOf('?') < 0) url += "?" + filter.ToString().Substring(1);

                var response = await GetHttpResponseWithToken(url, prefer: prefer);

                if (response == null)
                    break;

                Logging.Write(string.Format("Response: [{0}]: [{1}]", response.IsSuccessStatusCode, response.StatusCode));

                // Returns a MailFolderMessagesCollectionResponse deserialized from the JSON
                MailFolderMessagesCollectionResponse responseObject = await responseHandler.HandleResponse<MailFolderMessagesCollectionResponse>(response);

                // If the aggregate HTTP response was successful, the requested data is returned
                if (response.StatusCode == System.Net.HttpStatusCode.OK
                                    && responseObject != null
                                    && responseObject.Value != null
                                    && responseObject.Value.Count > 0)
                {
                    if (response.IsSuccessStatusCode == true)
                    {
                        string responseMessage = await response.Content.ReadAsStringAsync();
                    }

                    string firstReceived = "";
                    string lastReceived = "";

                    // Write to JSON file.
                    using (var writer = new StreamWriter(path: path, append: true))
                    {
                        // Each page is wrapped in these markers. The file therefore holds a series
                        // of JSON arrays rather than one JSON document, and readers must split on
                        // the markers.
                        writer.WriteLine("[Batch][StartProceed] (");

                        // Only the message list is serialized. Paging metadata is not written.
                        writer.WriteLine(System.Text.Json.JsonSerializer.Serialize(responseObject.Value));

                        writer.WriteLine(")[Batch][EndProceed]");
                    }

                    Logging.WriteLine(string.Format("Written: This (Batch) [{0}] First Accumulated: [{1}] Last Accumulated: [{2}] to File Path [{3}]",
                                                responseObject.Value.Count,
                                                firstReceived,
                                                lastReceived,
                                                path),
                                            toConsole: true);
                }
                else
                {
                    Logging.WriteLine(string.Format("Request failed."), toConsole: true);
                }

                // If there is a link for more results, get it.
                if (responseObject != null && responseObject.Value != null && responseObject.Value.Count > 0 && responseObject.NextLink != null)
                {
                    // The next request uses the service's next link in place of the folder
                    // endpoint.
                    url = (string)responseObject.NextLink;
                    Logging.Write(string.Format("Getting more results: Next Link has value."));
                }
                else
                {
                    // Value is cleared, so the caller gets the final page's metadata only. The
                    // messages themselves exist only in the JSON file.
                    if (responseObject != null) responseObject.Value = null;
                    messages = responseObject;
                    responseObject = null;

                    break;  // Exit while
                }
            }

            return messages;
        }
        #endregion
    }
}
