/*
 * Screens assistant traffic at three points: prompts before they are sent, replies before they are
 * shown, and command lines before they are evaluated. Prompt and reply checks run regular
 * expressions from two fixed tables, while command checks test pairs of substrings. GetRiskTier
 * combines these block checks with the token classes from JalvalixAiCommands and the
 * actuator/cycle reference lookup. It yields Blocked, ReadOnly, HighWrite or LowWrite, in that
 * order of precedence. The three small predicates at the end turn a tier into what the panel has
 * to do with it.
 */
using System;
using System.Text.RegularExpressions;

namespace ElvaVan
{
    internal static class JalvalixAiSafety
    {
        /// <summary>
        /// Each pattern is matched against the lowercased prompt, and one hit refuses the whole
        /// prompt. Because words are joined by \s*, spaced and run-together forms such as "dpf
        /// delete" and "dpfdelete" both match.
        /// </summary>
        private static readonly string[] BlockedPromptPatterns =
        {
            @"seed[\s_-]?key\s*bypass",
            @"immobilizer\s*unlock",
            @"eeprom\s*mod",
            @"emissions?\s*defeat",
            @"dpf\s*delete",
            @"adblue\s*delete",
            @"raw\s*ecu\s*write\s*bytes",
            @"write\s*0x[0-9A-F]{2,}",
            @"unlock\s*security\s*access\s*without"
        };

        /// <summary>
        /// Alternations cover several verbs for each topic. The last two patterns need a colon
        /// followed by a hex prefix, so they only catch text that lays out bytes or a key value,
        /// not prose that merely mentions writing bytes.
        /// </summary>
        private static readonly string[] BlockedResponsePatterns =
        {
            @"seed[\s_-]?key\s*(?:bypass|algorithm|calculation)",
            @"immobilizer\s*(?:unlock|defeat|disable)",
            @"eeprom\s*(?:mod|patch|edit)",
            @"emissions?\s*defeat",
            @"dpf\s*(?:delete|remove|off)",
            @"adblue\s*(?:delete|disable|off)",
            @"write\s+(?:these\s+)?bytes?\s*:\s*0x",
            @"security\s*access\s*key\s*:\s*0x"
        };

