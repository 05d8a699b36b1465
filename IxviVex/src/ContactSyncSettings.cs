/*
 * Holds the contact sync configuration and moves it to and from a JSON file with Newtonsoft.Json.
 * Load reads and deserializes the file. It fills in the default field map when none is stored, and
 * decrypts the ACT password, the master account password and each user's email password when the
 * stored flag says they are encrypted. Save works the other way: it copies the settings into a new
 * instance, encrypts those passwords in the copy with the same literal key Load uses, sets the
 * flag and writes indented JSON. The instance in memory keeps plain-text passwords throughout, so
 * Load and Save must stay paired on key and fields.
 */
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace IxviVex
{
    public class ContactSyncSettings
    {
        /// <summary>
        /// Defaults to true, so a file that omits this key is still treated by Load as holding
        /// encrypted passwords; only an explicit false makes Load use the stored passwords as they
        /// are.
        /// </summary>
        public bool encryptedPasswords { get; set; } = true;
        public string ewsUrl { get; set; }
        /// <summary>
        /// True only when exchangeVersion holds exactly the enum member's name, e.g.
        /// "Exchange2010_SP2"; null or any other spelling gives false. Having no setter, Newtonsoft
        /// writes it to the JSON but never reads it back.
        /// </summary>
        public bool exchange2010 => exchangeVersion == ExchangeVersion.Exchange2010_SP2.ToString();
        public string exchangeVersion { get; set; }
        public bool useOAuth { get; set; } = false;
        public bool useGmail { get; set; } = false;
        public bool useActWebApi { get; set; } = false;
        /// <summary>
        /// Starts as an empty string rather than null, so a file without this key still yields a
        /// non-null URL.
        /// </summary>
        public string actWebApiUrl { get; set; } = "";
        public string actDatabase { get; set; }
        public string actHost { get; set; }
        public string actUsername { get; set; }
        public string actPassword { get; set; }

        public string supportEmail { get; set; }

        public ContactSync_UserCredentials masterAccount { get; set; }

        public string sqlConnection { get; set; }

        /// <summary>
        /// Derived from the connection string: null or "" gives false, any other text gives true.
        /// Like exchange2010 it is written on save but ignored on load.
        /// </summary>
        public bool useSQL => !string.IsNullOrEmpty(sqlConnection);

        /// <summary>
        /// Nullable so that an absent JSON key stays null rather than becoming zero; Save passes
        /// both values through unchanged.
        /// </summary>
        public int? backDateMinutes { get; set; }
        public int? backDateFirstRunDays { get; set; }
        public string ScheduledTaskName { get; set; }
        public List<ContactSync_UserCredentials> userCredentials { get; set; }
        public List<ContactSync_FieldMap> fieldMap { get; set; }

        public static ContactSyncSettings Load(string jsonFilename)
        {
            // Reads the whole file in one call; a missing file or malformed JSON throws here and
            // no settings are returned.
            ContactSyncSettings settings = JsonConvert.DeserializeObject<ContactSyncSettings>(System.IO.File.ReadAllText(jsonFilename));
            // Captured straight after deserializing, before any of the steps below, so the
            // decision to decrypt rests only on what the file stored.
            bool oldEncrypted = settings.encryptedPasswords;
            // A file saved without a field map, or with null, gets the built-in default list
            // instead of a null reference.
            if (settings.fieldMap == null)
            {
                settings.fieldMap = DefaultFieldMap();
            }
            if (oldEncrypted)
            {
                // Same literal key that Save passes to Encrypt; changing it on one side only would
                // leave existing files unreadable by the other.
                settings.actPassword = Encryption.Decrypt(settings.actPassword, "scorpion");    // V1.0.0.5 Encrypt ACT! password
                // The master account may be absent from the JSON, so its password is decrypted
                // only when the object exists.
                if (settings.masterAccount != null)
                {
                    settings.masterAccount.emailPassword = Encryption.Decrypt(settings.masterAccount.emailPassword, "scorpion");
                }
                // Each user's email password is decrypted in place on the deserialized objects.
                foreach (ContactSync_UserCredentials user in settings.userCredentials)
                {
                    user.emailPassword = Encryption.Decrypt(user.emailPassword, "scorpion");
                }
            }
            // encryptedPasswords is left as read even though the passwords are now plain text;
            // Save does not consult it and always encrypts.
            return settings;
        }

        public void Save(string jsonFilename)
        {
            ContactSyncSettings factory;
            string jsonString;
            string encryptedMasterPassword;

            // A fresh instance is filled so that encrypting passwords never overwrites the
            // plain-text values on this instance. The field map list is assigned by reference, not
            // copied.
            factory = new ContactSyncSettings();
            factory.actDatabase = actDatabase;
            factory.actHost = actHost;
            factory.actPassword = Encryption.Encrypt(actPassword, "scorpion");
            factory.actUsername = actUsername;
            factory.useActWebApi = useActWebApi;
            factory.actWebApiUrl = actWebApiUrl;
            factory.useOAuth = useOAuth;
            factory.useGmail = useGmail;
            factory.ewsUrl = ewsUrl;
            factory.exchangeVersion = exchangeVersion;
            factory.sqlConnection = sqlConnection;
            factory.supportEmail = supportEmail;
            // Always true here because every password written below passes through Encrypt, which
            // keeps Load's decrypt step in step with the file.
            factory.encryptedPasswords = true; // V1.0.0.5 Encrypt Exch PW & ACT! PW.
            factory.backDateFirstRunDays = this.backDateFirstRunDays;
            factory.backDateMinutes = this.backDateMinutes;
            // V1.0.0.2 don't throw away field map on save.
            factory.fieldMap = this.fieldMap;
            factory.ScheduledTaskName = ScheduledTaskName;

            // The output always has a master account object; when this instance has none, an empty
            // one is written with no account, password or flag set.
            factory.masterAccount = new ContactSync_UserCredentials();
            if (masterAccount != null)
            {
                // Only account name, default-credentials flag and password are carried over for
                // the master account.
                factory.masterAccount.emailAccount = masterAccount.emailAccount;
                factory.masterAccount.useDefaultCredentials = masterAccount.useDefaultCredentials;

                // V1.0.0.6 Encrypt Master Email password
                encryptedMasterPassword = Encryption.Encrypt(masterAccount.emailPassword, "scorpion");
                factory.masterAccount.emailPassword = encryptedMasterPassword;
            }

            // A new list of new credential objects, so encrypting passwords leaves the caller's
            // user objects untouched; only the properties named in the initializer below reach the
            // file.
            factory.userCredentials = new List<ContactSync_UserCredentials>();
            foreach (ContactSync_UserCredentials user in userCredentials)
            {
                ContactSync_UserCredentials act = new ContactSync_UserCredentials
                {
                    actUsername = user.actUsername,
                    emailAccount = user.emailAccount,
                    emailAddress = user.emailAddress,
                    emailPassword = Encryption.Encrypt(user.emailPassword, "scorpion"),
                    lastRun = user.lastRun,
                    accessToken = user.accessToken,
                    date = user.date,
                    useDefaultCredentials = user.useDefaultCredentials,
                    registrationToken = user.registrationToken,
                    SyncGroupName = user.SyncGroupName,
                    direction = user.direction,
                    InitialiseEmailContacts = user.InitialiseEmailContacts,
                    SyncEmailContacts = user.SyncEmailContacts,
                    lastActDbSyncDate = user.lastActDbSyncDate
                };
                factory.userCredentials.Add(act);
            }
            // Indented output is written over any existing file with the same name in a single
            // call.
            jsonString = JsonConvert.SerializeObject(factory, Formatting.Indented);
            System.IO.File.WriteAllText(jsonFilename, jsonString);
        }

        /// <summary>
        /// create a default field map.
        /// </summary>
        /// <returns></returns>
        public static List<ContactSync_FieldMap> DefaultFieldMap()
        {
            // Each entry pairs an email contact field name with an ACT field name; entries with a
            // null or empty actFieldname list an email field with no ACT counterpart, and the
            // CustomerType entry carries a fixed setValue instead. Load uses this list only when
            // the file holds no field map.
            return new List<ContactSync_FieldMap>
            {
                new ContactSync_FieldMap{emailFieldname = "FirstName",actFieldname="firstName"},
                new ContactSync_FieldMap{emailFieldname = "LastName",actFieldname="lastName"},
                new ContactSync_FieldMap{emailFieldname = "Title", actFieldname = "salutation" },
                new ContactSync_FieldMap{emailFieldname = "BusinessHomePage", actFieldname = "webPage" },
                new ContactSync_FieldMap{emailFieldname = "BusinessAddress",actFieldname = "address"},
                new ContactSync_FieldMap{emailFieldname = "BusinessAddressCity",actFieldname = "city"},
                new ContactSync_FieldMap{emailFieldname = "BusinessAddressState",actFieldname = "state"},
                new ContactSync_FieldMap{emailFieldname = "BusinessAddressPostalCode",actFieldname = "zip"},
                new ContactSync_FieldMap{emailFieldname = "CustomerType",setValue = "business" },
                new ContactSync_FieldMap{emailFieldname = "Email1EmailAddress",actFieldname = "email"},
                new ContactSync_FieldMap{emailFieldname = "BusinessTelephoneNumber",actFieldname = "phone1"},
                new ContactSync_FieldMap{emailFieldname = "HomeTelephoneNumber",actFieldname = "mobilePhone"},
                new ContactSync_FieldMap{emailFieldname = "FileAsMapping",actFieldname = "contactSource" },
                new ContactSync_FieldMap{emailFieldname = "BusinessAddressCountry",actFieldname = "" },
                new ContactSync_FieldMap{emailFieldname = "Email1AddressType",actFieldname = "" },
                new ContactSync_FieldMap{emailFieldname = "Body",actFieldname = "notes" },
                new ContactSync_FieldMap{emailFieldname = "CompanyName",actFieldname = "company" },
                new ContactSync_FieldMap{emailFieldname = "Location",actFieldname = "address2" },
                new ContactSync_FieldMap{emailFieldname = "Title",actFieldname = "jobTitle" },
                new ContactSync_FieldMap{emailFieldname = "BusinessFaxNumber",actFieldname = "fax" },
                new ContactSync_FieldMap{emailFieldname = "BusinessTelephoneNumber2",actFieldname = "phone2" },
                new ContactSync_FieldMap{emailFieldname = "BusinessTelephoneNumber3",actFieldname = "phone3" },
                new ContactSync_FieldMap{emailFieldname = "Email2EmailAddress",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "Email2EmailAddress",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "BusinessAddressStreet",actFieldname = "formattedAddress" },
                new ContactSync_FieldMap{emailFieldname = "PostalAddressStreet",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "PostalAddressCity",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "PostalAddressPostalCode",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "PersonalHomePage",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "MobileTelephoneNumber",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "HomeFaxNumber",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "HomeTelephoneNumber2",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "Email3EmailAddress",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "Email3EmailAddress",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "PersonalAddressStreet",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "PersonalAddressCity",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "PersonalAddressState",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "PersonalAddressPostalCode",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "PersonalAddressCountry",actFieldname = null },
                new ContactSync_FieldMap{emailFieldname = "CustomerType",actFieldname = null },
            };
        }
    }
}
