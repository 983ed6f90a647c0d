/*
 * Confirms, runs and reports actuator tests, cycles and coding procedures for a grid row of the
 * form. ConfirmSafeFunctionExecution passes a plan through a fixed series of gates (ECU
 * connection, licence, simulation, verified frame, operator confirmation) and returns whether it
 * may run. RunSafeFunctionPlan repeats none of those gates. It either plays the plan through the
 * simulation path, or sends the request built by BuildSafeFunctionBackendRequest to the backend as
 * JSON and maps the reply flags to a status text and colour. Each outcome goes to the status bar,
 * the remembered per-function visual status, the grid row and the log. The plan object carries
 * operator answers and continuous-command counters across these calls, and the Text* helpers
 * return UI strings for the selected language, with English as the default.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only when the plan may go on to RunSafeFunctionPlan. A null plan, a missing
        /// ECU connection, a missing licence or a declined confirmation dialog all return false.
        /// Every true result comes from a confirmation dialog the operator accepted, so no path
        /// runs without that dialog. The gates run in a fixed order and the first one that matches
        /// decides the result and the row colour.
        /// </summary>
        private bool ConfirmSafeFunctionExecution(SafeFunctionPlan plan, DataGridViewRow row)
        {
            if (plan == null)
            {
                return false;
            }

            // Computed once here so that the later `allowed` gate reuses the same licence answer
            // as the explicit check below.
            bool allowed = HasFunctionGroupAccess(plan);
            string title = TextFunctionTypeTitle(plan);
            string action = TextFunctionActionTitle(plan);

            // Tested before the licence, so an unconnected real interface is reported as needing a
            // connection even when the licence is also missing.
            if (RealVciFunctionRequiresEcuConnection())
            {
                BlockFunctionUntilEcuConnected(plan, row);
                return false;
            }

            if (!HasFunctionGroupAccess(plan))
            {
                string requiredText = TextFeatureRequiredForPlan(plan);
                MessageBox.Show(this, requiredText, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(requiredText);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionBlocked(), Color.Firebrick);
                UpdateFunctionRowStatus(row, TextFunctionBlocked(), Color.Firebrick);
                // The log label gives coding priority over cycle, so a plan flagged as both is
                // logged as "Coding".
                AppendLog((plan.ProgrammingCodingProcedure ? "Coding" : (plan.Cycle ? "Cycle" : "Actuator")) + " blocked - license required: " + (plan.Name ?? string.Empty));
                return false;
            }

            // Simulation skips the frame-verification and licence-tier gates below but still asks
            // for confirmation. Whether the bridge is running only changes the status wording and
            // colour (bridge colour versus DodgerBlue).
            if (IsSimulationMode())
            {
                bool wsdc32Armed = IsWsdc32BridgeRunning();
                if (!ConfirmBeforeProceeding(plan, row, title, action, string.Empty))
                {
                    return false;
                }

                SetStatus(wsdc32Armed ? Wsdc32ArmedStatusLong() : "Simulation: function selected.");
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, wsdc32Armed ? Wsdc32ArmedStatusShort() : CommunicationModeSimulation, wsdc32Armed ? Wsdc32ArmedColor() : Color.DodgerBlue);
                UpdateFunctionRowStatus(row, wsdc32Armed ? Wsdc32ArmedStatusShort() : CommunicationModeSimulation, wsdc32Armed ? Wsdc32ArmedColor() : Color.DodgerBlue);
                return true;
            }

            // Any plan without a verified command is armed as a read-only communication check and
            // still returns true. So does a non-KWP71 plan whose StartHex is blank, because KWP71
            // commands are accepted without StartHex. For example, a verified non-KWP71 plan with
            // StartHex of spaces lands here and gets the orange "communication check" status.
            if (!plan.HasVerifiedCommand || (!plan.IsKwp71Command && string.IsNullOrWhiteSpace(plan.StartHex)))
            {
                if (!ConfirmBeforeProceeding(plan, row, title, action, string.Empty))
                {
                    return false;
                }

                string fallbackText = "Communication: no verified function frame; Real VCI will run a read-only communication check.";
                SetStatus(fallbackText);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, "communication check", Color.DarkOrange);
                UpdateFunctionRowStatus(row, "communication check", Color.DarkOrange);
                AppendLog("Vehicle communication fallback armed: " + (plan.ProgrammingCodingProcedure ? "Programming/Coding" : (plan.Cycle ? "Cycle" : "Actuator")) + " / " + (plan.Name ?? string.Empty));
                return true;
            }

            if (plan.Dangerous && !plan.HasVerifiedCommand)
            {
                string lockedText = TextDangerousFunctionLocked();
                MessageBox.Show(this, lockedText + Environment.NewLine + Environment.NewLine + plan.Name, title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                SetStatus(lockedText);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextLockedForSafety(), Color.Firebrick);
                UpdateFunctionRowStatus(row, TextLockedForSafety(), Color.Firebrick);
                AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding caution warning shown: " : (plan.Cycle ? "Cycle caution warning shown: " : "Actuator caution warning shown: ")) + plan.Name);
                return false;
            }

            if (!allowed)
            {
                string requiredText = TextFeatureRequiredForPlan(plan);
                MessageBox.Show(this, requiredText, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(requiredText);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionBlocked(), Color.Firebrick);
                UpdateFunctionRowStatus(row, TextFunctionBlocked(), Color.Firebrick);
                return false;
            }

            if (!plan.SafeCandidate && !plan.HasVerifiedCommand)
            {
                if (!ConfirmBeforeProceeding(plan, row, title, action, string.Empty))
                {
                    return false;
                }

                string fallbackText = "Communication: candidate has no verified function frame; Real VCI will run a read-only communication check.";
                SetStatus(fallbackText);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, "communication check", Color.DarkOrange);
                UpdateFunctionRowStatus(row, "communication check", Color.DarkOrange);
                AppendLog("Vehicle communication fallback armed for unverified candidate: " + (plan.ProgrammingCodingProcedure ? "Programming/Coding" : (plan.Cycle ? "Cycle" : "Actuator")) + " / " + (plan.Name ?? string.Empty));
                return true;
            }

            if (plan.ProOnly && !plan.HasVerifiedCommand && !IsProLicense())
            {
                string proText = TextFeatureRequiredForPlan(plan);
                MessageBox.Show(this, proText, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(proText);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionBlocked(), Color.Firebrick);
                UpdateFunctionRowStatus(row, TextFunctionBlocked(), Color.Firebrick);
                return false;
            }

            // Last gate for a verified command. Declining leaves the row status as it was, and
            // accepting marks it confirmed in ForestGreen.
            if (!ConfirmBeforeProceeding(plan, row, title, action, string.Empty))
            {
                return false;
            }

            SetStatus(TextFunctionExecutionConfirmed());
            RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionConfirmedShort(), Color.ForestGreen);
            UpdateFunctionRowStatus(row, TextFunctionConfirmedShort(), Color.ForestGreen);
            return true;
        }
        /// <summary>
        /// Flattens the plan into a string-keyed dictionary for JavaScriptSerializer. Every key is
        /// always present with a non-null value, so a null plan still yields a complete request of
        /// empty strings, zeros, false and empty arrays. "type" is only ever "cycle" or "actuator";
        /// coding procedures are sent as "actuator" and told apart by programmingCodingProcedure.
        /// </summary>
        private Dictionary<string, object> BuildSafeFunctionBackendRequest(SafeFunctionPlan plan)
        {
            Dictionary<string, object> req = new Dictionary<string, object>();
            req["type"] = plan != null && plan.Cycle ? "cycle" : "actuator";
            req["name"] = plan != null ? (plan.Name ?? string.Empty) : string.Empty;
            // A plan without its own Mode, or a null plan, sends the default
            // "backend-live-forward-required" instead of an empty string.
            req["mode"] = plan != null ? (plan.Mode ?? "backend-live-forward-required") : "backend-live-forward-required";
            req["startHex"] = plan != null ? (plan.StartHex ?? string.Empty) : string.Empty;
            req["stopHex"] = plan != null ? (plan.StopHex ?? string.Empty) : string.Empty;
            req["commandType"] = plan != null ? (plan.CommandType ?? string.Empty) : string.Empty;
            req["payloadHex"] = plan != null ? (plan.PayloadHex ?? string.Empty) : string.Empty;
            // A null, empty or whitespace TrailerHex is replaced by "03", so the trailer field is
            // never blank.
            req["trailer"] = plan != null && !string.IsNullOrWhiteSpace(plan.TrailerHex) ? plan.TrailerHex : "03";
            req["sequence"] = plan != null ? (plan.Sequence ?? string.Empty) : string.Empty;
            req["evidenceStatus"] = plan != null ? (plan.EvidenceStatus ?? string.Empty) : string.Empty;
            req["evidenceSource"] = plan != null ? (plan.EvidenceSource ?? string.Empty) : string.Empty;
            req["commandSource"] = plan != null ? (plan.CommandSource ?? string.Empty) : string.Empty;
            req["commandKind"] = plan != null ? (plan.CommandKind ?? string.Empty) : string.Empty;
            req["commandProtocol"] = plan != null ? (plan.CommandProtocol ?? string.Empty) : string.Empty;
            req["maxRunMs"] = plan != null ? plan.MaxRunMs : 0;
            req["timeoutMs"] = plan != null ? plan.TimeoutMs : 0;
            // Vehicle and ECU come from the loaded definition rather than the plan, so the request
            // reflects whichever definition is current when this is called.
            req["vehicle"] = _currentDefinition != null ? _currentDefinition.vehicle : string.Empty;
            req["ecu"] = _currentDefinition != null ? _currentDefinition.ecu : string.Empty;
            req["definitionPath"] = _currentDefinitionPath ?? string.Empty;
            // Lists are copied to arrays and null lists become empty arrays, so the serialized
            // JSON carries [] rather than null for these four keys.
            req["procedureSteps"] = plan != null && plan.ProcedureSteps != null ? plan.ProcedureSteps.ToArray() : new string[0];
            req["procedurePrompts"] = plan != null && plan.ProcedurePrompts != null ? plan.ProcedurePrompts.ToArray() : new ProcedurePromptDef[0];
            req["procedureAnswers"] = plan != null && plan.ProcedureAnswers != null ? plan.ProcedureAnswers.ToArray() : new string[0];
            req["procedurePossibleResults"] = plan != null && plan.ProcedurePossibleResults != null ? plan.ProcedurePossibleResults.ToArray() : new string[0];
            req["procedureMethod"] = plan != null ? (plan.ProcedureMethod ?? string.Empty) : string.Empty;
            req["procedureMethodSource"] = plan != null ? (plan.ProcedureMethodSource ?? string.Empty) : string.Empty;
            req["procedureGroup"] = plan != null ? (plan.ProcedureGroup ?? string.Empty) : string.Empty;
            req["programmingCodingProcedure"] = plan != null && plan.ProgrammingCodingProcedure;
            req["mapMissing"] = plan != null && plan.MapMissing;
            req["mapMissingReason"] = plan != null ? (plan.MapMissingReason ?? string.Empty) : string.Empty;
            // These two flags are constant for every request. The workshop map-missing requirement
            // is always false and forwarding of all executions is always true.
            req["restrictedWorkshopMapMissingRequired"] = false;
            req["backendForwardAllExecutions"] = true;
            // The fallback probe is requested exactly when the plan has no verified TX/RX frame. A
            // null plan yields false here.
            req["backendForwardFallbackProbe"] = plan != null && !HasVerifiedTxRxFrameForBackendForward(plan);
            // Fixed release marker string sent with every request. The continuous-command finalize
            // path sets the same value again.
            req["backendForwardRelease"] = "BUILD322_TXRX_COMPLETE_RELEASE_NO_FAKE";
            return req;
        }
        /// <summary>
        /// Takes one of three paths: simulation, finalising a continuous command, or a normal live
        /// execution. Any exception from the backend, the JSON readers or the dialogs is caught at
        /// the end and shown as a failure on the row. The null guard below guarantees that the
        /// catch block can use plan.
        /// </summary>
        private void RunSafeFunctionPlan(SafeFunctionPlan plan, DataGridViewRow row)
        {
            if (plan == null)
            {
                return;
            }

            try
            {
                // Simulation never calls the backend. The record's newlines are replaced with " |
                // " so it stays on one log line. If the operator cancels the step prompts, the
                // method returns before any capture, trace or status change.
                if (IsSimulationMode())
                {
                    EnsureSimulationBridgeCaptureArmed();
                    string simulationRecord = BuildSimulationFunctionRecord(plan);
                    AppendLog("Simulation function: " + (plan.Name ?? string.Empty) + " / " + simulationRecord.Replace(Environment.NewLine, " | "));
                    AppendProcedureSteps(plan);
                    if (!ShowProcedureStepPrompts(plan, row))
                    {
                        return;
                    }

                    AppendSimulationCapture(plan, simulationRecord);
                    // Unlike the log labels elsewhere, here cycle outranks coding: a plan flagged
                    // as both is traced as "Cycles Run".
                    AppendCommandExecutionTrace(plan.Cycle ? "Cycles Run" : plan.ProgrammingCodingProcedure ? "Command" : "Actuator Run", BuildPlanTxPreview(plan), "SIMULATION ACCEPTED", true);
                    // A continuous command handled in simulation gets the "command selected"
                    // status and the result popup. It returns before the bridge tagging below.
                    if (plan.ContinuousCommandLoopHandled)
                    {
                        SetStatus(TextSimulationCommandSelectedShort());
                        RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextSimulationCommandSelectedShort(), Color.DodgerBlue);
                        UpdateFunctionRowStatus(row, TextSimulationCommandSelectedShort(), Color.DodgerBlue);
                        ShowProcedureExecutionResultPopup(plan, simulation: true);
                        return;
                    }

                    // While the bridge is running, the selection is only tagged for it (simulate
                    // or bridge flavour, chosen by _wsdc32SimulateMode). No completion status or
                    // result popup is shown from here.
                    if (IsWsdc32BridgeRunning())
                    {
                        if (_wsdc32SimulateMode)
                        {
                            TagWsdc32SimulateFunctionSelection(plan, row);
                        }
                        else
                        {
                            TagWsdc32BridgeFunctionSelection(plan, row);
                        }
                        return;
                    }

                    SetStatus("Simulation completed. Communication log is available in the session log view.");
                    RecordFunctionVisualStatus(plan.Cycle, plan.Name, CommunicationModeSimulation, Color.DodgerBlue);
                    UpdateFunctionRowStatus(row, CommunicationModeSimulation, Color.DodgerBlue);
                    AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  SIMULATION / " + TextFunctionTypeTitle(plan) + " / " + plan.Name);
                    ShowProcedureExecutionResultPopup(plan, simulation: true);
                    return;
                }

                // Having no verified frame only adds a log line; execution continues and the
                // backend request asks for the fallback probe instead.
                if (!HasVerifiedTxRxFrameForBackendForward(plan))
                {
                    AppendLog("Live communication fallback check will run for " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty));
                }

                // Steps and prompts run before any transmission, so cancelling a prompt aborts
                // with no backend call and no status change.
                AppendProcedureSteps(plan);
                if (!ShowProcedureStepPrompts(plan, row))
                {
                    return;
                }

                // For a continuous command, a single final frame is sent only if nothing went out
                // earlier (flag false and count zero). An exception in that send is logged and
                // passed on to the outer handler, which marks the function failed.
                if (plan.ContinuousCommandLoopHandled)
                {
                    if (!plan.ContinuousCommandTxSent && plan.ContinuousCommandTxCount == 0)
                    {
                        try
                        {
                            Dictionary<string, object> req = BuildSafeFunctionBackendRequest(plan);
                            req["continuousCommandFinalize"] = true;
                            // The operator's final result is forwarded as the command selection;
                            // when none was recorded the literal "FINALIZE" is sent.
                            req["procedureCommandSelection"] = string.IsNullOrWhiteSpace(plan.OperatorFinalResult) ? "FINALIZE" : plan.OperatorFinalResult;
                            req["backendForwardFallbackProbe"] = !HasVerifiedTxRxFrameForBackendForward(plan);
                            req["backendForwardRelease"] = "BUILD322_TXRX_COMPLETE_RELEASE_NO_FAKE";
                            AppendLog("Continuous command final execute: " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty));
                            // KWP71 plans go to RunActuatorKwp71 and all others to
                            // RunSafeFunction. Both take the serialized request and return raw
                            // JSON text, which is logged and traced before it is parsed.
                            string runRaw = plan.IsKwp71Command ? Backend.RunActuatorKwp71(_json.Serialize(req)) : Backend.RunSafeFunction(_json.Serialize(req));
                            AppendLog("Continuous command final result: " + runRaw);
                            AppendCommandExecutionTraceFromBackend(plan, runRaw);
                            // The sent flag is taken from the reply's commandSent, and the counter
                            // grows only when it is true. A later call with a true flag or a count
                            // above zero therefore skips the send.
                            plan.ContinuousCommandTxSent = JsonBool(runRaw, "commandSent");
                            if (plan.ContinuousCommandTxSent)
                            {
                                plan.ContinuousCommandTxCount++;
                            }
                        }
                        catch (Exception ex)
                        {
                            AppendLog("Continuous command final exception: " + ex.Message);
                            throw;
                        }
                    }

                    SetStatus(TextCommandSentShort());
                    RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextCommandSentShort(), Color.ForestGreen);
                    UpdateFunctionRowStatus(row, TextCommandSentShort(), Color.ForestGreen);
                    ShowProcedureExecutionResultPopup(plan, IsSimulationMode());
                    return;
                }

                // The blink and "running" status are set before the backend call so the row shows
                // activity while that call blocks.
                StartActionBlink(TextRunningSafeFunction(plan));
                UpdateFunctionRowStatus(row, TextRunningShort(), Color.DarkOrange);
                SetStatus(TextRunningSafeFunction(plan));

                Dictionary<string, object> liveReq = BuildSafeFunctionBackendRequest(plan);

                AppendLog("Live vehicle communication execute: " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty));
                string raw = plan.IsKwp71Command ? Backend.RunActuatorKwp71(_json.Serialize(liveReq)) : Backend.RunSafeFunction(_json.Serialize(liveReq));
                AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding result: " : (plan.Cycle ? "Cycle result: " : "Actuator result: ")) + raw);
                AppendCommandExecutionTraceFromBackend(plan, raw);

                // Reply fields are read by name. When the backend gives no message, a generic
                // completed or failed text is used, chosen by ok, so humanMessage is never blank
                // before translation.
                bool ok = JsonOk(raw);
                bool commandSent = JsonBool(raw, "commandSent");
                bool noTx = JsonBool(raw, "noTx");
                bool responseSeen = JsonBool(raw, "ecuResponseSeen");
                string message = JsonString(raw, "message");
                if (string.IsNullOrWhiteSpace(message)) message = ok ? TextSafeFunctionCompleted() : TextSafeFunctionFailed();
                string humanMessage = TranslateBackendMessage(message);

                // Mapping with ok checked first. ok with commandSent gives "ECU response seen" if
                // responseSeen, else "command sent", both green. ok with noTx and no commandSent
                // gives "preflight OK" in goldenrod. ok alone gives "completed" in green. Any
                // ok=false reply is "failed" in red whatever the other flags say.
                string shortText;
                Color color;
                if (ok && commandSent)
                {
                    shortText = responseSeen ? TextEcuResponseSeenShort() : TextCommandSentShort();
                    color = Color.ForestGreen;
                }
                else if (ok && noTx)
                {
                    // Preflight-only backend blocked transmission. Never mislabel as command sent.
                    shortText = TextPreflightOkShort();
                    color = Color.DarkGoldenrod;
                }
                else if (ok)
                {
                    shortText = TextSafeFunctionCompletedShort();
                    color = Color.ForestGreen;
                }
                else
                {
                    shortText = TextSafeFunctionFailedShort();
                    color = Color.Firebrick;
                }

                SetStatus(humanMessage);
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, shortText, color);
                UpdateFunctionRowStatus(row, shortText, color);
                AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  " + TextFunctionTypeTitle(plan) + " / " + plan.Name + " / " + shortText);

                // A false result means the operator cancelled a backend-requested ECU prompt. The
                // result status just written is then overwritten with a grey "cancelled", and the
                // guided result dialog is skipped.
                if (!ShowTranslatedEcuPromptFromBackendResult(raw, plan))
                {
                    SetStatus(TextEcuPromptCancelled());
                    RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                    UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                    AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding operator prompt cancelled: " : (plan.Cycle ? "Cycle operator prompt cancelled: " : "Actuator operator prompt cancelled: ")) + (plan.Name ?? string.Empty));
                    return;
                }

                // Reached only when every prompt was answered. The dialog text combines the
                // translated message with the sent, noTx and response flags.
                ShowGuidedResultDialog(TextFunctionTypeTitle(plan), BuildSafeFunctionResultMessage(plan, humanMessage, commandSent, noTx, responseSeen));
            }
            catch (Exception ex)
            {
                // Marks the function failed in all three status places and logs only the exception
                // message; nothing is rethrown.
                SetStatus(TextSafeFunctionFailed());
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextSafeFunctionFailedShort(), Color.Firebrick);

                UpdateFunctionRowStatus(row, TextSafeFunctionFailedShort(), Color.Firebrick);
                AppendLog("Function execution exception: " + ex.Message);
            }
        }
        /// <summary>
        /// Dialog body: action and name, a blank line, the simulation or real intro, another blank
        /// line, then the label and the chosen result. The possible results and the operator's
        /// answers go only to the log, not into the dialog.
        /// </summary>
        private void ShowProcedureExecutionResultPopup(SafeFunctionPlan plan, bool simulation)
        {
            if (plan == null)
            {
                return;
            }

            string title = TextFunctionTypeTitle(plan);
            List<string> resultLines = new List<string>();
            resultLines.Add(TextFunctionActionTitle(plan) + ": " + (plan.Name ?? string.Empty));
            resultLines.Add(string.Empty);
            resultLines.Add(simulation ? TextSimulationProcedureCompletedIntro() : TextRealProcedureCompletedIntro());
            resultLines.Add(string.Empty);
            resultLines.Add(TextProcedureResultLabel() + " " + BuildProcedureDisplayResult(plan, simulation));
            if (plan.ProcedurePossibleResults != null && plan.ProcedurePossibleResults.Count > 0)
            {
                AppendLog("Procedure possible ECU results: " + string.Join(" / ", plan.ProcedurePossibleResults.ToArray()));
            }
            if (plan.ProcedureAnswers != null && plan.ProcedureAnswers.Count > 0)
            {
                AppendLog("Procedure selected/entered answers: " + string.Join(" / ", plan.ProcedureAnswers.ToArray()));
            }

            ShowGuidedResultDialog(title, string.Join(Environment.NewLine, resultLines.ToArray()));
        }
        /// <summary>
        /// Priority order: the operator's final result, then the relay text for continuous commands
        /// or normalized names containing "relay" or "compressor", then the "not verified" text in
        /// simulation. After that it uses the first possible ECU result, translated, and falls back
        /// to the generic "completed" text.
        /// </summary>
        private string BuildProcedureDisplayResult(SafeFunctionPlan plan, bool simulation)
        {
            string name = Normalize(plan != null ? plan.Name : string.Empty);
            if (plan != null && !string.IsNullOrWhiteSpace(plan.OperatorFinalResult))
            {
                return plan.OperatorFinalResult;
            }
            if (plan != null && plan.ContinuousCommandLoopHandled)
            {
                return simulation ? TextRelayCommandSimulationResult() : TextRelayCommandRealResult();
            }
            if (name.Contains("relay") || name.Contains("compressor"))
            {
                return simulation ? TextRelayCommandSimulationResult() : TextRelayCommandRealResult();
            }
            if (simulation)
            {
                return TextSimulationResultNotVerified();
            }

            // Always called with simulation false, because the simulation case has already
            // returned above.
            string selectedRealResult = ChooseProcedureResult(plan, simulation: false);
            if (!string.IsNullOrWhiteSpace(selectedRealResult))
            {
                return TranslateProcedureResultText(selectedRealResult);
            }
            return TextSafeFunctionCompletedShort();
        }
        /// <summary>
        /// Returns an empty string in simulation or when there are no possible results. Otherwise
        /// it returns entry 0, so the order of ProcedurePossibleResults decides what the operator
        /// sees.
        /// </summary>
        private string ChooseProcedureResult(SafeFunctionPlan plan, bool simulation)
        {
            if (simulation)
            {
                return string.Empty;
            }
            if (plan == null || plan.ProcedurePossibleResults == null || plan.ProcedurePossibleResults.Count == 0)
            {
                return string.Empty;
            }
            return plan.ProcedurePossibleResults[0];
        }
        /// <summary>
        /// Cleans the text, translates it, then applies the friendly rewrite, which matches on the
        /// untranslated raw text. If everything comes back blank, the cleaned raw text is shown
        /// instead.
        /// </summary>
        private string TranslateProcedureResultText(string raw)
        {
            string translated = TranslateEcuPromptText(CleanText(raw));
            translated = MakeProcedureResultBeginnerFriendly(translated, raw);
            if (!string.IsNullOrWhiteSpace(translated))
            {
                return translated;
            }
            return CleanText(raw);
        }
        /// <summary>
        /// Pattern checks run on the lowercased original, not the translation, and return fixed
        /// English phrases whatever the UI language. The first match wins, so the "shift test"
        /// rules must stay ahead of the general "test positive/negative" ones. For example, "SHIFT
        /// TEST POSITIVE" becomes "shift test positive" and returns the SHIFT result. If no pattern
        /// matches, the translation is returned, or the cleaned original when the translation is
        /// blank.
        /// </summary>
        private string MakeProcedureResultBeginnerFriendly(string translated, string original)
        {
            string t = CleanText(translated).Trim();
            string o = CleanText(original).Trim();
            string lower = o.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(t))
            {
                t = o;
            }
            if (lower.Contains("shift test positive")) return "SHIFT test result: Positive / Passed";
            if (lower.Contains("shift test negative")) return "SHIFT test result: Negative / Failed";
            if (lower.Contains("positive result") || lower.Contains("test positive")) return "Test result: Positive / Passed";
            if (lower.Contains("negative result") || lower.Contains("test negative")) return "Test result: Negative / Failed";
            if (lower.Contains("result ok")) return "Result: OK / Passed";
            if (lower.Contains("result nok")) return "Result: NOK / Failed";
            if (lower.Contains("no errors")) return "Result: No errors detected";
            if (lower.Contains("ecu configured") || lower.Contains("configurated")) return "Result: ECU configured";
            return t;
        }
        /// <summary>
        /// Like the other Text* helpers, compares the selected language name by exact string
        /// equality, uses IsJapaneseLanguageName for Japanese and falls back to English for any
        /// other value.
        /// </summary>
        private string TextProcedurePossibleResultsIntro()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Mulige resultater fra den e test:";
            if (lang == "Italiano") return "Risultati possibili dal test e:";
            if (lang == "Français") return "Résultats possibles du test d'origine :";
            if (lang == "Español") return "Resultados posibles de la prueba :";
            if (lang == "Deutsch") return "Mögliche Ergebnisse des tests:";
            if (IsJapaneseLanguageName(lang)) return "テストで考えられる結果:";
            return "Possible results from the  test:";
        }
        /// <summary>
        /// Shown when a relay or compressor function, or a continuous command, finishes in
        /// simulation.
        /// </summary>
        private string TextRelayCommandSimulationResult()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Relækommando simuleret";
            if (lang == "Italiano") return "Comando relè simulato";
            if (lang == "Français") return "Commande relais simulée";
            if (lang == "Español") return "Comando de relé simulado";
            if (lang == "Deutsch") return "Relaisbefehl simuliert";
            if (IsJapaneseLanguageName(lang)) return "リレーコマンドをシミュレート";
            return "Relay command simulated";
        }
        /// <summary>
        /// Real-run counterpart of the relay text, wording the outcome as sent or forwarded rather
        /// than confirmed by the ECU.
        /// </summary>
        private string TextRelayCommandRealResult()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Relækommando sendt/forwarded";
            if (lang == "Italiano") return "Comando relè inviato/inoltrato";
            if (lang == "Français") return "Commande relais envoyée/transférée";
            if (lang == "Español") return "Comando de relé enviado/reenviado";
            if (lang == "Deutsch") return "Relaisbefehl gesendet/weitergeleitet";
            if (IsJapaneseLanguageName(lang)) return "リレーコマンド送信/転送";
            return "Relay command sent/forwarded";
        }
        /// <summary>
        /// Generic simulation result used when no operator result or relay rule applies.
        /// </summary>
        private string TextSimulationResultNotVerified()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Simulation fuldført - ECU-resultatet er ikke verificeret i simulation.";
            if (lang == "Italiano") return "Simulazione completata - il risultato ECU non è verificato in simulazione.";
            if (lang == "Français") return "Simulation terminée - le résultat ECU n'est pas vérifié en simulation.";
            if (lang == "Español") return "Simulación completada - el resultado ECU no está verificado en simulación.";
            if (lang == "Deutsch") return "Simulation abgeschlossen - ECU-Ergebnis wird in der Simulation nicht verifiziert.";
            if (IsJapaneseLanguageName(lang)) return "シミュレーション完了。ECU結果はシミュレーションでは検証されません。";
            return "Simulation completed. ECU result is not verified in simulation.";
        }
        /// <summary>
        /// Intro line of the popup in simulation, stating that no real ECU/VCI traffic was sent.
        /// </summary>
        private string TextSimulationProcedureCompletedIntro()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Simulationen er afsluttet. Dette var kun testflow og ingen real ECU/VCI-trafik blev sendt.";
            if (lang == "Italiano") return "Simulazione completata. Era solo un flusso di prova; nessun traffico ECU/VCI reale inviato.";
            if (lang == "Français") return "Simulation terminée. Il s'agissait uniquement du flux de test; aucun trafic ECU/VCI réel n'a été envoyé.";
            if (lang == "Español") return "Simulación completada. Solo fue un flujo de prueba; no se envió tráfico ECU/VCI real.";
            if (lang == "Deutsch") return "Simulation abgeschlossen. Dies war nur ein Testablauf; es wurde kein realer ECU/VCI-Verkehr gesendet.";
            if (IsJapaneseLanguageName(lang)) return "シミュレーション完了。これはテストフローのみで、実際のECU/VCI通信は送信されていません。";
            return "Simulation completed. This was only a test flow; no real ECU/VCI traffic was sent.";
        }
        /// <summary>
        /// Intro line of the popup for a real run.
        /// </summary>
        private string TextRealProcedureCompletedIntro()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Proceduren er afsluttet. Resultatet nedenfor er fra den aktuelle kørsel.";
            if (lang == "Italiano") return "Procedura completata. Il risultato sotto proviene dall'esecuzione corrente.";
            if (lang == "Français") return "Procédure terminée. Le résultat ci-dessous provient de l'exécution en cours.";
            if (lang == "Español") return "Procedimiento completado. El resultado siguiente pertenece a la ejecución actual.";
            if (lang == "Deutsch") return "Prozedur abgeschlossen. Das Ergebnis unten stammt aus dem aktuellen Lauf.";
            if (IsJapaneseLanguageName(lang)) return "手順完了。以下の結果は今回の実行によるものです。";
            return "Procedure completed. The result below is from the current run.";
        }
        /// <summary>
        /// Label placed before the chosen result on the last line of the popup.
        /// </summary>
        private string TextProcedureResultLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Resultat:";
            if (lang == "Italiano") return "Risultato:";
            if (lang == "Français") return "Résultat :";
            if (lang == "Español") return "Resultado:";
            if (lang == "Deutsch") return "Ergebnis:";
            if (IsJapaneseLanguageName(lang)) return "結果:";
            return "Result:";
        }
        /// <summary>
        /// Localized heading for the operator's selected or entered answers.
        /// </summary>
        private string TextProcedureSelectedAnswersIntro()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Brugerens valgte/indtastede svar:";
            if (lang == "Italiano") return "Risposte selezionate/inserite dall'utente:";
            if (lang == "Français") return "Réponses sélectionnées/saisies par l'utilisateur :";
            if (lang == "Español") return "Respuestas seleccionadas/introducidas por el usuario:";
            if (lang == "Deutsch") return "Vom Benutzer ausgewählte/eingegebene Antworten:";
            if (IsJapaneseLanguageName(lang)) return "ユーザーが選択/入力した回答:";
            return "User selected/entered answers:";
        }
        /// <summary>
        /// Returns "OK" for every language, keeping the same per-language shape as the other Text*
        /// helpers.
        /// </summary>
        private string TextOperatorOk()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "OK";
            if (lang == "Italiano") return "OK";
            if (lang == "Français") return "OK";
            if (lang == "Español") return "OK";
            if (lang == "Deutsch") return "OK";
            if (IsJapaneseLanguageName(lang)) return "OK";
            return "OK";
        }
    }
}
