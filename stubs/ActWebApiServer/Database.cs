// Stand-in for the CRM's Web API server: the resources it serves, read and written through the
// CRM SDK stand-in (Act.Framework) on one logged-on session. The few writes that SDK offers no call
// for (deleting a contact, setting a history's times or attachment) edit the database file in the
// SDK stand-in's format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.CustomEntities;
using Act.Framework.Groups;
using Group = Act.Framework.Groups.Group;
using Act.Framework.Histories;
using Act.Framework.MutableEntities;
using Act.Framework.PickLists;
using Act.Framework.SupplementalFiles;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Call = ActWebApiServer.WebApiServer.Call;
using Reply = ActWebApiServer.WebApiServer.Reply;

namespace ActWebApiServer
{
    class Database
    {
        readonly ActFramework fw;
        readonly string file;

        public Database(ActFramework framework, string databaseFile)
        {
            fw = framework;
            file = File.Exists(databaseFile) || !File.Exists(databaseFile + ".json") ? databaseFile : databaseFile + ".json";
        }

        public Reply Route(Call call)
        {
            var path = call.Path;
            string resource = path[0].ToLowerInvariant();
            string id = path.Count > 1 ? path[1] : null;
            string sub = path.Count > 2 ? path[2].ToLowerInvariant() : null;

            switch (call.Method + " " + resource)
            {
                case "GET contacts":
                    if (id == null) return Reply.Of(Contacts(call.Options));
                    var contact = Contact(id);
                    if (contact == null) return Reply.Code(404, "No contact " + id);
                    switch (sub)
                    {
                        case null: return Reply.Of(ContactJson(contact));
                        case "histories": return Reply.Of(WebApiServer.Query(Histories(contact.ID), call.Options));
                        // A contact's documents: its histories that carry a file.
                        case "documents": return Reply.Of(WebApiServer.Query(Histories(contact.ID).Where(h => h["attachment"].HasValues), call.Options));
                        case "notes": return Reply.Of(WebApiServer.Query(Notes(contact.ID), call.Options));
                        case "tasks": return Reply.Of(WebApiServer.Query(Activities(contact, false), call.Options));
                        case "followups": return Reply.Of(WebApiServer.Query(Activities(contact, true), call.Options));
                    }
                    break;
                case "POST contacts":
                case "PATCH contacts":
                case "PATCH contact":
                    contact = id == null ? fw.Contacts.CreateContact() : Contact(id);
                    if (contact == null) return Reply.Code(404, "No contact " + id);
                    SetFields(contact, fw.Contacts.GetContactFieldDescriptors(), (JObject)call.Json);
                    contact.Update();
                    return Reply.Of(ContactJson(contact), id == null ? 201 : 200);
                case "DELETE contacts":
                    if (Contact(id) == null) return Reply.Code(404, "No contact " + id);
                    EditStored("Contact", id, null);
                    return Reply.Code(204);

                case "GET groups":
                    if (id == null) return Reply.Of(WebApiServer.Query(fw.Groups.GetGroups(null).Cast<Group>().Select(GroupJson), call.Options));
                    var group = fw.Groups.GetGroupsByID(null, new[] { Guid.TryParse(id, out Guid g) ? g : Guid.Empty }).Cast<Group>().FirstOrDefault();
                    if (group == null) return Reply.Code(404, "No group " + id);
                    var members = group.GetContacts(null).Cast<Contact>().Select(ContactJson).OrderByDescending(c => (DateTime?)c["edited"]);
                    if (sub == "associatedcontacts") return Reply.Of(WebApiServer.Query(members, call.Options));
                    if (sub == "contacts")
                    {
                        // The contacts' ids as "contactId:'<id>'", sorted by name when asked.
                        if (call.Options.TryGetValue("sortByName", out string byName) && byName == "true")
                            members = members.OrderBy(c => (string)c["fullName"]);
                        return Reply.Of(new JArray(WebApiServer.Query(members, call.Options).Select(c => $"contactId:'{c["id"]}'")));
                    }
                    break;
                case "PATCH groups":
                case "PATCH group":
                    group = fw.Groups.GetGroupsByID(null, new[] { Guid.TryParse(id, out g) ? g : Guid.Empty }).Cast<Group>().FirstOrDefault();
                    if (group == null) return Reply.Code(404, "No group " + id);
                    SetFields(group, fw.Groups.GetGroupFieldDescriptors(), (JObject)call.Json);
                    group.Update();
                    return Reply.Of(GroupJson(group));
                case "PATCH companies":
                case "PATCH company":
                    var company = fw.Companies.GetCompaniesByID(null, new[] { Guid.TryParse(id, out g) ? g : Guid.Empty }).Cast<Company>().FirstOrDefault();
                    if (company == null) return Reply.Code(404, "No company " + id);
                    SetFields(company, fw.Companies.GetCompanyFieldDescriptors(), (JObject)call.Json);
                    company.Update();
                    return Reply.Code(200);

                case "GET histories":
                    if (id == null) return Reply.Of(WebApiServer.Query(Histories(null), call.Options));
                    var history = Histories(null).FirstOrDefault(h => (string)h["id"] == path.Last());
                    return history == null ? Reply.Code(404, "No history " + path.Last()) : Reply.Of(history);
                case "POST histories":
                    return CreateHistory((JObject)call.Json);
                case "PATCH histories":
                case "PATCH history":
                    return PatchHistory(path.Last(), (JObject)call.Json);
                case "GET types":
                    return Reply.Of(WebApiServer.Query(HistoryTypes(), call.Options));
                case "GET notes":
                    return Reply.Of(WebApiServer.Query(Notes(null), call.Options));
                case "GET tasks":
                    return Reply.Of(WebApiServer.Query(Activities(null, false), call.Options));

                case "POST attachments":
                    return Attach(call);
                case "GET attachments":
                    var owner = fw.Histories.GetHistoryByID(Guid.TryParse(path.Last(), out g) ? g : Guid.Empty);
                    if (owner == null || !owner.HasAttachment || !File.Exists(owner.AttachmentFileName)) return Reply.Code(404, "No attachment");
                    return new Reply { Bytes = File.ReadAllBytes(owner.AttachmentFileName) };
                case "DELETE attachments":
                    owner = fw.Histories.GetHistoryByID(Guid.TryParse(call.Options.TryGetValue("recordId", out string rid) ? rid : "", out g) ? g : Guid.Empty);
                    if (owner == null || !owner.HasAttachment) return Reply.Code(404, "No attachment");
                    if (File.Exists(owner.AttachmentFileName)) File.Delete(owner.AttachmentFileName);
                    EditStored("History", owner.ID.ToString(), f => { f.Remove("AttachmentFileName"); f.Remove("AttachmentDisplayName"); });
                    return Reply.Code(200);

                case "GET fields":
                    return Reply.Of(WebApiServer.Query(Fields(), call.Options));
                case "GET dropdowns":
                    var list = PickList(path.Last());
                    return id == null ? Reply.Of(new JArray(fw.PickLists.GetPickLists().Cast<PickList>().Select(DropDownJson)))
                         : list == null ? Reply.Code(404, "No drop-down " + path.Last()) : Reply.Of(DropDownJson(list));
                case "PUT dropdowns":
                    list = PickList(path.Last());
                    if (list == null) return Reply.Code(404, "No drop-down " + path.Last());
                    foreach (var item in ((JObject)call.Json)["items"] ?? new JArray())
                    {
                        var value = new PickListItem((string)item, null);
                        if (!list.Items.Contains(value)) list.Items.Add(value);
                    }
                    fw.PickLists.UpdatePickList(list);
                    return Reply.Of(DropDownJson(PickList(PickListId(list.Name))));

                case "GET customtables":
                case "PUT customtables":
                    return CustomTable(call, id, path.Count > 2 ? path[2] : null);

                case "GET myrecord":
                    var me = fw.CurrentUser.Contact;
                    return me == null ? Reply.Code(404, "The user has no contact record") : Reply.Of(ContactJson(me));
                case "GET users":
                    return Reply.Of(WebApiServer.Query(fw.Users.Users.Select(u => new JObject
                    {
                        ["id"] = u.ID.ToString(),
                        ["username"] = u.UserLogOn,
                        ["displayName"] = u.DisplayName,
                        ["role"] = u.Role?.Name,
                        ["email"] = u.Contact == null ? null : (string)Value(u.Contact, fw.Contacts.GetContactFieldDescriptors(), "E-mail", "Email", "EmailAddress"),
                    }), call.Options));
            }
            return Reply.Code(404, "No such endpoint");
        }

