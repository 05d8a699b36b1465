using Act.Shared.Collections;
using Microsoft.Exchange.WebServices.Autodiscover;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.ExceptionServices;

namespace IxviVex.EWS
{
    internal class EWSAPI
    {
        public int EWSITEMSPAGESIZE = 1000;
        public int EWSFOLDERSPAGESIZE = 1000;

        public bool usingEws2010 = false;

        public EWSAPI(string email, string password, string ewsURL = null, bool ews2010 = false, bool useDefaultCredentials = false, int? pageSize = 1000)
        {
            usingEws2010 = ews2010;

            service = new ExchangeService((ews2010 ?
                ExchangeVersion.Exchange2010 :
                ExchangeVersion.Exchange2013));

            // A pageSize of null keeps the default 1000; the folder page size is never changed
            // here.
            if (pageSize.HasValue)
                EWSITEMSPAGESIZE = (int)pageSize.Value;

            string password_Username = null;
            string password_Domain = null;
            if (email.Contains("\\"))
            {
                string[] emailSections = email.Split(new char[] { '\\' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (emailSections.Length > 1)
                {
                    password_Domain = emailSections[0];
                    password_Username = emailSections[1];
                }
            }

            if (useDefaultCredentials)
            {
                service.UseDefaultCredentials = true;
                Logging.WriteLine("Using default credentials for EWS", null, true);
            }
            else
            {
                // Only set on the explicit credential path; with default credentials
                // currentUsername stays null.
                currentUsername = email;

                // Create the credential.
                service.Credentials = (password_Username == null ? new WebCredentials(email, password) : new WebCredentials(password_Username, password, password_Domain));
                service.UseDefaultCredentials = false;
            }

            // Autodiscover is given the login text without any domain prefix.
            if (string.IsNullOrWhiteSpace(ewsURL))
            {
                // Redirect for EWS using AutoDiscover
                Logging.WriteLine("Using autodiscover service to get EWS URL ... ");
                // Autodiscover follows a redirect only when the callback below accepts it.
                service.AutodiscoverUrl(password_Username ?? email, RedirectionUrlValidationCallBack);
            }
            else
                service.Url = new Uri(ewsURL);

            if (password_Username != null)
                Logging.WriteLine("EWS connection initialised for account (alt. credentials) '" + password_Domain + "\\" + password_Username);
            else
                Logging.WriteLine("EWS connection initialised for account '" + email);
        }

        public ExchangeService service { get; set; }
        public string currentUsername { get; set; }

        /// <summary>
        /// Creates a new folder as a child of the specified folder.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="parentFolderId"></param>
        /// <returns></returns>
        public Folder CreateFolder(string folderName, FolderId parentFolderId)
        {
            Folder folder = new Folder(service);
            folder.DisplayName = folderName;
            // IPF.Note makes the new folder a mail folder.
            folder.FolderClass = "IPF.Note";

            folder.Save(parentFolderId);

            return folder;
        }

        /// <summary>
        /// Creates a new folder as a child of the specified well known folder.
        /// </summary>
        /// <param name="folderName"></param>
        /// <param name="parentFolder"></param>
        /// <returns></returns>
        public Folder CreateFolder(string folderName, WellKnownFolderName parentFolder)
        {
            Folder folder = new Folder(service);
            folder.DisplayName = folderName;
            folder.FolderClass = "IPF.Note";
            folder.Save(parentFolder);

            return folder;
        }

        /// <summary>
        /// Returns the folder for the specified well known folder name; e.g. WellKnownFolderName.Inbox that is the 
        /// main Inbox for a mailbox.
        /// </summary>
        /// <param name="folderName"></param>
        /// <returns></returns>
        public Folder GetFolder(WellKnownFolderName folderName)
        {
            Folder folder;
            // TLS 1.2 is set process-wide before each bind, so every connection opened afterwards
            // in the process uses it.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            folder = Folder.Bind(service, folderName);
            return folder;
        }

        /// <summary>
        /// Returns the folder in the mailbox that has the specified folder id.
        /// </summary>
        /// <param name="folderId"></param>
        /// <returns></returns>
        public Folder GetFolder(FolderId folderId)
        {
            Folder folder;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            Logging.WriteLine(string.Format("Getting folder by folder Id = {0}", folderId));

            folder = Folder.Bind(service, folderId);

            return folder;
        }

        /// <summary>
        /// Returns the folder at the specified path; the first path segment selects a well known folder (Inbox, 
        /// DeletedItems, SentItems) or otherwise the mailbox root, and each further segment is searched for by name 
        /// below the previous one.
        /// </summary>
        /// <param name="folderPath"></param>
        /// <returns></returns>
        public Folder GetFolder_ByName(string folderPath)
        {
            string[] folder = null;
            bool folderAtRootLevel;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            folder = folderPath.Split(new char[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);

            Folder results = null;
            // An empty path or one made only of separators gives no segments, and null is
            // returned.
            if (folder != null && folder.Length > 0)
            {
                FolderId folderId = new FolderId(GetWellKnownFolder(folder[0], out folderAtRootLevel));
                Logging.Write(string.Format("Binding {0}", folderId), false, false, false);
                results = Folder.Bind(service, folderId);

                // A folder below the mailbox root is searched for from the first path segment, a well known folder from the second.
                for (int i = (folderAtRootLevel ? 0 : 1); i < folder.Length; i++)
                {
                    // One result per level is enough because the first folder with a matching
                    // display name at that level is taken.
                    FolderView view = new FolderView(1);

                    SearchFilter.IsEqualTo filter = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, folder[i]);

                    FindFoldersResults searchResult = service.FindFolders(results.Id, filter, view);
                    if (searchResult.TotalCount > 0)
                    {
                        foreach (Folder f in searchResult.Folders)
                        {
                            results = f;

                            Logging.Write(f.DisplayName + "\\", false, false, false);
                        }
                    }
                    else
                        throw new Exception("Cannot find sub-folder '" + folder[i] + "' for folder path '" + folderPath + "'");
                }
            }

            return results;
        }

        /// <summary>
        /// Names are compared without regard to case; any other name selects Root and sets
        /// folderAtRootLevel so the caller searches for it.
        /// </summary>
        private WellKnownFolderName GetWellKnownFolder(string folderName, out bool folderAtRootLevel)
        {
            WellKnownFolderName parentFolder;
            folderAtRootLevel = false;

            if (folderName.Equals("Inbox", StringComparison.OrdinalIgnoreCase))
            {
                parentFolder = WellKnownFolderName.Inbox;
            }
            else if (folderName.Equals("DeletedItems", StringComparison.OrdinalIgnoreCase))
            {
                parentFolder = WellKnownFolderName.DeletedItems;
            }
            else if (folderName.Equals("SentItems", StringComparison.OrdinalIgnoreCase))
            {
                parentFolder = WellKnownFolderName.SentItems;
            }
            else
            {
                folderAtRootLevel = true;
                parentFolder = WellKnownFolderName.Root;
            }
            
            return parentFolder;
        }

        /// <summary>
        /// Returns a list of subfolders to a specified parent folder. Worth noting EWS won't allow you to find or bind deeper than 
        /// to any special, hidden managed folder 'child' folders, e.g. no subfolders to managed folders like 'Deleted Items', 
        /// 'Drafts', 'Inbox', 'Journal' 'Junk Email', 'Outbox', 'Recoverable Items' etc.
        /// </summary>
        /// <param name="parentFolder"></param>
        /// <param name="topLevelOnly"></param>
        /// <returns></returns>
        public List<Folder> GetSubFolders(Folder parentFolder, bool topLevelOnly = true)
        {
            List<Folder> folders = new List<Folder>();

            FolderView folderView = new FolderView(EWSFOLDERSPAGESIZE);
            folderView.Traversal = (topLevelOnly ? FolderTraversal.Shallow : FolderTraversal.Deep);

            FindFoldersResults searchResult;
            do
            { 
                // The same view is reused and its Offset moved forward, so each call fetches the
                // next page.
                searchResult = parentFolder.FindFolders(folderView);

                if (searchResult.Folders != null && searchResult.Folders.Count > 0)
                    folders.AddRange(searchResult.Folders);

                // Logs the count even for an empty page.
                Logging.WriteLine(string.Format("{0} Folders returned and added to a total of {1} (next page offset is {2}).",
                    searchResult.Folders.Count,
                    folders.Count,
                    searchResult.NextPageOffset));

                if (searchResult.NextPageOffset.HasValue)
                    folderView.Offset = searchResult.NextPageOffset.Value;

            } while (searchResult.MoreAvailable && searchResult.NextPageOffset.HasValue);

            return folders;
        }

        /// <summary>
        /// Prepares a folder view of up to the specified number of folders that loads the display name and the 
        /// hidden attribute of each folder.
        /// </summary>
        /// <param name="maxFolders"></param>
        public void GetFolderHierarchy(int maxFolders = 100)
        {
            FolderView view = new FolderView(maxFolders);

            ExtendedPropertyDefinition extendedPropertyDefinition = new ExtendedPropertyDefinition(0x10F4, MapiPropertyType.Boolean);
            // The view loads only the id, the display name and the extended property 0x10F4, but
            // it is not returned or used to fetch folders.
            PropertySet findPropertySet = new PropertySet(BasePropertySet.IdOnly, FolderSchema.DisplayName, extendedPropertyDefinition);
            view.PropertySet = findPropertySet;
        }

        /// <summary>
        /// Retrieves the categories user configuration for a mailbox.
        /// 
        /// The categories configuration is associated with a root Calendar folder; for shared/delegated access 
        /// it is automatically created for the owner of a mailbox.
        /// </summary>
        /// <param name="mailbox"></param>
        /// <returns></returns>
        public UserConfiguration GetCategoriesUserConfiguration(Mailbox mailbox)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            UserConfiguration userConfig;

            // The category list is stored on the Calendar folder of the given mailbox, so the
            // binding goes through that folder.
            FolderId root = new FolderId(WellKnownFolderName.Calendar, mailbox);
            Folder folder = Folder.Bind(service, root);

            userConfig = UserConfiguration.Bind(service, "CategoryList", folder.Id, UserConfigurationProperties.All);

            return userConfig;
        }

        // UserConfiguration uses a schema which is the Category Master List that can be serialized into 
        // - The user configuration XmlData element user configuration object that holds the list of known 
        // categories, i.e. the default/master categories (as they can be temporarily added maybe for an item), 
        // where each category has an identifier, name and colour.
        // - The categories in use by Items (in folders) only hold the category name in an ItemSchema.Categories 
        // StringList property of the item itself. For Contacts you can also use an extended property to retrieve
        // the categories in use.

        /// <summary>
        /// Retrieves the list of categories for a mailbox.
        /// </summary>
        /// <param name="userConfig"></param>
        /// <returns></returns>
        public Microsoft.Exchange.UserConfiguration.MasterCategoryList GetCategoryList(UserConfiguration userConfig)
        {
            Microsoft.Exchange.UserConfiguration.MasterCategoryList masterCategoryList;

            MemoryStream xmlStream = new MemoryStream(userConfig.XmlData);

            StreamReader xmlReader = new StreamReader(xmlStream);

            string xmlText = xmlReader.ReadToEnd();
            // Writes a copy of the raw XML to the desktop each time, overwriting any earlier copy.
            File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) + @"\CategoryList.xml", xmlText);

