/*
 * Extracts the command an assistant reply carries and decides what the panel may do with it.
 * ExtractJalvalixCommandLine pulls out the payload, then BaseToken and Argument split it at the
 * first space. The read-only, write, flash, brand and connection classifiers all key off the
 * uppercased token. Evaluate is the entry point: it reads vehicle fields from the context string
 * and runs its checks in a fixed order. It returns a JalvalixAiEvaluationResult whose Outcome and
 * RequiresAllow drive the panel and whose text fields feed JalvalixAiEvaluationComment. Each early
 * return skips the later checks, so reordering them changes results.
 */
using System;

namespace ElvaVan
{
    /// <summary>
    /// Parsed JALVALIX_COMMAND payloads from AI advisory responses.
    /// AI must never call the ECU directly â€” commands are validated on the panel.
    /// </summary>
    internal static class JalvalixAiCommands
    {
        /// <summary>
        /// None of the classifiers below read this table. A token missing from it is classified
        /// like any other, and an unrecognised token ends up as a write.
        /// </summary>
        internal static readonly string[] AllCommands =
        {
            "NAVIGATE_HOME",
            "NAVIGATE_ACTIONS",
            "NAVIGATE_FAULTS",
            "NAVIGATE_PARAMETERS",
            "NAVIGATE_LIVE_DATA",
            "NAVIGATE_CODING",
            "NAVIGATE_PROCEDURE",
            "SELECT_BRAND",
            "SELECT_MODEL",
            "SELECT_ECU",
            "VIN_DETECT",
            "CONNECT_ECU",
            "DISCONNECT_ECU",
            "READ_FAULTS",
            "CLEAR_FAULTS",
            "READ_PARAMETERS",
            "START_LIVE_DATA",
            "STOP_LIVE_DATA",
            "OPEN_FAULT_GUIDE",
            "OPEN_ACTUATORS",
            "OPEN_CYCLES",
            "OPEN_CODING",
            "OPEN_PROCEDURE",
            "RUN_SELECTED_ACTUATOR",
            "RUN_SELECTED_CYCLE",
            "RUN_SELECTED_CODING",
            "RUN_SELECTED_PROCEDURE",
            "ACTIVATE_OUTPUT",
            "DEACTIVATE_OUTPUT",
            "ACTUATOR_ACTIVATE",
            "ACTUATOR_DEACTIVATE",
            "ACTUATOR_READ_STATUS",
            "CYCLE_START",
            "CYCLE_STOP",
            "CYCLE_STEP",
            "ROUTINE_RUN",
            "MERCEDES_SCN_BACKUP",
            "MERCEDES_SCN_RESTORE",
            "MERCEDES_SCN_WRITE",
            "SW_FINDER_OPEN",
            "SW_FINDER_SEARCH",
            "SW_FINDER_DOWNLOAD",
            "SW_FINDER_USE_FOR_FLASH",
            "UPLOAD_AI_REPORT",
            "EXPLAIN_FAULT",
            "EXPLAIN_PARAMETERS",
            "GENERATE_CUSTOMER_REPORT",
            "SAVE_REPORT",
            "COLLECT_REPORT",
            "CLEAR_RESULTS",
            "SEND_REPORT_TO_AI"
        };

        internal static string BaseToken(string command)
        {
            // Null is treated as an empty command.
            var t = (command ?? string.Empty).Trim();
            if (t.Length == 0)
            {
                return string.Empty;
            }

            // The token is the text before the first space, trimmed and uppercased. For example,
            // "select_ecu Engine" gives "SELECT_ECU", and a command with no space is its own
            // token.
            var sep = t.IndexOf(' ');
            return (sep > 0 ? t.Substring(0, sep) : t).Trim().ToUpperInvariant();
        }

        internal static string Argument(string command)
        {
            var t = (command ?? string.Empty).Trim();
            var sep = t.IndexOf(' ');
            // With no space there is no argument. Only the first space splits, so "CYCLE_START dpf
            // regeneration" keeps "dpf regeneration" whole.
            if (sep < 0 || sep >= t.Length - 1)
            {
                return string.Empty;
            }

            return t.Substring(sep + 1).Trim();
        }

