using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IxviVex.Tests
{
    public class StartTests
    {
        static string TempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "ixvivex-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        // Runs ContactSync.exe's entry point in this process, as the scheduled task starts it.
        static string RunProgram(params string[] args)
        {
            // The arguments go as one string array, matching Main(string[]). The log is read after
            // the run returns.
            typeof(ContactSyncMain).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return File.ReadAllText(Logging.Filename);
        }

        [Fact]
        public void StartWithoutUsersLogsAndFinishes()
        {
            var settingsFile = Path.Combine(TempFolder(), "settings.json");
            File.WriteAllText(settingsFile, "{ \"supportEmail\": \"support@example.com\", \"userCredentials\": [] }");
            var missingFile = Path.Combine(TempFolder(), "missing.json");

            // A settings file with an empty user list, then a file that does not exist. Both runs
            // must finish without logging an exception.
            foreach (var file in new[] { settingsFile, missingFile })
            {
                var log = RunProgram(file);
                // The log file can hold earlier runs, so only the text from the last start is
                // checked.
                log = log.Substring(log.LastIndexOf(Resources.ServerStarting));

                Assert.StartsWith(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs"), Path.GetDirectoryName(Logging.Filename.Replace('\\', '/')));
                Assert.Contains("Using settings file: " + file, log);
                Assert.Contains("Settings loaded from file: " + file, log);
                Assert.Contains("Finished (", log);
                Assert.DoesNotContain(Resources.ExceptionOccurred, log);
            }
        }

        [Fact]
        public void FailedRunMailsTheWholeLogToSupport()
        {
            var folder = TempFolder();
            var outbox = Path.Combine(folder, "outbox");
            var settingsFile = Path.Combine(folder, "settings.json");
            var settings = new ContactSyncSettings
            {
                useActWebApi = true,
                actWebApiUrl = "",
                supportEmail = "support@example.com",
                userCredentials = new System.Collections.Generic.List<ContactSync_UserCredentials> { new ContactSync_UserCredentials { emailAddress = "ann@example.com" } },
            };
            settings.Save(settingsFile);

            using (var relay = new MailRelay.RelayServer(18101, outbox))
            {
                relay.Start();
                var log = RunProgram(settingsFile);

                Assert.Contains(Resources.ActWebApiNotSet, log);
                // The relay writes each mail as a JSON file in the outbox, and exactly one is
                // expected.
                var mail = Directory.GetFiles(outbox).Select(f => JObject.Parse(File.ReadAllText(f))).Single();
                Assert.Equal("support@example.com", (string)mail["To"]);
                Assert.Equal("Contact sync log", (string)mail["Subject"]);
                // The body equals the whole log, so the mail is sent after the last line is
                // logged.
                Assert.Equal(log, (string)mail["BodyText"]);
            }
        }
    }
}
