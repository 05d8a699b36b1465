// Stand-in for the EWS Managed API's items, e-mail messages, attachments, MIME content and
// batched binds, working over the mailbox file (see Store.cs). A sent message goes to the
// mailbox file's outbox.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum BodyType { HTML, Text }

    public enum ConflictResolutionMode { AutoResolve }

    public enum ServiceResult { Success, Error }

    public class ItemId
    {
        internal ItemId(string uniqueId) { UniqueId = uniqueId; }

        internal string UniqueId { get; }

        public override string ToString() => UniqueId;
    }

    public class MessageBody
    {
        public MessageBody(BodyType bodyType, string text)
        {
            BodyType = bodyType;
            Text = text;
        }

        public BodyType BodyType { get; }
        public string Text { get; }
    }

    public class MimeContent
    {
        internal MimeContent(byte[] content) { Content = content; }

        public byte[] Content { get; }
    }

    public class StringList : IEnumerable<string>
    {
        readonly List<string> values = new List<string>();

        public void Add(string value) => values.Add(value);

        public bool Contains(string value) => values.Contains(value);

        public IEnumerator<string> GetEnumerator() => values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EmailAddressCollection : IEnumerable<string>
    {
        readonly List<string> addresses = new List<string>();

        public void Add(string smtpAddress) => addresses.Add(smtpAddress);

        public IEnumerator<string> GetEnumerator() => addresses.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // An attached item; file attachments are FileAttachment.
    public class Attachment
    {
        internal Attachment(StoreAttachment stored)
        {
            Name = stored.Name;
            IsInline = stored.IsInline;
        }

        public string Name { get; }
        public bool IsInline { get; }
    }

    public class FileAttachment : Attachment
    {
        readonly byte[] content;

        internal FileAttachment(StoreAttachment stored) : base(stored) { content = stored.Bytes(); }

        // The file the attachment was last loaded into.
        public string FileName { get; private set; }

        public void Load(string fileName)
        {
            File.WriteAllBytes(fileName, content);
            FileName = fileName;
        }
    }

    public class AttachmentCollection : IEnumerable<Attachment>
    {
        readonly List<Attachment> attachments;

        internal AttachmentCollection(IEnumerable<Attachment> attachments) { this.attachments = attachments.ToList(); }

        public int Count => attachments.Count;

        public IEnumerator<Attachment> GetEnumerator() => attachments.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Item
    {
        protected readonly ExchangeService service;

        internal Item(ExchangeService service) { this.service = service; }

        public ItemId Id { get; private set; }
        public string Subject { get; set; }
        public MessageBody Body { get; set; }
        public StringList Categories { get; } = new StringList();
        public AttachmentCollection Attachments { get; private set; } = new AttachmentCollection(new Attachment[0]);
        public bool HasAttachments { get; private set; }
        public MimeContent MimeContent { get; private set; }

        internal static Item From(ExchangeService service, StoreItem stored)
        {
            var item = stored.IsMessage ? new EmailMessage(service) : new Item(service);
            item.Load(stored);
            return item;
        }

        internal virtual void Load(StoreItem stored)
        {
            Id = new ItemId(stored.Id);
            Subject = stored.Subject;
            Body = new MessageBody(string.Equals(stored.BodyType, "Text", StringComparison.OrdinalIgnoreCase) ? BodyType.Text : BodyType.HTML, stored.Body);
            foreach (var category in stored.Categories)
                Categories.Add(category);
            Attachments = new AttachmentCollection(stored.Attachments.Select(a => a.Item ? new Attachment(a) : new FileAttachment(a)));
            HasAttachments = (bool)stored.Value("HasAttachments");
            MimeContent = new MimeContent(stored.MimeContent());
        }

        internal virtual void Save(StoreItem stored)
        {
            stored.Subject = Subject;
            stored.Body = Body?.Text;
            stored.BodyType = Body?.BodyType.ToString();
            stored.Categories = Categories.ToList();
        }

        /// <summary>
        /// The conflict mode is ignored, so the stored item is always overwritten. In EWS the mode
        /// decides what happens when another client has changed the item in the meantime.
        /// </summary>
        public void Update(ConflictResolutionMode conflictResolutionMode)
        {
            var store = service.Open();
            Save(store.Item(Id) ?? throw new ServiceResponseException("The specified object was not found in the store."));
            store.Save();
        }
    }

    public class EmailMessage : Item
    {
        public EmailMessage(ExchangeService service) : base(service) { }

        public EmailAddressCollection ToRecipients { get; } = new EmailAddressCollection();

        /// <summary>
        /// The property set is ignored, so every property is loaded. In EWS only the requested
        /// properties are loaded, and reading any other one throws.
        /// </summary>
        public static EmailMessage Bind(ExchangeService service, ItemId id, PropertySet propertySet)
        {
            var stored = service.Open().Item(id);
            return stored != null && stored.IsMessage ? (EmailMessage)From(service, stored) : throw new ServiceResponseException("The specified object was not found in the store.");
        }

        internal override void Load(StoreItem stored)
        {
            base.Load(stored);
            foreach (var address in stored.To)
                ToRecipients.Add(address);
        }

        internal override void Save(StoreItem stored)
        {
            base.Save(stored);
            stored.To = ToRecipients.ToList();
        }

        // Hands the message on for delivery: it goes to the outbox of the sending mailbox's file.
        public void Send()
        {
            var store = service.Open();
            if (!ToRecipients.Any())
                throw new ServiceResponseException("At least one recipient is required, but none were found.");
            var sent = new StoreItem { Id = Guid.NewGuid().ToString("N"), Class = "IPM.Note", From = store.File.Address, Sent = DateTime.UtcNow, IsFromMe = true };
            Save(sent);
            store.File.Outbox.Add(sent);
            store.Save();
        }
    }

    public class FindItemsResults<TItem> : IEnumerable<TItem> where TItem : Item
    {
        internal FindItemsResults(List<TItem> all, ItemView view)
        {
            TotalCount = all.Count;
            Items = new Collection<TItem>(view.Page(all, out var next, out var more));
            NextPageOffset = next;
            MoreAvailable = more;
        }

        public int TotalCount { get; }
        public Collection<TItem> Items { get; }
        public int? NextPageOffset { get; }
        public bool MoreAvailable { get; }

        public IEnumerator<TItem> GetEnumerator() => Items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GetItemResponse
    {
        internal GetItemResponse(Item item) { Item = item; }

        public Item Item { get; }
        public ServiceResult Result => Item == null ? ServiceResult.Error : ServiceResult.Success;
    }

    public class ServiceResponseCollection<TResponse> : IEnumerable<TResponse> where TResponse : GetItemResponse
    {
        readonly List<TResponse> responses;

        internal ServiceResponseCollection(IEnumerable<TResponse> responses) { this.responses = responses.ToList(); }

        public ServiceResult OverallResult => responses.All(r => r.Result == ServiceResult.Success) ? ServiceResult.Success : ServiceResult.Error;

        public IEnumerator<TResponse> GetEnumerator() => responses.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
