/*
 * Drives the guided procedure for a function plan. Each prompt gets a kind, method and action, the
 * matching dialog is shown step by step, and operator selections become backend output commands or
 * offline simulation records. ShowProcedureStepPrompts is the main path: it walks
 * ProcedurePromptsForPlan in order and settles each prompt with NormalizePromptForFunction and the
 * ProcedurePrompt helpers before picking a dialog. Selections flow into
 * RecordProcedureCommandSelection, ExecuteContinuousCommandSelection or
 * ExecuteProcedureSelectionTxRx, which build on BuildSafeFunctionBackendRequest and
 * call Backend unless IsSimulationMode is true. The plan object carries the shared state: its
 * prompt list is edited in place, and ProcedureAnswers, OperatorFinalResult and the
 * ContinuousCommandTx fields change as steps run.
 */
#pragma warning disable CS8600, CS8602, CS8603, CS8604, CS8618, CS8625
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Passes an empty kind, so NormalizeProcedurePromptKind has to derive the kind from the
        /// text and the choices alone.
        /// </summary>
        private static string ClassifyProcedurePromptKind(string text, List<string> choices)
        {
            return NormalizeProcedurePromptKind(text, string.Empty, choices);
        }

        /// <summary>
        /// Maps a normalized kind to the method label stored on the prompt; configuration and
        /// answer split on whether any choice exists. Example: kind "Answer" with choices [Yes, No]
        /// gives "operator-choice", with no choices "operator-answer"; an unknown or empty kind
        /// gives "operator-instruction".
        /// </summary>
        private static string ProcedurePromptMethod(string kind, List<string> choices)
        {
            // A null kind becomes empty, and invariant lowercasing makes the comparisons below
            // case-insensitive whatever the current culture is.
            string k = (kind ?? string.Empty).ToLowerInvariant();
            if (k == "configuration") return choices != null && choices.Count > 0 ? "configuration-selection" : "configuration-entry";
            if (k == "answer") return choices != null && choices.Count > 0 ? "operator-choice" : "operator-answer";
            if (k == "status" || k == "choice") return "status-result";
            if (k == "system") return "system-check";
            return "operator-instruction";
        }

        /// <summary>
        /// Mirrors ProcedurePromptMethod: the action depends only on the lowercased kind and on
        /// whether choices are present, so both helpers must be changed together when a kind is
        /// added. Example: kind "configuration" with no choices yields "enter-configuration-value";
        /// an unrecognized kind yields "confirm-step", which without choices ends up as a plain
        /// continue/cancel dialog.
        /// </summary>
        private static string NormalizeProcedurePromptAction(string kind, List<string> choices, string text, string rawAction)
        {
            string k = (kind ?? string.Empty).ToLowerInvariant();
            if (k == "configuration") return choices != null && choices.Count > 0 ? "select-configuration" : "enter-configuration-value";
            if (k == "answer") return choices != null && choices.Count > 0 ? "select-answer" : "enter-answer";
            if (k == "status" || k == "choice") return "display-status-result";
            if (k == "system") return "display-system-check";
            return "confirm-step";
        }

        /// <summary>
        /// Derives the action from kind and choices alone.
        /// </summary>
        private static string ProcedurePromptAction(string kind, List<string> choices)
        {
            return NormalizeProcedurePromptAction(kind, choices, string.Empty, string.Empty);
        }

        /// <summary>
        /// Decides whether the step opens a free-text answer dialog, and the checks run in order.
        /// Any choice, text that looks like a single ECU command, or operator-instruction text
        /// means no free text, whatever the kind. After that, configuration prompts always need an
        /// answer, and answer prompts need one only when the text reads like a real question or the
        /// action already contains enter-answer. Example: kind "answer" with action "enter-answer",
        /// no choices and text passing both Looks checks gives true; the same prompt with kind
        /// "status" gives false.
        /// </summary>
        private static bool ProcedurePromptNeedsFreeTextAnswer(string text, string kind, string action, List<string> choices)
        {
            if (choices != null && choices.Count > 0) return false;
            if (LooksLikeSingleEcuCommandPrompt(text)) return false;
            if (LooksLikeOperatorInstructionText(text)) return false;
            string k = (kind ?? string.Empty).ToLowerInvariant();
            string a = (action ?? string.Empty).ToLowerInvariant();
            if (k == "system" || k == "status" || k == "instruction") return false;
            if (k == "configuration") return true;
            return k == "answer" && (LooksLikeRealFreeTextAnswerPrompt(text) || a.Contains("enter-answer"));
        }

        /// <summary>
        /// Builds one diagnostic line from the cleaned method, action and section, skipping blank
        /// fields. Example: method operator-choice, action select-answer and a blank section give
        /// "method=operator-choice action=select-answer"; all three blank give an empty string.
        /// </summary>
        private static string ProcedurePromptMethodLine(ProcedurePromptDef prompt)
        {
            if (prompt == null) return string.Empty;
            string method = CleanText(prompt.method).Trim();
            string action = CleanText(prompt.action).Trim();
            string section = CleanText(prompt.section).Trim();
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(method)) parts.Add("method=" + method);
            if (!string.IsNullOrWhiteSpace(action)) parts.Add("action=" + action);
            if (!string.IsNullOrWhiteSpace(section)) parts.Add("section=" + section);
            return parts.Count > 0 ? string.Join(" ", parts.ToArray()) : string.Empty;
        }

        /// <summary>
        /// A plan counts as guided when it has either structured prompts or plain step texts, the
        /// same two sources ProcedurePromptsForPlan reads.
        /// </summary>
        private static bool HasProcedureSteps(SafeFunctionPlan plan)
        {
            return plan != null && ((plan.ProcedurePrompts != null && plan.ProcedurePrompts.Count > 0) || (plan.ProcedureSteps != null && plan.ProcedureSteps.Count > 0));
        }

        /// <summary>
        /// Prefers the structured ProcedurePrompts and returns that same list object, so edits made
        /// to its prompts by NormalizePromptForFunction and ShowProcedureStepPrompts remain on the
        /// plan. Prompts are built from ProcedureSteps only when that list is null or empty.
        /// </summary>
        private static List<ProcedurePromptDef> ProcedurePromptsForPlan(SafeFunctionPlan plan)
        {
            if (plan == null) return new List<ProcedurePromptDef>();
            if (plan.ProcedurePrompts != null && plan.ProcedurePrompts.Count > 0) return plan.ProcedurePrompts;
            return CleanProcedurePromptList(null, plan.ProcedureSteps);
        }

        /// <summary>
        /// Writes the whole procedure to the log between START and END lines, showing no dialog and
        /// sending nothing. Steps are numbered from one, e.g. "Procedure step 2/5: Turn ignition on
        /// choices=[Yes / No]", and the choices suffix is left out for steps without choices.
        /// </summary>
        private void AppendProcedureSteps(SafeFunctionPlan plan)
        {
            if (!HasProcedureSteps(plan)) return;
            List<ProcedurePromptDef> prompts = ProcedurePromptsForPlan(plan);
            AppendLog("Guided procedure text START: " + (plan.Name ?? string.Empty));
            for (int ps = 0; ps < prompts.Count; ps++)
            {
                ProcedurePromptDef p = prompts[ps];
                string pc = p.choices != null && p.choices.Count > 0 ? " choices=[" + string.Join(" / ", p.choices.ToArray()) + "]" : string.Empty;
                AppendLog("Procedure step " + (ps + 1).ToString() + "/" + prompts.Count.ToString() + ": " + (p.text ?? string.Empty) + pc);
            }
            AppendLog("Guided procedure text END: " + (plan.Name ?? string.Empty));
        }

        /// <summary>
        /// Relay-like here means any name LooksLikeContinuousOutputFunctionName accepts;
        /// NormalizePromptForFunction uses this to decide which plans get Activate/Deactivate
        /// choices.
        /// </summary>
        private static bool IsRelayLikeFunctionName(string name)
        {
            return LooksLikeContinuousOutputFunctionName(name);
        }

        /// <summary>
        /// Substring test on the cleaned, lowercased text for phrases that describe a relay or
        /// timed output command; blank or null text always returns false.
        /// </summary>
        private static bool LooksLikeRelayCommandInstruction(string text)
        {
            string t = CleanText(text).Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(t)) return false;
            return t.Contains("relay actuator command") || t.Contains("relay command") ||
                   t.Contains("controls the relay") || t.Contains("test duration") ||
                   t.Contains("compressor relay") || t.Contains("fan relay");
        }

        /// <summary>
        /// Picks an activate/deactivate label pair from keywords in the normalized plan name. The
        /// first matching branch wins, so the order of the checks settles overlaps: a name
        /// normalized to "fan motor" gets the fan relay pair because fan is tested before motor,
        /// and "compressor fan" gets the compressor pair. Names with none of the keywords get the
        /// generic output pair. The list always holds exactly two entries, which meets the
        /// two-choice minimum in IsContinuousCommandChoicePrompt.
        /// </summary>
        private static List<string> BuildDefaultContinuousCommandChoices(SafeFunctionPlan plan)
        {
            string low = Normalize(plan != null ? plan.Name : string.Empty);
            List<string> choices = new List<string>();
            if (low.Contains("compressor"))
            {
                choices.Add("Activate compressor relay");
                choices.Add("Deactivate compressor relay");
            }
            else if (low.Contains("fan"))
            {
                choices.Add("Activate fan relay");
                choices.Add("Deactivate fan relay");
            }
            else if (low.Contains("pump"))
            {
                choices.Add("Activate pump");
                choices.Add("Deactivate pump");
            }
            else if (low.Contains("solenoid") || low.Contains("valve"))
            {
                choices.Add("Activate output");
                choices.Add("Deactivate output");
            }
            else if (low.Contains("electroinjector") || low.Contains("injector") || low.Contains("iniett"))
            {
                choices.Add("Activate injector");
                choices.Add("Deactivate injector");
            }
            else if (low.Contains("motor"))
            {
                choices.Add("Activate motor");
                choices.Add("Deactivate motor");
            }
            else if (low.Contains("buzzer"))
            {
                choices.Add("Activate buzzer");
                choices.Add("Deactivate buzzer");
            }
            else if (low.Contains("lamp") || low.Contains("light"))
            {
                choices.Add("Switch ON");
                choices.Add("Switch OFF");
            }
            else if (low.Contains("actuator"))
            {
                choices.Add("Activate actuator");
                choices.Add("Deactivate actuator");
            }
            else
            {
                choices.Add("Activate output");
                choices.Add("Deactivate output");
            }
            return choices;
        }

        /// <summary>
        /// Rewrites a prompt in place. Relay-like output functions get an explicit
        /// activate/deactivate choice, and any other prompt whose text reads as a single ECU
        /// command becomes a plain confirm step. A null choice list is replaced by an empty one
        /// first, so the Count checks never meet null. Calling it again on a prompt it already
        /// changed leaves that prompt as it is, which lets ShowProcedureStepPrompts call it both
        /// before and after its own kind rewrite.
        /// </summary>
        private void NormalizePromptForFunction(ProcedurePromptDef prompt, SafeFunctionPlan plan)
        {
            if (prompt == null || plan == null) return;
            if (prompt.choices == null) prompt.choices = new List<string>();

            // Continuous command functions get explicit Activate/Deactivate choices
            // instead of a one-shot ECU command instruction.
            if (prompt.choices.Count == 0 && IsRelayLikeFunctionName(plan.Name))
            {
                // Only prompts whose text reads as a relay command or as a one-shot ECU command
                // are converted; other empty-choice prompts of a relay-like plan are left to the
                // general rules.
                if (LooksLikeRelayCommandInstruction(prompt.text) || LooksLikeSingleEcuCommandPrompt(prompt.text))
                {
                    prompt.kind = "answer";
                    prompt.method = "operator-choice";
                    prompt.action = "select-answer";
                    prompt.requiresAnswer = true;
                    prompt.resultOnly = false;
                    prompt.choices = BuildDefaultContinuousCommandChoices(plan);
                    // The command wording is dropped in favour of a selection question, so the
                    // dialog asks which way to switch instead of repeating the command.
                    if (string.IsNullOrWhiteSpace(prompt.text) || LooksLikeRelayCommandInstruction(prompt.text) || LooksLikeSingleEcuCommandPrompt(prompt.text))
                    {
                        prompt.text = "Select whether to activate or deactivate this output.";
                    }
                }
            }

            // A single ECU command still without choices becomes a confirm-only instruction.
            // ShowProcedureStepPrompts then opens a plain continue/cancel dialog for it, and that
            // dialog produces no selection to send.
            if (prompt.choices.Count == 0 && LooksLikeSingleEcuCommandPrompt(prompt.text))
            {
                prompt.kind = "instruction";
                prompt.method = "operator-instruction";
                prompt.action = "confirm-step";
                prompt.requiresAnswer = false;
                prompt.resultOnly = false;
            }
        }

        /// <summary>
        /// Handles one Send press from the continuous command dialog and returns the status text
        /// for it. The selection is first recorded with sendTxRx false, so
        /// RecordProcedureCommandSelection logs it and colours the row without sending; this method
        /// then performs the single send itself. The label falls back from the display text to the
        /// answer code and finally to "Command".
        /// </summary>
        private string ExecuteContinuousCommandSelection(SafeFunctionPlan plan, DataGridViewRow row, string selectedDisplay, string answer)
        {
            RecordProcedureCommandSelection(plan, row, selectedDisplay, answer, false);
            string sel = CleanText(selectedDisplay).Trim();
            if (string.IsNullOrWhiteSpace(sel)) sel = CleanText(answer).Trim();
            if (string.IsNullOrWhiteSpace(sel)) sel = "Command";

            // Returns before any backend request is built; the Wsdc32 bridge gets a simulated
            // COMMAND line only when its simulate mode is on and the bridge is running.
            if (IsSimulationMode())
            {
                // Simulation is offline-only: nothing is sent to backend safe-function
                // execution or to the physical J2534 path.
                if (_wsdc32SimulateMode && IsWsdc32BridgeRunning())
                {
                    SendWsdc32SimulateCommand("COMMAND " + sel);
                }
                AppendLog("Simulation continuous command sent: " + sel + " (no real ECU/VCI traffic). ");
                return TextSimulationCommandSelectedShort() + ": " + sel;
            }

            try
            {
                // True when HasVerifiedTxRxFrameForBackendForward reports no verified frame for
                // this plan; it is forwarded as backendForwardFallbackProbe.
                bool fakeFallbackProbe = HasVerifiedTxRxFrameForBackendForward(plan) == false;
                // Extra keys are layered onto the plan's base request to mark this as a continuous
                // command; the selection label is sent under two different keys.
                Dictionary<string, object> request = BuildSafeFunctionBackendRequest(plan);
                request["procedureCommandSelection"] = sel;
                request["continuousCommand"] = true;
                request["continuousCommandTxrxComplete"] = true;
                request["backendForwardFallbackProbe"] = fakeFallbackProbe;
                request["backendForwardContinuousCommandSelection"] = sel;
                request["backendForwardRelease"] = "BUILD322_TXRX_COMPLETE_RELEASE_NO_FAKE";
                AppendLog("Continuous command execute: " + (plan != null ? TextFunctionTypeTitle(plan) : "Command") + " / " + (plan != null ? plan.Name ?? string.Empty : string.Empty) + " / selection=" + sel);
                // KWP71 plans go through RunActuatorKwp71, every other plan, including a null one,
                // through RunSafeFunction; both take the JSON-serialized request, and the reply is
                // read with the Json helpers below.
                string output = plan != null && plan.IsKwp71Command ?
                    Backend.RunActuatorKwp71(_json.Serialize(request)) :
                    Backend.RunSafeFunction(_json.Serialize(request));
                AppendLog("Continuous command result: " + output);
                AppendCommandExecutionTraceFromBackend(plan, output);
                if (plan != null)
                {
                    // ContinuousCommandTxSent reflects only the latest press, so a failed press
                    // after a successful one clears it, while ContinuousCommandTxCount counts
                    // every successful send.
                    plan.ContinuousCommandTxSent = JsonBool(output, "commandSent");
                    if (plan.ContinuousCommandTxSent) plan.ContinuousCommandTxCount++;
                }
                // With commandSent true the reply is always the short sent text plus the label.
                // Otherwise the backend message is translated, or, when it is blank, JsonOk picks
                // the sent or failed text before translation. Example: a reply with no message
                // where JsonOk is false gives the translated failed text followed by ": Activate
                // pump".
                string msg = JsonString(output, "message");
                if (string.IsNullOrWhiteSpace(msg)) msg = JsonOk(output) ? TextCommandSentShort() : TextSafeFunctionFailedShort();
                if (JsonBool(output, "commandSent")) return TextCommandSentShort() + ": " + sel;
                string notSent = TranslateBackendMessage(msg) + ": " + sel;
                MarkContinuousCommandFailed(plan, row, notSent);
                return notSent;
            }
            catch (Exception ex)
            {
                // The error is turned into a failed status string and not rethrown, so it does not
                // escape the dialog callback that calls this method.
                AppendLog("Continuous command send exception: " + ex.Message);
                string failed = TextSafeFunctionFailedShort() + ": " + ex.Message;
                MarkContinuousCommandFailed(plan, row, failed);
                return failed;
            }
        }

        /// <summary>
        /// Shows a continuous command press that was not sent on the status bar, visual record and
        /// function row.
        /// </summary>
        private void MarkContinuousCommandFailed(SafeFunctionPlan plan, DataGridViewRow row, string statusLine)
        {
            SetStatus(statusLine);
            if (plan != null) RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextSafeFunctionFailedShort(), Color.Firebrick);
            UpdateFunctionRowStatus(row, TextSafeFunctionFailedShort(), Color.Firebrick);
        }

        /// <summary>
        /// Runs the guided procedure dialogs in prompt order. It returns false as soon as the
        /// operator cancels, after marking status, visual record and grid row as cancelled; true
        /// means every step passed or an EXIT menu choice closed the procedure. A plan without
        /// steps returns true at once and is not blocked. ProcedureAnswers is cleared first, so it
        /// holds only this run's answers.
        /// </summary>
        private bool ShowProcedureStepPrompts(SafeFunctionPlan plan, DataGridViewRow row)
        {
            if (!HasProcedureSteps(plan)) return true;
            if (plan.ProcedureAnswers == null) plan.ProcedureAnswers = new List<string>();
            plan.ProcedureAnswers.Clear();
            List<ProcedurePromptDef> prompts = ProcedurePromptsForPlan(plan);
            string title = TextProcedurePromptTitle(plan);
            for (int i = 0; i < prompts.Count; i++)
            {
                ProcedurePromptDef prompt = prompts[i];
                // Normalization runs twice around the kind/action/method rewrite below. The first
                // pass can add relay choices that feed into how the kind is derived. The second
                // pass re-applies the instruction settings for single-command prompts after the
                // rewrite.
                NormalizePromptForFunction(prompt, plan);
                string raw = CleanText(prompt.text).Trim();
                // Blank prompts are skipped without a dialog or log entry, but later log counters
                // still use the full prompt count.
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string translated = TranslateProcedurePromptText(prompt);
                string promptKind = NormalizeProcedurePromptKind(raw, prompt.kind, prompt.choices ?? new List<string>());
                prompt.kind = promptKind;
                prompt.action = NormalizeProcedurePromptAction(promptKind, prompt.choices ?? new List<string>(), raw, prompt.action);
                prompt.method = ProcedurePromptMethod(promptKind, prompt.choices ?? new List<string>());
                NormalizePromptForFunction(prompt, plan);
                // The kind is read back from the prompt because the second pass may have set it to
                // instruction.
                promptKind = string.IsNullOrWhiteSpace(prompt.kind) ? promptKind : prompt.kind.Trim().ToLowerInvariant();
                // Text and translation are refreshed after the second pass, so the dialog uses the
                // prompt's current text.
                raw = CleanText(prompt.text).Trim();
                translated = TranslateProcedurePromptText(prompt);
                string methodLine = ProcedurePromptMethodLine(prompt);
                string beginnerText = MakeProcedurePromptBeginnerFriendly(translated, prompt, plan);
                // Reference values from every non-blank prompt are added to the plan's possible
                // results before the kind decides how the step is handled.
                AddProcedurePossibleResults(plan, ProcedureReferenceValuesFromPrompt(prompt));

                // System checks are logged only and never shown to the operator.
                if (promptKind == "system")
                {
                    AppendLog("Procedure internal check " + (i + 1).ToString() + "/" + prompts.Count.ToString() + ": " + raw);
                    continue;
                }
                // Outcome-style text without choices is stored as an expected result, not shown as
                // a step: it goes to the possible results and the log, with no dialog.
                if (LooksLikeProcedureOutcomeText(raw) && (prompt.choices == null || prompt.choices.Count == 0))
                {
                    AddProcedurePossibleResults(plan, new string[] { beginnerText });
                    AppendLog("Procedure possible result " + (i + 1).ToString() + "/" + prompts.Count.ToString() + ": " + beginnerText);
                    continue;
                }

                // Output prompts with switching choices open one dialog that stays open for
                // repeated sends. Each Send runs the delegate, which maps the label back to its
                // choice code and executes it at once. ContinuousCommandLoopHandled and
                // OperatorFinalResult are set even when the operator then cancels.
                if (IsContinuousCommandChoicePrompt(prompt, plan))
                {
                    string popupBody = BuildContinuousCommandPromptBody(plan, prompt, beginnerText, raw, i + 1, prompts.Count);
                    // Case-insensitive map from the shown label to the original choice code,
                    // filled by BuildProcedureChoiceDisplayList; a label missing from it is used
                    // as the code itself.
                    Dictionary<string, string> loopChoiceMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    List<string> loopChoices = BuildProcedureChoiceDisplayList(prompt.choices, loopChoiceMap);
                    string finalResult;
                    bool loopContinue = ShowContinuousCommandChoiceDialog(
                        title,
                        popupBody,
                        loopChoices,
                        delegate(string selectedDisplay)
                        {
                            string selectedCode = loopChoiceMap.ContainsKey(selectedDisplay) ? loopChoiceMap[selectedDisplay] : selectedDisplay;
                            string result = ExecuteContinuousCommandSelection(plan, row, selectedDisplay, selectedCode);
                            AppendLog("Continuous guided command completed: " + result);
                        },
                        out finalResult);
                    plan.ContinuousCommandLoopHandled = true;
                    plan.OperatorFinalResult = finalResult;
                    if (!loopContinue)
                    {
                        SetStatus(TextProcedureCancelledByUser());
                        RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                        UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                        return false;
                    }
                    continue;
                }

                string body = BuildProcedurePromptBody(plan, prompt, beginnerText, raw, i + 1, prompts.Count);
                string selectedDisplay = string.Empty;
                string selectedRelease = string.Empty;
                bool ok;
                AppendLog("Procedure popup " + (i + 1).ToString() + "/" + prompts.Count.ToString() + " " + TextProcedureKindLabel(promptKind) + ": " + beginnerText);

                // Prompts with choices open a selection dialog. When no choice yields a display
                // entry, only a continue/cancel dialog noting that the entries are live values is
                // shown.
                if (prompt.choices != null && prompt.choices.Count > 0)
                {
                    Dictionary<string, string> choiceMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    List<string> choices = BuildProcedureChoiceDisplayList(prompt.choices, choiceMap);
                    if (choices.Count > 0)
                    {
                        // ECU page menus are handled entirely by RunEcuPageMenuChoices. When it
                        // reports closing by exit, the loop ends, the remaining prompts are not
                        // shown, and the method returns true.
                        if (PromptContainsEcuPageMenu(prompt.choices))
                        {
                            bool menuClosedByExit;
                            ok = RunEcuPageMenuChoices(title, body, choices, choiceMap, plan, row, prompt, out menuClosedByExit);
                            if (!ok)
                            {
                                SetStatus(TextProcedureCancelledByUser());
                                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                                UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                                AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding ECU cancelled at prompt " : plan.Cycle ? "Cycle ECU cancelled at prompt " : "Actuator ECU cancelled at prompt ") + (i + 1).ToString() + ": " + raw);
                                return false;
                            }
                            AppendLog("Procedure ECU menu accepted " + (i + 1).ToString() + "/" + prompts.Count.ToString() + ": " + beginnerText);
                            if (menuClosedByExit) break;
                            continue;
                        }

                        ok = ShowChoiceContinueCancelDialog(title, body, choices, out selectedDisplay);
                        // The release code comes from the map; if the label is absent it stays
                        // empty, and the trimmed label is used as the code further down.
                        if (!string.IsNullOrWhiteSpace(selectedDisplay) && choiceMap.ContainsKey(selectedDisplay)) selectedRelease = choiceMap[selectedDisplay];
                    }
                    else
                    {
                        ok = ShowContinueCancelDialog(title, body + Environment.NewLine + Environment.NewLine + "No ECU command is selectable at this moment; the entries above are live ECU values/status fields.");
                    }
                }
                else if (ProcedurePromptNeedsFreeTextAnswer(raw, promptKind, prompt.action, prompt.choices) && !prompt.resultOnly)
                {
                    // Reached only for prompts not marked result-only; the typed text serves both
                    // as the shown answer and as the release code.
                    ok = ShowAnswerContinueCancelDialog(title, body, TextProcedureAnswerHint(prompt), out selectedDisplay);
                    selectedRelease = selectedDisplay;
                }
                else
                {
                    ok = ShowContinueCancelDialog(title, body);
                }

                // Cancelling any of the three dialogs ends the procedure at this prompt; the log
                // line names the plan type from the programming/coding and cycle flags.
                if (!ok)
                {
                    SetStatus(TextProcedureCancelledByUser());
                    RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                    UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                    AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding procedure cancelled at prompt " : plan.Cycle ? "Cycle procedure cancelled at prompt " : "Actuator procedure cancelled at prompt ") + (i + 1).ToString() + ": " + raw);
                    return false;
                }

                // A non-empty selection or typed answer goes through confirmation, optional save
                // confirmation, recording and sending; an empty one falls through to the status
                // handling below.
                if (!string.IsNullOrWhiteSpace(selectedDisplay))
                {
                    string answer = selectedDisplay.Trim();
                    string releaseCode = string.IsNullOrWhiteSpace(selectedRelease) ? answer : selectedRelease;

                    // ConfirmAndRecordMenuCommandIfNeeded can stop the procedure, and its false is
                    // treated like a cancel.
                    if (!ConfirmAndRecordMenuCommandIfNeeded(plan, row, prompt, answer, releaseCode))
                    {
                        SetStatus(TextProcedureCancelledByUser());
                        RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                        UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                        return false;
                    }

                    // A menu option whose normalized code contains save also needs the
                    // confirmation from PromptSaveConfirmationIfEcuPageAsks; declining it cancels
                    // the procedure.
                    if (IsProcedureMenuOptionToken(releaseCode) && Normalize(releaseCode).Contains("save"))
                    {
                        if (!PromptSaveConfirmationIfEcuPageAsks(plan, row, prompt))
                        {
                            SetStatus(TextProcedureCancelledByUser());
                            RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                            UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                            return false;
                        }
                    }

                    // Identical answer lines are kept once, so choosing the same answer on two
                    // prompts leaves one entry; RecordProcedureCommandSelection does not apply
                    // this check.
                    string answerLine = TextProcedureAnswerLabel() + " " + answer;
                    if (plan.ProcedureAnswers == null) plan.ProcedureAnswers = new List<string>();
                    if (!plan.ProcedureAnswers.Contains(answerLine)) plan.ProcedureAnswers.Add(answerLine);
                    AppendLog("Procedure answer " + (i + 1).ToString() + ": " + answer);
                    AddInfoRow("procedure_answer", DateTime.Now.ToString("HH:mm:ss") + "  " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty) + " / " + answer);
                    // Menu options and save-confirmation tokens are not sent; every other answer
                    // is sent to the backend with source "procedure-answer".
                    if (!IsProcedureMenuOptionToken(releaseCode) && !IsProcedureSaveConfirmationToken(releaseCode))
                    {
                        ExecuteProcedureSelectionTxRx(plan, row, answer, releaseCode, "procedure-answer");
                    }

                    // An EXIT menu option ends the loop after the answer is recorded, and the
                    // procedure still returns true.
                    if (IsProcedureExitMenuOption(releaseCode))
                    {
                        AppendLog("Procedure menu closed by EXIT selection: " + (plan.Name ?? string.Empty));
                        break;
                    }
                }
                else if (promptKind == "status" || prompt.resultOnly)
                {
                    // With no selection, status and result-only steps are stored as possible
                    // results and listed as info rows.
                    string statusLine = TextProcedureStatusLabel() + " " + beginnerText;
                    AddProcedurePossibleResults(plan, new string[] { beginnerText });
                    AppendLog("Procedure status/result " + (i + 1).ToString() + ": " + beginnerText);
                    AddInfoRow("procedure_status", DateTime.Now.ToString("HH:mm:ss") + "  " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty) + " / " + beginnerText);
                }
                AppendLog("Procedure prompt accepted " + (i + 1).ToString() + "/" + prompts.Count.ToString() + ": " + beginnerText);
            }
            AppendLog("Guided procedure completed: " + (plan.Name ?? string.Empty));
            return true;
        }

        /// <summary>
        /// Decides whether a prompt is an output command loop. It needs at least two choices and,
        /// across prompt text, choices and plan name together, both a switching word and an output
        /// word. Matching is by substring, so stems hit longer words too, e.g. "activat" matches
        /// "activation". Example: normalized text containing compressor with choices
        /// activate/deactivate gives true; yes/no choices on a pump plan give false because no
        /// switching word appears.
        /// </summary>
        private bool IsContinuousCommandChoicePrompt(ProcedurePromptDef prompt, SafeFunctionPlan plan)
        {
            if (prompt == null || prompt.choices == null || prompt.choices.Count < 2) return false;
            string combined = Normalize((prompt.text ?? string.Empty) + " " + string.Join(" ", prompt.choices.ToArray()) + " " + (plan != null ? plan.Name : string.Empty));
            bool activateDeactivate = combined.Contains("activate") || combined.Contains("activat") || combined.Contains("deactivate") || combined.Contains("dactivate")
                                      || combined.Contains("switch on") || combined.Contains("switch off") || combined.Contains("enable") || combined.Contains("disable");
            bool output = combined.Contains("relay") || combined.Contains("compressor") || combined.Contains("solenoid") || combined.Contains("valve") || combined.Contains("pump") || combined.Contains("fan")
                          || combined.Contains("actuator") || combined.Contains("output") || combined.Contains("electroinjector") || combined.Contains("injector") || combined.Contains("motor")
                          || combined.Contains("lamp") || combined.Contains("light") || combined.Contains("buzzer") || combined.Contains("blower") || combined.Contains("heater")
                          || combined.Contains("recirculation") || combined.Contains("distribution") || combined.Contains("anti-evaporation") || combined.Contains("by-pass")
                          || combined.Contains("bypass") || combined.Contains("intake");
            return activateDeactivate && output;
        }

        /// <summary>
        /// Hint shown at the bottom of the command loop dialog. Language names are compared
        /// exactly, Japanese is detected through IsJapaneseLanguageName, and any other language
        /// gets English.
        /// </summary>
        private string TextContinuousCommandLoopHint()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Vælg kommandoen og tryk Send kommando. Vinduet bliver åbent, så du kan sende flere kommandoer. Tryk Bekræftet OK hvis udgangen reagerede korrekt, eller Fejlet hvis den ikke gjorde.";
            if (lang == "Italiano") return "Selezionare il comando e premere Invia comando. La finestra rimane aperta per inviare altri comandi. Premere Confermato OK se l'uscita reagisce correttamente, oppure Fallito se non reagisce.";
            if (lang == "Français") return "Sélectionnez la commande puis Envoyer commande. La fenêtre reste ouverte pour envoyer plusieurs commandes. Choisissez Confirmé OK si la sortie réagit correctement, ou Échec si elle ne réagit pas.";
            if (lang == "Español") return "Seleccione el comando y pulse Enviar comando. La ventana permanece abierta para enviar más comandos. Pulse Confirmado OK si la salida responde correctamente, o Fallido si no responde.";
            if (lang == "Deutsch") return "Befehl auswählen und Befehl senden drücken. Das Fenster bleibt offen, damit weitere Befehle gesendet werden können. Bestätigt OK wählen, wenn der Ausgang korrekt reagiert, oder Fehlgeschlagen, wenn nicht.";
            if (IsJapaneseLanguageName(lang)) return "コマンドを選択して「コマンド送信」を押してください。続けてコマンドを送信できます。";
            return "Select the command and press Send Command. The window stays open so you can send more commands. Choose Confirmed OK if the output reacted correctly, or Failed if it did not.";
        }

        /// <summary>
        /// Heading placed after the step counter in the command loop body.
        /// </summary>
        private string TextProcedureCommandControlLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kommandostyring";
            if (lang == "Italiano") return "Controllo comando";
            if (lang == "Français") return "Commande de sortie";
            if (lang == "Español") return "Control de comando";
            if (lang == "Deutsch") return "Befehlssteuerung";
            if (IsJapaneseLanguageName(lang)) return "コマンド制御";
            return "Command control";
        }

        /// <summary>
        /// Label line placed above the command text in the command loop body.
        /// </summary>
        private string TextProcedureCommandLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kommando:";
            if (lang == "Italiano") return "Comando:";
            if (lang == "Français") return "Commande :";
            if (lang == "Español") return "Comando:";
            if (lang == "Deutsch") return "Befehl:";
            if (IsJapaneseLanguageName(lang)) return "コマンド:";
            return "Command:";
        }

        /// <summary>
        /// Used in the command loop body when the translated prompt text is blank.
        /// </summary>
        private string TextProcedureDefaultOutputCommandPrompt()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Vælg den kommando, der skal sendes til denne udgang.";
            if (lang == "Italiano") return "Selezionare il comando da inviare a questa uscita.";
            if (lang == "Français") return "Sélectionnez la commande à envoyer à cette sortie.";
            if (lang == "Español") return "Seleccione el comando que se enviará a esta salida.";
            if (lang == "Deutsch") return "Den Befehl auswählen, der an diesen Ausgang gesendet werden soll.";
            if (IsJapaneseLanguageName(lang)) return "この出力に送信するコマンドを選択してください。";
            return "Select the command to send to this output.";
        }

        /// <summary>
        /// Assembles the command loop dialog text one line at a time. Example for a plan named Fuel
        /// pump at step 2 of 4: the type title with ": Fuel pump", the step counter with the
        /// command control label, a blank line, the command label, the translated prompt or default
        /// question, another blank line, and the loop hint. The name line is left out when the plan
        /// name is blank.
        /// </summary>
        private string BuildContinuousCommandPromptBody(SafeFunctionPlan plan, ProcedurePromptDef prompt, string translated, string sourceText, int index, int total)
        {
            string functionType = TextFunctionTypeTitle(plan);
            string functionName = CleanText(plan != null ? plan.Name : string.Empty).Trim();
            List<string> lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(functionName)) lines.Add(functionType + ": " + functionName);
            lines.Add(TextProcedureStepCounter(index, total) + " " + TextProcedureCommandControlLabel());
            lines.Add(string.Empty);
            // Keep the popup compact and action-oriented; the raw source text is not shown.
            lines.Add(TextProcedureCommandLabel());
            lines.Add(string.IsNullOrWhiteSpace(translated) ? TextProcedureDefaultOutputCommandPrompt() : translated);
            lines.Add(string.Empty);
            lines.Add(TextContinuousCommandLoopHint());
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Records an operator command choice on the plan, log, info grid, status bar and function
        /// row, then optionally sends it. It appends to ProcedureAnswers without a duplicate check,
        /// so repeated presses in the command loop each leave an entry. In simulation the status
        /// uses the simulation text in blue, otherwise the sent text in green.
        /// </summary>
        private void RecordProcedureCommandSelection(SafeFunctionPlan plan, DataGridViewRow row, string selectedDisplay, string answer, bool sendTxRx = true)
        {
            if (plan == null) return;
            string sel = CleanText(selectedDisplay).Trim();
            string release = CleanText(answer).Trim();
            if (plan.ProcedureAnswers == null) plan.ProcedureAnswers = new List<string>();
            plan.ProcedureAnswers.Add(TextProcedureAnswerLabel() + " " + sel);
            AppendLog("Procedure command selected: " + (plan.ProgrammingCodingProcedure ? "programming/coding" : plan.Cycle ? "cycle" : "actuator") + " / " + (plan.Name ?? string.Empty) + " / " + sel);
            AddInfoRow("procedure_command", DateTime.Now.ToString("HH:mm:ss") + "  " + TextFunctionTypeTitle(plan) + " / " + (plan.Name ?? string.Empty) + " / " + sel);
            string statusText = IsSimulationMode() ? TextSimulationCommandSelectedShort() : TextCommandSentShort();
            Color statusColor = IsSimulationMode() ? Color.DodgerBlue : Color.ForestGreen;
            SetStatus(statusText + ": " + sel);
            RecordFunctionVisualStatus(plan.Cycle, plan.Name, statusText, statusColor);
            UpdateFunctionRowStatus(row, statusText, statusColor);
            // Simulation returns before any send, whatever sendTxRx says; a running Wsdc32 bridge
            // only adds a log line, and the send below still depends on sendTxRx.
            if (IsSimulationMode())
            {
                AppendLog("Simulation command step recorded: " + sel + " (no real ECU/VCI traffic). ");
                return;
            }
            else if (IsWsdc32BridgeRunning())
            {
                AppendLog("Command choice sent through live vehicle communication: " + sel);
            }
            // ExecuteContinuousCommandSelection passes false here because it sends the command
            // itself.
            if (sendTxRx)
            {
                ExecuteProcedureSelectionTxRx(plan, row, sel, release, "record-procedure-command");
            }
        }

        /// <summary>
        /// Sends one guided selection to the backend as its own request; it does nothing for a null
        /// plan or in simulation. The label falls back from the display text to the answer code and
        /// then to "Procedure selection", while the answer code is sent as given, even when empty.
        /// A reply without commandSent leaves ContinuousCommandTxSent unchanged, and errors are
        /// only logged, so callers continue whatever happens.
        /// </summary>
        private void ExecuteProcedureSelectionTxRx(SafeFunctionPlan plan, DataGridViewRow row, string selectedDisplay, string answer, string source)
        {
            if (plan == null) return;
            if (IsSimulationMode()) return;
            string sel = CleanText(selectedDisplay).Trim();
            string release = CleanText(answer).Trim();
            if (string.IsNullOrWhiteSpace(sel)) sel = release;
            if (string.IsNullOrWhiteSpace(sel)) sel = "Procedure selection";
            try
            {
                Dictionary<string, object> request = BuildSafeFunctionBackendRequest(plan);
                request["procedureCommandSelection"] = sel;
                request["procedureCommandAnswer"] = release;
                request["procedureCommandTxrxComplete"] = true;
                // A blank source becomes "guided-procedure-selection", both in the request and in
                // the log line below.
                request["procedureCommandTxrxSource"] = string.IsNullOrWhiteSpace(source) ? "guided-procedure-selection" : source;
                request["backendForwardAllExecutions"] = true;
                request["backendForwardFallbackProbe"] = !HasVerifiedTxRxFrameForBackendForward(plan);
                request["backendForwardRelease"] = "BUILD322_TXRX_COMPLETE_RELEASE_NO_FAKE";
                AppendLog("Guided selection execute: " + (plan.ProgrammingCodingProcedure ? "Programming/Coding" : plan.Cycle ? "Cycle" : "Actuator") + " / " + (plan.Name ?? string.Empty) + " / selection=" + sel + " / source=" + (string.IsNullOrWhiteSpace(source) ? "guided-procedure-selection" : source));
                string output = plan.IsKwp71Command ?
                    Backend.RunActuatorKwp71(_json.Serialize(request)) :
                    Backend.RunSafeFunction(_json.Serialize(request));
                AppendLog("Guided selection result: " + output);
                AppendCommandExecutionTraceFromBackend(plan, output);
                // Only a confirmed send marks the plan as sent, raises the send count and turns
                // the row green.
                if (JsonBool(output, "commandSent"))
                {
                    plan.ContinuousCommandTxSent = true;
                    plan.ContinuousCommandTxCount++;
                    RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextCommandSentShort(), Color.ForestGreen);
                    UpdateFunctionRowStatus(row, TextCommandSentShort(), Color.ForestGreen);
                }
            }
            catch (Exception ex)
            {
                AppendLog("Guided selection exception: " + ex.Message);
            }
        }
    }
}
#pragma warning restore CS8600, CS8602, CS8603, CS8604, CS8618, CS8625