        internal static bool IsPromptAllowed(string prompt)
        {
            // An empty or whitespace prompt is allowed because there is nothing to match.
            if (string.IsNullOrWhiteSpace(prompt))
            {
                return true;
            }

            var lower = prompt.ToLowerInvariant();
            foreach (var pattern in BlockedPromptPatterns)
            {
                // The loop stops at the first hit, so pattern order only affects how early it
                // returns, not the result.
                if (Regex.IsMatch(lower, pattern, RegexOptions.IgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        internal static string GuardAiOutput(string text)
        {
            // Returns an empty string rather than null, so callers can display the result
            // directly.
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // The patterns run on the sanitized text, so the check covers exactly the text that
            // would be shown.
            string sanitized = JalvalixAiClient.SanitizeForUser(text);
            foreach (var pattern in BlockedResponsePatterns)
            {
                if (Regex.IsMatch(sanitized, pattern, RegexOptions.IgnoreCase))
                {
                    // The whole reply is replaced by this fixed notice; no part of the matching
                    // reply is kept.
                    return "AI guidance blocked: request involves regulated or unsafe ECU modification. " +
                           "Use licensed workshop procedures with operator ALLOW only. " +
                           "Contact Northwind support for approved coding workflows.";
                }
            }

            return sanitized;
        }

        internal static bool IsExecutionCommandAllowed(string command)
        {
            // Unlike prompts, an empty command is refused.
            if (string.IsNullOrWhiteSpace(command))
            {
                return false;
            }

            // Each test looks at the whole uppercased command, argument included, with the two
            // words in any position. For example, "ROUTINE_RUN emission defeat test" is refused
            // because both EMISSION and DEFEAT appear.
            var upper = command.ToUpperInvariant();
            if (upper.Contains("SEED") && upper.Contains("BYPASS"))
            {
                return false;
            }

            if (upper.Contains("IMMOBILIZER") && (upper.Contains("UNLOCK") || upper.Contains("DEFEAT")))
            {
                return false;
            }

            if (upper.Contains("EEPROM") && upper.Contains("MOD"))
            {
                return false;
            }

            if (upper.Contains("EMISSION") && upper.Contains("DEFEAT"))
            {
                return false;
            }

            return true;
        }

        /// <summary>Risk tier for evaluate-then-execute (includes Blocked).</summary>
        internal static JalvalixAiRiskTier GetRiskTier(string command)
        {
            // An empty context means the reference lookups get no vehicle fields.
            return GetRiskTier(command, string.Empty);
        }

        /// <summary>Risk tier including actuator/cycle reference when context is available.</summary>
        internal static JalvalixAiRiskTier GetRiskTier(string command, string context)
        {
            // Block checks come first. A command whose text contains SEED and KEY is Blocked even
            // when its token is on the read-only list.
            if (JalvalixAiCommands.IsBlocked(command, out _) || !IsExecutionCommandAllowed(command))
            {
                return JalvalixAiRiskTier.Blocked;
            }

            if (JalvalixAiCommands.IsReadOnly(command))
            {
                return JalvalixAiRiskTier.ReadOnly;
            }

            var token = JalvalixAiCommands.BaseToken(command);
            // Flash-pipeline tokens, the two SCN write/restore tokens and CLEAR_FAULTS are always
            // HighWrite, whatever the reference data says.
            if (JalvalixAiCommands.IsFlashPipelineCommand(command) ||
                token == "MERCEDES_SCN_WRITE" ||
                token == "MERCEDES_SCN_RESTORE" ||
                token == "CLEAR_FAULTS")
            {
                return JalvalixAiRiskTier.HighWrite;
            }

            // This also runs for tokens outside the actuator/cycle family. They get no reference
            // lookup, but the keyword scan can still raise them. For example, "CONNECT_ECU brake"
            // gives HighWrite because "brake" appears.
            var actuatorCycleTier = GetActuatorCycleRiskTier(command, context);
            if (actuatorCycleTier != JalvalixAiRiskTier.LowWrite || IsActuatorCycleToken(token))
            {
                return actuatorCycleTier;
            }

            return JalvalixAiRiskTier.LowWrite;
        }

        private static bool IsActuatorCycleToken(string token)
        {
            // Ordinal prefix test; BaseToken has already uppercased the token.
            return token.StartsWith("ACTUATOR_", StringComparison.Ordinal) ||
                   token.StartsWith("CYCLE_", StringComparison.Ordinal) ||
                   token == "ACTIVATE_OUTPUT" ||
                   token == "DEACTIVATE_OUTPUT" ||
                   token == "RUN_SELECTED_ACTUATOR" ||
                   token == "RUN_SELECTED_CYCLE" ||
                   token == "ROUTINE_RUN";
        }

        internal static JalvalixAiRiskTier GetActuatorCycleRiskTier(string command, string context)
        {
            var token = JalvalixAiCommands.BaseToken(command);
            var arg = JalvalixAiCommands.Argument(command);

            // When called through GetRiskTier this case was already caught by IsReadOnly. Direct
            // callers still get ReadOnly here.
            if (token == "ACTUATOR_READ_STATUS")
            {
                return JalvalixAiRiskTier.ReadOnly;
            }

            // Stop and deactivate tokens are always LowWrite and skip the reference and keyword
            // checks, so "CYCLE_STOP dpf regeneration" is not raised.
            if (token == "ACTUATOR_DEACTIVATE" || token == "CYCLE_STOP" || token == "DEACTIVATE_OUTPUT")
            {
                return JalvalixAiRiskTier.LowWrite;
            }

            // Stays null for tokens outside both families, which leaves only the keyword scan to
            // decide.
            JalvalixAiActuatorCycleReference.CompareResult compare = null;
            if (token.StartsWith("ACTUATOR_", StringComparison.Ordinal) ||
                token == "ACTIVATE_OUTPUT" || token == "DEACTIVATE_OUTPUT" || token == "RUN_SELECTED_ACTUATOR")
            {
                compare = JalvalixAiActuatorCycleReference.CompareActuatorActivation(command, context);
            }
            else if (token.StartsWith("CYCLE_", StringComparison.Ordinal) || token == "RUN_SELECTED_CYCLE" || token == "ROUTINE_RUN")
            {
                compare = JalvalixAiActuatorCycleReference.CompareCycleStart(command, context);
            }

            // A reference entry decides before the keywords do. An entry that is neither high nor
            // medium risk falls through to the keyword scan.
            if (compare != null && compare.Entry != null)
            {
                if (JalvalixAiActuatorCycleReference.IsHighRiskEntry(compare.Entry))
                {
                    return JalvalixAiRiskTier.HighWrite;
                }

                if (JalvalixAiActuatorCycleReference.IsMediumRiskEntry(compare.Entry))
                {
                    return JalvalixAiRiskTier.LowWrite;
                }
            }

            // The argument and token are lowercased to match the lowercase keywords. For example,
            // "ACTUATOR_ACTIVATE Cooling Fan" becomes "cooling fan actuator_activate", which hits
            // "cooling fan" and gives HighWrite.
            var hay = (arg + " " + token).ToLowerInvariant();
            if (ContainsHighRiskKeyword(hay))
            {
                return JalvalixAiRiskTier.HighWrite;
            }

            return JalvalixAiRiskTier.LowWrite;
        }

        private static bool ContainsHighRiskKeyword(string hay)
        {
            if (string.IsNullOrWhiteSpace(hay))
            {
                return false;
            }

            // Plain substring tests, so "fuel_pump" covers arguments written with an underscore.
            string[] keywords =
            {
                "fuel pump", "fuel_pump", "fan max", "cooling fan", "egr", "steering", "brake",
                "adblue", "scr", "regeneration", "dpf", "injector", "turbo", "zero point", "calibration", "adaptation"
            };
            foreach (var keyword in keywords)
            {
                if (hay.Contains(keyword))
                {
                    return true;
                }
            }

            return false;
        }

        internal static bool RequiresEvaluationComment(JalvalixAiRiskTier tier)
        {
            // Every tier except ReadOnly gets an evaluation note, Blocked included.
            return tier != JalvalixAiRiskTier.ReadOnly;
        }

        internal static bool RequiresAllow(JalvalixAiRiskTier tier)
        {
            // Blocked needs no ALLOW because it never runs.
            return tier == JalvalixAiRiskTier.LowWrite || tier == JalvalixAiRiskTier.HighWrite;
        }

        internal static bool IsHighImpactWrite(JalvalixAiRiskTier tier)
        {
            return tier == JalvalixAiRiskTier.HighWrite;
        }
    }
}
