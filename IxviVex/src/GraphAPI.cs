using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Identity.Client;

namespace IxviVex
{
    public partial class GraphAPI
    {

        /// <summary>
        /// Builds one DELETE step for a batch request instead of calling the API directly, so many
        /// contact deletions can share one round trip; batchId must be unique within the batch it
        /// joins.
        /// </summary>
        public BatchStep NewBatchStep_DeleteContact(string batchId, Microsoft.Graph.Contact emailContact)
        {
            // Same path as Delete_Contact, so a batched delete and a direct delete target the same
            // mailbox contact.
            string urlPath_DeleteContact = BatchStepUrl(GetEndPointURL(this.graphAPIEndpoint_Contacts, true))
                                                     + @"/" + emailContact.Id;

            Dictionary<String, String> headers = null;
            headers = new Dictionary<String, String>();
            headers.Add("Content-Type", "application/json");
            headers.Add("HEADER_NAME", "HEADER_VALUE");

            BatchStep result = new BatchStep
            {
                id = batchId
            };
            
            result.method = "DELETE";
            result.url = urlPath_DeleteContact;
            result.headers = headers;
            // A DELETE carries no payload, so the body stays null.
            result.body = null;
            // With no dependsOn, this step does not wait on any other step in the batch.
            result.dependsOn = null;

            return result;
        }


        /// <summary>
        /// Calls the API to delete a given contact in Microsoft Graph
        /// </summary>
        /// <param name="emailContactId">
        /// A <see cref="System.String"/> representing the unique id of the email contact
        /// </param>
        /// <returns>
        /// A <see cref="System.Threading.Tasks.Task"/> representing the asynchronous operation
        /// </returns>
        public async System.Threading.Tasks.Task<bool> Delete_Contact(string emailContactId)
        {
            // Figure out the apiEndpoint
            string urlPath_DeleteContact = BatchStepUrl(GetEndPointURL(this.graphAPIEndpoint_Contacts, true))
                                                     + @"/" + emailContactId;

            // Now make the GraphAPI 'Delete' call
            HttpResponseMessage response = await GraphService.Make_API_Call(
              "DELETE",
              urlPath_DeleteContact,
              null,
              "application/json", MsGraphReturnObjectDebugMode.None);

            // Only the status is reported, so a failed delete returns false rather than throwing.
            return response.IsSuccessStatusCode;

        }


    }
}
