// Stand-in for the Microsoft Graph .NET client library (Microsoft.Graph 4.x): the resource types
// the code reads and writes, with the JSON names Microsoft Graph documents (camelCase). Properties
// the JSON carries that a type does not name are kept in AdditionalData.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Microsoft.Graph
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Entity
    {
        public string Id { get; set; }

        [JsonProperty("@odata.type", NullValueHandling = NullValueHandling.Ignore)]
        public string ODataType { get; set; }

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalData { get; set; }
    }

    public class OutlookItem : Entity
    {
        public DateTimeOffset? CreatedDateTime { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
        public string ChangeKey { get; set; }
        public IEnumerable<string> Categories { get; set; }
    }

    public class Contact : OutlookItem
    {
        public string ParentFolderId { get; set; }
        public DateTimeOffset? Birthday { get; set; }
        public string FileAs { get; set; }
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Initials { get; set; }
        public string MiddleName { get; set; }
        public string NickName { get; set; }
        public string Surname { get; set; }
        public string Title { get; set; }
        public string YomiGivenName { get; set; }
        public string YomiSurname { get; set; }
        public string YomiCompanyName { get; set; }
        public string Generation { get; set; }
        public IEnumerable<EmailAddress> EmailAddresses { get; set; }
        public IEnumerable<string> ImAddresses { get; set; }
        public string JobTitle { get; set; }
        public string CompanyName { get; set; }
        public string Department { get; set; }
        public string OfficeLocation { get; set; }
        public string Profession { get; set; }
        public string BusinessHomePage { get; set; }
        public string AssistantName { get; set; }
        public string Manager { get; set; }
        public IEnumerable<string> HomePhones { get; set; }
        public string MobilePhone { get; set; }
        public IEnumerable<string> BusinessPhones { get; set; }
        public PhysicalAddress HomeAddress { get; set; }
        public PhysicalAddress BusinessAddress { get; set; }
        public PhysicalAddress OtherAddress { get; set; }
        public string SpouseName { get; set; }
        public string PersonalNotes { get; set; }
        public IEnumerable<string> Children { get; set; }
    }

    /// <summary>
    /// In the library, this type and the other small nested types (PhysicalAddress, Recipient,
    /// ItemBody) each carry their own AdditionalData and ODataType. In this stub they don't derive
    /// from Entity, so JSON members they don't name are dropped on read.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class EmailAddress
    {
        public string Name { get; set; }
        public string Address { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class PhysicalAddress
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string CountryOrRegion { get; set; }
        public string PostalCode { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Recipient
    {
        public EmailAddress EmailAddress { get; set; }
    }

    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class ItemBody
    {
        /// <summary>
        /// This is a plain string here, where the library types it as a nullable BodyType enum
        /// (text or html).
        /// </summary>
        public string ContentType { get; set; }
        public string Content { get; set; }
    }

    public class Message : OutlookItem
    {
        public DateTimeOffset? ReceivedDateTime { get; set; }
        public DateTimeOffset? SentDateTime { get; set; }
        public bool? HasAttachments { get; set; }
        public string Subject { get; set; }
        public ItemBody Body { get; set; }
        public string BodyPreview { get; set; }
        public string ParentFolderId { get; set; }
        public Recipient Sender { get; set; }
        public Recipient From { get; set; }
        public IEnumerable<Recipient> ToRecipients { get; set; }
        public IEnumerable<Recipient> CcRecipients { get; set; }
        public bool? IsRead { get; set; }
    }

    public class MailFolder : Entity
    {
        public string DisplayName { get; set; }
        public string ParentFolderId { get; set; }
        public int? ChildFolderCount { get; set; }
        public int? UnreadItemCount { get; set; }
        public int? TotalItemCount { get; set; }
        public MailFolderChildFoldersCollectionPage ChildFolders { get; set; }
    }

    public class ContactFolder : Entity
    {
        public string DisplayName { get; set; }
        public string ParentFolderId { get; set; }
    }

    [JsonConverter(typeof(StringEnumConverter), typeof(CamelCaseNamingStrategy))]
    public enum CategoryColor
    {
        None, Preset0, Preset1, Preset2, Preset3, Preset4, Preset5, Preset6, Preset7, Preset8, Preset9, Preset10, Preset11, Preset12,
        Preset13, Preset14, Preset15, Preset16, Preset17, Preset18, Preset19, Preset20, Preset21, Preset22, Preset23, Preset24
    }

    public class OutlookCategory : Entity
    {
        public string DisplayName { get; set; }
        public CategoryColor? Color { get; set; }
    }

    /// <summary>
    /// A file attached to a message, as the message's attachments list gives it.
    /// </summary>
    public class MessageAttachment : Entity
    {
        public string Name { get; set; }
        public string ContentType { get; set; }
        public int? Size { get; set; }
        public bool? IsInline { get; set; }
        public DateTimeOffset? LastModifiedDateTime { get; set; }
        public byte[] ContentBytes { get; set; }
    }

    public class DirectoryObject : Entity
    {
    }

    public class User : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Mail { get; set; }
        public string UserPrincipalName { get; set; }
        public string JobTitle { get; set; }
    }

    public class Group : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string Mail { get; set; }
    }

    public class OrgContact : DirectoryObject
    {
        public string DisplayName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public string Mail { get; set; }
        public string CompanyName { get; set; }
        public string JobTitle { get; set; }
    }

    public class Site : Entity
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string WebUrl { get; set; }
    }

    public class Drive : Entity
    {
        public string Name { get; set; }
        public string DriveType { get; set; }
        public string WebUrl { get; set; }
    }
}
