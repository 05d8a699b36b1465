// Stand-in for the CRM's Web API server that ActWebApi calls. It serves, on 127.0.0.1 only,
// http://127.0.0.1:<port>/<database>/api/... over the CRM SDK stand-in's JSON database files
// (<folder>/<database>.json): the same records the SDK path reads and writes. Each request logs on
// to the database with the credentials behind its bearer token and off again, so it always sees
// the file as it is now.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Act.Framework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ActWebApiServer
{
    public class WebApiServer : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string folder;
        readonly Dictionary<string, Session> sessions = new Dictionary<string, Session>();

        class Session { public string database, user, password; }

        /// <summary>
        /// One request as the handlers see it.
        /// </summary>
        internal class Call
        {
            public string Method, Query;
            public List<string> Path;
            public Dictionary<string, string> Options;
            public byte[] Body;
            public string ContentType;
            public JToken Json => JToken.Parse(Encoding.UTF8.GetString(Body));
        }

        /// <summary>
        /// An answer: a status and a JSON value, or raw bytes.
        /// </summary>
        internal class Reply
        {
            public int Status = 200;
            public JToken Json;
            public byte[] Bytes;
            public static Reply Of(JToken json, int status = 200) => new Reply { Json = json, Status = status };
            public static Reply Code(int status, string message = null) => new Reply { Status = status, Json = message == null ? null : new JObject { ["message"] = message } };
        }

        public WebApiServer(int port, string databaseFolder)
        {
            folder = databaseFolder;
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                Handle(context);
            }
        }

        void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            Reply reply;
            try
            {
                // /<database>/api/<route...>?<query>
                string raw = request.RawUrl;
                int q = raw.IndexOf('?');
                var segments = (q < 0 ? raw : raw.Substring(0, q)).Split('/').Where(s => s != "").Select(Uri.UnescapeDataString).ToList();
                var call = new Call
                {
                    Method = request.HttpMethod,
                    Query = q < 0 ? "" : raw.Substring(q + 1),
                    Path = segments.Skip(2).SelectMany(Key).ToList(),
                    ContentType = request.ContentType,
                };
                call.Options = Options(call.Query);
                using (var body = new MemoryStream()) { request.InputStream.CopyTo(body); call.Body = body.ToArray(); }
                Console.WriteLine($"{request.HttpMethod} {raw}");

                if (segments.Count < 3 || !segments[1].Equals("api", StringComparison.OrdinalIgnoreCase))
                    reply = Reply.Code(404, "No such endpoint");
                else if (call.Path[0].Equals("AuthorizeUser", StringComparison.OrdinalIgnoreCase))
                    reply = Authorise(segments[0], call, request.Headers["Authorization"]);
                else
                    reply = Authorised(segments[0], call, request.Headers["Authorization"]);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                reply = Reply.Code(500, ex.Message);
            }

            var response = context.Response;
            response.StatusCode = reply.Status;
            byte[] bytes = reply.Bytes ?? (reply.Json == null ? new byte[0] : Encoding.UTF8.GetBytes(reply.Json.ToString(Formatting.None)));
            response.ContentType = reply.Bytes != null ? "application/octet-stream" : "application/json; charset=utf-8";
            response.ContentLength64 = bytes.Length;
            if (bytes.Length > 0) response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        /// <summary>
        /// POST {username, password} answers the JSON string "Bearer &lt;token&gt;"; GET with Basic
        /// credentials answers the bare token. Credentials the database refuses get 401.
        /// </summary>
        Reply Authorise(string database, Call call, string authorization)
        {
            string user, password;
            if (call.Method == "GET")
            {
                string basic = authorization != null && authorization.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))) : ":";
                user = basic.Substring(0, basic.IndexOf(':'));
                password = basic.Substring(basic.IndexOf(':') + 1);
            }
            else
            {
                var credentials = (JObject)call.Json;
                user = (string)Prop(credentials, "username");
                password = (string)Prop(credentials, "password");
            }

            var fw = new ActFramework();
            try
            {
                fw.LogOn(user, password, "127.0.0.1", Path.Combine(folder, database));
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is FileNotFoundException)
            {
                return call.Method == "GET" ? Reply.Code(401) : Reply.Of(ex.Message, 401);
            }
            fw.LogOff();

            string token = Guid.NewGuid().ToString("N");
            lock (sessions) sessions[token] = new Session { database = database, user = user, password = password };
            return call.Method == "GET" ? new Reply { Bytes = Encoding.UTF8.GetBytes(token) } : Reply.Of("Bearer " + token);
        }

        Reply Authorised(string database, Call call, string authorization)
        {
            Session session = null;
            string token = authorization != null && authorization.StartsWith("Bearer ") ? authorization.Substring(7).Trim() : "";
            lock (sessions) sessions.TryGetValue(token, out session);
            if (session == null || !session.database.Equals(database, StringComparison.OrdinalIgnoreCase))
                return Reply.Code(401, "Authorization has been denied for this request.");

            var fw = new ActFramework();
            fw.LogOn(session.user, session.password, "127.0.0.1", Path.Combine(folder, database));
            try
            {
                return new Database(fw, Path.Combine(folder, database)).Route(call);
            }
            finally
            {
                fw.LogOff();
            }
        }

        /// <summary>
        /// A path segment with its record key split off: "(id)" and "('id')" give id, "Name(id)"
        /// gives Name and id.
        /// </summary>
        static IEnumerable<string> Key(string segment)
        {
            var m = Regex.Match(segment, @"^([\w-]*)\('?([^']*)'?\)$");
            return !m.Success ? new[] { segment } : m.Groups[1].Value == "" ? new[] { m.Groups[2].Value } : new[] { m.Groups[1].Value, m.Groups[2].Value };
        }

        /// <summary>
        /// The query's name=value options (a repeated name keeps its last value). A query with no
        /// '=' at all is kept whole under the empty name.
        /// </summary>
        static Dictionary<string, string> Options(string query)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (query != "" && !query.Contains("="))
                options[""] = Uri.UnescapeDataString(query);
            else
                foreach (var part in query.Split('&').Where(p => p.Contains("=")))
                    options[Uri.UnescapeDataString(part.Substring(0, part.IndexOf('=')))] = Uri.UnescapeDataString(part.Substring(part.IndexOf('=') + 1));
            return options;
        }

        internal static JToken Prop(JObject o, string name) => o?.Properties().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;

        /// <summary>
        /// The items a query asks for: those its $filter matches, then one page of them. A page is
        /// $skip/$top, startIndex/pageSize, or page (from 1)/pageSize; defaultTop applies when no
        /// size is given.
        /// </summary>
        internal static JArray Query(IEnumerable<JObject> items, Dictionary<string, string> options, int? defaultTop = null)
        {
            if (options.TryGetValue("$filter", out string filter) && !string.IsNullOrWhiteSpace(filter))
                items = items.Where(i => Filter.Matches(i, filter));

            int? size = Int(options, "$top") ?? Int(options, "pageSize") ?? defaultTop;
            int skip = Int(options, "$skip") ?? Int(options, "startIndex") ?? ((Int(options, "page") ?? 1) - 1) * (size ?? 0);
            items = items.Skip(skip);
            return new JArray(size.HasValue ? items.Take(size.Value) : items);
        }

        static int? Int(Dictionary<string, string> options, string name) => options.TryGetValue(name, out string v) && int.TryParse(v, out int i) ? i : (int?)null;

        public void Dispose()
        {
            if (listener.IsListening) listener.Stop();
            listener.Close();
        }

        /// <summary>
        /// ActWebApiServer.exe port databaseFolder: serves until stopped.
        /// </summary>
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 18104;
            var databases = args.Length > 1 ? args[1] : ".";
            using (var server = new WebApiServer(port, databases))
            {
                server.Start();
                Console.WriteLine($"CRM Web API on http://127.0.0.1:{port}/<database>/api/, databases in {Path.GetFullPath(databases)}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// The $filter conditions the client sends: "field op value" joined by "and", op one of eq,
    /// ne, gt, ge, lt, le, the value a quoted string ('' for a quote), a date or a number. A field
    /// is a property of the item or of its customFields; a filter that is not such a condition is
    /// refused.
    /// </summary>
    static class Filter
    {
        static readonly Regex condition = new Regex(@"^\s*(\w+)\s+(eq|ne|gt|ge|lt|le)\s+('(?:[^']|'')*'|\S+)\s*$", RegexOptions.IgnoreCase);

        // Other names the client uses for a field.
        static readonly Dictionary<string, string> aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["hisTypeName"] = "name" };

        internal static bool Matches(JObject item, string filter)
        {
            foreach (string part in Split(filter))
            {
                var m = condition.Match(part);
                if (!m.Success) throw new ArgumentException("Cannot read the filter: " + filter);
                string name = aliases.TryGetValue(m.Groups[1].Value, out string alias) ? alias : m.Groups[1].Value;
                var field = WebApiServer.Prop(item, name) ?? WebApiServer.Prop(WebApiServer.Prop(item, "customFields") as JObject, name);
                string value = m.Groups[3].Value;
                value = value.StartsWith("'") ? value.Substring(1, value.Length - 2).Replace("''", "'") : value;
                int c = Compare(field, value);
                bool ok;
                switch (m.Groups[2].Value.ToLowerInvariant())
                {
                    case "eq": ok = c == 0; break;
                    case "ne": ok = c != 0; break;
                    case "gt": ok = c > 0; break;
                    case "ge": ok = c >= 0; break;
                    case "lt": ok = c < 0; break;
                    default: ok = c <= 0; break;
                }
                if (!ok) return false;
            }
            return true;
        }

        // The conditions of "a and b", leaving quoted text whole.
        static IEnumerable<string> Split(string filter)
        {
            var parts = new List<string>();
            int start = 0;
            bool quoted = false;
            for (int i = 0; i < filter.Length; i++)
            {
                if (filter[i] == '\'') quoted = !quoted;
                else if (!quoted && string.Compare(filter, i, " and ", 0, 5, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    parts.Add(filter.Substring(start, i - start));
                    start = i + 5;
                    i += 4;
                }
            }
            parts.Add(filter.Substring(start));
            return parts;
        }

        // Dates and numbers compare as such, anything else as text without regard to case. A
        // missing field is less than any value.
        static int Compare(JToken field, string value)
        {
            if (field == null || field.Type == JTokenType.Null) return value == "null" ? 0 : -1;
            if (field.Type == JTokenType.Date && DateTime.TryParse(value, out DateTime date))
                return ((DateTime)field).CompareTo(date);
            if ((field.Type == JTokenType.Integer || field.Type == JTokenType.Float) && decimal.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal number))
                return ((decimal)field).CompareTo(number);
            return string.Compare(field.ToString(), value, StringComparison.OrdinalIgnoreCase);
        }
    }
}