            // The reader has already consumed the stream, so it is rewound and the reader's buffer
            // dropped before the list is loaded from the start.
            xmlStream.Position = 0;
            xmlReader.DiscardBufferedData();

            masterCategoryList = Microsoft.Exchange.UserConfiguration.MasterCategoryList.Load(xmlReader);

            return masterCategoryList;
        }

        public bool CategoryExists(Microsoft.Exchange.UserConfiguration.MasterCategoryList masterCategoryList, string categoryName)
        {
            // Matching uses the current culture and ignores case, so "Sales" and "sales" count as
            // the same category.
            Microsoft.Exchange.UserConfiguration.Category category = masterCategoryList.Categories.FirstOrDefault(x => x.Name.Equals(categoryName, StringComparison.CurrentCultureIgnoreCase));
            return (category != null);
        }

        public void AddCategory(ref Microsoft.Exchange.UserConfiguration.MasterCategoryList masterCategoryList, string categoryName, Microsoft.Exchange.UserConfiguration.CategoryColor categoryColour)
        {
            System.Collections.Generic.List<Microsoft.Exchange.UserConfiguration.Category> catrgoriesList = masterCategoryList.Categories;

            // Create new category to hold in the master category list
            Microsoft.Exchange.UserConfiguration.Category category = new Microsoft.Exchange.UserConfiguration.Category();
            category.Color = categoryColour;
            category.Name = categoryName;
            // Each added category gets a new Guid; adding a name twice gives two entries with
            // different ids.
            category.Id = Guid.NewGuid();
            catrgoriesList.Add(category);
        }

