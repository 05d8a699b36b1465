// Stand-in for the Microsoft Graph .NET client library (Microsoft.Graph 4.x): collection pages and
// collection responses. A response reads Graph's JSON list shape: "value" and "@odata.nextLink";
// other top-level properties go to AdditionalData. Some responses also take the JSON text in their
// constructor, and a few carry the names this code uses for them.
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Microsoft.Graph
{
    public interface ICollectionPage<T> : IList<T>
    {
        IList<T> CurrentPage { get; }
        IDictionary<string, object> AdditionalData { get; set; }
    }

    public class CollectionPage<T> : List<T>, ICollectionPage<T>
    {
        public IList<T> CurrentPage => this;
        public IDictionary<string, object> AdditionalData { get; set; }
        /// <summary>
        /// The request for the next page, or null on the last page.
        /// </summary>
        public CollectionRequest<T> NextPageRequest { get; set; }
    }

    public interface IUserContactsCollectionPage : ICollectionPage<Contact> { }

    public class UserContactsCollectionPage : CollectionPage<Contact>, IUserContactsCollectionPage { }

    public class MailFolderChildFoldersCollectionPage : CollectionPage<MailFolder> { }

    public class CollectionResponse<TPage>
    {
        public CollectionResponse() { }

        protected CollectionResponse(string json)
        {
            JsonConvert.PopulateObject(json, this);
        }

        [JsonProperty("value")]
        public TPage Value { get; set; }

        [JsonProperty("@odata.nextLink")]
        public string NextLink { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class UserContactsCollectionResponse : CollectionResponse<UserContactsCollectionPage> { }

    public class MailFolderChildFoldersCollectionResponse : CollectionResponse<MailFolderChildFoldersCollectionPage>
    {
        public MailFolderChildFoldersCollectionResponse() { }
        public MailFolderChildFoldersCollectionResponse(string json) : base(json) { }
    }

    public class MailFolderCollectionResponse : CollectionResponse<CollectionPage<MailFolder>> { }

    public class MailFolderMessagesCollectionResponse : CollectionResponse<CollectionPage<Message>> { }

    public class MessagesCollectionResponse : CollectionResponse<CollectionPage<Message>>
    {
        public MessagesCollectionResponse() { }
        public MessagesCollectionResponse(string json) : base(json) { }
    }

    public class MessageAttachmentsCollectionResponse : CollectionResponse<CollectionPage<MessageAttachment>>
    {
        public MessageAttachmentsCollectionResponse() { }
        public MessageAttachmentsCollectionResponse(string json) : base(json) { }
    }

    public class ContactFolderChildContactFoldersCollectionResponse : CollectionResponse<CollectionPage<ContactFolder>> { }

    public class OutlookUserMasterCategoriesCollectionResponse : CollectionResponse<CollectionPage<OutlookCategory>> { }

    public class SiteSitesCollectionResponse : CollectionResponse<CollectionPage<Site>> { }

    public class SiteDrivesCollectionResponse : CollectionResponse<CollectionPage<Drive>> { }
}
