/*
 * Cleans text before an operator sees it or before it goes into an assistant prompt: absolute
 * paths shrink to their last name, stack-trace lines and internal reference labels are dropped,
 * key-like values are masked and control characters other than CR, LF and TAB are removed. Line
 * breaks, key=value lines, fault codes and hex bytes stay. Every pass is idempotent and never
 * throws, because text often passes two or three times.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace ElvaVan
{
    internal static class JalvalixAiSanitize
    {
        private const string TruncatedMarker = "\n[truncated]";

        private static readonly Regex WindowsPath = new Regex(@"(?<![\w\\])(?:[A-Za-z]:\\|\\\\[\w.$-]+\\)[^\s""'<>|*?]*", RegexOptions.Compiled);
        // Two or more segments, not preceded by a word character, ':' or '/', so URLs, dates and
        // units such as km/h are left alone.
        private static readonly Regex UnixPath = new Regex(@"(?<![\w.\]:/~-])/(?:[\w.-]+/)+[\w.-]*", RegexOptions.Compiled);
        private static readonly Regex StackLine = new Regex(@"^\s*(?:at\s+[\w.`<>\[\]]+\s*\(.*\)(?:\s+in\s+.*)?|---\s*End of .*)\s*$", RegexOptions.Compiled);
        private static readonly Regex SecretKey = new Regex(@"\bsk-[A-Za-z0-9_\-]{8,}", RegexOptions.Compiled);
        private static readonly Regex Bearer = new Regex(@"(?i)\bBearer\s+(?!\[redacted\])\S+", RegexOptions.Compiled);
        private static readonly Regex ApiKeyValue = new Regex(@"(?i)\b(api[_-]?key\s*[=:]\s*)(?!\[redacted\])\S+", RegexOptions.Compiled);

        internal static string ForUserDisplay(string text)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            try
            {
                StringBuilder clean = new StringBuilder(text.Length);
                foreach (char c in text)
                {
                    if (c == '\r' || c == '\n' || c == '\t' || !char.IsControl(c)) clean.Append(c);
                }

                string[] lines = clean.ToString().Split('\n');
                StringBuilder sb = new StringBuilder(clean.Length);
                bool first = true;
                foreach (string line in lines)
                {
                    string probe = line.TrimEnd('\r');
                    if (StackLine.IsMatch(probe)) continue;
                    if (probe.IndexOf("INTERNAL_CANONICAL_REFERENCE", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    if (!first) sb.Append('\n');
                    sb.Append(line);
                    first = false;
                }

                string s = sb.ToString();
                s = WindowsPath.Replace(s, m => LastName(m.Value, '\\'));
                s = UnixPath.Replace(s, m => LastName(m.Value, '/'));
                s = SecretKey.Replace(s, "[redacted]");
                s = Bearer.Replace(s, "Bearer [redacted]");
                s = ApiKeyValue.Replace(s, "$1[redacted]");
                return s;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Same scrubbing, then cut so the result, marker included, is at most maxChars long.
        /// </summary>
        internal static string ForAiContext(string text, int maxChars)
        {
            string s = ForUserDisplay(text);
            if (maxChars <= 0 || s.Length <= maxChars) return s;
            if (maxChars <= TruncatedMarker.Length) return s.Substring(0, maxChars);
            return s.Substring(0, maxChars - TruncatedMarker.Length) + TruncatedMarker;
        }

        /// <summary>
        /// Also repairs the mis-encoded dash that some evaluation literals carry.
        /// </summary>
        internal static string ForEvaluationComment(string text)
        {
            return ForUserDisplay(text).Replace("\u00e2\u20ac\u201d", "\u2014").Trim();
        }

        /// <summary>
        /// Keeps the last name of a path, e.g. a full file path becomes its file name; a path
        /// ending in a separator becomes the folder name.
        /// </summary>
        private static string LastName(string path, char separator)
        {
            string trimmed = path.TrimEnd(separator);
            int idx = trimmed.LastIndexOf(separator);
            string name = idx >= 0 ? trimmed.Substring(idx + 1) : trimmed;
            return string.IsNullOrEmpty(name) ? "[local]" : name;
        }
    }
}
