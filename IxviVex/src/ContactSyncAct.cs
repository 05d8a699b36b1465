using System;
using System.Collections.Generic;

namespace IxviVex
{
    /// <summary>
    /// The CRM side of a contact sync: ContactSyncActSDK reaches the database through the SDK,
    /// ContactSyncActAPI through the Web API.
    /// </summary>
    interface ContactSyncAct
    {
        ContactSyncSettings s { get; set; }
        object myUser { get; set; }

        DateTimeOffset? GetLastSyncDateTime(DateTimeOffset? previousLastSyncDate);
        object GetActContacts(DateTimeOffset? modifiedSince, string limitToGroup);
        object GetNonSyncdActContacts(ContactSync_UserCredentials syncUser);
        object MergeContactLists(object unsyncd, object edited);
        Microsoft.Graph.Contact ToEmailContact(object actContact, List<ContactSync_FieldMap> fieldMap);
        object GetLinkRecord(object actContact, string mailboxName);
        string GetEmailContactID(object actLinkRecord);
        void LinkContact(object actContact, string emailContactId, string mailboxName);
        void RemoveContactLink(string emailContactId, string mailboxName);
    }
}
