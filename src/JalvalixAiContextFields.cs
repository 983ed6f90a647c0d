/*
 * Pulls values out of a plain-text context block made of key=value lines, matching keys
 * case-insensitively. Get returns the value of the first matching line, GetBool turns that value
 * into a flag, and GetMultilineSection keeps collecting the lines after a key until the next key=
 * line.
 */
using System;
using System.Collections.Generic;

namespace ElvaVan
{
    internal static class JalvalixAiContextFields
    {
        internal static string Get(string context, string key)
        {
            if (string.IsNullOrWhiteSpace(context) || string.IsNullOrWhiteSpace(key))
                return string.Empty;

            string prefix = key + "=";
            // Splitting on both CR and LF and dropping empty entries handles CRLF, LF and blank
            // lines alike. Only the first matching line counts, so a repeated key keeps its
            // earlier value.
            foreach (string rawLine in context.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = rawLine.Trim();
                // The prefix includes '=', so key Brand matches "  brand= Ferrari " and yields
                // "Ferrari", but BrandName=x does not match.
                if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(prefix.Length).Trim();
            }

            return string.Empty;
        }

        internal static bool GetBool(string context, string key)
        {
            string value = Get(context, key);
            if (string.IsNullOrWhiteSpace(value))
                return false;
            // Only true or yes in any case, or exactly 1, give true, so false, no, 2 and a missing
            // key all read as false.
            return value.Equals("true", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("yes", StringComparison.OrdinalIgnoreCase)
                   || value == "1";
        }

        /// <summary>
        /// Reads a key= section that may span multiple lines (until the next key= line).
        /// </summary>
        internal static string GetMultilineSection(string context, string key)
        {
            if (string.IsNullOrWhiteSpace(context) || string.IsNullOrWhiteSpace(key))
                return string.Empty;

            List<string> lines = new List<string>();
            bool capturing = false;
            string prefix = key + "=";

            foreach (string raw in context.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only trailing whitespace is trimmed, so captured lines keep their leading
                // indentation.
                string line = raw.TrimEnd();
                if (!capturing)
                {
                    if (line.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        capturing = true;
                        string head = line.Substring(prefix.Length).Trim();
                        // An empty value after the prefix means the section starts on the next
                        // line, so no blank first line is added.
                        if (!string.IsNullOrWhiteSpace(head))
                            lines.Add(head);
                    }
                    continue;
                }

                // Only a key= line (a bare name made of letters, digits or '_' before '=') ends
                // the section, so a bullet such as "- rpm=800" or prose with '=' stays inside it.
                if (IsKeyLine(line) && !line.StartsWith("-", StringComparison.Ordinal)
                    && !line.StartsWith("|", StringComparison.Ordinal))
                    break;
                lines.Add(line);
            }

            // An absent key gives an empty string, because nothing is ever captured.
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        private static bool IsKeyLine(string line)
        {
            int eq = line.IndexOf('=');
            if (eq <= 0)
                return false;
            string name = line.Substring(0, eq).Trim();
            if (name.Length == 0)
                return false;
            foreach (char c in name)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                    return false;
            }
            return true;
        }
    }
}
