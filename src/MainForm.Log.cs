/*
 * Keeps the diagnostic activity log for the main window. Each message is translated into the
 * selected UI language, timestamped, word-wrapped into the on-screen log box, and appended
 * unwrapped to up to three files: an automatic raw log, a session log and the file the user last
 * saved to. Automatic raw logs live in an AutoRaw folder, and after every append their combined
 * size is checked; once it reaches the threshold they are all zipped and deleted, so the next
 * message starts a fresh file. Translation applies whole-sentence patterns before single-word
 * fallbacks, and lines carrying TX/RX hex bytes are left as they are. The dark-mode toggle writes
 * the setting and then restarts the application.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Splits one log line into display lines of at most maxChars characters, plus a 10-space
        /// indent on each continuation line. It breaks at the last space in the window when that
        /// space sits at index 48 or later, and otherwise cuts hard at maxChars. The floor of 80
        /// keeps maxChars above 48, so every pass removes at least 48 characters and adds back only
        /// 10, and the loop always ends. Example with maxChars 170: a 200-char line whose last
        /// space in range is at index 150 yields 150 chars, then 10 spaces plus the remaining 49
        /// chars.
        /// </summary>
        private static IEnumerable<string> WrapLogDisplayLine(string line, int maxChars)
        {
            if (line == null) line = string.Empty;
            if (maxChars < 80) maxChars = 80;

            // Der brydes kun ved mellemrum når brydning laves.
            string[] sourceLines = line.Replace("\r", string.Empty).Split('\n');
            foreach (string sourceLine in sourceLines)
            {
                string remaining = sourceLine;

                if (remaining.Length == 0)
                {
                    yield return string.Empty;
                    continue;
                }

                while (remaining.Length > maxChars)
                {
                    int end = Math.Min(maxChars, remaining.Length);
                    // Searches backwards from index end-1 across the whole prefix. A result of -1
                    // (no space) also falls under the 48 check below, and spaces inside a
                    // continuation's own 10-space indent are never used as break points.
                    int cut = remaining.LastIndexOf(' ', end - 1, end);
                    if (cut < 48) cut = maxChars;
                    yield return remaining.Substring(0, cut).TrimEnd();
                    // The indent is counted in the next pass's length, so a continuation can
                    // itself be wrapped again.
                    remaining = "          " + remaining.Substring(cut).TrimStart();
                }

                yield return remaining;
            }
        }

        /// <summary>
        /// Single entry point for log messages. The text is translated once, then it drives the
        /// traffic indicator and gets an HH:mm:ss prefix. Only the on-screen copy is wrapped; every
        /// file receives the same unwrapped line. Each file write has its own try block, so a
        /// failure in one target does not stop the others. In simulation mode nothing goes to the
        /// automatic or session logs, but a user-saved file still receives new lines.
        /// </summary>
        private void AppendLog(string text)
        {
            string translated = TranslateUiRuntimeText(ReleaseUiText(text));
            UpdateTrafficIndicatorFromLogText(translated);
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + translated;
            if (_rawLog != null)
            {
                // Lange linjer må ikke blive klippet af til højre.
                // Visuel brydning bruger mellemrum + fortsættelsesindrykning.
                foreach (string displayLine in WrapLogDisplayLine(line, 170))
                {
                    _rawLog.AppendText(displayLine + Environment.NewLine);
                }
            }

            // Permanent raw log.
            // Denne må aldrig overskrive brugerens manuelle gem-til-fil.
            if (!IsSimulationMode())
            {
                try
                {
                    // The session log is set up lazily, on the first message that arrives while
                    // its path is still blank.
                    if (string.IsNullOrWhiteSpace(_sessionLogPath)) InitializeSessionLog();
                    // An empty result means the automatic log could not be created, and this
                    // message then goes to no automatic file.
                    string autoPath = EnsureAutoRawLogPath();
                    if (!string.IsNullOrEmpty(autoPath))
                    {
                        File.AppendAllText(autoPath, line + Environment.NewLine);
                        // Rotation is checked after the write, so the line just appended is
                        // included in the archive if the threshold is reached.
                        RotateAutoRawLogsIfNeeded(autoPath);
                    }
                }
                catch { }

                try
                {
                    if (!string.IsNullOrEmpty(_sessionLogPath))
                        File.AppendAllText(_sessionLogPath, line + Environment.NewLine);
                }
                catch { }
            }

            try
            {
                // Set by SaveRawLogAs, so every message after a manual save is mirrored into that
                // file. This includes the "Log saved" line that SaveRawLogAs logs itself.
                if (!string.IsNullOrEmpty(_savedRawLogPath))
                    File.AppendAllText(_savedRawLogPath, line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Returns the cached automatic log path, or creates a new timestamped file named after the
        /// current vehicle and ECU and writes a header to it. The name is fixed at creation time,
        /// so later vehicle or ECU changes only show up in the name after rotation clears the
        /// cache. Any failure returns an empty string instead of throwing.
        /// </summary>
        private string EnsureAutoRawLogPath()
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(_autoRawLogPath)) return _autoRawLogPath;
                string autoDir = GetAutoRawLogsDir();
                // The selected vehicle object takes precedence over the combo box text, and the
                // combo text is used only when no vehicle is selected.
                string model = SafeFilePart(_currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo != null ? _modelCombo.Text : string.Empty));
                string ecu = SafeFilePart(_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : Convert.ToString(_ecuCombo != null ? _ecuCombo.Text : string.Empty));
                if (string.IsNullOrWhiteSpace(model)) model = BrandContext.Current.DefaultModelFallbackName;
                if (string.IsNullOrWhiteSpace(ecu)) ecu = "ECU";
                _autoRawLogPath = Path.Combine(autoDir, "TalveTec_raw_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + model + "_" + ecu + ".log");
                File.AppendAllText(_autoRawLogPath, "K-Diagnostics Mercedes SDx J2534 DEMO raw log" + Environment.NewLine + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + Environment.NewLine);
                return _autoRawLogPath;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Directory creation is a no-op if the folder already exists. A failure is swallowed and
        /// the path is still returned, so the later file operations fail inside their own try
        /// blocks.
        /// </summary>
        private string GetAutoRawLogsDir()
        {
            string dir = Path.Combine(GetInstallLogsDir(), "AutoRaw");
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        /// <summary>
        /// Archiving runs synchronously on the UI thread. It reuses the mode-switch marquee bar,
        /// and DoEvents lets the bar and status text paint before the zip work blocks the thread.
        /// </summary>
        private void BeginRawLogArchiveProgress()
        {
            try
            {
                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.Style = ProgressBarStyle.Marquee;
                    _modeSwitchProgress.MarqueeAnimationSpeed = 35;
                    _modeSwitchProgress.Visible = true;
                    _modeSwitchProgress.Refresh();
                }
                BeginTrafficIndicator("Archiving raw log");
                SetStatus("Archiving raw log...");
                Application.DoEvents();
            }
            catch { }
        }

        private void EndRawLogArchiveProgress(bool ok)
        {
            try
            {
                EndTrafficIndicator(ok ? "Raw log archived" : "Raw log archive failed", ok);
                if (_modeSwitchProgress != null)
                {
                    // A speed of 0 stops the marquee animation before the bar is hidden, which
                    // leaves it ready for its next use.
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                    _modeSwitchProgress.Refresh();
                }
            }
            catch { }
        }

        /// <summary>
        /// Once the combined size of every *.log file in the AutoRaw folder, the current one
        /// included, reaches AutoRawLogArchiveThresholdBytes, all of them are written into one
        /// timestamped zip and deleted. The zip has a .zip extension, so it is never picked up by
        /// the next *.log scan.
        /// </summary>
        private void RotateAutoRawLogsIfNeeded(string currentLogPath)
        {
            try
            {
                // Guards against re-entry: the progress step pumps messages, and any nested call
                // made while archiving is in progress returns immediately.
                if (_autoRawLogArchiving) return;
                if (string.IsNullOrWhiteSpace(currentLogPath) || !File.Exists(currentLogPath)) return;

                string autoDir = GetAutoRawLogsDir();
                List<string> logs = Directory.GetFiles(autoDir, "*.log", SearchOption.TopDirectoryOnly)
                    .Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
                    .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                if (logs.Count == 0) return;

                long totalBytes = 0L;
                foreach (string p in logs)
                {
                    // A file whose size cannot be read counts as zero bytes toward the threshold.
                    try { totalBytes += new FileInfo(p).Length; }
                    catch { }
                }

                if (totalBytes < AutoRawLogArchiveThresholdBytes) return;

                _autoRawLogArchiving = true;
                BeginRawLogArchiveProgress();

                string zipPath = Path.Combine(autoDir, "TalveTec_raw_logs_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");

                // CreateNew throws if a zip with the same per-second timestamp already exists. The
                // outer catch then reports the archive as failed, and no logs are deleted.
                using (FileStream zipStream = new FileStream(zipPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
                {
                    foreach (string p in logs)
                    {
                        try
                        {
                            if (!File.Exists(p)) continue;
                            string entryName = Path.GetFileName(p);
                            ZipArchiveEntry entry = archive.CreateEntry(entryName, CompressionLevel.Optimal);
                            using (var entryStream = entry.Open())
                            using (FileStream source = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            {
                                source.CopyTo(entryStream);
                            }
                        }
                        catch { }
                    }
                }

                foreach (string p in logs)
                {
                    try { if (File.Exists(p)) File.Delete(p); }
                    catch { }
                }

                // Clearing the cached path makes the next AppendLog create a new automatic log
                // with a fresh header.
                _autoRawLogPath = null;

                SetStatus("Raw log archived: " + Path.GetFileName(zipPath));
                EndRawLogArchiveProgress(true);
            }
            catch
            {
                EndRawLogArchiveProgress(false);
            }
            finally
            {
                // Always cleared, even on failure, so later appends can try rotation again.
                _autoRawLogArchiving = false;
            }
        }

        /// <summary>
        /// Builds the default save name as model_ECU_Log_yyyyMMdd_HHmmss.txt. Invalid file-name
        /// characters and spaces become underscores, and runs of underscores are collapsed.
        /// Example: model "A  B" and ECU "X/Y" give A_B_X_Y_Log_ followed by the timestamp and
        /// .txt.
        /// </summary>
        private string BuildRawLogDefaultFileName()
        {
            string model = _currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo != null ? _modelCombo.Text : string.Empty);
            string ecu = _currentCatalogEcu != null ? _currentCatalogEcu.name : Convert.ToString(_ecuCombo != null ? _ecuCombo.Text : string.Empty);
            if (string.IsNullOrWhiteSpace(model)) model = BrandContext.Current.DefaultModelFallbackName;
            if (string.IsNullOrWhiteSpace(ecu)) ecu = "ECU";
            string name = model + "_" + ecu + "_Log_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt";
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
            name = name.Replace(' ', '_');
            while (name.Contains("__")) name = name.Replace("__", "_");
            return name;
        }

        /// <summary>
        /// Writes the on-screen log text, wrapped lines included, to the chosen file and remembers
        /// the path so AppendLog keeps appending to it. Lines added afterwards arrive unwrapped,
        /// because AppendLog writes the unwrapped line to files. Cancelling the dialog changes
        /// nothing, and a write failure is shown in an error box without setting the saved path.
        /// </summary>
        private void SaveRawLogAs()
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Title = TextSaveRawLogTitle();
                sfd.Filter = "Text log (*.txt)|*.txt|Log file (*.log)|*.log|All files (*.*)|*.*";
                sfd.FileName = BuildRawLogDefaultFileName();
                sfd.DefaultExt = "txt";
                sfd.AddExtension = true;
                sfd.OverwritePrompt = true;
                sfd.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                if (sfd.ShowDialog() != DialogResult.OK) return;

                try
                {
                    File.WriteAllText(sfd.FileName, _rawLog != null ? _rawLog.Text : string.Empty);
                    _rawLogSaved = true;
                    // Set before the AppendLog call below, so the "Log saved" message also lands
                    // in the new file.
                    _savedRawLogPath = sfd.FileName;
                    SetStatus(TextRawLogSaved() + " " + sfd.FileName);
                    AppendLog("Log saved: " + sfd.FileName);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, TextRawLogSaveFailed() + Environment.NewLine + ex.Message, TextSaveRawLogTitle(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void CleanupSessionLogOnExit()
        {
            // Permanent raw logs må ikke slettes når DEMO lukkes.
        }

        /// <summary>
        /// The language is matched by its exact display name, with Japanese detected by helper, and
        /// any other value falls back to English. The three methods below use the same scheme.
        /// </summary>
        private string TextClearLogTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "R" + "yd log";
            if (lang == "Italiano") return "C" + "ancella log";
            if (lang == "Français") return "Effacer" + " log";
            if (lang == "Español") return "Borrar" + " log";
            if (lang == "Deutsch") return "Log" + " löschen";
            if (IsJapaneseLanguageName(lang)) return "ログ" + "消去";
            return "Clear" + " " + "Log";
        }

        private string TextSaveRawLogTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Gem" + " log";
            if (lang == "Italiano") return "Salva" + " log";
            if (lang == "Français") return "Enregistrer" + " le log";
            if (lang == "Español") return "Guardar" + " log";
            if (lang == "Deutsch") return "Log" + " speichern";
            if (IsJapaneseLanguageName(lang)) return "ログ保存";
            return "Save" + " Log";
        }

        private string TextRawLogSaved()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Log gemt:";
            if (lang == "Italiano") return "Log salvato:";
            if (lang == "Français") return "Log enregistré :";
            if (lang == "Español") return "Log guardado:";
            if (lang == "Deutsch") return "Log gespeichert:";
            if (IsJapaneseLanguageName(lang)) return "ログを保存しました:";
            return ("Log" + " " + "saved:");
        }

        private string TextRawLogSaveFailed()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kunne ikke gemme log.";
            if (lang == "Italiano") return "Impossibile salvare il log.";
            if (lang == "Français") return "Impossible d'enregistrer le log.";
            if (lang == "Español") return "No se pudo guardar el log.";
            if (lang == "Deutsch") return "Log konnte nicht gespeichert werden.";
            if (IsJapaneseLanguageName(lang)) return "ログを保存できませんでした。";
            return "Could not save " + ("L" + "og") + ".";
        }

        /// <summary>
        /// A blank string is returned unchanged. The code "ja" goes to the Japanese translator, and
        /// a blank, "ing" or "en" code leaves English as it is. Other codes first get
        /// ManualFunctionTranslation, then a fixed sequence of case-insensitive whole-word
        /// replacements. The guard below skips any line such as "TX: 22 F1 90", which needs at
        /// least two hex bytes after TX/RX; a line like "TX: 22" with one byte is still translated.
        /// </summary>
        private string TranslateUiRuntimeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            string code = SelectedDisplayLanguageCode();
            if (string.Equals(code, "ja", StringComparison.OrdinalIgnoreCase)) return TranslateJapaneseUiRuntimeText(text);
            if (string.IsNullOrWhiteSpace(code) || code == "ing" || code == "en") return text;
            // Hex/CAN bytes must never be translated or compacted.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(?:^|\s)(TX|RX)\s*[:=]\s*[0-9A-Fa-f]{2}(?:\s+[0-9A-Fa-f]{2}){1,}", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return text;
            // Apply full function sentence translations first. The original word-only regexes below must remain as fallback.
            string output = ManualFunctionTranslation(text, code);
            // Picks one column per language. Any code other than the Danish, Italian, French or
            // Spanish forms falls to the German entry.
            Func<string, string, string, string, string, string> pick = (da, it, fr, es, de) =>
            {
                string c = code.ToLowerInvariant();
                if (c == "dan" || c == "da") return da;
                if (c == "ita" || c == "it") return it;
                if (c == "fra" || c == "fr") return fr;
                if (c == "spa" || c == "es") return es;
                return de;
            };
            // Rewrites the captured output in place, so each replacement sees the result of the
            // ones before it. The \b anchors keep a word inside another from matching: "preloaded"
            // is left alone by the "loaded" rule.
            Action<string, string> replace = (string pattern, string replacement) => { output = System.Text.RegularExpressions.Regex.Replace(output, pattern, replacement, System.Text.RegularExpressions.RegexOptions.IgnoreCase); };
            replace(@"\bshown\b", pick("vist", "mostrato", "affiché", "mostrado", "angezeigt"));
            replace(@"\bopened\b", pick("åbnet", "aperto", "ouvert", "abierto", "geöffnet"));
            replace(@"\bselected\b", pick("valgt", "selezionato", "sélectionné", "seleccionado", "ausgewählt"));
            // The replacement always has its own fixed case, so "Ready" becomes lowercase "klar"
            // in Danish.
            replace(@"\bready\b", pick("klar", "pronto", "prêt", "listo", "bereit"));
            replace(@"\bloaded\b", pick("indlæst", "caricato", "chargé", "cargado", "geladen"));
            replace(@"\bsaved\b", pick("gemt", "salvato", "enregistré", "guardado", "gespeichert"));
            replace(@"\bfailed\b", pick("mislykkedes", "fallito", "échoué", "falló", "fehlgeschlagen"));
            replace(@"\bblocked\b", pick("blokeret", "bloccato", "bloqué", "bloqueado", "blockiert"));
            replace(@"\brequires\b", pick("kræver", "richiede", "nécessite", "requiere", "erfordert"));
            replace(@"\brequired\b", pick("påkrævet", "richiesto", "requis", "requerido", "erforderlich"));
            replace(@"\blicense\b", pick("licens", "licenza", "licence", "licencia", "Lizenz"));
            replace(@"\bpage\b", pick("side", "pagina", "page", "página", "Seite"));
            replace(@"\bdata\b", pick("data", "dati", "données", "datos", "Daten"));
            replace(@"\bavailable\b", pick("tilgængelig", "disponibile", "disponible", "disponible", "verfügbar"));
            replace(@"\bconnected\b", pick("forbundet", "connesso", "connecté", "conectado", "verbunden"));
            replace(@"\bConnect ECU first\b", pick("Forbind ECU først", "Collega prima la ECU", "Connectez d'abord l'ECU", "Conecte primero la ECU", "ECU zuerst verbinden"));
            replace(@"\bClick\b", pick("Klik", "Clicca", "Cliquez", "Haga clic", "Klicken"));
            replace(@"\bcontinue\b", pick("fortsæt", "continua", "continuer", "continuar", "fortfahren"));
            replace(@"\bModel\b", pick("Model", "Modello", "Modèle", "Modelo", "Modell"));
            replace(@"\bVehicle\b", pick("Køretøj", "Veicolo", "Véhicule", "Vehículo", "Fahrzeug"));
            return output;
        }

        /// <summary>
        /// Translation for Japanese. Anchored ^...$ patterns match only a message that is exactly
        /// that sentence, with no Multiline option, and groups such as $1 carry counts across. For
        /// example, "ALL OBD2 Actions loaded: 12 row(s). Running a row uses its own Model/ECU
        /// context through live vehicle communication." becomes the Japanese sentence containing
        /// "12行". Unanchored word replacements come last.
        /// </summary>
        private string TranslateJapaneseUiRuntimeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            // Hex/CAN bytes must never be translated or compacted.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"(?:^|\s)(TX|RX)\s*[:=]\s*[0-9A-Fa-f]{2}(?:\s+[0-9A-Fa-f]{2}){1,}", System.Text.RegularExpressions.RegexOptions.IgnoreCase)) return text;

            // Apply full ECU/function/message sentence translations first.
            // The word-only fallbacks below must remain after this, otherwise
            // fragments inside full sentences get replaced before phrase matching.
            string output = ManualFunctionTranslation(ReleaseUiText(text), "ja");

            // Specific English diagnostic messages first.
            Action<string, string> replace = (string pattern, string replacement) =>
            {
                output = System.Text.RegularExpressions.Regex.Replace(output, pattern, replacement, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            };

            replace(@"^Actions blocked until ECU connection is confirmed\.$", "ECU接続が確認されるまでアクションはロックされています。");
            replace(@"^Actions page opened: Actuators and Cycles shown side by side\.$", "アクション画面を開きました。アクチュエータとサイクルを並べて表示します。");
            replace(@"^Actions shown\. Actuators and Cycles are available side by side\.$", "アクションを表示しました。アクチュエータとサイクルを並べて使用できます。");
            replace(@"^Coding page opened\.$", "コーディング画面を開きました。");
            replace(@"^Coding shown\. PRO license required\. Click a guided procedure to continue\.$", "コーディングを表示しました。PROライセンスが必要です。ガイド手順をクリックして続行してください。");
            replace(@"^Procedure page opened: ECU-based guided procedures loaded\.$", "手順画面を開きました。ECU別のガイド手順を読み込みました。");
            replace(@"^Procedure page shown\. Guided procedures are ECU-based and ready\.$", "手順画面を表示しました。ガイド手順はECU別で準備完了です。");
            replace(@"^Model/ECU list ready\. Select ECU, then press Connect ECU in Main Diagnostics\.$", "モデル/ECUリストの準備が完了しました。ECUを選択してからメイン診断でECU接続を押してください。");
            replace(@"^Select an ECU with converted J2534 definition first\.$", "先に変換済みJ2534定義を持つECUを選択してください。");
            replace(@"^Select an ECU with converted J2534 definition before reading parameters\.$", "パラメータ読取の前に、変換済みJ2534定義を持つECUを選択してください。");
            replace(@"^Parameter snapshot updated\.$", "パラメータスナップショットを更新しました。");
            replace(@"^No parameter data returned\.$", "パラメータデータが返されませんでした。");
            replace(@"^Parameter read returned invalid data\. See Log\.$", "パラメータ読取で無効なデータが返されました。ログを確認してください。");
            replace(@"^ALL OBD2 parameters grouped by ECU\. Run a specific ECU for live ECU values\.$", "ALL OBD2パラメータをECU別に表示しました。ライブ値を読むには特定のECUを実行してください。");
            replace(@"^ALL OBD2 Actions loaded: (\d+) row\(s\)\. Running a row uses its own Model/ECU context through live vehicle communication\.$", "ALL OBD2アクションを読み込みました: $1行。各行は対応するモデル/ECUで車両通信を使用して実行されます。");
            replace(@"^ALL OBD2 Cycles loaded: (\d+) row\(s\)\. Running a row uses its own Model/ECU context through live vehicle communication\.$", "ALL OBD2サイクルを読み込みました: $1行。各行は対応するモデル/ECUで車両通信を使用して実行されます。");
            replace(@"^ALL OBD2 Procedures grouped by ECU: (\d+) row\(s\)\.$", "ALL OBD2手順をECU別に表示しました: $1行。");
            replace(@"^ALL OBD2 Fault Codes grouped by ECU: (\d+) row\(s\)\. Simulation definitions shown\.$", "ALL OBD2故障コードをECU別に表示しました: $1行。シミュレーション定義を表示しています。");
            replace(@"^Vehicle communication logging is available\.?$", "車両通信ログを利用できます。");
            replace(@"^Diagnostic functions locked until ECU connection: startup$", "起動時はECU接続まで診断機能がロックされています。");
            replace(@"^Simulation mode: model/function license gates remain active\. Vehicle communication logging is available\.?$", "シミュレーションモード: モデル/機能ライセンスの制御は有効です。車両通信ログを利用できます。");
            replace(@"^J2534 converted definitions indexed: (\d+) / (\d+) catalogue ECUs available\. ECU definition files load only when an ECU is selected\.$", "J2534変換済み定義をインデックスしました: $1 / $2 カタログECUが利用可能です。ECU定義ファイルはECU選択時のみ読み込まれます。");
            replace(@"^Vehicle source catalogue: (\d+) / (\d+) / ([^=]+) => (\d+) model\(s\)\.$", "車両ソースカタログ: $1 / $2 / $3 => $4モデル。");
            replace(@"^ALL OBD2 ECU simulation scan complete: (\d+) ECU target\(s\)\.$", "ALL OBD2 ECUシミュレーションスキャン完了: $1 ECUターゲット。");
            replace(@"^ALL OBD2 ECU simulation scan prepared: (\d+) ECU target\(s\)\.$", "ALL OBD2 ECUシミュレーションスキャン準備完了: $1 ECUターゲット。");
            replace(@"^Fault Finding catalogue opened for ALL OBD2 ECUs in selected model\. Select a fault row to open the guided test\.$", "選択モデルのALL OBD2 ECU用故障診断カタログを開きました。ガイドテストを開くには故障行を選択してください。");
            replace(@"^Fault Finding catalogue opened\. Select a fault row to open the guided test\.$", "故障診断カタログを開きました。ガイドテストを開くには故障行を選択してください。");
            replace(@"^Fault Finding opened for (.+)\. Follow the checklist and confirm OK / Not OK\.$", "故障診断を開きました: $1。チェックリストに従ってOK確認 / NGを選択してください。");
            replace(@"^Opening faults page complete$", "故障ページを開きました");
            replace(@"^Procedure shown\. Select an ECU-specific procedure\.$", "手順を表示しました。ECU別の手順を選択してください。");
            replace(@"^Select an ECU-specific procedure$", "ECU別の手順を選択してください");
            replace(@"^Clear Fault Codes$", "故障コード消去");
            replace(@"^What would you like to do with the fault codes\?$", "故障コードをどのように処理しますか？");
            // Matches the same prompt when the phrase "fault codes" already appears in Japanese.
            replace(@"^What would you like to do with the 故障コード\?$", "故障コードをどのように処理しますか？");
            replace(@"^Delete Errors$", "故障を消去");
            replace(@"^Delete \+ Re-scan$", "消去して再スキャン");
            replace(@"^Simulation Faults$", "シミュレーション故障");
            replace(@"^No fault definitions available for the selected ECU\.$", "選択したECUに利用可能な故障定義がありません。");
            replace(@"^Select faults to simulate\. This is visible only in Simulation Mode and lets you reproduce realistic fault combinations for the selected ECU or ALL OBD2 ECUs\.$", "シミュレーションする故障を選択してください。この機能はシミュレーションモードのみ表示され、選択ECUまたはALL OBD2 ECUの現実的な故障組み合わせを再現できます。");
            replace(@"^Select All$", "すべて選択");
            replace(@"^Simulate Selected$", "選択をシミュレート");
            replace(@"^Clear$", "クリア");
            replace(@"^Close$", "閉じる");
            replace(@"^Cancel$", "キャンセル");
            replace(@"^Back$", "戻る");
            replace(@"^Next$", "次へ");
            replace(@"^Run Step$", "手順実行");
            replace(@"^Finish$", "完了");
            replace(@"^Use$", "使用");
            replace(@"^Fault$", "故障");
            replace(@"^Function$", "機能");
            replace(@"^Type$", "タイプ");
            replace(@"^Guided Procedure$", "ガイド手順");
            replace(@"^Procedure$", "手順");
            replace(@"^Step$", "ステップ");
            replace(@"^Instruction$", "指示");
            replace(@"^Name$", "名称");
            replace(@"^Status$", "状態");
            replace(@"^Comment$", "コメント");
            replace(@"^Code$", "コード");
            replace(@"^Description$", "説明");
            replace(@"^Fault Finding$", "故障診断");
            replace(@"^Save Report$", "レポート保存");
            replace(@"^Clear Log$", "ログ消去");
            replace(@"^Run$", "実行");

            // Common German remnants.
            replace(@"\bblockiert\b", "ロック");
            replace(@"\bausgewählt\b", "選択済み");
            replace(@"\bverfügbar\b", "利用可能");
            replace(@"\bangezeigt\b", "表示");
            replace(@"\berforderlich\b", "必要");
            replace(@"\bKlicken\b", "クリック");
            replace(@"\bfortfahren\b", "続行");

            // The progress messages must be matched whole before the \bcomplete\b and \bpage\b
            // word rules below. Otherwise "Opening params page complete" would be partly rewritten
            // and no longer match.
            replace(@"^Changing language\.\.\.$", "言語を切り替えています...");
            replace(@"^Changing language complete$", "言語切替が完了しました");
            replace(@"^Opening faults page\.\.\.$", "故障ページを開いています...");
            replace(@"^Opening params page\.\.\.$", "パラメータページを開いています...");
            replace(@"^Opening actuators page\.\.\.$", "アクションページを開いています...");
            replace(@"^Opening programming page\.\.\.$", "コーディングページを開いています...");
            replace(@"^Opening procedures page\.\.\.$", "手順ページを開いています...");
            replace(@"^Opening faults page complete$", "故障ページを開きました");
            replace(@"^Opening params page complete$", "パラメータページを開きました");
            replace(@"^Opening actuators page complete$", "アクションページを開きました");
            replace(@"^Opening programming page complete$", "コーディングページを開きました");
            replace(@"^Opening procedures page complete$", "手順ページを開きました");
            replace(@"\bBackend\b", "車両通信");
            replace(@"\bFault Finding\b", "故障診断");
            replace(@"\bActions\b", "アクション");
            replace(@"\bActuators\b", "アクチュエータ");
            replace(@"\bCycles\b", "サイクル");
            replace(@"\bavailable side by side\b", "並べて利用可能");
            replace(@"\bcomplete\b", "完了");
            replace(@"\bpage\b", "ページ");
            replace(@"\bshown\b", "表示");
            replace(@"\bopened\b", "開きました");
            replace(@"\bselected\b", "選択済み");
            replace(@"\bavailable\b", "利用可能");
            replace(@"\brequired\b", "必要");
            replace(@"\blicense\b", "ライセンス");
            return output;
        }

        /// <summary>
        /// Status text goes through the same translation as log lines, and nothing happens when the
        /// status box is absent.
        /// </summary>
        private void SetStatus(string text) { if (_statusBox != null) _statusBox.Text = TranslateUiRuntimeText(ReleaseUiText(text)); }
        /// <summary>
        /// Caps text at 180 characters and adds "...", so a 200-char string becomes 183 characters.
        /// Null and empty strings are returned as they are.
        /// </summary>
        private static string Shorten(string s) { if (string.IsNullOrEmpty(s)) return s; return s.Length <= 180 ? s : s.Substring(0, 180) + "..."; }
        /// <summary>
        /// Falls back to light gray (230,230,230) when no brand colour is set.
        /// </summary>
        private static Color DarkText { get { return _darkTextBrand.IsEmpty ? Color.FromArgb(230, 230, 230) : _darkTextBrand; } }

        /// <summary>
        /// Any error while reading or parsing the setting counts as light mode.
        /// </summary>
        private bool ReadDarkModeSetting()
        {
            try { return IsDarkModeEnabledValue(GetDarkModeSetting()); }
            catch { return false; }
        }

        /// <summary>
        /// Inverts the stored setting rather than the in-memory flag, writes it to the
        /// authoritative settings file, and removes DarkMode entries from every other settings
        /// path, so only one source remains. It then restarts the application to rebuild the UI.
        /// The wait dialog uses the current mode's colours, and DoEvents lets it repaint between
        /// steps.
        /// </summary>
        private void ToggleDarkModeFromGreenLightSecret()
        {
            bool newMode = !ReadDarkModeSetting();
            Form waitForm = null;
            ProgressBar waitBar = null;
            Label waitLabel = null;
            try
            {
                waitForm = new Form();
                waitForm.Text = "Switching UI Mode";
                waitForm.StartPosition = FormStartPosition.CenterParent;
                waitForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                waitForm.MinimizeBox = false;
                waitForm.MaximizeBox = false;
                waitForm.ControlBox = false;
                waitForm.ClientSize = new Size(360, 86);
                waitForm.ShowInTaskbar = false;
                waitForm.BackColor = _darkModeEnabled ? Color.FromArgb(32, 32, 36) : SystemColors.Control;
                waitForm.ForeColor = _darkModeEnabled ? Color.FromArgb(230, 230, 230) : SystemColors.ControlText;

                waitLabel = new Label();
                waitLabel.Left = 14;
                waitLabel.Top = 12;
                waitLabel.Width = 330;
                waitLabel.Height = 24;
                waitLabel.TextAlign = ContentAlignment.MiddleLeft;
                waitLabel.Text = "Saving " + (newMode ? "DarkMode=1" : "DarkMode=0") + "...";

                waitBar = new ProgressBar();
                waitBar.Left = 14;
                waitBar.Top = 44;
                waitBar.Width = 330;
                waitBar.Height = 18;
                waitBar.Style = ProgressBarStyle.Marquee;
                waitBar.MarqueeAnimationSpeed = 35;

                waitForm.Controls.Add(waitLabel);
                waitForm.Controls.Add(waitBar);
                waitForm.Show(this);
                waitForm.Refresh();
                Application.DoEvents();

                string primary = DarkModeAuthoritativeSettingsPath();
                WriteDarkModeToFile(primary, newMode ? "1" : "0");
                waitLabel.Text = "Cleaning old DarkMode entries...";
                waitForm.Refresh();
                Application.DoEvents();
                foreach (string path in DarkModeSettingsPaths())
                {
                    if (!string.Equals(path, primary, StringComparison.OrdinalIgnoreCase)) StripDarkModeFromFile(path);
                }
                waitLabel.Text = "Reloading UI...";
                waitForm.Refresh();
                Application.DoEvents();
                // The log write has its own try block, so a logging failure cannot stop the
                // restart.
                try { AppendLog("UI mode toggle: " + (newMode ? "DarkMode=1" : "DarkMode=0") + " written to " + primary + ". Reloading UI."); } catch { }
                // On success the dialog is not closed here, because the restart shuts down this
                // instance.
                Application.Restart();
            }
            catch (Exception ex)
            {
                // Only the failure path closes the dialog. The warning box then reports the error
                // while the current UI mode stays in use.
                try { if (waitForm != null) waitForm.Close(); } catch { }
                MessageBox.Show("Could not switch UI mode: " + ex.Message, "UI Mode", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

    }
}
