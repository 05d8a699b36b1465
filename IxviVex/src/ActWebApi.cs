using IxviVex.WebApi;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Xml.Linq;

namespace IxviVex
{
    public partial class ActWebApi
    {
        #region Properties
        private string ActUsername { get; set; }
        private string ActPassword { get; set; }
        private string ActDatabaseName { get; set; }
        public string BearerToken { get; set; }
        public DateTime? BearerTokenExpiry { get; set; }

        private string BaseUrl { get; set; }

        private string BaseEndPoint { get; set; }

        /// <summary>
        /// ACT! Db Web API Url for Attachments
        /// </summary>
        private string AttachmentEndPoint => "attachments/";


        /// <summary>
        /// ACT! Db Web API Url for Authorisation
        /// </summary>
        private string AuthoriseEndPoint => "AuthorizeUser/";

        /// <summary>
        /// ACT! Db Web API Url for Tasks
        /// </summary>
        private string TasksEndPoint => "tasks/";

        /// <summary>
        /// ACT! Db Web API Url for Contacts 
        /// </summary>
        private string ContactEndPoint => "contacts/";

        /// <summary>
        /// ACT! Db Web API Url for Notes 
        /// </summary>
        private string NotesEndPoint => "notes/";

        /// <summary>
        /// ACT! Db Web API Url for Documents
        /// </summary>
        private string DocumentsEndPoint => "documents/";

        /// <summary>
        /// ACT! Db Web API Url for Group
        /// </summary>
        private string GroupEndPoint => "groups/";

        /// <summary>
        /// ACT! Db Web API Url for Custom Tables
        /// </summary>
        private string CustomTableEndPoint => "customtables/";

        /// <summary>
        /// ACT! Db Web API Url for Associated Contacts
        /// </summary>
        private string AssociatedContactsEndPoint => "associatedcontacts/";

        /// <summary>
        /// ACT! Db Web API Url for Drop Down 
        /// </summary>
        private string DropDownEndPoint => "dropdowns/";

        /// <summary>
        /// ACT! Db Web API Url for Fields
        /// </summary>
        private string FieldEndPoint => "fields/";

        /// <summary>
        /// ACT! Db Web API Url for History
        /// </summary>
        private string HistoryEndPoint => "histories/";

        /// <summary>
        /// ACT! Db Web API Url for History Type
        /// </summary>
        private string HistoryTypeEndPoint => "types/";

        /// <summary>
        /// ACT! Db Web API Url for Users
        /// </summary>
        private string UserEndPoint => "users/";

        /// <summary>
        /// ACT! Db Web API Url for User Id
        /// </summary>
        private string MyRecordEndPoint => "myrecord";

        /// <summary>
        /// This is to request for edit since filtering
        /// </summary>
        private string EditSinceFilter => "edited ge {0}";
        private string SortByName => "sortByName";

        #endregion Properties

        private static int RetryCount;

        public ActWebApi(string baseUrl, string actDatabasename, string actUsername, string actPassword)
        {
            BaseUrl = baseUrl;
            // Database name and credentials are set only when CheckBaseUrl passes. Otherwise they
            // stay null and BaseUrl keeps the raw value.
            if (CheckBaseUrl(baseUrl, AuthoriseEndPoint))
            {
                ActDatabaseName = actDatabasename;
                if (LicenceRequired)
                {
                }
                else
                {
                    BaseEndPoint = "";
                }
                BaseUrl += $"{ActDatabaseName}/api/";
                ActUsername = actUsername;
                ActPassword = actPassword;
            }
        }
        #region Authorize Async

