/*
 * Static logger that copies each message to a main log file, a separate error file, in-memory
 * buffers and optionally the console. SetFilename derives the file paths and search patterns;
 * StartLogging then resets the buffers and opens the main writer, so Filename must be set first.
 * The error writer opens lazily on the first error and EndLogging closes both writers. Write and
 * WriteLine share currentLine, so a timestamp is added only at the start of a line.
 * CleanupLogFiles deletes matching files in the log folder whose creation time is older than a
 * given number of days.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.CompilerServices;

namespace IxviVex
{
    public static class Logging
    {
        /// <summary>
        /// Main log writer: opened by StartLogging, closed and nulled by EndLogging; while null,
        /// file output is skipped.
        /// </summary>
        private static StreamWriter wtr = null;
        /// <summary>
        /// Error file writer, opened on the first WriteError call rather than in StartLogging.
        /// </summary>
        private static StreamWriter wtrError = null;

        public static string Filename { get; private set; }
        private static string FilenameTemplate { get; set; }
        private static string ErrorFilename { get; set; }
        private static string ErrorFilenameTemplate { get; set; }
        public static bool WriteToConsole { get; set; } = false;
        public static bool VerboseLogging { get; set; } = false;
        public static bool? DefaultIncludeTimestamp { get; set; } = true;
        /// <summary>
        /// When false, Write and WriteLine no longer append to CurrentLog; storeErrorLog does the
        /// same for ErrorLog.
        /// </summary>
        public static bool storeCurrentLog { get; set; } = true;
        public static bool storeErrorLog { get; set; } = true;
        /// <summary>
        /// These buffers stay null until StartLogging, and the null checks make CurrentLog and
        /// ErrorLog appends no-ops before then.
        /// </summary>
        public static StringBuilder CurrentLog { get; set; } = null;
        public static StringBuilder ErrorLog { get; set; } = null;
        public static StringBuilder VerboseLog { get; set; } = null;
        public static string ErrorAsHTML
        {
            get
            {
                if (ErrorLog != null && ErrorLog.Length > 0)
                {
                    // Only newlines are turned into breaks; the error text is inserted as it
                    // stands.
                    return @"<div id=""ErrorBox"" class='ErrorbackColor ErrorBoxFormat'>" +
                                ErrorLog.ToString().Replace("\n", "<br />")
                            + "</div>";
                }
                return "";
            }
        }
        /// <summary>
        /// Text written by Write since the last file WriteLine; it grows only when the main writer
        /// is open.
        /// </summary>
        public static string currentLine { get; set; } = "";
        public static bool hasErrors => (ErrorLog != null && ErrorLog.Length > 0);

        /// <summary>
        /// Null until StartLogging runs, then true if the file did not exist or is being
        /// overwritten.
        /// </summary>
        public static bool? isNewFile { get; set; } = null;
        public static bool isLogging { get; set; } = false;

        #region "File Naming"
        /// <summary>
        /// For "logs\app.log" with defaults this gives "logs\app-yyyy-MM-dd-hhmm.log" and
        /// "logs\app-yyyy-MM-dd-hhmm-Error.log", plus patterns "app*.log" and "app*-Error.log" for
        /// cleanup.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetFilename(string filename, bool DailyLogFiles = false, bool addTimestamp = true)
        {
            var name = Path.GetFileNameWithoutExtension(filename);
            var ext = Path.GetExtension(filename);
            var outputFolder = Path.GetDirectoryName(filename);
            // A bare file name has no directory part, so the current folder is used.
            if (String.IsNullOrEmpty(outputFolder)) { outputFolder = "."; }

            if (!Directory.Exists(outputFolder)) { Directory.CreateDirectory(outputFolder); }
            
            // Daily names change once per day, so repeated runs append to one file; otherwise the
            // name changes every minute (hh is the 12-hour hour).
            string suffix = (addTimestamp) ? (DailyLogFiles) ? DateTime.Now.ToString("-yyyy-MM-dd") : DateTime.Now.ToString("-yyyy-MM-dd-hhmm") : string.Empty;
            // With a ".log" extension this pattern also matches the error files.
            FilenameTemplate = name + @"*" + ext;
            Filename = outputFolder + @"\" + name + suffix + ext;
            ErrorFilenameTemplate = name + @"*-Error.log";
            ErrorFilename = outputFolder + @"\" + name + suffix + @"-Error.log";
            Console.WriteLine("Log file: " + Filename);
        }
        #endregion

        #region "Start, End & Cleanup logging"

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StartLogging(string fileName = null, bool OverwriteFile = false, int? CleanUpOlderThan = null)
        {
            // A name passed here goes through SetFilename with its defaults, so it gets a
            // per-minute timestamp; without one, an earlier SetFilename must have set Filename.
            if (!String.IsNullOrWhiteSpace(fileName)) SetFilename(fileName);

            CurrentLog = new StringBuilder();
            ErrorLog = new StringBuilder();
            VerboseLog = new StringBuilder();

            // Check for / Setup folder/directories structure
            FileInfo logfile = new FileInfo(Filename);
            string folder = logfile.DirectoryName;
            if (!Directory.Exists(folder))                  // Create any required directories if possible
                Directory.CreateDirectory(folder);

            isNewFile = !File.Exists(Filename) | OverwriteFile;
            // The second argument is append, so existing content is kept unless OverwriteFile is
            // true.
            wtr = new StreamWriter(Filename, !OverwriteFile);     // Overwrite file or not
            wtr.AutoFlush = true;
            isLogging = true;

            // Cleanup runs after the writer opens, so its "Auto-removed" line reaches the file.
            if (CleanUpOlderThan != null)
                CleanupLogFiles(CleanUpOlderThan.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EndLogging(int? CleanUpOlderThan = null)
        {
            if (wtr != null)
            {
                wtr.Close();
                wtr = null;
            }
            if (wtrError != null)
            {
                wtrError.Close();
                wtrError = null;
            }
            // The writers are already closed here, so a cleanup message goes only to buffers and
            // console.
            if (CleanUpOlderThan != null)
                CleanupLogFiles(CleanUpOlderThan.Value);

            isLogging = false;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CleanupLogFiles(int OlderThanDays)
        {
            // remove Log Files   
            RemoveLogFiles(Filename, FilenameTemplate, OlderThanDays);

            // remove Error Files   
            RemoveLogFiles(ErrorFilename, ErrorFilenameTemplate, OlderThanDays);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RemoveLogFiles(string currentLogFilename, string logFileNameTemplate, int OlderThanDays)
        {

            // Both templates are null until SetFilename runs, and then nothing is searched or
            // deleted.
            bool step2 = !String.IsNullOrWhiteSpace(logFileNameTemplate);
            if (step2)
            {
                int c = 0;
                FileInfo currentLog = new FileInfo(currentLogFilename);
                DirectoryInfo outputDir = new DirectoryInfo(currentLog.DirectoryName);
                // Only the folder of the current log is searched, not its subfolders.
                FileInfo[] l = outputDir.GetFiles(logFileNameTemplate, SearchOption.TopDirectoryOnly);
                // For OlderThanDays = 7, files created more than seven days before now (UTC) are
                // removed; 0 removes anything created before this moment.
                DateTime deletedPriorTo = DateTime.UtcNow.AddDays(-1 * OlderThanDays);

                for (int i = 0; i < l.Length; i++)
                {
                    var itm = l[i];
                    bool deleteLog = itm.CreationTimeUtc < deletedPriorTo;
                    if (deleteLog)
                    {
                        // A file that cannot be deleted, for example because it is locked, is
                        // skipped and not counted.
                        try
                        {
                            itm.Delete();
                            c++;
                        }
                        catch
                        {

                        }
                    }
                }

                if (c > 0)
                    Logging.WriteLine(String.Format("Auto-removed {0} older log file{1}", c, (c == 1) ? "" : "s"));
            }
        }
        #endregion

        #region "Buffered Output"
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string formatText(string text, bool? timestamped)
        {
            // A partial line started by Write is still open, so the continuation gets no timestamp
            // of its own.
            if (!String.IsNullOrWhiteSpace(currentLine))
                return text;

            // Explicit true or false wins; null falls back to DefaultIncludeTimestamp, and a null
            // default counts as false.
            if (timestamped == true || 
                (timestamped == null && (DefaultIncludeTimestamp ?? false))
                ) {
                string ts = DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss") + ": ";
                return ts + text;
            }
            return text;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteError(string text, bool? timestamped = null)
        {
            if (wtrError == null && !String.IsNullOrWhiteSpace(ErrorFilename))
            {
                // Opened with append false, so the first error of each run truncates an existing
                // error file of that name.
                wtrError = new StreamWriter(ErrorFilename, false);
                wtrError.AutoFlush = true;
            }

            string msg = formatText(text, timestamped);

            // Buffer, console and error file get the raw text, without the timestamp from
            // formatText.
            if (storeErrorLog && ErrorLog != null)
                ErrorLog.AppendLine(text);

            if (WriteToConsole)
                Console.Out.WriteLine("ERROR: " + text);

            if (wtrError != null)
                wtrError.WriteLine(text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Write(string text, bool? timestamped = null, bool? isError = false, bool? isVerbose = false)
        {
            string msg = formatText(text, timestamped);

            // Verbose text always goes to VerboseLog, even when VerboseLogging keeps it out of the
            // file.
            if (isVerbose == true)
                VerboseLog.Append(msg);

            if (wtr != null && !(isVerbose == true && !VerboseLogging))   // don't write if 'Verbose' and 'VerboseLogging' is off...
            {
                wtr.Write(msg);
                // Recording the written text makes the next formatText call skip the timestamp
                // until a WriteLine ends the line.
                currentLine += msg;
            }

            if (storeCurrentLog && CurrentLog != null)
                CurrentLog.Append(msg);

            if (isError == true)
                WriteError(text, timestamped);

            // The console gets the raw text; isError also prints it a second time through
            // WriteError with an "ERROR: " prefix.
            if (WriteToConsole)
                Console.Out.Write(text);
        }
        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteLine(string text, bool? timestamped = null, bool includeInCurrentLog = true, bool? isError = false, bool? isVerbose = false, bool? toConsole = null)
        {
            string msg = formatText(text, timestamped);
            
            if (isVerbose == true)
                VerboseLog.AppendLine(msg);

            if (wtr != null && !(isVerbose == true && !VerboseLogging))   // don't write if 'Verbose' and 'VerboseLogging' is off...
            {
                wtr.WriteLine(msg);
                // Ending the line lets the next write start with a timestamp again.
                currentLine = string.Empty;
            }

            if (storeCurrentLog && CurrentLog != null && includeInCurrentLog)
                CurrentLog.AppendLine(msg);

            if (isError == true)
                WriteError(text, timestamped);

            // toConsole false suppresses console output, true forces it, and null defers to
            // WriteToConsole.
            if (toConsole != false && (WriteToConsole || toConsole == true))
                Console.Out.WriteLine(text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteLine()
        {
            // Passing false keeps the blank line free of a timestamp.
            Logging.WriteLine("", false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void WriteLine(Exception ex, bool timestamped = true)
        {
            // The exception text is timestamped by default and goes to the file even when verbose
            // output is off.
            string msg = formatText(InnerExceptionMessage(ex), timestamped);

            if (wtr != null)
                wtr.WriteLine(msg);

            if (storeCurrentLog && CurrentLog != null)
                CurrentLog.AppendLine(msg);

            // The already formatted text, including any timestamp, is what reaches the error
            // buffer and file.
            WriteError(msg);

            if (WriteToConsole)
                Console.Out.WriteLine(InnerExceptionMessage(ex));
        }
        #endregion

        #region "Helpers for logging errors..."
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Successful()
        {
            WriteLine("SUCCESS!", false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Failed(Exception ex = null)
        {
            bool extraDetails = (ex != null);

            if (extraDetails)
                WriteLine("***** ENCOUNTERED ERROR: " + InnerExceptionMessage(ex), false);
            else
                WriteLine("***** ENCOUNTERED ERROR *****", false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string InnerExceptionMessage(Exception ex, bool includeExceptionTypes = true)
        {
            var msg = new StringBuilder();
            // A null exception yields an empty string.
            bool hasMessage = (ex != null);

            if (hasMessage)
            {
                // A message that is blank or exactly "Error" is left out.
                if (!(String.IsNullOrWhiteSpace(ex.Message)) && ex.Message != "Error")
                    msg.AppendLine(ex.Message);

                if (ex.InnerException != null)
                {
                    // For A("x") wrapping B("y") wrapping C("z"), this returns "y", then "#" plus
                    // C's type name, ": z"; the flag only decides whether B's own type is shown,
                    // since deeper calls pass true.
                    var innerMsg = Logging.InnerExceptionRecursive(ex.InnerException, includeExceptionTypes);
                    bool hasInnerMessage = !(String.IsNullOrWhiteSpace(innerMsg));
                    if (hasInnerMessage)
                        msg.AppendLine(innerMsg);
                }
            }
            return msg.ToString();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string InnerExceptionRecursive(Exception ex, bool includeExceptionTypes = true)
        {
            var msg = new StringBuilder();

            if (!(String.IsNullOrWhiteSpace(ex.Message)) && ex.Message != "Error")
                msg.AppendLine(ex.Message);

            // Each inner message is appended under its parent's text, and empty inner chains add
            // nothing.
            if (ex.InnerException != null)
            {
                var outputMessage = Logging.InnerExceptionRecursive(ex.InnerException, true);
                bool hasOutputMessage = !(String.IsNullOrWhiteSpace(outputMessage));

                if (hasOutputMessage)
                {
                    if (includeExceptionTypes)
                        msg.AppendLine(@"#" + ex.InnerException.GetType().ToString() + @": " + outputMessage);
                    else
                        msg.AppendLine(outputMessage);
                }
            }

            return msg.ToString();
        }
        #endregion
    }
}
