/*
 * Holds the contact sync settings and reads and writes them as a JSON file through Json.NET. The
 * settings cover the Exchange or Gmail side, the Act side, an optional SQL connection, per-user
 * credentials and a field map. Load reads the file, decrypts the stored passwords with
 * Encryption.Decrypt when encryptedPasswords is set, and fills in DefaultFieldMap when the file
 * has no map. Save never serializes this instance itself. It builds a fresh copy with every
 * password passed through Encryption.Encrypt and the flag forced to true, so a saved file is
 * always decrypted on the next Load. The in-memory object keeps plaintext passwords, and only the
 * file holds the encrypted ones.
 */
using Microsoft.Win32.TaskScheduler;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;

namespace IxviVex
{
    /// <summary>
    /// JSON keys come from these property names as written, so renaming a property beyond its
    /// casing means older files no longer fill it. Save copies properties one by one, so a new
    /// property must also be added there or it is dropped on save.
    /// </summary>
    public class ContactSyncSettings
    {
        /// <summary>
        /// Defaults to true, and Json.NET runs this initializer before reading the file, so a file
        /// with no encryptedPasswords key is treated as encrypted by Load.
        /// </summary>
        public bool encryptedPasswords { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = true;
        public string ewsUrl { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public string exchangeVersion { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = "Exchange2010_SP2";
        /// <summary>
        /// Computed and read-only: it is true only for the exact, case-sensitive string
        /// "Exchange2010_SP2", which is also the default. Json.NET writes it to the file but
        /// ignores it on load.
        /// </summary>
        public bool exchange2010 { [MethodImpl(MethodImplOptions.NoInlining)] get { return this.exchangeVersion == "Exchange2010_SP2"; } }
        public bool useOAuth { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public bool useGmail { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = false;
        public bool useActWebApi { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = false;
        public string actWebApiUrl { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = "";
        public string actDatabase { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public string actHost { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public string actUsername { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public string actPassword { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public string supportEmail { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public ContactSync_UserCredentials masterAccount { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public string sqlConnection { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        /// <summary>
        /// True for any non-null, non-empty connection string, including one made only of spaces.
        /// Like exchange2010, it is written to the file but never read back.
        /// </summary>
        public bool useSQL { [MethodImpl(MethodImplOptions.NoInlining)] get { return !String.IsNullOrEmpty(this.sqlConnection); } }
        public int? backDateMinutes { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public int? backDateFirstRunDays { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public string ScheduledTaskName { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        /// <summary>
        /// When encryptedPasswords is true, Load loops over this list without a null check, so a
        /// file with that flag is expected to carry the list.
        /// </summary>
        public List<ContactSync_UserCredentials> userCredentials { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        public List<ContactSync_FieldMap> fieldMap { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
        /// <summary>
        /// Returns a settings object with plaintext passwords. File and parse errors from
        /// File.ReadAllText and JsonConvert propagate to the caller unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        public static ContactSyncSettings Load(string jsonFilename)
        {
            ContactSyncSettings jsonSettings = JsonConvert.DeserializeObject<ContactSyncSettings>(File.ReadAllText(jsonFilename));

            //  decode passwords to be insecure again
            if (jsonSettings.encryptedPasswords == true)
            {
                // This literal key must stay identical to the one Save passes to
                // Encryption.Encrypt, or passwords written by Save will not decrypt here.
                jsonSettings.actPassword = Encryption.Decrypt(jsonSettings.actPassword, "j4mc.pw.com");

                // masterAccount may be absent from the file, so it is guarded, unlike
                // userCredentials below.
                if (jsonSettings.masterAccount != null)
                    jsonSettings.masterAccount.emailPassword = Encryption.Decrypt(jsonSettings.masterAccount.emailPassword, "j4mc.pw.com");

                foreach (ContactSync_UserCredentials u in jsonSettings.userCredentials)
                    u.emailPassword = Encryption.Decrypt(u.emailPassword, "j4mc.pw.com");
            }

            // Only a missing or null map is replaced. A file holding an empty array keeps an empty
            // map, so a user can save with no mappings and have that survive a reload.
            if (jsonSettings.fieldMap == null)
                jsonSettings.fieldMap = DefaultFieldMap();


            return (jsonSettings);
        }
        /// <summary>
        /// Writes a copy so that encrypting the passwords leaves this instance's plaintext values
        /// untouched for further use.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        public void Save(string jsonFilename)
        {
            //  obfuscate the AcT! and email passwords for storage
            ContactSyncSettings jsonSettings = new ContactSyncSettings();
            jsonSettings.actDatabase = this.actDatabase;
            jsonSettings.actHost = this.actHost;
            jsonSettings.actPassword = Encryption.Encrypt(this.actPassword, "j4mc.pw.com");
            jsonSettings.actUsername = this.actUsername;
            jsonSettings.useActWebApi = this.useActWebApi;
            jsonSettings.actWebApiUrl = this.actWebApiUrl;
            // Forced to true whatever this.encryptedPasswords holds, because every password in the
            // copy has just been encrypted.
            jsonSettings.encryptedPasswords = true;
            jsonSettings.useOAuth = this.useOAuth;
            jsonSettings.useGmail = this.useGmail;
            jsonSettings.ewsUrl = this.ewsUrl;
            jsonSettings.exchangeVersion = this.exchangeVersion;
            jsonSettings.sqlConnection = this.sqlConnection;
            jsonSettings.supportEmail = this.supportEmail;
            jsonSettings.backDateFirstRunDays = this.backDateFirstRunDays;
            jsonSettings.backDateMinutes = this.backDateMinutes;
            // Assigns the same list object rather than a copy. That is harmless here because the
            // copy is only serialized.
            jsonSettings.fieldMap = this.fieldMap;
            jsonSettings.ScheduledTaskName = this.ScheduledTaskName;

            // masterAccount is always written as an object. A null masterAccount therefore comes
            // back after a Save and Load round trip as a non-null object with default values.
            jsonSettings.masterAccount = new ContactSync_UserCredentials();
            if (this.masterAccount != null)
            {
                jsonSettings.masterAccount.emailAccount = this.masterAccount.emailAccount;
                jsonSettings.masterAccount.useDefaultCredentials = this.masterAccount.useDefaultCredentials;
                // Each credentials property is copied by hand. A property added to
                // ContactSync_UserCredentials must be listed both here and in the per-user
                // initializer below, or it is lost on save.
                jsonSettings.masterAccount.emailPassword = Encryption.Encrypt(this.masterAccount.emailPassword, "j4mc.pw.com");
                jsonSettings.masterAccount.actUsername = this.masterAccount.actUsername;
                jsonSettings.masterAccount.emailAddress = this.masterAccount.emailAddress;
                jsonSettings.masterAccount.lastRun = this.masterAccount.lastRun;
                jsonSettings.masterAccount.accessToken = this.masterAccount.accessToken;
                jsonSettings.masterAccount.date = this.masterAccount.date;
                jsonSettings.masterAccount.registrationToken = this.masterAccount.registrationToken;
                jsonSettings.masterAccount.SyncGroupName = this.masterAccount.SyncGroupName;
                jsonSettings.masterAccount.direction = this.masterAccount.direction;
                jsonSettings.masterAccount.InitialiseEmailContacts = this.masterAccount.InitialiseEmailContacts;
                jsonSettings.masterAccount.SyncEmailContacts = this.masterAccount.SyncEmailContacts;
                jsonSettings.masterAccount.lastActDbSyncDate = this.masterAccount.lastActDbSyncDate;
            }

            // The fresh copy starts with no list, so this ensures the file gets an empty array
            // rather than null when there are no users.
            if (jsonSettings.userCredentials == null)
                jsonSettings.userCredentials = new List<ContactSync_UserCredentials>();

            // Users are written in their existing order. A null list in this instance produces an
            // empty array in the file.
            if (this.userCredentials != null)
                foreach (ContactSync_UserCredentials u in this.userCredentials)
                {

                    // Each user gets a new credentials object, so the encrypted password goes only
                    // into the copy and not into the caller's list.
                    ContactSync_UserCredentials cred = new ContactSync_UserCredentials()
                    {
                        actUsername = u.actUsername,
                        emailAccount = u.emailAccount,
                        emailAddress = u.emailAddress,
                        emailPassword = Encryption.Encrypt(u.emailPassword, "j4mc.pw.com"),
                        lastRun = u.lastRun,
                        accessToken = u.accessToken,
                        date = u.date,
                        useDefaultCredentials = u.useDefaultCredentials,
                        registrationToken = u.registrationToken,
                        SyncGroupName = u.SyncGroupName,
                        direction = u.direction,
                        InitialiseEmailContacts = u.InitialiseEmailContacts,
                        SyncEmailContacts = u.SyncEmailContacts,
                        lastActDbSyncDate = u.lastActDbSyncDate,
                    };

                    jsonSettings.userCredentials.Add(cred);
                }

            // Indented output keeps the file readable for hand editing. The computed exchange2010
            // and useSQL values appear in it as well.
            string jsonContent = JsonConvert.SerializeObject(jsonSettings, Formatting.Indented);

            // Replaces the whole file, creating it if it does not exist.
            File.WriteAllText(jsonFilename, jsonContent);

        }
        /// <summary>
        /// Builds the map Load uses when a file has none. A new list is returned on each call, so
        /// changes made by one caller do not affect another.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]

        public static List<ContactSync_FieldMap> DefaultFieldMap()
        {
            // Each entry pairs a mail contact field with an Act field name. Some entries carry no
            // Act name: null for most of them, and an empty string for Email2DisplayName and
            // Email3DisplayName. Categories uses setValue "Son" in place of an Act field. Both
            // FileAs and CompanyName map to "company", and both Initials and MiddleName map to
            // "middle". The entries stay in the order listed.
            return (new List<ContactSync_FieldMap>()
            {
                new ContactSync_FieldMap() { emailFieldname = "AssistantName", actFieldname = "alice" },
                new ContactSync_FieldMap() { emailFieldname = "AdditionalDetails", actFieldname = "notes1" },
                new ContactSync_FieldMap() { emailFieldname = "Surname", actFieldname = "last" },
                new ContactSync_FieldMap() { emailFieldname = "City", actFieldname = "city1" },
                new ContactSync_FieldMap() { emailFieldname = "State", actFieldname = "Province1" },
                new ContactSync_FieldMap() { emailFieldname = "Country", actFieldname = "country1" },
                new ContactSync_FieldMap() { emailFieldname = "MobilePhone", actFieldname = "phonehome" },
                new ContactSync_FieldMap() { emailFieldname = "PostalCode", actFieldname = "Zip1" },
                new ContactSync_FieldMap() { emailFieldname = "Categories", actFieldname = null, setValue = "Son" },
                new ContactSync_FieldMap() { emailFieldname = "HomePhone", actFieldname = "phone1" },
                new ContactSync_FieldMap() { emailFieldname = "CarPhoneNumber", actFieldname = "phone3" },
                new ContactSync_FieldMap() { emailFieldname = "BusinessAddress", actFieldname = "address1" },
                new ContactSync_FieldMap() { emailFieldname = "Birthday", actFieldname = "FortuneDate" },
                new ContactSync_FieldMap() { emailFieldname = "Email2DisplayName", actFieldname = "" },
                new ContactSync_FieldMap() { emailFieldname = "Email3DisplayName", actFieldname = "" },
                new ContactSync_FieldMap() { emailFieldname = "BusinessFax", actFieldname = "fax" },
                new ContactSync_FieldMap() { emailFieldname = "Email2EmailAddress", actFieldname = "e_mail2" },
                new ContactSync_FieldMap() { emailFieldname = "FileAs", actFieldname = "company" },
                new ContactSync_FieldMap() { emailFieldname = "GivenName", actFieldname = "first" },
                new ContactSync_FieldMap() { emailFieldname = "Initials", actFieldname = "middle" },
                new ContactSync_FieldMap() { emailFieldname = "JobTitle", actFieldname = "title" },
                new ContactSync_FieldMap() { emailFieldname = "Department", actFieldname = "department" },
                new ContactSync_FieldMap() { emailFieldname = "DisplayName", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "Email1OriginalDisplayName", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "CompanyName", actFieldname = "company" },
                new ContactSync_FieldMap() { emailFieldname = "Manager", actFieldname = "webpage" },
                new ContactSync_FieldMap() { emailFieldname = "MiddleName", actFieldname = "middle" },
                new ContactSync_FieldMap() { emailFieldname = "Email1EmailAddress", actFieldname = "e_mail" },
                new ContactSync_FieldMap() { emailFieldname = "Email1DisplayName", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "Email2OriginalDisplayName", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "Email3OriginalDisplayName", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "YomiCompanyName", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "YomiFirstName", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "YomiLastName", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "AssistantPhoneNumber", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "ID", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "MessageClassName", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "LastModifiedName", actFieldname = null },
                new ContactSync_FieldMap() { emailFieldname = "BusinessPhoneNumber", actFieldname = "phoneoffice" },
                new ContactSync_FieldMap() { emailFieldname = "LastModificationTime", actFieldname = null }
            });
        }
    }
}