        public async Task<string> AuthoriseAsync(bool forceNew = false)
        {
            // A new sign-in happens only when forced, when no expiry is held, or when the expiry
            // has passed. Otherwise the cached token is reused and no request is sent.
            if (forceNew || BearerTokenExpiry == null || BearerTokenExpiry <= DateTime.Now)
            {
                System.Diagnostics.Debug.WriteLine($"Authorising: {ActUsername}");
                string result = String.Empty;
                ActUser user = new ActUser(ActUsername, ActPassword);
                HttpClient client;
                client = CreateNewClient(LicenceRequired);
                string json;
                // The authorisation URL is built from BaseUrl after the database suffix was added
                // in the constructor.
                var authResponse = await client.PostAsync(BaseUrl + AuthoriseEndPoint, CreatePostContent(user));
                json = await authResponse.Content.ReadAsStringAsync();
                // Could be unauthorised 401 so no need for Act! Exceptions as stack trace is useless
                if(!json.Contains("<!DOCTYPE html>"))
                {
                    // The body is a JSON string literal, so deserialising to string removes the
                    // surrounding quotes before the prefix check.
                    result = JsonConvert.DeserializeObject<string>(json).ToString();
                    if (result.StartsWith("Bearer "))
                    {
                        // "Bearer " is 7 characters long, so only the token text after the prefix
                        // is stored.
                        BearerToken = result.Substring(7);
                        // The token is treated as valid for 29 minutes from local sign-in time.
                        // For example, signing in at 10:00 reuses the token until 10:29, and the
                        // first call at or after 10:29 signs in again.
                        BearerTokenExpiry = DateTime.Now.AddMinutes(29);
                        result = "OK";
                    }
                    else
                    {
                        // Both token and expiry are cleared on failure, so the next call tries to
                        // sign in again instead of reusing a rejected token.
                        result = "Error: " + result;
                        BearerToken = null;
                        BearerTokenExpiry = null;
                    }
                }
                else
                {
                    result = "Error: " + "Unable to authenticate.";
                    BearerToken = null;
                    BearerTokenExpiry = null;
                }
                
                client.Dispose();
                return result;
            }
            else
            {
                // The "OK" result is what every caller compares against, so a cached token yields
                // the same answer as a fresh sign-in.
                return "OK";
            }
        }
        #endregion Authorize Async

        #region Contact Async Methods

        #region Delete Contact
        /// <summary>
        /// Deletes a Contact (Not a User) for the ContactId specified
        /// </summary>
        /// <param name="contactId"></param>
        /// <returns></returns>
        public async Task<bool> DeleteContactAsync(string contactId)
        {
            bool result = false;
            // check first if the contact still exists as it could already be deleted in Act!
            var contact = await GetContactAsync(contactId);
            // A contact that the lookup cannot find is not deleted and the method returns false
            // without sending a DELETE.
            if (contact != null)
            {
                if (await AuthoriseAsync() == "OK")
                {
                    HttpClient client;
                    HttpResponseMessage responseMessage;
                    System.Diagnostics.Debug.WriteLine($"Deleting contact id: {contactId}");
                    client = CreateNewClient();

                    responseMessage = await client.DeleteAsync(BuildContactUri(contactId));

                    // Only 204 NoContent counts as success. Any other status, including other 2xx
                    // codes, leads to the retries below.
                    if (responseMessage.StatusCode == HttpStatusCode.NoContent)
                    {
                        // A successful call should return 204 NoContent
                        result = true;
                    }
                    else
                    {
                        // This gives three further attempts after the first, so at most four
                        // DELETE requests for one contact. RetryCount is static and so shared by
                        // all instances.
                        RetryCount = 3;
                        while (RetryCount > 0)
                        {

                            System.Diagnostics.Debug.WriteLine($"Deleting contact id (retry {RetryCount}): {contactId}");

                            responseMessage = await client.DeleteAsync(BuildContactUri(contactId));

                            if (responseMessage.StatusCode == HttpStatusCode.NoContent)
                            {
                                // A successful call should return 204 NoContent
                                result = true;
                                break; // No more retries
                            }
                            else
                            {
                                // Try again
                                RetryCount--;
                            }
                        }
                    }

                    client.Dispose();
                }
            }
            return result;
        }
        #endregion

