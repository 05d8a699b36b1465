using System;
using System.IO;

namespace IxviVex
{
    /// <summary>
    /// The sync program's texts and file names.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The program folder, so paths do not depend on the current directory.
        /// </summary>
        static string ProgramFolder => AppDomain.CurrentDomain.BaseDirectory;

        internal static string ServerLogFileNameRoot => Path.Combine(ProgramFolder, "Logs", "ContactSync.log");
        internal static string ServerSettingsFilename => Path.Combine(ProgramFolder, "ContactSyncSettings.json");
        internal static string ServerStarting => "ContactSync starting.";
        internal static string ActWebApiNotSet => "The Act! Web API is selected but no Web API URL is set.";
        /// <summary>
        /// The database comes first, then the URL.
        /// </summary>
        internal static string ActWebApiSettingFormat => "Using the Act! Web API for database {0} at {1}.";
        /// <summary>
        /// The host comes first, then the database.
        /// </summary>
        internal static string ActSdkSettingFormat => "Using the Act! SDK on host {0} for database {1}.";
        internal static string ExceptionOccurred => "An exception occurred:";
        internal static string SimpleEmailFailureMessage => "The contact sync did not finish; the log is sent to support.";
        internal static string Object_Email => "";
        internal static string CatchExceptionMessage => "The log could not be e-mailed: ";
        internal static string InnerExceptionMessageFormat => "Inner exception: {0}";
    }
}
