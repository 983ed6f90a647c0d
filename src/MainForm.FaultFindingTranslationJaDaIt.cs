/*
 * Translates the English text blocks of the guided fault-finding view into the interface language
 * the user selected. The instance dispatcher reads that language and hands the text to one static
 * translator per language; any language it does not recognise gets the text back unchanged. Each
 * translator keeps a running string and applies a fixed list of case-insensitive regex
 * replacements to it in source order, so every pattern sees the output of the ones before it.
 * Because of that, a longer phrase must come before any shorter phrase it contains. Null, empty
 * and whitespace-only input is returned as given at every level.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics.Eventing.Reader;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Turns fault-finding English into Japanese with one ordered pass per phrase over the
        /// whole block. It is static and reads no form state, so it depends only on its input. Each
        /// call to rx scans the full current string again, so the cost grows with the number of
        /// phrases times the text length.
        /// </summary>
        private static string TranslateJapaneseFaultFindingBlock(string text)
        {
            // Returns the same reference for null, "" or "   ", so Regex.Replace is never handed a
            // null string.
            if (string.IsNullOrWhiteSpace(text)) return text;
            // The running text that every rx call reads and overwrites; it ends up as the method's
            // return value.
            string result = text;
            // The anonymous delegate captures the local result, so each call replaces the shared
            // variable in place. The next call then works on the already translated text instead
            // of the original.
            Action<string, string> rx = delegate(string pattern, string replacement)
            {
                // Regex.Replace returns a new string and leaves the input untouched. The
                // IgnoreCase flag here holds for every pattern unless the pattern turns it off
                // inline. In a replacement string a "$" starts a substitution, so a translation
                // that needs a literal dollar sign must write "$$".
                result = Regex.Replace(result, pattern, replacement, RegexOptions.IgnoreCase);
            };

            rx("\\bCONNECTION\\b", "接続");
            rx("\\bCHECK THIS STEP\\b", "このステップを確認");
            rx("\\bANSWER CHOICES\\b", "回答選択");
            rx("\\bFAULT REFERENCE\\b", "故障参照");
            rx("\\bFAULT GUIDE\\b", "故障ガイド");
            rx("\\bECU / WORKSHOP GUIDE\\b", "ECU / ワークショップガイド");

            // Checklist step titles. Each phrase has no anchors, so it is replaced wherever it
            // appears inside a longer line as well.
            rx("Check battery voltage", "バッテリー電圧確認");
            rx("Check ECU supply and ground", "ECU電源とアース確認");
            rx("Check connector / pins / wiring", "コネクタ / ピン / 配線確認");
            rx("Check matching live parameter", "関連ライブパラメータ確認");
            rx("Run matching actuator test if available", "関連アクチュエータテストを実行");
            rx("Clear fault and reread ECU memory", "故障を消去してECUメモリを再読取");
            rx("Check ECU supply and ground", "ECU電源とアース確認");
            rx("Check connector / pins / wiring", "コネクタ / ピン / 配線確認");
            rx("Check matching live parameter", "関連ライブパラメータ確認");
            rx("Run matching actuator test if available", "関連アクチュエータテストを実行");
            rx("Clear fault and re-read ECU memory", "故障を消去してECUメモリを再読取");
            // Full checklist sentences. These are matched as whole strings, so the English must
            // match word for word, apart from case, for the translation to apply.
            rx("Verify ECU permanent supply, ignition supply and ground path", "ECU常時電源、イグニッション電源、アース経路を確認してください");
            rx("Compare live supply/voltage values when the ECU exposes them", "ECUが値を公開している場合はライブ電源/電圧値と比較してください");
            rx("Open live parameters and compare the related sensor/value/status with the real vehicle condition", "ライブパラメータを開き、関連するセンサー/値/状態を実車状態と比較してください");
            rx("Import the matching actuator/cycle into this Fault Finding window", "一致するアクチュエータ/サイクルをこの故障診断ウィンドウに読み込んでください");
            rx("Run it here with the normal SDx safety confirmation, without changing the main page", "メイン画面を変更せず、通常のSDx安全確認でここから実行してください");
            rx("After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return", "原因を修理した後、故障結果を消去し、ECUメモリを再読取して故障が再発しないことを確認してください");
            // The replacement ends in a colon. The item text that follows the English phrase stays
            // after it, untranslated.
            rx("Inspect the connector and wiring for", "コネクタと配線を点検してください:");
            rx("Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history", "ECUコネクタロック、水侵入、腐食、端子後退、端子保持力、コネクタ付近の断線、修理履歴を確認してください");
            rx("Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU", "故障文に記載された部品を確認し、部品とECU間の信号線、電源線、アース線を追跡してください");
            // "\\+" escapes the plus so it matches a literal "+" and is not read as a regex
            // quantifier; the "/" characters need no escaping.
            rx("For CAN/K-line faults, check diagnostic/CAN line continuity and short to \\+/ground before replacing modules", "CAN/K-line故障では、モジュール交換前に診断/CANラインの導通と電源/アース短絡を確認してください");
            rx("Use the matching wiring reference below when available for connector and pin checks", "利用可能な場合は、下記の一致する配線資料をコネクタ/ピン確認に使用してください");
            rx("No exact involved live parameter matched this specific fault/check step", "この故障/確認ステップに完全一致する関連ライブパラメータはありません");
            rx("Involved Live Parameters for this fault", "この故障に関連するライブパラメータ");
            rx("Imported Actions / Cycles for this fault", "この故障に関連するアクション/サイクル");
            rx("Select step 5 or click Import Actions to load matching actuators/cycles here", "ステップ5を選択するか、アクション読込をクリックして一致するアクチュエータ/サイクルをここに読み込んでください");
            rx("Current result", "現在の結果");
            // Result-panel guidance. This sentence contains "answer", so it is placed before the
            // bare "Answer" pattern below, which would otherwise consume that word first.
            rx("Stop here: this answer identifies the likely cause", "ここで停止: この回答は原因候補を示しています");
            rx("Repair/verify this item, then clear and re-read ECU memory", "この項目を修理/確認してから、故障を消去しECUメモリを再読取してください");
            rx("Continue to the next guided check", "次のガイド確認へ進んでください");
            // There is no \b here, so any occurrence in any case is replaced, including inside a
            // longer word.
            rx("Answer", "回答");
            rx("OK", "OK");
            rx("SHOW LIVE", "ライブ表示");
            rx("MANUAL CHECK", "手動確認");
            rx("IMPORT ACTIONS", "アクション読込");
            // The plus is escaped for the pattern only; in the replacement "+" is literal text and
            // needs no escape.
            rx("CLEAR \\+ RE-READ", "消去 + 再読取");
            rx("Model plug type", "モデルプラグタイプ");
            rx("ECU diagnostic pin", "ECU診断ピン");
            rx("Supported under / also named", "対応名 / 別名");
            // "\\." limits the match to a real full stop; an unescaped dot would match any
            // character at the end of the sentence.
            rx("Verify battery/support voltage before diagnosis\\.", "診断前にバッテリー/サポート電圧を確認してください。");
            rx("Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\\.", "診断、コーディング、アクチュエータテスト、消去作業では安定化電源を使用してください。");
            rx("General fault code", "一般故障コード");
            rx("start with live data", "ライブデータから開始");
            rx("check whether the fault matches the real vehicle condition", "故障が実車状態と一致するか確認");
            rx("run the related test where available", "利用可能な関連テストを実行");
            rx("then check connectors, wiring, power/ground, and the component named in the fault", "その後、コネクタ、配線、電源/アース、故障文に記載された部品を確認");
            rx("check connectors, wiring, power/ground", "コネクタ、配線、電源/アースを確認");
            rx("ECU / WORKSHOP GUIDE", "ECU / ワークショップガイド");
            rx("Selected ECU", "選択ECU");
            // These short labels carry no word boundaries and run near the end, after the longer
            // sentences that contain the same words have already been replaced.
            rx("System", "システム");
            rx("Reference", "参照");
            rx("Supported as", "対応名");
            rx("Model note", "モデル注記");
            rx("Supported SDx model overview", "対応SDxモデル概要");
            rx("Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour", "コネクタ/ピン: 正確なコネクタ番号、端子番号、配線色は選択モデルの配線図/マニュアルを使用してください");
            rx("Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed", "電源、アース、コネクタ状態、ライブ値、アクチュエータ/サイクル確認が完了するまで部品交換しないでください");
            // Instructions for the OK / Not OK buttons. The escaped full stop keeps the match to
            // the complete sentence.
            rx("Confirm OK when this check is correct\\.", "この確認が正常ならOKを選択してください。");
            rx("Choose Not OK when this step finds the likely cause\\.", "このステップで原因が見つかった場合はNGを選択してください。");
            // The longer checklist prompt comes first, so "Follow the checklist" alone only
            // catches text where the "and confirm" part is absent.
            rx("Follow the checklist and confirm OK / Not OK", "チェックリストに従ってOK確認 / NGを選択してください");
            rx("Follow the checklist", "チェックリストに従ってください");
            // These run after the sentences that contain "Not OK". The phrase with the "- likely
            // cause found" suffix comes before plain "Not OK". Traced: "Not OK - likely cause
            // found" becomes "NG - 原因候補を検出"; with the order reversed it would become "NG -
            // likely cause found", and this line would then no longer match.
            rx("Not OK - likely cause found", "NG - 原因候補を検出");
            rx("Not OK", "NG");
            rx("Opening faults page complete", "故障ページを開きました");
            rx("Opening faults page", "故障ページを開いています");
            rx("Main Diagnostics complete", "メイン診断完了");
            rx("Select an ECU-specific", "ECU固有の");
            rx("guided procedure", "ガイド手順");
            // \b needs a non-word character or a string edge on each side, so "STEP 3" becomes
            // "ステップ 3" while "STEPS" is left alone. With IgnoreCase a lowercase "step" or
            // "result" is matched too, so these run last, after every sentence that contains them.
            rx("\\bSTEP\\b", "ステップ");
            rx("\\bRESULT\\b", "結果");
            // Any English that no pattern matched is returned as it was, mixed in with the
            // translated parts.
            return result;
        }

        /// <summary>
        /// Picks the translator for the current interface language and returns its output. The
        /// language is read again on every call, so changing the selection affects the next block
        /// that is translated without any cache to reset.
        /// </summary>
        private string TranslateFaultFindingBlockForUi(string text)
        {
            // Empty or whitespace text goes straight back without querying the language at all.
            if (string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            // Read once, so all of the checks below compare the same value.
            string lang = SelectedUiLanguage();

            // Japanese is recognised through a helper, while the other languages are compared by
            // exact native name. It is checked first, so it takes precedence if a name could
            // satisfy more than one test.
            if (IsJapaneseLanguageName(lang))
            {
                return TranslateJapaneseFaultFindingBlock(text);
            }

            // Ordinal comparison is exact and case-sensitive: "Dansk" matches but "dansk" or
            // "DANSK" fall through to the checks below.
            if (string.Equals(lang, "Dansk", StringComparison.Ordinal))
            {
                return TranslateFaultFindingBlockDa(text);
            }

            if (string.Equals(lang, "Italiano", StringComparison.Ordinal))
            {
                return TranslateFaultFindingBlockIt(text);
            }

            // French, Spanish and German are passed to their own translator methods in the same
            // way.
            if (string.Equals(lang, "Français", StringComparison.Ordinal))
            {
                return TranslateFaultFindingBlockFr(text);
            }

            if (string.Equals(lang, "Español", StringComparison.Ordinal))
            {
                return TranslateFaultFindingBlockEs(text);
            }

            if (string.Equals(lang, "Deutsch", StringComparison.Ordinal))
            {
                return TranslateFaultFindingBlockDe(text);
            }

            // Reached for any name not listed above, including English, so the source text is
            // shown as is.
            return text;
        }

        /// <summary>
        /// Danish translator. Whole sentences run first, then short case-insensitive labels with
        /// word boundaries, and last the uppercase section headings with case sensitivity switched
        /// back on.
        /// </summary>
        private static string TranslateFaultFindingBlockDa(string text)
        {
            // Repeats the dispatcher's empty-text check, so the method behaves the same when it is
            // called on its own.
            if (string.IsNullOrWhiteSpace(text)) return text;
            string result = text;
            Action<string, string> rx = delegate(string pattern, string replacement)
            {
                result = Regex.Replace(result, pattern, replacement, RegexOptions.IgnoreCase);
            };
            // Status line for the catalogue opened over all OBD2 ECUs. IgnoreCase means "ALL" and
            // "all" both match. The shorter variant on the next line needs "opened." directly, so
            // it never overlaps with this one.
            rx("Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\\. Select a fault row to open the guided test\\.", "Fejlsøgning katalog åbnet for ALLE OBD2 ECU'er i valgt model. Vælg en fejlrække for at åbne den guidede test.");
            rx("Fault Finding catalogue opened\\. Select a fault row to open the guided test\\.", "Fejlsøgning katalog åbnet. Vælg en fejlrække for at åbne den guidede test.");
            rx("Fault Finding live parameters loaded for this step\\. Use Show on the matching value\\.", "Fejlsøgning live-parametre indlæst for dette trin. Brug Vis på den tilhørende værdi.");
            rx("Fault Finding imported matching Actions/Cycles\\. Use Run inside the Fault Finding window\\.", "Fejlsøgning importerede tilhørende handlinger/cyklusser. Brug Kør inde i Fejlsøgning vinduet.");
            // Only the fixed prefix is translated; the ECU or fault name that follows stays as it
            // was.
            rx("Fault Finding opened for", "Fejlsøgning åbnet for");
            rx("Follow the checklist and confirm OK / Not OK", "Følg tjeklisten og bekræft OK / Ikke OK");
            rx("Follow the checklist", "Følg tjeklisten");
            // A two-sentence message matched as one pattern. Both full stops are escaped, so the
            // text must be exactly these two sentences with a single space between them.
            rx("No exact SDx ECU reference loaded yet\\. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation\\.", "Ingen præcis SDx ECU reference er indlæst endnu. Brug tilslutningen og tjeklisten ovenfor, og kontroller derefter præcise stik-/bendata i officiel værkstedsdokumentation.");
            rx("Verify battery/support voltage before diagnosis\\.", "Kontroller batteri-/støttespænding før diagnose.");
            rx("Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\\.", "Brug en stabil strømforsyning ved al diagnose, kodning, aktuatortest og sletning.");
            rx("Verify ECU permanent supply, ignition supply and ground path", "Kontroller ECU konstant forsyning, tændingsforsyning og stelforbindelse");
            rx("Compare live supply/voltage values when the ECU exposes them", "Sammenlign live forsynings-/spændingsværdier når ECU'en viser dem");
            rx("Open live parameters and compare the related sensor/value/status with the real vehicle condition", "Åbn live-parametre og sammenlign den relaterede sensor/værdi/status med bilens faktiske tilstand");
            rx("Import the matching actuator/cycle into this Fault Finding window", "Importer den tilhørende aktuator/cyklus til dette Fejlsøgning vindue");
            rx("Run it here with the normal SDx safety confirmation, without changing the main page", "Kør den her med den normale SDx sikkerhedsbekræftelse uden at skifte hovedside");
            rx("After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return", "Når årsagen er repareret, slet fejlresultatet og læs ECU hukommelsen igen for at bekræfte at fejlen ikke vender tilbage");
            rx("Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history", "Kontroller ECU stiklås, vandindtrængning, korrosion, tilbagetrykkede terminaler, benspænding, knækket ledning ved stikket og reparationshistorik");
            rx("Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU", "Kontroller den komponent der nævnes i fejlteksten, og følg derefter signalledning, forsyningsledning og stelledning mellem komponent og ECU");
            // Literal "+" escaped as in the other translators; the replacement spells it out as
            // "plus".
            rx("For CAN/K-line faults, check diagnostic/CAN line continuity and short to \\+/ground before replacing modules", "Ved CAN/K-line fejl, kontroller diagnose/CAN-liniens forbindelse samt kortslutning til plus/stel før moduler udskiftes");
            rx("Use the matching wiring reference below when available for connector and pin checks", "Brug den tilhørende ledningsreference nedenfor, når den findes, til stik- og benkontrol");
            rx("No exact involved live parameter matched this specific fault/check step", "Ingen præcis relateret live-parameter matcher dette fejl-/kontroltrin");
            rx("Involved Live Parameters for this fault", "Relaterede live-parametre for denne fejl");
            rx("Imported Actions / Cycles for this fault", "Importerede handlinger / cyklusser for denne fejl");
            rx("Select step 5 or click Import Actions to load matching actuators/cycles here", "Vælg trin 5 eller klik Importer handlinger for at indlæse tilhørende aktuatorer/cyklusser her");
            rx("Connect ECU first before importing actions/cycles\\.", "Tilslut ECU først før handlinger/cyklusser importeres.");
            rx("No matching actuator/cycle command for this fault\\. ECU menu/reference pages are filtered out\\.", "Ingen tilhørende aktuator-/cykluskommando for denne fejl. ECU menu-/referencesider er frasorteret.");
            // The pattern ends at the colon. The data-card question that follows it is left in its
            // source wording.
            rx("Guided data-card question\\. Choose OK when the answer/condition matches, or Not OK when it does not:", "Guidet dataspørgsmål. Vælg OK når svaret/tilstanden passer, eller Ikke OK når den ikke gør:");
            rx("Stop here: this answer identifies the likely cause", "Stop her: dette svar udpeger den sandsynlige årsag");
            rx("Repair/verify this item, then clear and re-read ECU memory", "Reparer/kontroller dette punkt, og slet og genindlæs derefter ECU hukommelsen");
            rx("Continue to the next guided check", "Fortsæt til næste guidede kontrol");
            rx("Confirm OK when this check is correct\\.", "Bekræft OK når denne kontrol er i orden.");
            rx("Choose Not OK when this step finds the likely cause\\.", "Vælg Ikke OK når dette trin finder den sandsynlige årsag.");
            rx("Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour", "Stik/ben: brug den valgte models ledningsdiagram/manual for præcist stiknummer, terminalnummer og ledningsfarve");
            rx("Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed", "Udskift ikke dele før forsyning, stel, stiktilstand, live-værdi og aktuator-/cykluskontroller er bekræftet");
            rx("Inspect the connector and wiring for", "Efterse stik og ledninger for");
            // Both spellings, "re-read" and "reread", are listed so either form of the checklist
            // title is translated.
            rx("Check battery voltage", "Kontroller batterispænding");
            rx("Check ECU supply and ground", "Kontroller ECU forsyning og stel");
            rx("Check connector / pins / wiring", "Kontroller stik / ben / ledninger");
            rx("Check matching live parameter", "Kontroller tilhørende live-parameter");
            rx("Run matching actuator test if available", "Kør tilhørende aktuatortest hvis tilgængelig");
            rx("Clear fault and re-read ECU memory", "Slet fejl og genindlæs ECU hukommelse");
            rx("Clear fault and reread ECU memory", "Slet fejl og genindlæs ECU hukommelse");
            // From here the labels are wrapped in \b, so they only match as whole words.
            // "\\bSelected ECU\\b" does not fire inside "UnSelected ECUs", for example.
            rx("\\bModel plug type\\b", "Model stiktype");
            rx("\\bECU diagnostic pin\\b", "ECU diagnoseben");
            rx("\\bSupported under / also named\\b", "Understøttet under / også kaldet");
            rx("\\bfault catalogue present\\b", "fejlkatalog findes");
            rx("\\bGeneral fault code\\b", "Generel fejlkode");
            rx("\\bSelected ECU\\b", "Valgt ECU");
            rx("\\bSupported SDx model overview\\b", "Understøttet SDx modeloversigt");
            rx("\\bSupported as\\b", "Understøttet som");
            rx("\\bModel note\\b", "Model note");
            rx("\\bCurrent result\\b", "Aktuelt resultat");
            // Must precede the bare "Not OK" rule. Traced: "Not OK - likely cause found" becomes
            // "Ikke OK - sandsynlig årsag fundet", and the next rule then finds no "Not OK" left.
            rx("\\bNot OK - likely cause found\\b", "Ikke OK - sandsynlig årsag fundet");
            rx("\\bNot OK\\b", "Ikke OK");
            // Case-insensitive, so "ERROR", "Error" and "error" all become "Fejl" when they stand
            // as a whole word.
            rx("\\bError\\b", "Fejl");

            // Uppercase labels after existing UI words have been translated.
            rx("(?-i)\\bCHECK THIS STEP\\b", "KONTROLLER DETTE TRIN");
            // "(?-i)" turns IgnoreCase off for the rest of the pattern, overriding the flag the
            // delegate passes. Only all-caps "ANSWER CHOICES" matches; "Answer choices" is left
            // alone.
            rx("(?-i)\\bANSWER CHOICES\\b", "SVARMULIGHEDER");
            rx("(?-i)\\bFAULT REFERENCE\\b", "FEJLREFERENCE");
            rx("(?-i)\\bFAULT GUIDE\\b", "FEJLGUIDE");
            // This heading has no \b anchors; the spaced slash makes the match exact without them.
            rx("(?-i)ECU / WORKSHOP GUIDE", "ECU / VÆRKSTEDSGUIDE");
            rx("(?-i)\\bCONNECTION\\b", "TILSLUTNING");
            rx("(?-i)\\bRESULT\\b", "RESULTAT");
            // The bare heading word runs after "CHECK THIS STEP". Traced: "CHECK THIS STEP"
            // becomes "KONTROLLER DETTE TRIN"; if this line ran first, the result would be "CHECK
            // THIS TRIN" and the longer rule would never match.
            rx("(?-i)\\bSTEP\\b", "TRIN");
            rx("(?-i)\\bSHOW LIVE\\b", "VIS LIVE");
            rx("(?-i)\\bMANUAL CHECK\\b", "MANUEL KONTROL");
            rx("(?-i)\\bIMPORT ACTIONS\\b", "IMPORTER HANDLINGER");
            // Escaped plus, case-sensitive, matching the button caption exactly as written in
            // capitals.
            rx("(?-i)CLEAR \\+ RE-READ", "RYD + LÆS IGEN");
            // Unmatched English is carried through unchanged.
            return result;
        }

        /// <summary>
        /// Italian translator, built like the Danish one with the same phrase order: long
        /// sentences, then checklist titles, then whole-word labels, then case-sensitive uppercase
        /// headings.
        /// </summary>
        private static string TranslateFaultFindingBlockIt(string text)
        {
            // Same empty-text passthrough as the other translators, so a direct call on null
            // returns null.
            if (string.IsNullOrWhiteSpace(text)) return text;
            string result = text;
            Action<string, string> rx = delegate(string pattern, string replacement)
            {
                result = Regex.Replace(result, pattern, replacement, RegexOptions.IgnoreCase);
            };
            // The full "ALL OBD2 ECUs" status line comes before its shorter sibling, matching the
            // Danish layout one for one.
            rx("Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\\. Select a fault row to open the guided test\\.", "Catalogo Ricerca guasto aperto per TUTTE le ECU OBD2 del modello selezionato. Selezionare una riga guasto per aprire il test guidato.");
            rx("Fault Finding catalogue opened\\. Select a fault row to open the guided test\\.", "Catalogo Ricerca guasto aperto. Selezionare una riga guasto per aprire il test guidato.");
            rx("Fault Finding live parameters loaded for this step\\. Use Show on the matching value\\.", "Parametri live di Ricerca guasto caricati per questo passo. Usare Mostra sul valore corrispondente.");
            rx("Fault Finding imported matching Actions/Cycles\\. Use Run inside the Fault Finding window\\.", "Ricerca guasto ha importato azioni/cicli corrispondenti. Usare Esegui nella finestra Ricerca guasto.");
            rx("Fault Finding opened for", "Ricerca guasto aperta per");
            // The longer checklist prompt comes before "Follow the checklist", otherwise the
            // prefix would be replaced and leave "and confirm OK / Not OK" in English.
            rx("Follow the checklist and confirm OK / Not OK", "Seguire la checklist e confermare OK / Non OK");
            rx("Follow the checklist", "Seguire la checklist");
            rx("No exact SDx ECU reference loaded yet\\. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation\\.", "Nessun riferimento ECU SDx esatto ancora caricato. Usare collegamento e checklist sopra, quindi verificare i dati esatti di connettore/pin nella documentazione ufficiale di officina.");
            rx("Verify battery/support voltage before diagnosis\\.", "Verificare la tensione batteria/di supporto prima della diagnosi.");
            rx("Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing\\.", "Usare un'alimentazione stabile per diagnosi, codifica, test attuatori e cancellazione.");
            rx("Verify ECU permanent supply, ignition supply and ground path", "Verificare alimentazione permanente ECU, alimentazione sotto chiave e percorso di massa");
            rx("Compare live supply/voltage values when the ECU exposes them", "Confrontare i valori live di alimentazione/tensione quando la ECU li espone");
            rx("Open live parameters and compare the related sensor/value/status with the real vehicle condition", "Aprire i parametri live e confrontare sensore/valore/stato correlati con lo stato reale del veicolo");
            rx("Import the matching actuator/cycle into this Fault Finding window", "Importare l'attuatore/ciclo corrispondente in questa finestra Ricerca guasto");
            rx("Run it here with the normal SDx safety confirmation, without changing the main page", "Eseguirlo qui con la normale conferma di sicurezza SDx, senza cambiare la pagina principale");
            rx("After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return", "Dopo la riparazione della causa, cancellare il risultato e rileggere la memoria ECU per confermare che il guasto non ritorni");
            rx("Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history", "Controllare blocco connettore ECU, infiltrazioni d'acqua, corrosione, terminali arretrati, tenuta dei pin, filo rotto vicino al connettore e storico riparazioni");
            rx("Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU", "Controllare il componente indicato nel testo del guasto, quindi seguire filo segnale, filo alimentazione e filo massa tra componente ed ECU");
            // "\\+" matches the literal plus; the Italian text writes it as "positivo".
            rx("For CAN/K-line faults, check diagnostic/CAN line continuity and short to \\+/ground before replacing modules", "Per guasti CAN/K-line, controllare continuità della linea diagnosi/CAN e cortocircuiti verso positivo/massa prima di sostituire moduli");
            rx("Use the matching wiring reference below when available for connector and pin checks", "Usare il riferimento cablaggio corrispondente qui sotto, se disponibile, per i controlli di connettore e pin");
            rx("No exact involved live parameter matched this specific fault/check step", "Nessun parametro live correlato corrisponde esattamente a questo passo di guasto/controllo");
            rx("Involved Live Parameters for this fault", "Parametri live correlati per questo guasto");
            rx("Imported Actions / Cycles for this fault", "Azioni / cicli importati per questo guasto");
            rx("Select step 5 or click Import Actions to load matching actuators/cycles here", "Selezionare il passo 5 o fare clic su Importa azioni per caricare qui attuatori/cicli corrispondenti");
            rx("Connect ECU first before importing actions/cycles\\.", "Collegare prima la ECU prima di importare azioni/cicli.");
            rx("No matching actuator/cycle command for this fault\\. ECU menu/reference pages are filtered out\\.", "Nessun comando attuatore/ciclo corrispondente per questo guasto. Le pagine menu/riferimento ECU sono escluse.");
            // The pattern ends at the colon; the question text after it stays as the data card
            // supplies it.
            rx("Guided data-card question\\. Choose OK when the answer/condition matches, or Not OK when it does not:", "Domanda guidata della scheda dati. Scegliere OK quando risposta/condizione corrisponde, altrimenti Non OK:");
            rx("Stop here: this answer identifies the likely cause", "Fermarsi qui: questa risposta indica la causa probabile");
            rx("Repair/verify this item, then clear and re-read ECU memory", "Riparare/verificare questo punto, quindi cancellare e rileggere la memoria ECU");
            rx("Continue to the next guided check", "Continuare con il prossimo controllo guidato");
            rx("Confirm OK when this check is correct\\.", "Confermare OK quando questo controllo è corretto.");
            rx("Choose Not OK when this step finds the likely cause\\.", "Scegliere Non OK quando questo passo trova la causa probabile.");
            rx("Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour", "Connettore/pin: usare schema elettrico/manuale del modello selezionato per numero connettore, numero terminale e colore filo esatti");
            rx("Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed", "Non sostituire componenti prima di aver confermato alimentazione, massa, stato connettore, valori live e controlli attuatore/ciclo");
            rx("Inspect the connector and wiring for", "Ispezionare connettore e cablaggio per");
            rx("Check battery voltage", "Controllare tensione batteria");
            rx("Check ECU supply and ground", "Controllare alimentazione e massa ECU");
            rx("Check connector / pins / wiring", "Controllare connettore / pin / cablaggio");
            rx("Check matching live parameter", "Controllare parametro live correlato");
            rx("Run matching actuator test if available", "Eseguire il test attuatore correlato se disponibile");
            rx("Clear fault and re-read ECU memory", "Cancellare guasto e rileggere memoria ECU");
            rx("Clear fault and reread ECU memory", "Cancellare guasto e rileggere memoria ECU");
            // Whole-word labels. IgnoreCase still applies here, so "MODEL PLUG TYPE" is translated
            // as well.
            rx("\\bModel plug type\\b", "Tipo presa modello");
            rx("\\bECU diagnostic pin\\b", "Pin diagnosi ECU");
            rx("\\bSupported under / also named\\b", "Supportato come / anche denominato");
            rx("\\bfault catalogue present\\b", "catalogo guasti presente");
            rx("\\bGeneral fault code\\b", "Codice errore generale");
            rx("\\bSelected ECU\\b", "ECU selezionata");
            rx("\\bSupported SDx model overview\\b", "Panoramica modelli SDx supportati");
            rx("\\bSupported as\\b", "Supportato come");
            rx("\\bModel note\\b", "Nota modello");
            rx("\\bCurrent result\\b", "Risultato attuale");
            // Runs before the bare "Not OK" rule for the same reason as in the Danish list: the
            // longer result label must be replaced before its prefix is.
            rx("\\bNot OK - likely cause found\\b", "Non OK - causa probabile trovata");
            rx("\\bNot OK\\b", "Non OK");
            // Whole-word and case-insensitive; "Errors" is not matched because \b fails between
            // "r" and "s".
            rx("\\bError\\b", "Errore");
            // The case-sensitive headings come last. By now the mixed-case sentences containing
            // these words have already been translated, and "(?-i)" keeps ordinary text such as
            // "Check this step" out of reach.
            rx("(?-i)\\bCHECK THIS STEP\\b", "CONTROLLARE QUESTO PASSO");
            rx("(?-i)\\bANSWER CHOICES\\b", "OPZIONI DI RISPOSTA");
            rx("(?-i)\\bFAULT REFERENCE\\b", "RIFERIMENTO GUASTO");
            rx("(?-i)\\bFAULT GUIDE\\b", "GUIDA GUASTO");
            // No \b anchors are needed; the exact uppercase phrase with its spaced slash is
            // matched as written.
            rx("(?-i)ECU / WORKSHOP GUIDE", "ECU / GUIDA OFFICINA");
            rx("(?-i)\\bCONNECTION\\b", "COLLEGAMENTO");
            rx("(?-i)\\bRESULT\\b", "RISULTATO");
            // Placed after "CHECK THIS STEP" so that the full heading becomes "CONTROLLARE QUESTO
            // PASSO" rather than "CHECK THIS PASSO".
            rx("(?-i)\\bSTEP\\b", "PASSO");
            rx("(?-i)\\bSHOW LIVE\\b", "MOSTRA LIVE");
            rx("(?-i)\\bMANUAL CHECK\\b", "CONTROLLO MANUALE");
            rx("(?-i)\\bIMPORT ACTIONS\\b", "IMPORTA AZIONI");
            rx("(?-i)CLEAR \\+ RE-READ", "CANCELLA + RILEGGI");
            // Returns the running string after all of the ordered replacements.
            return result;
        }
    }
}
