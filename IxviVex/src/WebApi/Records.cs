using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace IxviVex.WebApi
{
    /// <summary>
    /// A contact as the Web API sends it. Every field the record holds is also in customFields,
    /// by its field name, so a field map can read any field by the name the SDK uses.
    /// </summary>
    public class Contact
    {
        public string id { get; set; }
        public string fullName { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string company { get; set; }
        public string emailAddress { get; set; }
        public DateTime? created { get; set; }
        public DateTime? edited { get; set; }

        [JsonProperty("customFields")]
        public Dictionary<string, object> Extended_Properties { get; set; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        [JsonIgnore]
        public Guid ContactId
        {
            get { return Guid.TryParse(id, out Guid g) ? g : Guid.Empty; }
            set { id = value.ToString(); }
        }

        [JsonIgnore]
        public string Name
        {
            get { return fullName; }
            set { fullName = value; }
        }
    }

    public class Group
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    public class History
    {
        public string id { get; set; }
        public string regarding { get; set; }
        public string details { get; set; }
        public DateTime? startTime { get; set; }
        public DateTime? endTime { get; set; }
        public string historyTypeName { get; set; }
        public List<LinkedRecord> contacts { get; set; }
    }

    public class HistoryType
    {
        public string id { get; set; }
        public string name { get; set; }
    }

    /// <summary>
    /// An open activity (task, call, meeting, follow-up) of one or more contacts.
    /// </summary>
    public class Activity
    {
        public string id { get; set; }
    }

    public class Attachment
    {
        public string fileName { get; set; }
    }

    /// <summary>
    /// The server's answer to an attachment upload.
    /// </summary>
    public class AttachmentResponse
    {
        public Attachment attachment { get; set; }
    }

    public class Address
    {
        public string line1 { get; set; }
        public string line2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postalCode { get; set; }
        public string country { get; set; }
    }

    public class Field
    {
        public string name { get; set; }
        public Picklist picklist { get; set; }
    }

    public class Picklist
    {
        public string id { get; set; }
    }

    public class DropDown
    {
        public string id { get; set; }
        public string name { get; set; }
        public List<string> items { get; set; }
    }

    /// <summary>
    /// The credentials posted to the authorise endpoint.
    /// </summary>
    public class ActUser
    {
        public string username { get; set; }
        public string password { get; set; }

        public ActUser(string username, string password)
        {
            this.username = username;
            this.password = password;
        }
    }

    /// <summary>
    /// Header names, schemes and paths some requests use.
    /// </summary>
    public static class Constants
    {
        public const string ActDatabaseNameKey = "ActDatabaseName";
        public const string AuthenticationScheme = "Bearer";
        public const string ApplicationJsonMimeType = "application/json";
        public const string PicklistPath = "";
    }

    public static class JSONConvert
    {
        /// <summary>
        /// Returns the object, or default with the parser's message in error when the text does
        /// not read as T.
        /// </summary>
        public static T DeserialzeObject<T>(string json, out string error)
        {
            error = null;
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException ex)
            {
                error = ex.Message;
                return default(T);
            }
        }
    }
}