        #region Contacts, groups and fields

        Contact Contact(string id) =>
            Guid.TryParse(id, out Guid g) ? fw.Contacts.GetContactsByID(null, new[] { g }).Cast<Contact>().FirstOrDefault() : null;

        /// <summary>
        /// Contacts newest edit first. Besides OData options the query may be ids joined by "', '"
        /// (those contacts). Without a page size the first 50 are answered.
        /// </summary>
        JArray Contacts(Dictionary<string, string> options)
        {
            var contacts = fw.Contacts.GetContacts(null).Cast<Contact>().Select(ContactJson).OrderByDescending(c => (DateTime?)c["edited"]).ToList();
            if (options.TryGetValue("", out string raw))
            {
                var ids = raw.Split(new[] { "', '" }, StringSplitOptions.None).Select(s => s.Trim('\'', ' ')).ToList();
                contacts = contacts.Where(c => ids.Contains((string)c["id"])).ToList();
                options = new Dictionary<string, string>();
            }
            return WebApiServer.Query(contacts, options, 50);
        }

        /// <summary>
        /// A contact with every field it holds under customFields, by the field's name, column and
        /// display name, so a field can be read by any name the SDK knows it by.
        /// </summary>
        JObject ContactJson(Contact c)
        {
            var descriptors = fw.Contacts.GetContactFieldDescriptors();
            var custom = new JObject();
            // Names come first, as the SDK looks a field up by its name before its other names.
            foreach (var names in new Func<MutableEntityFieldDescriptor, string>[] { d => d.Name, d => d.ColumnName, d => d.DisplayName })
                foreach (var d in descriptors)
                {
                    var value = d.GetValue(c);
                    if (value != null && names(d) != null && custom.Property(names(d), StringComparison.OrdinalIgnoreCase) == null)
                        custom[names(d)] = JToken.FromObject(value);
                }

            return new JObject
            {
                ["id"] = c.ID.ToString(),
                ["fullName"] = c.FullName,
                ["firstName"] = c.FirstName,
                ["lastName"] = c.LastName,
                ["company"] = (string)Value(c, descriptors, "Company", "CompanyName"),
                ["emailAddress"] = (string)Value(c, descriptors, "E-mail", "Email", "EmailAddress"),
                ["created"] = Date(Value(c, descriptors, "CreateDate", "Create Date")),
                ["edited"] = c.LastModified == DateTimeOffset.MinValue ? null : new JValue(c.LastModified.DateTime),
                ["customFields"] = custom,
            };
        }

