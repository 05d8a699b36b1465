using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace IxviVex
{
    /// <summary>
    /// Text and time conversions used by the CRM helpers: formatted notes (RTF or HTML) to plain
    /// text, a time moved into another time zone, a time zone name to its initials, and text read
    /// as a yes/no value.
    /// </summary>
    public static class Converters
    {
        static readonly string[] TrueValues = { "t", "true", "on", "1", "checked", "yes", "y" };

        /// <summary>
        /// RTF text to plain text: paragraphs become new lines, escaped characters are kept, control words and hidden groups are dropped.
        /// </summary>
        public static string RTFToPlainText(string rtf)
        {
            if (string.IsNullOrEmpty(rtf)) return rtf;
            var sb = new StringBuilder();
            int depth = 0, skipDepth = -1;
            for (int i = 0; i < rtf.Length; i++)
            {
                char c = rtf[i];
                if (c == '{') { depth++; if (skipDepth < 0 && i + 2 < rtf.Length && rtf[i + 1] == '\\' && (rtf[i + 2] == '*' || Regex.IsMatch(rtf.Substring(i + 2), @"^(fonttbl|colortbl|stylesheet|info|pict)\b"))) skipDepth = depth; continue; }
                if (c == '}') { if (depth == skipDepth) skipDepth = -1; depth--; continue; }
                if (c == '\r' || c == '\n') continue;
                if (c != '\\') { if (skipDepth < 0) sb.Append(c); continue; }
                Match m = Regex.Match(rtf.Substring(i), @"^\\(?:'([0-9a-fA-F]{2})|u(-?\d+)\??|([a-zA-Z]+)(-?\d+)? ?|(.))");
                i += m.Length - 1;
                if (skipDepth >= 0) continue;
                if (m.Groups[1].Success) sb.Append(Encoding.Default.GetString(new[] { Convert.ToByte(m.Groups[1].Value, 16) }));
                else if (m.Groups[2].Success) sb.Append((char)(short)int.Parse(m.Groups[2].Value));
                else if (m.Groups[3].Success) { string w = m.Groups[3].Value; if (w == "par" || w == "line") sb.Append(Environment.NewLine); else if (w == "tab") sb.Append('\t'); }
                else if (m.Groups[5].Success && "\\{}".Contains(m.Groups[5].Value)) sb.Append(m.Groups[5].Value);
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// HTML to plain text: line breaks and block ends become new lines, tags are dropped and entities decoded.
        /// </summary>
        public static string HTMLToPlainText(string html)
        {
            if (string.IsNullOrEmpty(html)) return html;
            string s = Regex.Replace(html, @"<(script|style|head)[^>]*>.*?</\1>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"\s*(\r?\n)\s*", " ");
            s = Regex.Replace(s, @"<br\s*/?>|</(p|div|li|tr|h[1-6])>", Environment.NewLine, RegexOptions.IgnoreCase);
            s = WebUtility.HtmlDecode(Regex.Replace(s, "<[^>]*>", ""));
            return string.Join(Environment.NewLine, s.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Select(l => l.Trim())).Trim();
        }

        /// <summary>
        /// RTF or HTML text as plain text; other text as it is.
        /// </summary>
        public static string ToPlainText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            if (text.StartsWith("{\\rtf")) return RTFToPlainText(text);
            if (Regex.IsMatch(text, @"<(html|body|p|div|br|span)\b", RegexOptions.IgnoreCase)) return HTMLToPlainText(text);
            return text;
        }

        /// <summary>
        /// The time as the clock reads it in the given time zone; unchanged when no zone is given.
        /// </summary>
        public static DateTime ChangeTimezone(DateTime time, TimeZoneInfo timeZone) =>
            timeZone == null ? time : TimeZoneInfo.ConvertTime(time, timeZone);

        /// <summary>
        /// The first letter of each word, in capitals: "Australian Eastern Standard Time" gives "AEST".
        /// </summary>
        public static string ToInitials(string text) =>
            string.IsNullOrWhiteSpace(text) ? string.Empty : new string(text.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0])).ToArray());

        /// <summary>
        /// True for "t", "true", "on", "1", "checked", "yes" and "y", in any case.
        /// </summary>
        public static bool StringToBoolean(string text) => text != null && TrueValues.Contains(text.Trim().ToLowerInvariant());
    }
}
