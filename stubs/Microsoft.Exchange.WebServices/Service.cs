// Stand-in for the EWS Managed API's service, credentials and Autodiscover. The service's Url is a
// file: URL of a mailbox file (see Store.cs); Autodiscover finds the mailbox file for an address in
// the folder that the appSettings key EwsMailboxFolder names (relative to the program's folder).
// Each request checks the credentials against the file: WebCredentials give the address or the
// logon (domain\user) and the password; default credentials are the logged-on account's, which
// must be the file's logon.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using Microsoft.Exchange.WebServices.Autodiscover;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2010, Exchange2010_SP2, Exchange2013 }

    public delegate bool AutodiscoverRedirectionUrlValidationCallback(string redirectionUrl);

    public class WebCredentials
    {
        internal readonly string User, Password, Domain;

        public WebCredentials(string username, string password) : this(username, password, null) { }

        public WebCredentials(string username, string password, string domain)
        {
            User = username;
            Password = password;
            Domain = domain;
        }
    }

    public class ServiceRequestException : Exception { public ServiceRequestException(string message) : base(message) { } }

    public class ServiceResponseException : Exception { public ServiceResponseException(string message) : base(message) { } }

    public class AutodiscoverLocalException : Exception { public AutodiscoverLocalException(string message) : base(message) { } }

    public class ExchangeService
    {
        public ExchangeService() : this(ExchangeVersion.Exchange2013) { }

        // The mailbox file serves every version alike.
        public ExchangeService(ExchangeVersion requestedServerVersion) { }

        public bool UseDefaultCredentials { get; set; }
        public WebCredentials Credentials { get; set; }
        public Uri Url { get; set; }

        public void AutodiscoverUrl(string emailAddress) => AutodiscoverUrl(emailAddress, null);

        // The mailbox file is found directly, so there is no redirection for the callback to accept.
        public void AutodiscoverUrl(string emailAddress, AutodiscoverRedirectionUrlValidationCallback validateRedirectionUrlCallback)
        {
            Url = new Uri(AutodiscoverService.MailboxFile(emailAddress));
        }

        // Opens the connected account's mailbox file, or the file of another mailbox in the same folder.
        internal MailboxStore Open(Mailbox mailbox = null)
        {
            if (Url == null)
                throw new ServiceRequestException("The Url property on the ExchangeService object must be set.");
            if (!Url.IsFile || !File.Exists(Url.LocalPath))
                throw new ServiceRequestException("The request failed. No mailbox file at " + Url + ".");
            var store = MailboxStore.Load(Url.LocalPath);
            if (!Authorised(store.File))
                throw new ServiceRequestException("The request failed. The remote server returned an error: (401) Unauthorized.");
            if (mailbox?.Address == null || Same(mailbox.Address, store.File.Address))
                return store;
            var other = MailboxStore.Find(Path.GetDirectoryName(store.Path), mailbox.Address)
                ?? throw new ServiceResponseException("The SMTP address has no mailbox associated with it.");
            store = MailboxStore.Load(other);
            store.Mailbox = mailbox;
            return store;
        }

        bool Authorised(MailboxFile file)
        {
            if (UseDefaultCredentials)
                return Same(file.Logon, Environment.UserName) || Same(file.Logon, Environment.UserDomainName + "\\" + Environment.UserName);
            if (Credentials == null)
                return false;
            var user = Credentials.Domain == null ? Credentials.User : Credentials.Domain + "\\" + Credentials.User;
            return (Same(user, file.Address) || Same(user, file.Logon)) && Credentials.Password == file.Password;
        }

        static bool Same(string a, string b) => a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public FindFoldersResults FindFolders(WellKnownFolderName parentFolderName, SearchFilter searchFilter, FolderView view)
            => FindFolders(new FolderId(parentFolderName), searchFilter, view);

        public FindFoldersResults FindFolders(FolderId parentFolderId, SearchFilter searchFilter, FolderView view)
        {
            var store = Open(parentFolderId.Mailbox);
            var parent = store.Folder(parentFolderId);
            var found = (view.Traversal == FolderTraversal.Deep ? parent.Descendants() : parent.Folders)
                .Where(f => searchFilter == null || searchFilter.Matches(p => p == "DisplayName" ? f.Name : p == "Id" ? f.Id : p == "FolderClass" ? f.Class : null))
                .Select(f => Folder.From(this, store, f)).ToList();
            return new FindFoldersResults(found, view);
        }

        // Every property is loaded whatever the property set names.
        public ServiceResponseCollection<GetItemResponse> BindToItems(IEnumerable<ItemId> itemIds, PropertySet propertySet)
        {
            var store = Open();
            return new ServiceResponseCollection<GetItemResponse>(itemIds.Select(id => store.Item(id)).Select(i => new GetItemResponse(i == null ? null : Item.From(this, i))));
        }
    }
}

namespace Microsoft.Exchange.WebServices.Autodiscover
{
    using Microsoft.Exchange.WebServices.Data;

    internal static class AutodiscoverService
    {
        internal static string MailboxFile(string emailAddress)
        {
            var folder = ConfigurationManager.AppSettings["EwsMailboxFolder"];
            var path = folder == null ? null : MailboxStore.Find(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, folder), emailAddress);
            return path ?? throw new AutodiscoverLocalException("The Autodiscover service couldn't be located.");
        }
    }
}
