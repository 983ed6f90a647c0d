/*
 * Holds what Evaluate decided and turns it into the text block posted to the chat. Build writes a
 * header, then each non-empty field with its label, then a status line chosen by Outcome. Every
 * field and the finished block pass through JalvalixAiSanitize.ForEvaluationComment.
 * BuildBriefSafe returns a single line for read-only cases, with wording chosen from the
 * ReferenceMatch text.
 */
using System;
using System.Text;

namespace ElvaVan
{
    /// <summary>Evaluation block posted into the chat transcript (UI version).</summary>
    internal sealed class JalvalixAiEvaluationResult
    {
        /// <summary>
        /// Public mutable fields. Evaluate fills them, and AppendActuatorCycleRiskNotes can change
        /// RiskTier after it was first set.
        /// </summary>
        public JalvalixAiEvaluationOutcome Outcome;
        public bool IsReadOnly;
        public bool RequiresAllow;
        public JalvalixAiRiskTier RiskTier;
        /// <summary>
        /// Strings start empty, so the whitespace checks in Build never see null on a fresh
        /// instance.
        /// </summary>
        public string SituationSummary = string.Empty;
        public string RiskReason = string.Empty;
        public string ProposedAction = string.Empty;
        public string ReferenceMatch = string.Empty;
        public string Command = string.Empty;
    }

    internal static class JalvalixAiEvaluationComment
    {
        internal static string Build(JalvalixAiEvaluationResult result)
        {
            if (result == null)
            {
                return string.Empty;
            }

            var sb = new StringBuilder();
            sb.AppendLine("--- AI evaluation ---");
            if (!string.IsNullOrWhiteSpace(result.SituationSummary))
            {
                sb.AppendLine("Situation: " + JalvalixAiSanitize.ForEvaluationComment(result.SituationSummary));
            }

            if (!string.IsNullOrWhiteSpace(result.ReferenceMatch))
            {
                sb.AppendLine("Reference: " + JalvalixAiSanitize.ForEvaluationComment(result.ReferenceMatch));
            }

            if (!string.IsNullOrWhiteSpace(result.RiskReason))
            {
                sb.AppendLine("Risk: " + JalvalixAiSanitize.ForEvaluationComment(result.RiskReason));
            }

            if (!string.IsNullOrWhiteSpace(result.ProposedAction))
            {
                sb.AppendLine("Proposed: " + JalvalixAiSanitize.ForEvaluationComment(result.ProposedAction));
            }

            // An Outcome without a case adds no status line.
            switch (result.Outcome)
            {
                case JalvalixAiEvaluationOutcome.Safe:
                    // A Safe result with IsReadOnly false still asks for ALLOW.
                    if (result.IsReadOnly)
                    {
                        sb.AppendLine("Status: Safe read â€” proceeding automatically.");
                    }
                    else
                    {
                        sb.AppendLine("Status: Evaluated safe â€” operator ALLOW still required before execution.");
                    }
                    break;
                case JalvalixAiEvaluationOutcome.Warning:
                    sb.AppendLine("Status: Write action â€” press ALLOW to confirm after reviewing the above.");
                    break;
                case JalvalixAiEvaluationOutcome.Blocked:
                    sb.AppendLine("Status: Blocked â€” this action will not run.");
                    break;
            }

            // The trailing newline is trimmed, then the whole block is sanitized once more on top
            // of the per-field passes.
            return JalvalixAiSanitize.ForEvaluationComment(sb.ToString().TrimEnd());
        }

        internal static string BuildBriefSafe(JalvalixAiEvaluationResult result)
        {
            if (result == null)
            {
                return string.Empty;
            }

            // "mismatch" contains "match", so both tests are needed. For example, "Catalog match"
            // gives the verified line, while "ECU mismatch" gives the generic read-only line.
            if (!string.IsNullOrWhiteSpace(result.ReferenceMatch) &&
                result.ReferenceMatch.IndexOf("match", StringComparison.OrdinalIgnoreCase) >= 0 &&
                result.ReferenceMatch.IndexOf("mismatch", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return "Verified against catalog for this ECU â€” proceeding.";
            }

            return "Evaluated as safe read-only â€” proceeding.";
        }
    }
}
