/*
 * Reads mail folders, messages and message attachments from Graph. Each page is requested with a
 * token, and its results are collected until no next link remains. Child folders, messages and
 * attachments are parsed from raw JSON text, while root folders go through the Graph SDK response
 * handler. Every method here returns null, not a partial list, once any page request fails, so
 * callers must check for null before using the result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Threading.Tasks;
using System.Dynamic;
using System.Xml.Serialization;

using Act.Shared.Collections;
using System.Data.SqlTypes;
using Microsoft.Graph;
using Microsoft.Identity.Client;
using Microsoft.Graph.Auth;
using Newtonsoft.Json;

namespace IxviVex
{
    /// <summary>
    /// 
    /// http://www.quackit.com/json/tutorial/json_object_values.cfm
    /// 
    /// Outlook API docs:
    /// https://docs.microsoft.com/en-us/exchange/client-developer/exchange-web-services/how-to-get-an-item-by-id-with-ews-in-exchange
    /// https://www.howto-outlook.com/theoryarticles/ews-api-for-microsoft-exchange-office-365-part4.htm
    ///  
    /// 
    /// </summary>

    public partial class GraphAPI
    {
        /// <summary>
        /// 
        /// No need for child folders, inboxonly has child folders
        /// 
        /// </summary>
        /// <param name="parentFolderId"></param>
        /// <returns></returns>
        public async Task<List<Microsoft.Graph.MailFolder>> GetMailFolders(string parentFolderId)
        {
            List<Microsoft.Graph.MailFolder> collection = new List<Microsoft.Graph.MailFolder>();
            // Starts from the raw endpoint string, without passing it through GetEndPointURL as
            // GetChildFolders does.
            string url = string.Format(graphAPIEndpoint_ChildFolders, parentFolderId);

            while (true)
            {
                HttpResponseMessage rm = await GetHttpResponseWithToken(url);
                string response;

                if (rm.IsSuccessStatusCode)
                    response = await rm.Content.ReadAsStringAsync();
                else
                {
                    string error = await rm.Content.ReadAsStringAsync();
                    // A failed page discards the folders already gathered and returns null. The
                    // error body is read but not logged.
                    return null;
                }

                // Each page's JSON text is parsed through the collection type's constructor. A
                // null Value adds nothing.
                MailFolderChildFoldersCollectionResponse GraphResults = new MailFolderChildFoldersCollectionResponse(response);

                if (GraphResults.Value != null)
                    collection.AddRange(GraphResults.Value);

                // With page A carrying a NextLink and page B carrying none, two requests run and
                // the folders of both pages are returned.
                if (!string.IsNullOrWhiteSpace(GraphResults.NextLink))
                    url = GraphResults.NextLink;
                else
                     break;
            }

            return collection;
        }

        public async Task<List<Microsoft.Graph.MailFolder>> GetMailRootFolders()
        {
            List<Microsoft.Graph.MailFolder> collection = new List<Microsoft.Graph.MailFolder>();
            // The root-folder walk starts from the mail folders endpoint string as stored.
            string url = graphAPIEndpoint_MailFolders;

            while (true)
            {
                HttpResponseMessage rm = await GetHttpResponseWithToken(url);
                string response;

                if (rm.IsSuccessStatusCode)
                    response = await rm.Content.ReadAsStringAsync();
                else
                {
                    string error = await rm.Content.ReadAsStringAsync();
                    // As with child folders, a failure drops the earlier pages and gives null.
                    return null;
                }

                ResponseHandler respHandler = new ResponseHandler(new Serializer());
                // The SDK handler deserializes the HTTP response into the typed folder page.
                var response1 = await respHandler.HandleResponse<MailFolderCollectionResponse>(rm);

                if ((response1 != null) && response1.Value.Count > 0)
                    collection.AddRange(response1.Value);

                // Paging stops at the first page whose NextLink is blank.
                if (!string.IsNullOrWhiteSpace(response1.NextLink))
                    url = response1.NextLink;
                else
                    break;
            }

            return collection;
        }

        public async Task<List<Microsoft.Graph.Message>> GetMessages(string mailBoxID)
        {
            // The template gets mailBoxID as {0} and an empty string as {1}, so any path part that
            // {1} would add stays empty.
            string url = string.Format(graphAPIEndpoint_Get_Messages_InAnyMailFolder, mailBoxID, "");

            List<Microsoft.Graph.Message> messages = new List<Microsoft.Graph.Message>();
            string response;

            while (true)
            {
                // Unlike the other readers in this group, both flags are passed as true for
                // message requests.
                HttpResponseMessage rm = await GetHttpResponseWithToken(url, true, true);

                if (rm.IsSuccessStatusCode)
                    response = await rm.Content.ReadAsStringAsync();
                else
                {
                    string error = await rm.Content.ReadAsStringAsync();

                    // The error body is logged before null is returned, and the messages from
                    // pages already read are dropped.
                    Logging.WriteLine("Cought: " + error, true, false, false, false, false);

                    return null;
                }

                // Each page is parsed from its raw JSON text into the SDK message collection type.
                Microsoft.Graph.MessagesCollectionResponse MessageResults = new Microsoft.Graph.MessagesCollectionResponse(response);

                if (MessageResults.Value != null)
                    messages.AddRange(MessageResults.Value);

                // NextLink becomes the next request URL, and a blank value ends the loop.
                url = MessageResults.NextLink;

                if (string.IsNullOrWhiteSpace(url))
                    break;
            }

            return messages;
        }

        public async Task<List<Microsoft.Graph.MessageAttachment>> GetMessageAttachments(string mailBoxID, string messageId)
        {
            List<Microsoft.Graph.MessageAttachment> attachments = new List<Microsoft.Graph.MessageAttachment>();
            // mailBoxID and messageId fill the first two placeholders of the attachments template,
            // in that order.
            string url = string.Format(graphAPIEndpoint_MessageAttachments, mailBoxID, messageId);

            string response;

            while (true)
            {
                HttpResponseMessage rm = await GetHttpResponseWithToken(url);

                if (rm.IsSuccessStatusCode)
                    response = await rm.Content.ReadAsStringAsync();
                else
                {
                    string error = await rm.Content.ReadAsStringAsync();
                    // A failure returns null without logging, even if earlier pages of attachments
                    // were read.
                    return null;
                }

                Microsoft.Graph.MessageAttachmentsCollectionResponse attachmentResults = new Microsoft.Graph.MessageAttachmentsCollectionResponse(response);

                if (attachmentResults.Value != null)
                    attachments.AddRange(attachmentResults.Value);

                // Attachment pages chain through NextLink in the same way as messages until one
                // has no link.
                url = attachmentResults.NextLink;

                if (string.IsNullOrWhiteSpace(url))
                    break;
            }

            return attachments;
        }
    }         
}
