/*
 * Turns raw ECU procedure prompts and choice tokens into translated, plainer wording for the
 * guided dialogs, and runs the ECU page menu loop in which the operator picks commands. Choices
 * shown to the operator are mapped back to their raw ECU text through a display-to-raw dictionary
 * built by BuildProcedureChoiceDisplayList. Every picked menu command goes through
 * ConfirmAndRecordMenuCommandIfNeeded, which asks for confirmation on risky commands before
 * recording them. The SafeFunctionPlan is the shared state: chosen answers are added to its
 * ProcedureAnswers list. The capture-log and simulation helpers later replay those answers
 * together with the plan's prompts and possible results.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns false only when the operator declines a risky command; every other path returns
        /// true. The raw answer is preferred and the display text is the fallback. Only menu-option
        /// or save-confirmation tokens are recorded, so a plain answer such as a gear letter passes
        /// through without being recorded here.
        /// </summary>
        private bool ConfirmAndRecordMenuCommandIfNeeded(SafeFunctionPlan plan, DataGridViewRow row, ProcedurePromptDef prompt, string selectedDisplay, string rawAnswer)
        {
            string answer = CleanText(rawAnswer).Trim();
            // The display text stands in only when the raw answer is blank, so the command is
            // still recognised when a choice had no mapping.
            if (string.IsNullOrWhiteSpace(answer)) answer = CleanText(selectedDisplay).Trim();
            // Nothing was chosen, so there is nothing to confirm or record, and the step is
            // allowed to go on.
            if (string.IsNullOrWhiteSpace(answer)) return true;

            // Plain procedure answers are not ECU menu commands, and the caller handles them.
            bool menuCommand = IsProcedureMenuOptionToken(answer) || IsProcedureSaveConfirmationToken(answer);
            if (!menuCommand) return true;

            // The risk check runs on the normalized answer, so a label such as "Delete data -
            // clear data on this ECU" still matches "delete data".
            string norm = Normalize(answer);
            bool destructive = IsProcedureSaveConfirmationToken(answer) ||
                               norm.Contains("save") || norm.Contains("delete data") ||
                               norm.Contains("reset initial settings") || norm.Contains("set programming mode");

            // Harmless menu commands such as EXIT or a read command skip the dialog and are
            // recorded at once.
            if (destructive)
            {
                string msg = "ECU command:" + Environment.NewLine + Environment.NewLine + selectedDisplay + Environment.NewLine + Environment.NewLine +
                             "Continue only if this is the command you want to send to the ECU.";
                DialogResult dr = ShowGuidedYesNoDialog("Confirm ECU Command", msg, MessageBoxIcon.Warning);
                // Closing the dialog counts as a refusal as well, because any result other than
                // Yes cancels.
                if (dr != DialogResult.Yes)
                {
                    AppendLog("Procedure ECU command cancelled before send: " + selectedDisplay);
                    return false;
                }
            }

            // Recording happens only after a confirmation was given or was not needed, so a
            // cancelled command never reaches the plan.
            RecordProcedureCommandSelection(plan, row, selectedDisplay, answer, true);
            if (IsProcedureExitMenuOption(answer))
                AppendLog("Procedure EXIT selected: ECU exit command selected and guided menu will close after this step.");
            return true;
        }

        /// <summary>
        /// Only the first save-confirmation text from the prompt is offered. A null plan or prompt,
        /// or a prompt that has no confirmation text, returns true with no dialog, so SAVE then
        /// finishes without a second step.
        /// </summary>
        private bool PromptSaveConfirmationIfEcuPageAsks(SafeFunctionPlan plan, DataGridViewRow row, ProcedurePromptDef prompt)
        {
            if (plan == null || prompt == null) return true;
            List<string> saveConfirms = ProcedureSaveConfirmationsFromPrompt(prompt);
            string confirmText = saveConfirms.Count > 0 ? saveConfirms[0] : string.Empty;
            if (string.IsNullOrWhiteSpace(confirmText)) return true;

            DialogResult dr = ShowGuidedYesNoDialog("ECU SAVE Confirmation",
                "ECU save confirmation:" + Environment.NewLine + Environment.NewLine + confirmText + Environment.NewLine + Environment.NewLine +
                "Send this confirmation to the ECU?",
                MessageBoxIcon.Warning);
            if (dr != DialogResult.Yes)
            {
                AppendLog("SAVE confirmation declined by operator: " + confirmText);
                return false;
            }

            // The confirmation is recorded with a "SAVE confirmation - " label, so in the recorded
            // selections it stays separate from the SAVE menu command itself.
            RecordProcedureCommandSelection(plan, row, "SAVE confirmation - " + confirmText, confirmText, true);
            return true;
        }

        /// <summary>
        /// Returns true when at least one non-blank choice is a menu-option token.
        /// Save-confirmation tokens are skipped because they appear after SAVE and do not make the
        /// prompt an ECU page menu. A null or all-blank list returns false.
        /// </summary>
        private static bool PromptContainsEcuPageMenu(IEnumerable<string> choices)
        {
            if (choices == null) return false;
            foreach (string c0 in choices)
            {
                string c = CleanText(c0).Trim();
                if (string.IsNullOrWhiteSpace(c)) continue;
                if (IsProcedureSaveConfirmationToken(c)) continue;
                if (IsProcedureMenuOptionToken(c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Shows the choice dialog over and over until the operator cancels (false), picks EXIT
        /// (true with exitSelected set), or picks a plain answer (true). CHANGE, SAVE and other
        /// menu commands loop back, so several edits and saves can happen on one ECU page. Any
        /// refused confirmation ends the loop with false.
        /// </summary>
        private bool RunEcuPageMenuChoices(string title, string body, List<string> displayChoices, Dictionary<string,string> choiceMap,
                                           SafeFunctionPlan plan, DataGridViewRow row, ProcedurePromptDef prompt,
                                           out bool exitSelected)
        {
            exitSelected = false;
            // With no choices the step becomes a plain Continue/Cancel dialog, and exitSelected
            // stays false.
            if (displayChoices == null || displayChoices.Count == 0)
                return ShowContinueCancelDialog(title, body);

            // The guard allows 25 rounds: the test reads 0 to 24 before each increment, so the
            // 26th check stops the loop.
            int loopGuard = 0;
            while (loopGuard++ < 25)
            {
                string displayed;
                bool cont = ShowChoiceContinueCancelDialog(title, body, displayChoices, out displayed);
                if (!cont) return false;

                // The dialog returns the friendly text. The map turns it back into the raw ECU
                // token so the Is...Option checks see the original wording. Text not found in the
                // map is used unchanged.
                string raw = (!string.IsNullOrWhiteSpace(displayed) && choiceMap != null && choiceMap.ContainsKey(displayed))
                    ? choiceMap[displayed]
                    : displayed;

                raw = CleanText(raw).Trim();
                // A blank selection ends the menu as success without recording anything.
                if (string.IsNullOrWhiteSpace(raw)) return true;

                // The order of these checks decides which branch handles a token. CHANGE, SAVE and
                // EXIT are tested before the general menu-token check, which catches the remaining
                // commands.
                if (IsProcedureChangeMenuOption(raw))
                {
                    // CHANGE is confirmed and recorded before the value dialog opens, so
                    // cancelling the value entry later still leaves the CHANGE selection in the
                    // plan.
                    if (!ConfirmAndRecordMenuCommandIfNeeded(plan, row, prompt, displayed, raw)) return false;

                    string fieldLabel, valueText;
                    bool valueEntered = ShowEcuPageEditValueDialog(title, prompt, out fieldLabel, out valueText);
                    if (!valueEntered)
                    {
                        AppendLog("ECU CHANGE cancelled before value entry: " + (plan != null ? plan.Name : string.Empty));
                        return false;
                    }

                    string changeAnswer = "CHANGE values: " + valueText;
                    // The raw answer packs field and value into one string; field "Speed" with
                    // value "120" gives "CHANGE_FIELD=Speed;VALUE=120".
                    RecordProcedureCommandSelection(plan, row, changeAnswer, "CHANGE_FIELD=" + fieldLabel + ";VALUE=" + valueText, true);
                    AddInfoRow("ecu_page_edit", DateTime.Now.ToString("HH:mm:ss") + "  " + (plan != null ? plan.Name ?? string.Empty : string.Empty) + " / " + changeAnswer);
                    AppendLog("ECU edit value entered: " + changeAnswer + ". Select SAVE to write the changed setting, or EXIT to leave the ECU.");
                    // After an edit the loop goes on, because the new value is only written when
                    // the operator then picks SAVE.
                    continue;
                }

                if (IsProcedureSaveMenuOption(raw))
                {
                    if (!ConfirmAndRecordMenuCommandIfNeeded(plan, row, prompt, displayed, raw)) return false;
                    // SAVE needs two confirmations: first the SAVE menu command, then the ECU's
                    // own save-confirmation text when the prompt carries one.
                    if (!PromptSaveConfirmationIfEcuPageAsks(plan, row, prompt)) return false;
                    AppendLog("ECU SAVE completed. Select EXIT to leave the ECU or another command if the ECU remains active.");
                    continue;
                }

                if (IsProcedureExitMenuOption(raw))
                {
                    if (!ConfirmAndRecordMenuCommandIfNeeded(plan, row, prompt, displayed, raw)) return false;
                    // EXIT is the only way out of the menu that sets exitSelected, which tells the
                    // caller to close the guided menu.
                    exitSelected = true;
                    return true;
                }

                // Every other ECU menu command is recorded and the menu is shown again.
                if (IsProcedureMenuOptionToken(raw))
                {
                    if (!ConfirmAndRecordMenuCommandIfNeeded(plan, row, prompt, displayed, raw)) return false;
                    AppendLog("ECU menu command completed: " + displayed + ". Continue with the ECU command list, SAVE if required, or EXIT to leave the ECU.");
                    continue;
                }

                // This is reached only for a choice that is not a menu command. The call therefore
                // returns true without a dialog unless the raw text is a save-confirmation token.
                if (!ConfirmAndRecordMenuCommandIfNeeded(plan, row, prompt, displayed, raw)) return false;
                // The answer label is added to ProcedureAnswers, which is created if missing, and
                // is skipped if already present. Choosing the same answer twice therefore keeps
                // one entry.
                string proLabel = TextProcedureAnswerLabel() + " " + displayed;
                if (plan != null)
                {
                    if (plan.ProcedureAnswers == null) plan.ProcedureAnswers = new List<string>();
                    if (!plan.ProcedureAnswers.Contains(proLabel)) plan.ProcedureAnswers.Add(proLabel);
                }
                AppendLog("Procedure answer selected from ECU: " + displayed);
                // The plain answer is passed on with the "ecu-page-answer" tag, and returning true
                // ends the menu because an answer finishes this step.
                ExecuteProcedureSelectionTxRx(plan, row, displayed, raw, "ecu-page-answer");
                return true;
            }

            // Reached after 25 rounds without cancel, EXIT or an answer. It returns true, so the
            // procedure goes on instead of failing.
            AppendLog("ECU menu loop stopped by safety counter: " + (plan != null ? plan.Name : string.Empty));
            return true;
        }


        /// <summary>
        /// The language name must match exactly; any name not listed, including an empty one, gets
        /// the English text.
        /// </summary>
        private string TextSimulationCommandSelectedShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Simuleret kommando";
            if (lang == "Italiano") return "Comando simulato";
            if (lang == "Français") return "Commande simulée";
            if (lang == "Español") return "Comando simulado";
            if (lang == "Deutsch") return "Simulierter Befehl";
            if (IsJapaneseLanguageName(lang)) return "シミュレートコマンド";
            return "Simulated command";
        }

        /// <summary>
        /// Builds the operator-facing list and, when a map is given, fills it from display text to
        /// raw choice. Blank choices, choices that fail IsRealProcedureAppChoice, and
        /// save-confirmation tokens are dropped. When two raw choices end up with the same display
        /// text, only the first is shown and the map keeps the first raw value. A null map is
        /// allowed and is used to count displayable choices.
        /// </summary>
        private List<string> BuildProcedureChoiceDisplayList(IEnumerable<string> choices, Dictionary<string,string> choiceMap)
        {
            List<string> display = new List<string>();
            if (choices == null) return display;

            foreach (string ch0 in choices)
            {
                string ch = CleanText(ch0).Trim();
                if (string.IsNullOrWhiteSpace(ch)) continue;
                if (!IsRealProcedureAppChoice(ch)) continue;
                if (IsProcedureSaveConfirmationToken(ch)) continue;

                string d = TranslateEcuPromptText(ch);
                d = MakeProcedureChoiceBeginnerFriendly(d, ch);
                // If translation and rewording both give nothing, the raw choice is shown, so no
                // real choice disappears from the list.
                if (string.IsNullOrWhiteSpace(d)) d = ch;
                if (!display.Contains(d)) display.Add(d);
                // The ContainsKey check keeps the first mapping and never overwrites it with a
                // later raw value.
                if (choiceMap != null && !choiceMap.ContainsKey(d)) choiceMap[d] = ch;
            }
            return display;
        }

        /// <summary>
        /// The rules match the raw English prompt text in lower case, not the translated text, so
        /// they work whatever the UI language. The first rule that matches wins, so rule order
        /// matters. Danish has its own smaller rule set, and every other language uses the English
        /// replacements. When no rule matches, the translated text is returned, or the raw text if
        /// the translation is empty.
        /// </summary>
        private string MakeProcedurePromptBeginnerFriendly(string translated, ProcedurePromptDef prompt, SafeFunctionPlan plan)
        {
            string t = CleanText(translated).Trim();
            string raw = CleanText(prompt != null ? prompt.text : string.Empty).Trim();
            string lang = SelectedUiLanguage();
            string low = raw.ToLowerInvariant();
            // An empty translation falls back to the raw prompt, so the final return never gives
            // an empty string for a non-empty prompt.
            if (string.IsNullOrWhiteSpace(t)) t = raw;

            // This generic prompt is handled before the language split and is worded for six
            // languages. Japanese gets the English line here.
            if (low.Contains("select the answer requested by the test"))
            {
                if (lang == "Dansk") return "Følg den procedure, som testen viser. Vælg kun Fortsæt, når det ønskede trin er udført.";
                if (lang == "Italiano") return "Seguire la procedura mostrata dal test. Scegliere Continua solo quando il passaggio richiesto è completato.";
                if (lang == "Français") return "Suivez la procédure affichée par le test. Choisissez Continuer uniquement lorsque l'étape demandée est terminée.";
                if (lang == "Español") return "Siga el procedimiento mostrado por la prueba. Pulse Continuar solo cuando el paso requerido esté terminado.";
                if (lang == "Deutsch") return "Die vom Test angezeigte Prozedur befolgen. Fortfahren erst wählen, wenn der angeforderte Schritt abgeschlossen ist.";
                return "Follow the procedure shown by the test. Choose Continue only when the requested step is complete.";
            }

            // Danish prompts that match none of the rules below return the translated text, so the
            // English-only rules further down never apply to Danish.
            if (lang == "Dansk")
            {
                if (low.Contains("into the position to be indicated")) return "Vælg den gearposition som proceduren beder om. Flyt gearvælgeren til den position, og vælg samme gear nedenfor.";
                if (low.Contains("position on the wheels")) return "Er forhjulene centreret og peger lige frem?";
                if (low.Contains("center the wheels") || low.Contains("centre the wheels")) return "Ret rattet op, og sørg for at forhjulene peger lige frem.";
                if (low.Contains("turn the key") && low.Contains("on") && low.Contains("engine off")) return "Slå tændingen ON, men start ikke motoren.";
                if (low.Contains("turn the key") && low.Contains("off")) return "Slå tændingen OFF.";
                if (low.Contains("turn the key") && low.Contains("on")) return "Slå tændingen ON.";
                if (low.Contains("step on the gas pedal slowly")) return "Tryk langsomt speederpedalen helt ned til endestoppet.";
                if (low.Contains("keep it pressed")) return "Hold pedalen nede i den viste tid, og tryk derefter Fortsæt.";
                if (low.Contains("put the throttle to closed position")) return "Luk gasspjældet/speederen helt.";
                if (low.Contains("release the gas pedal")) return "Slip speederpedalen helt.";
                if (low.Contains("step on the gas pedal to the bottom")) return "Tryk speederpedalen helt i bund.";
                if (low.Contains("position the gear lever in park")) return "Sæt gearvælgeren i P / Park.";
                if (low.Contains("then start the engine")) return "Start motoren, og tryk derefter Fortsæt.";
                if (low.Contains("shift the gear lever with the brake pressed")) return "Hold bremsepedalen nede, og flyt gearvælgeren til den position som næste trin beder om.";
                return t;
            }

            if (low.Contains("into the position to be indicated")) return "Select the gear position requested by the procedure. Move the gear selector to that position, then choose the same gear below.";
            if (low.Contains("position on the wheels")) return "Are the front wheels centered and pointing straight ahead?";
            if (low.Contains("center the wheels") || low.Contains("centre the wheels")) return "Center the steering wheel and make sure the front wheels point straight ahead.";
            if (low.Contains("turn the key") && low.Contains("on") && low.Contains("engine off")) return "Switch the ignition ON, but do not start the engine.";
            if (low.Contains("turn the key") && low.Contains("off")) return "Switch the ignition OFF.";
            if (low.Contains("turn the key") && low.Contains("on")) return "Switch the ignition ON.";
            if (low.Contains("step on the gas pedal slowly")) return "Slowly press the accelerator pedal all the way down to the end stop.";
            if (low.Contains("keep it pressed")) return "Keep the pedal pressed for the requested time, then choose Continue.";
            if (low.Contains("put the throttle to closed position")) return "Close the throttle / release the accelerator to the fully closed position.";
            if (low.Contains("release the gas pedal")) return "Release the accelerator pedal completely.";
            if (low.Contains("step on the gas pedal to the bottom")) return "Press the accelerator pedal fully to the floor.";
            if (low.Contains("position the gear lever in park")) return "Move the gear selector to P / Park.";
            if (low.Contains("then start the engine")) return "Start the engine, then choose Continue.";
            if (low.Contains("shift the gear lever with the brake pressed")) return "Keep the brake pedal pressed and move the gear selector to the position requested in the next step.";
            if (low.Contains("check the lamp on the dashboard")) return "Look at the warning light on the dashboard and confirm its condition.";
            if (low.Contains("pilot light condition")) return "Enter or select the warning light condition shown on the dashboard.";
            if (low.Contains("brake pedal") && low.Contains("pressed")) return "Press and hold the brake pedal.";
            if (low.Contains("brake pedal") && (low.Contains("released") || low.Contains("release"))) return "Release the brake pedal completely.";
            if (low.Contains("select market") || low.Contains("destination market")) return "Select the vehicle market/country configuration requested for this car.";
            if (low.Contains("current configuration")) return "Read or confirm the current ECU configuration.";
            if (low.Contains("wrong ecu") || low.Contains("wrong code")) return "The selected ECU/test does not match this vehicle. Stop and select the correct ECU.";
            if (low.Contains("tester commun") || low.Contains("ecu commun")) return "Communication check between tester and ECU.";
            if (low.Contains("shift test positive")) return "Shift input check result: PASSED.";
            // Only this result line has a Japanese form; every other rule in this part returns
            // English for any language other than Danish.
            if (low.Contains("shift test negative")) return IsJapaneseLanguageName(lang) ? "シフト入力チェック結果: 失敗。" : "Shift input check result: FAILED.";
            return t;
        }

        /// <summary>
        /// Gear letters are compared to the whole trimmed text without regard to case. Other words
        /// must equal the lower-cased text exactly, so "Save " and "SAVE" match but "save data"
        /// does not. When no rule matches, the translated text is used, or the original when the
        /// translation is blank.
        /// </summary>
        private string MakeProcedureChoiceBeginnerFriendly(string translated, string original)
        {
            string orig = CleanText(original).Trim();
            string low = orig.ToLowerInvariant();
            string lang = SelectedUiLanguage();

            if (lang == "Dansk")
            {
                if (string.Equals(orig, "P", StringComparison.OrdinalIgnoreCase)) return "P - Park";
                if (string.Equals(orig, "R", StringComparison.OrdinalIgnoreCase)) return "R - Bakgear";
                if (string.Equals(orig, "N", StringComparison.OrdinalIgnoreCase)) return "N - Neutral";
                if (string.Equals(orig, "D", StringComparison.OrdinalIgnoreCase)) return "D - Drive";
                if (low == "exit") return "EXIT - forlad ECU-siden";
                if (low == "change") return "CHANGE - ændr valgt indstilling";
                if (low == "save") return "SAVE - gem ændret indstilling";
                if (low == "set programming mode") return "Set programming mode - sæt ECU i programmeringstilstand";
                if (low == "delete data") return "Delete data - slet data på denne ECU-side";
                if (low == "reset initial settings") return "Reset initial settings - nulstil startindstillinger";
                if (low == "programming mode setting") return "Programming mode setting - programmeringstilstand";
                if (low == "read odometer settings") return "Read odometer settings - læs kilometertællerindstillinger";
                if (low == "set odometer to zero") return "Set odometer to zero - nulstil kilometertæller";
                if (low == "do not set odometer to zero") return "Do not set odometer to zero - spring nulstilling over";
                if (low == "centered") return "Centreret - hjulene peger lige frem";
                if (low == "not centered") return "Ikke centreret - hjulene peger ikke lige frem";
                if (low == "yes") return "Ja";
                if (low == "no") return "Nej";
            }
            else
            {
                if (string.Equals(orig, "P", StringComparison.OrdinalIgnoreCase)) return "P - Park";
                if (string.Equals(orig, "R", StringComparison.OrdinalIgnoreCase)) return "R - Reverse";
                if (string.Equals(orig, "N", StringComparison.OrdinalIgnoreCase)) return "N - Neutral";
                if (string.Equals(orig, "D", StringComparison.OrdinalIgnoreCase)) return "D - Drive";
                if (low == "exit") return "EXIT - leave ECU";
                if (low == "change") return "CHANGE - edit selected setting";
                if (low == "save") return "SAVE - save changed setting";
                if (low == "set programming mode") return "Set programming mode - enter programming mode";
                if (low == "delete data") return "Delete data - clear data on this ECU";
                if (low == "reset initial settings") return "Reset initial settings - restore initial values";
                if (low == "programming mode setting") return "Programming mode setting";
                if (low == "read odometer settings") return "Read odometer settings";
                if (low == "set odometer to zero") return "Set odometer to zero";
                if (low == "do not set odometer to zero") return "Do not set odometer to zero";
                // The "deactivate" check must come before "activate relay" because "deactivate
                // relay" also contains "activate relay" and would otherwise be shown as Activate.
                if (low.Contains("dactivate relay") || low.Contains("deactivate relay")) return "Deactivate relay";
                if (low.Contains("activate relay")) return "Activate relay";
                if (low == "compressor") return "Compressor relay";
                if (low == "present") return "Present / installed";
                if (low == "absent") return "Absent / not installed";
                if (low == "activated") return "Activated";
                if (low == "not activated") return "Not activated";
                if (low == "left") return "Left-hand drive";
                if (low == "right") return "Right-hand drive";
                if (low == "catalytic") return "Catalytic converter fitted";
                if (low == "non catalytic") return "No catalytic converter";
                if (low == "centered") return "Centered - wheels straight ahead";
                if (low == "not centered") return "Not centered - wheels not straight ahead";
                if (low == "yes") return "Yes";
                if (low == "no") return "No";
                if (IsProcedureSaveConfirmationToken(orig)) return "SAVE confirmation - " + orig;
            }

            // Danish choices without a rule, and all other unmatched text, end here.
            if (!string.IsNullOrWhiteSpace(translated)) return translated;
            return orig;
        }

        /// <summary>
        /// A null prompt or blank text returns an empty string without calling the translator.
        /// </summary>
        private string TranslateProcedurePromptText(ProcedurePromptDef prompt)
        {
            string raw = CleanText(prompt != null ? prompt.text : string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw)) return raw;
            return TranslateEcuPromptText(raw);
        }

        /// <summary>
        /// Unlike BuildProcedureChoiceDisplayList, this keeps duplicates and does no filtering or
        /// mapping. Only choices whose translation is blank are dropped.
        /// </summary>
        private List<string> TranslateProcedureChoices(IEnumerable<string> choices)
        {
            List<string> display = new List<string>();
            if (choices == null) return display;
            foreach (string ch0 in choices)
            {
                string ch = TranslateEcuPromptText(ch0);
                if (!string.IsNullOrWhiteSpace(ch)) display.Add(ch);
            }
            return display;
        }

        /// <summary>
        /// The prompt must not be null, because prompt.kind and prompt.choices are read directly;
        /// the plan may be null. The lines are joined in a fixed order: function heading, step
        /// counter, main text, live values, save confirmations, one of three answer hints, then the
        /// Continue/Cancel instruction.
        /// </summary>
        private string BuildProcedurePromptBody(SafeFunctionPlan plan, ProcedurePromptDef prompt, string translated, string sourceText, int index, int total)
        {
            // A blank kind counts as "instruction", and only other kinds add a kind label to the
            // step counter.
            string kind = string.IsNullOrWhiteSpace(prompt.kind) ? "instruction" : prompt.kind.Trim().ToLowerInvariant();
            string functionType = TextFunctionTypeTitle(plan);
            string functionName = CleanText(plan != null ? plan.Name : string.Empty).Trim();
            string label = TextProcedureStepCounter(index, total);
            if (kind != "instruction") label = label + " " + TextProcedureKindLabel(kind);

            List<string> lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(functionName)) lines.Add(functionType + ": " + functionName);
            lines.Add(label);
            lines.Add(string.Empty);
            lines.Add(TextProcedureMainTextLabel(kind));
            lines.Add(translated);

            List<string> refs = ProcedureReferenceValuesFromPrompt(prompt);
            List<string> saveConfirms = ProcedureSaveConfirmationsFromPrompt(prompt);
            if (refs.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add(ManualFunctionTranslation("LIVE ECU VALUES / STATUS:", SelectedDisplayLanguageCode()));
                // At most 12 live values are listed; with 15 values, 12 lines are shown and then
                // "- ...".
                foreach (string r in refs.Take(12)) lines.Add("- " + r);
                if (refs.Count > 12) lines.Add("- ...");
                lines.Add(ManualFunctionTranslation("These lines are the values/status returned by the running ECU.", SelectedDisplayLanguageCode()));
                lines.Add(ManualFunctionTranslation("If the ECU permits editing, use CHANGE to edit the displayed value, then SAVE to write it.", SelectedDisplayLanguageCode()));
                lines.Add(ManualFunctionTranslation("Fields containing %d are live numeric/status values returned by the ECU, for example bytes written/stored.", SelectedDisplayLanguageCode()));
            }
            if (saveConfirms.Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add(ManualFunctionTranslation("ECU SAVE CONFIRMATION SHOWN AFTER SAVE:", SelectedDisplayLanguageCode()));
                // Up to three save confirmations are shown, and unlike the live values, no "..."
                // line marks any that are left out.
                foreach (string sc in saveConfirms.Take(3)) lines.Add("- " + sc);
                lines.Add(ManualFunctionTranslation("This confirmation is not a normal list choice. It appears after SAVE and must be confirmed before the guided ECU is closed or continued.", SelectedDisplayLanguageCode()));
            }
            // The display list is built with a null map only to count real choices.
            // Save-confirmation tokens and non-app choices therefore do not trigger the
            // choice-required hint.
            if (prompt.choices != null && BuildProcedureChoiceDisplayList(prompt.choices, null).Count > 0)
            {
                lines.Add(string.Empty);
                lines.Add(TextProcedureChoiceRequired());
            }
            else if (ProcedurePromptNeedsFreeTextAnswer(sourceText, kind, prompt.action, prompt.choices))
            {
                lines.Add(string.Empty);
                lines.Add(TextProcedureAnswerRequired());
            }
            else if (kind == "system")
            {
                lines.Add(string.Empty);
                lines.Add(TextProcedureSystemCheckNote());
            }
            lines.Add(string.Empty);
            lines.Add(TextProcedureContinueCancelInstruction());
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Writes the untranslated prompt fields, possible results and recorded answers to the log
        /// with 1-based indexes, so the log holds the raw ECU text. Missing kind, method, action,
        /// section or text fields are logged as "instruction" or as empty values, and the choices
        /// are joined with "|".
        /// </summary>
        private void AppendCaptureProcedureSteps(SafeFunctionPlan plan)
        {
            if (!HasProcedureSteps(plan)) return;

            List<ProcedurePromptDef> prompts = ProcedurePromptsForPlan(plan);
            AppendLog("CAPTURE ORIGINAL_PROCEDURE_PROMPTS=" + prompts.Count.ToString());
            for (int i = 0; i < prompts.Count; i++)
            {
                ProcedurePromptDef prompt = prompts[i];
                string choicePart = prompt.choices != null && prompt.choices.Count > 0
                    ? " CHOICES=" + string.Join("|", prompt.choices.ToArray())
                    : string.Empty;
                AppendLog("CAPTURE ORIGINAL_PROCEDURE_PROMPT[" + (i + 1).ToString() + "] KIND=" + (prompt.kind ?? "instruction") + " METHOD=" + (prompt.method ?? string.Empty) + " ACTION=" + (prompt.action ?? string.Empty) + " SECTION=" + (prompt.section ?? string.Empty) + " TEXT=" + (prompt.text ?? string.Empty) + choicePart);
            }
            // Possible results and answers are written only when the lists exist and are not
            // empty, so no count line with zero appears.
            if (plan.ProcedurePossibleResults != null && plan.ProcedurePossibleResults.Count > 0)
            {
                AppendLog("CAPTURE PROCEDURE_POSSIBLE_RESULTS=" + plan.ProcedurePossibleResults.Count.ToString());
                for (int i = 0; i < plan.ProcedurePossibleResults.Count; i++) AppendLog("CAPTURE PROCEDURE_POSSIBLE_RESULT[" + (i + 1).ToString() + "]=" + plan.ProcedurePossibleResults[i]);
            }
            if (plan.ProcedureAnswers != null && plan.ProcedureAnswers.Count > 0)
            {
                AppendLog("CAPTURE ORIGINAL_PROCEDURE_ANSWERS=" + plan.ProcedureAnswers.Count.ToString());
                for (int i = 0; i < plan.ProcedureAnswers.Count; i++) AppendLog("CAPTURE ORIGINAL_PROCEDURE_ANSWER[" + (i + 1).ToString() + "]=" + plan.ProcedureAnswers[i]);
            }
        }

        /// <summary>
        /// Sends nothing unless simulation mode is on and the plan has procedure steps. The order
        /// is fixed: every STEP line, then every ANSWER, then every POSSIBLE_RESULT, each numbered
        /// from 1 within its own group.
        /// </summary>
        private void SendWsdc32SimulateProcedureSteps(SafeFunctionPlan plan)
        {
            if (!_wsdc32SimulateMode || !HasProcedureSteps(plan)) return;
            List<ProcedurePromptDef> prompts = ProcedurePromptsForPlan(plan);
            for (int i = 0; i < prompts.Count; i++)
            {
                ProcedurePromptDef prompt = prompts[i];
                SendWsdc32SimulateCommand("STEP " + (i + 1).ToString() + " " + (prompt.kind ?? "instruction")
                    + " METHOD=" + (prompt.method ?? string.Empty)
                    + " ACTION=" + (prompt.action ?? string.Empty)
                    + " " + (prompt.text ?? string.Empty));
            }
            // Answers include those added during the ECU menu loop, so calling this after the menu
            // replays what the operator chose.
            if (plan.ProcedureAnswers != null) for (int i = 0; i < plan.ProcedureAnswers.Count; i++) SendWsdc32SimulateCommand("ANSWER " + (i + 1).ToString() + " " + plan.ProcedureAnswers[i]);
            if (plan.ProcedurePossibleResults != null) for (int i = 0; i < plan.ProcedurePossibleResults.Count; i++) SendWsdc32SimulateCommand("POSSIBLE_RESULT " + (i + 1).ToString() + " " + plan.ProcedurePossibleResults[i]);
        }

        /// <summary>
        /// Returns a new ActuatorDef named displayName, or null for a null source. The procedure
        /// step and prompt lists are rebuilt through the Clean helpers, and every other field is
        /// assigned straight from the source. CleanProcedurePromptList is given the source's
        /// original step list, not the cleaned one.
        /// </summary>
        private static ActuatorDef DisplayActuatorCopy(ActuatorDef a, string displayName)
        {
            if (a == null) return null;
            return new ActuatorDef {
                name=displayName, id=a.id, section=a.section, type=a.type, funz=a.funz, general=a.general,
                source=a.source, locked=a.locked, status=a.status, comment=a.comment, translations=a.translations,
                outcomes=a.outcomes, tier=a.tier, safety=a.safety, grid_status=a.grid_status, module_class=a.module_class,
                selector=a.selector, item_index=a.item_index, type_byte=a.type_byte, entry_format=a.entry_format,
                execution=a.execution, procedureSteps=CleanProcedureStepList(a.procedureSteps),
                procedurePrompts=CleanProcedurePromptList(a.procedurePrompts, a.procedureSteps),
                procedureMethod=a.procedureMethod, procedureMethodSource=a.procedureMethodSource,
                procedureGroup=a.procedureGroup, procedureStepOnly=a.procedureStepOnly
            };
        }

        /// <summary>
        /// Does the same as DisplayActuatorCopy for CycleDef, and also carries over the code field.
        /// </summary>
        private static CycleDef DisplayCycleCopy(CycleDef c, string displayName)
        {
            if (c == null) return null;
            return new CycleDef {
                name=displayName, id=c.id, code=c.code, section=c.section, type=c.type, funz=c.funz, general=c.general,
                source=c.source, locked=c.locked, status=c.status, comment=c.comment, translations=c.translations,
                outcomes=c.outcomes, tier=c.tier, safety=c.safety, grid_status=c.grid_status, module_class=c.module_class,
                selector=c.selector, item_index=c.item_index, type_byte=c.type_byte, entry_format=c.entry_format,
                execution=c.execution, procedureSteps=CleanProcedureStepList(c.procedureSteps),
                procedurePrompts=CleanProcedurePromptList(c.procedurePrompts, c.procedureSteps),
                procedureMethod=c.procedureMethod, procedureMethodSource=c.procedureMethodSource,
                procedureGroup=c.procedureGroup, procedureStepOnly=c.procedureStepOnly
            };
        }

        /// <summary>
        /// The language name must match exactly, and any unlisted name gets English.
        /// </summary>
        private string TextNoProgrammingCodingMapped()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Ingen Programming/Coding-procedurer fundet for denne ECU.";
            if (lang == "Italiano") return "Nessuna procedura Programming/Coding trovata per questa ECU.";
            if (lang == "Français") return "Aucune procédure Programming/Coding trouvée pour cet ECU.";
            if (lang == "Español") return "No se encontraron procedimientos Programming/Coding para esta ECU.";
            if (lang == "Deutsch") return "Keine Programming/Coding-Prozeduren für dieses Steuergerät gefunden.";
            if (IsJapaneseLanguageName(lang)) return "このECUのプログラミング/コーディング手順が見つかりません。";
            return "No Programming/Coding procedures found for this ECU.";
        }

        /// <summary>
        /// Prompt count takes priority over step count: a plan with 4 prompts and 9 steps gives
        /// "PRO guided /  prompts: 4". A null plan, or one with neither list, gets the bare label.
        /// </summary>
        private string TextProgrammingCodingGuidedLabel(SafeFunctionPlan plan)
        {
            if (plan == null) return "PRO guided";
            if (plan.ProcedurePrompts != null && plan.ProcedurePrompts.Count > 0) return "PRO guided /  prompts: " + plan.ProcedurePrompts.Count.ToString();
            if (plan.ProcedureSteps != null && plan.ProcedureSteps.Count > 0) return "PRO guided /  steps: " + plan.ProcedureSteps.Count.ToString();
            return "PRO guided";
        }
    }
}