        public async Task<List<Contact>> GetContactsAsync(DateTime? editedSince = null)
        {
            List<Contact> result = new List<Contact>();
            System.Diagnostics.Debug.WriteLine($"Retrieving contacts edited after: {editedSince}");
            // A null editedSince gives an empty filter, so the request becomes "contacts/?" with
            // no filter.
            result = await GetContactsAsync(editedSince.HasValue ? "$filter=" + Uri.EscapeDataString(string.Format(EditSinceFilter, editedSince.Value.ToString("s"))) : "");

            return result;
        }

        /// <summary>
        /// Returns a list of Contacts from Act!Db
        /// Just returns Guid Contact Id's
        /// ONLY returns First Page!!! Latest 50 records from DB, by date Edited
        /// </summary>
        /// <returns>List of Contact Id's</returns>
        public async Task<List<Contact>> GetContactsAsync(string Filter)
        {
            List<Contact> result = new List<Contact>();
            HttpClient client;
            // if not already authorised - Authorise now
            if (await AuthoriseAsync() == "OK")
            {
                var logger = string.Concat("Retrieving contacts edited since: ", Filter);

                System.Diagnostics.Debug.WriteLine(logger);

                System.IO.Directory.CreateDirectory(@"C:\temp");
                using System.IO.StreamWriter ixviVexLogger = new System.IO.StreamWriter(@"C:\temp\IxviVexLogger.txt");
                ixviVexLogger.AutoFlush = true;
                ixviVexLogger.WriteLine(logger);
                ixviVexLogger.WriteLine(string.Concat(@"ActWebApi GetContactsAsync set BearerToken"));
                ixviVexLogger.WriteLine(string.Concat("System.Net.ServicePointManager.SecurityProtocol: ", System.Net.ServicePointManager.SecurityProtocol));

                if (BearerToken == null)
                {
                    string authoriseToken;
                    authoriseToken = await AuthoriseAsync();
                    ixviVexLogger.WriteLine(string.Concat("Authorised Token = ", authoriseToken));
                    ixviVexLogger.WriteLine(string.Concat("Token present = ", BearerToken != null));
                }
                else
                {
                    ixviVexLogger.WriteLine(string.Concat("Token present = ", BearerToken != null));

                    int expirysecs;

                    // This branch is reached only with a token present, and the shown sign-in code
                    // always sets an expiry together with the token, so the cast has a value. A
                    // negative count means the token has expired.
                    expirysecs = (Int32)((TimeSpan)(BearerTokenExpiry - DateTime.Now)).TotalSeconds;

                    ixviVexLogger.WriteLine(string.Concat("Token Seconds to Expiry = ", expirysecs));

                    if (expirysecs < 0)
                    {
                        string authoriseToken;
                        authoriseToken = await AuthoriseAsync();

                        ixviVexLogger.WriteLine(string.Concat("Authorised Token = ", authoriseToken));
                        ixviVexLogger.WriteLine(string.Concat("Token present = ", BearerToken != null));
                    }
                }

                ixviVexLogger.WriteLine(string.Concat("Creating the HTTP client"));
                client = CreateNewClient();
                HttpResponseMessage responseMessage;
                // we need to be able to link to the AttachmentEndPoint
                ixviVexLogger.WriteLine(string.Concat("Getting responseMessage"));
                responseMessage = await client.GetAsync(BaseUrl + ContactEndPoint + '?' + Filter);

                var json = await client.GetStringAsync(BaseUrl + ContactEndPoint + '?' + Filter);
                // The service may answer in two shapes. A JSON array maps straight to contacts.
                // Anything else is converted to XML under "Root", and each "Value" element becomes
                // a contact whose Key is the id and whose first nested Value is the name.
                if (IsJson(json))
                {
                    result = JsonConvert.DeserializeObject<List<Contact>>(json);
                }
                else
                {
                    var xml = JsonConvert.DeserializeXNode(json, "Root");

                    // Guid.Parse throws when a Key is not a GUID, and a "Value" element with no
                    // nested Value throws on the cast result, so one bad entry fails the whole
                    // call.
                    result = xml.Descendants("Value").Select(x => new Contact
                    {
                        ContactId = Guid.Parse((string)x.Element("Key")),
                        Name = ((XElement)x.Descendants("Value").FirstOrDefault()).Value
                    }).ToList();
                }

                client.Dispose();
            }
            return result;
        }
        #region update contact
        /// <summary>
        /// *** Unreliable endpoint - not fully implemented yet PATCH
        /// *** JsonConvert on return does not say fully ActPatch, just post
        /// Updates an existing Contact
        /// </summary>
        /// <returns>The Updated Contact if successful. Or a HTTP Error Response if failed</returns>
        /// <param name="EditedContact">Edited contact.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async Task<Contact> UpdateContactAsync(Contact EditedContact)
        {
            Contact result;
            HttpClient client;
            client = CreateNewClient();
            result = null;

            System.IO.Directory.CreateDirectory(@"C:\temp");
            using System.IO.StreamWriter ixviVexLogger = new System.IO.StreamWriter(@"C:\temp\IxviVexLogger.txt");

            System.Diagnostics.Debug.WriteLine($"Updating contact id: {EditedContact.ContactId}");
            var updateUri = BuildUpdateUri(ContactEndPoint, EditedContact.ContactId.ToString());
            ixviVexLogger.WriteLine("update URI: " + updateUri);

            var logger = BuildPostUri(ContactEndPoint);
            System.Diagnostics.Debug.WriteLine($"logger= {logger}");
            // The edited contact is sent by POST to the contact's own URI.
            var responseMessage = await client.PostAsync(updateUri, CreatePostContent(EditedContact));
            ixviVexLogger.WriteLine("ResponseStatusCode: " + responseMessage.StatusCode);

            string rsp;

            // With no content the result stays null, the same as when the body does not
            // deserialise.
            if (responseMessage.Content != null)
            {
                rsp = await responseMessage.Content.ReadAsStringAsync();
                ixviVexLogger.WriteLine("ResponseContent: " + rsp);

                result = JsonConvert.DeserializeObject<Contact>(rsp);

                if (result == null)
                {
                    System.Diagnostics.Debug.WriteLine($"JsonConvert returned null.");
                    ixviVexLogger.WriteLine("JSON response not valid (null).");
                }
                else
                {
                    ixviVexLogger.WriteLine("JSON response is valid and has been updated.");
                    System.Diagnostics.Debug.WriteLine($"JsonConvert completed successfully.");
                }
            }
            else
            {
                ixviVexLogger.WriteLine("Update " + EditedContact.ContactId.ToString() + " : FAILED.");
                System.Diagnostics.Debug.WriteLine($"JsonConvert failed.");
            }

            return result;
        }
        #endregion update contact