        internal static bool IsReadOnly(string command)
        {
            var token = BaseToken(command);
            if (string.IsNullOrWhiteSpace(token))
            {
                return false;
            }

            // Any NAVIGATE_ token counts as read-only, even one that is absent from AllCommands.
            if (token.StartsWith("NAVIGATE_", StringComparison.Ordinal))
            {
                return true;
            }

            // The backup token is read-only here, yet Evaluate still requires an ECU connection
            // for it.
            switch (token)
            {
                case "OPEN_FAULT_GUIDE":
                case "OPEN_ACTUATORS":
                case "OPEN_CYCLES":
                case "OPEN_CODING":
                case "OPEN_PROCEDURE":
                case "READ_FAULTS":
                case "READ_PARAMETERS":
                case "SELECT_BRAND":
                case "SELECT_MODEL":
                case "SELECT_ECU":
                case "VIN_DETECT":
                case "COLLECT_REPORT":
                case "UPLOAD_AI_REPORT":
                case "EXPLAIN_FAULT":
                case "EXPLAIN_PARAMETERS":
                case "GENERATE_CUSTOMER_REPORT":
                case "SAVE_REPORT":
                case "START_LIVE_DATA":
                case "STOP_LIVE_DATA":
                case "MERCEDES_SCN_BACKUP":
                case "SW_FINDER_OPEN":
                case "SW_FINDER_SEARCH":
                case "ACTUATOR_READ_STATUS":
                case "CLEAR_RESULTS":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Handled by panel UI only â€” never dispatched as ECU events.</summary>
        internal static bool IsPanelHandledReadOnly(string command)
        {
            var token = BaseToken(command);
            // All five tokens are also on the read-only list in IsReadOnly.
            return token == "COLLECT_REPORT" ||
                   token == "UPLOAD_AI_REPORT" ||
                   token == "EXPLAIN_FAULT" ||
                   token == "EXPLAIN_PARAMETERS" ||
                   token == "GENERATE_CUSTOMER_REPORT";
        }

        internal static bool IsWriteCommand(string command)
        {
            // An empty token is neither read nor write. Every other token that is not read-only is
            // a write, including unknown ones.
            return !string.IsNullOrWhiteSpace(BaseToken(command)) && !IsReadOnly(command);
        }

        internal static string ExtractJalvalixCommandLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Splitting on CR and LF separately, with empty entries dropped, handles both
            // line-ending styles. Only the first marked line is used.
            foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = line.Trim();
                if (trimmed.StartsWith("JALVALIX_COMMAND:", StringComparison.OrdinalIgnoreCase))
                {
                    // The prefix match ignores case. The payload is returned as written and is
                    // uppercased later by BaseToken.
                    return trimmed.Substring("JALVALIX_COMMAND:".Length).Trim();
                }
            }

            return string.Empty;
        }

        internal static bool IsBlocked(string command, out string reason)
        {
            reason = string.Empty;
            // Each rule pairs substrings found anywhere in the command, argument included, and the
            // reason comes from the first rule that matches. For example, "ROUTINE_RUN seed key
            // learn" is stopped by the first rule.
            var upper = (command ?? string.Empty).ToUpperInvariant();
            if (upper.Contains("SEED") && (upper.Contains("KEY") || upper.Contains("BYPASS")))
            {
                reason = "seed-key bypass is blocked by safety policy";
                return true;
            }

            if (upper.Contains("EEPROM") && upper.Contains("VIRGIN"))
            {
                reason = "EEPROM virgin operations are blocked by safety policy";
                return true;
            }

            if (upper.Contains("EMISS") && (upper.Contains("DEFEAT") || upper.Contains("DELETE") || upper.Contains("REMOVE")))
            {
                reason = "emissions defeat operations are blocked by safety policy";
                return true;
            }

            if (upper.Contains("RAW") && (upper.Contains("WRITE") || upper.Contains("BYTES") || upper.Contains("HEX")))
            {
                reason = "raw ECU write bytes are blocked by safety policy";
                return true;
            }

            if (upper.Contains("IMMO") && (upper.Contains("UNLOCK") || upper.Contains("BYPASS")))
            {
                reason = "immobilizer bypass is blocked by safety policy";
                return true;
            }

            return false;
        }

        internal static bool IsFlashPipelineCommand(string command)
        {
            // These six tokens are also HighWrite in GetRiskTier and are blocked in simulation by
            // Evaluate.
            var token = BaseToken(command);
            return token == "MERCEDES_SCN_WRITE" ||
                   token == "MERCEDES_SCN_RESTORE" ||
                   token == "SW_FINDER_DOWNLOAD" ||
                   token == "SW_FINDER_USE_FOR_FLASH" ||
                   token == "RUN_SELECTED_CODING" ||
                   token == "RUN_SELECTED_PROCEDURE";
        }

