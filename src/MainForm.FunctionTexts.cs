/*
 * Supplies the localized strings the main form shows for actuator and cycle functions, and filters
 * raw diagnostic text. Almost every text method calls SelectedUiLanguage on each call, tests it
 * against fixed native language names and a Japanese predicate, and falls back to English. Some
 * methods also branch on simulation mode or on a SafeFunctionPlan. BuildFunctionClickMessage puts
 * these texts together into one multi-line click message, picking the license line from the PRO
 * and add-on checks. The static helpers at the end tidy GENERAL values, decide whether a value
 * looks like a command sequence, and run raw strings through exact matches, substring tests and
 * regexes to flag interface-only text.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        private string TextFunctionBlocked()
        {
            // The language is read fresh on every call and nothing is cached, so a string built
            // after the user switches language comes out in the new language. The tests are exact,
            // case-sensitive equality against native names such as "Dansk" or "Deutsch", so any
            // other spelling or casing falls through to the English default.
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Blokeret";
            if (lang == "Italiano") return "Bloccato";
            if (lang == "Français") return "Bloqué";
            if (lang == "Español") return "Bloqueado";
            if (lang == "Deutsch") return "Gesperrt";
            // Japanese is matched through a predicate rather than one literal. It runs only after
            // the five exact names have failed, so a value equal to one of those names never
            // reaches it.
            if (IsJapaneseLanguageName(lang)) return "ブロック";
            // Every language value that matches none of the checks above, including null or an
            // empty selection, ends here with the English text.
            return "Blocked";
        }

        private string TextNotAvailable()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Ikke tilgængelig";
            if (lang == "Italiano") return "Non disponibile";
            if (lang == "Français") return "Non disponible";
            if (lang == "Español") return "No disponible";
            if (lang == "Deutsch") return "Nicht verfügbar";
            if (IsJapaneseLanguageName(lang)) return "該当なし";
            return "N/A";
        }

        private string TextSafetyLocked()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Forsigtighed";
            if (lang == "Italiano") return "Attenzione";
            if (lang == "Français") return "Attention";
            if (lang == "Español") return "Precaución";
            if (lang == "Deutsch") return "Vorsicht";
            if (IsJapaneseLanguageName(lang)) return "注意";
            return "Caution";
        }

        private string TextSafetyVerified()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Verificeret";
            if (lang == "Italiano") return "Verificato";
            if (lang == "Français") return "Vérifié";
            if (lang == "Español") return "Verificado";
            if (lang == "Deutsch") return "Verifiziert";
            if (IsJapaneseLanguageName(lang)) return "検証済み";
            return "Verified";
        }

        /// <summary>
        /// Only the Japanese branch returns a different string. Every other branch and the fallback
        /// return the same "AddOn" text.
        /// </summary>
        private string TextSafetySafeCandidate()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "AddOn";
            if (lang == "Italiano") return "AddOn";
            if (lang == "Français") return "AddOn";
            if (lang == "Español") return "AddOn";
            if (lang == "Deutsch") return "AddOn";
            if (IsJapaneseLanguageName(lang)) return "アドオン";
            return "AddOn";
        }

        /// <summary>
        /// Returns exactly the same strings as TextUnlockedShort, branch for branch. The two are
        /// separate methods, so a change to one leaves the other as it is.
        /// </summary>
        private string TextSafetyMapNeeded()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Ulåst";
            if (lang == "Italiano") return "Sbloccato";
            if (lang == "Français") return "Déverrouillé";
            if (lang == "Español") return "Desbloqueado";
            if (lang == "Deutsch") return "Entsperrt";
            if (IsJapaneseLanguageName(lang)) return "ロック解除済み";
            return "Unlocked";
        }

        private string TextUnlockedShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Ulåst";
            if (lang == "Italiano") return "Sbloccato";
            if (lang == "Français") return "Déverrouillé";
            if (lang == "Español") return "Desbloqueado";
            if (lang == "Deutsch") return "Entsperrt";
            if (IsJapaneseLanguageName(lang)) return "ロック解除済み";
            return "Unlocked";
        }

        /// <summary>
        /// Has no language branch. It returns CommunicationModeSimulation unchanged, whatever
        /// language is selected.
        /// </summary>
        private string TextSimulationShort()
        {
            return CommunicationModeSimulation;
        }

        private string TextLockedShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Låst";
            if (lang == "Italiano") return "Bloccato";
            if (lang == "Français") return "Verrouillé";
            if (lang == "Español") return "Bloqueado";
            if (lang == "Deutsch") return "Gesperrt";
            if (IsJapaneseLanguageName(lang)) return "ロック";
            return "Locked";
        }

        /// <summary>
        /// Mirrors TextLockedShort in every branch. Italian and Spanish give the same word here as
        /// TextFunctionBlocked does.
        /// </summary>
        private string TextLockedForSafety()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Låst";
            if (lang == "Italiano") return "Bloccato";
            if (lang == "Français") return "Verrouillé";
            if (lang == "Español") return "Bloqueado";
            if (lang == "Deutsch") return "Gesperrt";
            if (IsJapaneseLanguageName(lang)) return "ロック";
            return "Locked";
        }

        private string TextReadyToRun()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Klar";
            if (lang == "Italiano") return "Pronto";
            if (lang == "Français") return "Prêt";
            if (lang == "Español") return "Listo";
            if (lang == "Deutsch") return "Bereit";
            if (IsJapaneseLanguageName(lang)) return "準備完了";
            return "Ready";
        }

        /// <summary>
        /// The localized counterpart of TextPreflightOkShort, which returns the English "VCI ready"
        /// in every language.
        /// </summary>
        private string TextReadyForPreflight()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "VCI klar";
            if (lang == "Italiano") return "VCI pronta";
            if (lang == "Français") return "VCI prêt";
            if (lang == "Español") return "VCI listo";
            if (lang == "Deutsch") return "VCI bereit";
            if (IsJapaneseLanguageName(lang)) return "VCI準備完了";
            return "VCI ready";
        }

        private string TextMapNeeded()
        {
            // Has no language test of its own. The result is exactly what
            // TextWsdc32ForwardArmedShort returns.
            return TextWsdc32ForwardArmedShort();
        }

        /// <summary>
        /// A long warning sentence for dialogs or tooltips, not a short status label. The Japanese
        /// text leaves out the clause about the group license that the other languages include.
        /// </summary>
        private string TextDangerousFunctionLocked()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ADVARSEL: Denne funktion kan bevæge systemer eller ændre adaptioner. Brug kun på eget ansvar og kun med korrekt gruppelicens.";
            if (lang == "Italiano") return "AVVISO: questa funzione può muovere sistemi o modificare adattamenti. Usare solo a proprio rischio e solo con la licenza gruppo corretta.";
            if (lang == "Français") return "AVERTISSEMENT : cette fonction peut déplacer des systèmes ou modifier des adaptations. Utiliser à vos propres risques et uniquement avec la licence de groupe correcte.";
            if (lang == "Español") return "ADVERTENCIA: esta función puede mover sistemas o cambiar adaptaciones. Usar bajo su propia responsabilidad y solo con la licencia de grupo correcta.";
            if (lang == "Deutsch") return "WARNUNG: Diese Funktion kann Systeme bewegen oder Anpassungen ändern. Nutzung auf eigene Gefahr und nur mit korrekter Gruppenlizenz.";
            if (IsJapaneseLanguageName(lang)) return "警告: この機能はシステムを動作させたり適応値を変更したりする可能性があります。自己責任でのみ使用してください。";
            return "WARNING: This function can move systems or change adaptations. Use only on your own caution and only with the correct group license.";
        }

        private string TextCommandMapNeeded()

        {
            string lang = SelectedUiLanguage();
            // Simulation mode is read once, before the language tests, so each language branch
            // picks between its two strings using the same value.
            bool isSimulation = IsSimulationMode();

            // In each translated "required" text the phrase "live vehicle communication" stays in
            // English, and only the words around it are translated.
            if (lang == "Dansk")
            {
                if (!isSimulation) return "live vehicle communication kræves.";
                return "Simulationstilstand.";
            }
            if (lang == "Italiano")
            {
                if (!isSimulation) return "live vehicle communication richiesto.";
                return "Modalità simulazione.";
            }
            if (lang == "Français")
            {
                if (!isSimulation) return "live vehicle communication requis.";
                return "Mode simulation.";
            }
            if (lang == "Español")
            {
                if (!isSimulation) return "Se requiere live vehicle communication.";
                return "Modo simulación.";
            }
            if (lang == "Deutsch")
            {
                if (!isSimulation) return "live vehicle communication benötigt.";
                return "Simulationsmodus.";
            }
            // Languages not listed above get English. The result still depends on the simulation
            // flag: outside simulation it is "required", inside simulation it is "Simulation
            // Mode.".
            if (!isSimulation) return "live vehicle communication required.";
            return "Simulation Mode.";
        }

        private string TextSafePreflightReady()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Real VCI klar: licens, ECU-init og spænding kontrolleres.";
            if (lang == "Italiano") return "VCI reale pronto: licenza, init ECU e tensione vengono controllati.";
            if (lang == "Français") return "VCI réel prêt : licence, init ECU et tension sont contrôlés.";
            if (lang == "Español") return "VCI real listo: se comprueban licencia, init ECU y tensión.";
            if (lang == "Deutsch") return "Real-VCI bereit: Lizenz, ECU-Init und Spannung werden geprüft.";
            if (IsJapaneseLanguageName(lang)) return "実VCI準備完了: ライセンス、ECU初期化、電圧を確認済み。";
            return "Real VCI ready: license, ECU init and voltage are checked.";
        }

        private string TextVerifiedCommandReady()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Verificeret kommando-map fundet. Kommandoen kan sendes efter bekræftelse.";
            if (lang == "Italiano") return "Mappa comando verificata trovata. Il comando può essere inviato dopo conferma.";
            if (lang == "Français") return "Cartographie de commande vérifiée trouvée. La commande peut être envoyée après confirmation.";
            if (lang == "Español") return "Mapa de comando verificado encontrado. El comando puede enviarse tras confirmación.";
            if (lang == "Deutsch") return "Verifizierte Befehlszuordnung gefunden. Der Befehl kann nach Bestätigung gesendet werden.";
            if (IsJapaneseLanguageName(lang)) return "検証済みコマンドマップが見つかりました。確認後にコマンドを送信できます。";
            return "Verified command map found. Command can be transmitted after confirmation.";
        }

        private string TextCandidateMapNeedsValidation(string candidateStartHex)
        {
            // The candidate line is added only when the hex text has some non-blank content, and
            // it goes after a platform newline. For example, "1A2B" gives the sentence, a line
            // break, then "Candidate TX: 1A2B". With null or blank input the sentence stands
            // alone.
            string candidatePart = string.IsNullOrWhiteSpace(candidateStartHex) ? string.Empty : Environment.NewLine + "Candidate TX: " + candidateStartHex;
            // The candidate part is built before the language is read, so every branch appends the
            // same untranslated "Candidate TX:" label.
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kandidat-TX er fundet. Brug korrekt gruppe/PRO-licens og operatørbekræftelse." + candidatePart;
            if (lang == "Italiano") return "TX candidato trovato. Usare la licenza gruppo/PRO corretta e la conferma operatore." + candidatePart;
            if (lang == "Français") return "TX candidat trouvé. Utiliser la licence groupe/PRO correcte et la confirmation opérateur." + candidatePart;
            if (lang == "Español") return "TX candidato encontrado. Use la licencia grupo/PRO correcta y confirmación del operador." + candidatePart;
            if (lang == "Deutsch") return "Kandidaten-TX gefunden. Korrekte Gruppen-/PRO-Lizenz und Bedienerbestätigung verwenden." + candidatePart;
            return "Candidate TX available. Use the correct group/PRO license and operator confirmation." + candidatePart;
        }


        private string TextRunningSafeFunction(SafeFunctionPlan plan)
        {
            // A programming/coding procedure takes priority over the Cycle flag. When
            // ProgrammingCodingProcedure is true the Cycle value is never looked at.
            if (plan != null && plan.ProgrammingCodingProcedure)
            {
                string procLang = SelectedUiLanguage();
                if (procLang == "Dansk") return "Kører programmering/kodning";
                if (procLang == "Italiano") return "Esecuzione programmazione/codifica";
                if (procLang == "Français") return "Programmation/codage en cours";
                if (procLang == "Español") return "Ejecutando programación/codificación";
                if (procLang == "Deutsch") return "Programmierung/Codierung läuft";
                if (IsJapaneseLanguageName(procLang)) return "プログラミング/コーディング実行中";
                return "Running Programming/Coding";
            }
            // Hands over to the bool overload. A null plan passes false and so gets the actuator
            // wording. For example, with the language set to "Deutsch" a null plan gives "Aktor
            // läuft".
            return TextRunningSafeFunction(plan != null && plan.Cycle);
        }

        private string TextRunningSafeFunction(bool cycle)
        {
            // Each language first picks the actuator text when cycle is false and otherwise the
            // cycle text. Languages without a branch fall to the English pair at the end.
            string lang = SelectedUiLanguage();
            if (lang == "Dansk")
            {
                if (!cycle) return "Kører aktuator";
                return "Kører cyklus";
            }
            if (lang == "Italiano")
            {
                if (!cycle) return "Esecuzione attuatore";
                return "Esecuzione ciclo";
            }
            if (lang == "Français")
            {
                if (!cycle) return "Actionneur en cours";
                return "Cycle en cours";
            }
            if (lang == "Español")
            {
                if (!cycle) return "Ejecutando actuador";
                return "Ejecutando ciclo";
            }
            if (lang == "Deutsch")
            {
                if (!cycle) return "Aktor läuft";
                return "Zyklus läuft";
            }
            if (!cycle) return "Running actuator";
            return "Running cycle";
        }

        private string TextRunningShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kører";
            if (lang == "Italiano") return "In corso";
            if (lang == "Français") return "En cours";
            if (lang == "Español") return "Ejecutando";
            if (lang == "Deutsch") return "Läuft";
            if (IsJapaneseLanguageName(lang)) return "実行中";
            return "Running";
        }

        private string TextPreflightOkShort()
        {
            // Has no language lookup and always returns the English text. TextReadyForPreflight
            // returns the translated version of the same label.
            return "VCI ready";
        }

        private string TextBackendRequiredShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Backend kræves";
            if (lang == "Italiano") return "Backend richiesto";
            if (lang == "Français") return "Backend requis";
            if (lang == "Español") return "Backend requerido";
            if (lang == "Deutsch") return "Backend benötigt";
            if (IsJapaneseLanguageName(lang)) return "バックエンドが必要";
            return "Backend required";
        }

        private string TextCommandSentShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Sendt";
            if (lang == "Italiano") return "Inviato";
            if (lang == "Français") return "Envoyé";
            if (lang == "Español") return "Enviado";
            if (lang == "Deutsch") return "Gesendet";
            if (IsJapaneseLanguageName(lang)) return "送信済み";
            return "Sent";
        }

        private string TextEcuResponseSeenShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ECU svar";
            if (lang == "Italiano") return "Risposta ECU";
            if (lang == "Français") return "Réponse ECU";
            if (lang == "Español") return "Respuesta ECU";
            if (lang == "Deutsch") return "ECU-Antwort";
            if (IsJapaneseLanguageName(lang)) return "ECU応答";
            return "ECU response";
        }

        private string TextSafeFunctionCompletedShort()
        {
            // Every branch returns "OK". The per-language branches are still there, so one
            // language's text can be changed without touching the others.
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "OK";
            if (lang == "Italiano") return "OK";
            if (lang == "Français") return "OK";
            if (lang == "Español") return "OK";
            if (lang == "Deutsch") return "OK";
            if (IsJapaneseLanguageName(lang)) return "OK";
            return "OK";
        }

        private string TextSafeFunctionFailedShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Fejl";
            if (lang == "Italiano") return "Errore";
            if (lang == "Français") return "Erreur";
            if (lang == "Español") return "Error";
            if (lang == "Deutsch") return "Fehler";
            if (IsJapaneseLanguageName(lang)) return "失敗";
            return "Failed";
        }

        private string TextSafeFunctionCompleted()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Funktion afsluttet.";
            if (lang == "Italiano") return "Funzione completata.";
            if (lang == "Français") return "Fonction terminée.";
            if (lang == "Español") return "Función completada.";
            if (lang == "Deutsch") return "Funktion abgeschlossen.";
            if (IsJapaneseLanguageName(lang)) return "機能が完了しました。";
            return "Function completed.";
        }

        private string TextSafeFunctionFailed()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Funktion mislykkedes.";
            if (lang == "Italiano") return "Funzione non riuscita.";
            if (lang == "Français") return "Échec de la fonction.";
            if (lang == "Español") return "Falló la función.";
            if (lang == "Deutsch") return "Funktion fehlgeschlagen.";
            if (IsJapaneseLanguageName(lang)) return "機能が失敗しました。";
            return "Function failed.";
        }

        /// <summary>
        /// Longer form of TextNoCommandSent, adding "for this function". In both, the Japanese text
        /// is fully translated, while the other languages keep the English phrase "live vehicle
        /// communication".
        /// </summary>
        private string TextNoUnknownCommandSent()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "live vehicle communication kræves for denne funktion.";
            if (lang == "Italiano") return "live vehicle communication richiesto per questa funzione.";
            if (lang == "Français") return "live vehicle communication requis pour cette fonction.";
            if (lang == "Español") return "live vehicle communication requerido para esta función.";
            if (lang == "Deutsch") return "live vehicle communication für diese Funktion benötigt.";
            if (IsJapaneseLanguageName(lang)) return "この機能には実車両通信が必要です。";
            return "live vehicle communication required for this function.";
        }

        private string TextNoCommandSent()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "live vehicle communication kræves.";
            if (lang == "Italiano") return "live vehicle communication richiesto.";
            if (lang == "Français") return "live vehicle communication requis.";
            if (lang == "Español") return "live vehicle communication requerido.";
            if (lang == "Deutsch") return "live vehicle communication benötigt.";
            if (IsJapaneseLanguageName(lang)) return "実車両通信が必要です。";
            return "live vehicle communication required.";
        }

        private string TextEcuResponseSeen()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ECU-svar blev set. Kontroller resultat og køretøjets reaktion.";
            if (lang == "Italiano") return "Risposta ECU vista. Controllare risultato e reazione del veicolo.";
            if (lang == "Français") return "Réponse ECU observée. Contrôlez le résultat et la réaction du véhicule.";
            if (lang == "Español") return "Respuesta ECU vista. Compruebe resultado y reacción del vehículo.";
            if (lang == "Deutsch") return "ECU-Antwort gesehen. Ergebnis und Fahrzeugreaktion prüfen.";
            if (IsJapaneseLanguageName(lang)) return "ECU応答を確認しました。結果と車両の反応を確認してください。";
            return "ECU response was seen. Check result and vehicle reaction.";
        }

        private string TextCommandSentNoResponseYet()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kommando blev sendt, men intet ECU-svar blev set endnu.";
            if (lang == "Italiano") return "Comando inviato, ma nessuna risposta ECU vista.";
            if (lang == "Français") return "Commande envoyée, mais aucune réponse ECU observée.";
            if (lang == "Español") return "Comando enviado, pero no se vio respuesta ECU.";
            if (lang == "Deutsch") return "Befehl gesendet, aber noch keine ECU-Antwort gesehen.";
            if (IsJapaneseLanguageName(lang)) return "コマンドを送信しましたが、ECU応答はまだ確認されていません。";
            return "Command was sent, but no ECU response was seen yet.";
        }


        /// <summary>
        /// Builds the text shown when a function entry is clicked, as a list of lines joined by the
        /// platform newline. The order is: title line, optional reference, a blank separator, one
        /// license line and an optional blank line plus note. The cycle flag chooses which add-on
        /// permission is checked.
        /// </summary>
        private string BuildFunctionClickMessage(string typeTitle, string name, string reference, string note, bool cycle)
        {
            List<string> lines = new List<string>();
            // A null name becomes empty. A null typeTitle concatenates as empty too, so the line
            // then starts with ": ".
            lines.Add(typeTitle + ": " + (name ?? string.Empty));

            // Blank references are skipped. The blank line added next is still always present, so
            // the license line is always separated from the header block.
            if (!string.IsNullOrWhiteSpace(reference)) lines.Add(reference);
            lines.Add(string.Empty);

            // Both permissions are evaluated before the branch, but PRO is tested first. With PRO
            // active, the add-on result does not affect the text.
            bool addOnAccess = cycle ? HasAddOnCycleAccess() : HasAddOnActuatorAccess();
            bool pro = IsProLicense();

            // Example: a cycle click without PRO and without cycle add-on access yields "Cycle
            // function: X", an empty line, then TextStandardFeatureRequired(true).
            if (pro)
            {
                string active = TextProLicenseActiveForFunction();
                // The active-license text is added only when it is non-blank.
                // TextProLicenseActiveForFunction returns an empty string, so a PRO user gets no
                // license line, and the message ends with the blank separator or goes on to the
                // note.
                if (!string.IsNullOrWhiteSpace(active)) lines.Add(active);
            }
            else if (addOnAccess)
            {
                lines.Add(TextStandardFunctionAccessActive());
            }
            else
            {
                // Reached only when the user has neither PRO nor the matching add-on access. The
                // cycle flag is passed on so the text can name the missing feature.
                lines.Add(TextStandardFeatureRequired(cycle));
            }

            // The note gets its own blank separator line. A null or whitespace note adds nothing,
            // so no trailing blank line appears.
            if (!string.IsNullOrWhiteSpace(note))
            {
                lines.Add(string.Empty);
                lines.Add(note);
            }

            // Lines are joined with Environment.NewLine, which is CR LF on Windows Forms targets,
            // so each entry shows as its own line in a multi-line text box or message box.
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        private string TextActuatorsTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Aktuatorer";
            if (lang == "Italiano") return "Attuatori";
            if (lang == "Français") return "Actionneurs";
            if (lang == "Español") return "Actuadores";
            if (lang == "Deutsch") return "Aktoren";
            if (IsJapaneseLanguageName(lang)) return "アクチュエータ";
            return "Actuators";
        }

        private string TextCyclesTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Cyklusser";
            if (lang == "Italiano") return "Cicli";
            if (lang == "Français") return "Cycles";
            if (lang == "Español") return "Ciclos";
            if (lang == "Deutsch") return "Zyklen";
            if (IsJapaneseLanguageName(lang)) return "サイクル";
            return "Cycles";
        }

        private string TextActuatorFunctionTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Aktuatorfunktion";
            if (lang == "Italiano") return "Funzione attuatore";
            if (lang == "Français") return "Fonction actionneur";
            if (lang == "Español") return "Función de actuador";
            if (lang == "Deutsch") return "Aktor-Funktion";
            if (IsJapaneseLanguageName(lang)) return "アクチュエータ機能";
            return "Actuator function";
        }

        private string TextCycleFunctionTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Cyklusfunktion";
            if (lang == "Italiano") return "Funzione ciclo";
            if (lang == "Français") return "Fonction cycle";
            if (lang == "Español") return "Función de ciclo";
            if (lang == "Deutsch") return "Zyklus-Funktion";
            if (IsJapaneseLanguageName(lang)) return "サイクル機能";
            return "Cycle function";
        }

        private string TextProLicenseRequiredForFunction()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Denne funktion kræver PRO-licens.";
            if (lang == "Italiano") return "Questa funzione richiede una licenza PRO.";
            if (lang == "Français") return "Cette fonction nécessite une licence PRO.";
            if (lang == "Español") return "Esta función requiere licencia PRO.";
            if (lang == "Deutsch") return "Diese Funktion erfordert eine PRO-Lizenz.";
            if (IsJapaneseLanguageName(lang)) return "この機能にはPROライセンスが必要です。";
            return "This function requires a PRO license.";
        }

        private string TextProLicenseActiveForFunction()
        {
            // Returns an empty string in every language. BuildFunctionClickMessage drops blank
            // texts, so callers must not rely on this line appearing.
            return string.Empty;
        }

        /// <summary>
        /// Explains that the list entry is metadata only. TextCycleExecutionNote is the
        /// cycle/service routine version of the same sentence.
        /// </summary>
        private string TextActuatorExecutionNote()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Direkte aktuatorkørsel startes ikke fra denne metadataliste før protokol og kommandodata er endeligt valideret.";
            if (lang == "Italiano") return "L'esecuzione diretta dell'attuatore non viene avviata da questo elenco metadata prima della validazione finale di protocollo e dati comando.";
            if (lang == "Français") return "L'exécution directe de l'actionneur n'est pas lancée depuis cette liste de métadonnées avant validation finale du protocole et des données de commande.";
            if (lang == "Español") return "La ejecución directa del actuador no se inicia desde esta lista de metadatos hasta validar protocolo y datos de comando.";
            if (lang == "Deutsch") return "Die direkte Aktor-Ausführung wird aus dieser Metadatenliste erst nach finaler Protokoll- und Befehlsdatenvalidierung gestartet.";
            if (IsJapaneseLanguageName(lang)) return "プロトコルとコマンドが検証されるまで、この一覧から直接アクチュエータ実行は開始されません。";
            return "Direct actuator execution is not started from this metadata list until protocol and command data are finally validated.";
        }

        private string TextCycleExecutionNote()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Direkte cyklus-/servicerutine startes ikke fra denne metadataliste før protokol og kommandodata er endeligt valideret.";
            if (lang == "Italiano") return "L'esecuzione diretta del ciclo/routine di servizio non viene avviata da questo elenco metadata prima della validazione finale di protocollo e dati comando.";
            if (lang == "Français") return "L'exécution directe du cycle/de la routine service n'est pas lancée depuis cette liste de métadonnées avant validation finale du protocole et des données de commande.";
            if (lang == "Español") return "La ejecución directa del ciclo/rutina de servicio no se inicia desde esta lista de metadatos hasta validar protocolo y datos de comando.";
            if (lang == "Deutsch") return "Die direkte Zyklus-/Serviceroutinen-Ausführung wird aus dieser Metadatenliste erst nach finaler Protokoll- und Befehlsdatenvalidierung gestartet.";
            if (IsJapaneseLanguageName(lang)) return "プロトコルとコマンドが検証されるまで、この一覧から直接サイクル/サービス実行は開始されません。";
            return "Direct cycle/service routine execution is not started from this metadata list until protocol and command data are finally validated.";
        }

        private static string CleanGeneralForDisplay(string value)
        {
            // CleanText runs first, and a result that is null, empty or only whitespace returns an
            // empty string. Callers therefore never get null back.
            string s = CleanText(value);
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;

            // Removes a leading "GENERAL =" label, matched in any case and with any spacing around
            // the equals sign. It must match at the start, so the same word inside the value is
            // kept. For example, "general= $2" becomes "$2".
            s = Regex.Replace(s, @"^\s*GENERAL\s*=\s*", "", RegexOptions.IgnoreCase).Trim();
            // Every dollar sign is removed, not just a leading one. The loop that follows then
            // squeezes runs of spaces down to one, so "10   03" becomes "10 03".
            s = s.Replace("$", "").Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");

            // Pad a single-character token to the usual two-digit command code.
            if (s.Length == 1)
            {
                // Continuing the earlier example, "$2" becomes "2" after the dollar removal and is
                // padded to "02". Longer values are never padded or cut.
                s = "0" + s;
            }

            // The result is trimmed and single-spaced, but its characters are not checked, so
            // non-hex text passes through as it is.
            return s;
        }

        private static bool LooksLikeCommandSequence(string value)
        {
            // Works on the CleanText output, so the split and the length test below both measure
            // the cleaned string, not the raw input.
            string s = CleanText(value);
            if (string.IsNullOrWhiteSpace(s)) return false;

            // More than three space-separated tokens counts as a sequence. For example, "10 03 22
            // F1" has four tokens and returns true, while "10 03 22" has three. Only the space
            // character splits tokens, so tab-separated values count as one token here.
            if (s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length > 3) return true;
            // The length test catches long values without spaces. "22F190AB00112" has 13
            // characters and returns true. The length includes spaces, so a three-token value such
            // as "ABCD EFGH IJ" (12 characters) still returns false.
            if (s.Length > 12) return true;
            return false;
        }

        private static bool IsUiOnlyDiagnosticString(string raw)
        {
            // Null, empty or whitespace-only input counts as interface text, so it is always
            // classified as something to drop.
            if (string.IsNullOrWhiteSpace(raw)) return true;

            // Surrounding whitespace and any run of single or double quotes are stripped, then
            // whitespace again. For example, "  \"OK\"  " becomes OK before the comparisons below.
            string literal = raw.Trim().Trim('"', '\'').Trim();
            // All following tests are on the lowercased text, so every literal in the lists below
            // must be written in lowercase to ever match.
            string clean = literal.ToLowerInvariant();
            // The compact form removes spaces, full stops and commas, so "Tool bar", "toolbar" and
            // "O.K." compare equal to "toolbar" and "ok" in the exact-match list.
            string compact = clean.Replace(" ", string.Empty).Replace(".", string.Empty).Replace(",", string.Empty);

            // Exact-match phrases. Each item is compacted the same way as the input before
            // comparison, so spacing and punctuation in these entries do not matter.
            string[] genericUi = new string[]
            {
                "",
                "ok",
                "ko",
                "out",
                "esc",
                "exit",
                "help",
                "print",
                "return",
                "back",
                "continue",
                "attention",
                "tool bar",
                "toolbar",
                "status bar",
                "statusbar",
                "the test was successful",
                "the test was not successful",
                "the test cannot be performed",
                "the test has been completed by the user"
            };

            foreach (string item in genericUi)
            {
                // Compacting each item on every call keeps the list readable with normal spacing.
                // For example, "the test was successful" is compared as "thetestwassuccessful".
                string itemCompact = (item ?? string.Empty).Replace(" ", string.Empty).Replace(".", string.Empty).Replace(",", string.Empty);
                if (compact == itemCompact) return true;
            }

            // Escape-sequence text and key names in square brackets such as "[f1]" or "[pgdn]"
            // mark prompt or key-hint strings. Any string containing one is treated as interface
            // text.
            if (clean.Contains("\\x") ||
                clean.Contains("[esc]") ||
                clean.Contains("[enter]") ||
                clean.Contains("[f1]") ||
                clean.Contains("[f2]") ||
                clean.Contains("[f10]") ||
                clean.Contains("[pgup]") ||
                clean.Contains("[pgdn]") ||
                clean.Contains("[tab]"))
            {
                return true;
            }

            // Menu prompts are matched by substring, so longer strings such as "Select option and
            // press OK" are caught as well.
            if (clean.Contains("select error") ||
                clean.Contains("select control") ||
                clean.Contains("select option") ||
                clean.Contains("select parameter") ||
                clean.Contains("select range") ||
                clean.Contains("confirm option") ||
                clean.Contains("confirm[f"))
            {
                return true;
            }

            // Substring tests, so any word containing these letters also matches. For example,
            // "paragraph" contains "graph" and is classified as interface text.
            if (clean.Contains("cursor") || clean.Contains("zoom") || clean.Contains("scalex") ||
                clean.Contains("scaley") || clean.Contains("graph") || clean.Contains("acquisition"))
            {
                return true;
            }

            // Catches wait and continue prompts. Both "please, wait" and "please wait" are listed
            // because this check uses the lowercased text with its punctuation kept.
            if (clean.Contains("please, wait") ||
                clean.Contains("please wait") ||
                clean.Contains("reinitialize") ||
                clean.Contains("skip the step") ||
                clean.Contains("press a key to continue"))
            {
                return true;
            }

            if (clean.Contains("interrupt acquisition") || clean.Contains("interrupt diagnosis"))
            {
                return true;
            }

            if (clean.Contains("available space") || clean.Contains("free space") ||
                clean.Contains("file will be created"))
            {
                return true;
            }

            // Passive or future phrasings such as "will be" or "has been" are treated as progress
            // messages. This catches any sentence containing them, for example "The valve has been
            // opened".
            if (clean.Contains("will be") || clean.Contains("has been") || clean.Contains("have been") ||
                clean.Contains("is being") || clean.Contains("are being") ||
                clean.Contains("will appear") || clean.Contains("has lifted") ||
                clean.Contains("has reached") || clean.Contains("is created") ||
                clean.Contains("are activated") || clean.Contains("will start") ||
                clean.Contains("will stop"))
            {
                return true;
            }

            // Also flags text that has both words anywhere, and text ending in three dots, with or
            // without spaces between them. For example, "Loading. . ." and "Reading..." both
            // match.
            if ((clean.Contains("wait") && clean.Contains("please")) || Regex.IsMatch(clean, @"\.\s*\.\s*\.\s*$"))
            {
                return true;
            }

            if (clean.Contains("disk size") || clean.Contains("kbyte") ||
                clean.Contains("floppy disk") || clean.Contains("connect the printer") ||
                clean.Contains("printer") || clean.Contains("diagnosis result print") ||
                clean.Contains("press enter") || clean.Contains("press return") ||
                clean.Contains("press any key") || clean.Contains("file will be created") ||
                clean.Contains("available space"))
            {
                return true;
            }

            // Trims whitespace and quote characters from the lowercased text. Colons are kept,
            // which is why "disk size :" and "disk size" are both listed.
            string noColon = clean.Trim(' ', '\t', '\r', '\n', '"', '\'');
            // Single-word or label-only strings are matched exactly here, so "test" alone is
            // flagged, but "test drive" is not caught by this line.
            if (noColon == "test" || noColon == "step" || noColon == "kbyte" || noColon == "disk size :" || noColon == "disk size")
            {
                return true;
            }

            // The long list mixes substring, suffix and exact tests. "soft" matches any word
            // containing it, such as "software". Suffixes " ok" and " ko" catch results like
            // "sensor ok". A string ending in "=" counts as a label waiting for a value.
            if (noColon.Contains("entered value") ||
                noColon.Contains("read value") ||
                noColon.Contains("required value") ||
                noColon.Contains("request value") ||
                noColon.Contains("wrong code") ||
                noColon.Contains("no errors found") ||
                noColon.Contains("errors found") ||
                noColon.Contains("errors not found") ||
                noColon.Contains("found some errors") ||
                noColon.Contains("errors erasure") ||
                noColon.Contains("errors reading") ||
                noColon.Contains("diagnosis results") ||
                noColon.Contains("cycle step") ||
                noColon.Contains("user exit") ||
                noColon.Contains("interrupt") ||
                noColon.Contains("turn the") ||
                noColon.Contains("position the") ||
                noColon.Contains("enter the") ||
                noColon.Contains("after approx") ||
                noColon.Contains("condition different") ||
                noColon.Contains("completely to") ||
                noColon.Contains("check value") ||
                noColon.Contains("check the") ||
                noColon.Contains("check than") ||
                noColon.Contains("switch indic") ||
                noColon.Contains("soft") ||
                noColon == "off" ||
                noColon == "on" ||
                noColon.EndsWith("=") ||
                noColon == "braking check" ||
                noColon == "accelerat.sens. check" ||
                noColon == "wheel centering check" ||
                noColon.EndsWith(" ok") ||
                noColon.EndsWith(" ko") ||
                noColon.Contains(" ok !!!!") ||
                noColon.Contains("sensor ok") ||
                noColon.Contains("sensor ko") ||
                noColon.Contains("actuator ok") ||
                noColon.Contains("actuator ko") ||
                noColon.Contains("lamp off") ||
                noColon.Contains("lamp on") ||
                noColon.Contains("centered") ||
                Regex.IsMatch(noColon, @"^[0-9a-f]{2}(\s+[0-9a-f]{2}){3,}$", RegexOptions.IgnoreCase))
            {
                return true;
            }

            // A trailing question mark marks the string as an operator question, whatever words
            // come before it.
            if (clean.EndsWith("?")) return true;

            // Splits the lowercased text on single spaces and drops empty entries, so repeated
            // spaces do not create extra words.
            string[] words = clean.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A sentence of four or more words that starts with an article is taken as prose. For
            // example, "the engine is running" is flagged, while "the door" (two words) is not.
            if (words.Length >= 4 && (words[0] == "a" || words[0] == "an" || words[0] == "the")) return true;

            // Anything that passes every check is kept as possible diagnostic data. For example,
            // "Injector 1" contains none of the listed patterns and returns false.
            return false;
        }
    }
}
