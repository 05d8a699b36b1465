/*
 * Wraps Microsoft Graph calls for one signed-in user's mailbox, Outlook categories and contacts.
 * Authenticate must run first, because it builds the shared graphClient field that every other
 * method calls through. The folder lookups return a MailFolder whose Id then feeds GetEmail or
 * GetEmailDelta. Those two methods, like GetContacts, follow server paging, collect each page and
 * hand every item to an optional callback. Name filters sent to the server double any single quote
 * so a name like O'Brien becomes the OData literal 'O''Brien'.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading.Tasks;

using Microsoft.Graph;
using Microsoft.Graph.Auth;

namespace IxviVex
{
    class Microsoft365
    {
        string tenantCommon = "common";
        string tenantOrganizations = "organizations";
        string tenantConsumers = "consumers";
        GraphServiceClient graphClient;

        /// <summary>
        /// Builds a public client application for the given client and tenant and wraps it in a
        /// username/password provider with the requested scopes. The result becomes the
        /// GraphServiceClient that all later calls reuse.
        /// </summary>
        public async Task<bool> Authenticate(string clientId, string tenantId, string[] scopes, string emailAddress, SecureString password)
        {
            var publicClientApplication = (Microsoft.Identity.Client.IPublicClientApplication)Microsoft.Identity.Client.PublicClientApplicationBuilder.Create(clientId).WithTenantId(tenantId).Build();

            var usernamePasswordProvider = new UsernamePasswordProvider(publicClientApplication, scopes);

            graphClient = new GraphServiceClient(usernamePasswordProvider);

            // Fetching the signed-in user forces token acquisition now, so a failed sign-in
            // surfaces as an exception from this call rather than as a false result. The returned
            // user object is not used.
            User me = await graphClient.Me.Request().WithUsernamePassword(emailAddress, password).GetAsync();
            return true;
        }

        /// <summary>
        /// Returns the Inbox itself when the name is Inbox, ignoring case; otherwise returns a
        /// direct child of the Inbox with that display name, or null if none matches.
        /// </summary>
        public async Task<MailFolder> GetEmailInboxSubfolder(string subfolderName)
        {
            MailFolder folder = null;
            MailFolder inbox = await graphClient.Me.MailFolders["Inbox"].Request().GetAsync();
            // subfolderName must not be null here, since Equals is called on it.
            if (subfolderName.Equals("Inbox", StringComparison.CurrentCultureIgnoreCase))
                return inbox;
            // The server filter already narrows children to the exact name; the loop below
            // re-checks each result with a culture-aware, case-insensitive comparison. It follows
            // NextPageRequest until a match is found or the pages run out.
            var childFolders = await graphClient.Me.MailFolders[inbox.Id].ChildFolders.Request()
                                .Filter("displayName eq '" + subfolderName?.Replace("'", "''") + "'").GetAsync();
            while (childFolders != null && childFolders.Count > 0)
            {
                var intern = childFolders.FirstOrDefault(x => x.DisplayName.Equals(subfolderName, StringComparison.CurrentCultureIgnoreCase));
                if (intern != null)
                {
                    folder = intern;
                    break;
                }
                if (childFolders.NextPageRequest != null)
                    childFolders = await childFolders.NextPageRequest.GetAsync();
                else
                    childFolders = null;
            }
            return folder;
        }

        /// <summary>
        /// Same search as GetEmailInboxSubfolder, but among the mailbox's top-level folders and
        /// with no Inbox shortcut; returns null when no folder matches.
        /// </summary>
        public async Task<MailFolder> GetEmailRootFolder(string folderName)
        {
            MailFolder folder = null;
            var rootFolders = await graphClient.Me.MailFolders.Request().Filter("displayName eq '" + folderName?.Replace("'", "''") + "'").GetAsync();
            while (rootFolders != null && rootFolders.Count > 0)
            {
                var intern = rootFolders.FirstOrDefault(x => ((string)x.DisplayName).Equals(folderName, StringComparison.CurrentCultureIgnoreCase));
                if (intern != null)
                {
                    folder = intern;
                    break;
                }
                if (rootFolders.NextPageRequest != null)
                    rootFolders = await rootFolders.NextPageRequest.GetAsync();
                else
                    rootFolders = null;
            }
            return folder;
        }

        /// <summary>
        /// Returns every message in the folder that does not yet carry inActCategory, oldest
        /// createdDateTime first, fetched 20 per page. Each page is also passed message by message
        /// to processingFunction, whose return value is ignored. The list is only complete after
        /// the last page has been read.
        /// </summary>
        public async Task<List<Message>> GetEmail(MailFolder mailFolder, Func<Message, bool> processingFunction, string inActCategory, bool plainTextBody = false)
        {
            List<Message> AllMessages = new List<Message>();
            // The filter excludes any message whose categories collection contains inActCategory,
            // with quotes in the name doubled.
            var deltaRequest = graphClient.Me.MailFolders[mailFolder.Id].Messages.Request()
                                .OrderBy("createdDateTime")
                                .Filter("not categories/any(c:c+eq+'" + inActCategory?.Replace("'", "''") + "')")
                                .Top(20);
            if (plainTextBody) deltaRequest.Headers.Add(new HeaderOption("Prefer", @"outlook.body-content-type='text'"));
            var allMessages = await deltaRequest.GetAsync();
            while (allMessages != null && allMessages.Count > 0)
            {
                if (allMessages.CurrentPage.Count > 0)
                {
                    Logging.WriteLine(string.Format("{0} number of messages was received.", allMessages.Count));
                    AllMessages.AddRange(allMessages.CurrentPage.ToList());
                }
                if (processingFunction != null)
                {
                    // Enumerating the page yields only its current page of messages, so each
                    // message reaches the callback once per page it appears on.
                    foreach (Message message in allMessages)
                    {
                        bool processed = processingFunction(message);
                    }
                }
                if (allMessages.NextPageRequest != null)
                {
                    if (plainTextBody) allMessages.NextPageRequest.Headers.Add(new HeaderOption("Prefer", @"outlook.body-content-type='text'"));
                    allMessages = await allMessages.NextPageRequest.GetAsync();
                }
                else
                    allMessages = null;
            }
            return AllMessages;
        }

        /// <summary>
        /// Pages through the folder's message delta, 20 per page, with no category filter. Pages
        /// are collected into a local list, but the method returns null, so callers receive
        /// messages only through processingFunction.
        /// </summary>
        public async Task<String> GetEmailDelta(MailFolder mailFolder, Func<Message, bool> processingFunction, bool plainTextBody = false)
        {
            List<Message> AllMessages = new List<Message>();
            var deltaRequest = graphClient.Me.MailFolders[mailFolder.Id].Messages.Delta().Request()
                                .OrderBy("createdDateTime")
                                .Top(20);
            if (plainTextBody) deltaRequest.Headers.Add(new HeaderOption("Prefer", @"outlook.body-content-type='text'"));
            var allMessages = await deltaRequest.GetAsync();
            while (allMessages != null && allMessages.Count > 0)
            {
                if (allMessages.CurrentPage.Count > 0)
                {
                    Logging.WriteLine(string.Format("{0} number of messages was received.", allMessages.Count));
                    AllMessages.AddRange(allMessages.CurrentPage.ToList());
                }
                if (processingFunction != null)
                {
                    foreach (Message message in allMessages)
                    {
                        bool processed = processingFunction(message);
                    }
                }
                // The loop ends on a page that has no next-page request.
                if (allMessages.NextPageRequest != null)
                {
                    if (plainTextBody) allMessages.NextPageRequest.Headers.Add(new HeaderOption("Prefer", @"outlook.body-content-type='text'"));
                    allMessages = await allMessages.NextPageRequest.GetAsync();
                }
                else
                    allMessages = null;
            }
            return null;
        }

        /// <summary>
        /// Looks up a master category by exact display name and returns the first match. When none
        /// exists and create is true, it adds the category with colour Preset7. Null is returned
        /// when the category is missing and create is false, or when creation fails.
        /// </summary>
        public async Task<OutlookCategory> GetOutlookCategory(string categoryName, bool create = true)
        {
            Logging.Write("Fetching Outlook category '" + categoryName + "'...");
            var masterCategories = await graphClient.Me.Outlook.MasterCategories.Request().Filter("displayName eq '" + categoryName?.Replace("'", "''") + "'").GetAsync();
            if (masterCategories != null && masterCategories.Count > 0)
            {
                Logging.WriteLine("Fetched.", false);
                return masterCategories[0];
            }
            else
            {
                Logging.WriteLine("Missing.", false);
                if (create)
                {
                    Logging.Write("Create Outlook Category '" + categoryName);
                    try
                    {
                        // For example, if the name is not found, this call creates it. An
                        // exception here is caught and logged, and the method falls through to
                        // return null.
                        var outlookCategory = await graphClient.Me.Outlook.MasterCategories.Request().AddAsync(new OutlookCategory { DisplayName = categoryName, Color = CategoryColor.Preset7 });

                        if (outlookCategory != null)
                        {
                            Logging.WriteLine("Created.");
                            return outlookCategory;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logging.WriteLine("Could not create Outlook Category.");
                        Logging.WriteLine(ex.Message);
                    }
                }

            }
            return null;
        }        

        /// <summary>
        /// Reads all of the user's contacts ordered by displayName, 100 per page, using the same
        /// collect-and-callback pattern as GetEmail. The callback's return value is ignored.
        /// </summary>
        public async Task<List<Contact>> GetContacts(Func<Contact, bool> processingFunction)
        {
            List<Contact> AllContacts = new List<Contact>();
            var deltaRequest = graphClient.Me.Contacts.Request().OrderBy("displayName")
                .Top(100);
            var allContacts = await deltaRequest.GetAsync();
            while (allContacts != null && allContacts.Count > 0)
            {
                if (allContacts.CurrentPage.Count > 0)
                {
                    Logging.WriteLine(string.Format("{0} number of messages was received.", allContacts.Count));
                    AllContacts.AddRange(allContacts.CurrentPage.ToList());
                }
                if (processingFunction != null)
                {
                    foreach (Contact contact in allContacts)
                    {
                        bool processed = processingFunction(contact);
                    }
                }
                if (allContacts.NextPageRequest != null)
                {
                    allContacts = await allContacts.NextPageRequest.GetAsync();
                }
                else
                    allContacts = null;
            }
            return AllContacts;
        }

        /// <summary>
        /// Adds one contact to the user's default contacts and returns the Contact object that
        /// AddAsync returns.
        /// </summary>
        public async Task<Contact> CreateContacts(Contact emailContact)
        {
            return await graphClient.Me.Contacts.Request().AddAsync(emailContact);
        }
    }
}
