/*
 * Moves values into a contact database through one of two connections: a local ActLibrary session,
 * or a web API client when a web API URL is configured. The constructor picks the mode from the
 * settings and connects at once, so a failed connection throws before any other member can run.
 * OpenActDatabase keeps an existing local session when it already points at the configured
 * database, and otherwise logs off and reconnects. CleanFieldValue and TranslateValue turn raw
 * form strings into typed values, and Dispose ends only the local session.
 */
using Act.Framework;
using Act.Shared.Collections;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Graph;
using Newtonsoft.Json;
using System;
using System.IO.Pipes;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.XPath;

namespace IxviVex
{
    class ContactSync : IDisposable
    {
        /// <summary>
        /// Set once in the constructor; every later branch between local and web API calls reads
        /// this flag.
        /// </summary>
        private bool UseWebAPI { get; set; } = false;
        private ActWebApi api { get; set; }
        private ActLibrary actLib;
        private ContactSyncSettings settings;
        private TextMerge textMerge { get; set; }

        /// <summary>
        /// Public counters that the constructor sets to zero; nothing shown here increments them.
        /// </summary>
        public int recordCreatedCount;
        public int recordMatchesCount;

        public ContactSync(ContactSyncSettings syncSettings)
        {
            settings = syncSettings;
            UseWebAPI = !string.IsNullOrWhiteSpace(settings.actWebApiUrl);
            actLib = null;
            recordMatchesCount = 0;
            recordCreatedCount = 0;
            OpenActDatabase();
        }

        public void Dispose()
        {
            // The web API mode has no logged-on session to end, so it is skipped even if actLib is
            // set.
            if (actLib != null && actLib.actfwk != null && actLib.actfwk.IsLoggedOn)
                if (UseWebAPI == false)
                    actLib.actfwk.LogOff();
        }

        private void OpenActDatabase()
        {
            if (UseWebAPI)
            {
                OpenActDatabase_WebAPI();
                return;
            }

            if (actLib != null)
            {
                // An open session is reused only when its current database matches the settings; a
                // different database forces a log-off and a fresh connection.
                if (actLib.actfwk != null && actLib.actfwk.IsLoggedOn)
                    if (actLib.actfwk.CurrentDatabase != settings.actDatabase)
                    {
                        Logging.WriteLine("Disconnecting from " + actLib.actfwk.CurrentHost + ", database " + actLib.actfwk.CurrentDatabase);
                        try
                        {
                            // Errors from logging off are swallowed so that the reconnect below
                            // still runs.
                            actLib.actfwk.LogOff();
                        }
                        catch
                        {
                        }
                        actLib = null;
                    }
            }

            if (actLib == null)
            {
                try
                {
                    actLib = new ActLibrary(settings.actDatabase, settings.actHost, settings.actUsername, settings.actPassword, false);
                    Logging.WriteLine("Connected to " + settings.actUsername + " on " + settings.actHost + ", database " + settings.actDatabase);
                }
                catch (Exception ex)
                {
                    // The wrapped message names the user, host and database but carries only the
                    // inner message, not the inner exception.
                    throw new Exception("Error connecting to " + settings.actUsername + " on " + settings.actHost + ", database " + settings.actDatabase + ", error:  " + ex.Message);
                }
            }
            // Built again on every call so that it always points at the current actLib, and set to
            // use curly-bracket placeholders.
            textMerge = new TextMerge(actLib);
            textMerge.UseCurlyBrackets();
        }

        private void OpenActDatabase_WebAPI()
        {
            api = new ActWebApi(settings.actWebApiUrl, settings.actDatabase, settings.actUsername, settings.actPassword);
            // Blocks on the async call; a failure surfaces from .Result wrapped in an
            // AggregateException.
            string response = api.AuthoriseAsync(false).Result;

        }

        private string CleanFieldValue(string emailFormValue, string nonValuePrefix)
        {
            string result;

            if (!string.IsNullOrWhiteSpace(emailFormValue) && !string.IsNullOrWhiteSpace(nonValuePrefix))
            {
                // The prefix match ignores case, and the trimmed rest is returned. For example,
                // prefix "Other:" and value "Other: red" give pos 6, 6 < 9, and the result is
                // "red".
                if (emailFormValue.StartsWith(nonValuePrefix, StringComparison.InvariantCultureIgnoreCase))
                {
                    int pos = nonValuePrefix.Length;
                    // When the prefix leaves at most one character after it, the result is an
                    // empty string.
                    if (pos < emailFormValue.Length - 1)
                    {
                        string nonValue = emailFormValue.Substring(pos).Trim();
                        Logging.WriteLine(nonValue);
                        result = nonValue;
                    }
                    else
                        result = "";
                }
                else
                    result = emailFormValue;
            }
            else
                result = emailFormValue;
            return result;
        }

        private object TranslateValue(string fieldValue, string fieldType)
        {
            object result;

            if (!string.IsNullOrWhiteSpace(fieldValue) && !string.IsNullOrWhiteSpace(fieldType))
            {
                string s;

                // The type name is compared in lower case, so "Date" and "DATE" both match.
                s = fieldType.ToLower();

                // A number or decimal that fails to parse becomes null rather than the raw string.
                if (s == "number")
                    if (int.TryParse(fieldValue, out int i))
                        result = i;
                    else
                        result = null;
                else
                    if (s == "decimal")
                    if (decimal.TryParse(fieldValue, out decimal d))
                        result = d;
                    else
                        result = null;
                else
                    if (s == "date")
                {
                    // Tries the general date parse first, then the compact yyyyMMdd form, and
                    // gives null if both fail.
                    if (DateTime.TryParse(fieldValue, out DateTime dt))
                        result = dt;
                    else if (DateTime.TryParseExact(fieldValue, "yyyyMMdd", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces, out dt))
                        result = dt;
                    else
                        result = null;
                }
                else
                    if (s == "boolean")
                    result = Converters.StringToBoolean(fieldValue);
                else
                    result = fieldValue;	// string and anything else the user chooses maps automatically
            }
            else
                result = fieldValue;
            // An empty or blank value or type returns the value unchanged, so null stays null.
            return result;
        }

    }
}
