/*
 * Wraps a logged-on Act! framework session and adds a toolkit of helpers for paths, phone numbers,
 * dates, money, addresses, text cleanup and calendar delegate permissions. A constructor either
 * logs on itself or takes an existing ActFramework, and both then call initialiseMembers, which
 * builds the database wrapper and one collection wrapper per entity area, each handed this object.
 * The last object built is published through the static instance property, so code holding no
 * reference reaches the most recent session through it. Most helpers are static and stateless. The
 * path and calendar members read the live framework and need a logged-on session.
 */
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Globalization;


using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Attachments;
using Act.Framework.CalendarDelegates;
using Act.Framework.Categories;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.CustomFields;
using Act.Framework.Glossary;
using Act.Framework.GoDocuments;
using Act.Framework.Groups;
using Act.Framework.Histories;
using Act.Framework.HistoryTypes;
using Act.Framework.Locations;
using Act.Framework.MutableEntities;
using Act.Framework.MutableEntityClasses;
using Act.Framework.MutableEntityDefs;
using Act.Framework.Opportunities;
using Act.Framework.OpportunityStages;
using Act.Framework.Phones;
using Act.Framework.PickLists;
using Act.Framework.PipelinePaths;
using Act.Framework.Products;
using Act.Framework.Reports;
using Act.Framework.Reminders;
using Act.Framework.Roles;
using Act.Framework.Teams;
using Act.Framework.Users;


using Act.Shared.Collections;


namespace IxviVex
{
    public class ActLibrary
    {

