/*
 * Part of the main window that turns fault records into plain-language text, picks the
 * control-unit definition for the selected vehicle, rebuilds the interface dropdown and reads
 * settings. Fault text flows from a FaultDef through BuildFaultCatalogueDetails or
 * BuildFaultBeginnerGuide. CleanText and Normalize are shared helpers, and the selected UI or
 * fault language chooses the wording. FindDefinition filters the shared _definitions list by
 * vehicle and brand, then tries looser and looser name matches. Settings are plain key=value lines
 * read from several files in a fixed precedence, and the dark-mode value comes from one
 * authoritative file while every other known copy is passed to StripDarkModeFromFile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Text.RegularExpressions;

namespace ElvaVan
{
    /// <summary>
    /// Modern-only main application window for WSDC32 Mercedes and SDxJ2534 Chrysler VCI.
    /// </summary>
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the localized label placed before help text in catalogue details. The UI
        /// language name must match one of the exact strings below; any other value, including an
        /// empty one, yields the English label.
        /// </summary>
        private string TextHelpLabel()
        {
            string l = SelectedUiLanguage();
            if (l == "Dansk") { return "Hj\u00e6lp"; }
            if (l == "Italiano") { return "Guida"; }
            if (l == "Fran\u00e7ais") { return "Aide"; }
            if (l == "Espa\u00f1ol") { return "Ayuda"; }
            if (l == "Deutsch") { return "Hilfe"; }
            if (IsJapaneseLanguageName(l)) { return "\u30d8\u30eb\u30d7"; }
            return "Help";
        }

        /// <summary>
        /// Builds the one-line details text for a fault dropdown entry. Reference details win, then
        /// details. If neither survives cleaning, the section, the cleaned GENERAL value and the
        /// help are joined with " / ", and the comment is the last resort. Example: section
        /// "Engine", general "GENERAL=$5" and help "Check wiring" give "&lt;reference label&gt;:
        /// Engine / ID: 05 / &lt;help label&gt;: Check wiring". A null fault gives an empty string.
        /// </summary>
        private string BuildFaultCatalogueDetails(FaultDef f)
        {
            if (f == null) { return string.Empty; }

            // Prefer the plain-language catalogue details generated directly from
            // faultStrings[].active/details and errorReference[].title/description/help.
            string original = CleanFaultReferenceDetails(CleanText(f.referenceDetails));
            if (string.IsNullOrWhiteSpace(original))
            {
                original = CleanFaultReferenceDetails(CleanText(f.details));
            }
            if (!string.IsNullOrWhiteSpace(original))
            {
                // Multi-line details are flattened so the text fits on a single dropdown line.
                return original.Replace(Environment.NewLine, " / ");
            }

            string section = CleanText(f.section);
            string rawGeneral = CleanFaultGeneralValue(f.general);
            string detailsHelp = CleanText(f.help);
            string source = CleanText(f.source);
            List<string> parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(section)) { parts.Add(TextReferenceLabel() + ": " + section); }
            if (!string.IsNullOrWhiteSpace(rawGeneral)) { parts.Add("ID: " + rawGeneral); }
            if (!string.IsNullOrWhiteSpace(detailsHelp)) { parts.Add(TextHelpLabel() + ": " + detailsHelp); }
            // Source remains stored internally, but is hidden from the normal fault dropdown.
            if (parts.Count > 0) { return string.Join(" / ", parts.ToArray()); }
            // Reached only when section, general and help are all blank; CleanText turns a null
            // comment into an empty string.
            return CleanText(f.comment);
        }

        /// <summary>
        /// Picks the beginner guide for a fault in a fixed order: a translated guide for the
        /// selected fault language code, then the translation stored under the fixed fallback key
        /// "ing", then the guide field, and finally a keyword heuristic over the name, description
        /// and code. The second and third steps are skipped when the UI is Japanese. A null fault
        /// gives an empty string.
        /// </summary>
        private string BuildFaultBeginnerGuide(FaultDef f)
        {
            if (f == null) { return string.Empty; }

            string lang = SelectedFaultLanguageCode();
            string uiLanguage = SelectedUiLanguage();
            // Each flag compares the UI language name exactly, so at most one is true. When none
            // is, the English text of the matching category is returned.
            bool da = uiLanguage == "Dansk";
            bool it = uiLanguage == "Italiano";
            bool fr = uiLanguage == "Fran\u00e7ais";
            bool es = uiLanguage == "Espa\u00f1ol";
            bool de = uiLanguage == "Deutsch";
            bool ja = IsJapaneseUiLanguage();

            string translated;
            if (f.guideTranslations != null)
            {
                // A blank translation counts as missing, so the lookup falls through to the next
                // source instead of returning an empty guide.
                if (!string.IsNullOrEmpty(lang) && f.guideTranslations.TryGetValue(lang, out translated) && !string.IsNullOrWhiteSpace(translated))
                {
                    return CleanFaultGuideText(translated);
                }
                // Japanese does not fall back to the English guide, so the detailed guide
                // is not shown in English while the UI is Japanese.
                if (!ja && f.guideTranslations.TryGetValue("ing", out translated) && !string.IsNullOrWhiteSpace(translated))
                {
                    return CleanFaultGuideText(translated);
                }
            }
            if (!ja && !string.IsNullOrWhiteSpace(f.guide))
            {
                return CleanFaultGuideText(f.guide);
            }

            // Normalize lowercases the haystack, so the keyword tests below ignore case. The code
            // part uses the first non-null of code, id and address. If all parts are blank, the
            // trimmed result is empty and no guide is produced.
            string haystack = Normalize((f.name ?? string.Empty) + " " + (f.description ?? string.Empty) + " " + Convert.ToString(f.code ?? f.id ?? f.address ?? string.Empty));
            if (string.IsNullOrWhiteSpace(haystack)) { return string.Empty; }

            // Categories are tested in order and the first hit wins. The tests are plain substring
            // matches, so short keys such as "can", "line" or "rev" also hit inside longer words.
            // Example: "Oxygen sensor circuit open" matches none of the communication or voltage
            // keys, then hits "circuit" and gets the circuit text even though it also contains
            // "sensor".
            if (haystack.Contains("commun") || haystack.Contains("can") || haystack.Contains("serial") || haystack.Contains("line"))
            {
                if (ja) { return "通信故障: ECUが正しく応答していません。正しいECUが選択され、イグニッションがONであることを確認し、ECU電源/アース、コネクタピン、診断/CAN/K-line配線を点検してください。"; }
                if (da) { return "Kommunikationsfejl: ECU'en svarer ikke korrekt. Kontroller at korrekt ECU er valgt, at t\u00e6nding er ON, samt ECU str\u00f8m/stel, stikben og diagnose/CAN/K-line ledninger."; }
                if (it) { return "Errore di comunicazione: la centralina non risponde correttamente. Verificare ECU selezionata, quadro ON, alimentazioni/masse, connettori e linee diagnosi/CAN/K-line."; }
                if (fr) { return "D\u00e9faut de communication : le calculateur ne r\u00e9pond pas correctement. V\u00e9rifiez le bon calculateur, contact ON, alimentations/masses, broches et lignes diagnostic/CAN/K-line."; }
                if (es) { return "Fallo de comunicaci\u00f3n: la ECU no responde correctamente. Compruebe ECU correcta, contacto ON, alimentaci\u00f3n/masa, pines y l\u00edneas de diagn\u00f3stico/CAN/K-line."; }
                if (de) { return "Kommunikationsfehler: Das Steuerger\u00e4t antwortet nicht korrekt. Richtiges ECU, Z\u00fcndung EIN, Versorgung/Masse, Steckerpins und Diagnose/CAN/K-Line pr\u00fcfen."; }
                return "Communication fault: the ECU is not replying correctly. Check that the correct ECU is selected, ignition is ON, then check ECU power/ground, connector pins, and diagnostic/CAN/K-line wiring.";
            }
            // Tested only after the communication keys, so a text naming both CAN and battery gets
            // the communication guide.
            if (haystack.Contains("voltage") || haystack.Contains("battery") || haystack.Contains("supply"))
            {
                if (ja) { return "電圧/電源系統の故障: バッテリーまたはECU電源が低い、不安定、またはありません。安定化電源を使用し、ヒューズ、リレー、アース、ECU電源ピンを点検してください。"; }
                if (da) { return "Sp\u00e6nding-/forsyningsfejl: Batteri eller ECU forsyning er for lav, ustabil eller mangler. Brug stabil str\u00f8mforsyning, kontroller sikringer, rel\u00e6er, stel og ECU forsyningsben."; }
                if (it) { return "Errore tensione/alimentazione: batteria o alimentazione ECU bassa, instabile o assente. Usare alimentazione stabile e controllare fusibili, rel\u00e8, masse e pin alimentazione ECU."; }
                if (fr) { return "D\u00e9faut tension/alimentation : batterie ou alimentation ECU faible, instable ou absente. Utilisez une alimentation stable et v\u00e9rifiez fusibles, relais, masses et broches d'alimentation."; }
                if (es) { return "Fallo de tensi\u00f3n/alimentaci\u00f3n: bater\u00eda o alimentaci\u00f3n de ECU baja, inestable o ausente. Use fuente estable y revise fusibles, rel\u00e9s, masas y pines de alimentaci\u00f3n."; }
                if (de) { return "Spannungs-/Versorgungsfehler: Batterie oder ECU-Versorgung ist niedrig, instabil oder fehlt. St\u00fctzladeger\u00e4t verwenden, Sicherungen, Relais, Masse und Versorgungs-Pins pr\u00fcfen."; }
                return "Voltage/supply fault: battery or ECU supply is low, unstable, or missing. Use stable support power, then check fuses, relays, grounds, and ECU supply pins.";
            }
            if (haystack.Contains("short") || haystack.Contains("open") || haystack.Contains("no contact") || haystack.Contains("circuit") || haystack.Contains("interruption"))
            {
                if (ja) { return "回路故障: 通常は配線断線、接触不良、または短絡です。コネクタ嵌合、配線導通、ヒューズ/リレー電源、アース/プラス、故障文に記載された部品を点検してください。"; }
                if (da) { return "Kredsl\u00f8bsfejl: Der er typisk afbrudt ledning, d\u00e5rlig kontakt eller kortslutning. Kontroller stik, ledningsnet, sikring/rel\u00e6forsyning, stel/plus og komponenten nævnt i fejlen."; }
                if (it) { return "Guasto circuito: di solito filo interrotto, contatto scarso o corto circuito. Controllare connettore, cablaggio, fusibile/rel\u00e8, massa/positivo e componente indicato."; }
                if (fr) { return "D\u00e9faut de circuit : souvent fil coup\u00e9, mauvais contact ou court-circuit. V\u00e9rifiez connecteur, faisceau, alimentation fusible/relais, masse/plus et le composant indiqu\u00e9."; }
                if (es) { return "Fallo de circuito: normalmente cable cortado, mal contacto o cortocircuito. Compruebe conector, cableado, fusible/rel\u00e9, masa/positivo y el componente indicado."; }
                if (de) { return "Stromkreisfehler: meist Unterbrechung, Kontaktproblem oder Kurzschluss. Stecker, Kabelbaum, Sicherung/Relais, Masse/Plus und das genannte Bauteil pr\u00fcfen."; }
                return "Circuit fault: usually an open wire, bad contact, or short circuit. Check connector fitment, wiring continuity, fuse/relay supply, ground/positive, and the component named in the fault.";
            }
            // Sensor keys come after the circuit keys, so a sensor fault whose text mentions
            // short, open or circuit gets the circuit guide instead.
            if (haystack.Contains("sensor") || haystack.Contains("potentiometer") || haystack.Contains("temperature") || haystack.Contains("pressure") || haystack.Contains("level") || haystack.Contains("speed") || haystack.Contains("rpm") || haystack.Contains("rev"))
            {
                if (ja) { return "センサー/値の故障: ECUが実車状態と一致しない値を検出しています。ライブデータを実車状態と比較し、基準電圧、アース、コネクタ、配線、センサーを点検してください。"; }
                if (da) { return "Sensor-/v\u00e6rdi-fejl: ECU'en ser en v\u00e6rdi som ikke passer. Sammenlign livedata med bilens faktiske tilstand, kontroller reference, stel, stik, ledning og sensoren."; }
                if (it) { return "Errore sensore/valore: la ECU vede un valore non coerente. Confrontare i dati live con lo stato reale, poi controllare riferimento, massa, connettore, cablaggio e sensore."; }
                if (fr) { return "D\u00e9faut capteur/valeur : l'ECU voit une valeur incoh\u00e9rente. Comparez les donn\u00e9es live avec l'\u00e9tat r\u00e9el, puis v\u00e9rifiez r\u00e9f\u00e9rence, masse, connecteur, c\u00e2blage et capteur."; }
                if (es) { return "Fallo de sensor/valor: la ECU ve un valor incoherente. Compare datos en vivo con el estado real y revise referencia, masa, conector, cableado y sensor."; }
                if (de) { return "Sensor-/Wertfehler: Das ECU sieht einen unplausiblen Wert. Live-Daten mit Fahrzeugzustand vergleichen, Referenz, Masse, Stecker, Kabel und Sensor pr\u00fcfen."; }
                return "Sensor/value fault: the ECU sees a value that does not match the vehicle condition. Compare live data with the real condition, then check reference voltage, ground, connector, wiring, and the sensor.";
            }
            // A text naming both a sensor and an actuator, such as a pump pressure fault, stops at
            // the sensor category above.
            if (haystack.Contains("relay") || haystack.Contains("pump") || haystack.Contains("valve") || haystack.Contains("solenoid") || haystack.Contains("motor") || haystack.Contains("actuator") || haystack.Contains("injector") || haystack.Contains("lamp"))
            {
                if (ja) { return "出力/アクチュエータ故障: ECUが選択した出力を正しく制御または検出できません。該当するアクチュエータテストを実行し、応答を確認してから、ヒューズ/リレー、電源、アース、配線、負荷部品を点検してください。"; }
                if (da) { return "Udgangs-/aktuatorfejl: ECU'en kan ikke styre eller se den valgte udgang korrekt. K\u00f8r matchende aktuatortest, lyt/m\u00e5l respons, og kontroller sikring, rel\u00e6, str\u00f8m, stel, ledning og komponent."; }
                if (it) { return "Errore uscita/attuatore: la ECU non comanda o non rileva correttamente l'uscita. Eseguire il test attuatore, ascoltare/misurare risposta e controllare fusibile, rel\u00e8, alimentazione, massa, cablaggio e componente."; }
                if (fr) { return "D\u00e9faut sortie/actionneur : l'ECU ne commande ou ne voit pas correctement la sortie. Lancez le test actionneur, \u00e9coutez/mesurez la r\u00e9action, puis v\u00e9rifiez fusible, relais, alimentation, masse, c\u00e2blage et composant."; }
                if (es) { return "Fallo de salida/actuador: la ECU no controla o no detecta bien la salida. Ejecute el test de actuador, escuche/mida respuesta y revise fusible, rel\u00e9, alimentaci\u00f3n, masa, cableado y componente."; }
                if (de) { return "Ausgangs-/Aktorfehler: Das ECU steuert oder erkennt den Ausgang nicht korrekt. Passenden Aktortest ausf\u00fchren, Reaktion h\u00f6ren/messen, Sicherung, Relais, Versorgung, Masse, Leitung und Bauteil pr\u00fcfen."; }
                return "Output/actuator fault: the ECU cannot control or see the selected output correctly. Run the matching actuator test, listen/measure for response, then check fuse/relay, supply, ground, wiring, and the component load.";
            }
            // Configuration keys are tested last, so a coding fault whose text also names a
            // sensor, valve or similar part takes that earlier category.
            if (haystack.Contains("configuration") || haystack.Contains("coding") || haystack.Contains("calibration") || haystack.Contains("learning"))
            {
                if (ja) { return "設定/適応故障: 車両装備とコーディングを確認し、正しいモデル/ECUを使用してください。ガイド機能は安定したバッテリー電圧でのみ実行してください。"; }
                if (da) { return "Konfiguration/tilpasning: Kontroller bilens udstyr og kodning, brug korrekt model/ECU, og udf\u00f8r kun proceduren med stabil batterisp\u00e6nding."; }
                if (it) { return "Configurazione/adattamento: verificare equipaggiamento e codifica veicolo, usare modello/ECU corretti ed eseguire la procedura solo con batteria stabile."; }
                if (fr) { return "Configuration/adaptation : v\u00e9rifiez \u00e9quipement et codage v\u00e9hicule, utilisez le bon mod\u00e8le/ECU, et ex\u00e9cutez la proc\u00e9dure uniquement avec tension batterie stable."; }
                if (es) { return "Configuraci\u00f3n/adaptaci\u00f3n: compruebe equipamiento y codificaci\u00f3n, use modelo/ECU correcto y ejecute la funci\u00f3n solo con tensi\u00f3n estable."; }
                if (de) { return "Konfiguration/Anpassung: Fahrzeugausstattung und Codierung pr\u00fcfen, korrektes Modell/ECU verwenden und nur mit stabiler Batteriespannung ausf\u00fchren."; }
                return "Configuration/adaptation fault: verify vehicle equipment and coding, use the correct model/ECU, and run the guided function only with stable battery voltage.";
            }
            // No keyword matched, so the general guide is returned in the UI language.
            if (ja) { return "一般故障コード: ライブデータから開始し、故障が実車状態と一致するか確認してください。利用可能な関連テストを実行し、コネクタ、配線、電源/アース、故障文に記載された部品を点検してください。"; }
            if (da) { return "Generel fejlkode: Start med livedata, kontroller om fejlen passer til bilens faktiske tilstand, k\u00f8r relevant test hvis muligt, og kontroller stik, ledninger, str\u00f8m/stel og komponenten i fejlteksten."; }
            if (it) { return "Codice errore generale: iniziare dai dati live, verificare se il difetto corrisponde allo stato reale, eseguire il test relativo se possibile e controllare connettori, cablaggio, alimentazione/massa e componente indicato."; }
            if (fr) { return "Code d\u00e9faut g\u00e9n\u00e9ral : commencez par les donn\u00e9es live, v\u00e9rifiez si le d\u00e9faut correspond \u00e0 l'\u00e9tat r\u00e9el, ex\u00e9cutez le test li\u00e9 si possible, puis v\u00e9rifiez connecteurs, c\u00e2blage, alimentation/masse et composant indiqu\u00e9."; }
            if (es) { return "C\u00f3digo de aver\u00eda general: empiece con datos en vivo, compruebe si coincide con el estado real, ejecute el test relacionado si existe y revise conectores, cableado, alimentaci\u00f3n/masa y componente indicado."; }
            if (de) { return "Allgemeiner Fehlercode: Mit Live-Daten beginnen, pr\u00fcfen ob der Fehler zum Zustand passt, passenden Test ausf\u00fchren und Stecker, Kabel, Versorgung/Masse sowie genanntes Bauteil pr\u00fcfen."; }
            // Reached only when the UI language is none of those handled above. Unlike the
            // categorized texts, this check tests the fault language code with
            // IsJapaneseLanguageName.
            if (IsJapaneseLanguageName(lang)) { return "一般故障コード: ライブデータから開始し、故障が実車状態と一致するか確認し、可能な場合は関連テストを実行し、その後コネクタ、配線、電源/アース、および故障文に記載された部品を確認してください。"; }
            return "General fault code: start with live data, check whether the fault matches the real vehicle condition, run the related test where available, then check connectors, wiring, power/ground, and the component named in the fault.";
        }

        /// <summary>
        /// Removes one leading "Guided explanation:" label and then one leading "Guide:" label,
        /// ignoring case. For example, "Guided explanation: Guide: Check fuse" becomes "Check
        /// fuse". Blank input gives an empty string.
        /// </summary>
        private static string CleanFaultGuideText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) { return string.Empty; }
            string t = text.Trim();
            t = Regex.Replace(t, @"(?i)^\s*Guided\s+explanation:\s*", string.Empty).Trim();
            t = Regex.Replace(t, @"(?i)^\s*Guide:\s*", string.Empty).Trim();
            return t;
        }

        /// <summary>
        /// Reduces a raw GENERAL entry to a bare identifier. The optional "GENERAL =" prefix is
        /// dropped ignoring case, every "$" is removed, and a single remaining character gets a
        /// leading zero. Example: "GENERAL = $5" becomes "5" and then "05", while "$1A" becomes
        /// "1A".
        /// </summary>
        private static string CleanFaultGeneralValue(string value)
        {
            string s = CleanText(value);
            if (string.IsNullOrWhiteSpace(s)) { return string.Empty; }
            s = Regex.Replace(s, @"^\s*GENERAL\s*=\s*", string.Empty, RegexOptions.IgnoreCase).Trim();
            s = s.Replace("$", string.Empty).Trim();
            if (s.Length == 1) { s = "0" + s; }
            return s;
        }

        /// <summary>
        /// Shared trim helper that maps null, empty and whitespace-only input to an empty string,
        /// so callers never receive null.
        /// </summary>
        private static string CleanText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Rewrites text for normal users by removing internal source tags and replacing internal
        /// wording with neutral terms. The steps run in order, so earlier replacements decide what
        /// later patterns can still see. Blank input gives an empty string.
        /// </summary>
        private static string ReleaseUiText(string s)
        {
            string t = CleanText(s);
            if (string.IsNullOrWhiteSpace(t)) { return string.Empty; }

            // Preserve real CAN/J2534 traffic lines for service/advanced info.
            if (Regex.IsMatch(t, @"(?:^|\s)(TX|RX)\s*[:=]\s*[0-9A-Fa-f]{2}(?:\s+[0-9A-Fa-f]{2}){1,}", RegexOptions.IgnoreCase))
            {
                return t;
            }

            // Hide internal/source labels from normal user-facing text.
            t = Regex.Replace(t, @"(?i)\s*/\s*source\s*=\s*[^/\r\n]+", string.Empty);
            t = Regex.Replace(t, @"(?i)\b(Source|System)\s*:\s*(WSDC32[-_A-Z0-9]*|SDC[-_A-Z0-9]*|wsdc-auto|sdc-classic)\b", string.Empty);
            t = Regex.Replace(t, @"(?i)\bWDSC32\b", string.Empty);
            t = Regex.Replace(t, @"(?i)\bWSDC32[_\-A-Z0-9]*\b", string.Empty);
            t = Regex.Replace(t, @"(?i)\bSDC[_\-A-Z0-9]*\b", string.Empty);
            t = Regex.Replace(t, @"(?i)\bwsdc-auto\b", string.Empty);
            t = Regex.Replace(t, @"(?i)\bsdc-classic\b", string.Empty);

            // Preserve important release safety wording while removing labels that
            // still hint at source/developer bridge details.
            t = Regex.Replace(t, @"(?i)\bOriginal\s+JSON\b", "Diagnostic");
            // Keeps the following word and drops "original", so "original procedure" becomes
            // "procedure". The standalone pass below removes any remaining occurrences.
            t = Regex.Replace(t, @"(?i)\boriginal\s+(diagnostic|procedure|prompt|prompts|flow|source|text|strings|file|help|context|ECU|PC)\b", "$1");
            t = Regex.Replace(t, @"(?i)\bOriginal\b", string.Empty);
            t = Regex.Replace(t, @"(?i)\bmap[- ]missing\b", "live vehicle communication");
            t = Regex.Replace(t, @"(?i)\bsource\s*:\s*", string.Empty);
            t = Regex.Replace(t, @"(?i)\bsource\s*=\s*", string.Empty);
            t = Regex.Replace(t, @"(?i)Backend capture CAN still log traffic", "Vehicle communication logging is available.");
            t = Regex.Replace(t, @"(?i)Backend live[- ]forward", "live vehicle communication");
            t = Regex.Replace(t, @"(?i)Backend bridge", "vehicle communication interface");
            t = Regex.Replace(t, @"(?i)\bBackend\b", "vehicle communication interface");
            t = Regex.Replace(t, @"(?i)\bBackend Forward\b", "safety lock");
            t = Regex.Replace(t, @"(?i)\bJSON\b", "data");
            t = Regex.Replace(t, @"(?i)\bdeveloper\b", "service");
            t = Regex.Replace(t, @"(?i)\bengineer\b", "service");
            t = Regex.Replace(t, @"(?i)\bTX/RX\b", "communication");

            // The removals above leave doubled spaces and gaps, so every whitespace run, line
            // breaks included, is collapsed to one space before the final trim.
            t = Regex.Replace(t, @"\s+", " ").Trim();
            return t;
        }

        private string TextCatalogue()
        {
            string l = SelectedUiLanguage();
            return "Mapped";
        }

        /// <summary>
        /// Overload that uses the brand of the current vehicle selection.
        /// </summary>
        private EcuDefIndexItem FindDefinition(string vehicle, string ecuName)
        {
            return FindDefinition(vehicle, ecuName, CurrentSelectionBrandKey());
        }

        private string CurrentSelectionBrandKey()
        {
            // The stored current vehicle wins. The model combo's selection is used only when none
            // is stored; a missing combo or a selection that is not a VehicleItem leaves null for
            // VehicleBrandKey.
            VehicleItem v = _currentVehicle ?? (_modelCombo != null ? _modelCombo.SelectedItem as VehicleItem : null);
            return VehicleBrandKey(v);
        }

        /// <summary>
        /// Finds the definition for an ECU name within one vehicle in four passes of decreasing
        /// strictness. The passes are an exact normalized name with the WSDC32_AUTO source, any
        /// exact name, a substring or token match with that source, and then a substring or token
        /// match over all definitions. Returns null when nothing matches.
        /// </summary>
        private EcuDefIndexItem FindDefinition(string vehicle, string ecuName, string brandKey)
        {
            string reqBrand = brandKey ?? string.Empty;
            string requested = Normalize(ecuName);
            // Vehicle names are compared ignoring case. A blank requested brand keeps every brand,
            // and a definition with no brand key is kept for any brand.
            List<EcuDefIndexItem> sameVehicle = _definitions
                .Where(d => string.Equals(d.vehicle, vehicle, StringComparison.OrdinalIgnoreCase))
                .Where(d => string.IsNullOrWhiteSpace(reqBrand) || string.IsNullOrWhiteSpace(d.brandKey) || string.Equals(d.brandKey, reqBrand, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // GetIndexSource returns null when the item has no source property. Convert.ToString
            // then gives an empty string, so the source-preferring passes never match and the
            // general passes decide.
            EcuDefIndexItem exactPC = sameVehicle.FirstOrDefault(d => string.Equals(Normalize(d.ecu), requested, StringComparison.OrdinalIgnoreCase) && string.Equals(Convert.ToString(GetIndexSource(d)), "WSDC32_AUTO", StringComparison.OrdinalIgnoreCase));
            if (exactPC != null) { return exactPC; }
            EcuDefIndexItem exact = sameVehicle.FirstOrDefault(d => string.Equals(Normalize(d.ecu), requested, StringComparison.OrdinalIgnoreCase));
            if (exact != null) { return exact; }
            foreach (EcuDefIndexItem d in sameVehicle.Where(d => string.Equals(Convert.ToString(GetIndexSource(d)), "WSDC32_AUTO", StringComparison.OrdinalIgnoreCase)))
            {
                string n = Normalize(d.ecu);
                // Example: a requested "engine control unit" matches a definition "engine" by
                // containment, and matches "control engine" through TokenMatch because both tokens
                // appear. The first definition in list order wins.
                if (requested.Contains(n) || n.Contains(requested) || TokenMatch(requested, n)) { return d; }
            }
            foreach (EcuDefIndexItem d in sameVehicle)
            {
                string n = Normalize(d.ecu);
                if (requested.Contains(n) || n.Contains(requested) || TokenMatch(requested, n)) { return d; }
            }
            return null;
        }

        /// <summary>
        /// Reads the source value through reflection, so this compiles whether or not
        /// EcuDefIndexItem declares it. GetProperty(string) finds only public properties, not
        /// fields.
        /// </summary>
        private static object GetIndexSource(EcuDefIndexItem d)
        {
            PropertyInfo p = typeof(EcuDefIndexItem).GetProperty("source");
            return p != null ? p.GetValue(d, null) : null;
        }

        /// <summary>
        /// True when enough tokens of b appear as substrings of a, counting only tokens longer than
        /// two characters. A one-token b needs one hit; a longer b needs two. Example: b "abs pump"
        /// against a "abs pump relay" gives two hits and matches. A b of "ab" never matches because
        /// its only token is too short.
        /// </summary>
        private static bool TokenMatch(string a, string b)
        {
            string[] tokens = b.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) { return false; }
            int hits = tokens.Count(t => t.Length > 2 && a.Contains(t));
            return hits >= Math.Min(2, tokens.Length);
        }

        /// <summary>
        /// Lowercases invariantly, drops dots, turns slashes and hyphens into spaces, then trims.
        /// For example, "A.B.S/ESP-Unit" becomes "abs esp unit", and null gives an empty string.
        /// </summary>
        private static string Normalize(string s)
        {
            return (s ?? string.Empty).ToLowerInvariant().Replace(".", "").Replace("/", " ").Replace("-", " ").Trim();
        }

        /// <summary>
        /// Rebuilds the interface dropdown. The simulation entry always comes first, then the
        /// interfaces the backend lists, then one entry per native provider profile. Finally the
        /// last used entry is reselected and the settings are saved.
        /// </summary>
        private void RescanDevices()
        {
            // The flag stays raised while items are cleared and re-added, and is lowered just
            // before SaveSettings.
            _loadingDevices = true;
            _deviceCombo.Items.Clear();
            _deviceCombo.Items.Add(MakeSimulationDevice());
            try
            {
                string json = Backend.ListDevicesJson();
                JDeviceList list = _json.Deserialize<JDeviceList>(json);
                if (list != null && list.devices != null)
                {
                    List<JDeviceInfo> j2534Devices = list.devices.ToList();
                    foreach (JDeviceInfo d in j2534Devices)
                    {
                        // Devices without a DLL path are skipped, and a DLL already present
                        // (compared ignoring case) is added only once.
                        if (!string.IsNullOrEmpty(d.dll) && !_deviceCombo.Items.OfType<JDeviceInfo>().Any(x => string.Equals(x.dll, d.dll, StringComparison.OrdinalIgnoreCase)))
                        {
                            _deviceCombo.Items.Add(d);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed listing or parse is only logged; the dropdown still gets the simulation
                // entry and the native profiles added below.
                AppendLog("Device parse error: " + ex.Message);
            }

            // Also expose WideComm/SCANMATIK native-provider profiles in the
            // same VCI/J2534 dropdown so the USA-made interface can be selected
            // from the normal VCI combobox instead of only from Service / Advanced.
            foreach (string profile in NativeBackendProfiles())
            {
                _deviceCombo.Items.Add(MakeNativeProviderDevice(profile));
            }

            SelectLastUsedVci();

            _loadingDevices = false;
            SaveSettings();
            // The counts leave out the simulation entry and split the rest into plain interfaces
            // and native provider profiles for the status line.
            int j2534Count = _deviceCombo.Items.OfType<JDeviceInfo>().Count(x => !IsSimulationDevice(x) && !IsNativeProviderDevice(x));
            int nativeCount = _deviceCombo.Items.OfType<JDeviceInfo>().Count(x => IsNativeProviderDevice(x));
            RefreshNativeProviderStatus(false);
            SetStatus(j2534Count + " J2534 device(s) found. " + nativeCount + " native provider profile(s) available in the same VCI dropdown.");
        }

        /// <summary>
        /// Scans a key=value file for the first line whose key matches ignoring case, and returns
        /// its trimmed value. Lines without "=" or starting with "=" are skipped. A missing file, a
        /// read error or no match gives an empty string.
        /// </summary>
        private string GetSettingFromFile(string settingsFile, string key)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(settingsFile) || !File.Exists(settingsFile)) { return string.Empty; }
                string[] lines = File.ReadAllLines(settingsFile, Encoding.UTF8);
                foreach (string line in lines)
                {
                    int idx = line.IndexOf('=');
                    if (idx <= 0) { continue; }
                    string k = line.Substring(0, idx).Trim();
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) { return line.Substring(idx + 1).Trim(); }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Looks the key up in the current, legacy and install settings files, in that order. The
        /// first non-blank value wins, so an empty value in an earlier file falls through to later
        /// ones.
        /// </summary>
        private string GetSetting(string key)
        {
            try
            {
                string[] paths = new string[] { _settingsPath, _legacySettingsPath, _installSettingsPath };
                foreach (string p in paths)
                {
                    string v = GetSettingFromFile(p, key);
                    if (!string.IsNullOrWhiteSpace(v)) { return v; }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Only "1", "true", "on" or "yes" count as enabled, in any case and ignoring surrounding
        /// spaces. Everything else, such as "0", "off" or blank, counts as off.
        /// </summary>
        private static bool IsDarkModeEnabledValue(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) { return false; }
            raw = raw.Trim();
            return string.Equals(raw, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "on", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(raw, "yes", StringComparison.OrdinalIgnoreCase);
        }

        // Collect every known Chrysler/Mercedes/other-brand profile's
        // settings.ini so a dark-mode choice made on one brand is not shadowed
        // by a brand's own (potentially stale) copy.
        private IEnumerable<string> DarkModeSettingsPaths()
        {
            // Builds an ordered list with no duplicates. Paths are listed whether or not their
            // files exist.
            List<string> paths = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Each path is made absolute for duplicate detection, and the comparison ignores case.
            // If GetFullPath throws, the raw path is kept.
            Action<string> add = delegate(string p)
            {
                if (string.IsNullOrWhiteSpace(p)) { return; }
                try { p = Path.GetFullPath(p); } catch { }
                if (seen.Add(p)) { paths.Add(p); }
            };

            string sharedCommon = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelsaNex", "CylaFen", "settings.ini");
            string sharedApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelsaNex", "CylaFen", "settings.ini");

            // Reading the global path may throw, so it is guarded on its own and the other
            // candidates are still added.
            try { add(BrandContext.GlobalSettingsPath); } catch { }
            add(sharedCommon);

            // Prefer the currently loaded brand first so the active UI feels
            // authoritative when multiple legacy/per-brand copies disagree.
            add(_settingsPath);

            try
            {
                // Adds three candidates per profile. A failure while enumerating profiles stops
                // this loop but keeps the paths already collected and the ones added after it.
                foreach (BrandProfile profile in BrandContext.AllProfiles)
                {
                    if (profile == null) { continue; }
                    add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelsaNex", profile.SessionLogSubfolder, "settings.ini"));
                    add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SelsaNex", profile.SettingsFolderName, "settings.ini"));
                    add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelsaNex", "CylaFen", profile.SettingsFolderName, "settings.ini"));
                }
            }
            catch { }

            add(_legacySettingsPath);
            add(sharedApp);
            add(_installSettingsPath);
            return paths;
        }

        // Dark Mode is meant to be system-wide: the authoritative settings file
        // holds the value, and the copies in every other known brand settings
        // file are stripped so they cannot override it.
        private string GetDarkModeSetting()
        {
            // The authoritative path comes from DarkModeAuthoritativeSettingsPath. It is excluded
            // from stripping by a case-insensitive string comparison with each candidate path.
            string best = DarkModeAuthoritativeSettingsPath();
            string direct = GetSettingFromFile(best, "DarkMode");
            if (!string.IsNullOrWhiteSpace(direct))
            {
                // Authoritative/global copy already has a value. Other brand-local
                // copies should not keep stale/on values and override this.
                foreach (string p in DarkModeSettingsPaths())
                {
                    if (!string.Equals(p, best, StringComparison.OrdinalIgnoreCase)) { StripDarkModeFromFile(p); }
                }
                return direct;
            }
            // If the authoritative file has no value, do not let old per-brand
            // ON/OFF copies override the newly selected brand.
            foreach (string p in DarkModeSettingsPaths())
            {
                if (!string.Equals(p, best, StringComparison.OrdinalIgnoreCase)) { StripDarkModeFromFile(p); }
            }
            // Both branches pass every other path to StripDarkModeFromFile. They differ only in
            // what they return: the authoritative value, or an empty string when that file holds
            // no DarkMode value.
            return string.Empty;
        }
    }
}
