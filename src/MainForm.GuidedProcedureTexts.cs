/*
 * Supplies every operator-facing string for guided procedures, ECU instructions, actuator tests
 * and service routines in the language chosen in the UI, and runs the confirmation step before
 * such a function starts. Each text method reads SelectedUiLanguage() on every call and compares
 * it against fixed language names, returning English when nothing matches, so a language change
 * takes effect on the next call without any cache. TranslateBackendMessage turns known backend
 * phrases into these localized texts. ConfirmActuatorOrCycleSelection checks access, shows the
 * safety text built by TextConfirmFunctionExecution and records the outcome in status, log and
 * colour. BuildSafeFunctionResultMessage then assembles the result text after a function has run.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Compression;
using System.Web;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Picks the heading shown above a procedure's main text from a prompt kind that is
        /// compared without regard to case. For example, kind "Answer" becomes "answer", and with
        /// Deutsch selected the method returns "Frage / Antwort:". Kinds that match none of the
        /// named cases, including null and empty, get the "action required" heading. A Japanese
        /// translation exists only for that default heading.
        /// </summary>
        private string TextProcedureMainTextLabel(string kind)
        {
            string lang = SelectedUiLanguage();
            // Null is turned into an empty string before lowering so the comparisons below cannot
            // throw, and empty input then drops through to the default heading.
            string k = (kind ?? string.Empty).ToLowerInvariant();
            if (k == "answer")
            {
                if (lang == "Dansk") return "Spørgsmål / svar:";
                if (lang == "Italiano") return "Domanda / risposta:";
                if (lang == "Français") return "Question / réponse :";
                if (lang == "Español") return "Pregunta / respuesta:";
                if (lang == "Deutsch") return "Frage / Antwort:";
                return "Question / answer:";
            }
            if (k == "configuration")
            {
                if (lang == "Dansk") return "Konfiguration:";
                if (lang == "Italiano") return "Configurazione:";
                if (lang == "Français") return "Configuration :";
                if (lang == "Español") return "Configuración:";
                if (lang == "Deutsch") return "Konfiguration:";
                return "Configuration:";
            }
            // "status" and "system" share one heading, so both kinds of internal step are labelled
            // the same way.
            if (k == "status" || k == "system")
            {
                if (lang == "Dansk") return "Status:";
                if (lang == "Italiano") return "Stato:";
                if (lang == "Français") return "État :";
                if (lang == "Español") return "Estado:";
                if (lang == "Deutsch") return "Status:";
                return "Status:";
            }
            // Reached for every kind not handled above, which makes "action required" the fallback
            // for new or unknown prompt kinds.
            if (lang == "Dansk") return "Gør dette:";
            if (lang == "Italiano") return "Azione richiesta:";
            if (lang == "Français") return "Action requise :";
            if (lang == "Español") return "Acción requerida:";
            if (lang == "Deutsch") return "Erforderliche Aktion:";
            if (IsJapaneseLanguageName(lang)) return "必要な操作:";
            return "Action required:";
        }

        /// <summary>
        /// General instruction for steps that need a typed answer. The text says the value may come
        /// from the vehicle or from the running test.
        /// </summary>
        private string TextProcedureAnswerRequired()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Indtast den ønskede værdi eller det svar, som vises på bilen/testen.";
            if (lang == "Italiano") return "Inserire il valore richiesto o la risposta indicata dalla vettura/test.";
            if (lang == "Français") return "Saisissez la valeur demandée ou la réponse indiquée par le véhicule/test.";
            if (lang == "Español") return "Introduzca el valor requerido o la respuesta indicada por el vehículo/prueba.";
            if (lang == "Deutsch") return "Den angeforderten Wert oder die vom Fahrzeug/Test angezeigte Antwort eingeben.";
            if (IsJapaneseLanguageName(lang)) return "要求された値、または車両/テストに表示された回答を入力してください。";
            return "Enter the requested value or the answer shown by the vehicle/test.";
        }

        /// <summary>
        /// Chooses between a value-style hint with a numeric example and a generic "type exactly"
        /// hint by searching the prompt text for English keywords. The search uses plain
        /// substrings, so "Read engine RPM now" matches "rpm" and "speedometer" matches "speed". A
        /// prompt in another language, or a null prompt, always gets the generic hint.
        /// </summary>
        private string TextProcedureAnswerHint(ProcedurePromptDef prompt)
        {
            string lang = SelectedUiLanguage();
            // A null prompt gives an empty string, which contains none of the keywords. Trimming
            // and lowering make the match ignore case and surrounding spaces.
            string text = CleanText(prompt != null ? prompt.text : string.Empty).Trim().ToLowerInvariant();

            // The order of the keywords does not matter because any single hit chooses the value
            // hint. Adding a keyword here widens the set of prompts that show the "12.5" example.
            if (text.Contains("value") || text.Contains("voltage") || text.Contains("pressure") || text.Contains("temperature") || text.Contains("rpm") || text.Contains("speed") || text.Contains("level") || text.Contains("number"))
            {
                if (lang == "Dansk") return "Svar/værdi: skriv den målte eller viste værdi, f.eks. 12.5";
                if (lang == "Italiano") return "Risposta/valore: digitare il valore misurato o visualizzato, es. 12.5";
                if (lang == "Français") return "Réponse/valeur : saisissez la valeur mesurée ou affichée, ex. 12.5";
                if (lang == "Español") return "Respuesta/valor: escriba el valor medido o mostrado, ej. 12.5";
                if (lang == "Deutsch") return "Antwort/Wert: gemessenen oder angezeigten Wert eingeben, z.B. 12.5";
                return "Answer/value: type the measured or displayed value, e.g. 12.5";
            }
            if (lang == "Dansk") return "Svar: skriv nøjagtigt hvad testen/bilen beder om.";
            if (lang == "Italiano") return "Risposta: digitare esattamente ciò che richiede il test/veicolo.";
            if (lang == "Français") return "Réponse : saisissez exactement ce que le test/véhicule demande.";
            if (lang == "Español") return "Respuesta: escriba exactamente lo que pide el test/vehículo.";
            if (lang == "Deutsch") return "Antwort: genau eingeben, was Test/Fahrzeug verlangt.";
            if (IsJapaneseLanguageName(lang)) return "回答: テスト/車両が要求する内容を正確に入力してください。";
            return "Answer: type exactly what the test/vehicle asks for.";
        }

        /// <summary>
        /// Short caption placed before the answer or value input, kept separate from the longer
        /// hint text above.
        /// </summary>
        private string TextProcedureAnswerSampleLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Svar/værdi:";
            if (lang == "Italiano") return "Risposta/valore:";
            if (lang == "Français") return "Réponse/valeur :";
            if (lang == "Español") return "Respuesta/valor:";
            if (lang == "Deutsch") return "Antwort/Wert:";
            if (IsJapaneseLanguageName(lang)) return "回答/値:";
            return "Answer/value:";
        }



        /// <summary>
        /// Heading for the list of ECU page commands and value choices that the operator can pick
        /// from on a displayed ECU page.
        /// </summary>
        private string TextProcedureAvailableAnswersLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ECU-sidekommandoer / valg for viste værdier:";
            if (lang == "Italiano") return "Comandi pagina ECU / scelte per i valori visualizzati:";
            if (lang == "Français") return "Commandes ECU / choix pour valeurs affichées :";
            if (lang == "Español") return "Comandos de página ECU / opciones para valores mostrados:";
            if (lang == "Deutsch") return "ECU-Seitenbefehle / Auswahl für angezeigte Werte:";
            if (IsJapaneseLanguageName(lang)) return "表示値に対するECUコマンド/選択:";
            return "ECU commands / choices for displayed values:";
        }

        /// <summary>
        /// Note shown for internal procedure checks. The text tells the operator that such a step
        /// is not listed as a cycle of its own.
        /// </summary>
        private string TextProcedureSystemCheckNote()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Dette er en intern kontrol/status i proceduren og vises ikke som en selvstændig cyklus.";
            if (lang == "Italiano") return "Questo è un controllo/stato interno della procedura e non viene mostrato come ciclo separato.";
            if (lang == "Français") return "Ceci est un contrôle/état interne de la procédure et n'est pas affiché comme cycle séparé.";
            if (lang == "Español") return "Esto es una comprobación/estado interno del procedimiento y no se muestra como ciclo separado.";
            if (lang == "Deutsch") return "Dies ist eine interne Prüfung/ein Status der Prozedur und wird nicht als separater Zyklus angezeigt.";
            if (IsJapaneseLanguageName(lang)) return "これは内部手順のチェック/状態であり、単独のサイクルとしては表示されません。";
            return "This is an internal procedure check/status and is not shown as a standalone cycle.";
        }



        
        /// <summary>
        /// Instruction for choice steps that names the EXIT, CHANGE and SAVE commands literally.
        /// The command words stay untranslated in every language, so they keep matching the command
        /// names the ECU page shows.
        /// </summary>
        private string TextProcedureChoiceRequired()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Vælg den ECU-sidekommando eller værdivalg, der passer til den viste ECU-side. EXIT forlader ECU-siden; CHANGE/SAVE arbejder med de viste værdier.";
            if (lang == "Italiano") return "Selezionare il comando pagina ECU o la scelta valore corrispondente alla pagina ECU visualizzata. EXIT esce dalla pagina; CHANGE/SAVE agiscono sui valori visualizzati.";
            if (lang == "Français") return "Sélectionnez la commande ECU ou le choix de valeur correspondant à l’ECU affiché. EXIT quitte l’ECU; CHANGE/SAVE agissent sur les valeurs affichées.";
            if (lang == "Español") return "Seleccione el comando de página ECU o la opción de valor que coincida con la página ECU mostrada. EXIT sale de la página; CHANGE/SAVE actúan sobre los valores mostrados.";
            if (lang == "Deutsch") return "ECU-Seitenbefehl oder Wertauswahl passend zur angezeigten ECU-Seite wählen. EXIT verlässt die Seite; CHANGE/SAVE bearbeiten die angezeigten Werte.";
            if (IsJapaneseLanguageName(lang)) return "表示されたECUに一致するECUコマンドまたは値を選択してください。EXITでECUを終了します。";
            return "Select the ECU command or value choice that matches the displayed ECU. EXIT leaves the ECU; CHANGE/SAVE work on the displayed values.";
        }
/// <summary>
/// Caption for a single answer field, shorter than the combined "answer/value" caption.
/// </summary>
private string TextProcedureAnswerLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Svar:";
            if (lang == "Italiano") return "Risposta:";
            if (lang == "Français") return "Réponse :";
            if (lang == "Español") return "Respuesta:";
            if (lang == "Deutsch") return "Antwort:";
            if (IsJapaneseLanguageName(lang)) return "回答:";
            return "Answer:";
        }

        /// <summary>
        /// Status caption. It carries the same words as the "status"/"system" heading in
        /// TextProcedureMainTextLabel and also has a Japanese form.
        /// </summary>
        private string TextProcedureStatusLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Status:";
            if (lang == "Italiano") return "Stato:";
            if (lang == "Français") return "État :";
            if (lang == "Español") return "Estado:";
            if (lang == "Deutsch") return "Status:";
            if (IsJapaneseLanguageName(lang)) return "状態:";
            return "Status:";
        }

        /// <summary>
        /// Builds the step counter from the two numbers exactly as given, with no range check. For
        /// example, index 2 and total 5 give "Procedure step 2/5:" in English and "Étape de
        /// procédure 2/5 :" in French, which keeps the French space before the colon.
        /// </summary>
        private string TextProcedureStepCounter(int index, int total)
        {
            string lang = SelectedUiLanguage();
            string number = index.ToString() + "/" + total.ToString();
            if (lang == "Dansk") return "Proceduretrin " + number + ":";
            if (lang == "Italiano") return "Passaggio procedura " + number + ":";
            if (lang == "Français") return "Étape de procédure " + number + " :";
            if (lang == "Español") return "Paso del procedimiento " + number + ":";
            if (lang == "Deutsch") return "Prozedurschritt " + number + ":";
            return "Procedure step " + number + ":";
        }

        /// <summary>
        /// Explains what the two procedure buttons do. The wording refers to the Continue and
        /// Cancel captions, so it must stay in step with TextOperatorContinue and
        /// TextOperatorCancelProcedure if those captions change.
        /// </summary>
        private string TextProcedureContinueCancelInstruction()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Vælg Fortsæt når trinnet er udført. Stop procedure afbryder hele testen.";
            if (lang == "Italiano") return "Scegliere Continua quando il passaggio è completato. Annulla ferma tutto il test.";
            if (lang == "Français") return "Choisissez Continuer quand l'étape est terminée. Annuler arrête tout le test.";
            if (lang == "Español") return "Pulse Continuar cuando termine el paso. Cancelar detiene toda la prueba.";
            if (lang == "Deutsch") return "Fortfahren wählen, wenn der Schritt erledigt ist. Abbrechen stoppt den gesamten Test.";
            if (IsJapaneseLanguageName(lang)) return "手順が完了したら「続行」を選択してください。「キャンセル」で全体のテストを停止します。";
            return "Choose Continue when the step is complete. Cancel stops the complete test.";
        }

        /// <summary>
        /// Status text for a whole procedure stopped by the operator, as opposed to
        /// TextEcuPromptCancelled, which covers a single ECU instruction.
        /// </summary>
        private string TextProcedureCancelledByUser()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Procedure annulleret af bruger.";
            if (lang == "Italiano") return "Procedura annullata dall'utente.";
            if (lang == "Français") return "Procédure annulée par l'utilisateur.";
            if (lang == "Español") return "Procedimiento cancelado por el usuario.";
            if (lang == "Deutsch") return "Prozedur vom Benutzer abgebrochen.";
            if (IsJapaneseLanguageName(lang)) return "ユーザーにより手順がキャンセルされました。";
            return "Procedure cancelled by user.";
        }

        /// <summary>
        /// Window title for an ECU instruction. The cycle flag picks the "routine" form over the
        /// "function" form, the same split that ConfirmActuatorOrCycleSelection makes between
        /// cycles and actuators.
        /// </summary>
        private string TextEcuPromptTitle(bool cycle)
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return cycle ? "ECU-instruktion - rutine" : "ECU-instruktion - funktion";
            if (lang == "Italiano") return cycle ? "Istruzione ECU - routine" : "Istruzione ECU - funzione";
            if (lang == "Français") return cycle ? "Instruction ECU - routine" : "Instruction ECU - fonction";
            if (lang == "Español") return cycle ? "Instrucción ECU - rutina" : "Instrucción ECU - función";
            if (lang == "Deutsch") return cycle ? "ECU-Anweisung - Routine" : "ECU-Anweisung - Funktion";
            return cycle ? "ECU instruction - routine" : "ECU instruction - function";
        }

        /// <summary>
        /// Lead text of an ECU instruction prompt, telling the operator to act on the vehicle first
        /// and press Continue afterwards.
        /// </summary>
        private string TextEcuPromptIntro()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ECU/testen kræver brugerhandling. Kontroller bilen, og vælg Fortsæt når handlingen er udført.";
            if (lang == "Italiano") return "La ECU/test richiede un intervento dell'utente. Controllare il veicolo e scegliere Continua quando l'azione è stata eseguita.";
            if (lang == "Français") return "L'ECU/le test demande une action utilisateur. Contrôler le véhicule puis choisir Continuer lorsque l'action est effectuée.";
            if (lang == "Español") return "La ECU/prueba requiere una acción del usuario. Compruebe el vehículo y elija Continuar cuando la acción esté realizada.";
            if (lang == "Deutsch") return "Das ECU/der Test erfordert eine Benutzeraktion. Fahrzeug prüfen und Fortfahren wählen, wenn die Aktion ausgeführt wurde.";
            if (IsJapaneseLanguageName(lang)) return "ECU/テストにはユーザー操作が必要です。車両を確認し、操作完了後に「続行」を選択してください。";
            return "The ECU/test requires user action. Check the vehicle and choose Continue when the action is completed.";
        }

        /// <summary>
        /// Used when the ECU or the test expects a selection. The choice is made on the ECU test or
        /// the vehicle, and this tool only waits for Continue.
        /// </summary>
        private string TextEcuChoiceInstruction()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Vælg/svar i ECU-testen eller på køretøjet, og tryk derefter Fortsæt her.";
            if (lang == "Italiano") return "Scegliere/rispondere nel test ECU o sul veicolo, quindi premere Continua qui.";
            if (lang == "Français") return "Choisissez/répondez dans le test ECU ou sur le véhicule, puis appuyez sur Continuer ici.";
            if (lang == "Español") return "Elija/responda en la prueba ECU o en el vehículo, y después pulse Continuar aquí.";
            if (lang == "Deutsch") return "Auswahl/Antwort im ECU-Test oder am Fahrzeug ausführen und danach hier Fortfahren drücken.";
            if (IsJapaneseLanguageName(lang)) return "ECUテストまたは車両で選択/回答し、ここで「続行」を押してください。";
            return "Choose/answer in the ECU test or on the vehicle, then press Continue here.";
        }

        /// <summary>
        /// Label for the untranslated source text, which lets the operator compare the wording the
        /// ECU gave with the localized text.
        /// </summary>
        private string TextSourcePromptLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kildetekst";
            if (lang == "Italiano") return "Testo sorgente";
            if (lang == "Français") return "Texte source";
            if (lang == "Español") return "Texto fuente";
            if (lang == "Deutsch") return "Quelltext";
            if (IsJapaneseLanguageName(lang)) return "ソーステキスト";
            return "Source text";
        }

        /// <summary>
        /// Maps known backend messages to localized texts by searching for English phrases in
        /// order, so the first phrase that matches decides the result. Messages that match nothing
        /// come back cleaned and trimmed but otherwise unchanged. For example, "Command transmitted
        /// - check ECU response" with Italiano selected contains "transmitted" and "check ecu
        /// response", so TextEcuResponseSeen() is returned.
        /// </summary>
        private string TranslateBackendMessage(string message)
        {
            string clean = CleanText(message).Trim();
            // Blank or whitespace-only input returns at once as the trimmed text, so callers never
            // receive null from a null message unless CleanText itself returns null.
            if (string.IsNullOrWhiteSpace(clean)) return clean;
            string lang = SelectedUiLanguage();
            // The English check comes before the phrase tests, so English users always see the
            // backend wording itself and not the shorter localized summaries.
            if (lang == "English") return clean;
            string low = clean.ToLowerInvariant();
            // Any of three phrasings about a missing or unconfirmed ECU connection leads to the
            // same "connect ECU first" text. The argument false is passed through to that helper
            // unchanged.
            if (low.Contains("connect ecu first") || low.Contains("ecu init is not confirmed") || low.Contains("ecu not connected"))
                return TextConnectEcuFirstForActiveFunction(false);
            if (low.Contains("backend live-forward is required"))
                return TextNoCommandSent();
            // Both conditions must hold. A message with "transmitted" but neither follow-up phrase
            // falls through and keeps its original text.
            if (low.Contains("transmitted") && (low.Contains("check ecu response") || low.Contains("vehicle reaction")))
                return TextEcuResponseSeen();
            // Either a failed transmit or a failed stop command gives the same localized failure
            // text.
            if (low.Contains("transmit failed") || low.Contains("stop command failed"))
                return TextSafeFunctionFailed();
            // This block returns only for the languages it lists. For any other language, control
            // moves on to the next test and, when nothing else matches, returns the cleaned
            // original.
            if (low.Contains("no live parameter data returned"))
            {
                if (lang == "Dansk") return "Ingen livedata returneret endnu.";
                if (lang == "Italiano") return "Nessun dato live restituito finora.";
                if (lang == "Français") return "Aucune donnée en direct reçue pour le moment.";
                if (lang == "Español") return "Aún no se recibieron datos en vivo.";
                if (lang == "Deutsch") return "Noch keine Live-Daten erhalten.";
            }
            if (low.Contains("no fault data returned"))
            {
                if (lang == "Dansk") return "Ingen fejldata returneret endnu.";
                if (lang == "Italiano") return "Nessun dato guasto restituito finora.";
                if (lang == "Français") return "Aucune donnée de défaut reçue pour le moment.";
                if (lang == "Español") return "Aún no se recibieron datos de fallos.";
                if (lang == "Deutsch") return "Noch keine Fehlerdaten erhalten.";
                if (IsJapaneseLanguageName(lang)) return "まだ故障データを受信していません。";
            }
            // Fallback for messages with no known phrase, and for listed phrases in languages that
            // have no translation of them.
            return clean;
        }

        /// <summary>
        /// Button captions, each written on one line with the same language order as the longer
        /// text methods and English as the fallback.
        /// </summary>
        private string TextOperatorYes() { string lang = SelectedUiLanguage(); if (lang == "Dansk") return "Ja"; if (lang == "Italiano") return "Sì"; if (lang == "Français") return "Oui"; if (lang == "Español") return "Sí"; if (lang == "Deutsch") return "Ja"; if (IsJapaneseLanguageName(lang)) return "はい"; return "Yes"; }
        private string TextOperatorNo() { string lang = SelectedUiLanguage(); if (lang == "Dansk") return "Nej"; if (lang == "Italiano") return "No"; if (lang == "Français") return "Non"; if (lang == "Español") return "No"; if (lang == "Deutsch") return "Nein"; if (IsJapaneseLanguageName(lang)) return "いいえ"; return "No"; }
        private string TextOperatorContinue() { string lang = SelectedUiLanguage(); if (lang == "Dansk") return "Fortsæt"; if (lang == "Italiano") return "Continua"; if (lang == "Français") return "Continuer"; if (lang == "Español") return "Continuar"; if (lang == "Deutsch") return "Fortfahren"; if (IsJapaneseLanguageName(lang)) return "続行"; return "Continue"; }
        private string TextOperatorCancel() { string lang = SelectedUiLanguage(); if (lang == "Dansk") return "Annuller"; if (lang == "Italiano") return "Annulla"; if (lang == "Français") return "Annuler"; if (lang == "Español") return "Cancelar"; if (lang == "Deutsch") return "Abbrechen"; if (IsJapaneseLanguageName(lang)) return "キャンセル"; return "Cancel"; }
        private string TextOperatorCancelProcedure() { string lang = SelectedUiLanguage(); if (lang == "Dansk") return "Stop procedure"; if (lang == "Italiano") return "Ferma procedura"; if (lang == "Français") return "Arrêter procédure"; if (lang == "Español") return "Detener procedimiento"; if (lang == "Deutsch") return "Prozedur stoppen"; if (IsJapaneseLanguageName(lang)) return "手順をキャンセル"; return "Cancel Procedure"; }
        private string TextEcuPromptCancelled() { string lang = SelectedUiLanguage(); if (lang == "Dansk") return "ECU-instruktion annulleret af bruger."; if (lang == "Italiano") return "Istruzione ECU annullata dall'utente."; if (lang == "Français") return "Instruction ECU annulée par l'utilisateur."; if (lang == "Español") return "Instrucción ECU cancelada por el usuario."; if (lang == "Deutsch") return "ECU-Anweisung vom Benutzer abgebrochen."; if (IsJapaneseLanguageName(lang)) return "ユーザーによりECU指示がキャンセルされました。"; return "ECU instruction cancelled by user."; }

        /// <summary>
        /// Assembles the result text shown after a safe function has run. The result has a title
        /// line with the function name, a blank line, the backend message, another blank line and
        /// one outcome line. The outcome checks commandSent before noTx. For example, commandSent
        /// true and responseSeen false give the "sent, no response yet" line whatever noTx holds,
        /// and commandSent false with noTx true gives the "no unknown command sent" line.
        /// </summary>
        private string BuildSafeFunctionResultMessage(SafeFunctionPlan plan, string backendMessage, bool commandSent, bool noTx, bool responseSeen)
        {
            var lines = new List<string>();
            // A null plan name becomes an empty string, so the title ends with ": " in that case.
            lines.Add(TextFunctionActionTitle(plan) + ": " + (plan.Name ?? string.Empty));
            lines.Add(string.Empty);
            // The backend message is placed as given, and a null message leaves an empty line.
            lines.Add(backendMessage ?? string.Empty);
            lines.Add(string.Empty);

            if (commandSent)
                lines.Add(responseSeen ? TextEcuResponseSeen() : TextCommandSentNoResponseYet());
            else if (noTx)
                lines.Add(TextNoUnknownCommandSent());
            else
                lines.Add(TextNoCommandSent());

            // Procedure answers go only to the log, joined with " / ", and never appear in the
            // returned text. The log line stays in English whatever language is selected.
            if (plan != null && plan.ProcedureAnswers != null && plan.ProcedureAnswers.Count > 0)
                AppendLog("Procedure selected/entered answers: " + string.Join(" / ", plan.ProcedureAnswers.ToArray()));

            // The parts are joined with Environment.NewLine, giving exactly five lines: title,
            // blank, message, blank and outcome.
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Asks for confirmation before a cycle or actuator runs, and returns true only when access
        /// is granted and the operator presses Continue. Each of the three outcomes sets the status
        /// text and records a coloured visual state for the named function: red for blocked, grey
        /// for cancelled, green for confirmed. Only confirmation writes a log entry.
        /// </summary>
        private bool ConfirmActuatorOrCycleSelection(bool cycle, string name, string reference)
        {
            // The cycle flag decides which access check applies and which titles appear, so cycles
            // and actuators are licensed separately.
            bool licensed = cycle ? HasCycleAccess() : HasActuatorAccess();
            string title = cycle ? TextCyclesTitle() : TextActuatorsTitle();
            string typeTitle = cycle ? TextCycleFunctionTitle() : TextActuatorFunctionTitle();

            // Without access, the operator only sees an information box and no safety dialog, and
            // the function is marked blocked.
            if (!licensed)
            {
                string lockedMessage = TextStandardFeatureRequired(cycle);
                MessageBox.Show(this, lockedMessage, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(lockedMessage);
                RecordFunctionVisualStatus(cycle, name, TextFunctionBlocked(), Color.Firebrick);
                return false;
            }

            // The blink starts before the modal dialog so that the "waiting for confirmation"
            // state is visible while the dialog is open.
            StartActionBlink(TextAwaitingSafetyConfirmation(cycle));
            // No battery line is passed, so the confirmation text uses the default stable-battery
            // line.
            string message = TextConfirmFunctionExecution(typeTitle, name, reference, cycle);
            // Continue gives true and Cancel gives false. A false result is treated as a
            // cancellation, not as an error.
            bool execute = ShowContinueCancelDialog(title, message);

            if (!execute)
            {
                SetStatus(TextFunctionExecutionCancelled());
                RecordFunctionVisualStatus(cycle, name, TextFunctionCancelledShort(), Color.DimGray);
                return false;
            }

            SetStatus(TextFunctionExecutionConfirmed());
            RecordFunctionVisualStatus(cycle, name, TextFunctionConfirmedShort(), Color.ForestGreen);
            // The log prefix stays in English and tells cycles apart from actuators, so the log
            // reads the same whatever the UI language is.
            AppendLog((cycle ? "Cycle confirmation accepted: " : "Actuator confirmation accepted: ") + (name ?? string.Empty));
            return true;
        }

        /// <summary>
        /// Builds the safety text shown in the confirmation dialog. It has a header, the selected
        /// function, an optional reference block, the question, the caution warning and a checklist
        /// whose second item can be replaced. Dansk, Italiano, Français, Español and Deutsch have
        /// their own layouts. Any other language gets the English layout, while the caution warning
        /// inside it is still localized by its own method.
        /// </summary>
        private string TextConfirmFunctionExecution(string typeTitle, string name, string reference, bool cycle, string batteryLine = null)
        {
            string lang = SelectedUiLanguage();
            string selectedLine = typeTitle + ": " + (name ?? string.Empty);
            // A reference that is present is wrapped in newlines so it sits on its own line under
            // the selected function. For example, name "Fuel pump", type title "Actuator" and
            // reference "P-12" give "Actuator: Fuel pump", a line break and "P-12" on the next
            // line. With no reference, the two lines join directly.
            string refLine = string.IsNullOrWhiteSpace(reference) ? string.Empty : Environment.NewLine + reference + Environment.NewLine;
            // A blank battery line counts as missing, so each language's default "(~12V)"
            // checklist item is used in its place.
            string battery = string.IsNullOrWhiteSpace(batteryLine) ? null : batteryLine;
            // The warning is fetched once and placed into whichever language layout is returned.
            string warning = TextOwnCautionWarning();

            if (lang == "Dansk")
                return "Advarsel / bekræftelse" + Environment.NewLine + Environment.NewLine + selectedLine + refLine + Environment.NewLine + "Fortsæt med denne " + (cycle ? "rutine" : "funktion") + "?" + Environment.NewLine + Environment.NewLine + warning + Environment.NewLine + Environment.NewLine + "Kontrollér før du fortsætter:" + Environment.NewLine + "- Tænding ON" + Environment.NewLine + "- " + (battery ?? "Batterispænding stabil (~12V)") + Environment.NewLine + "- Følg eventuelle ECU-instruktioner på skærmen";
            if (lang == "Italiano")
                return "Avviso / conferma" + Environment.NewLine + Environment.NewLine + selectedLine + refLine + Environment.NewLine + "Continuare con questa " + (cycle ? "routine" : "funzione") + "?" + Environment.NewLine + Environment.NewLine + warning + Environment.NewLine + Environment.NewLine + "Controllare prima di continuare:" + Environment.NewLine + "- Accensione ON" + Environment.NewLine + "- " + (battery ?? "Tensione batteria stabile (~12V)") + Environment.NewLine + "- Seguire eventuali istruzioni ECU visualizzate";
            if (lang == "Français")
                return "Avertissement / confirmation" + Environment.NewLine + Environment.NewLine + selectedLine + refLine + Environment.NewLine + "Continuer avec cette " + (cycle ? "routine" : "fonction") + " ?" + Environment.NewLine + Environment.NewLine + warning + Environment.NewLine + Environment.NewLine + "Vérifier avant de continuer :" + Environment.NewLine + "- Contact ON" + Environment.NewLine + "- " + (battery ?? "Tension batterie stable (~12V)") + Environment.NewLine + "- Suivre les éventuelles instructions ECU affichées";
            if (lang == "Español")
                return "Advertencia / confirmación" + Environment.NewLine + Environment.NewLine + selectedLine + refLine + Environment.NewLine + "¿Continuar con esta " + (cycle ? "rutina" : "función") + "?" + Environment.NewLine + Environment.NewLine + warning + Environment.NewLine + Environment.NewLine + "Comprobar antes de continuar:" + Environment.NewLine + "- Contacto ON" + Environment.NewLine + "- " + (battery ?? "Tensión de batería estable (~12V)") + Environment.NewLine + "- Seguir cualquier instrucción de ECU mostrada";
            if (lang == "Deutsch")
                return "Warnung / Bestätigung" + Environment.NewLine + Environment.NewLine + selectedLine + refLine + Environment.NewLine + "Mit dieser " + (cycle ? "Routine" : "Funktion") + " fortfahren?" + Environment.NewLine + Environment.NewLine + warning + Environment.NewLine + Environment.NewLine + "Vor dem Fortfahren prüfen:" + Environment.NewLine + "- Zündung ON" + Environment.NewLine + "- " + (battery ?? "Batteriespannung stabil (~12V)") + Environment.NewLine + "- Angezeigte ECU-Anweisungen beachten";
            // English layout. It is also the fallback for any language without its own layout
            // above.
            return "Warning / confirmation" + Environment.NewLine + Environment.NewLine + selectedLine + refLine + Environment.NewLine + "Continue with this " + (cycle ? "routine" : "function") + "?" + Environment.NewLine + Environment.NewLine + warning + Environment.NewLine + Environment.NewLine + "Check before continuing:" + Environment.NewLine + "- Ignition ON" + Environment.NewLine + "- " + (battery ?? "Battery voltage stable (~12V)") + Environment.NewLine + "- Follow any ECU instructions shown on screen";
        }

        /// <summary>
        /// Caution text placed in every confirmation message, warning that the function can move
        /// systems or change adaptations.
        /// </summary>
        private string TextOwnCautionWarning()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ADVARSEL: Denne funktion kan bevæge systemer eller ændre adaptioner. Brug kun på eget ansvar.";
            if (lang == "Italiano") return "AVVISO: questa funzione può muovere sistemi o modificare adattamenti. Usare solo a proprio rischio.";
            if (lang == "Français") return "AVERTISSEMENT : cette fonction peut déplacer des systèmes ou modifier des adaptations. Utiliser à vos propres risques.";
            if (lang == "Español") return "ADVERTENCIA: esta función puede mover sistemas o cambiar adaptaciones. Usar bajo su propia responsabilidad.";
            if (lang == "Deutsch") return "WARNUNG: Diese Funktion kann Systeme bewegen oder Anpassungen ändern. Nutzung auf eigene Gefahr.";
            if (IsJapaneseLanguageName(lang)) return "警告: この機能はシステムを動作させたり適応値を変更したりする可能性があります。自己責任でのみ使用してください。";
            return "WARNING: This function can move systems or change adaptations. Use only on your own caution.";
        }

        /// <summary>
        /// Status text set when the operator cancels the confirmation dialog in
        /// ConfirmActuatorOrCycleSelection.
        /// </summary>
        private string TextFunctionExecutionCancelled()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Funktion annulleret af bruger.";
            if (lang == "Italiano") return "Funzione annullata dall'utente.";
            if (lang == "Français") return "Fonction annulée par l'utilisateur.";
            if (lang == "Español") return "Función cancelada por el usuario.";
            if (lang == "Deutsch") return "Funktion vom Benutzer abgebrochen.";
            if (IsJapaneseLanguageName(lang)) return "ユーザーにより機能がキャンセルされました。";
            return "Function cancelled by user.";
        }

        /// <summary>
        /// Status text set after the operator accepts the confirmation dialog.
        /// </summary>
        private string TextFunctionExecutionConfirmed()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Advarsel / bekræftelse accepteret.";
            if (lang == "Italiano") return "Avviso / conferma accettata.";
            if (lang == "Français") return "Avertissement / confirmation acceptée.";
            if (lang == "Español") return "Advertencia / confirmación aceptada.";
            if (lang == "Deutsch") return "Warnung / Bestätigung akzeptiert.";
            if (IsJapaneseLanguageName(lang)) return "警告/確認を承認しました。";
            return "Warning / confirmation accepted.";
        }

        /// <summary>
        /// Blink text shown while the dialog waits. Both branches of each language return the same
        /// wording, so the cycle flag does not change the result.
        /// </summary>
        private string TextAwaitingSafetyConfirmation(bool cycle)
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return cycle ? "Afventer bekræftelse" : "Afventer bekræftelse";
            if (lang == "Italiano") return cycle ? "Attesa conferma" : "Attesa conferma";
            if (lang == "Français") return cycle ? "Avertissement / confirmation attendue" : "Avertissement / confirmation attendue";
            if (lang == "Español") return cycle ? "Esperando confirmación" : "Esperando confirmación";
            if (lang == "Deutsch") return cycle ? "Warte auf Bestätigung" : "Warte auf Bestätigung";
            return cycle ? "Waiting operator confirmation" : "Waiting operator confirmation";
        }

        /// <summary>
        /// Short label stored with the green visual state after confirmation.
        /// </summary>
        private string TextFunctionConfirmedShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Bekræftet";
            if (lang == "Italiano") return "Confermato";
            if (lang == "Français") return "Confirmé";
            if (lang == "Español") return "Confirmado";
            if (lang == "Deutsch") return "Bestätigt";
            if (IsJapaneseLanguageName(lang)) return "確認済み";
            return "Confirmed";
        }

        /// <summary>
        /// Short label stored with the grey visual state after the operator cancels.
        /// </summary>
        private string TextFunctionCancelledShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Annulleret";
            if (lang == "Italiano") return "Annullato";
            if (lang == "Français") return "Annulé";
            if (lang == "Español") return "Cancelado";
            if (lang == "Deutsch") return "Abgebrochen";
            if (IsJapaneseLanguageName(lang)) return "キャンセル済み";
            return "Cancelled";
        }
    }
}