        #region Get Contacts by Group

        /// <summary>
        /// Return all Groups in ActDB
        /// </summary>
        /// <returns>The Groups.</returns>
        /// <param name="editedSince">Returns all if null.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async Task<List<Group>> GetGroupsAsync(DateTime? editedSince = null)
        {
            List<Group> result;
            // A null editedSince becomes an empty filter, so all groups are requested.
            result = await GetGroupsAsync(editedSince.HasValue ? string.Format(EditSinceFilter, editedSince.Value.ToString("s")) : "");

            return result;
        }

        #endregion

        /// <summary>
        /// Return all contacts in a group
        /// </summary>
        /// <returns>The Group Contacts Async.</returns>
        /// <param name="GroupId">Group Identifier.</param>
        /// <param name="filter">e.g.(executingUserId='f19ccb8d-d966-446f-8e64-dc99ade8b2b5')</param>
        /// <param name="select">e.g.("ContactID,Name,Company,Location")</param>
        /// <param name="startIndex">Start record index (default: 0) <example>100</example></param>
        /// <param name="pageSize">Size of page (default: 50) <example>50</example></param>
        public async Task<List<Contact>> GetGroupContactsAsync(string groupId, string filter = null, string select = null, int startIndex = 0, int pageSize = 50)
        {
            List<Contact> result = new List<Contact>();
            HttpClient client;
            if (await AuthoriseAsync() == "OK")
            {

                // The query starts with "?&" and already carries sortByName=false. A second
                // sortByName=true is appended at the end, so the parameter appears twice.
                var contactsOrder = string.Concat($"{GroupEndPoint}{groupId}/contacts?&sortByName=false");

                if (string.IsNullOrEmpty(filter) == false)
                {
                    contactsOrder = contactsOrder + "&filter=" + filter;
                }

                if (string.IsNullOrEmpty(select) == false)
                {
                    contactsOrder = contactsOrder + "&select=" + select;
                }

                // A startIndex of 0 or less is left out of the query, so the server default
                // applies.
                if (startIndex > 0)
                {
                    contactsOrder = contactsOrder + "&startIndex=" + startIndex.ToString();
                }

                // A pageSize of 0 or less is left out as well, and the server default applies.
                if (pageSize > 0)
                {
                    contactsOrder = contactsOrder + "&pageSize=" + pageSize.ToString();
                }

                contactsOrder = contactsOrder + "&sortByName=true";

                client = CreateNewClient();
                var response = await client.GetStringAsync(BaseUrl + contactsOrder);
                List<string> contactIds = JsonConvert.DeserializeObject<List<string>>(response);
                // Each returned entry keeps the text between the first pair of single quotes after
                // its first ':'. An entry without a ':' or a quote after it throws
                // IndexOutOfRangeException.
                for (int k = 0; k < contactIds.Count; k++)
                {
                    // workaround to sort by Name 
                    contactIds[k] = contactIds[k].Split(':')[1].Split('\'')[1];
                }

                // Ids are fetched in batches of 3, each batch joined with "', '" and passed as the
                // filter of GetContactsAsync. For example, 7 ids give requests for 3, 3 and 1 ids.
                int n = 3;
                for (int i = 0; i < contactIds.Count; i += n)
                {
                    // Make sure we don't crash with out of bounds
                    var length = Math.Min(contactIds.Count - i, n);

                    // helper way to return smaller lists package.
                    var tmpIds = contactIds.ToList().GetRange(i, length);

                    // We'd better double check that it's not 0 or _less_!
                    if (tmpIds.Count > 0)
                    {
                        // Shorthand to add all the contacts
                        result.AddRange(await GetContactsAsync(string.Join("', '", tmpIds.ToArray())));
                    }
                }

                client.Dispose();
            }



            return result;
        }
        #region Get History
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async Task<List<History>> GetContactHistoriesAsync(string contactId, string filter, int pageSize = 50)
        {
            List<History> result = new List<History>();
            System.Diagnostics.Debug.WriteLine($"Returning histories where {filter} for contact id: {contactId}");
            // Page numbers start at 0. The loop stops only on a null or empty page, so a service
            // that keeps returning data never ends the loop.
            var itemCounter = 0;
            while (true)
            {
                // The literal text "undefined" is sent for orderBy and select.
                var resultPage = await GetContactHistoriesSinglePageAsync(contactId, filter, "undefined", "undefined", pageSize, itemCounter);
                if (resultPage == null || resultPage.Count == 0)
                {
                    break;
                }
                // Pages are appended in request order, so the result keeps the page order of the
                // service.
                result = result.Concat(resultPage).ToList();
                itemCounter = itemCounter + 1;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public async Task<List<History>> GetContactDocumentSinglePageAsync(string contactId, string filter, string orderBy, string select, int pageSize, int requestPage)
        {
            List<History> result = new List<History>();
            if (await AuthoriseAsync() == "OK")
            {
                var client = CreateNewClient();
                // The contact's documents are read as History items.
                var histories = await client.GetStringAsync(BuildRetrieveUri($"{ContactEndPoint}{contactId}/{DocumentsEndPoint}", WebUtility.UrlEncode($"{filter}"), orderBy, select, pageSize, requestPage));
                client.Dispose();
                result = JsonConvert.DeserializeObject<List<History>>(histories);
            }
            return result;
        }

        #endregion Get History

        #endregion
    }
}
