/*
 * The assistant client as this build has it: no online key, a base instruction for the explain
 * and report routes, and the sanitizing entry points the engine and the forms use. The offline
 * fallback finds fault codes in free text and writes rule-based guidance when no local asset
 * answers, plus the fixed user texts for a missing engine and for failures.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace ElvaVan
{
    /// <summary>
    /// Thin entry points that delegate key checks and sanitizing to JalvalixAiConfig and
    /// JalvalixAiSanitize.
    /// </summary>
    internal static class JalvalixAiClient
    {
        internal static bool HasConfiguredKey()
        {
            return JalvalixAiConfig.HasApiKey();
        }

        /// <summary>
        /// Goes into fault-code extraction with the prompt, so it must hold no code-like tokens.
        /// </summary>
        internal static string DefaultSystemPrefix()
        {
            return "You are the workshop diagnostic assistant of this read-faults-only demo. Answer in plain workshop language, based only on the supplied fields. Never expose file paths, stack traces, API keys, or developer internals. Never claim an ECU action succeeded without TX/RX evidence in the data.";
        }

        internal static string SanitizeForUser(string text)
        {
            return JalvalixAiSanitize.ForUserDisplay(text);
        }

        internal static string SanitizeForAiContext(string text)
        {
            // Passes a fixed limit of 24000 to ForAiContext for all assistant context.
            return JalvalixAiSanitize.ForAiContext(text, 24000);
        }
    }

    internal static class JalvalixAiOfflineFallback
    {
        // SAE-style codes; a two-digit failure-type suffix (P030000, P0300-00 keeps P0300) is dropped.
        private static readonly Regex FaultCode = new Regex(@"(?i)\b([PCBU][0-3][0-9A-F]{3})(?:[0-9A-F]{2})?\b", RegexOptions.Compiled);

        internal static List<string> ExtractFaultCodes(string text)
        {
            List<string> codes = new List<string>();
            // Null or empty input returns an empty list, never null.
            if (string.IsNullOrEmpty(text)) return codes;
            try
            {
                // If matching throws, the catch returns the codes collected so far.
                foreach (Match m in FaultCode.Matches(text))
                {
                    string code = m.Groups[1].Value.ToUpperInvariant();
                    // Case is normalised before the duplicate check, so "p0300 P0300" gives one
                    // entry in first-seen order.
                    if (!codes.Contains(code)) codes.Add(code);
                }
            }
            catch
            {
            }
            return codes;
        }

        internal static string BuildGuidance(string input, string requestKind)
        {
            List<string> codes = ExtractFaultCodes(input);
            StringBuilder sb = new StringBuilder();
            if (codes.Count == 0)
            {
                sb.AppendLine("No standard fault codes found in the supplied data. Read faults first, then retry.");
            }
            else
            {
                sb.AppendLine("Fault codes found: " + string.Join(", ", codes.ToArray()));
                sb.AppendLine();
                sb.AppendLine("General checks:");
                sb.AppendLine("- Inspect wiring and connectors of the related sensor or circuit.");
                sb.AppendLine("- Check supply voltage and ground of the control unit.");
                sb.AppendLine("- Check battery voltage (12.5 V or more).");
                sb.AppendLine("- Re-read faults after the repair.");
            }
            // Only these two request kinds, compared without case, add the customer line.
            // "explain_fault" gets the checks alone.
            if (string.Equals(requestKind, "customer_report", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(requestKind, "upload_report", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine();
                sb.AppendLine(codes.Count == 0
                    ? "Customer report: no stored fault codes were found in the data reviewed."
                    : "Customer report: the diagnostic check found stored fault codes that should be inspected by a qualified workshop.");
            }
            // Trim drops the trailing newline left by the last AppendLine.
            return sb.ToString().Trim();
        }

        internal static string ExplainFaultOffline(string context, string faults)
        {
            // Null arguments become empty, and the faults text goes first with a "faults=" label
            // so codes in either part reach the extractor.
            string input = "faults=" + (faults ?? string.Empty) + Environment.NewLine + (context ?? string.Empty);
            try
            {
                // The engine's answer is used only if it is not blank. A missing engine, a blank
                // answer or any exception falls through to the rule-based guidance.
                if (JalvalixOfflineAiMaster.IsAvailable())
                {
                    string text = JalvalixOfflineAiMaster.Analyze(input, JalvalixAiClient.DefaultSystemPrefix(), false, "explain_fault").Text;
                    if (!string.IsNullOrWhiteSpace(text)) return text;
                }
            }
            catch
            {
            }
            return BuildGuidance(input, "explain_fault");
        }

        internal static string FromException(Exception ex)
        {
            // The exception message is sanitized before display. A null exception or a blank
            // sanitized message ends the text with a plain period.
            string detail = ex != null ? JalvalixAiSanitize.ForUserDisplay(ex.Message) : string.Empty;
            return "AI request could not be completed" + (string.IsNullOrWhiteSpace(detail) ? "." : ": " + detail);
        }

        internal static string MissingKeyMessage()
        {
            return "AI is not available: no local AI knowledge base is installed and no online AI is configured in this build. Reinstall the application or contact support.";
        }
    }
}
