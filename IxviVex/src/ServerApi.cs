/*
 * Runs a scheduled contact sync. Main chooses a settings file, loads it or falls back to defaults,
 * builds either a web-API or an SDK sync object, and hands it to ContactSyncMain.Run. A caught
 * exception, a failed run or an early exit sets hasErrors, and the finally block then closes the
 * log and mails its contents to the configured support address. ServiceSettings is a separate
 * JSON-backed settings type with Load and Save helpers.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxviVex
{
    /// <summary>
    /// The property names are used as the JSON keys exactly as written, so renaming a property
    /// changes the file format.
    /// </summary>
    public class ServiceSettings
    {
        public bool createOnMatch { get; set; }
        public string actDatabase { get; set; }
        public string actHost { get; set; }
        public string actUsername { get; set; }
        public string actPassword { get; set; }
        public string emailAccount { get; set; }
        public string emailPassword { get; set; }
        public string emailFolder { get; set; }
        public bool deleteAfterProcessing { get; set; }
        public string msClientId { get; set; }
        public string msTenentId { get; set; }
        public string supportEmail { get; set; }
        public List<string> emailSubjects { get; set; }

        /// <summary>
        /// Reads the whole file and deserializes it. A missing file makes ReadAllText throw, and a
        /// property with no matching key keeps its default value.
        /// </summary>
        public static ServiceSettings Load(string jsonFilename)
        {
            var json = System.IO.File.ReadAllText(jsonFilename);
            return System.Text.Json.JsonSerializer.Deserialize<ServiceSettings>(json);
        }

        /// <summary>
        /// Writes indented JSON and overwrites any existing file at that path.
        /// </summary>
        public void Save(string jsonFilename)
        {
            var json = System.Text.Json.JsonSerializer.Serialize<ServiceSettings>(this, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            System.IO.File.WriteAllText(jsonFilename, json);
        }
    }

    internal class LeadCaptureScheduledTask
    {
        static async System.Threading.Tasks.Task Main(string[] args)
        {
            // These are declared outside the inner try so the finally block can still see them
            // after an exception and decide whether to send the log.
            Exception taskException = null;
            bool hasErrors = false;
            string supportEmail = null;
            string bodyHtml = null;

            var processDate = DateTime.Now;

            try
            {
                try
                {
                    // Logging starts before any other step, so loading the settings and running
                    // the sync are both recorded in the file the finally block may email.
                    Logging.SetFilename(Resources.ServerLogFileNameRoot, true, true);
                    Logging.StartLogging();

                    Logging.WriteToConsole = true;
                    Logging.WriteLine(Resources.ServerStarting);

                    var settingsFilename = Resources.ServerSettingsFilename;

                    // Each argument overwrites settingsFilename, so only the last one counts: with
                    // args {"a.json", "b.json"}, b.json is loaded.
                    if (args != null && args.Length > 0)
                    {
                        foreach (var arg in args)
                        {
                            settingsFilename = arg;
                        }
                    }

                    Logging.WriteLine("Using settings file: " + settingsFilename);

                    ContactSyncSettings settings = null;
                    // A missing file is not treated as an error. A default-constructed settings
                    // object is used instead, and its userCredentials decide below whether any
                    // sync runs.
                    if (!System.IO.File.Exists(settingsFilename))
                    {
                        settings = new ContactSyncSettings();
                    }
                    else settings = ContactSyncSettings.Load(settingsFilename);

                    Logging.WriteLine($"Settings loaded from file: {settingsFilename}");

                    supportEmail = settings.supportEmail;

                    // With no credentials the sync is skipped and the run ends without errors.
                    if (settings.userCredentials != null && settings.userCredentials.Count > 0)
                    {
                        ContactSyncAct syncAct = null;
                        if (settings.useActWebApi)
                        {
                            if (string.IsNullOrWhiteSpace(settings.actWebApiUrl))
                            {
                                Logging.WriteLine(Resources.ActWebApiNotSet);
                                hasErrors = true;
                                // This return still passes through the finally block, and because
                                // hasErrors is set, the log is mailed.
                                return;
                            }
                            else
                            {
                                Logging.WriteLine(string.Format(Resources.ActWebApiSettingFormat, settings.actDatabase, settings.actWebApiUrl));
                                syncAct = new ContactSyncActAPI(settings);
                            }
                        }
                        else
                        {
                            Logging.WriteLine(string.Format(Resources.ActSdkSettingFormat, settings.actHost, settings.actDatabase));
                            syncAct = new ContactSyncActSDK(settings);
                        }

                        // Run reports failure through its return value rather than by throwing,
                        // and a false result only marks the run as failed.
                        if (!ContactSyncMain.Run(syncAct, settingsFilename, settings)) hasErrors = true;
                        syncAct = null;
                    }

                    var finishDate = DateTime.Now;
                    Logging.WriteLine(string.Format("Finished ({0:#.##} seconds)", (finishDate - processDate).TotalSeconds));

                    settingsFilename = null;
                    settings = null;
                }

                catch (Exception exTask)
                {
                    taskException = exTask;
                    Logging.WriteLine(Resources.ExceptionOccurred);
                    Logging.WriteLine(taskException, true);
                    Logging.WriteLine(Resources.SimpleEmailFailureMessage);
                    hasErrors = true;
                }
            }
            finally
            {
                // The log is closed before it is read back, so the email contains the whole run.
                Logging.EndLogging(14);
                if (hasErrors && (!string.IsNullOrWhiteSpace(supportEmail)))
                {
                    try
                    {
                        // The plain log text is sent as the HTML body.
                        bodyHtml = System.IO.File.ReadAllText(Logging.Filename);
                        var emailSubject = "Contact sync log";
                        await EmailApi.SendEmail_ViaApi(supportEmail, emailSubject, bodyHtml, Resources.Object_Email);
                        bodyHtml = null;
                        emailSubject = null;
                    }
                    catch (Exception exEmail)
                    {
                        // A send failure is recorded by reopening the log, writing the message and
                        // any inner exception, and closing it again. The exception is not
                        // rethrown.
                        Logging.StartLogging();
                        Logging.WriteLine(Resources.CatchExceptionMessage + exEmail.Message);
                        var s_IEx = Logging.InnerExceptionMessage(exEmail, true);
                        if (!string.IsNullOrWhiteSpace(s_IEx)) Logging.WriteLine(string.Format(Resources.InnerExceptionMessageFormat, s_IEx));
                        Logging.EndLogging();
                        s_IEx = null;
                    }
                }
            }
        }
    }
}