        public void UpdateCategories(ref Microsoft.Exchange.UserConfiguration.MasterCategoryList masterCategoryList, UserConfiguration userConfig)
        {
            MemoryStream xmlUpdStream = new MemoryStream();

            StreamWriter xmlWriterUpdated = new StreamWriter(xmlUpdStream);

            // The writer is not flushed before ToArray, so the bytes taken depend on what Save
            // leaves in the writer's buffer.
            masterCategoryList.Save(xmlWriterUpdated);

            userConfig.XmlData = xmlUpdStream.ToArray();

            // Sends the new XML to the server; without this only the local list changes.
            userConfig.Update();
        }

        /// <summary>
        /// Performs a search for all items in the folder returning a collection of item Ids to process. 
        /// 
        /// Items are filtered out when they carry all of the stated categories, and filtered in from the stated 
        /// sent or received date onwards. Note that a Find against ItemSchema.Subject is case sensitive, while a 
        /// Find against the DateTimeReceived/Sent properties performs reasonably well and so does the bulk of 
        /// the filtering.
        /// </summary>
        /// <param name="searchFolder"></param>
        /// <param name="filterNotCategories"></param>
        /// <param name="filterSinceDate"></param>
        /// <param name="ignoreCategories"></param>
        /// <param name="isSentDate"></param>
        /// <returns></returns>
        public Collection<ItemId> GetItemIds(Folder searchFolder, string[] filterNotCategories, DateTimeOffset? filterSinceDate, bool ignoreCategories, bool isSentDate = false)
        {
            Collection<ItemId> itemIds = new Collection<ItemId>();

            // Search filter list for the categories to exclude
            List<SearchFilter> listOfFilters = new List<SearchFilter>();
            if (filterNotCategories != null && filterNotCategories.Length > 0)
            {
                foreach (string filterOutCategory in filterNotCategories)
                    listOfFilters.Add(new SearchFilter.IsEqualTo(ItemSchema.Categories, filterOutCategory));
            }
            
            SearchFilter notCategories = null;
            // Not(And(...)) drops only items that carry every listed category; an item with just
            // one of them still matches. A single category is wrapped directly, without a
            // collection.
            if (listOfFilters.Count > 0)
                notCategories = new SearchFilter.Not(listOfFilters.Count > 1 ? new SearchFilter.SearchFilterCollection(LogicalOperator.And, listOfFilters.ToArray()) : listOfFilters[0]);

            SearchFilter sinceDateFilter = null;
            if (filterSinceDate.HasValue)
            {
                if(isSentDate)
                    sinceDateFilter = new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeSent, filterSinceDate.Value.UtcDateTime);
                else
                    sinceDateFilter = new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeReceived, filterSinceDate.Value.UtcDateTime);
            }

            SearchFilter filter = null;
            // A null filter is passed on as is when neither categories nor a date were given, so
            // the search takes every item in the folder.
            if (notCategories != null && sinceDateFilter != null)
                filter = new SearchFilter.SearchFilterCollection(LogicalOperator.And, new SearchFilter[] { notCategories, sinceDateFilter });
            else if (notCategories != null)
                filter = notCategories;
            else if (sinceDateFilter != null)
                filter = sinceDateFilter;

            ItemView view = new ItemView(100);
            view.PropertySet = new PropertySet(BasePropertySet.IdOnly);
            view.OrderBy.Add(ItemSchema.DateTimeReceived, SortDirection.Ascending);

            // Each pass starts at the offset the previous page reported; the first pass keeps
            // offset 0 because results is still null.
            FindItemsResults<Item> results = null;
            do
            {
                if (results != null && results.NextPageOffset.HasValue)
                    view.Offset = results.NextPageOffset.Value;

                results = searchFolder.FindItems(filter, view);

                if (results.Count() > 0)
                {
                    foreach (Item item in results.Items)
                        itemIds.Add(item.Id);
                }
            }
            while (results.MoreAvailable);

            return itemIds;
        }

        public SearchFilter InitialiseSearch(string[] filterNotCategories, DateTimeOffset? filterSinceDate, bool ignoreCategories, bool isSentDate, bool reprocessMessages, out ItemView resultsView)
        {
            // Search filter list for the categories to exclude
            List<SearchFilter> listOfFilters = new List<SearchFilter>();
            if (filterNotCategories != null && filterNotCategories.Length > 0)
            {
                foreach (string filterOutCategory in filterNotCategories)
                    listOfFilters.Add(new SearchFilter.IsEqualTo(ItemSchema.Categories, filterOutCategory));
            }

            SearchFilter notCategories = null;
            // When messages are being reprocessed the category exclusion is dropped, so only the
            // date filter, if any, applies.
            if (!reprocessMessages && listOfFilters.Count > 0)
                notCategories = new SearchFilter.Not(listOfFilters.Count > 1 ? new SearchFilter.SearchFilterCollection(LogicalOperator.And, listOfFilters.ToArray()) : listOfFilters[0]);

            SearchFilter sinceDateFilter = null;
            if (filterSinceDate.HasValue)
            {
                if (isSentDate)
                    sinceDateFilter = new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeSent, filterSinceDate.Value.UtcDateTime);
                else
                    sinceDateFilter = new SearchFilter.IsGreaterThanOrEqualTo(ItemSchema.DateTimeReceived, filterSinceDate.Value.UtcDateTime);
            }

            SearchFilter filter = null;
            if (notCategories != null && sinceDateFilter != null)
                filter = new SearchFilter.SearchFilterCollection(LogicalOperator.And, new SearchFilter[] { notCategories, sinceDateFilter });
            else if (notCategories != null)
                filter = notCategories;
            else if (sinceDateFilter != null)
                filter = sinceDateFilter;

            // Page size comes from the constructor's pageSize, 1000 unless given.
            resultsView = new ItemView(EWSITEMSPAGESIZE);
            resultsView.PropertySet = new PropertySet(BasePropertySet.IdOnly);
            // Newest first here, while GetItemIds orders oldest first.
            resultsView.OrderBy.Add(ItemSchema.DateTimeReceived, SortDirection.Descending);

            return filter;
        }

        public SearchFolder CreateSearchFolder(SearchFilter searchFilter, FolderId folderId, bool searchInbox, bool searchSentItems, bool searchSubFolders)
        {
            SearchFolder searchFolder;

            searchFolder = new SearchFolder(service);
            searchFolder.DisplayName = "ActiveSyncSearch";

            searchFolder.SearchParameters.SearchFilter = searchFilter;

            if (folderId != null)
                searchFolder.SearchParameters.RootFolderIds.Add(folderId);

            if (searchInbox)
                searchFolder.SearchParameters.RootFolderIds.Add(WellKnownFolderName.Inbox);
            if (searchSentItems)
                searchFolder.SearchParameters.RootFolderIds.Add(WellKnownFolderName.SentItems);

            // Deep makes the search include every sub-folder below each root folder.
            if (!searchSubFolders)
                searchFolder.SearchParameters.Traversal = SearchFolderTraversal.Shallow;
            else
                searchFolder.SearchParameters.Traversal = SearchFolderTraversal.Deep;

            // When saving under SearchFolders fails, the same search folder is saved under Sent
            // Items instead.
            try
            {
                searchFolder.Save(WellKnownFolderName.SearchFolders);
            }
            catch (Exception ex)
            {
                Logging.WriteLine("Won't search archives because '" + ex.Message, false, true);

                searchFolder.Save(WellKnownFolderName.SentItems);
            }

            return searchFolder;
        }

        /// <summary>
        /// Removes any existing search folder of this program and creates a new search folder for the specified 
        /// filter and folders.
        /// </summary>
        /// <param name="searchFilter"></param>
        /// <param name="folderId"></param>
        /// <param name="searchInbox"></param>
        /// <param name="searchSentItems"></param>
        /// <param name="searchSubFolders"></param>
        /// <returns></returns>
        public SearchFolder GetSearchFolder(SearchFilter searchFilter, FolderId folderId, bool searchInbox, bool searchSentItems, bool searchSubFolders)
        {
            FolderView folderView;

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            
            folderView = new FolderView(10);
            folderView.PropertySet = new PropertySet(FolderSchema.DisplayName, FolderSchema.Id);

            try
            {
                Logging.Write("Searching for existing search folder in MsgFolderRoot folder ... ");

                SearchFilter secondSearchFilterCollection = new SearchFilter.IsEqualTo(FolderSchema.DisplayName, "ActiveSyncSearch");
                FindFoldersResults results = service.FindFolders(WellKnownFolderName.SearchFolders, secondSearchFilterCollection, folderView);
                if (results != null && results.Folders != null && results.Folders.Count > 0)
                {
                    Logging.Write(string.Format(" found {0}, using first found ....", results.Folders.Count), false, false, false);
                    foreach (Folder folder in results.Folders)
                    {
                        // Only the first matching search folder is deleted, even when several
                        // share the name.
                        if (folder is SearchFolder && folder.DisplayName == "ActiveSyncSearch")
                        {
                            SearchFolder folderSearch = SearchFolder.Bind(service, folder.Id);
                            // We delete it first as we don't really know what kind of search it has been doing...
                            folderSearch.Delete(DeleteMode.HardDelete);
                            Logging.Write("deleting existing search folder in MsgFolderRoot folder.", false, false, false);
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Search folder not found
            }

            Logging.WriteLine("create new search folder.", false, true);

            return CreateSearchFolder(searchFilter, folderId, searchInbox, searchSentItems, searchSubFolders);
        }

        public Collection<Item> GetItems(Collection<ItemId> itemIds, bool includeAttachments = false)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Importantly, the full content of an html body has to be loaded. If we don't custom load it we can get a cut off html body from the exchange server
            // as there is a max content length provided to the Bind method that independently loads the items according to a defualt type of BasePropertySet.FirstClassProperties.
            PropertySet messagePropertySet = (usingEws2010 ?
                new PropertySet(BasePropertySet.IdOnly, EmailMessageSchema.Sender, ItemSchema.DateTimeReceived, ItemSchema.DateTimeSent, ItemSchema.Subject, 
                    EmailMessageSchema.ToRecipients, EmailMessageSchema.CcRecipients, EmailMessageSchema.BccRecipients, ItemSchema.Subject, ItemSchema.Body, 
                    ItemSchema.HasAttachments, EmailMessageSchema.From, ItemSchema.IsFromMe, ItemSchema.ParentFolderId)
                :
                new PropertySet(BasePropertySet.IdOnly, EmailMessageSchema.Sender, ItemSchema.DateTimeReceived, ItemSchema.DateTimeSent, ItemSchema.Subject,
                    EmailMessageSchema.ToRecipients, EmailMessageSchema.CcRecipients, EmailMessageSchema.BccRecipients, ItemSchema.Subject, ItemSchema.Body, 
                    ItemSchema.TextBody, ItemSchema.HasAttachments, EmailMessageSchema.From, ItemSchema.IsFromMe, ItemSchema.ParentFolderId));
            if (includeAttachments)
                messagePropertySet.Add(ItemSchema.Attachments);

            ServiceResponseCollection<GetItemResponse> results = service.BindToItems(itemIds, messagePropertySet);

            Collection<Item> messages = new Collection<Item>();
            foreach (var response in results)
            {
                Item item = response.Item;
                // Responses that are not email messages are dropped, so the result may hold fewer
                // items than the ids given.
                if (item is EmailMessage)
                {
                    EmailMessage message = (EmailMessage)item;
                    messages.Add(message);
                }
            }

            // A partial failure is only logged; the messages that did bind are still returned.
            if(results.OverallResult != ServiceResult.Success)
                Logging.WriteLine(String.Format("GetItems overall result not success, it was: {0}", results.OverallResult), null, true, true);
            
            return messages;
        }

        public AttachmentCollection GetAttachments(EmailMessage message)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            
            PropertySet messagePropertySet = new PropertySet(ItemSchema.Attachments);

            EmailMessage mailData = EmailMessage.Bind(service, message.Id, messagePropertySet);

            return mailData.Attachments;
        }

        /// <summary>
        /// Appends new category to the categories for the item and updates the item to ensure changes are persisted on the message.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="newCategory"></param>
        /// <returns></returns>
        public bool SetItemCategory(EmailMessage message, string newCategory)
        {
            // We only update and add the category if it is not recognised in our list.
            bool categoryFound = !message.Categories.Contains(newCategory);

            if (categoryFound)
            {
                message.Categories.Add(newCategory);

                // Persist the changes to the message.
                message.Update(ConflictResolutionMode.AutoResolve);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Download the email with all attachments from Exchange and save to an .eml file.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        public string SaveToEMLFile(EmailMessage message, string filename)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Only the MIME content is loaded, which holds the whole message including its
            // attachments.
            PropertySet emailPropertySet = new PropertySet(ItemSchema.MimeContent);

            EmailMessage emailMessage = EmailMessage.Bind(service, message.Id, emailPropertySet);

            // FileMode.Create overwrites an existing file with the same name.
            using (FileStream fileStream = new FileStream(filename, FileMode.Create, FileAccess.Write))
            {
                // FileStream.Write() has byte data, which we obtain from our email MIME stream content
                fileStream.Write(emailMessage.MimeContent.Content, 0, emailMessage.MimeContent.Content.Length);
            }

            return filename;
        }

        public void SentEmail(string toAddress, string subject, string emailBody)
        {
            EmailMessage mailToSend = new EmailMessage(service);
            mailToSend.ToRecipients.Add(toAddress);
            mailToSend.Subject = subject;
            mailToSend.Body = new MessageBody(BodyType.Text, emailBody);
            mailToSend.Send();
        }

        public string[] SaveEmailAttachments(EmailMessage email)
        {
            List<string> list = new List<string>();

            if (email.HasAttachments && email.Attachments != null)
            {
                Logging.WriteLine(string.Format("Email has {0} attachments", email.Attachments.Count));

                foreach (Attachment attachment in email.Attachments)
                {
                    Logging.WriteLine(string.Format("An attachment is inline: {0}, name: {1}", attachment.IsInline, attachment.Name));

                    // Inline and item attachments are skipped; only file attachments are saved.
                    if (attachment.IsInline || !(attachment is FileAttachment)) { continue; }

                    FileAttachment fileAttachment = attachment as FileAttachment;
                    string tempFolder = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath());
                    if (!tempFolder.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                        tempFolder += System.IO.Path.DirectorySeparatorChar;
                    // GetFileName drops any folder part of the attachment name, so the file lands
                    // directly in the temp folder.
                    string attachmentPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempFolder, System.IO.Path.GetFileName(fileAttachment.Name ?? string.Empty)));
                    // A name that resolves outside the temp folder or to the folder itself, as
                    // with an empty name, is skipped.
                    if (!attachmentPath.StartsWith(tempFolder, StringComparison.OrdinalIgnoreCase) || attachmentPath.Length <= tempFolder.Length)
                    {
                        Logging.WriteLine("Attachment not saved, invalid name: " + fileAttachment.Name);
                        continue;
                    }
                    fileAttachment.Load(attachmentPath);
                    // The returned list holds the paths the attachments were saved to; two
                    // attachments with the same name are written to the same file.
                    list.Add(fileAttachment.FileName);
                    Logging.WriteLine("Attachment name: " + fileAttachment.FileName);
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// AutodetectExchangeUrl.
        /// </summary>
        /// <param name="emailAddress"></param>
        /// <returns></returns>
        public static string AutodetectExchangeUrl(string emailAddress)
        {
            ExchangeService exchangeService;

            exchangeService = new ExchangeService();
            // This uses the default credentials and accepts no redirection callback.
            exchangeService.AutodiscoverUrl(emailAddress);

            return exchangeService.Url.AbsoluteUri;
        }

        // Use this Callback for EWS autodiscover...
        private static bool RedirectionUrlValidationCallBack(string redirectionUrl)
        {
            bool result = false;

            // The default for the validation callback is to reject the URL.
            Uri redirectionUri = new Uri(redirectionUrl);

            // Validate the contents of the redirection URL. Our function will only allow it if it is SSL
            result = redirectionUri.Scheme == "https";

            return result;
        }
    }
}
