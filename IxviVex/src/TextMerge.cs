/*
 * Fills text templates by replacing bracketed tokens with values from Act records, reached through
 * the ActLibrary held in ac. MergeText scans the template one character at a time, collects what
 * lies between OpenBracket and CloseBracket, and at each closing bracket resolves that token. A
 * token holding FieldSeparator is split into an entity alias and a field name; ExtractFormatting
 * strips any ':' suffix, and the matching record is read through the library. Tokens without a
 * separator are matched against date keywords. MergeFromFile and the opportunity overload both
 * prepare their inputs and then call the full MergeText.
 */
using System;
using System.Linq;
using System.Text;

namespace IxviVex
{
    public class TextMerge
    {
        /// <summary>
        /// Set once in the constructor; every record lookup, user lookup and field read goes
        /// through it.
        /// </summary>
        private ActLibrary ac;

        public char FieldSeparator { get; set; }
        /// <summary>
        /// The constructor does not set either bracket, so both stay '\0' until UseCurlyBrackets,
        /// UseSquareBrackets or the setters are called; until then ordinary template text holds no
        /// token and passes through unchanged.
        /// </summary>
        public char OpenBracket { get; set; }
        public char CloseBracket { get; set; }

        /// <summary>
        /// Merges over the library's database; fields are written as record.field, e.g. contact.first.
        /// </summary>
        public TextMerge(ActLibrary actLibrary)
        {
            ac = actLibrary;
            FieldSeparator = '.';
        }

        public void UseCurlyBrackets()
        {
            OpenBracket = '{';
            CloseBracket = '}';
        }
        public void UseSquareBrackets()
        {
            OpenBracket = '[';
            CloseBracket = ']';
        }

