/*
 * Keeps one process-wide text log in static state. SetFilename builds the paths for the main file
 * and the error file, and StartLogging opens the main file and fresh in-memory buffers. Write,
 * WriteLine and WriteError then send each message to the file, the buffers, the console and a
 * lazily opened error file. EndLogging closes both files, and either start or end can delete old
 * files that match the name templates. Filename must be set, through SetFilename or a name passed
 * to StartLogging, before StartLogging opens its writer on it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace IxviVex
{
	public static class Logging
	{
		#region Bindable Properties

		/// <summary>
		/// Main file writer, opened by StartLogging with AutoFlush and set back to null by
		/// EndLogging; every write checks for null, so messages sent outside a session skip the
		/// file.
		/// </summary>
		private static StreamWriter wtr;
		/// <summary>
		/// Error file writer, opened by the first WriteError once ErrorFilename is set.
		/// </summary>
		private static StreamWriter wtrError;

		public static string Filename { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] private set; }
		/// <summary>
		/// Wildcard pattern such as "app.*.txt", used by RemoveLogFiles to find earlier stamped
		/// files in the same directory.
		/// </summary>
		private static string FilenameTemplate { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
		private static string ErrorFilename { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
		private static string ErrorFilenameTemplate { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
		public static bool WriteToConsole { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = false;
		public static bool VerboseLogging { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = false;
		/// <summary>
		/// Used by formatText only when a call passes null for its own timestamped argument.
		/// </summary>
		public static bool? DefaultIncludeTimestamp { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = true;
		public static bool storeCurrentLog { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = true;
		public static bool storeErrorLog { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = true;
		public static StringBuilder CurrentLog { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
		public static StringBuilder ErrorLog { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
		public static StringBuilder VerboseLog { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

		public static string ErrorAsHTML
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				string t = "";
				if (ErrorLog != null && ErrorLog.Length > 0)
				{
					// Newlines become <br /> so a multi-line error log keeps its lines inside the
					// red box; with no errors the property is an empty string.
					t = "<hr noshade /><div style='display: block; border: 5px solid black; margin: 5px; padding: 5px; background-color: red;'>" + ErrorLog.ToString().Replace(Environment.NewLine, "<br />") + "</div>";
				}
				return t;
			}
		}

		/// <summary>
		/// Text written by Write since the last WriteLine; while it is not blank, formatText adds
		/// no timestamp, so a line built from several pieces is stamped only once.
		/// </summary>
		public static string currentLine { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = "";

		/// <summary>
		/// ErrorLog is only filled when storeErrorLog is true, so with it off this stays false.
		/// </summary>
		public static bool hasErrors { [MethodImpl(MethodImplOptions.NoInlining)] get => ErrorLog != null && ErrorLog.Length > 0; }


		/// <summary>
		/// Null until StartLogging runs.
		/// </summary>
		public static bool? isNewFile { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = default;
		public static bool isLogging { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; } = default;

		/// <summary>
		/// Builds the stamped paths but opens no file; calling it again while logging changes the
		/// names without moving the open writers.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void SetFilename(string filename, bool DailyLogFiles = false, bool addTimestamp = true)
		{
			string stamp = null;
			if (addTimestamp)
			{
				if (DailyLogFiles)
				{
					stamp = "." + DateTime.Now.ToString("yyyyMMdd");
				}
				else
				{
					stamp = "." + DateTime.Now.ToString("yyyyMMdd-HHmm");
				}
			}
			else
			{
				stamp = string.Empty;
			}

			string ext = null, dir = null;

			ext = Path.GetExtension(filename);
			var fnwo = Path.GetFileNameWithoutExtension(filename);
			// The directory comes from the full path, so a relative name resolves against the
			// current working directory.
			dir = Path.GetDirectoryName(Path.GetFullPath(filename));

			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			FilenameTemplate = fnwo + ".*" + ext;

			// Example: "logs\app.txt" with DailyLogFiles gives "<full dir>\app.yyyyMMdd.txt" and
			// "<full dir>\app.yyyyMMdd.ERRORS"; with addTimestamp false the stamp is empty and the
			// file is "app.txt".
			Filename = dir + "\\" + fnwo + stamp + ext;
			ErrorFilenameTemplate = fnwo + ".*.ERRORS";
			ErrorFilename = dir + "\\" + fnwo + stamp + ".ERRORS";

			Console.WriteLine("Logging to " + Filename);
		}

		/// <summary>
		/// Each call replaces all three buffers, so text kept from an earlier session is dropped.
		/// Without fileName this relies on an earlier SetFilename.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void StartLogging(string fileName = null, bool OverwriteFile = false, int? CleanUpOlderThan = null)
		{
			if (!string.IsNullOrWhiteSpace(fileName))
				SetFilename(fileName);

			CurrentLog = new StringBuilder();
			ErrorLog = new StringBuilder();
			VerboseLog = new StringBuilder();

			var di = new FileInfo(Filename);
			var dir = di.DirectoryName;

			if (!Directory.Exists(dir))
				Directory.CreateDirectory(dir);

			// Checked before the StreamWriter is created, because creating it makes the file
			// exist.
			isNewFile = (!File.Exists(Filename) || OverwriteFile);
			// The second argument is append, so an existing file is extended unless OverwriteFile
			// is true.
			wtr = new StreamWriter(Filename, !OverwriteFile);
			wtr.AutoFlush = true;
			isLogging = true;
			if (CleanUpOlderThan != null)
				CleanupLogFiles(CleanUpOlderThan.Value);
		}

		/// <summary>
		/// Only the writers are closed; CurrentLog, ErrorLog and VerboseLog keep their text for
		/// reading after the session.
		/// </summary>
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
			if (CleanUpOlderThan != null)
				CleanupLogFiles((int)CleanUpOlderThan);
			isLogging = false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void CleanupLogFiles(int OlderThanDays)
		{
			RemoveLogFiles(Filename, FilenameTemplate, OlderThanDays);
			RemoveLogFiles(ErrorFilename, ErrorFilenameTemplate, OlderThanDays);
		}

		/// <summary>
		/// Does nothing until SetFilename has set the template. Only the top level of the current
		/// file's directory is searched.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static void RemoveLogFiles(string currentLogFilename, string logFileNameTemplate, int OlderThanDays)
		{
			if (string.IsNullOrWhiteSpace(logFileNameTemplate)) return;
			int c = 0;

			var cfi = new FileInfo(currentLogFilename);
			var path = cfi.DirectoryName;

			var di = new DirectoryInfo(path);
			var files = di.GetFiles(logFileNameTemplate, SearchOption.TopDirectoryOnly);

			// Example: OlderThanDays 7 deletes matching files created more than seven days before
			// now, in UTC.
			var limitDate = DateTime.UtcNow.AddDays(-1 * OlderThanDays);

			foreach (var f in files)
			{
				if (f.CreationTimeUtc < limitDate)
				{
					try
					{
						// A failed delete is ignored and not counted, so one locked file does not
						// stop the rest.
						f.Delete(); c++;
					}
					catch
					{
						// do nothing
					}
				}
			}
			// Example: c = 1 gives "Removed 1 old log file." and c = 3 gives "Removed 3 old log
			// files."; the message goes through WriteLine, so it reaches the log itself.
			if (c > 0)
				WriteLine(string.Format("Removed {0} old log file{1}.", c, c == 1 ? "" : "s"));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string formatText(string text, bool? timestamped)
		{
			// A line already begun by Write is continued without a new stamp.
			if (!string.IsNullOrWhiteSpace(currentLine)) return text;

			if (timestamped == true || (timestamped == null && DefaultIncludeTimestamp == true))
			{
				string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ": ";
				return stamp + text;
			}
			else
				return text;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void WriteError(string text, bool? timestamped = null)
		{
			// Opened with append false, so the first error after the writer is created empties an
			// existing error file of the same name.
			if (wtrError == null && !string.IsNullOrWhiteSpace(ErrorFilename))
			{
				wtrError = new StreamWriter(ErrorFilename, false);
				wtrError.AutoFlush = true;
			}

			string formattedText = formatText(text, timestamped);

			// The buffer, console and file get the caller's raw text, without the timestamp.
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
			string formattedText = formatText(text, timestamped);
			// Verbose text always goes to VerboseLog, which StartLogging creates.
			if (isVerbose == true) VerboseLog.Append(formattedText);
			// Verbose text reaches the file only when VerboseLogging is on; an isVerbose of null
			// counts as not verbose. Writing here also appends to currentLine, which suppresses
			// stamps until the next WriteLine.
			if (wtr != null && (isVerbose != true || VerboseLogging == true || isVerbose == null))
			{
				wtr.Write(formattedText);

				// store the current line data
				currentLine += formattedText;
			}

			if (storeCurrentLog && CurrentLog != null)
				CurrentLog.Append(formattedText);
			// The error file gets the unformatted text, and WriteError also stores it in ErrorLog.
			if (isError == true)
				WriteError(text, timestamped);

			if (WriteToConsole)
				Console.Out.Write(text);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void WriteLine(string text, bool? timestamped = null, bool includeInCurrentLog = true, bool? isError = false, bool? isVerbose = false, bool? toConsole = null)
		{
			string formattedText = formatText(text, timestamped);
			if (isVerbose == true) VerboseLog.AppendLine(formattedText);
			if (wtr != null && (isVerbose != true || VerboseLogging == true || isVerbose == null))
			{
				wtr.WriteLine(formattedText);

				// Cleared only when the file was written, matching the case in which Write added
				// to currentLine.
				currentLine = "";
			}

			if (storeCurrentLog && CurrentLog != null && includeInCurrentLog)
				CurrentLog.AppendLine(formattedText);
			if (isError == true)
				WriteError(text, timestamped);

			// toConsole false always suppresses console output, true forces it, and null follows
			// WriteToConsole.
			if (toConsole != false && (WriteToConsole || toConsole == true))
				Console.Out.WriteLine(text);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void WriteLine()
			=> WriteLine("", false);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void WriteLine(Exception ex, bool timestamped = true)
		{
			string text = null;

			// Unlike the string overloads, this writes to the file even for an empty message and
			// does not reset currentLine.
			bool hasError = wtr != null;
			bool hasConsole = false;

			text = formatText(InnerExceptionMessage(ex, true), timestamped);
			if (hasError)
				wtr.WriteLine(text);

			if (storeCurrentLog && CurrentLog != null)
				CurrentLog.AppendLine(text);

			// The already stamped text is passed, so ErrorLog and the error file show the same
			// stamp as the main file.
			WriteError(text, null);

			hasConsole = WriteToConsole;

			if (hasConsole)
				Console.Out.WriteLine(InnerExceptionMessage(ex, true));
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Successful()
			=> WriteLine("Process completed successfully.", false);

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static void Failed(Exception ex = null)
		{
			bool hasEx = ex != null;
			if (hasEx)
				WriteLine("Failed with exception: " + InnerExceptionMessage(ex, true), false);
			else
				WriteLine("Process failed!", false);
			return;
		}

		/// <summary>
		/// Fetches a string representing the entire Inner Exception tree.
		/// </summary>
		/// <param name="ex">An Exception with a possible InnerException.</param>
		/// <param name="includeExceptionTypes">True to include the type of each inner exception.</param>
		/// <returns>A string containing messages from the main and its accumulated inner exceptions.</returns>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static string InnerExceptionMessage(Exception ex, bool includeExceptionTypes = true)
		{
			StringBuilder sb = new StringBuilder();

			if (ex != null)
			{
				// This generic wrapper message is skipped because the real detail is in the inner
				// exceptions.
				if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message != "See inner exception for details.")
				{
					sb.AppendLine(ex.Message);
				}
			}

			bool hasInnerException = ex?.InnerException != null;

			if (hasInnerException)
			{
				// Example: A wrapping B wrapping C gives A's message, B's message, then "[C's
				// type] C's message"; the type of the first inner exception is not added.
				var innerException = InnerExceptionRecursive(ex.InnerException, includeExceptionTypes);
				if (!string.IsNullOrWhiteSpace(innerException))
				{
					sb.AppendLine(innerException);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Recursively calls the InnerException to the maximum possible
		/// depth, accumulating the type and Message to a string for return.
		/// </summary>
		/// <param name="ex">An Exception with a possible InnerException.</param>
		/// <param name="includeExceptionTypes">True to include the type of each inner exception.</param>
		/// <returns>A string containing messages from the accumulated inner exceptions.</returns>

		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string InnerExceptionRecursive(Exception ex, bool includeExceptionTypes = true)
		{
			StringBuilder sb = new StringBuilder();
			string r;
			bool hasInnerEx;


			if (!string.IsNullOrWhiteSpace(ex.Message) && ex.Message != "See inner exception for details.")
			{
				sb.AppendLine(ex.Message);
			}
			hasInnerEx = (ex != null && ex.InnerException != null);

			if (hasInnerEx)
			{
				// The nested call always passes true, so includeExceptionTypes only affects the
				// first level of this recursion.
				r = InnerExceptionRecursive(ex.InnerException, true);
				if (!string.IsNullOrWhiteSpace(r))
				{
					if (includeExceptionTypes)
						sb.AppendLine("[" + ex.InnerException.GetType().ToString() + "] " + r);
					else
						sb.AppendLine(r ?? "");
				}
			}
			return sb.ToString();
		}
		#endregion
	}
}
