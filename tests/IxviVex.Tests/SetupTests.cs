using System;
using System.Collections.Generic;
using System.IO;
using Act.Framework;
using Act.Framework.CustomEntities;
using Newtonsoft.Json;
using Xunit;

namespace IxviVex.Tests
{
    /// <summary>
    /// The setup window's jobs, through the classes its handlers call (the window itself needs WPF).
    /// </summary>
    public class SetupTests
    {
        /// <summary>
        /// Each file gets its own GUID-named folder, so tests never share one.
        /// </summary>
        static string TempFile(string name)
        {
            var folder = Path.Combine(Path.GetTempPath(), "ixvivex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        // Save_Click writes what the window shows through ContactSyncSettings.Save; ContactSync.exe reads it with Load.
        [Fact]
        public void SettingsTheWindowSavesAreTheSettingsTheSyncLoads()
        {
            var file = TempFile("ContactSyncSettings.json");
            // Every member is set, including nested lists and a DateTimeOffset with a non-zero
            // offset, so the comparison below covers them all.
            var saved = new ContactSyncSettings
            {
                ewsUrl = "https://mail.example.com/EWS/Exchange.asmx", exchangeVersion = "V2016", useOAuth = true,
                useActWebApi = true, actWebApiUrl = "http://127.0.0.1:18104/", actDatabase = "Sales", actHost = "SRV",
                actUsername = "Chris", actPassword = "act-secret", sqlConnection = "Data Source=SRV;Initial Catalog=Sales;Integrated Security=True",
                supportEmail = "support@example.com", backDateMinutes = 5, backDateFirstRunDays = 30, ScheduledTaskName = "ContactSyncSales",
                masterAccount = new ContactSync_UserCredentials { emailAccount = "master@example.com", emailPassword = "master-secret", accessToken = "at.master", actUsername = "Chris", date = "2024-05-01" },
                userCredentials = new List<ContactSync_UserCredentials>
                {
                    new ContactSync_UserCredentials
                    {
                        actUsername = "Chris", emailAccount = "chris", emailAddress = "chris@example.com", emailPassword = "chris-secret",
                        SyncGroupName = "Customers", direction = SyncDirection.toEmail, InitialiseEmailContacts = true, SyncEmailContacts = true,
                        useDefaultCredentials = true, lastRun = new DateTimeOffset(2024, 5, 1, 7, 10, 0, TimeSpan.FromHours(2)),
                        lastActDbSyncDate = new DateTimeOffset(2024, 5, 1, 7, 9, 0, TimeSpan.Zero), accessToken = "at.chris", registrationToken = "reg",
                    },
                    new ContactSync_UserCredentials { emailAddress = "new@example.com" },
                },
                fieldMap = new List<ContactSync_FieldMap>
                {
                    new ContactSync_FieldMap { actFieldname = "first", emailFieldname = "GivenName" },
                    new ContactSync_FieldMap { emailFieldname = "Categories", setValue = "Customer" },
                },
            };
            saved.Save(file);
            // Every password here contains "secret", so none may appear in the file as written.
            Assert.DoesNotContain("secret", File.ReadAllText(file));

            var loaded = ContactSyncSettings.Load(file);
            // Serialising both and comparing the strings checks every member at once. With the
            // check above, Load must restore values that never appear as written in the file.
            Assert.Equal(JsonConvert.SerializeObject(saved), JsonConvert.SerializeObject(loaded));
        }

        // RegisterForm's Register and Start Trial buttons, against the registration stand-in that refuses.
        [Fact]
        public void RegistrationAndTrialAreRefusedWithTheServersError()
        {
            using (var server = new RegistrationServer.Server(18103))
            {
                server.Start();

                // .Result blocks until the server has answered.
                var registered = Registrations.RegisterSerialNumber("ann@example.com", "SN-0001", "00000081-0000-0000-0000-0000000FF1CE").Result;
                var trial = Registrations.StartTrial("ann@example.com", "00000081-0000-0000-0000-0000000FF1CE").Result;

                Assert.Contains("SN-0001", registered.error);
                Assert.Contains("trial", trial.error);
                // A refusal carries no token.
                Assert.Null(registered.token);
                Assert.Null(trial.token);
            }
        }

        // InitButton_Click's calls, then the sync's own set-up of its link table on that database.
        [Fact]
        public void InitialisingTheDatabaseCreatesTheSyncsTableAndASecondRunFindsIt()
        {
            var database = TempFile("Sales.json");
            // A database file whose single user matches the credentials below.
            File.WriteAllText(database, "{ \"users\": [ { \"login\": \"Chris\", \"password\": \"pw\" } ] }");
            var settings = new ContactSyncSettings { actDatabase = database, actHost = "SRV", actUsername = "Chris", actPassword = "pw" };

            var act = new ActLibrary(settings.actDatabase, settings.actHost, settings.actUsername, settings.actPassword, false);
            var cc = new CreateCustomTables(act);
            Assert.Null(cc.getCustomEntity("ACT-CONTACT"));
            // Schema changes need the database lock. The test confirms the lock can be taken at
            // once before locking, and unlocks only after both fields exist.
            Assert.True(act.actDB.CanLockImmediately);
            act.actfwk.Database.LockDatabase(DatabaseLockReason.SchemaChange);
            var c = cc.createCustomEntity("ACT-CONTACT", ParentEntity.Contact, "Links to mailbox contacts.");
            Assert.True(cc.addFieldToCustomEntity_Character(c, "EmailCongregateLS_StringMemo", 250));
            Assert.True(cc.addFieldToCustomEntity_Character(c, "MicrosoftID_Key", 250));
            act.actfwk.Database.UnlockDatabase();

            // A new ActLibrary, so the lookup reads what was stored rather than anything the first
            // instance held.
            var again = new CreateCustomTables(new ActLibrary(settings.actDatabase, settings.actHost, settings.actUsername, settings.actPassword, false));
            Assert.NotNull(again.getCustomEntity("ACT-CONTACT"));

            // The table already exists here, so the test passes only if setting up again throws
            // nothing.
            new ContactSyncActSDK(settings).InitialiseDBObjects();
        }
    }
}
