/*
 * Turns raw procedure data into display-ready titles, steps and prompts, and sorts each prompt
 * into system, instruction, status, configuration or answer using keyword predicates over its
 * lowercased text. Raw choices go two ways: true operator answers remain as choices, while
 * read-back and outcome tokens are written into the prompt comment behind
 * ProcedureReferenceValuesCommentPrefix. That block is decoded again later to build
 * possible-result lists and editable page values. Each predicate repeats the same cleanup
 * (CleanText, quote and whitespace trimming, lowercasing, whitespace collapse), so each can take
 * raw text on its own. Duplicates are found on the Normalize form compared case-insensitively, and
 * the first occurrence keeps its cleaned original text.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The steps run in a fixed order. Hex code pairs are stripped first so the all-uppercase
        /// test judges only the label. Banned words are removed before whitespace is collapsed so
        /// their gaps close. Acronym rules run after SmartTitle, so any casing it leaves on those
        /// words is forced back to capitals.
        /// </summary>
        private static string CleanFunctionDisplayTitle(string value)
        {
            // Quotes are trimmed between two whitespace trims, so ' "Title" ' loses both the outer
            // spaces and the quotes.
            string t = CleanText(value).Trim().Trim('"', '\'').Trim();
            // Input that is blank or only quotes returns empty before any pattern runs. The hex
            // pattern removes at most four leading pairs, each followed by whitespace, so '01 02
            // 03 04 05 Test' keeps '05 Test'.
            if (string.IsNullOrWhiteSpace(t)) return string.Empty;

            // Duplicated wrapper/message code at the start, e.g. "42 00 SHAKER TEST".
            t = System.Text.RegularExpressions.Regex.Replace(t, @"^(?:[0-9A-Fa-f]{2}\s+){1,4}", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();

            // The words cancel/cancelling imply hidden cancellation behaviour and
            // must not appear in the card title itself.
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\b(cancelling|canceling|cancellation|cancelation)\b", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Collapsing whitespace closes the gaps left by removed words: 'SHAKER TEST
            // CANCELLING' becomes 'SHAKER TEST ' and then 'SHAKER TEST'. Only the four listed
            // spellings are removed; the bare word 'cancel' stays.
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\s+", " ").Trim();

            // Title-case uppercase wrapper labels without disturbing mixed text.
            if (t.Length > 2 && t == t.ToUpperInvariant()) t = SmartTitle(t);
            // Only titles longer than two characters with no lowercase letters go through
            // SmartTitle. These whole-word, case-insensitive replacements act on every title, so
            // 'ecu' and 'Ecu' both come out as 'ECU' in mixed text too.
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\bIso\b", "ISO", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\bEcu\b", "ECU", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\bCan\b", "CAN", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\bAbs\b", "ABS", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            t = System.Text.RegularExpressions.Regex.Replace(t, @"\bAsr\b", "ASR", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The optional whitespace after the dot means 'Warn.Lights' and 'WARN. LIGHTS' both
            // become 'Warning Lights'.
            t = System.Text.RegularExpressions.Regex.Replace(t, @"Warn\.\s*Lights", "Warning Lights", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return t;
        }

        /// <summary>
        /// Keeps steps in input order, dropping blank rows and later repeats.
        /// </summary>
        private static List<string> CleanProcedureStepList(IEnumerable<string> input)
        {
            var output = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // A null sequence yields an empty list, never null, so callers can iterate the result
            // directly.
            if (input == null) return output;

            foreach (string raw in input)
            {
                string clean = CleanText(raw).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(clean)) continue;
                // App v26: only remove duplicated task rows.
                string norm = Normalize(clean);
                // The Normalize form is only the duplicate key; the cleaned text is what gets
                // stored. A row whose key comes out blank is skipped even when its cleaned text
                // was not blank.
                if (string.IsNullOrWhiteSpace(norm) || seen.Contains(norm)) continue;
                seen.Add(norm);
                output.Add(clean);
            }

            return output;
        }

        /// <summary>
        /// Uses the same first-wins dedupe as the step list. Internal tester check names are
        /// dropped before the duplicate test, so they never reach a results list, even though
        /// LooksLikeProcedureOutcomeText counts them as outcomes.
        /// </summary>
        private static List<string> CleanProcedureResultList(IEnumerable<string> input)
        {
            var output = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (input == null) return output;

            foreach (string raw in input)
            {
                string clean = CleanText(raw).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(clean)) continue;
                if (IsInternalTesterCheckName(clean)) continue;
                string norm = Normalize(clean);
                if (string.IsNullOrWhiteSpace(norm) || seen.Contains(norm)) continue;
                seen.Add(norm);
                output.Add(clean);
            }

            return output;
        }

        /// <summary>
        /// Takes outcome candidates from three places in each prompt: the prompt text, the values
        /// encoded in its comment, and raw choices that are outcome or reference tokens. Gathering
        /// does no filtering of its own. The final CleanProcedureResultList call removes blanks,
        /// internal check names and repeats, keeping the order of first appearance.
        /// </summary>
        private static List<string> ProcedurePossibleResultsFromPrompts(IEnumerable<ProcedurePromptDef> prompts)
        {
            // "Possible results" are outcome texts only. Internal checker names and
            // reference-read values remain in the cycle tree/log, but they are not
            // normal operator options and must not appear as answer buttons.
            var output = new List<string>();
            if (prompts == null) return output;
            foreach (ProcedurePromptDef prompt in prompts)
            {
                if (prompt == null) continue;
                string text = CleanText(prompt.text).Trim();
                if (string.IsNullOrWhiteSpace(text)) continue;
                // Procedure App v26 keeps task-name/menu rows visible, but does not
                // treat them as tester outcomes unless they are real outcome text.
                string pkind = CleanText(prompt.kind).Trim().ToLowerInvariant();
                // Prompt text counts only if it reads as an outcome, is flagged resultOnly, or has
                // kind 'status', so instruction text such as 'Turn the key' is skipped. Values
                // decoded from the comment are appended whatever the prompt's kind.
                if (LooksLikeProcedureOutcomeText(text) || prompt.resultOnly || pkind == "status") output.Add(text);
                output.AddRange(ProcedureReferenceValuesFromPrompt(prompt));
                if (prompt.choices != null)
                {
                    foreach (string c in prompt.choices)
                    {
                        // Plain operator answers such as 'Yes' fail both tests and are left out,
                        // so only read-back or outcome choices join the results.
                        if (LooksLikeProcedureOutcomeText(c) || IsProcedureReferenceValueToken(c)) output.Add(c);
                    }
                }
            }
            return CleanProcedureResultList(output);
        }

        /// <summary>
        /// Merges results into the plan's list without reordering existing entries. The seen set is
        /// seeded from what is already there, so a second call with the same results adds nothing.
        /// A null plan or null results does nothing, and a missing list is created first.
        /// </summary>
        private static void AddProcedurePossibleResults(SafeFunctionPlan plan, IEnumerable<string> results)
        {
            if (plan == null || results == null) return;
            if (plan.ProcedurePossibleResults == null) plan.ProcedurePossibleResults = new List<string>();
            var seen = new HashSet<string>(plan.ProcedurePossibleResults.Select(x => Normalize(x)), StringComparer.OrdinalIgnoreCase);
            foreach (string raw in results)
            {
                string clean = CleanText(raw).Trim();
                string norm = Normalize(clean);
                // Blank text, blank keys and repeats are skipped before the internal-name check.
                // With existing ['Test positive'] and input ['Test positive', 'Wrong ECU check',
                // 'ECU not configured'], only 'ECU not configured' is appended.
                if (string.IsNullOrWhiteSpace(clean) || string.IsNullOrWhiteSpace(norm) || seen.Contains(norm)) continue;
                if (IsInternalTesterCheckName(clean)) continue;
                seen.Add(norm);
                plan.ProcedurePossibleResults.Add(clean);
            }
        }


        /// <summary>
        /// Rebuilds every prompt as a new ProcedurePromptDef instead of editing the input. Kind is
        /// derived first, and method, action and free-text need all take that kind as input, so
        /// this call order matters. Fallback steps are used only when no prompt survives, including
        /// when every supplied prompt was null, blank or a duplicate.
        /// </summary>
        private static List<ProcedurePromptDef> CleanProcedurePromptList(IEnumerable<ProcedurePromptDef> prompts, IEnumerable<string> fallbackSteps)
        {
            var raw = new List<ProcedurePromptDef>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (prompts != null)
            {
                foreach (ProcedurePromptDef p in prompts)
                {
                    if (p == null) continue;
                    string text = CleanText(p.text).Trim().Trim('"', '\'').Trim();
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    // App v30 keeps task-name rows visible. Reference values are still
                    // stored for the trace, but they must not become DDT replay answers.
                    List<string> referenceValues = ProcedureReferenceValuesFromChoices(p.choices);
                    // Reference values are taken from the raw choices before cleaning, because
                    // CleanProcedureChoiceList rejects reference and outcome tokens. Without this
                    // step, values such as 'Serial code' would be lost rather than kept in the
                    // comment.
                    List<string> cleanChoices = CleanProcedureChoiceList(p.choices);
                    string referenceComment = BuildProcedureReferenceValuesComment(referenceValues);
                    string srcKind = CleanText(p.kind).Trim().ToLowerInvariant();
                    // NormalizeProcedurePromptKind consults the source kind only as a last resort.
                    // Its text rules and the presence of cleaned choices both take priority.
                    string kind = NormalizeProcedurePromptKind(text, srcKind, cleanChoices);
                    string method = ProcedurePromptMethod(kind, cleanChoices);
                    string srcAction = CleanText(p.action).Trim();
                    string action = NormalizeProcedurePromptAction(kind, cleanChoices, text, srcAction);
            // Free-text need is worked out after action because it takes the normalized kind and
            // action as inputs.
            bool freeText = ProcedurePromptNeedsFreeTextAnswer(text, kind, action, cleanChoices);
            // Status and system prompts are always result-only, which stops them from requiring an
            // answer below whatever their choices.
            bool resultOnly = p.resultOnly || kind == "status" || kind == "system";
                    // The duplicate key covers text, kind, method, action and every cleaned
                    // choice. Two prompts with the same text but different choices are both kept;
                    // only an exact repeat is dropped.
                    string k = Normalize(text + "|" + kind + "|" + method + "|" + action + "|" + string.Join("|", cleanChoices.ToArray()));
                    if (string.IsNullOrWhiteSpace(k) || seen.Contains(k)) continue;
                    seen.Add(k);

                    // requiresConfirmation is always true. requiresAnswer needs at least one
                    // cleaned choice or a free-text need, and a prompt that is not result-only.
                    // For example, 'Brake test positive' with choices ['Yes','No'] is classified
                    // as status, so requiresAnswer is false.
                    raw.Add(new ProcedurePromptDef
                    {
                        text = text,
                        kind = kind,
                        source = string.IsNullOrWhiteSpace(p.source) ? "procedure" : CleanText(p.source).Trim(),
                        method = method,
                        action = action,
                        section = CleanText(p.section).Trim(),
                        selector = CleanText(p.selector).Trim(),
                        item_index = CleanText(p.item_index).Trim(),
                        type_byte = CleanText(p.type_byte).Trim(),
                        entry_format = CleanText(p.entry_format).Trim(),
                        requiresConfirmation = true,
                        requiresAnswer = (cleanChoices.Count > 0 || freeText) && !resultOnly,
                        resultOnly = resultOnly,
                        choices = cleanChoices,
                        comment = MergeProcedurePromptComment(CleanText(p.comment).Trim(), referenceComment)
                    });
                }
            }

            // Fallback rows have no choices, so only free-text wording can make them require an
            // answer. With an empty source kind, a step that matches no text rule becomes
            // 'instruction'. CleanProcedureStepList has already removed repeated steps.
            if (raw.Count == 0)
            {
                foreach (string p in CleanProcedureStepList(fallbackSteps))
                {
                    var choices = new List<string>();
                    string kind = NormalizeProcedurePromptKind(p, string.Empty, choices);
                    string action = NormalizeProcedurePromptAction(kind, choices, p, string.Empty);
            bool freeText = ProcedurePromptNeedsFreeTextAnswer(p, kind, action, choices);
            bool resultOnly = kind == "status" || kind == "system";
                    raw.Add(new ProcedurePromptDef
                    {
                        text = p,
                        kind = kind,
                        source = "procedure",
                        method = ProcedurePromptMethod(kind, choices),
                        action = action,
                        requiresConfirmation = true,
                        requiresAnswer = freeText && !resultOnly,
                        resultOnly = resultOnly,
                        choices = choices,
                        comment = "Generated from procedure step text."
                    });
                }
            }

            return raw;
        }

        /// <summary>
        /// Tokens are filtered through IsRealProcedureAppChoice before the duplicate check, so a
        /// rejected token never takes up a key. The output keeps the first cleaned spelling in
        /// input order.
        /// </summary>
        private static List<string> CleanProcedureChoiceList(IEnumerable<string> input)
        {
            // Procedure App v32: keep only true app-answer choices.
            // DDT requested/predicted values such as KM/M, license plate number,
            // progressive number, odometer readings, MIL values are display-only
            // unless the instruction really requires free text. Reference values
            // stay in ECU_VALUES=... comments/side info.
            var output = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (input == null) return output;
            foreach (string raw in input)
            {
                string clean = CleanText(raw).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(clean)) continue;
                if (!IsRealProcedureAppChoice(clean)) continue;
                string norm = Normalize(clean);
                if (string.IsNullOrWhiteSpace(norm) || seen.Contains(norm)) continue;
                seen.Add(norm);
                output.Add(clean);
            }
            return output;
        }

        /// <summary>
        /// Tests run in priority order and the first decisive one wins. Save confirmations are
        /// accepted outright. Next, UI words, internal names, outcome texts and reference values
        /// are rejected, then overly long text. After that come known menu options, fixed answer
        /// sets, relay and switch actions, and finally any short plain label.
        /// </summary>
        private static bool IsRealProcedureAppChoice(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(t)) return false;
            // Procedure App v35: save/write confirmation is an action prompt,
            // not display-only reference Data. This prevents prompts such as
            // "Starting with KM ... license plate ..." from disappearing while
            // still keeping the real answer in the same prompt.
            if (IsProcedureSaveConfirmationToken(t)) return true;
            // The outcome test needs a leading space before suffixes such as ' ok', so bare 'ok',
            // 'passed' or 'failed' are not rejected here and reach the fixed answer list below.
            if (IsNonAnswerUiToken(t) || IsInternalTesterCheckName(t) || LooksLikeProcedureOutcomeText(t) || IsProcedureReferenceValueToken(t)) return false;

            // Collapsing whitespace lets the exact comparisons below match values like 'not
            // centered' that have extra spaces.
            string l = Regex.Replace(t.ToLowerInvariant(), @"\s+", " ").Trim();
            // Text over 90 characters is rejected unless it mentions activate, and that substring
            // also covers 'deactivate'. This lets long relay action labels through.
            if (l.Length > 90 && !l.Contains("activate") && !l.Contains("deactivate")) return false;

            // DDT ECU page/action options, not read-back/configuration values.
            if (IsProcedureMenuOptionToken(t)) return true;

            // Common real two-state / multi-state answers.
            if (Regex.IsMatch(l, @"^(yes|no|ok|nok|ko|passed|failed)$")) return true;
            // Accepts a single gear selector letter or a digit from 1 to 6, such as 'D' or '3'.
            // Other single characters such as '7' fall through to the short-label rule and are
            // accepted there.
            if (Regex.IsMatch(l, @"^(p|r|n|d|1|2|3|4|5|6)$")) return true;
            if (l == "centered" || l == "not centered") return true;
            if (l == "left" || l == "right" || l == "left hand" || l == "right hand" || l == "lh" || l == "rh") return true;
            if (l == "present" || l == "absent" || l == "installed" || l == "not installed") return true;
            if (l == "activated" || l == "not activated" || l == "active" || l == "not active") return true;
            if (l == "on" || l == "off" || l == "open" || l == "closed" || l == "close") return true;
            if (l == "new" || l == "list" || l == "next" || l == "previous") return true;
            if (l == "catalytic" || l == "non catalytic" || l == "unleaded fuel" || l == "leaded fuel") return true;

            // Actuator/action controls from ECU pages.
            if (l.Contains("activate relay") || l.Contains("deactivate relay") || l.Contains("dactivate relay")) return true;
            // Relay and switch actions are accepted at any length within the 90-character limit
            // above, such as 'Switch on the rear fog lamp'.
            if (l.Contains("switch on") || l.Contains("switch off")) return true;

            // Generic compact action buttons. This keeps actual actuator names,
            // but avoids long DDT/read-back/parameter sentences.
            if (l.Length <= 45 && !l.Contains(":") && !l.Contains("%d") && !l.Contains("stored") && !l.Contains("response")) return true;

            // Text that no rule above accepted ends here. 'Rear wiper motor' (16 characters) is
            // accepted by the short-label rule, while 'Value: %d km' is refused because of its
            // colon, and a 60-character read-back sentence is too long for that rule.
            return false;
        }

        /// <summary>
        /// Page navigation words and page names are matched exactly after lowercasing and
        /// whitespace collapse. History, service intervention, statistical and instrument panel
        /// pages are matched as substrings, so 'Read historical data page 2' also counts.
        /// </summary>
        private static bool IsProcedureMenuOptionToken(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(t)) return false;
            string l = Regex.Replace(t.ToLowerInvariant(), @"\s+", " ").Trim();
            if (l == "exit" || l == "change" || l == "save") return true;
            if (l == "configuration" || l == "programming" || l == "programming mode" || l == "error check" || l == "iso code check") return true;
            if (l == "reset initial settings" || l == "set programming mode" || l == "delete data" || l == "programming mode setting") return true;
            if (l == "dashboard ecu configuration" || l == "automatic dashboard diagnosis") return true;
            // App v45: Historical Data / Service Intervention / statistical pages
            // contain page menu rows and value labels from DDT libdialogln calls.
            // These are legitimate DDT actions.
            if (l.Contains("historical data") || l.Contains("historic data") || l.Contains("history data") || l.Contains("historical records")) return true;
            if (l.Contains("service intervention") || l.Contains("car service intervention") || l.Contains("vehicle intervention") || l.Contains("statistical data")) return true;
            if (l == "read odometer settings" || l == "set odometer to zero" || l == "do not set odometer to zero") return true;
            if (l.Contains("faulty instrument panel") || l.Contains("new instrument panel") || l.Contains("connect the new instrument panel")) return true;
            if (l == "memory check") return true;
            return false;
        }

        /// <summary>
        /// Needs both 'are you sure' and one of save, write, delete or reset anywhere in the text.
        /// 'Are you sure you want to delete data?' is true; 'Are you sure?' is false. Because this
        /// is substring matching, 'rewrite' or 'resetting' also satisfy the second part.
        /// </summary>
        private static bool IsProcedureSaveConfirmationToken(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(t)) return false;
            string l = Regex.Replace(t.ToLowerInvariant(), @"\s+", " ").Trim();
            return l.Contains("are you sure") && (l.Contains("save") || l.Contains("write") || l.Contains("delete") || l.Contains("reset"));
        }

        /// <summary>
        /// Accepts 'exit' alone or any text starting with 'exit -', such as 'Exit - leave ECU
        /// page'. 'Exit page' and 'exit-page' lack the spaced hyphen and do not match.
        /// </summary>
        private static bool IsProcedureExitMenuOption(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(t)) return false;
            string l = Regex.Replace(t.ToLowerInvariant(), @"\s+", " ").Trim();
            return l == "exit" || l == "exit - leave ecu page" || l.StartsWith("exit -");
        }

        /// <summary>
        /// Has the same shape as the exit test: 'change' alone or a 'change -' prefix. 'Change -
        /// odometer' matches, but 'Changed' does not.
        /// </summary>
        private static bool IsProcedureChangeMenuOption(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(t)) return false;
            string l = Regex.Replace(t.ToLowerInvariant(), @"\s+", " ").Trim();
            return l == "change" || l.StartsWith("change -");
        }

        /// <summary>
        /// Accepts 'save' alone or a 'save -' prefix. 'Save data' has no spaced hyphen, so it is
        /// not a save menu option here.
        /// </summary>
        private static bool IsProcedureSaveMenuOption(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(t)) return false;
            string l = Regex.Replace(t.ToLowerInvariant(), @"\s+", " ").Trim();
            return l == "save" || l.StartsWith("save -");
        }

        /// <summary>
        /// Decides which reference values count as editable page fields. Rejections come first, so
        /// 'Error in dashboard response' is never promoted. Fixed field labels are accepted next,
        /// followed by rows that mention current value, configuration, coding or setting.
        /// </summary>
        private static bool IsEditableEcuPageValueToken(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(t)) return false;
            string l = Regex.Replace(t.ToLowerInvariant(), @"\s+", " ").Trim();

            if (IsProcedureSaveConfirmationToken(t)) return false;

            // App v44: generic telemetry/status/logging strings are not
            // editable dashboard fields.  Keep live/Data Write/read-back values
            // visible, but never promote status/error rows as writable state.
            if (l.StartsWith("data write") || l.Contains("nbytes stored") || l.Contains("bytes stored")) return false;
            if (l.Contains("dashboard response") || l.Contains("error in dashboard response")) return false;
            // The nested condition rejects only error rows that also mention response, dashboard,
            // ECU or memory. Other rows starting with 'error' fall through to the label checks,
            // which they only pass if they contain one of the accepted words.
            if (l.StartsWith("error") || l.Contains(" error")) if (l.Contains("response") || l.Contains("dashboard") || l.Contains("ecu") || l.Contains("memory")) return false;
            if (l.Contains("correctly set") || l.Contains("value detected") || l.Contains("value not reached")) return false;

            // ECU / Dashboard Configuration editable or display-required rows.
            if (l == "serial code" || l == "production date" || l == "guarantee starting date" || l == "guarantee date") return true;
            if (l == "progressive intervention number" || l == "name of client" || l == "name of dealer" || l == "defective part" || l == "failure code") return true;
            if (l == "license plate number" || l == "assembly number" || l == "km / m" || l == "spare part code" || l == "notes") return true;
            if (l == "work order starting date" || l == "work order ending date") return true;
            // Substring matching accepts any row with these words, such as 'Current value: 12' or
            // 'Market setting'.
            if (l.Contains("current value") || l.Contains("configuration") || l.Contains("coding") || l.Contains("setting")) return true;
            return false;
        }

        /// <summary>
        /// Reads values from the prompt's encoded comment, not its choices, so it sees only what
        /// CleanProcedurePromptList stored through BuildProcedureReferenceValuesComment. Values are
        /// narrowed to editable ones and deduplicated on the Normalize key, first one wins.
        /// </summary>
        private static List<string> EditableEcuPageValuesFromPrompt(ProcedurePromptDef prompt)
        {
            var all = ProcedureReferenceValuesFromPrompt(prompt);
            var output = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in all)
            {
                string clean = CleanText(raw).Trim();
                if (string.IsNullOrWhiteSpace(clean)) continue;
                if (!IsEditableEcuPageValueToken(clean)) continue;
                string norm = Normalize(clean);
                if (string.IsNullOrWhiteSpace(norm) || seen.Contains(norm)) continue;
                seen.Add(norm);
                output.Add(clean);
            }
            return output;
        }

        /// <summary>
        /// Marks read-back field labels, write and log lines, response errors and configured states
        /// as reference values. Its fixed label list matches the editable list above, so each fixed
        /// label is both a reference value and editable. The status rows here are reference values
        /// but never editable.
        /// </summary>
        private static bool IsProcedureReferenceValueToken(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(t)) return false;
            string l = Regex.Replace(t.ToLowerInvariant(), @"\s+", " ").Trim();

            // ECU/Dashboard Configuration Page read-back and configuration values.
            // These are not replay answers; they must stay as ECU_VALUES reference objects.
            if (l == "serial code" || l == "production date" || l == "guarantee starting date" || l == "guarantee date") return true;
            if (l == "progressive intervention number" || l == "name of client" || l == "name of dealer" || l == "defective part" || l == "failure code") return true;
            if (l == "license plate number" || l == "assembly number" || l == "km / m" || l == "spare part code" || l == "notes") return true;
            if (l == "work order starting date" || l == "work order ending date") return true;
            if (l.StartsWith("data write") || l.Contains("nbytes stored") || l.Contains("bytes stored")) return true;
            if (l.Contains("dashboard response") || l.Contains("error in dashboard response")) return true;
            if (l.Contains("odometer has been correctly set") || l.Contains("correctly set to zero")) return true;
            if (l.Contains("current value") || l.Contains("value detected") || l.Contains("value not reached")) return true;
            // Configuration text counts only together with current, read or stored.
            // 'Configuration' alone is not a reference value, but 'Current configuration' is.
            if (l.Contains("configuration")) if (l.Contains("current") || l.Contains("read") || l.Contains("stored")) return true;
            if (l.StartsWith("error") || l.Contains(" error")) if (l.Contains("response") || l.Contains("dashboard") || l.Contains("ecu") || l.Contains("memory")) return true;
            // The 'configured' substring also covers 'not configured' and 'ECU configured', which
            // LooksLikeProcedureOutcomeText treats as outcomes too.
            if (l.Contains("no errors") || l.Contains("not configured") || l.Contains("configured")) return true;
            return false;
        }

        /// <summary>
        /// Keeps the choices that are reference values or outcome text, which are the ones
        /// IsRealProcedureAppChoice rejects unless they are save confirmations. The result feeds
        /// BuildProcedureReferenceValuesComment.
        /// </summary>
        private static List<string> ProcedureReferenceValuesFromChoices(IEnumerable<string> input)
        {
            var output = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (input == null) return output;
            foreach (string raw in input)
            {
                string clean = CleanText(raw).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(clean)) continue;
                if (!IsProcedureReferenceValueToken(clean) && !LooksLikeProcedureOutcomeText(clean)) continue;
                string norm = Normalize(clean);
                if (string.IsNullOrWhiteSpace(norm) || seen.Contains(norm)) continue;
                seen.Add(norm);
                output.Add(clean);
            }
            return output;
        }

        /// <summary>
        /// Encodes values as the prefix followed by the values joined with ' | ', after trimming,
        /// dropping blanks and removing case-insensitive repeats. ['Serial code', 'serial code',
        /// 'Notes'] becomes the prefix plus 'Serial code | Notes'. No values gives an empty string,
        /// which the merge step treats as nothing to add.
        /// </summary>
        private static string BuildProcedureReferenceValuesComment(IEnumerable<string> values)
        {
            if (values == null) return string.Empty;
            var clean = values.Select(x => CleanText(x).Trim()).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (clean.Count == 0) return string.Empty;
            return ProcedureReferenceValuesCommentPrefix + string.Join(" | ", clean.ToArray());
        }

        /// <summary>
        /// Appends the reference block after ' ; ', which is the separator
        /// ProcedureReferenceValuesFromPrompt cuts at. If the comment already contains a prefix
        /// block, it is returned unchanged and the new block is dropped, so a comment never holds
        /// two blocks. 'Check lamp' plus a block gives 'Check lamp ; ' followed by that block.
        /// </summary>
        private static string MergeProcedurePromptComment(string comment, string referenceComment)
        {
            comment = CleanText(comment).Trim();
            referenceComment = CleanText(referenceComment).Trim();
            if (string.IsNullOrWhiteSpace(referenceComment)) return comment;
            if (string.IsNullOrWhiteSpace(comment)) return referenceComment;
            if (comment.IndexOf(ProcedureReferenceValuesCommentPrefix, StringComparison.OrdinalIgnoreCase) >= 0) return comment;
            return comment + " ; " + referenceComment;
        }

        /// <summary>
        /// Decodes the block written by BuildProcedureReferenceValuesComment. Only the first prefix
        /// occurrence is read, anything after the next ' ; ' is cut off, and the rest is split on
        /// '|' and trimmed. 'Check lamp ; ' plus the prefix and 'A | B' yields ['A', 'B']. Values
        /// therefore round-trip intact only if they contain neither '|' nor ' ; '.
        /// </summary>
        private static List<string> ProcedureReferenceValuesFromPrompt(ProcedurePromptDef prompt)
        {
            var output = new List<string>();
            if (prompt == null) return output;
            string comment = CleanText(prompt.comment).Trim();
            int idx = comment.IndexOf(ProcedureReferenceValuesCommentPrefix, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return output;
            string encoded = comment.Substring(idx + ProcedureReferenceValuesCommentPrefix.Length);
            int cut = encoded.IndexOf(" ; ", StringComparison.Ordinal);
            if (cut >= 0) encoded = encoded.Substring(0, cut);
            string[] parts = encoded.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string v = CleanText(part).Trim();
                // Repeats are dropped case-insensitively by a linear search, keeping the first
                // spelling.
                if (!string.IsNullOrWhiteSpace(v) && !output.Contains(v, StringComparer.OrdinalIgnoreCase)) output.Add(v);
            }
            return output;
        }

        /// <summary>
        /// Reads the prompt's current choices. After CleanProcedurePromptList, save confirmations
        /// are still among them because IsRealProcedureAppChoice accepts them first.
        /// Case-insensitive repeats are kept once.
        /// </summary>
        private static List<string> ProcedureSaveConfirmationsFromPrompt(ProcedurePromptDef prompt)
        {
            var output = new List<string>();
            if (prompt == null || prompt.choices == null) return output;
            foreach (string raw in prompt.choices)
            {
                string clean = CleanText(raw).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(clean)) continue;
                if (IsProcedureSaveConfirmationToken(clean) && !output.Contains(clean, StringComparer.OrdinalIgnoreCase)) output.Add(clean);
            }
            return output;
        }

        /// <summary>
        /// Matches substrings in the lowercased, whitespace-collapsed text, so 'Wrong code entered'
        /// and 'ISO code check result' also count. Spellings with and without a space after
        /// 'commun.' are both listed because the collapse only merges spaces and never inserts one.
        /// </summary>
        private static bool IsInternalTesterCheckName(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(t)) return false;
            t = Regex.Replace(t, @"\s+", " ");
            // Cluster internal checker names seen in Appendices.
            return t.Contains("tester commun.inter")
                || t.Contains("tester commun. inter")
                || t.Contains("tester communication inter")
                || t.Contains("ecu commun.inter")
                || t.Contains("ecu commun. inter")
                || t.Contains("ecu communication inter")
                || t.Contains("wrong ecu check")
                || t.Contains("wrong code")
                || t.Contains("iso code check");
        }

        /// <summary>
        /// Unlike the other predicates, blank input returns true, so an empty token counts as a
        /// non-answer. Otherwise it matches a fixed set of navigation and table-header words
        /// exactly, plus anything that begins with 'press enter' or 'press any'.
        /// </summary>
        private static bool IsNonAnswerUiToken(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(t)) return true;
            t = Regex.Replace(t, @"\s+", " ");
            if (t == "continue" || t == "cancel" || t == "previous" || t == "prev" || t == "next" || t == "press enter" || t == "press enter to continue" || t == "press any key" || t == "press a key" || t == "skip parameter" || t == "exit cycle" || t == "update" || t == "help" || t == "print" || t == "step" || t == "test" || t == "operator" || t == "requested" || t == "read" || t == "value requested" || t == "value read" || t == "cycle" || t == "cycle steps" || t == "requested value" || t == "result value" || t == "detected result" || t == "signature" || t == "skipped") return true;
            return t.StartsWith("press enter") || t.StartsWith("press any");
        }

        /// <summary>
        /// Internal check names count as outcomes here, so callers that must exclude them test
        /// IsInternalTesterCheckName separately. The suffix checks need a leading space: 'Brake
        /// test OK' matches, but a bare 'OK' does not.
        /// </summary>
        private static bool LooksLikeProcedureOutcomeText(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(t)) return false;
            string l = Regex.Replace(t.ToLowerInvariant(), @"\s+", " ");

            // Internal checker states/messages are never user answers.
            if (IsInternalTesterCheckName(l)) return true;

            // Explicit positive/negative wording when present.
            if (l.Contains("test positive") || l.Contains("test negative") || l.Contains("positive test") || l.Contains("negative test")) return true;
            if (l.Contains("shift test positive") || l.Contains("shift test negative")) return true;
            if (l.Contains("positive result") || l.Contains("negative result") || l.Contains("result ok") || l.Contains("result nok")) return true;
            // 'no errors' and the configured states match anywhere in the text, such as
            // 'Dashboard: no errors'.
            if (l.Contains("ecu configured") || l.Contains("ecu configurated") || l.Contains("ecu not configured") || l.Contains("ecu not configurated") || l.Contains("no errors")) return true;

            // DDT messages often end with just " positive" / " negative".
            if (l.EndsWith(" positive") || l.EndsWith(" negative")) return true;
            if (l.EndsWith(" ok") || l.EndsWith(" ko") || l.EndsWith(" passed") || l.EndsWith(" failed")) return true;

            return false;
        }

        /// <summary>
        /// Matches an action verb at the very start, such as 'Set the selector lever to P' through
        /// 'set ', or a control phrase anywhere, such as 'Hold the brake pedal'. The 'wait' prefix
        /// has no trailing space, so 'waiting' also matches.
        /// </summary>
        private static bool LooksLikeOperatorInstructionText(string raw)
        {
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(t)) return false;
            t = Regex.Replace(t, @"\s+", " ");

            string[] starts = new string[] {
                "turn ", "switch ", "press ", "release ", "step on ", "depress ", "center ", "centre ",
                "put ", "set ", "move ", "position ", "keep ", "wait", "connect ", "disconnect ",
                "start ", "stop ", "insert key", "remove key", "engage ", "disengage ", "select gear"
            };
            foreach (string s in starts) if (t.StartsWith(s)) return true;

            string[] contains = new string[] {
                "turn the key", "key in off", "key in on", "ignition off", "ignition on",
                "center the wheels", "centre the wheels", "press the pedal", "release the pedal",
                "brake pedal", "gas pedal", "accelerator pedal", "clutch pedal", "steering wheel",
                "gear lever", "selector lever", "foot brake"
            };
            foreach (string s in contains) if (t.Contains(s)) return true;

            return false;
        }

        /// <summary>
        /// A prompt that names a run command, an ECU, actuator or configuration command, or
        /// contains 'not a manual option list' counts as one command. 'Run the relay command'
        /// matches even though 'run the' and 'command' sit apart.
        /// </summary>
        private static bool LooksLikeSingleEcuCommandPrompt(string raw)
        {
            string l = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(l)) return false;
            l = Regex.Replace(l, @"\s+", " ");
            // App v27: DDT εντολής ECU / Run command / actuator / configuration command
            // is not a multi-choice question. It is one action plus one returned answer.
            if (l.Contains("run the") && l.Contains("command")) return true;
            if (l.Contains("ecu command") || l.Contains("actuator command") || l.Contains("relay actuator command") || l.Contains("configuration command")) return true;
            if (l.Contains("not a manual option list")) return true;
            return false;
        }

        /// <summary>
        /// Instructions and internal names are excluded first, so 'Insert key and enter code' stays
        /// an instruction. After that, a known input phrase anywhere, or an input verb at the start
        /// together with a value word, decides the result. 'Enter the battery voltage' passes
        /// through 'enter ' and 'voltage'; 'Enter the workshop' does not. Inner whitespace is not
        /// collapsed, so phrases only match with single spaces.
        /// </summary>
        private static bool LooksLikeRealFreeTextAnswerPrompt(string raw)
        {
            string l = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(l)) return false;

            // App v27: never turn an instruction sentence into a value-input prompt.
            // Example: "Press the steering wheel until the steering is not centered"
            // is an operator action, not a text answer.
            if (LooksLikeOperatorInstructionText(l)) return false;
            if (IsInternalTesterCheckName(l)) return false;

            string[] inputTokens = new string[] {
                "enter value", "enter the value", "insert value", "input value", "type value",
                "write value", "enter code", "insert code", "input code", "type code",
                "enter number", "input number", "enter voltage", "enter pressure",
                "enter temperature", "enter current", "enter resistance", "enter mileage",
                "enter km", "enter rpm", "enter speed", "measured value", "numeric value"
            };
            foreach (string s in inputTokens) if (l.Contains(s)) return true;

            if (l.StartsWith("enter ") || l.StartsWith("input ") || l.StartsWith("insert ") ||
                l.StartsWith("type ") || l.StartsWith("write ")) {
                if (l.Contains("value") || l.Contains("code") || l.Contains("number") ||
                    l.Contains("voltage") || l.Contains("level") || l.Contains("condition")) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns one of system, instruction, status, configuration or answer, and the first
        /// matching rule wins. Text rules come before the supplied choices, the choices come before
        /// keyword rules, and the raw kind is consulted only at the end. Callers pass already
        /// cleaned choices, so an empty list means no real operator answer survived.
        /// </summary>
        private static string NormalizeProcedurePromptKind(string text, string rawKind, List<string> choices)
        {
            string tl = CleanText(text).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            string rk = CleanText(rawKind).Trim().ToLowerInvariant();

            // Internal tester checks and response states must never be shown as
            // operator inputs or user questions, even if raw XML had kind=choice.
            if (IsInternalTesterCheckName(tl)) return "system";
            // 'Run the relay actuator command' with choices ['Yes','No'] still returns
            // instruction, because this test comes before the choice branch.
            if (LooksLikeSingleEcuCommandPrompt(tl)) return "instruction";
            // Outcome text such as 'Brake test positive' becomes status even when choices exist.
            if (LooksLikeProcedureOutcomeText(tl)) return "status";

            // If the DDT supplied choices, the exact app buttons are the normal
            // field action. Configuration is only used when the raw label says
            // settings/configuration/coding/market.
            if (choices != null && choices.Count > 0)
            {
                if (tl.Contains("configuration") || tl.Contains("configure") || tl.Contains("setting") ||
                    tl.Contains("market") || tl.Contains("coding") || tl.Contains("configurazione") || tl.Contains("konfiguration"))
                    return "configuration";
                // With choices, 'Select market' with ['Europe','UK'] gives configuration, while
                // 'Is the lamp on?' with ['Yes','No'] gives answer.
                return "answer";
            }

            // Without DDT choices, only promote real answer wording. Instructions
            // stay tasks; do not convert ordinary actions into questions.
            if (LooksLikeOperatorInstructionText(tl)) return "instruction";
            // A free-text prompt that mentions configuration, configure, setting or coding becomes
            // configuration; any other becomes answer. 'Enter configuration code' passes through
            // 'enter ' and 'code', then becomes configuration.
            if (LooksLikeRealFreeTextAnswerPrompt(tl))
            {
                if (!tl.Contains("configuration") && !tl.Contains("configure") && !tl.Contains("setting") && !tl.Contains("coding"))
                    return "answer";
                return "configuration";
            }

            // This keyword list is broader than the one in the choice branch, adding calibration,
            // adaptation, learning and others. 'Throttle learning' with no choices is
            // configuration.
            if (tl.Contains("configuration") || tl.Contains("configure") || tl.Contains("setting") ||
                tl.Contains("market") || tl.Contains("coding") || tl.Contains("calibration") ||
                tl.Contains("adaptation") || tl.Contains("learning") || tl.Contains("qualification") ||
                tl.Contains("memorization") || tl.Contains("customization") ||
                tl.Contains("configurazione") || tl.Contains("konfiguration"))
                return "configuration";

            // Only text that is not an instruction gets this far. 'Brake pedal pressed' already
            // returned instruction through 'brake pedal', while 'Clutch switch released' and 'Oil
            // level' become status here.
            if (tl.Contains("status") || tl.Contains("result") || tl.Contains("level") ||
                tl.EndsWith(" ok") || tl.EndsWith(" ko") || tl.EndsWith(" on") || tl.EndsWith(" off") ||
                tl.EndsWith(" pressed") || tl.EndsWith(" released") || tl.Contains("not centered") || tl.Contains("centered"))
                return "status";

            // Some raw files say "kind=choice" for status readings. Keep those informational.
            if (rk == "answer" && LooksLikeRealFreeTextAnswerPrompt(tl)) return "answer";
            // The raw kind decides only at this point: 'configuration' is kept, 'status' and
            // 'choice' become status, and anything else, including an empty kind, becomes
            // instruction.
            if (rk == "configuration") return "configuration";
            if (rk == "status" || rk == "choice") return "status";
            return "instruction";
        }
    }
}