        /// <summary>
        /// Backing store for instance; it is written only through the property, which
        /// initialiseMembers sets.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private static ActLibrary ew;
        /// <summary>
        /// Points at the most recently initialised ActLibrary. A later construction replaces it for
        /// every caller.
        /// </summary>
        public static ActLibrary instance
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return ew;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                ew = value;
            }
        }

        public static int MaximumCharacterFieldLength = 450;
        /// <summary>
        /// Composite format applied to each line by FormatHTMLDetails. Being static, changing it
        /// affects every instance. The default "{0}" adds no markup, so lines are joined with
        /// nothing between them.
        /// </summary>
        public static string htmlLineTemplate = "{0}";

        /// <summary>
        /// Bounds kept as shared mutable statics. actMinDate's year is the cut-off both parseDate
        /// overloads use to decide whether to rewrite a parsed year.
        /// </summary>
        public static DateTime actMinDate = new DateTime(1754, 1, 1, 0, 30, 0);
        public static DateTime actMaxDate = new DateTime(3000, 1, 1, 0, 30, 0);
        public static DateTime actSmallDateMin = new DateTime(1900, 1, 2);

        public ActFramework actfwk;
		
        public Assembly Plugin;

        public ActDatabase actDB;

        public Activities Activities;
        public Companies Companies;
        public Contacts Contacts;
        public Groups Groups;
        public Histories Histories;
        public MutableEntities MutableEntities;
        public Opportunities Opportunities;
        public PickLists PickLists;
        public Relationships Relationships;
        public Teams Teams;
        public Users Users;


        /// <summary>
        /// When version checks are suppressed, LogOn is called by name through Reflection with a
        /// longer argument list, and the host name is passed in a different position. A blank host
        /// becomes "IXVIVEX" and a null password becomes an empty string before either call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ActLibrary(string _DatabaseName, string _DatabaseHost, string _Username, string _Password, bool _SurpressVersionChecks = false)
        {
            // The framework is created before the arguments are normalised. If LogOn throws,
            // initialiseMembers never runs and instance keeps its previous value.
            actfwk = new ActFramework();
            if (string.IsNullOrWhiteSpace(_DatabaseHost))
                _DatabaseHost = "IXVIVEX";
            if (_Password == null)
                _Password = string.Empty;
            bool PerformVersionChecks = !_SurpressVersionChecks;
            if (PerformVersionChecks)
            {
                actfwk.LogOn(_Username, _Password, _DatabaseHost, _DatabaseName); //logon with database
            }
            else
            {
                // The object array must match the parameter count, order and types of the LogOn
                // overload found by name, or the reflective call fails at run time rather than at
                // compile time.
                Reflection.invokeMethod(actfwk, "LogOn", new object[] { _Username, _Password, "IXVIVEX", _DatabaseHost, _DatabaseName, true, true, true, true, true, LogonTrack.Lite });
            }
            initialiseMembers();
        }


        /// <summary>
        /// Adopts a framework that the caller already owns and has presumably logged on. No logon
        /// is attempted here.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ActLibrary(ActFramework _ActFramework)
        {
            actfwk = _ActFramework;
            initialiseMembers();
        }

        /// <summary>
        /// Each wrapper receives this object, so it must run after actfwk is set. instance is
        /// assigned last, so it changes only once every wrapper has been built.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void initialiseMembers()
        {
            Plugin = new Assembly((System.Reflection.Assembly)null);
            actDB = new ActDatabase(actfwk);
            Activities = new Activities(this);
            Companies = new Companies(this);
            Contacts = new Contacts(this);
            Groups = new Groups(this);
            Histories = new Histories(this);
            MutableEntities = new MutableEntities(this);
            Opportunities = new Opportunities(this);
            PickLists = new PickLists(this);
            Relationships = new Relationships(this);
            Teams = new Teams(this);
            Users = new Users(this);
            instance = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool isLoggedIn()
        {
            // Never returns false. A missing framework or a logged-off session raises
            // NotLoggedOnException, so callers use it as a guard rather than a test.
            if (actfwk == null || !actfwk.IsLoggedOn)
                throw new NotLoggedOnException();
            else
                return true;
        }

        [DllImport("kernel32.dll")]
        private static extern uint GetSystemDefaultLCID();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string getExecutingPath()
        {
            // Uses the process's current working directory, which can differ from the executable's
            // folder. A separator is appended only when the path is non-empty and lacks one.
            var path = Directory.GetCurrentDirectory();

            if (!string.IsNullOrEmpty(path) && !path.EndsWith(@"\"))
            {
                path = path + @"\";
            }
            return path;
        }

        /// <summary>
        /// Reads CommonFilesDir from the Windows CurrentVersion key in HKLM. When that value is
        /// blank it falls back to a fixed folder, and it always returns the path ending in a
        /// backslash.
        /// </summary>
        public string installpath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                clsRegistry Registry;
                string exePath;
                string testinstallpath;

                Registry = new clsRegistry();
                exePath = Registry.GetStringValue(Microsoft.Win32.Registry.LocalMachine, "SoftWare\\Microsoft\\Windows\\CurrentVersion", "CommonFilesDir");
                if (string.IsNullOrWhiteSpace(exePath))
                {
                    exePath = @"D:\IxviVex";
                }

                testinstallpath = exePath.EndsWith(@"\") ? exePath : exePath + @"\";
                if (!string.IsNullOrEmpty(testinstallpath))
                    return testinstallpath;

                exePath = getExecutingPath();
                return exePath.EndsWith(@"\") ? exePath : exePath + @"\";
            }

        }

        public string layoutpath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return databasepath + @"Layouts\"; }
        }

        public string reportpath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return databasepath + @"Reports\"; }
        }

        public string templatepath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return databasepath + @"Templates\"; }
        }

        public string dashboardpath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return databasepath + @"Dashboards\"; }
        }

        public string attachmentpath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return databasepath + @"Attachments\"; }
        }

        /// <summary>
        /// Root of the database's supplemental files. Every per-folder path below is built from it,
        /// so each needs a logged-on framework.
        /// </summary>
        public string databasepath
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return actfwk.SupplementalFileManager.Workgroup.Path; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDatabaseFilesFolder(string SUBFOLDER)
        {
            // Example: with SUBFOLDER "Layouts", the result is databasepath, a backslash,
            // "Layouts" and a trailing backslash.
            return string.Format(@"{0}\{1}\", databasepath, SUBFOLDER);
        }

        public string PluginsFolder
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return string.Format(@"{0}\Plugins\", installpath); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string getAppDataFileName(string filename)
        {
            // Creates the IxviVex folder under the roaming application-data directory as a side
            // effect when it is missing, so callers can write to the returned path at once.
            var appDataPath = string.Format(@"{0}\IxviVex", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData));
            if (!Directory.Exists(appDataPath))
                Directory.CreateDirectory(appDataPath);
            return string.Format(@"{0}\{1}", appDataPath, filename);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getDBFilesFileName(string filename)
        {
            return string.Format(@"{0}\{1}", databasepath, filename);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getTemplateFileName(string filename)
        {
            return string.Format(@"{0}{1}", templatepath, filename);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getReportFileName(string filename)
        {
            return string.Format(@"{0}{1}", reportpath, filename);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getAttachmentsFileName(string filename)
        {
            return string.Format(@"{0}\{1}", attachmentpath, filename);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string getTempFileName(string filename)
        {
            // Splitting on every invalid file-name character and joining with "" deletes them,
            // including both slash kinds. "a/b:c.txt" becomes "abc.txt", so a caller cannot place
            // the file in a subfolder.
            filename = string.Join("", filename.Split(Path.GetInvalidFileNameChars()));
            // Path.GetTempPath already ends in a separator, so the name is appended directly.
            return string.Format(@"{0}{1}", Path.GetTempPath(), filename);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getTemplateFileName(string filename, bool checkstartswith)
        {
            // The exact name is preferred. The wildcard search only runs when the file is missing.
            string result = string.Format(@"{0}{1}", templatepath, filename);
            if (!File.Exists(result))
            {
                // Inserts "*" before the last dot so versions of a name still match. "Quote.docx"
                // becomes "Quote*.docx", which also matches "Quote v2.docx". A name with no dot
                // gets the wildcard at its end.
                int pos = filename.LastIndexOf('.');
                string newname;
                if (pos < 0)
                    newname = string.Concat(filename, "*");
                else
                    newname = filename.Insert(pos, "*");
                DirectoryInfo d = new DirectoryInfo(templatepath);
                FileInfo[] Files = d.GetFiles(newname, SearchOption.TopDirectoryOnly);
                // Returns null, not a path, when neither the exact file nor any wildcard match
                // exists.
                if (Files.Length == 0)
                    return null;
                List<FileInfo> theFiles = new List<FileInfo>(Files);
                theFiles.Sort(new SortFileInfo_ByModifiedDate());
                // Takes the last file in the order SortFileInfo_ByModifiedDate produces, and
                // returns its full path.
                result = theFiles[theFiles.Count - 1].FullName;
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getPluginsFileName(string filename)
        {
            return string.Format(@"{0}\Plugins\{1}", installpath, filename);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getToolsFileName(string filename)
        {
            return string.Format(@"{0}\Tools\{1}", installpath, filename);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string getDesktopFileName(string filename)
        {
            // Strips invalid file-name characters the same way as getTempFileName before placing
            // the file on the user's desktop.
            filename = string.Join("", filename.Split(Path.GetInvalidFileNameChars()));
            return string.Concat(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), @"\", filename);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Format_Phone(string PHONE)
        {
            StringBuilder result = new StringBuilder();
            string raw, formatted;
            int i;
            char current;
            bool isDigit;

            if (string.IsNullOrEmpty(PHONE))
                return "";

            // Keeps only digits, so spaces, brackets, dashes and a leading "+" are all dropped
            // before the length test.
            for (i = 0; i < PHONE.Length; i++)
            {
                current = PHONE[i];
                isDigit = char.IsDigit(current);
                if (isDigit)
                    result.Append(current);
            }

            raw = result.ToString();

            // Eleven digits are grouped 2-3-3-3, for example "+61 (2) 1234-5678" becomes "61 212
            // 345 678". Ten digits are grouped 4-3-3, for example "0412345678" becomes "0412 345
            // 678". Any other count returns the input untouched, not the digit string.
            if (!string.IsNullOrEmpty(raw) && raw.Length == 11)
                formatted = String.Concat(raw.Substring(0, 2), " ", raw.Substring(2, 3), " ", raw.Substring(5, 3), " ", raw.Substring(8));
            else if (!string.IsNullOrEmpty(raw) && raw.Length == 10)
                formatted = String.Concat(raw.Substring(0, 4), " ", raw.Substring(4, 3), " ", raw.Substring(7, 3));
            else
                formatted = PHONE;

            return formatted;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PhoneNumber formatPhone(string rawNumber, string countryName, bool removeCountryCode)
        {
            PhoneManager manager;
            int code;
            Mask mask;
            string output;
            PhoneNumber result;

            manager = this.actfwk.PhoneManager;

            // A null or empty country falls back to Australia before the country code and default
            // mask are looked up.
            if (string.IsNullOrEmpty(countryName) || countryName == "")
                countryName = "Australia";
            code = manager.GetCountryCodeFromCountry(countryName);
            mask = manager.GetDefaultMask(countryName, true);

            output = rawNumber.TrimStart(' ');
            // Only leading spaces are trimmed. The code is removed only when the text starts with
            // its digits: with code 61, "61 2 9999" becomes " 2 9999", while "+61 2 9999" is left
            // as is.
            if (removeCountryCode && output.StartsWith(code.ToString()))
                output = output.Substring(code.ToString().Length);

            // The trimmed and possibly shortened text and the untouched original are passed as
            // separate arguments, along with the mask and code.
            result = new PhoneNumber(output, rawNumber, mask, code);
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PhoneNumber formatPhoneNumber(string rawNumber, string countryCodeString, bool removeCountryCode)
        {
            PhoneManager manager = (PhoneManager)this.actfwk.PhoneManager;
            int code;
            string mask;
            Mask formatmask;
            string output;
            PhoneNumber result;

            // A blank code defaults to 61. Convert.ToInt16 throws on text that is not numeric or
            // falls outside the short range, and nothing here catches that.
            code = string.IsNullOrWhiteSpace(countryCodeString) ? 61 : Convert.ToInt16(countryCodeString);
            // The country returned for the code fills the role that countryName plays in
            // formatPhone when the default mask is requested.
            mask = manager.GetCountryFromCountryCode(code);


            formatmask = manager.GetDefaultMask(mask, true);


            output = rawNumber.TrimStart(' ');

            if (removeCountryCode && output.StartsWith(code.ToString()))
                output = output.Substring(code.ToString().Length);

            result = new PhoneNumber(output, rawNumber, formatmask, code);

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static DateTime AddBusinessDays(DateTime STARTDATE, int ADD_DAYS)
        {
            DateTime newDate;
            int i;

            newDate = STARTDATE;

            // Weekends are skipped after each one-day step. Backwards, landing on Saturday moves
            // to Friday and landing on Sunday moves back two days to Friday. The start date itself
            // is never adjusted.
            if (ADD_DAYS < 0)
            {
                for (i = 0; i > ADD_DAYS; i--)
                {
                    newDate = newDate.AddDays(-1);
                    if (newDate.DayOfWeek == DayOfWeek.Saturday)
                        newDate = newDate.AddDays(-1);
                    else if (newDate.DayOfWeek == DayOfWeek.Sunday)
                        newDate = newDate.AddDays(-2);
                }
            }
            else
            {
                // Forward example: Friday plus 1 lands on Saturday and jumps two days to Monday.
                // Starting on a Saturday, plus 1 lands on Sunday and moves to Monday. ADD_DAYS of
                // 0 returns STARTDATE unchanged.
                for (i = 0; i < ADD_DAYS; i++)
                {
                    newDate = newDate.AddDays(1);
                    if (newDate.DayOfWeek == DayOfWeek.Saturday)
                        newDate = newDate.AddDays(2);
                    else if (newDate.DayOfWeek == DayOfWeek.Sunday)
                        newDate = newDate.AddDays(1);
                }
            }
            return newDate;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static TimeSpan ParseDuration(string DURATION_STRING)
        {
            return Act.Framework.Activities.ActivityDateTimeUtilities.ParseDurationString(DURATION_STRING);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Time_ToString(TimeSpan DURATION)
        {
            return Act.Framework.Activities.ActivityDateTimeUtilities.DurationString(DURATION, false);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime? parseDate(string dateStr)
        {
            try
            {
                // A fixed en-AU culture keeps parsing the same whatever the machine's regional
                // settings. All accepted formats put the year first.
                IFormatProvider provider = new CultureInfo("en-AU", true);

                string[] formats = {"yyyy/MM/dd", "yyyy/MM/d", "yyyy/M/dd", "yyyy/M/d",
                                                "yyyyMMdd", "yyyyMd", "yyMMd", "yyMdd", "yyMMdd", "yyMd",
                                                "yy/M/d" };

                // Any string matching none of the formats throws, and the catch below turns that
                // into null instead of an exception.
                DateTime d = DateTime.ParseExact(dateStr, formats, provider, DateTimeStyles.AllowWhiteSpaces);
                // The rewrite keeps the last two digits of the year's text and prefixes "20". A
                // four-digit year such as 0063 becomes 2063. A single-digit year makes Substring
                // throw, so the method returns null.
                if (d.Year < actMinDate.Year) //allow date to be input as 2 digit years, storing as 4 e.g. 22/11/63 => 1963
                {
                    int newYear = Convert.ToInt32("20" + d.Year.ToString().Substring(2));
                    d = d.AddYears(newYear - d.Year);
                }
                return d;
            }
            catch
            {
                return null;
            }
        }

       
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime? parseDate(string dateStr, string dateFormat)
        {
            try
            {
                // With a format, the current culture's date settings are used. Without one,
                // DateTime.Parse accepts anything the current culture understands.
                DateTime d = !string.IsNullOrEmpty(dateFormat) ? DateTime.ParseExact(dateStr, dateFormat, DateTimeFormatInfo.CurrentInfo, DateTimeStyles.AllowWhiteSpaces) : DateTime.Parse(dateStr);
                if (d.Year < actMinDate.Year) //allow date to be input as 2 digit years, storing as 4 e.g. 22/11/63 => 1963
                {
                    int newYear = Convert.ToInt32("20" + d.Year.ToString().Substring(2));
                    d = d.AddYears(newYear - d.Year);
                }
                return d;
            }
            catch
            {
                return null;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public DateTime? parseTime(string dateStr)
        {
            try
            {
                IFormatProvider provider = new CultureInfo("en-AU", true);
                string[] formats = { "HH:mm", "Hmm", "htt", "hmmtt" };

                string timeStr = dateStr.Trim();
                // A three-digit all-digit time such as "930" is padded to "0930", so the hour has
                // two digits before the format list is tried.
                if (timeStr.Length == 3 && timeStr.All(char.IsDigit))
                    timeStr = "0" + timeStr;

                // Only a time is parsed, so the returned DateTime carries the current date.
                // Invalid input, including null, ends in the catch and returns null.
                DateTime d = DateTime.ParseExact(timeStr, formats, provider, DateTimeStyles.AllowWhiteSpaces);
                return d;
            }
            catch
            {
                return null;
            }
        }

		[MethodImpl(MethodImplOptions.NoInlining)]
        public static double ReturnDiffereceBetweenTwoDatesInMonths(DateTime startDateTime, DateTime endDateTime)
        {
            double months = 0;
            double enddate_count = 0;
            DateTime currentDate = startDateTime;

            // Whole months are counted while the end is strictly later than one more month from
            // the cursor. The leftover days are then divided by the length of the end date's
            // month. Example: 15 Jan to 20 Mar counts 2 months to 15 Mar, then 5/31, giving about
            // 2.16. An end on or before the start gives 0.
            while (endDateTime > currentDate.AddMonths(1))
            {
                months++;
                currentDate = currentDate.AddMonths(1);
            }

            if (endDateTime > currentDate)
            {
                TimeSpan remainingTimespan = endDateTime.Subtract(currentDate);
                enddate_count = remainingTimespan.TotalDays;
            }

            return months + enddate_count / System.DateTime.DaysInMonth(endDateTime.Year, endDateTime.Month);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool isWeekend(DateTime _date)
        {
            return _date.DayOfWeek == DayOfWeek.Saturday || _date.DayOfWeek == DayOfWeek.Sunday;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool isWorkDay(DateTime _date)
        {
            return !isWeekend(_date);
        }

        /// <summary>
        /// Matches case-insensitively on the whole word in plural form, dispatching first on length
        /// and then on first letter. Null, "DAYS", singular forms such as "HOUR" and anything
        /// unrecognised all give TimeUnits.DAYS.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TimeUnits getTimeUnit(string _tu)
        {
            string TU;
            TimeUnits result;

            //default
            result = TimeUnits.DAYS;

            if (_tu == null)
                return result;

            TU = _tu.ToUpper();

            switch (TU.Length)
            {
                case 5:
                    switch (TU[0])
                    {
                        case 'H':
                            if (TU == "HOURS")
                                result = TimeUnits.HOURS;
                            break;

                        case 'W':
                            if (TU == "WEEKS")
                                result = TimeUnits.WEEKS;
                            break;

                        case 'Y':
                            if (TU == "YEARS")
                                result = TimeUnits.YEARS;
                            break;
                    }
                    break;

                case 6:
                    if (TU == "MONTHS")
                        result = TimeUnits.MONTHS;
                    break;

                case 7:
                    switch (TU[0])
                    {
                        case 'M':
                            if (TU == "MINUTES")
                                result = TimeUnits.MINUTES;
                            break;

                        case 'S':
                            if (TU == "SECONDS")
                                result = TimeUnits.SECONDS;
                            break;
                    }
                    break;
            }

            return result;
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Plural(int count, string singleSuffix = "", string puralSuffix = "s")
        {
            // Only exactly 1 counts as singular, so 0 and negative counts take the plural suffix.
            return count == 1 ? singleSuffix : puralSuffix;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CleanFilename(string FILENAME)
        {
            // Uses the invalid path-character set plus '/', not the file-name set. Backslashes
            // therefore survive, and a directory part is kept. A null FILENAME throws.
            List<char> _Bad_Character = new List<char>(Path.GetInvalidPathChars());

            _Bad_Character.Add('/');

            string tmp = "";
            string Results = FILENAME;
            for (int i = 0; i < Results.Length; i++)
            {
                char _Character = Results[i];

                if (!_Bad_Character.Contains(_Character))
                    tmp += _Character.ToString();
            }

            return tmp;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string CleanFilename(string FILENAME, string REPLACE_CHAR)
        {
            List<char> _Bad_Character = new List<char>(Path.GetInvalidPathChars());

            _Bad_Character.Add('/');

            string tmp = "";
            string Results = FILENAME;
            for (int i = 0; i < Results.Length; i++)
            {
                char _Character = Results[i];

                // Each rejected character is replaced by REPLACE_CHAR, which may be longer than
                // one character. A null or empty REPLACE_CHAR just drops it, which gives the same
                // result as the one-argument overload.
                if (!_Bad_Character.Contains(_Character))
                    tmp = string.Concat(tmp, _Character.ToString());
                else if (!string.IsNullOrEmpty(REPLACE_CHAR))
                    tmp = string.Concat(tmp, REPLACE_CHAR);
            }

            return tmp;
        }

        
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ListToString(List<string> OBJECTS)
        {
            StringBuilder result = new StringBuilder();
            foreach (string _STRING in OBJECTS)
            {
                try
                {
                    result.AppendFormat("{0}; ", _STRING);
                }
                catch
                {

                }
            }
            // Produces "a; b; c". TrimEnd also strips any semicolons or spaces that end the last
            // item itself.
            return result.ToString().TrimEnd(';', ' ');
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<string> StringToList(string STRING)
        {
            List<string> result = new List<string>();
            // Empty pieces are removed before trimming, so "a; ;b" still yields "a", "" and "b": a
            // whitespace-only piece becomes an empty string. A null STRING throws.
            string[] sArray = STRING.Split(new Char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string _STRING in sArray)
            {
                try
                {
                    result.Add(_STRING.Trim());
                }
                catch
                {

                }
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string TrimToLength(string TEXT, int LENGTH)
        {
            // A null or short text is returned unchanged. A negative LENGTH makes Substring throw.
            if (string.IsNullOrEmpty(TEXT) || TEXT.Length <= LENGTH)
                return TEXT;

            return TEXT.Substring(0, LENGTH);
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Format_ABN(string RAW_ABN)
        {
            // Only the length is checked, not that the characters are digits. "12345678901"
            // becomes "12 345 678 901", and any other length is returned as given.
            bool isValid = !string.IsNullOrEmpty(RAW_ABN) && RAW_ABN.Length == 11;
            if (!isValid)
                return RAW_ABN;

            return String.Concat(RAW_ABN.Substring(0, 2), " ", RAW_ABN.Substring(2, 3), " ", RAW_ABN.Substring(5, 3), " ", RAW_ABN.Substring(8));
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public string Get_AbbrieviatedState(string STATE)
        {
            Act.Framework.PickLists.PickList PL;

            // A value of three characters or fewer is assumed to be an abbreviation already. A
            // null or empty STATE still goes on to the pick-list lookup.
            if (!string.IsNullOrEmpty(STATE) && STATE.Length <= 3)
                return STATE;

            PL = this.PickLists.getPickList("COUNTRY_STATE", false);
            if (PL != null)
            {
                //find the abbreviated state from the full state value provided
                foreach (Act.Framework.PickLists.PickListItem PLI in PL.Items)
                {
                    // Matching is an exact, case-sensitive comparison with the item's description.
                    // When nothing matches, or the COUNTRY_STATE list is missing, the input comes
                    // back unchanged.
                    if (PLI.Description == STATE)
                        return PLI.Value.ToString();
                }
            }

            return STATE;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Format_Address_SingleLine(string ADDRESS1, string ADDRESS2, string ADDRESS3, string SUBURB,
            string STATE, string POSTCODE, string COUNTRY)
        {
            StringBuilder _Address = new StringBuilder();

            if (!string.IsNullOrEmpty(ADDRESS1))
                _Address.Append(ADDRESS1);

            if (!string.IsNullOrEmpty(ADDRESS2))
            {
                if (_Address.Length > 0)
                    _Address.Append(", ");

                _Address.Append(ADDRESS2);
            }

            if (!string.IsNullOrEmpty(ADDRESS3))
            {
                if (_Address.Length > 0)
                    _Address.Append(", ");

                _Address.Append(ADDRESS3);
            }

            if (!string.IsNullOrEmpty(SUBURB))
            {
                if (_Address.Length > 0)
                    _Address.Append(", ");

                _Address.Append(SUBURB);
            }

            // State follows the suburb after a space, not a comma, so the locality reads as one
            // group. Postcode likewise follows suburb or state after a space. Example: "1 Main
            // St", "", "", "Sydney", "NSW", "2000", "Australia" gives "1 Main St, Sydney NSW 2000,
            // Australia".
            if (!string.IsNullOrEmpty(STATE))
            {
                if (!string.IsNullOrEmpty(SUBURB))
                    _Address.Append(" ");
                else if (_Address.Length > 0)
                    _Address.Append(", ");

                _Address.Append(STATE);
            }

            if (!string.IsNullOrEmpty(POSTCODE))
            {
                if (!string.IsNullOrEmpty(SUBURB) || !string.IsNullOrEmpty(STATE))
                    _Address.Append(" ");
                else if (_Address.Length > 0)
                    _Address.Append(", ");

                _Address.Append(POSTCODE);
            }

            if (!string.IsNullOrEmpty(COUNTRY))
            {
                if (_Address.Length > 0)
                    _Address.Append(", ");

                _Address.Append(COUNTRY);
            }

            return _Address.ToString();
        }

        /// <summary>
        /// Address lines and suburb are joined by bare commas, while state, postcode and country
        /// each follow a space. The same inputs as above give "1 Main St,Sydney NSW 2000
        /// Australia". Empty parts are skipped without leaving separators.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Format_Address_CommaSeparated(string ADDRESS1, string ADDRESS2, string ADDRESS3, string SUBURB,
            string STATE, string POSTCODE, string COUNTRY)
        {
            StringBuilder _Address;
            string result;
            _Address = new StringBuilder();

            if (!string.IsNullOrEmpty(ADDRESS1))
            {
                _Address.Append(ADDRESS1);
            }

            if (!string.IsNullOrEmpty(ADDRESS2))
            {
                if (_Address.Length > 0)
                    _Address.Append(",");

                _Address.Append(ADDRESS2);
            }

            if (!string.IsNullOrEmpty(ADDRESS3))
            {
                if (_Address.Length > 0)
                    _Address.Append(",");

                _Address.Append(ADDRESS3);
            }

            if (!string.IsNullOrEmpty(SUBURB))
            {
                if (_Address.Length > 0)
                    _Address.Append(",");

                _Address.Append(SUBURB);
            }

            if (!string.IsNullOrEmpty(STATE))
            {
                if (_Address.Length > 0)
                    _Address.Append(" ");

                _Address.Append(STATE);
            }

            if (!string.IsNullOrEmpty(POSTCODE))
            {
                if (_Address.Length > 0)
                    _Address.Append(" ");

                _Address.Append(POSTCODE);
            }

            if (!string.IsNullOrEmpty(COUNTRY))
            {
                if (_Address.Length > 0)
                    _Address.Append(" ");

                _Address.Append(COUNTRY);
            }
            result = _Address.ToString();
            return result;

        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int convert_StringToInt(string _StringValue, int _DefaultValue)
        {
            int CommandID;
            int result;
            // Parsing uses the current culture. Null, blank, decimal or out-of-range text all
            // return _DefaultValue.
            if ((int.TryParse(_StringValue, out CommandID)))
                result = CommandID;
            else
                result = _DefaultValue;

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Nullable<decimal> ExtractDollarValue(string STR)
        {
            string _Num = string.Empty;
            bool dollar = false, firstdot = false;
            decimal outdec;

            // Characters before the first '$' are ignored. After it, digits and the first '.' are
            // collected, and the first other character ends the scan. "Cost $12.50 each" gives
            // 12.50, "Total $1,200" stops at the comma and gives 1, and text with no '$' gives
            // null.
            foreach (char c in STR)
            {
                if (c == '$') dollar = true;
                else if (dollar)
                {
                    if (char.IsDigit(c)) _Num += c.ToString();
                    else if (c == '.' && !firstdot)
                    {
                        _Num += c.ToString();
                        firstdot = true;
                    }
                    else break;
                }
            }
            // A trailing dot is removed first, so "$12." parses as 12.
            if (!string.IsNullOrEmpty(_Num) && decimal.TryParse(_Num.TrimEnd('.'), out outdec))
                return outdec;
            return null;

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Nullable<double> ExtractDollarValue_AsDouble(string STR)
        {
            // Applies the same scan as the decimal overload but parses into a double.
            string _Num = string.Empty;
            bool dollar = false, firstdot = false;
            double outdouble;

            foreach (char c in STR)
            {
                if (c == '$') dollar = true;
                else if (dollar)
                {
                    if (char.IsDigit(c)) _Num += c.ToString();
                    else if (c == '.' && !firstdot)
                    {
                        _Num += c.ToString();
                        firstdot = true;
                    }
                    else break;
                }
            }
            if (!string.IsNullOrEmpty(_Num) && double.TryParse(_Num.TrimEnd('.'), out outdouble))
                return outdouble;
            return null;

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Nullable<decimal> ExtractDollarValue(string STR, out string STR_WITHOUTDOLLAR)
        {
            string _Num = STR_WITHOUTDOLLAR = System.String.Empty;

            bool dollar = false, firstdot = false;
            decimal outdec;

            foreach (char c in STR)
            {
                // Each '$' restarts the number, so the last dollar amount in the text is the one
                // returned. The firstdot flag is not reset by a later '$'.
                if (c == Convert.ToChar("$"))
                {
                    dollar = true;
                    _Num = "";
                }
                else if (dollar)
                {
                    // Unlike the one-argument overload, other characters after a '$' are skipped
                    // without stopping the scan. They are also left out of STR_WITHOUTDOLLAR.
                    // Example: "Fee $1,250.00 inc" gives 1250.00 and "Fee", since the comma and "
                    // inc" after the '$' are both discarded.
                    if (Char.IsDigit(c))
                        _Num += c;
                    else if (c == '.' && !firstdot)
                    {
                        _Num += c;
                        firstdot = true;
                    }
                }
                else
                    STR_WITHOUTDOLLAR += c;
            }

            if (!string.IsNullOrEmpty(STR_WITHOUTDOLLAR))
                STR_WITHOUTDOLLAR = STR_WITHOUTDOLLAR.Trim();

            if (!string.IsNullOrEmpty(_Num) && decimal.TryParse(_Num.TrimEnd('.'), out outdec))
                return outdec;
            return null;

        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static decimal convert_StringToDecimal(string _StringValue, decimal _DefaultValue)
        {
            decimal CommandID;
            decimal result;

            // Every '$' is removed before parsing in the current culture. Under a culture that
            // uses ',' to group thousands, "$1,250.50" gives 1250.50. A null input throws at
            // Replace rather than returning the default.
            if ((decimal.TryParse(_StringValue.Replace("$", ""), out CommandID)))
                result = CommandID;
            else
                result = _DefaultValue;

            return result;
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object formatDecimalValue(decimal _Value)
        {
            object result;

            // Zero is shown as an empty string, and other values stay as boxed decimals, so
            // callers get either a string or a decimal.
            if (_Value == decimal.Zero)
                result = "";
            else
                result = _Value;

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object formatDateValue(System.DateTime _Value)
        {
            object result;

            // DateTime.MinValue and MaxValue stand for "no date" and display as empty. Other dates
            // use the current culture's short date pattern.
            if ((_Value == DateTime.MaxValue) || (_Value == DateTime.MinValue))
                result = string.Empty;
            else
                result = _Value.ToString("d");

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object formatDateTimeValue(System.DateTime _Value)
        {
            object result;

            // Same empty-date rule as formatDateValue, but with the current culture's general
            // short date and time pattern.
            if ((_Value == DateTime.MaxValue) || (_Value == DateTime.MinValue))
                result = string.Empty;
            else
                result = _Value.ToString("g");

            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static object formatTimeValue(DateTime _Value)
        {
            object result;

            if ((_Value == DateTime.MaxValue) || (_Value == DateTime.MinValue))
                result = string.Empty;
            else
                result = _Value.ToShortTimeString();

            return result;
        }


        /// <summary>
        /// Only the Hours and Minutes components are read, so days and seconds do not appear. A
        /// value above 1 adds "s": 2 hours 30 minutes gives "2hs 30ms". With no hours, the result
        /// starts with a space, as in " 45ms".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string formatTimeValue(TimeSpan _Value)
        {
            string the_rv;
            the_rv = string.Empty;
            if (_Value.Hours != 0)
                the_rv = String.Format("{0}h{1}", _Value.Hours, _Value.Hours > 1 ? "s" : "");
            if (_Value.Minutes != 0)
                the_rv = the_rv + String.Format(" {0}m{1}", _Value.Minutes, _Value.Minutes > 1 ? "s" : "");

            return the_rv;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool validate_EmailAddress(object _EmailAddress)
        {
            string strPattern;
            Regex rReg;

            // A null or empty value counts as valid, so an optional email field passes when blank.
            if (_EmailAddress == null || _EmailAddress.ToString() == String.Empty)
                return true;

            strPattern = "^\\s*([-a-zA-Z0-9._%+]+((\\.|\\')[-a-zA-Z0-9._%+]+)*"
                        + "(@|[\\s]+at[\\s]+)[-a-zA-Z0-9._%+]+(\\.|[\\s]+dot[\\s]+)[a-zA-Z]{2,}?)\\s*$";
            rReg = new Regex(strPattern);
            return rReg.IsMatch(_EmailAddress.ToString());
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string clean_Details(string formattedText)
        {
            if (string.IsNullOrWhiteSpace(formattedText))
                return formattedText;

            // RTF is detected only by the exact "{\rtf1" prefix and is tested before HTML. HTML is
            // detected by "<html>" anywhere in the text, ignoring case.
            if (formattedText.StartsWith("{\\rtf1"))
                return Converters.RTFToPlainText(formattedText);

            if (formattedText.IndexOf("<html>", StringComparison.OrdinalIgnoreCase) > -1 || formattedText.StartsWith("<html>"))
                return Converters.HTMLToPlainText(formattedText);

            return formattedText;
        }


        
        /// <summary>
        /// Returns true only when a conversion happened. htmlRemoved is true after HTML conversion,
        /// false after RTF conversion, and null when the text was blank or already plain and is
        /// passed back unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool PlainTextDetails(string formattedText, out string plainText, out bool? htmlRemoved)
        {
            if (!string.IsNullOrWhiteSpace(formattedText))
            {
                if (formattedText.StartsWith("{\\rtf1"))
                {
                    plainText = Converters.RTFToPlainText(formattedText);
                    htmlRemoved = false;
                    return true;
                }

                if (formattedText.IndexOf("<html>", StringComparison.OrdinalIgnoreCase) > -1 || formattedText.StartsWith("<html>"))
                {
                    plainText = Converters.HTMLToPlainText(formattedText);
                    htmlRemoved = true;
                    return true;
                }
            }

            plainText = formattedText;
            htmlRemoved = null;
            return false;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToProperCase(string s)
        {
            string[] DUMMY;
            string RESULT;
            char[] seperator;
            int i;
            string words;
            // Lowercases everything, then capitalises the first letter of each space-separated
            // word and adds a space after every word, so "hello WORLD" becomes "Hello World " with
            // a trailing space. An empty word, from empty input or a leading, trailing or doubled
            // space, makes words[0] throw IndexOutOfRangeException.
            s = s.ToLower();
            RESULT = "";
            seperator = new char[] { ' ' };
            DUMMY = s.Split(seperator);
            for (i = 0; i < DUMMY.Length; i++)
            {
                words = DUMMY[i];
                RESULT += Char.ToUpper(words[0]).ToString();
                RESULT = string.Concat(RESULT, words.Substring(1, words.Length - 1), " ");
            }
            return RESULT;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string ToInitialCaps(string strText)
        {
            // Lowercasing first matters because ToTitleCase leaves all-uppercase words alone. This
            // way "JOHN SMITH" becomes "John Smith".
            return new CultureInfo("en-US").TextInfo.ToTitleCase(strText.ToLower());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool isActForWebInstallation()
        {
            try
            {
                // A case-sensitive test for "Web" in the install path. Any failure while reading
                // the path counts as false.
                return this.installpath.Contains("Web");
            }
            catch
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool UseHTMLDetails()
        {
            // Major version 22 or later of the database selects HTML details.
            return this.actDB.Version.Major >= 22;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string FormatHTMLDetails(string plainText)
        {
            StringBuilder sbNotes;
            bool isEmpty;
            string htmlNotes;
            string[] _Notes;
            int i;
            string _Note;

            isEmpty = string.IsNullOrWhiteSpace(plainText);
            if (isEmpty)
                return "";

            // Splitting on CR and LF with empty entries removed drops blank lines, so paragraph
            // spacing is lost. Whitespace-only input returns an empty string, not null.
            _Notes = plainText.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

            sbNotes = new StringBuilder();
            for (i = 0; i < _Notes.Length; i++)
            {
                _Note = _Notes[i];

                // The placeholders are turned back into a quote and angle brackets before each
                // line is wrapped by htmlLineTemplate. Braces in the note are safe because it is
                // passed as a format argument.
                sbNotes.Append(string.Format(htmlLineTemplate, _Note
                                .Replace("<<QUOTE>>", "'")
                                .Replace("<<LT>>", "<")
                                .Replace("<<GT>>", ">"))
                                );
            }
            htmlNotes = sbNotes.ToString();
            return htmlNotes;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setCalendarPermissions(Act.Framework.Users.User USER, CalendarAccessLevel ACCESSLEVEL)
        {
            Act.Framework.CalendarDelegates.UserCalendarDelegate[] delArr;

            delArr = this.actfwk.CalendarDelegates.UserDelegateList();
            foreach (var _Delegate in delArr)
            {
                // The flag is true when the delegate's role is not the Standard role, so only
                // Standard-role delegates get ACCESSLEVEL. The whole list, changed and unchanged
                // entries, is then sent for USER.
                bool isStd = _Delegate.RoleID != this.actfwk.Roles.Role_Standard.RoleID;
                if (isStd)
                    continue;

                _Delegate.CalendarAccessLevel = ACCESSLEVEL;
            }

            this.actfwk.CalendarDelegates.UpdateDelegateAccess(USER.ID, delArr);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setCalendarPermissions(Act.Framework.Users.User USER, CalendarAccessLevel ACCESSLEVEL, Act.Framework.CalendarDelegates.UserCalendarDelegate[] DELEGATEARRAY)
        {
            Act.Framework.CalendarDelegates.UserCalendarDelegate[] delArr;
            int i;
            Act.Framework.CalendarDelegates.UserCalendarDelegate _Delegate;

            // Changes the caller's array in place before submitting it. This lets
            // grantCalendarPermissions fetch the delegate list once and reuse it for each user.
            delArr = DELEGATEARRAY;
            for (i = 0; i < delArr.Length; i++)
            {
                _Delegate = delArr[i];
                bool isStd = _Delegate.RoleID != this.actfwk.Roles.Role_Standard.RoleID;
                if (isStd)
                    continue;

                _Delegate.CalendarAccessLevel = ACCESSLEVEL;
            }

            this.actfwk.CalendarDelegates.UpdateDelegateAccess(USER.ID, DELEGATEARRAY);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void grantCalendarPermissions(Act.Framework.Users.User[] USERS)
        {
            Act.Framework.CalendarDelegates.UserCalendarDelegate[] delArr;
            int i;
            Act.Framework.Users.User _USER;

            // The delegate list is fetched once, and each user in turn gets Edit access for the
            // Standard-role entries through the same array. An empty USERS array makes no update
            // calls.
            delArr = this.actfwk.CalendarDelegates.UserDelegateList();
            for (i = 0; i < USERS.Length; i++)
            {
                _USER = USERS[i];
                this.setCalendarPermissions(_USER, CalendarAccessLevel.Edit, delArr);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static System.Globalization.CultureInfo getSystemRegionalSettings()
        {
            uint WindowsLanguageCode;
            System.Globalization.CultureInfo CurrentCulture;

            // Calls the Windows API for the system default locale ID, which can differ from the
            // current user's or thread's culture. The CultureInfo constructor throws if that ID is
            // not supported.
            WindowsLanguageCode = GetSystemDefaultLCID();

            CurrentCulture = new System.Globalization.CultureInfo((int)WindowsLanguageCode);

            
            return CurrentCulture;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static decimal MRound(decimal _Value, decimal _Multiple)
        {
            // Divides, rounds to a whole number, then multiplies back. Math.Round on decimal
            // rounds halves to even: MRound(7.5, 5) gives 10, and MRound(12.5, 5) also gives 10. A
            // zero multiple throws DivideByZeroException.
            return Math.Round(_Value / _Multiple, 0) * _Multiple;
        }

    }

}
