// Stand-in for the Exchange server behind the EWS Managed API: one mailbox is one JSON file
// (address, logon, password, a folder tree with items, attachments and user configurations, and
// an outbox of sent messages). Every request reads the file and every change writes it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Exchange.WebServices.Data
{
    internal class StoreFolder
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string WellKnown { get; set; }
        public string Class { get; set; }
        public List<StoreFolder> Folders { get; set; } = new List<StoreFolder>();
        public List<StoreItem> Items { get; set; } = new List<StoreItem>();
        public StoreSearch Search { get; set; }
        public Dictionary<string, string> Configurations { get; set; }

        internal IEnumerable<StoreFolder> Descendants() => Folders.SelectMany(f => new[] { f }.Concat(f.Descendants()));
    }

    internal class StoreSearch
    {
        public JObject Filter { get; set; }
        public List<string> Roots { get; set; } = new List<string>();
        public bool Deep { get; set; }
    }

    internal class StoreItem
    {
        public string Id { get; set; }
        public string Class { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string BodyType { get; set; }
        public string From { get; set; }
        public List<string> To { get; set; } = new List<string>();
        public List<string> Cc { get; set; } = new List<string>();
        public List<string> Bcc { get; set; } = new List<string>();
        public DateTime? Received { get; set; }
        public DateTime? Sent { get; set; }
        public bool IsFromMe { get; set; }
        public List<string> Categories { get; set; } = new List<string>();
        public List<StoreAttachment> Attachments { get; set; } = new List<StoreAttachment>();
        public string Mime { get; set; }

        internal bool IsMessage => Class == null || Class.StartsWith("IPM.Note", StringComparison.OrdinalIgnoreCase);

        // The values that search filters and sort orders read, by property name.
        internal object Value(string property)
        {
            switch (property)
            {
                case "Subject": return Subject;
                case "DateTimeReceived": return Received;
                case "DateTimeSent": return Sent;
                case "Categories": return Categories;
                case "IsFromMe": return IsFromMe;
                case "HasAttachments": return Attachments.Any(a => !a.IsInline);
                case "From": case "Sender": return From;
                default: return null;
            }
        }

        // The message as RFC 822 text: the stored MIME when the file holds one, else built from the fields.
        internal byte[] MimeContent()
        {
            if (Mime != null)
                return Encoding.UTF8.GetBytes(Mime);
            var boundary = "----=_Part_" + Math.Abs((Id ?? "").GetHashCode());
            var text = new StringBuilder();
            Action<string, string> header = (name, value) => { if (!string.IsNullOrEmpty(value)) text.Append(name + ": " + value + "\r\n"); };
            header("From", From);
            header("To", string.Join(", ", To));
            header("Cc", string.Join(", ", Cc));
            header("Subject", Subject == null || Subject.All(c => c < 128) ? Subject : "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Subject)) + "?=");
            header("Date", (Sent ?? Received)?.ToString("r"));
            text.Append("MIME-Version: 1.0\r\n");
            var files = Attachments.Where(a => !a.Item).ToList();
            if (files.Count > 0)
                text.Append("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n--" + boundary + "\r\n");
            Part(text, string.Equals(BodyType, "Text", StringComparison.OrdinalIgnoreCase) ? "text/plain; charset=utf-8" : "text/html; charset=utf-8", null, Encoding.UTF8.GetBytes(Body ?? ""));
            foreach (var a in files)
            {
                text.Append("--" + boundary + "\r\n");
                Part(text, (a.ContentType ?? "application/octet-stream") + "; name=\"" + a.Name + "\"", (a.IsInline ? "inline" : "attachment") + "; filename=\"" + a.Name + "\"", a.Bytes());
            }
            if (files.Count > 0)
                text.Append("--" + boundary + "--\r\n");
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        static void Part(StringBuilder text, string contentType, string disposition, byte[] content)
        {
            text.Append("Content-Type: " + contentType + "\r\n");
            if (disposition != null)
                text.Append("Content-Disposition: " + disposition + "\r\n");
            text.Append("Content-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(content, Base64FormattingOptions.InsertLineBreaks) + "\r\n");
        }
    }

    internal class StoreAttachment
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public bool IsInline { get; set; }
        // An attached item (a message inside the message) rather than a file.
        public bool Item { get; set; }
        // The file's bytes as base64; a plain text file may give Text instead.
        public string Content { get; set; }
        public string Text { get; set; }

        internal byte[] Bytes() => Content != null ? Convert.FromBase64String(Content) : Encoding.UTF8.GetBytes(Text ?? "");
    }

    internal class MailboxFile : StoreFolder
    {
        public string Address { get; set; }
        public string Logon { get; set; }
        public string Password { get; set; }
        // Messages sent from the mailbox, handed on for delivery.
        public List<StoreItem> Outbox { get; set; } = new List<StoreItem>();
    }

    internal class MailboxStore
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new Resolver { NamingStrategy = new CamelCaseNamingStrategy() },
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            Formatting = Formatting.Indented,
        };

        // Empty lists are left out of the file.
        class Resolver : DefaultContractResolver
        {
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                var property = base.CreateProperty(member, memberSerialization);
                if (typeof(System.Collections.ICollection).IsAssignableFrom(property.PropertyType))
                    property.ShouldSerialize = o => ((System.Collections.ICollection)property.ValueProvider.GetValue(o))?.Count > 0;
                return property;
            }
        }

        internal string Path { get; private set; }
        internal MailboxFile File { get; private set; }
        // The mailbox asked for, when it is not the connected account's own.
        internal Mailbox Mailbox { get; set; }

        internal static MailboxStore Load(string path)
        {
            var file = JsonConvert.DeserializeObject<MailboxFile>(System.IO.File.ReadAllText(path), settings);
            // Folders and items without an id in the file get one from their place in the tree.
            file.Id = file.Id ?? "/";
            AssignIds(file, "");
            for (int i = 0; i < file.Outbox.Count; i++)
                file.Outbox[i].Id = file.Outbox[i].Id ?? "outbox#" + (i + 1);
            return new MailboxStore { Path = path, File = file };
        }

        static void AssignIds(StoreFolder folder, string path)
        {
            for (int i = 0; i < folder.Items.Count; i++)
                folder.Items[i].Id = folder.Items[i].Id ?? (path == "" ? "/" : path) + "#" + (i + 1);
            foreach (var child in folder.Folders)
            {
                child.Id = child.Id ?? path + "/" + child.Name;
                AssignIds(child, child.Id);
            }
        }

        internal void Save() => System.IO.File.WriteAllText(Path, JsonConvert.SerializeObject(File, settings));

        // The mailbox file in a folder whose address is the one given, or null.
        internal static string Find(string folder, string address)
        {
            if (!Directory.Exists(folder))
                return null;
            foreach (var path in Directory.GetFiles(folder, "*.json"))
            {
                try
                {
                    if (string.Equals((string)JObject.Parse(System.IO.File.ReadAllText(path))["address"], address, StringComparison.OrdinalIgnoreCase))
                        return path;
                }
                catch (JsonException) { }
            }
            return null;
        }

        internal IEnumerable<StoreFolder> AllFolders => new StoreFolder[] { File }.Concat(File.Descendants());

        internal StoreFolder Folder(FolderId id)
        {
            var folder = id.WellKnown == WellKnownFolderName.Root ? File
                : id.WellKnown.HasValue ? AllFolders.FirstOrDefault(f => string.Equals(f.WellKnown, id.WellKnown.ToString(), StringComparison.OrdinalIgnoreCase))
                : AllFolders.FirstOrDefault(f => f.Id == id.UniqueId);
            return folder ?? throw new ServiceResponseException("The specified folder could not be found in the store.");
        }

        internal StoreFolder Parent(StoreFolder folder) => AllFolders.First(f => f.Folders.Contains(folder));

        internal StoreItem Item(ItemId id) => AllFolders.SelectMany(f => f.Items).FirstOrDefault(i => i.Id == id.UniqueId);

        // The items a folder holds; a search folder holds the items of its root folders that match its filter.
        internal IEnumerable<StoreItem> Items(StoreFolder folder)
        {
            if (folder.Search == null)
                return folder.Items;
            var filter = SearchFilter.FromJson(folder.Search.Filter);
            return folder.Search.Roots.Select(r => AllFolders.FirstOrDefault(f => f.Id == r)).Where(f => f != null)
                .SelectMany(f => folder.Search.Deep ? new[] { f }.Concat(f.Descendants()) : new[] { f })
                .Where(f => f.Search == null).SelectMany(f => f.Items).Distinct()
                .Where(i => filter == null || filter.Matches(i.Value));
        }

        internal FolderId IdOf(StoreFolder folder) => new FolderId(folder.Id, Mailbox);
    }
}