        JObject GroupJson(Group g)
        {
            var descriptors = fw.Groups.GetGroupFieldDescriptors();
            return new JObject
            {
                ["id"] = g.ID.ToString(),
                ["name"] = g.Name,
                ["description"] = (string)Value(g, descriptors, "Description"),
                ["edited"] = Date(Value(g, descriptors, "EditDate", "Edit Date")),
            };
        }

        static JToken Date(object value) => value is DateTime d ? new JValue(d) : null;

        static MutableEntityFieldDescriptor Descriptor(IEnumerable<MutableEntityFieldDescriptor> descriptors, string name) =>
            descriptors.FirstOrDefault(d => new[] { d.Name, d.ColumnName, d.DisplayName }.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)));

        static object Value(MutableEntity e, IEnumerable<MutableEntityFieldDescriptor> descriptors, params string[] names) =>
            names.Select(n => Descriptor(descriptors, n)).FirstOrDefault(d => d != null)?.GetValue(e);

        /// <summary>
        /// Writes the record's JSON properties to its fields: the name properties of a contact,
        /// company and e-mail, and any field by name, at the top level or under customFields.
        /// </summary>
        static void SetFields(MutableEntity e, MutableEntityFieldDescriptor[] descriptors, JObject body)
        {
            // customFields first: a record read back carries every old value there, and the changed properties win.
            foreach (var p in body.Properties().OrderBy(q => q.Name != "customFields"))
            {
                if (p.Value is JObject custom && p.Name == "customFields")
                {
                    foreach (var f in custom.Properties()) Descriptor(descriptors, f.Name)?.SetValue(e, Plain(f.Value));
                    continue;
                }
                var contact = e as Contact;
                switch (p.Name)
                {
                    case "id": case "created": case "edited": break;
                    case "fullName" when contact != null: contact.FullName = (string)p.Value; break;
                    case "firstName" when contact != null: contact.FirstName = (string)p.Value; break;
                    case "lastName" when contact != null: contact.LastName = (string)p.Value; break;
                    case "company": Descriptor(descriptors, "Company")?.SetValue(e, Plain(p.Value)); break;
                    case "emailAddress": (Descriptor(descriptors, "E-mail") ?? Descriptor(descriptors, "Email"))?.SetValue(e, Plain(p.Value)); break;
                    default: Descriptor(descriptors, p.Name)?.SetValue(e, Plain(p.Value)); break;
                }
            }
        }

        static object Plain(JToken t) => t is JValue v ? v.Value : t?.ToString();

        IEnumerable<JObject> Fields()
        {
            var types = new Dictionary<string, IEnumerable<MutableEntityFieldDescriptor>>
            {
                ["Contact"] = fw.Contacts.GetContactFieldDescriptors(),
                ["Company"] = fw.Companies.GetCompanyFieldDescriptors(),
                ["Group"] = fw.Groups.GetGroupFieldDescriptors(),
            };
            foreach (var type in types)
                foreach (var d in type.Value)
                {
                    var list = fw.PickLists.GetPickList(d);
                    yield return new JObject
                    {
                        ["name"] = d.Name,
                        ["displayName"] = d.DisplayName,
                        ["recordType"] = type.Key,
                        ["fieldType"] = d.FieldType.ToString(),
                        ["picklist"] = list == null ? null : new JObject { ["id"] = PickListId(list.Name) },
                    };
                }
        }

        /// <summary>
        /// A pick list's id: a Guid made from its name, as names may hold '/'.
        /// </summary>
        static string PickListId(string name) =>
            new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(name.ToLowerInvariant()))).ToString();

        PickList PickList(string id) => fw.PickLists.GetPickLists().Cast<PickList>().FirstOrDefault(l => PickListId(l.Name) == id);

        static JObject DropDownJson(PickList list) => new JObject
        {
            ["id"] = PickListId(list.Name),
            ["name"] = list.Name,
            ["items"] = new JArray(list.Items.Cast<PickListItem>().Select(i => i.ToString())),
        };

        #endregion

        #region Histories, notes and activities

        static JArray Links(IEnumerable<Contact> contacts) => new JArray(contacts.Select(c => new JObject { ["id"] = c.ID.ToString(), ["name"] = c.FullName }));

        /// <summary>
        /// Histories (of one contact, or all), newest first. A history's contacts are the contacts
        /// whose histories hold it.
        /// </summary>
        IEnumerable<JObject> Histories(Guid? contactId)
        {
            var found = new Dictionary<Guid, History>();
            var linked = new Dictionary<Guid, List<Contact>>();
            foreach (Contact c in fw.Contacts.GetContacts(null))
                foreach (History h in fw.Histories.GetHistories(null, c, null, true))
                {
                    found[h.ID] = h;
                    (linked.TryGetValue(h.ID, out var l) ? l : linked[h.ID] = new List<Contact>()).Add(c);
                }
            foreach (Group g in fw.Groups.GetGroups(null))
                foreach (History h in fw.Histories.GetHistories(null, g, Act.Framework.ComponentModel.AggregationType.Self, null, true))
                    found[h.ID] = h;

            return found.Values
                .Where(h => contactId == null || (linked.TryGetValue(h.ID, out var l) && l.Any(c => c.ID == contactId)))
                .OrderByDescending(h => h.StartTime)
                .Select(h => new JObject
                {
                    ["id"] = h.ID.ToString(),
                    ["regarding"] = h.Regarding,
                    ["details"] = h.Details,
                    ["startTime"] = h.StartTime,
                    ["endTime"] = h.EndTime,
                    ["historyTypeID"] = h.HistoryTypeID,
                    ["historyTypeName"] = h.HistoryType?.Name,
                    ["created"] = h.CreateDate,
                    ["edited"] = h.EditDate,
                    ["contacts"] = Links(linked.TryGetValue(h.ID, out var l) ? l : new List<Contact>()),
                    ["attachment"] = h.HasAttachment ? new JObject { ["fileName"] = h.AttachmentFileName, ["displayName"] = h.AttachmentDisplayName } : null,
                });
        }

        Reply CreateHistory(JObject body)
        {
            var ids = (body["contacts"] ?? new JArray()).Select(c => Guid.TryParse((string)c["id"], out Guid g) ? g : Guid.Empty).ToArray();
            var contacts = fw.Contacts.GetContactsByID(null, ids);
            if (contacts.Count == 0) return Reply.Code(400, "A history needs a contact");

            var type = fw.Histories.GetHistoryType((string)body["historyTypeName"] ?? "");
            var start = (DateTime?)body["startTime"] ?? DateTime.Now;
            var user = fw.CurrentUser.ID;
            var h = fw.Histories.CreateHistory(contacts, null, null, null, Guid.Empty, type, false, start, (DateTime?)body["endTime"] ?? start,
                (string)body["regarding"], (string)body["details"], null, user, user);
            return Reply.Of(Histories(null).First(j => (string)j["id"] == h.ID.ToString()), 201);
        }

        Reply PatchHistory(string id, JObject body)
        {
            var h = fw.Histories.GetHistoryByID(Guid.TryParse(id, out Guid g) ? g : Guid.Empty);
            if (h == null) return Reply.Code(404, "No history " + id);
            if (body["regarding"] != null) h.Regarding = (string)body["regarding"];
            if (body["details"] != null) h.Details = (string)body["details"];
            h.Update();
            EditStored("History", id, f =>
            {
                if (body["startTime"] != null) f["StartTime"] = ((DateTime)body["startTime"]).ToString("s");
                if (body["endTime"] != null) f["EndTime"] = ((DateTime)body["endTime"]).ToString("s");
            });
            return Reply.Of(new JObject { ["id"] = id, ["regarding"] = h.Regarding, ["details"] = h.Details });
        }

        IEnumerable<JObject> HistoryTypes() =>
            fw.Activities.GetActivityTypes().SelectMany(a => fw.Histories.GetHistoryTypes(a, true))
              .Select(t => new JObject { ["id"] = t.HistoryTypeId, ["name"] = t.Name, ["activityTypeName"] = t.ActivityTypeName });

        IEnumerable<JObject> Notes(Guid? contactId)
        {
            var notes = new Dictionary<Guid, JObject>();
            foreach (Contact c in fw.Contacts.GetContacts(null))
                if (contactId == null || c.ID == contactId)
                    foreach (Act.Framework.Notes.Note n in fw.Notes.GetNotes(null, c, null, true))
                    {
                        if (!notes.ContainsKey(n.ID))
                            notes[n.ID] = new JObject { ["id"] = n.ID.ToString(), ["noteText"] = n.NoteText, ["created"] = n.CreateDate, ["contacts"] = new JArray() };
                        ((JArray)notes[n.ID]["contacts"]).Add(new JObject { ["id"] = c.ID.ToString(), ["name"] = c.FullName });
                    }
            return notes.Values.OrderByDescending(n => (DateTime)n["created"]);
        }

        /// <summary>
        /// Activities of one contact (or all); follow-ups are those not yet cleared.
        /// </summary>
        IEnumerable<JObject> Activities(Contact contact, bool openOnly) =>
            fw.Activities.GetActivitiesForContact(null, null, contact, FirstInstanceRestriction.None).Cast<Activity>()
              .Where(a => !openOnly || !a.IsCleared)
              .OrderBy(a => a.OccurTime)
              .Select(a => new JObject
              {
                  ["id"] = a.ID.ToString(),
                  ["regarding"] = a.Regarding,
                  ["details"] = a.Details,
                  ["activityTypeName"] = a.Type?.Name,
                  ["startTime"] = a.OccurTime,
                  ["endTime"] = a.OccurEndTime,
                  ["contacts"] = Links(fw.Activities.ActivityContactsAsContactList(a, null).Cast<Contact>()),
              });

        /// <summary>
        /// The file of a multipart/form-data upload goes to the database's attachments folder and
        /// onto the history.
        /// </summary>
        Reply Attach(Call call)
        {
            var h = fw.Histories.GetHistoryByID(Guid.TryParse(call.Options.TryGetValue("parentRecordId", out string id) ? id : "", out Guid g) ? g : Guid.Empty);
            if (h == null) return Reply.Code(404, "No history " + id);

            string boundary = "--" + Regex.Match(call.ContentType ?? "", "boundary=\"?([^\";]+)").Groups[1].Value;
            string text = Encoding.GetEncoding(28591).GetString(call.Body);
            int start = text.IndexOf(boundary);
            int headerEnd = start < 0 ? -1 : text.IndexOf("\r\n\r\n", start);
            if (boundary == "--" || headerEnd < 0) return Reply.Code(400, "No file in the request");
            string fileName = Regex.Match(text.Substring(start, headerEnd - start), "filename=\"?([^\";\r\n]*)").Groups[1].Value;
            int end = text.IndexOf("\r\n" + boundary, headerEnd + 4);

            string name = Path.GetFileName(fileName.Replace('\\', '/'));
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "_" + name);
            File.WriteAllBytes(temp, call.Body.Skip(headerEnd + 4).Take(end - headerEnd - 4).ToArray());
            var attachment = fw.SupplementalFileManager.CreateAttachment(AttachmentMate.History, temp, name, true);
            EditStored("History", h.ID.ToString(), f => { f["AttachmentFileName"] = attachment.FileName; f["AttachmentDisplayName"] = attachment.DisplayName; });

            return Reply.Of(new JObject
            {
                ["attachment"] = new JObject
                {
                    ["fileName"] = name,
                    ["displayName"] = attachment.DisplayName,
                    ["fileExtension"] = Path.GetExtension(name),
                    ["fileSize"] = new FileInfo(attachment.FileName).Length,
                }
            });
        }

        #endregion

        #region Custom tables

        /// <summary>
        /// GET customtables/&lt;table&gt;[?$filter=&lt;filter&gt;]; PUT
        /// customtables/&lt;table&gt;(&lt;id&gt;) writes the record, adding it when there is none with that
        /// id. A record is its id, its parent contact's id and its fields by name.
        /// </summary>
        Reply CustomTable(Call call, string table, string key)
        {
            var descriptor = table == null ? null : fw.CustomEntities.GetEntityDescriptor(table);
            if (descriptor == null) return Reply.Code(404, "No table " + table);
            var manager = fw.CustomEntities.GetSubEntityManager<CustomSubEntity>(descriptor);
            var fields = manager.GetCustomEntityFieldDescriptors();

            Func<CustomSubEntity, JObject> json = e =>
            {
                var o = new JObject { ["id"] = e.ID.ToString(), ["parentId"] = e.GetContacts(null).Cast<Contact>().FirstOrDefault()?.ID.ToString() };
                foreach (var f in fields) o[f.Name] = JToken.FromObject(f.GetValue(e) ?? "");
                return o;
            };

            if (call.Method == "GET")
            {
                var records = manager.GetCustomEntities(null).Cast<CustomSubEntity>().Select(json);
                return Reply.Of(WebApiServer.Query(records, call.Options));
            }

            var body = (JObject)call.Json;
            var record = manager.GetCustomEntitiesByID(null, Guid.TryParse(key, out Guid g) ? g : Guid.Empty).Cast<CustomSubEntity>().FirstOrDefault() ?? manager.CreateCustomEntity();
            foreach (var p in body.Properties().Where(p => p.Name != "id" && p.Name != "parentId"))
                Descriptor(fields, p.Name)?.SetValue(record, Plain(p.Value));
            if (body["parentId"] != null)
                record.SetContacts(fw.Contacts.GetContactsByID(null, new[] { Guid.TryParse((string)body["parentId"], out g) ? g : Guid.Empty }));
            record.Update();
            return Reply.Of(json(record));
        }

        #endregion

        /// <summary>
        /// Changes (or, with no edit, removes) one stored record in the database file.
        /// </summary>
        void EditStored(string kind, string id, Action<JObject> edit)
        {
            JObject db;
            using (var reader = new JsonTextReader(new StringReader(File.ReadAllText(file))) { DateParseHandling = DateParseHandling.None })
                db = JObject.Load(reader);
            var record = (db["records"]?[kind] as JArray)?.Children<JObject>().FirstOrDefault(r => string.Equals((string)r["id"], id, StringComparison.OrdinalIgnoreCase));
            if (record == null) return;
            if (edit == null)
                record.Remove();
            else
                edit(record["f"] as JObject ?? (JObject)(record["f"] = new JObject()));
            File.WriteAllText(file, db.ToString());
        }
    }
}
