// Stand-in for the EWS Managed API's folders, search folders, folder ids, views and paging,
// working over the mailbox file (see Store.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum WellKnownFolderName { Calendar, DeletedItems, Inbox, SentItems, SearchFolders, Root }

    public enum FolderTraversal { Shallow, Deep }

    public enum SearchFolderTraversal { Shallow, Deep }

    public enum DeleteMode { HardDelete }

    public class Mailbox
    {
        public Mailbox(string smtpAddress) { Address = smtpAddress; }

        public string Address { get; set; }
    }

    public class FolderId
    {
        public FolderId(WellKnownFolderName folderName) : this(folderName, null) { }

        public FolderId(WellKnownFolderName folderName, Mailbox mailbox)
        {
            WellKnown = folderName;
            Mailbox = mailbox;
        }

        internal FolderId(string uniqueId, Mailbox mailbox)
        {
            UniqueId = uniqueId;
            Mailbox = mailbox;
        }

        internal string UniqueId { get; }
        internal WellKnownFolderName? WellKnown { get; }
        public Mailbox Mailbox { get; }

        public override string ToString() => UniqueId ?? WellKnown + (Mailbox == null ? "" : " (" + Mailbox.Address + ")");
    }

    public class FolderIdCollection : Collection<FolderId>
    {
        public void Add(WellKnownFolderName folderName) => Add(new FolderId(folderName));
    }

    // A page of results: PageSize entries from Offset on.
    public abstract class PagedView
    {
        protected PagedView(int pageSize) { PageSize = pageSize; }

        internal int PageSize { get; }
        public int Offset { get; set; }
        public PropertySet PropertySet { get; set; }

        internal List<T> Page<T>(List<T> all, out int? nextPageOffset, out bool moreAvailable)
        {
            var page = all.Skip(Offset).Take(PageSize).ToList();
            moreAvailable = Offset + page.Count < all.Count;
            nextPageOffset = moreAvailable ? Offset + page.Count : (int?)null;
            return page;
        }
    }

    public class FolderView : PagedView
    {
        public FolderView(int pageSize) : base(pageSize) { }

        public FolderTraversal Traversal { get; set; }
    }

    public class FindFoldersResults
    {
        internal FindFoldersResults(List<Folder> all, FolderView view)
        {
            TotalCount = all.Count;
            Folders = new Collection<Folder>(view.Page(all, out var next, out var more));
            NextPageOffset = next;
            MoreAvailable = more;
        }

        public int TotalCount { get; }
        public Collection<Folder> Folders { get; }
        public int? NextPageOffset { get; }
        public bool MoreAvailable { get; }
    }

    public class Folder
    {
        protected readonly ExchangeService service;

        public Folder(ExchangeService service) { this.service = service; }

        public FolderId Id { get; private set; }
        public string DisplayName { get; set; }
        public string FolderClass { get; set; }

        internal static Folder From(ExchangeService service, MailboxStore store, StoreFolder stored)
        {
            var folder = stored.Search == null ? new Folder(service) : new SearchFolder(service, store, stored.Search);
            folder.Id = store.IdOf(stored);
            folder.DisplayName = stored.Name;
            folder.FolderClass = stored.Class;
            return folder;
        }

        public static Folder Bind(ExchangeService service, WellKnownFolderName name) => Bind(service, new FolderId(name));

        public static Folder Bind(ExchangeService service, FolderId id)
        {
            var store = service.Open(id.Mailbox);
            return From(service, store, store.Folder(id));
        }

        public void Save(WellKnownFolderName parentFolderName) => Save(new FolderId(parentFolderName));

        public void Save(FolderId parentFolderId)
        {
            if (Id != null)
                throw new InvalidOperationException("This operation can't be performed because this service object already has an ID.");
            var store = service.Open(parentFolderId.Mailbox);
            var parent = store.Folder(parentFolderId);
            if (parent.Folders.Any(f => string.Equals(f.Name, DisplayName, StringComparison.OrdinalIgnoreCase)))
                throw new ServiceResponseException("A folder with the specified name already exists.");
            var stored = new StoreFolder { Id = Guid.NewGuid().ToString("N"), Name = DisplayName, Class = FolderClass, Search = NewSearch(store) };
            parent.Folders.Add(stored);
            store.Save();
            Id = store.IdOf(stored);
        }

        internal virtual StoreSearch NewSearch(MailboxStore store) => null;

        public FindFoldersResults FindFolders(FolderView view) => service.FindFolders(Id, null, view);

        public FindItemsResults<Item> FindItems(SearchFilter searchFilter, ItemView view)
        {
            var store = service.Open(Id.Mailbox);
            var items = store.Items(store.Folder(Id)).Where(i => searchFilter == null || searchFilter.Matches(i.Value));
            return new FindItemsResults<Item>(view.Order(items).Select(i => Item.From(service, i)).ToList(), view);
        }

        /// <summary>
        /// The delete mode is ignored and the folder is always removed at once. In EWS the mode
        /// decides between a hard delete, a soft delete and a move to Deleted Items.
        /// </summary>
        public void Delete(DeleteMode deleteMode)
        {
            var store = service.Open(Id.Mailbox);
            var stored = store.Folder(Id);
            store.Parent(stored).Folders.Remove(stored);
            store.Save();
        }
    }

    public class SearchFolderParameters
    {
        public SearchFilter SearchFilter { get; set; }
        public FolderIdCollection RootFolderIds { get; } = new FolderIdCollection();
        public SearchFolderTraversal Traversal { get; set; }
    }

    // A folder whose items are those of its root folders (and their sub-folders, when deep) that match its filter.
    public class SearchFolder : Folder
    {
        public SearchFolder(ExchangeService service) : base(service) { }

        internal SearchFolder(ExchangeService service, MailboxStore store, StoreSearch search) : base(service)
        {
            SearchParameters.SearchFilter = SearchFilter.FromJson(search.Filter);
            foreach (var root in search.Roots)
                SearchParameters.RootFolderIds.Add(new FolderId(root, store.Mailbox));
            SearchParameters.Traversal = search.Deep ? SearchFolderTraversal.Deep : SearchFolderTraversal.Shallow;
        }

        public SearchFolderParameters SearchParameters { get; } = new SearchFolderParameters();

        public static new SearchFolder Bind(ExchangeService service, FolderId id)
            => Folder.Bind(service, id) as SearchFolder ?? throw new ServiceResponseException("The folder is not a search folder.");

        internal override StoreSearch NewSearch(MailboxStore store)
        {
            if (SearchParameters.RootFolderIds.Count == 0)
                throw new ServiceResponseException("A search folder needs at least one root folder.");
            return new StoreSearch
            {
                Filter = SearchParameters.SearchFilter?.ToJson(),
                Roots = SearchParameters.RootFolderIds.Select(id => store.Folder(id).Id).ToList(),
                Deep = SearchParameters.Traversal == SearchFolderTraversal.Deep,
            };
        }
    }
}
