/*
 * Records the outcome of a function click as text and capture log lines, and turns operator
 * prompts sent back by a control unit into a localized Continue/Cancel dialog. A backend result in
 * JSON is searched for a prompt: named fields first, then printable text decoded from the hex of
 * received frames. That prompt is translated by the backend or by local phrase replacements, then
 * shown in the guided dialog layout. The same layout also serves the yes/no and OK dialogs.
 * Helpers at the end read displayed values back out of the parameter and info grids.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
    private string TextSimulationProcedureResultIntro()
    {
        // Compares against exact language display names, so any name not listed below, including
        // an unknown or empty one, gets the English text.
        string lang = SelectedUiLanguage();
        if (lang == "Dansk") return "Simulation procedure/status registreret. Ingen real ECU/VCI trafik blev sendt.";
        if (lang == "Italiano") return "Procedura/stato di simulazione registrato. Nessun traffico ECU/VCI reale inviato.";
        if (lang == "Français") return "Procédure/état de simulation enregistré. Aucun trafic ECU/VCI réel envoyé.";
        if (lang == "Español") return "Procedimiento/estado de simulación registrado. No se envió tráfico ECU/VCI real.";
        if (lang == "Deutsch") return "Simulationsprozedur/-status erfasst. Kein realer ECU/VCI-Verkehr gesendet.";
        if (IsJapaneseLanguageName(lang)) return "シミュレーション手順/状態を記録しました。実際のECU/VCI通信は送信されていません。";
        return "Simulation procedure/status recorded. No real ECU/VCI traffic was sent.";
    }

    private string TextRealProcedureResultIntro()
    {
        // Same language matching as the simulation intro; only the wording differs, stating that
        // real execution took place.
        string lang = SelectedUiLanguage();
        if (lang == "Dansk") return "Procedure/status registreret under real kørsel.";
        if (lang == "Italiano") return "Procedura/stato registrato durante l'esecuzione reale.";
        if (lang == "Français") return "Procédure/état enregistré pendant l'exécution réelle.";
        if (lang == "Español") return "Procedimiento/estado registrado durante la ejecución real.";
        if (lang == "Deutsch") return "Prozedur/Status während realer Ausführung erfasst.";
        if (IsJapaneseLanguageName(lang)) return "実行中に手順/状態を記録しました。";
        return "Procedure/status recorded during real execution.";
    }

    /// <summary>
    /// Builds a multi-line text record for one function click; plan must not be null because its
    /// members are read directly. The header and closing lines follow one of three states: bridge
    /// not running, bridge running in simulate mode, or bridge running and forwarding.
    /// </summary>
    private string BuildSimulationFunctionRecord(SafeFunctionPlan plan)
    {
        List<string> lines = new List<string>();
        // The bridge state is read once so the header, status line and closing lines of one record
        // always describe the same state, even if the bridge starts or stops while the record is
        // built.
        bool armed = IsWsdc32BridgeRunning();
        string header = !armed
            ? "SIMULATION MODE - NO REAL VCI TX"
            : (_wsdc32SimulateMode
                ? "SIMULATION MODE - SYNTHETIC COMMUNICATION, NOT REAL DATA"
                : "SDX COMMUNICATION HOST ARMED - FORWARDED SOURCE");

        lines.Add(header);
        lines.Add(string.Empty);
        lines.Add(TextFunctionActionTitle(plan) + ": " + (plan.Name ?? string.Empty));
        lines.Add("Status: " + (armed ? Wsdc32ArmedStatusShort() : CommunicationModeSimulation));

        // A start frame is listed only when present, and it is only shown as held for review;
        // nothing here sends it.
        if (!string.IsNullOrWhiteSpace(plan.StartHex))
            lines.Add("Static TX candidate held for review: " + plan.StartHex);

        // The KWP71 line appears if the plan is flagged as KWP71 or carries a command type or
        // payload; a missing field prints as empty after its "type=", "payload=" or "trailer="
        // label rather than failing.
        if (plan.IsKwp71Command || !string.IsNullOrWhiteSpace(plan.CommandType) || !string.IsNullOrWhiteSpace(plan.PayloadHex))
            lines.Add("KWP71 command data held for review: type=" + (plan.CommandType ?? string.Empty) + " payload=" + (plan.PayloadHex ?? string.Empty) + " trailer=" + (plan.TrailerHex ?? string.Empty));

        lines.Add(string.Empty);
        // The simulate check must come before the plain armed branch, because both need the bridge
        // to be running.
        if (armed && _wsdc32SimulateMode)
        {
            lines.Add("No real tool, ECU, or J2534 device is involved. The host generated synthetic communication for this click and logged it only to *_SIMULATE capture files -- it can never be used as promotion evidence.");
            lines.Add("Bridge state: " + Wsdc32BridgeModeText() + " (SIMULATE)");
        }
        else if (armed)
        {
            lines.Add(TextWsdc32ForwardArmedLong());
            lines.Add("Bridge state: " + Wsdc32BridgeModeText());
            // Whether J2534 forwarding is reported as active depends on a real J2534 device being
            // selected for the bridge, not only on the bridge running.
            lines.Add(HasRealJ2534SelectedForBridge() ? "J2534 forwarding: enabled through selected VCI DLL." : "J2534 forwarding: not active while SIMULATION is selected; forwarded log is active only.");
        }
        else
        {
            lines.Add("Simulation mode only. Real VCI communication is used only with live vehicle communication.");
        }

        return string.Join(Environment.NewLine, lines.ToArray());
    }

    /// <summary>
    /// Writes the capture log form of the same click as one block framed by START and END marker
    /// lines, so a reader of the log can find where it begins and ends. Unlike the record builder,
    /// a null plan is accepted and writes nothing.
    /// </summary>
    private void AppendSimulationCapture(SafeFunctionPlan plan, string simulationRecord)
    {
        if (plan == null) return;
        // Read once, for the same reason as in the record builder: every line of the block reports
        // one consistent state.
        bool armed = IsWsdc32BridgeRunning();

        AppendLog("CAPTURE SIMULATION START");
        AppendLog("CAPTURE VEHICLE=" + (_currentVehicle != null ? _currentVehicle.name : string.Empty) + " ECU=" + (_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : string.Empty));
        // A plan flagged as programming/coding is logged as that even if Cycle is also set; only
        // otherwise does Cycle win over the actuator default.
        AppendLog("CAPTURE FUNCTION_TYPE=" + (plan.ProgrammingCodingProcedure ? "programming/coding" : plan.Cycle ? "cycle" : "actuator") + " NAME=" + (plan.Name ?? string.Empty));
        AppendCaptureProcedureSteps(plan);
        if (!string.IsNullOrWhiteSpace(plan.StartHex))
            AppendLog("CAPTURE UI_TX_CANDIDATE_HELD=" + plan.StartHex);
        if (plan.IsKwp71Command || !string.IsNullOrWhiteSpace(plan.CommandType) || !string.IsNullOrWhiteSpace(plan.PayloadHex))
            AppendLog("CAPTURE UI_KWP71_CANDIDATE_HELD type=" + (plan.CommandType ?? string.Empty) + " payload=" + (plan.PayloadHex ?? string.Empty) + " trailer=" + (plan.TrailerHex ?? string.Empty));

        AppendLog("CAPTURE BACKEND_BRIDGE_STATE=" + Wsdc32BridgeModeText());

        if (armed && _wsdc32SimulateMode)
        {
            AppendLog("CAPTURE SYNTHETIC=1 SOURCE=Bridge simulate mode (no real Backend, no real ECU, no J2534)");
            AppendLog("CAPTURE UI_CLICK_TAG_ONLY=1");
            AppendLog("CAPTURE J2534_FORWARDING=0 REASON=SIMULATE mode never forwards to J2534");
        }
        else if (armed)
        {
            AppendLog("CAPTURE BACKEND_FORWARD_ARMED=1 SOURCE=Backend pipe traffic");
            AppendLog("CAPTURE UI_CLICK_TAG_ONLY=1");
            AppendLog(HasRealJ2534SelectedForBridge() ? "CAPTURE J2534_FORWARDING=1" : "CAPTURE J2534_FORWARDING=0 REASON=SIMULATION selected / forwarded log only");
        }
        else
        {
            // With the bridge stopped, the block holds only this UI-only line between the shared
            // header lines and the END marker.
            AppendLog("SIMULATION UI_ONLY=1 REASON=SDx communication host is not running");
        }
        AppendLog("CAPTURE SIMULATION END");
    }

    /// <summary>
    /// Returns true when the result holds no operator prompt, so the caller goes on without a
    /// dialog; otherwise it returns the operator's Continue/Cancel choice. Parse errors also end
    /// here as true, because the extractor returns empty on any exception.
    /// </summary>
    private bool ShowTranslatedEcuPromptFromBackendResult(string resultJson, SafeFunctionPlan plan)
    {
        string prompt = ExtractUserPromptFromBackendResult(resultJson);
        if (string.IsNullOrWhiteSpace(prompt)) return true;
        string translatedPrompt = TranslateEcuPromptText(prompt);
        string title = TextEcuPromptTitle(plan != null && plan.Cycle);
        string message = TextEcuPromptIntro() + Environment.NewLine + Environment.NewLine +
                         translatedPrompt;
        // Both the raw and the translated text are tested, so a choice request is still recognized
        // when only one of the two wordings holds a known keyword.
        if (LooksLikeEcuChoiceOrAnswerRequest(prompt) || LooksLikeEcuChoiceOrAnswerRequest(translatedPrompt))
            message += Environment.NewLine + Environment.NewLine + TextEcuChoiceInstruction();
        // The untranslated source is appended only when translation changed more than letter case,
        // giving the operator the control unit's own words next to the translation.
        if (!string.Equals(CleanText(prompt), CleanText(translatedPrompt), StringComparison.OrdinalIgnoreCase))
            message += Environment.NewLine + Environment.NewLine + TextSourcePromptLabel() + ": " + CleanText(prompt);
        AppendLog("ECU operator prompt translated: " + CleanText(translatedPrompt));
        return ShowContinueCancelDialog(title, message);
    }

    /// <summary>
    /// Looks for a prompt in a fixed order: the named keys below, in array order, then the "rx"
    /// frame list, then the "stopRx" frame list. The first acceptable text wins. Any exception,
    /// such as malformed JSON, is swallowed and yields an empty string.
    /// </summary>
    private string ExtractUserPromptFromBackendResult(string resultJson)
    {
        try
        {
            var dict = _json.DeserializeObject(resultJson) as Dictionary<string, object>;
            if (dict == null) return string.Empty;

            // Key order is the priority order. For example, if both "ecuPrompt" and "question"
            // hold usable text, the "ecuPrompt" value is returned.
            string[] directKeys = new string[] { "ecuPrompt", "ecuPromptText", "userPrompt", "inputPrompt", "operatorPrompt", "operatorRequest", "prompt", "instruction", "displayText", "screenText", "question", "request", "requestText", "choice", "choices", "option", "options", "answer", "answers", "userChoice", "operatorChoice", "input", "inputText", "feed", "feedback", "nextStep", "nextInstruction" };
            foreach (string key in directKeys)
            {
                if (dict.ContainsKey(key) && dict[key] != null)
                {
                    string s = BackendPromptObjectToText(dict[key]).Trim();
                    // Keys whose names hint at a question or choice accept any non-empty text.
                    // Other keys, such as "displayText", must also pass the prompt keyword test,
                    // so a plain status string in them is skipped.
                    bool choiceKey = key.IndexOf("choice", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     key.IndexOf("option", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     key.IndexOf("answer", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     key.IndexOf("input", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     key.IndexOf("feed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     key.IndexOf("request", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                     key.IndexOf("question", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!string.IsNullOrWhiteSpace(s) && (choiceKey || LooksLikeEcuUserPrompt(s))) return s;
                }
            }

            string fromRx = ExtractPromptFromRxObject(dict.ContainsKey("rx") ? dict["rx"] : null);
            // The frame extractor may fall back to a candidate that failed the prompt test, so the
            // test is repeated here and such text is not returned.
            if (LooksLikeEcuUserPrompt(fromRx)) return fromRx;

            string fromStopRx = ExtractPromptFromRxObject(dict.ContainsKey("stopRx") ? dict["stopRx"] : null);
            if (LooksLikeEcuUserPrompt(fromStopRx)) return fromStopRx;
        }
        catch
        {
        }
        return string.Empty;
    }

    // Return nested prompt/choice/answer objects as readable text, not as characters.
    private string BackendPromptObjectToText(object obj)
    {
        // Recursion bottoms out here for null entries, which become empty and are then dropped by
        // the callers' blank checks.
        if (obj == null) return string.Empty;
        try
        {
            string s = obj as string;
            if (s != null) return CleanText(s).Trim();

            // A JSON object, which the serializer returns as a dictionary, becomes one "key:
            // value" line per entry, recursing into nested values; entries whose value renders
            // blank are left out.
            System.Collections.IDictionary dict = obj as System.Collections.IDictionary;
            if (dict != null)
            {
                List<string> parts = new List<string>();
                foreach (System.Collections.DictionaryEntry de in dict)
                {
                    string key = CleanText(Convert.ToString(de.Key)).Trim();
                    string val = BackendPromptObjectToText(de.Value).Trim();
                    if (!string.IsNullOrWhiteSpace(val)) parts.Add(string.IsNullOrWhiteSpace(key) ? val : key + ": " + val);
                }
                return CleanText(string.Join(Environment.NewLine, parts.ToArray())).Trim();
            }

            // Arrays become "- item" bullet lines. For example, options ["Yes","No"] render as two
            // lines, "- Yes" and "- No".
            System.Collections.IEnumerable en = obj as System.Collections.IEnumerable;
            if (en != null)
            {
                List<string> parts = new List<string>();
                foreach (object item in en)
                {
                    string val = BackendPromptObjectToText(item).Trim();
                    if (!string.IsNullOrWhiteSpace(val)) parts.Add("- " + val);
                }
                return CleanText(string.Join(Environment.NewLine, parts.ToArray())).Trim();
            }

            // Numbers, booleans and other scalars fall through to their plain string form.
            return CleanText(Convert.ToString(obj)).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Collects decoded text from every frame that is a dictionary with a "hex" entry. It returns
    /// the first candidate that looks like an operator prompt, else the first candidate at all,
    /// else empty.
    /// </summary>
    private string ExtractPromptFromRxObject(object rxObj)
    {
        if (rxObj == null) return string.Empty;
        List<string> candidates = new List<string>();
        try
        {
            System.Collections.IEnumerable rxList = rxObj as System.Collections.IEnumerable;
            // A string is itself enumerable, so it is excluded explicitly; only a list of frame
            // objects is walked.
            if (rxList == null || rxObj is string) return string.Empty;

            foreach (object item in rxList)
            {
                Dictionary<string, object> rx = item as Dictionary<string, object>;
                if (rx != null && rx.ContainsKey("hex") && rx["hex"] != null)
                {
                    string hex = Convert.ToString(rx["hex"]);
                    string decoded = DecodePrintableTextFromHex(hex);
                    if (!string.IsNullOrWhiteSpace(decoded)) candidates.Add(decoded);
                }
            }
        }
        catch
        {
        }

        foreach (string c in candidates)
        {
            if (LooksLikeEcuUserPrompt(c)) return c;
        }
        return candidates.Count > 0 ? candidates[0] : string.Empty;
    }

    private static string DecodePrintableTextFromHex(string hex)
    {
        // Pulls out every two-digit hex pair wherever it appears, so spaces, commas or other
        // separators between bytes are ignored.
        if (string.IsNullOrWhiteSpace(hex)) return string.Empty;
        List<byte> bytes = new List<byte>();
        MatchCollection matches = Regex.Matches(hex, "[0-9A-Fa-f]{2}");
        foreach (Match m in matches)
        {
            try { bytes.Add(Convert.ToByte(m.Value, 16)); } catch { }
        }
        if (bytes.Count == 0) return string.Empty;

        // Decode common ECU prompt payloads such as 8F 10 0D "... PRESS A KEY..." without losing long prompts.
        List<string> chunks = new List<string>();
        StringBuilder sb = new StringBuilder();
        foreach (byte b in bytes)
        {
            // Printable means visible ASCII, the upper Latin-1 range cast straight to char, and
            // tab, which is turned into a space.
            bool printable = (b >= 32 && b <= 126) || (b >= 160 && b <= 255) || b == 9;
            if (printable)
            {
                char ch = (char)b;
                sb.Append(ch == '\t' ? ' ' : ch);
            }
            else
            {
                // Any non-printable byte ends the current run, and runs shorter than three
                // characters are dropped as noise.
                if (sb.Length >= 3) chunks.Add(sb.ToString());
                sb.Length = 0;
            }
        }
        if (sb.Length >= 3) chunks.Add(sb.ToString());
        if (chunks.Count == 0) return string.Empty;
        // The longest run is taken as the prompt. For example, runs of 2 and 5 printable bytes
        // split by a control byte give only the 5-character run, because the 2-character one was
        // already dropped; equal lengths keep the earlier run.
        string best = chunks.OrderByDescending(x => x.Length).FirstOrDefault();
        return CleanText(best).Trim();
    }

    /// <summary>
    /// Decides whether text reads like an operator instruction. Rejections are checked first: text
    /// under four characters, text that is only a hex dump, and known response phrases. After that
    /// any keyword match, or a trailing question mark, accepts it.
    /// </summary>
    private static bool LooksLikeEcuUserPrompt(string text)
    {
        string s = CleanText(text).Trim();
        if (string.IsNullOrWhiteSpace(s)) return false;
        if (s.Length < 4) return false;
        string l = s.ToLowerInvariant();
        // Rejects text made only of three or more space-separated hex byte pairs, such as "aa bb
        // cc", so raw frame dumps are never shown to the operator as prompts.
        if (Regex.IsMatch(l, "^[0-9a-f]{2}(\\s+[0-9a-f]{2}){2,}$")) return false;

        string[] negative = new string[] { "negative response", "status_noerror" };
        // These phrases override the keyword list, so "negative response" is rejected even though
        // it also contains "no".
        foreach (string n in negative) if (l.Contains(n)) return false;

        // Treat prompts, keyboard testing, choice menus and answer questions as the same operator prompt class,
        // so ECU procedures do not leave the user guessing.
        string[] promptWords = new string[] {
            "continue", "press", "enter", "input", "insert", "select", "choose", "choice", "option", "answer", "confirm",
            "yes/no", "yes", "no", "request", "requested", "required", "value", "feed", "feedback", "next", "step", "turn", "switch", "position",
            "hold", "release", "wait", "please", "attention", "warning", "pedal", "brake", "accelerator", "clutch", "key", "ignition",
            "start engine", "stop engine", "connect", "disconnect", "open", "close", "fully", "center", "calibration", "learn", "adaptation",
            "continuare", "premere", "inserire", "selezionare", "scegliere", "scelta", "opzione", "risposta", "confermare", "girare", "attendere", "attenzione",
            "continuer", "appuyer", "saisir", "sélectionner", "choisir", "choix", "option", "réponse", "confirmer", "tourner", "attendre",
            "continuar", "pulse", "introducir", "seleccionar", "elegir", "opción", "respuesta", "confirmar", "girar", "esperar",
            "fortfahren", "drücken", "eingeben", "auswählen", "wählen", "auswahl", "option", "antwort", "bestätigen", "drehen", "warten",
            "fortsæt", "tryk", "indtast", "vælg", "valg", "svar", "bekræft", "vent", "bemærk", "advarsel"
        };
        // Matching is by substring, except "no", which must stand as a whole word; short keywords
        // like "key" or "step" also match inside longer words.
        foreach (string w in promptWords) if (w == "no" ? Regex.IsMatch(l, "\\bno\\b") : l.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        // Without any keyword, only a trailing question mark makes the text count as a prompt.
        return s.EndsWith("?", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A narrower keyword set than the prompt test. It only decides whether the extra choice
    /// instruction is added to the dialog, not whether a dialog is shown.
    /// </summary>
    private static bool LooksLikeEcuChoiceOrAnswerRequest(string text)
    {
        string l = CleanText(text).ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(l)) return false;
        string[] words = new string[] {
            "choice", "choose", "option", "select", "answer", "input", "enter value", "feed", "feedback", "yes/no",
            "scelta", "scegliere", "opzione", "risposta", "selezionare", "choix", "choisir", "option", "réponse", "sélectionner",
            "opción", "elegir", "respuesta", "seleccionar", "auswahl", "wählen", "option", "antwort", "auswählen", "valg", "vælg", "svar", "indtast"
        };
        foreach (string w in words) if (l.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    /// <summary>
    /// Tries the backend translation first and accepts it only when it is non-empty and differs
    /// from the source beyond letter case; otherwise the local phrase replacements are used.
    /// </summary>
    private string TranslateEcuPromptText(string raw)
    {
        string src = CleanText(raw).Trim();
        if (string.IsNullOrWhiteSpace(src)) return src;

        string code = SelectedDisplayLanguageCode();
        // An empty language code is replaced by this default before the backend call.
        if (string.IsNullOrWhiteSpace(code)) code = "ing";
        string ui = SelectedUiLanguage();

        // Do not rely only on short canned prompts.
        // First ask the same backend translation path used by functions/DTCs/parameters.
        // If the backend returns the same English text, use the local fallback replacements.
        string t = TranslateFunctionString(src, code);
        if (!string.IsNullOrWhiteSpace(t) && !string.Equals(t, src, StringComparison.OrdinalIgnoreCase))
        {
            string backendTranslated = CleanText(t).Trim();
            // For Danish the backend output still gets the local replacements, so English phrases
            // it left untouched are also converted.
            if (ui == "Dansk") return ManualEcuPromptTranslation(backendTranslated, ui);
            return backendTranslated;
        }

        return ManualEcuPromptTranslation(src, ui);
    }

    /// <summary>
    /// Works as ordered regex replacements, so each step sees the output of the steps before it.
    /// Longer phrases come before the words inside them: for example "turn ignition on" is replaced
    /// before "ignition on", and "press continue to continue" before "continue".
    /// </summary>
    private static string ManualEcuPromptTranslation(string raw, string lang)
    {
        string t = CleanText(raw).Trim();
        if (string.IsNullOrWhiteSpace(t)) return t;

        if (lang == "Dansk")
        {
            t = Regex.Replace(t, "press continue to continue", "vælg Fortsæt for at fortsætte", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "press (a|any) key to continue", "vælg Fortsæt for at fortsætte", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "press enter to continue", "vælg Fortsæt for at fortsætte", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "please wait", "vent venligst", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "attention", "bemærk", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "turn ignition on", "sæt tænding ON", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "turn ignition off", "slå tænding OFF", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "ignition on", "tænding ON", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "ignition off", "tænding OFF", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "start engine", "start motoren", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "stop engine", "stop motoren", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "press brake pedal", "tryk på bremsepedalen", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "release brake pedal", "slip bremsepedalen", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "select|choose", "vælg", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "choice|option", "valg", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "answer", "svar", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "input|enter value", "indtast værdi", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "continue", "fortsæt", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, "confirm", "bekræft", RegexOptions.IgnoreCase);
            return t;
        }

        // Italian, French, Spanish and German text is returned unchanged. Every other UI language,
        // English included, falls through to the replacements below, which map those four
        // languages' common prompt words to English.
        if (lang == "Italiano" || lang == "Français" || lang == "Español" || lang == "Deutsch") return t;
        t = Regex.Replace(t, "premere un tasto per continuare|appuyer sur une touche pour continuer|pulse una tecla para continuar|beliebige taste.*fortfahren", "Press Continue to continue", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, "attendere|veuillez patienter|espere|warten", "Please wait", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, "accensione|contact|contacto|zündung", "Ignition", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, "attenzione|attention|atención|achtung", "Attention", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, "scegliere|choisir|elegir|wählen", "Choose", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, "scelta|choix|opción|auswahl", "Choice", RegexOptions.IgnoreCase);
        t = Regex.Replace(t, "risposta|réponse|respuesta|antwort", "Answer", RegexOptions.IgnoreCase);
        return t;
    }

    // Full yes/no display prompts use the same enlarged guided-workshop dialog as the procedure windows.
    private Font GuidedHeaderFont()
    {
        // Returns a new Font on each call, sized from the form's own font, so the guided dialogs
        // scale with the main window's font.
        return new Font(this.Font.FontFamily, this.Font.Size + 2.0f, FontStyle.Bold);
    }

    private Font GuidedBodyFont()
    {
        return new Font(this.Font.FontFamily, this.Font.Size + 0.5f, FontStyle.Regular);
    }

    private static Color BrandLogoYellow()
    {
        // Gives the header band a fixed light background with black text, the same in light and
        // dark mode.
        return Color.FromArgb(242, 242, 242);
    }

    /// <summary>
    /// Only sets up the given controls and never adds them to the form, so callers must add them to
    /// dlg.Controls themselves. The button positions are measured from the right and bottom edges,
    /// so width and height decide the whole layout.
    /// </summary>
    private void PrepareGuidedProcedureDialog(Form dlg, string title, Label header, Label body, Button continueButton, Button cancelButton, int width, int height)
    {
        dlg.Text = title;
        dlg.StartPosition = FormStartPosition.CenterScreen;
        dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
        dlg.MinimizeBox = false;
        dlg.MaximizeBox = false;
        dlg.ShowInTaskbar = true;
        try { dlg.Icon = this.Icon; } catch { }
        dlg.ClientSize = new Size(width, height);
        dlg.BackColor = Dm(Color.White, DarkBase);
        if (_darkModeEnabled)
        {
            // Dark styling runs before the header colors are set, so the header keeps its light
            // band with black text either way.
            try { ApplyDarkTheme(dlg); } catch { }
        }

        header.Text = title;
        header.AutoSize = false;
        header.Left = 0;
        header.Top = 0;
        header.Width = width;
        header.Height = 58;
        header.Padding = new Padding(24, 0, 0, 0);
        header.BackColor = BrandLogoYellow();
        header.ForeColor = Color.Black;
        Font headerFont = GuidedHeaderFont();
        header.Font = headerFont;
        dlg.Disposed += (s, e) => headerFont.Dispose();
        header.TextAlign = ContentAlignment.MiddleLeft;
        header.Image = null;

        body.AutoSize = false;
        body.Left = 26;
        body.Top = 80;
        body.Width = width - 52;
        // The body fills the area between the 80-pixel top offset and the button row, with
        // 26-pixel margins on both sides; the Prepare method does not set its text.
        body.Height = height - 162;
        Font bodyFont = GuidedBodyFont();
        body.Font = bodyFont;
        dlg.Disposed += (s, e) => bodyFont.Dispose();
        body.TextAlign = ContentAlignment.TopLeft;

        continueButton.Text = TextOperatorContinue();
        continueButton.Width = 130;
        continueButton.Height = 34;
        // The two buttons sit side by side: continue ends 32 pixels before cancel, which ends 12
        // pixels from the right edge.
        continueButton.Left = width - 292;
        continueButton.Top = height - 52;
        continueButton.DialogResult = DialogResult.OK;

        cancelButton.Text = TextOperatorCancelProcedure();
        cancelButton.Width = 142;
        cancelButton.Height = 34;
        cancelButton.Left = width - 154;
        cancelButton.Top = height - 52;
        cancelButton.DialogResult = DialogResult.Cancel;

        // Enter closes the dialog with OK and Escape with Cancel.
        dlg.AcceptButton = continueButton;
        dlg.CancelButton = cancelButton;
    }

    private DialogResult ShowGuidedYesNoDialog(string title, string message, MessageBoxIcon icon)
    {
        using (Form dlg = new Form())
        using (Label header = new Label())
        using (Label body = new Label())
        using (PictureBox iconBox = new PictureBox())
        using (Button yesButton = new Button())
        using (Button noButton = new Button())
        {
            int width = 620;
            // Height grows by 18 pixels per message line from a base of 185 and is clamped to
            // 250–430. For example, 3 lines give 239 and so 250, 10 lines give 365, and 20 lines
            // give 545 and so 430.
            int height = Math.Max(250, Math.Min(430, 185 + (CountTextLines(message) * 18)));
            PrepareGuidedProcedureDialog(dlg, title, header, body, yesButton, noButton, width, height);
            dlg.ShowInTaskbar = true;
            try { dlg.Icon = this.Icon; } catch { }
            // Moves the body right and down from the shared layout to leave room for the icon
            // column at the left.
            body.Left = 92;
            body.Top = 88;
            body.Width = width - 118;
            body.Height = height - 154;
            body.Text = message;
            Font yesNoBodyFont = GuidedBodyFont();
            body.Font = yesNoBodyFont;

            iconBox.Left = 34;
            iconBox.Top = 96;
            iconBox.Width = 40;
            iconBox.Height = 40;
            iconBox.SizeMode = PictureBoxSizeMode.CenterImage;
            try
            {
                // Only Exclamation, Hand and Question get their own icons; any other value shows
                // the information icon.
                if (icon == MessageBoxIcon.Exclamation) iconBox.Image = SystemIcons.Warning.ToBitmap();
                else if (icon == MessageBoxIcon.Hand) iconBox.Image = SystemIcons.Error.ToBitmap();
                else if (icon == MessageBoxIcon.Question) iconBox.Image = SystemIcons.Question.ToBitmap();
                else iconBox.Image = SystemIcons.Information.ToBitmap();
            }
            catch { }
            Image iconImage = iconBox.Image;
            dlg.Disposed += (s, e) => { yesNoBodyFont.Dispose(); if (iconImage != null) iconImage.Dispose(); };

            yesButton.Text = TextOperatorYes();
            yesButton.Left = width - 292;
            yesButton.Width = 130;
            // Overrides the OK and Cancel results set by the shared layout, so the dialog returns
            // Yes or No.
            yesButton.DialogResult = DialogResult.Yes;

            noButton.Text = TextOperatorNo();
            noButton.Left = width - 154;
            noButton.Width = 142;
            noButton.DialogResult = DialogResult.No;

            dlg.AcceptButton = yesButton;
            dlg.CancelButton = noButton;
            dlg.Controls.Add(header);
            dlg.Controls.Add(iconBox);
            dlg.Controls.Add(body);
            dlg.Controls.Add(yesButton);
            dlg.Controls.Add(noButton);
            // Anything other than Yes, including closing the window, is reported as No.
            return dlg.ShowDialog() == DialogResult.Yes ? DialogResult.Yes : DialogResult.No;
        }
    }

    /// <summary>
    /// Reads a value already shown on screen. The parameter grid is searched before the info grid,
    /// and the first row whose normalized name equals, contains, or is contained in the wanted name
    /// wins. For example, a wanted "rpm" matches a row named "engine rpm".
    /// </summary>
    private string LookupCurrentEcuValueForDisplayField(string fieldName)
    {
        string wanted = Normalize(fieldName);
        if (string.IsNullOrWhiteSpace(wanted)) return string.Empty;
        try
        {
            if (_paramGrid != null)
            {
                foreach (DataGridViewRow row in _paramGrid.Rows)
                {
                    if (row == null || row.IsNewRow || row.Cells.Count < 2) continue;
                    string key = Convert.ToString(row.Cells[0].Value);
                    string value = Convert.ToString(row.Cells[1].Value);
                    // Rows without a name, without a value, or showing the "--" placeholder are
                    // skipped, so an unfilled row never counts as a match.
                    if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value) || value == "--") continue;
                    string n = Normalize(key);
                    if (n == wanted || n.Contains(wanted) || wanted.Contains(n)) return value;
                }
            }
            if (_infoGrid != null)
            {
                foreach (DataGridViewRow row in _infoGrid.Rows)
                {
                    if (row == null || row.IsNewRow || row.Cells.Count < 2) continue;
                    string key = Convert.ToString(row.Cells[0].Value);
                    string value = Convert.ToString(row.Cells[1].Value);
                    if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value) || value == "--") continue;
                    string n = Normalize(key);
                    if (n == wanted || n.Contains(wanted) || wanted.Contains(n)) return value;
                }
            }
        }
        catch
        {
        }
        return string.Empty;
    }

    /// <summary>
    /// Builds the list of reference values for a prompt, cleaned and without duplicates, and never
    /// empty.
    /// </summary>
    private List<string> AllEcuPageValuesFromPrompt(ProcedurePromptDef prompt)
    {
        List<string> refs = ProcedureReferenceValuesFromPrompt(prompt);
        List<string> values = new List<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string raw in refs)
        {
            string value = CleanText(raw).Trim();
            // Save-confirmation tokens are left out of the list.
            if (string.IsNullOrWhiteSpace(value) || IsProcedureSaveConfirmationToken(value)) continue;
            string key = Normalize(value);
            // Duplicates are found by normalized form, ignoring letter case, and the first
            // spelling seen is the one kept.
            if (string.IsNullOrWhiteSpace(key) || seen.Contains(key)) continue;
            seen.Add(key);
            values.Add(value);
        }
        // A generic placeholder ensures callers always get at least one entry.
        if (values.Count == 0) values.Add("Displayed ECU value");
        return values;
    }

    /// <summary>
    /// Reuses the two-button layout with one button. The second button exists only so the shared
    /// layout can be applied and is disposed right away without being added to the dialog.
    /// </summary>
    private void PrepareGuidedOkDialog(Form dlg, string title, Label header, Label body, Button okButton, int width, int height)
    {
        using (Button secondary = new Button())
        {
            PrepareGuidedProcedureDialog(dlg, title, header, body, okButton, secondary, width, height);
        }
        okButton.Text = TextOperatorOk();
        // Takes the slot at the right edge where cancel would have been.
        okButton.Left = width - 154;
        okButton.Top = height - 52;
        okButton.DialogResult = DialogResult.OK;
        dlg.AcceptButton = okButton;
        // Both Enter and Escape now close with OK. Setting CancelButton here also replaces the
        // disposed button that the shared layout had assigned to it.
        dlg.CancelButton = okButton;
    }
    }
}