        internal static bool RequiresMercedesBrand(string command)
        {
            var token = BaseToken(command);
            // The software-file and SCN token families always need the fixed brand.
            if (token.StartsWith("SW_FINDER_", StringComparison.Ordinal) ||
                token.StartsWith("MERCEDES_SCN_", StringComparison.Ordinal))
            {
                return true;
            }

            // Stop and step tokens also count as cycles here, and ROUTINE_RUN is added explicitly.
            // Actuator tokens never require the brand.
            if (IsCycleCommand(token) || token == "ROUTINE_RUN")
            {
                var arg = Argument(command);
                if (IsMercedesOnlyCycleArg(arg))
                {
                    return true;
                }

                // The lookup uses the fixed brand with empty model and ECU. The command needs that
                // brand only when an entry is found and that entry carries the brand.
                var entry = JalvalixAiActuatorCycleReference.GetCycleReference("mercedes", string.Empty, string.Empty, arg);
                return entry != null && string.Equals(entry.Brand, "mercedes", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        private static bool IsMercedesOnlyCycleArg(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
            {
                return false;
            }

            var lower = arg.ToLowerInvariant();
            // This keyword test runs before the reference lookup, so these arguments need the
            // brand even when no reference entry exists.
            return lower.Contains("adblue") || lower.Contains("scr regeneration") || lower.Contains("dpf regeneration");
        }

        private static bool IsCycleCommand(string cmd)
        {
            return cmd == "RUN_SELECTED_CYCLE" || cmd == "CYCLE_START" || cmd == "CYCLE_STOP" || cmd == "CYCLE_STEP";
        }

        internal static string Describe(string command)
        {
            var token = BaseToken(command);
            switch (token)
            {
                case "NAVIGATE_HOME":
                    return "Return to the main diagnostics home view";
                case "NAVIGATE_ACTIONS":
                    return "Open the Actions page (actuators and cycles)";
                case "NAVIGATE_FAULTS":
                    return "Open the fault codes view";
                case "NAVIGATE_PARAMETERS":
                    return "Open the parameters view";
                case "NAVIGATE_LIVE_DATA":
                    return "Open parameters and start live data polling";
                case "NAVIGATE_CODING":
                    return "Open the coding / programming page";
                case "NAVIGATE_PROCEDURE":
                    return "Open guided procedures";
                case "SELECT_BRAND":
                    return "Select vehicle brand: " + SafeArg(command);
                case "SELECT_MODEL":
                    return "Select vehicle model: " + SafeArg(command);
                case "SELECT_ECU":
                    return "Select ECU: " + SafeArg(command);
                case "VIN_DETECT":
                    return "Run VIN Detect model selection";
                case "CONNECT_ECU":
                    return "Connect to the selected ECU";
                case "DISCONNECT_ECU":
                    return "Disconnect from the ECU";
                case "READ_FAULTS":
                    return "Read fault codes from the ECU";
                case "CLEAR_FAULTS":
                    return "Clear stored fault codes";
                case "READ_PARAMETERS":
                    return "Read parameter snapshot";
                case "START_LIVE_DATA":
                    return "Start live data polling";
                case "STOP_LIVE_DATA":
                    return "Stop live data polling";
                case "OPEN_FAULT_GUIDE":
                    return "Open fault-finding help";
                case "OPEN_ACTUATORS":
                    return "Open actuators view";
                case "OPEN_CYCLES":
                    return "Open cycles view";
                case "OPEN_CODING":
                    return "Open coding view";
                case "OPEN_PROCEDURE":
                    return "Open procedures view";
                case "RUN_SELECTED_ACTUATOR":
                    return "Run the selected actuator row";
                case "RUN_SELECTED_CYCLE":
                    return "Run the selected cycle row";
                case "RUN_SELECTED_CODING":
                    return "Run the selected coding procedure";
                case "RUN_SELECTED_PROCEDURE":
                    return "Run the selected guided procedure";
                case "ACTIVATE_OUTPUT":
                    return "Activate the selected output";
                case "DEACTIVATE_OUTPUT":
                    return "Deactivate the selected output";
                case "ACTUATOR_ACTIVATE":
                    return "Activate actuator: " + SafeArg(command);
                case "ACTUATOR_DEACTIVATE":
                    return "Deactivate actuator: " + SafeArg(command);
                case "ACTUATOR_READ_STATUS":
                    return "Read actuator status: " + SafeArg(command);
                case "CYCLE_START":
                    return "Start test cycle / routine: " + SafeArg(command);
                case "CYCLE_STOP":
                    return "Stop running cycle: " + SafeArg(command);
                case "CYCLE_STEP":
                    return "Advance guided cycle step: " + SafeArg(command);
                case "ROUTINE_RUN":
                    return "Run service routine: " + SafeArg(command);
                case "MERCEDES_SCN_BACKUP":
                    return "Mercedes SCN: read and save backup";
                case "MERCEDES_SCN_RESTORE":
                    return "Mercedes SCN: restore from backup";
                case "MERCEDES_SCN_WRITE":
                    return "Mercedes SCN: write coding (high impact)";
                case "SW_FINDER_OPEN":
                    return "Open SW Finder dialog for ECU software files";
                case "SW_FINDER_SEARCH":
                    return "Search ECU software (CFF) files: " + SafeArg(command);
                case "SW_FINDER_DOWNLOAD":
                    return "Download selected ECU software file: " + SafeArg(command);
                case "SW_FINDER_USE_FOR_FLASH":
                    return "Use verified SW Finder download for flash workflow";
                case "UPLOAD_AI_REPORT":
                    return "Upload diagnostic report to AI";
                case "EXPLAIN_FAULT":
                    return "Ask AI to explain current faults";
                case "EXPLAIN_PARAMETERS":
                    return "Ask AI to explain current parameters";
                case "GENERATE_CUSTOMER_REPORT":
                    return "Generate customer-friendly report";
                case "SAVE_REPORT":
                    return "Save diagnostic report file";
                case "COLLECT_REPORT":
                    return "Collect AI context report locally";
                default:
                    // Tokens without a case, such as CLEAR_RESULTS, show the raw command text;
                    // null shows as empty.
                    return command ?? string.Empty;
            }
        }

        private static string SafeArg(string command)
        {
            var arg = Argument(command);
            // Falls back to a placeholder when the command has no argument.
            return string.IsNullOrWhiteSpace(arg) ? "(name from context)" : arg;
        }

        /// <summary>Evaluate a proposed command against current panel context.</summary>
        internal static JalvalixAiEvaluationResult Evaluate(string command, string context)
        {
            // Command is stored trimmed for display, while the classifications use the raw string.
            var result = new JalvalixAiEvaluationResult
            {
                Command = (command ?? string.Empty).Trim(),
                IsReadOnly = IsReadOnly(command),
                RiskTier = JalvalixAiSafety.GetRiskTier(command, context)
            };

            // Six fields are read by name from the context string; all later checks use only these
            // and the command.
            var brand = JalvalixAiContextFields.Get(context, "Brand");
            var model = JalvalixAiContextFields.Get(context, "Model");
            var ecu = JalvalixAiContextFields.Get(context, "ECU");
            var ecuConnected = JalvalixAiContextFields.GetBool(context, "ECUConnected");
            var connected = JalvalixAiContextFields.GetBool(context, "VCIConnected");
            var simulation = JalvalixAiContextFields.GetBool(context, "Simulation");
            result.SituationSummary = BuildSituationSummary(brand, model, ecu, connected, ecuConnected, simulation);
            result.ProposedAction = Describe(command);

            // The brand check runs first, so a brand-restricted command on another brand is
            // Blocked with the brand reason even if it would also hit the block policy. An empty
            // brand shows as "(not set)".
            if (RequiresMercedesBrand(command) && !IsMercedesBrand(brand))
            {
                result.Outcome = JalvalixAiEvaluationOutcome.Blocked;
                result.RiskReason = "This actuator/cycle is Mercedes-only â€” current brand is " + SafeEvalLabel(brand) + ".";
                result.RequiresAllow = false;
                return result;
            }

            // These checks already made RiskTier Blocked; here they set Outcome and the reason.
            // When only IsExecutionCommandAllowed refuses, blockReason stays empty and the generic
            // policy text is used.
            if (JalvalixAiCommands.IsBlocked(command, out var blockReason) || !JalvalixAiSafety.IsExecutionCommandAllowed(command))
            {
                result.Outcome = JalvalixAiEvaluationOutcome.Blocked;
                result.RiskReason = string.IsNullOrWhiteSpace(blockReason)
                    ? "This command is blocked by workshop safety policy."
                    : blockReason;
                result.RequiresAllow = false;
                return result;
            }

            // On a mismatch, ReferenceMatch carries the summary followed by the mismatch detail.
            var reference = JalvalixAiSourceReference.Compare(command, context);
            result.ReferenceMatch = reference.Matched
                ? reference.Summary
                : reference.Summary + " â€” " + reference.MismatchDetail;

            // This can raise RiskTier to HighWrite and add precondition text, before the tier is
            // read below.
            AppendActuatorCycleRiskNotes(command, context, result);

            // A mismatched write is set to Warning without returning, so a later connection or
            // simulation check can still turn it Blocked.
            if (!reference.Matched && IsWriteCommand(command))
            {
                result.Outcome = JalvalixAiEvaluationOutcome.Warning;
                result.RequiresAllow = true;
                result.RiskReason = AppendRisk(
                    result.RiskReason,
                    string.IsNullOrWhiteSpace(reference.MismatchDetail)
                        ? "Reference data does not match the current vehicle/ECU context. Review before ALLOW."
                        : reference.MismatchDetail + " Press ALLOW only if you intentionally want to proceed.");
            }

            // Only the ECU link counts; a VCI connection alone does not. Writes are blocked, while
            // reads go on with a note.
            if (RequiresEcuConnection(command) && !ecuConnected)
            {
                if (IsWriteCommand(command))
                {
                    result.Outcome = JalvalixAiEvaluationOutcome.Blocked;
                    result.RiskReason = "ECU is not connected. Connect to the ECU before attempting this write action.";
                    result.RequiresAllow = false;
                    return result;
                }

                result.RiskReason = AppendRisk(result.RiskReason, "ECU is not connected â€” read result may be empty.");
            }

            // This runs after the connection check, so a disconnected flash command reports the
            // connection reason instead.
            if (IsFlashPipelineCommand(command) && simulation)
            {
                result.Outcome = JalvalixAiEvaluationOutcome.Blocked;
                result.RiskReason = "Flash and SCN write actions are not available in simulation mode.";
                result.RequiresAllow = false;
                return result;
            }

            // Uses the tier, not IsReadOnly. Because the notes step can raise the tier, an
            // ACTUATOR_READ_STATUS with a high-risk reference entry skips this branch and needs
            // ALLOW. A read is Safe only when the reference matched.
            if (result.RiskTier == JalvalixAiRiskTier.ReadOnly)
            {
                result.Outcome = reference.Matched
                    ? JalvalixAiEvaluationOutcome.Safe
                    : JalvalixAiEvaluationOutcome.Warning;
                if (!reference.Matched)
                {
                    result.RiskReason = AppendRisk(result.RiskReason, reference.MismatchDetail);
                }

                result.RequiresAllow = false;
                return result;
            }

            // Every remaining write becomes Warning with ALLOW required; this path never yields
            // Safe.
            result.Outcome = JalvalixAiEvaluationOutcome.Warning;
            result.RequiresAllow = true;
            if (JalvalixAiSafety.IsHighImpactWrite(result.RiskTier))
            {
                result.RiskReason = AppendRisk(
                    result.RiskReason,
                    "High-impact action â€” verify vehicle, ignition, battery, and backup before ALLOW.");
            }
            else
            {
                result.RiskReason = AppendRisk(
                    result.RiskReason,
                    "Write action â€” operator ALLOW is required before execution.");
            }

            return result;
        }

        private static string BuildSituationSummary(
            string brand,
            string model,
            string ecu,
            bool vciConnected,
            bool ecuConnected,
            bool simulation)
        {
            // Missing values are replaced by labels. For example, an empty brand, model "X", ECU
            // "Engine", VCI on, ECU off and simulation on give "brand not set, X, Engine. VCI
            // connected, ECU not connected, simulation mode."
            var car = string.IsNullOrWhiteSpace(brand) ? "brand not set" : brand.Trim();
            var mdl = string.IsNullOrWhiteSpace(model) ? "model not set" : model.Trim();
            var ecuName = string.IsNullOrWhiteSpace(ecu) ? "ECU not set" : ecu.Trim();
            var link = ecuConnected ? "ECU connected" : vciConnected ? "VCI connected, ECU not connected" : "not connected";
            if (simulation)
            {
                link += ", simulation mode";
            }

            return car + ", " + mdl + ", " + ecuName + ". " + link + ".";
        }

        private static bool RequiresEcuConnection(string command)
        {
            // The backup read is included. Navigation, selection and CONNECT_ECU are not.
            switch (BaseToken(command))
            {
                case "READ_FAULTS":
                case "CLEAR_FAULTS":
                case "READ_PARAMETERS":
                case "START_LIVE_DATA":
                case "ACTIVATE_OUTPUT":
                case "DEACTIVATE_OUTPUT":
                case "ACTUATOR_ACTIVATE":
                case "ACTUATOR_DEACTIVATE":
                case "ACTUATOR_READ_STATUS":
                case "CYCLE_START":
                case "CYCLE_STOP":
                case "CYCLE_STEP":
                case "ROUTINE_RUN":
                case "RUN_SELECTED_ACTUATOR":
                case "RUN_SELECTED_CYCLE":
                case "MERCEDES_SCN_WRITE":
                case "MERCEDES_SCN_RESTORE":
                case "MERCEDES_SCN_BACKUP":
                case "RUN_SELECTED_CODING":
                case "RUN_SELECTED_PROCEDURE":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Joins the two parts with one space and skips empty ones. A null existing value with an
        /// empty addition gives an empty string.
        /// </summary>
        private static string AppendRisk(string existing, string addition)
        {
            if (string.IsNullOrWhiteSpace(addition))
            {
                return existing ?? string.Empty;
            }

            if (string.IsNullOrWhiteSpace(existing))
            {
                return addition;
            }

            return existing + " " + addition;
        }

        private static void AppendActuatorCycleRiskNotes(string command, string context, JalvalixAiEvaluationResult result)
        {
            var token = BaseToken(command);
            JalvalixAiActuatorCycleReference.CompareResult compare = null;
            // Same token families as GetActuatorCycleRiskTier except ROUTINE_RUN, which gets no
            // notes here.
            if (token.StartsWith("ACTUATOR_", StringComparison.Ordinal) ||
                token == "ACTIVATE_OUTPUT" || token == "DEACTIVATE_OUTPUT" || token == "RUN_SELECTED_ACTUATOR")
            {
                compare = JalvalixAiActuatorCycleReference.CompareActuatorActivation(command, context);
            }
            else if (token.StartsWith("CYCLE_", StringComparison.Ordinal) || token == "RUN_SELECTED_CYCLE")
            {
                compare = JalvalixAiActuatorCycleReference.CompareCycleStart(command, context);
            }

            if (compare == null || compare.Entry == null)
            {
                return;
            }

            // Precondition text goes into the situation line, not the risk line.
            if (!string.IsNullOrWhiteSpace(compare.PreconditionSummary))
            {
                result.SituationSummary = AppendRisk(result.SituationSummary, compare.PreconditionSummary);
            }

            // Safety flags are joined with slashes. For example, flags "brake" and "steering"
            // produce "High-risk brake/steering", followed by the confirmation text.
            if (JalvalixAiActuatorCycleReference.IsHighRiskEntry(compare.Entry))
            {
                result.RiskTier = JalvalixAiRiskTier.HighWrite;
                result.RiskReason = AppendRisk(
                    result.RiskReason,
                    "High-risk " + (compare.Entry.SafetyFlags != null && compare.Entry.SafetyFlags.Count > 0
                        ? string.Join("/", compare.Entry.SafetyFlags.ToArray())
                        : "actuator/cycle") +
                    " â€” confirm ignition, engine off, and vehicle secure before ALLOW.");
            }
            else if (JalvalixAiActuatorCycleReference.IsMediumRiskEntry(compare.Entry) &&
                     result.RiskTier == JalvalixAiRiskTier.LowWrite)
            {
                result.RiskTier = JalvalixAiRiskTier.LowWrite;
                result.RiskReason = AppendRisk(
                    result.RiskReason,
                    "Short actuator pulse or guided cycle â€” vehicle must be stationary.");
            }
        }

        private static bool IsMercedesBrand(string brand)
        {
            // Matches either of two case-insensitive substrings anywhere in the brand. The short
            // one needs its trailing space, so a brand that ends in those two letters does not
            // match.
            return !string.IsNullOrWhiteSpace(brand) &&
                   (brand.IndexOf("mercedes", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    brand.IndexOf("mb ", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string SafeEvalLabel(string value)
        {
            // The value is sanitized before it is placed into the blocked reason.
            return string.IsNullOrWhiteSpace(value)
                ? "(not set)"
                : JalvalixAiSanitize.ForEvaluationComment(value.Trim());
        }
    }
}
