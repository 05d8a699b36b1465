/*
 * Defines the data shapes for syncing contacts between an Act database and an email account. One
 * shape maps an Act field to an email field, with an optional direction and a set value. The other
 * holds per-user credentials and sync state, which Json.NET can serialise with the direction
 * written as its enum name.
 */
using System;
using System.Security.Authentication;
using System.Security.Cryptography;
using Act.Framework;
using Microsoft.Identity.Client;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace IxviVex
{
    public class ContactSync_FieldMap
    {
        public string actFieldname { get; set; }
        public string emailFieldname { get; set; }
        /// <summary>
        /// Nullable, so a mapping can leave its direction unset.
        /// </summary>
        public SyncDirection? direction { get; set; } 
        public string setValue { get; set; } 
    }

    public class ContactSync_UserCredentials
    {
        public string actUsername { get; set; }
        public string emailAccount { get; set; }
        public string emailPassword { get; set; }
        public string emailAddress { get; set; }

        public string emailUser
        {
            get
            {
                return (string.IsNullOrWhiteSpace(emailAccount)) ? emailAddress : emailAccount;
            }
        }

        public string SyncGroupName { get; set; } 

        /// <summary>
        /// Both attributes make Json.NET write and read direction as its enum name rather than its
        /// number.
        /// </summary>
        [JsonProperty(ItemConverterType = typeof(StringEnumConverter))]
        [JsonConverter(typeof(StringEnumConverter))]
        public SyncDirection direction { get; set; }
        public bool? InitialiseEmailContacts { get; set; }
        public bool? SyncEmailContacts { get; set; }
        public DateTimeOffset? lastRun { get; set; }
        public DateTimeOffset? lastActDbSyncDate { get; set; }
        public bool useDefaultCredentials { get; set; }

        public string date { get; set; }

        public string accessToken { get; set; }
        /// <summary>
        /// True for any non-empty token, even whitespace; authoriseLabel picks its text from this.
        /// </summary>
        public bool isAuthorised
        {
            get { return !string.IsNullOrEmpty(this.accessToken); }
        }

        public string authoriseLabel
        {
            get { return (isAuthorised) ? "Revoke Access" : "Authorise with Google"; }
        }

        public string registrationToken { get; set; }

        /// <summary>
        /// New credentials start with both sync flags off, two-way direction, and date set to the
        /// local creation time as text.
        /// </summary>
        public ContactSync_UserCredentials()
        {
            this.date = DateTimeOffset.Now.ToString("dddd dd MMM yyyy - HH:mm:ss");
            this.useDefaultCredentials = false;
            this.SyncEmailContacts = false;
            this.InitialiseEmailContacts = false;
            this.direction = SyncDirection.twoWay;
        }
    }

    public class ContactSyncAction
    {
        public ContactSyncAction()
        {
        }
    }
}