        /// <summary>
        /// Splits "field:format" at ':' and returns the field part; only the first two pieces are
        /// used, so "birth:dd:MM" yields formatting "dd". A suffix of u/upper/uppercase or
        /// l/lower/lowercase, in the listed spellings only, sets a case flag instead of formatting:
        /// "first:U" returns "first" with toUpper true and formatting null. Any other suffix, such
        /// as "MM/dd" or "lOwer", is returned unchanged as formatting.
        /// </summary>
        private string ExtractFormatting(string fieldNameAndFormatting, out string formatting, out bool toUpper, out bool toLower)
        {
            string fieldName = null;
            string[] parts = null;
            string f = null;
            int len = 0;

            fieldName = fieldNameAndFormatting;
            formatting = null;
            toUpper = false;
            toLower = false;

            if (!string.IsNullOrEmpty(fieldNameAndFormatting) && fieldNameAndFormatting.Contains(":"))
            {
                parts = fieldNameAndFormatting.Split(':');
                fieldName = parts[0];
                f = parts[1];
                len = f.Length;

                // Switching on the length first means each suffix is compared only against the
                // words of that length.
                switch (len)
                {
                    case 1:
                        toLower = ((f[0] == 'l') || (f[0] == 'L'));
                        toUpper = ((f[0] == 'u') || (f[0] == 'U'));
                        break;
                    case 5:
                        toLower = ((f == "lower") || (f == "LOWER") || (f == "Lower"));
                        toUpper = ((f == "upper") || (f == "UPPER") || (f == "Upper"));
                        break;
                    case 9:
                        toLower = ((f == "lowercase") || (f == "LOWERCASE") || (f == "Lowercase"));
                        toUpper = ((f == "uppercase") || (f == "UPPERCASE") || (f == "Uppercase"));
                        break;
                }

                //	Upper case and lower case are mutually exclusive with the other formatting options.
                if (!toUpper && !toLower)
                {
                    formatting = f;
                }
            }
            return fieldName;
        }
        /// <summary>
        /// A missing file gives an empty template, so MergeFromFile then returns an empty string
        /// rather than throwing.
        /// </summary>
        public string ReadTemplate(string filename)
        {
            string result;

            if (System.IO.File.Exists(filename))
            {
                result = System.IO.File.ReadAllText(filename);
            }
            else
            {
                result = string.Empty;
            }
            return result;
        }
        /// <summary>
        /// Only the records are forwarded; rmContact and myTimezone keep their null defaults and
        /// are resolved inside MergeText.
        /// </summary>
        public string MergeFromFile(string filename, Act.Framework.Contacts.Contact contact = null, Act.Framework.Companies.Company company = null, Act.Framework.Groups.Group group = null, Act.Framework.Opportunities.Opportunity opportunity = null, Act.Framework.Activities.Activity activity = null, Act.Framework.Histories.History history = null, Act.Framework.Contacts.Contact myRecord = null)
        {
            return MergeText(ReadTemplate(filename), contact, company, group, opportunity, activity, history, myRecord);
        }
        public string MergeText(string templateText, Act.Framework.Contacts.Contact contact = null, Act.Framework.Companies.Company company = null, Act.Framework.Groups.Group group = null, Act.Framework.Opportunities.Opportunity opportunity = null, Act.Framework.Activities.IActivity activity = null, Act.Framework.Histories.History history = null, Act.Framework.Contacts.Contact myRecord = null, Act.Framework.Contacts.Contact rmContact = null, TimeZoneInfo myTimezone = null)
        {
            char c;
            bool d;
            bool toUpper, toLower;
            StringBuilder b = null, token = null;
            string fieldName = null, formatting = null, entity = null, tokenText = null;
            string[] parts;
            int position;
            string text = null;

            b = new StringBuilder();
            d = false;
            token = new StringBuilder();

            // When no record is passed, it is fetched with GetMyRecord(null) before the scan, so
            // "my." tokens always have a record to try.
            if (myRecord == null)
            {
                myRecord = ac.Users.GetMyRecord(null);
            }
            // The record manager comes from the first non-null record in the order contact,
            // company, group, opportunity, activity; for an activity the organizer's user id is
            // used. With none of these, rmContact stays null and "rm." tokens produce nothing.
            if (rmContact == null)
            {
                //	The record manager is taken from the first record we were given.
                if (contact != null)
                {
                    rmContact = ac.Users.GetMyRecord(ac.Users.getUser(contact.RecordManagerID));
                }
                else if (company != null)
                {
                    rmContact = ac.Users.GetMyRecord(ac.Users.getUser(company.RecordManagerID));
                }
                else if (group != null)
                {
                    rmContact = ac.Users.GetMyRecord(ac.Users.getUser(group.RecordManagerID));
                }
                else if (opportunity != null)
                {
                    rmContact = ac.Users.GetMyRecord(ac.Users.getUser(opportunity.RecordManagerID));
                }
                else if (activity != null)
                {
                    rmContact = ac.Users.GetMyRecord(ac.Users.getUser(activity.OrganizeUserId));
                }
            }

            for (position = 0; position < templateText.Length; position++)
            {
                c = templateText[position];
                // A second opening bracket before a closing one only sets d again, so the text
                // already collected stays in the token. An opening bracket with no closing bracket
                // after it means the rest of the template is never appended.
                if (c == OpenBracket)
                {
                    d = true;
                }
                else if (c == CloseBracket)
                {
                    // A closing bracket reached with an empty token, including one outside any
                    // token, adds nothing to the output, and the bracket itself is dropped.
                    if (token.Length > 0)
                    {
                        //	This only makes sense if there is at least one character
                        //	in between the opening and closing token markers.
                        text = null;
                        toUpper = false;
                        toLower = false;

                        tokenText = token.ToString();
                        //	Look for a field separator.
                        parts = tokenText.Split(new char[] { FieldSeparator }, 2);
                        // A token with an empty or blank side, such as "c." or ".first", is not a
                        // field reference; it falls through to the keyword switch and, as an
                        // unknown keyword, is written back as it was.
                        if ((parts != null) && (parts.Length == 2) && !string.IsNullOrWhiteSpace(parts[0]) && !string.IsNullOrWhiteSpace(parts[1]))
                        {
                            // Lower-casing the entity makes "Contact.first" and "CONTACT.first"
                            // match the same case.
                            entity = parts[0].ToLower();
                            fieldName = ExtractFormatting(parts[1], out formatting, out toUpper, out toLower);
                            // A trailing '#' replaces any formatting from a ':' suffix with "#"
                            // but leaves the case flags set: "phone#:U" becomes field "phone#",
                            // then "phone", with formatting "#" and toUpper true.
                            if (fieldName.EndsWith("#"))
                            {
                                formatting = "#";
                                fieldName = fieldName.TrimEnd('#');
                            }

                            try
                            {
                                // An entity that matches no case, or whose record is null, leaves
                                // text null, so the token is removed from the output rather than
                                // written back.
                                switch (entity)
                                {
                                    case "c":
                                    case "contact":
                                        if (contact != null)
                                        {
                                            text = ac.Contacts.getField_String(contact, fieldName, formatting, "");
                                        }
                                        break;
                                    case "ca":
                                    case "company":
                                        if (company != null)
                                        {
                                            text = ac.Companies.getField_String(company, fieldName, formatting, "");
                                        }
                                        break;
                                    case "m":
                                    case "my":
                                        if (myRecord != null)
                                        {
                                            text = ac.Contacts.getField_String(myRecord, fieldName, formatting, "");
                                        }
                                        break;
                                    case "rm":
                                    case "recordmanager":
                                        if (rmContact != null)
                                        {
                                            text = ac.Contacts.getField_String(rmContact, fieldName, formatting, "");
                                        }
                                        break;
                                    case "o":
                                    case "opportunity":
                                        if (opportunity != null)
                                        {
                                            text = ac.Opportunities.getField_String(opportunity, fieldName, formatting, "");
                                        }
                                        break;
                                    case "a":
                                    case "activity":
                                        if (activity != null)
                                        {
                                            // Activity and history fields are read without the
                                            // formatting string; only activities receive the time
                                            // zone.
                                            text = ac.Activities.GetField_String(activity, fieldName, myTimezone);
                                        }
                                        break;
                                    case "h":
                                    case "history":
                                        if (history != null)
                                        {
                                            text = ac.Histories.GetField_String(history, fieldName);
                                        }
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                // The message names the whole token, so a failure can be traced to
                                // its place in the template; the merge stops at the first failing
                                // field.
                                throw new Exception(string.Format("Unable to merge field {0}: {1}", token, ex.Message));
                            }
                        }
                        else
                        {
                            //	This is some standard data.
                            switch (tokenText)
                            {
                                // Keyword tokens are appended straight to the output and leave
                                // text null, so the case flags and the blank check below never
                                // apply to them. DateTime.Now and the current culture decide the
                                // values.
                                case "day":
                                case "Day":
                                case "DAY":
                                    b.Append(DateTime.Now.ToString("dd"));
                                    break;
                                case "year":
                                case "Year":
                                case "YEAR":
                                    b.Append(DateTime.Now.ToString("yyyy"));
                                    break;
                                case "month":
                                    // "month", "Month" and "MONTH" give the full month name in
                                    // lower case, as the culture writes it, and in upper case.
                                    b.Append(DateTime.Now.ToString("MMMM").ToLower());
                                    break;
                                case "Month":
                                    b.Append(DateTime.Now.ToString("MMMM"));
                                    break;
                                case "MONTH":
                                    b.Append(DateTime.Now.ToString("MMMM").ToUpper());
                                    break;
                                case "mergedate":
                                case "MergeDate":
                                    // The month name, the day without a leading zero, and the
                                    // four-digit year.
                                    b.Append(DateTime.Now.ToString("MMMM d, yyyy"));
                                    break;
                                default:
                                    //	Unknown tokens are written back as they were.
                                    text = string.Format("{0}{1}{2}", OpenBracket, token, CloseBracket);
                                    break;
                            }
                        }

                        // A null or whitespace value is dropped, so an empty field leaves nothing
                        // behind, not even the brackets.
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            if (toUpper)
                            {
                                text = text.ToUpper();
                            }
                            else if (toLower)
                            {
                                text = text.ToLower();
                            }
                            b.Append(text);
                        }
                    }
                    // The token buffer and the inside-token flag are reset at every closing
                    // bracket, whether or not anything was merged.
                    token = new StringBuilder();
                    d = false;
                }
                else if (d)
                {
                    token.Append(c);
                }
                else
                {
                    b.Append(c);
                }
            }
            return b.ToString();
        }
        /// <summary>
        /// Uses only the first contact, company and group linked to the opportunity, or null when a
        /// list is null or empty, and lets MergeText fill in myRecord and the record manager.
        /// Example: an opportunity with two linked contacts merges "c." fields from the first of
        /// them.
        /// </summary>
        public string MergeText(string templateText, Act.Framework.Opportunities.Opportunity opportunity)
        {
            Act.Framework.Contacts.ContactList contacts = null;
            Act.Framework.Companies.CompanyList companies = null;
            Act.Framework.Groups.GroupList groups = null;
            Act.Framework.Contacts.Contact contact;
            Act.Framework.Companies.Company company = null;
            Act.Framework.Groups.Group group;

            contacts = opportunity.GetContacts(null);
            companies = opportunity.GetCompanies(null);
            groups = opportunity.GetGroups(null);

            contact = ((contacts != null) && (contacts.Count > 0) ? contacts[0] : null);
            company = ((companies != null) && (companies.Count > 0) ? companies[0] : null);
            group = ((groups != null) && (groups.Count > 0) ? groups[0] : null);

            return MergeText(templateText, contact, company, group, opportunity);
        }
    }
}
