// Stand-in for the Microsoft Graph service (v1.0): a small HTTP server on 127.0.0.1 that keeps
// mailboxes (contacts, contact folders, mail folders, messages, attachments, categories) and the
// directory (users, groups with members, organisational contacts, sites and drives) in
// one JSON file, and serves the routes this program calls as Graph documents them:
// /v1.0/me/... and /v1.0/users/{id}/..., lists paged with @odata.nextLink, $select, $top, $skip,
// $orderby and the $filter forms the program uses.
// The bearer token from the sign-in stand-in names the account that /me means. A drive item
// (/v1.0/drives/{id}/items/{id}) carries a pre-authenticated @microsoft.graph.downloadUrl that
// serves its bytes without a token, with the file name in Content-Disposition.
// Run: GraphServer.exe port dataFile
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GraphServer
{
    public class GraphHost : IDisposable
    {
        const int PageSize = 10;
        readonly HttpListener listener = new HttpListener();
        readonly string dataFile;
        readonly object sync = new object();
        JObject data;
        bool changed;
        readonly Dictionary<string, JObject> downloads = new Dictionary<string, JObject>();

        public GraphHost(int port, string dataFile)
        {
            this.dataFile = dataFile;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// Where each request served is written, e.g. Console.Out; null writes nothing.
        /// </summary>
        public TextWriter Log { get; set; }

        public void Start()
        {
            data = File.Exists(dataFile) ? JObject.Parse(File.ReadAllText(dataFile)) : new JObject();
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        class Reply
        {
            public int Status;
            public JToken Body;
            public string Text;
            public byte[] Bytes;
            public string ContentType = "application/json";
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
        }

        static Reply Json(int status, JToken body) => new Reply { Status = status, Body = body };

        static Reply Error(int status, string code, string message) =>
            Json(status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message } });

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Reply reply;
            try
            {
                string body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var origin = "http://" + request.Url.Authority;
                var account = Account(request.Headers["Authorization"]);
                if (request.Url.AbsolutePath == "/download")
                    lock (sync) reply = Download(request.QueryString["tempauth"]);
                else if (account == null)
                    reply = Error(401, "InvalidAuthenticationToken", "Access token is empty or not valid.");
                else
                    lock (sync)
                    {
                        reply = Route(request.HttpMethod, request.RawUrl, body, account, origin);
                        if (changed) File.WriteAllText(dataFile, data.ToString(Formatting.Indented));
                        changed = false;
                    }
            }
            catch (Exception ex)
            {
                reply = Error(400, "BadRequest", ex.Message);
            }
            Log?.WriteLine($"{request.HttpMethod} {request.RawUrl} -> {reply.Status}");
            var response = context.Response;
            response.StatusCode = reply.Status;
            foreach (var header in reply.Headers) response.Headers[header.Key] = header.Value;
            var text = reply.Text ?? reply.Body?.ToString(Formatting.None);
            if (text != null || reply.Bytes != null)
            {
                var bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(text);
                response.ContentType = reply.ContentType + (reply.Bytes != null ? "" : "; charset=utf-8");
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        /// <summary>
        /// The account a token from the sign-in stand-in names: at.{base64 user name}.{random}.
        /// </summary>
        static string Account(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
            var parts = authorization.Substring(7).Trim().Split('.');
            if (parts.Length != 3 || parts[0] != "at") return null;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(parts[1])); }
            catch (FormatException) { return null; }
        }

        Reply Route(string method, string rawUrl, string body, string account, string origin)
        {
            var q = rawUrl.IndexOf('?');
            var path = q < 0 ? rawUrl : rawUrl.Substring(0, q);
            var query = ParseQuery(q < 0 ? "" : rawUrl.Substring(q + 1));
            var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList();
            var url = origin + rawUrl;
            if (segments.Count == 0 || segments[0] != "v1.0")
                return Error(404, "NotFound", "Only version v1.0 is served here.");
            segments.RemoveAt(0);
            JObject input = string.IsNullOrWhiteSpace(body) ? null : JObject.Parse(body);

            var s = segments;
            if (s.Count >= 1 && s[0] == "me")
            {
                var me = FindUser(account);
                if (me == null) return Error(401, "InvalidAuthenticationToken", "The token's account " + account + " has no mailbox here.");
                return Mailbox(method, me, s.Skip(1).ToList(), query, input, url);
            }
            if (s.Count >= 2 && s[0] == "users")
            {
                var user = FindUser(s[1]);
                if (user == null) return Error(404, "Request_ResourceNotFound", $"Resource '{s[1]}' does not exist.");
                return Mailbox(method, user, s.Skip(2).ToList(), query, input, url);
            }
            if (method != "GET") return Error(405, "Request_BadRequest", "Method not allowed for this resource.");
            if (s.Count == 1 && s[0] == "users") return List(Items("users").Select(Strip), query, url);
            if (s.Count == 1 && s[0] == "groups") return List(Items("groups").Select(Strip), query, url);
            if (s.Count >= 2 && (s[0] == "groups" || s[0] == "contacts"))
            {
                var item = ById(Items(s[0] == "groups" ? "groups" : "orgContacts"), s[1]);
                if (item == null) return Error(404, "Request_ResourceNotFound", $"Resource '{s[1]}' does not exist.");
                if (s.Count == 2) return Json(200, Strip(item));
                if (s.Count == 3 && s[2] == "memberOf") return List(MemberOf((string)item["id"]), query, url);
            }
            if (s.Count == 1 && s[0] == "contacts") return List(Items("orgContacts").Select(Strip), query, url);
            if (s.Count >= 1 && s[0] == "sites")
            {
                if (s.Count == 1) return List(Items("sites").Select(Strip), query, url);
                var site = ById(Items("sites"), s[1]);
                if (site == null) return Error(404, "itemNotFound", "Requested site could not be found");
                if (s.Count == 2) return Json(200, Strip(site));
                if (s.Count == 3 && s[2] == "drives") return List(Items(site, "drives").Select(Strip), query, url);
            }
            if (s.Count == 4 && s[0] == "drives" && s[2] == "items")
            {
                var drive = ById(Items("sites").SelectMany(site => Items((JObject)site, "drives")), s[1]);
                var file = drive == null ? null : ById(Items(drive, "items"), s[3]);
                if (file == null) return Error(404, "itemNotFound", "The resource could not be found.");
                var token = Guid.NewGuid().ToString("N");
                downloads[token] = file;
                var result = Strip(file);
                // The token never expires and stays valid until this server stops, unlike Graph,
                // whose download URLs are short-lived.
                result["@microsoft.graph.downloadUrl"] = origin + "/download?tempauth=" + token;
                return Json(200, result);
            }
            return Error(400, "BadRequest", $"Resource not found for the segment '{s.LastOrDefault()}'.");
        }

        Reply Mailbox(string method, JObject user, List<string> s, Dictionary<string, string> query, JObject input, string url)
        {
            var box = user["mailbox"] as JObject ?? (JObject)(user["mailbox"] = new JObject());
            if (s.Count == 0 && method == "GET") return Json(200, Strip(user));
            if (s.Count == 1 && s[0] == "memberOf" && method == "GET") return List(MemberOf((string)user["id"]), query, url);

            if (s[0] == "contacts" || s[0] == "contactFolders")
            {
                var folders = Items(box, "contactFolders");
                string folderId = null;
                if (s[0] == "contactFolders")
                {
                    if (s.Count == 1 && method == "GET") return List(folders.Where(f => f["parentFolderId"] == null), query, url);
                    var folder = ById(folders, s[1]);
                    if (folder == null) return Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                    folderId = (string)folder["id"];
                    if (s.Count == 2 && method == "GET") return Json(200, folder);
                    if (s.Count == 3 && s[2] == "childFolders" && method == "GET") return List(folders.Where(f => (string)f["parentFolderId"] == folderId), query, url);
                    if (s.Count < 3 || s[2] != "contacts") return Error(400, "BadRequest", "Unsupported contact folder request.");
                    s = s.Skip(2).ToList();
                }
                var contacts = Items(box, "contacts");
                if (s.Count == 1 && method == "GET") return List(contacts.Where(c => (string)c["parentFolderId"] == folderId), query, url);
                if (s.Count == 1 && method == "POST") return Json(201, Create(contacts, input, folderId, ContactName));
                var contact = s.Count == 2 ? ById(contacts, s[1]) : null;
                if (contact == null) return Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                return Item(method, contact, input, query);
            }

            if (s[0] == "mailFolders")
            {
                var folders = Items(box, "mailFolders");
                if (s.Count == 1 && method == "GET") return List(folders.Where(f => f["parentFolderId"] == null).Select(f => Folder(box, f)), query, url);
                var root = s[1].Equals("msgfolderroot", StringComparison.OrdinalIgnoreCase);
                var folder = root ? null : MailFolder(box, s[1]);
                if (folder == null && !root) return Error(404, "ErrorInvalidIdMalformed", "Id is malformed or the folder does not exist.");
                var folderId = (string)folder?["id"];
                if (s.Count == 2 && method == "GET") return Json(200, Folder(box, folder));
                if (s.Count == 3 && s[2] == "childFolders" && method == "GET")
                    return List(folders.Where(f => (string)f["parentFolderId"] == folderId).Select(f => Folder(box, f)), query, url);
                if (s.Count >= 3 && s[2] == "messages" && method == "GET")
                    return List(Items(box, "messages").Where(m => (string)m["parentFolderId"] == folderId).Select(Message), query, url, delta: s.Count == 4 && s[3] == "delta");
                return Error(400, "BadRequest", "Unsupported mail folder request.");
            }

            if (s[0] == "messages")
            {
                var messages = Items(box, "messages");
                if (s.Count == 1 && method == "GET") return List(messages.Select(m => Message(m)), query, url);
                var message = ById(messages, s[1]);
                if (message == null) return Error(404, "ErrorItemNotFound", "The specified object was not found in the store.");
                if (s.Count == 2) return Item(method, message, input, query, Message);
                if (s.Count == 3 && s[2] == "$value" && method == "GET") return new Reply { Status = 200, Text = Mime(message), ContentType = "text/plain" };
                if (s.Count == 3 && s[2] == "attachments" && method == "GET")
                    return List(Items(message, "attachments").Select<JToken, JToken>(a => { var o = (JObject)a.DeepClone(); o.AddFirst(new JProperty("@odata.type", "#microsoft.graph.fileAttachment")); return o; }), query, url);
                if (s.Count == 3 && s[2] == "move" && method == "POST")
                {
                    var target = MailFolder(box, (string)input?["destinationId"]);
                    if (target == null) return Error(400, "ErrorInvalidIdMalformed", "Id is malformed.");
                    message["parentFolderId"] = target["id"];
                    changed = true;
                    return Json(201, Message(message));
                }
            }

            if (s.Count == 2 && s[0] == "outlook" && s[1] == "masterCategories")
            {
                var categories = Items(box, "categories");
                if (method == "GET") return List(categories, query, url);
                if (method == "POST")
                {
                    var name = (string)input?["displayName"];
                    if (string.IsNullOrWhiteSpace(name)) return Error(400, "ErrorInvalidRequest", "A display name is required.");
                    if (categories.Any(c => string.Equals((string)c["displayName"], name, StringComparison.OrdinalIgnoreCase)))
                        return Error(409, "ErrorDuplicateCategoryName", "A category with that name already exists.");
                    return Json(201, Create(categories, input, null, null));
                }
            }
            return Error(400, "BadRequest", $"Resource not found for the segment '{s.LastOrDefault()}'.");
        }

        Reply Item(string method, JObject item, JObject input, Dictionary<string, string> query, Func<JObject, JObject> show = null)
        {
            show = show ?? (o => o);
            switch (method)
            {
                case "GET": return Json(200, Select(show(item), query));
                case "PATCH":
                    foreach (var p in input?.Properties() ?? Enumerable.Empty<JProperty>())
                        if (p.Name != "id" && !p.Name.StartsWith("@")) item[p.Name] = p.Value;
                    item["lastModifiedDateTime"] = Now();
                    changed = true;
                    return Json(200, show(item));
                case "DELETE":
                    item.Remove();
                    changed = true;
                    return new Reply { Status = 204 };
            }
            return Error(405, "ErrorInvalidRequest", "Method not allowed.");
        }

        JObject Create(JArray list, JObject input, string folderId, Action<JObject> complete)
        {
            var item = new JObject { ["id"] = "AAMk" + Guid.NewGuid().ToString("N") };
            foreach (var p in input?.Properties() ?? Enumerable.Empty<JProperty>())
                if (p.Name != "id" && !p.Name.StartsWith("@")) item[p.Name] = p.Value;
            if (complete != null)
            {
                item["createdDateTime"] = item["lastModifiedDateTime"] = Now();
                item["parentFolderId"] = folderId;
                complete(item);
            }
            list.Add(item);
            changed = true;
            return item;
        }

        /// <summary>
        /// Outlook fills in a contact's display name from its name parts when none is given.
        /// </summary>
        static void ContactName(JObject contact)
        {
            if (string.IsNullOrWhiteSpace((string)contact["displayName"]))
                contact["displayName"] = string.Join(" ", new[] { "givenName", "middleName", "surname" }.Select(n => (string)contact[n]).Where(v => !string.IsNullOrWhiteSpace(v)));
        }

        Reply List(IEnumerable<JToken> items, Dictionary<string, string> query, string url, bool delta = false)
        {
            var list = items.OfType<JObject>().ToList();
            if (query.TryGetValue("$filter", out var filter)) list = list.Where(Filter(filter)).ToList();
            if (query.TryGetValue("$orderby", out var orderBy))
            {
                var parts = orderBy.Trim().Split(' ');
                // Only the first $orderby key is used, and values are compared as text ignoring
                // case, so a number 10 sorts before 9. Graph orders by each property's own type.
                var ordered = list.OrderBy(i => (string)Prop(i, parts[0]), StringComparer.OrdinalIgnoreCase);
                list = (parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase) ? ordered.Reverse() : ordered).ToList();
            }
            var skip = query.TryGetValue("$skip", out var sk) ? int.Parse(sk) : 0;
            var top = query.TryGetValue("$top", out var tp) ? Math.Min(int.Parse(tp), 1000) : PageSize;
            var result = new JObject { ["value"] = new JArray(list.Skip(skip).Take(top).Select(i => Select(i, query))) };
            if (skip + top < list.Count)
            {
                var q = url.IndexOf('?');
                var kept = q < 0 ? new string[0] : url.Substring(q + 1).Split('&').Where(p => p.Length > 0 && !p.StartsWith("$skip=") && !p.StartsWith("%24skip=")).ToArray();
                result["@odata.nextLink"] = (q < 0 ? url : url.Substring(0, q)) + "?" + string.Join("&", kept.Concat(new[] { "$skip=" + (skip + top) }));
            }
            else if (delta)
                result["@odata.deltaLink"] = url.Split('?')[0] + "?$deltatoken=" + DateTime.UtcNow.Ticks;
            return Json(200, result);
        }

        static JObject Select(JObject item, Dictionary<string, string> query)
        {
            if (!query.TryGetValue("$select", out var select)) return item;
            var names = select.Split(',').Select(n => n.Trim()).ToList();
            return new JObject(item.Properties().Where(p => p.Name == "id" || p.Name.StartsWith("@") || names.Contains(p.Name, StringComparer.OrdinalIgnoreCase)));
        }

        static JToken Prop(JObject item, string name) =>
            item.Properties().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

        /// <summary>
        /// The $filter forms the program sends: eq, startswith, a date comparison, and "not x/any(c:c eq 'v')", joined by "and".
        /// </summary>
        static Func<JObject, bool> Filter(string filter)
        {
            var tests = new List<Func<JObject, bool>>();
            foreach (var clause in Regex.Split(filter.Replace('+', ' '), @"\s+and\s+"))
            {
                Match m;
                if ((m = Regex.Match(clause, @"^\s*(\w+)\s+eq\s+'(.*)'\s*$")).Success)
                {
                    var (name, value) = (m.Groups[1].Value, m.Groups[2].Value.Replace("''", "'"));
                    tests.Add(i => string.Equals((string)Prop(i, name), value, StringComparison.OrdinalIgnoreCase));
                }
                else if ((m = Regex.Match(clause, @"^\s*startswith\(\s*(\w+)\s*,\s*'(.*)'\s*\)\s*$")).Success)
                {
                    var (name, value) = (m.Groups[1].Value, m.Groups[2].Value.Replace("''", "'"));
                    tests.Add(i => ((string)Prop(i, name) ?? "").StartsWith(value, StringComparison.OrdinalIgnoreCase));
                }
                else if ((m = Regex.Match(clause, @"^\s*not\s+(\w+)/any\(\s*(\w+)\s*:\s*\2\s+eq\s+'(.*)'\s*\)\s*$")).Success)
                {
                    var (name, value) = (m.Groups[1].Value, m.Groups[3].Value.Replace("''", "'"));
                    tests.Add(i => !((Prop(i, name) as JArray)?.Any(v => string.Equals((string)v, value, StringComparison.OrdinalIgnoreCase)) ?? false));
                }
                else if ((m = Regex.Match(clause, @"^\s*(\w+)\s+(ge|gt|le|lt)\s+(\S+)\s*$")).Success)
                {
                    var (name, op) = (m.Groups[1].Value, m.Groups[2].Value);
                    var limit = DateTimeOffset.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                    tests.Add(i =>
                    {
                        var v = Prop(i, name);
                        if (v == null || v.Type == JTokenType.Null) return false;
                        var c = v.ToObject<DateTimeOffset>().CompareTo(limit);
                        return op == "ge" ? c >= 0 : op == "gt" ? c > 0 : op == "le" ? c <= 0 : c < 0;
                    });
                }
                else throw new ArgumentException("Invalid filter clause: " + clause);
            }
            return i => tests.All(t => t(i));
        }

        static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in query.Split('&'))
            {
                if (part.Length == 0) continue;
                var eq = part.IndexOf('=');
                var name = Uri.UnescapeDataString(eq < 0 ? part : part.Substring(0, eq));
                if (!result.ContainsKey(name)) result[name] = eq < 0 ? "" : Uri.UnescapeDataString(part.Substring(eq + 1));
            }
            return result;
        }

        /// <summary>
        /// The bytes behind a pre-authenticated download URL, named in Content-Disposition.
        /// </summary>
        Reply Download(string token)
        {
            if (token == null || !downloads.TryGetValue(token, out var file)) return Error(401, "unauthenticated", "The download URL is not valid.");
            var reply = new Reply { Status = 200, Bytes = Convert.FromBase64String((string)file["contentBytes"] ?? ""), ContentType = (string)file["file"]?["mimeType"] ?? "application/octet-stream" };
            reply.Headers["Content-Disposition"] = "attachment; filename=\"" + file["name"] + "\"";
            return reply;
        }

        JArray Items(string name) => Items(data, name);

        static JArray Items(JObject owner, string name) => owner[name] as JArray ?? (JArray)(owner[name] = new JArray());

        static JObject ById(IEnumerable<JToken> items, string id) =>
            items.OfType<JObject>().FirstOrDefault(i => string.Equals((string)i["id"], id, StringComparison.OrdinalIgnoreCase));

        JObject FindUser(string key) => Items("users").OfType<JObject>().FirstOrDefault(u =>
            new[] { "id", "userPrincipalName", "mail" }.Any(n => string.Equals((string)u[n], key, StringComparison.OrdinalIgnoreCase)));

        static JObject MailFolder(JObject box, string key) => Items(box, "mailFolders").OfType<JObject>().FirstOrDefault(f =>
            string.Equals((string)f["id"], key, StringComparison.OrdinalIgnoreCase) || string.Equals((string)f["wellKnownName"], key, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A mail folder as Graph shows it, with its counts; msgfolderroot when folder is null.
        /// </summary>
        static JObject Folder(JObject box, JToken folder)
        {
            var id = (string)folder?["id"];
            var result = folder == null ? new JObject { ["id"] = "msgfolderroot", ["displayName"] = "Top of Information Store" } : Strip(folder);
            result["childFolderCount"] = Items(box, "mailFolders").Count(f => (string)f["parentFolderId"] == id);
            var messages = Items(box, "messages").Where(m => (string)m["parentFolderId"] == id).ToList();
            result["totalItemCount"] = messages.Count;
            result["unreadItemCount"] = messages.Count(m => m["isRead"]?.Type != JTokenType.Boolean || !(bool)m["isRead"]);
            return result;
        }

        static JObject Message(JToken message)
        {
            var result = Strip(message);
            result["hasAttachments"] = (message["attachments"] as JArray)?.Count > 0;
            return result;
        }

        IEnumerable<JToken> MemberOf(string id) => Items("groups").OfType<JObject>()
            .Where(g => ((g["members"] as JArray) ?? new JArray()).Any(m => string.Equals((string)m, id, StringComparison.OrdinalIgnoreCase)))
            .Select(g => { var group = Strip(g); group.AddFirst(new JProperty("@odata.type", "#microsoft.graph.group")); return group; });

        /// <summary>
        /// A copy without what this store keeps inside an item (mailbox, members, drives, drive items and their bytes, attachments, well-known name).
        /// </summary>
        static JObject Strip(JToken item)
        {
            var copy = (JObject)item.DeepClone();
            foreach (var name in new[] { "mailbox", "members", "drives", "items", "contentBytes", "attachments", "wellKnownName", "password" }) copy.Remove(name);
            return copy;
        }

        static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        /// <summary>
        /// The text holds only these headers and the body, with no attachments. Graph's $value
        /// gives the message's full MIME content, attachments included.
        /// </summary>
        static string Mime(JObject message)
        {
            string Address(JToken r) => r == null ? "" : $"{r["emailAddress"]?["name"]} <{r["emailAddress"]?["address"]}>";
            var text = new StringBuilder();
            text.Append("From: ").Append(Address(message["from"])).Append("\r\n");
            text.Append("To: ").Append(string.Join(", ", ((message["toRecipients"] as JArray) ?? new JArray()).Select(Address))).Append("\r\n");
            text.Append("Subject: ").Append((string)message["subject"]).Append("\r\n");
            var date = message["receivedDateTime"] ?? message["sentDateTime"];
            if (date != null) text.Append("Date: ").Append(date.ToObject<DateTimeOffset>().ToString("r", CultureInfo.InvariantCulture)).Append("\r\n");
            var html = string.Equals((string)message["body"]?["contentType"], "html", StringComparison.OrdinalIgnoreCase);
            text.Append("MIME-Version: 1.0\r\nContent-Type: text/").Append(html ? "html" : "plain").Append("; charset=\"utf-8\"\r\n\r\n");
            text.Append((string)message["body"]?["content"]);
            return text.ToString();
        }

        /// <summary>
        /// GraphServer.exe port dataFile: serves the data file until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 18102;
            var file = args.Length > 1 ? args[1] : "graph.json";
            using (var server = new GraphHost(port, file) { Log = Console.Out })
            {
                server.Start();
                Console.WriteLine($"Microsoft Graph stand-in on http://127.0.0.1:{port}/v1.0 (/me, /users, /groups, /contacts, /sites)");
                Console.WriteLine($"Data {Path.GetFullPath(file)}: {server.Items("users").Count} users, {server.Items("groups").Count} groups, {server.Items("orgContacts").Count} org contacts, {server.Items("sites").Count} sites");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
