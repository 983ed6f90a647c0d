/*
 * Rewrites JSON text before it is deserialized. Explicit null values of listed numeric keys become
 * 0, and those of listed boolean keys become false. Key matching ignores case and allows
 * whitespace around the colon.
 */
using System;
using System.Text.RegularExpressions;

namespace ElvaVan
{
    public sealed partial class MainForm
    {
        // Data JSON files can contain null numeric and bool fields; these are
        // replaced with default values before the data is parsed.
        private static string NormalizeDataJsonValueNulls(string json)
        {
            if (string.IsNullOrEmpty(json)) return json;
            // Normalize explicit null numeric fields to default numeric values.
            json = Regex.Replace(
                json,
                "(\\\"(?:nEcu|baud|readTimeoutMs|writeTimeoutMs|decimals|numbytes|maxRunMs|timeoutMs|command_source_count)\\\"\\s*:\\s*)null",
                "${1}0",
                RegexOptions.IgnoreCase);
            // This uses the same substitution as above. The pattern is not tied to a nesting
            // level, so a matching key inside any nested object is rewritten too. Only a bare null
            // token is replaced; a quoted "null" string is left alone.
            json = Regex.Replace(
                json,
                "(\\\"(?:lsb|offset)\\\"\\s*:\\s*)null",
                "${1}0",
                RegexOptions.IgnoreCase);
            // Normalize explicit null bool fields to false.
            json = Regex.Replace(
                json,
                "(\\\"(?:iso1|iso2|can|rs232|safeModeDefault|current|locked|enabled|safe|verified|abort_verified|vehicle_validated|ok)\\\"\\s*:\\s*)null",
                "${1}false",
                RegexOptions.IgnoreCase);
            return json;
        }
    }
}
