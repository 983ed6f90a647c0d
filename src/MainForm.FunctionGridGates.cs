/*
 * Gates the diagnostic functions started from the actuator, cycle and programming grids, and
 * routes coding-assistant and flash entries to backup, restore and software-finder workflows. A
 * grid click turns the row's Tag into an ActuatorDef, CycleDef or GuidedProcedureUiRow, checks
 * access, builds a SafeFunctionPlan, asks the operator to confirm and only then runs the plan.
 * Flash paths first need the wired-connection policy to pass on a fresh BuildConnectionSnapshot,
 * then hand files to JalvalixFlashSafetyGate. The flows share state on the form:
 * _selectedProcedureRestorePath, _verifiedFlashFilePath, _lastFlashValidation and
 * _lastSwFinderSelection hold the latest restore choice, verified file and gate result, while
 * _flashDownloadTracker links a download to later validation. Text helpers return operator
 * messages in the selected UI language, with English as the fallback.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the "connect ECU first" message for actuators (cycle false) or cycles (cycle
        /// true). Languages are matched by exact name, and Japanese through IsJapaneseLanguageName;
        /// any other value, including an unknown one, gets the English text.
        /// </summary>
        private string TextConnectEcuFirstForActiveFunction(bool cycle)
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk")
                return "Forbind ECU først. " + (cycle ? "Cyklusser" : "Aktuatorer") + " kan ikke startes før ECU-init er bekræftet.";
            if (lang == "Italiano")
                return "Collegare prima la ECU. " + (cycle ? "I cicli" : "Gli attuatori") + " non possono essere avviati finché l'init ECU non è confermato.";
            if (lang == "Français")
                return "Connectez d'abord l'ECU. " + (cycle ? "Les cycles" : "Les actionneurs") + " ne peuvent pas démarrer avant confirmation de l'initialisation ECU.";
            if (lang == "Español")
                return "Conecte primero la ECU. " + (cycle ? "Los ciclos" : "Los actuadores") + " no pueden iniciarse hasta confirmar la inicialización de la ECU.";
            if (lang == "Deutsch")
                return "Zuerst ECU verbinden. " + (cycle ? "Zyklen" : "Aktoren") + " können erst nach bestätigter ECU-Initialisierung gestartet werden.";
            if (IsJapaneseLanguageName(lang))
                return "先にECUに接続してください。ECU初期化が確認されるまで" + (cycle ? "サイクル" : "アクチュエータ") + "は開始できません。";
            return "Connect ECU first. " + (cycle ? "Cycles" : "Actuators") + " cannot start until ECU initialization is confirmed.";
        }

        /// <summary>
        /// Picks the blocking message for a plan. The programming/coding wording wins over the
        /// cycle flag, so a plan marked as both gets the programming text. A null plan falls
        /// through to the actuator wording, because plan != null &amp;&amp; plan.Cycle is then
        /// false.
        /// </summary>
        private string TextConnectEcuFirstForActiveFunction(SafeFunctionPlan plan)
        {
            string lang = SelectedUiLanguage();
            if (plan != null && plan.ProgrammingCodingProcedure)
            {
                if (lang == "Dansk")
                    return "Forbind ECU først. Programmering/Kodning kan ikke startes før ECU-init er bekræftet.";
                if (lang == "Italiano")
                    return "Collegare prima la ECU. Programmazione/Codifica non può essere avviata finché l'init ECU non è confermato.";
                if (lang == "Français")
                    return "Connectez d'abord l'ECU. La programmation/le codage ne peut pas démarrer avant confirmation de l'initialisation ECU.";
                if (lang == "Español")
                    return "Conecte primero la ECU. Programación/Codificación no puede iniciarse hasta confirmar la inicialización de la ECU.";
                if (lang == "Deutsch")
                    return "Zuerst ECU verbinden. Programmierung/Codierung kann erst nach bestätigter ECU-Initialisierung gestartet werden.";
                if (IsJapaneseLanguageName(lang))
                    return "先にECUに接続してください。ECU初期化が確認されるまでプログラミング/コーディングは開始できません。";
                return "Connect ECU first. Programming/Coding cannot start until ECU initialization is confirmed.";
            }

            return TextConnectEcuFirstForActiveFunction(plan != null && plan.Cycle);
        }

        /// <summary>
        /// Marks a function as blocked because no ECU is connected: the status bar text, the
        /// remembered visual status and the grid row all get the blocked text in Firebrick, then a
        /// log line is written. A null plan returns before any of this, so nothing changes on
        /// screen.
        /// </summary>
        private void BlockFunctionUntilEcuConnected(SafeFunctionPlan plan, DataGridViewRow row)
        {
            if (plan == null)
                return;

            string msg = TextConnectEcuFirstForActiveFunction(plan);
            SetStatus(msg);
            RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionBlocked(), Color.Firebrick);
            UpdateFunctionRowStatus(row, TextFunctionBlocked(), Color.Firebrick);
            // The log prefix follows the same priority as the message: programming/coding first,
            // then cycle, then actuator. A null Name logs as an empty string.
            AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding blocked - ECU not connected: " : plan.Cycle ? "Cycle blocked - ECU not connected: " : "Actuator blocked - ECU not connected: ") + (plan.Name ?? string.Empty));
        }

        /// <summary>
        /// Runs the same blocking steps as the plan overload, for callers that have only the cycle
        /// flag and a name; it has no programming/coding wording.
        /// </summary>
        private void BlockFunctionUntilEcuConnected(bool cycle, string name, DataGridViewRow row)
        {
            string msg = TextConnectEcuFirstForActiveFunction(cycle);
            SetStatus(msg);
            RecordFunctionVisualStatus(cycle, name, TextFunctionBlocked(), Color.Firebrick);
            UpdateFunctionRowStatus(row, TextFunctionBlocked(), Color.Firebrick);
            AppendLog((cycle ? "Cycle blocked - ECU not connected: " : "Actuator blocked - ECU not connected: ") + (name ?? string.Empty));
        }


        /// <summary>
        /// Handles a click on an actuator grid row. A missing grid or an out-of-range index returns
        /// silently, and a row whose Tag is not an ActuatorDef only gets an information dialog.
        /// Otherwise the steps run in a fixed order: OBD-II row context, plan build, operator
        /// confirmation, then RunSafeFunctionPlan, so nothing runs when confirmation returns false.
        /// </summary>
        private void ConfirmAndShowActuatorFunctionMessage(int rowIndex)
        {
            try
            {
                if (_actuatorGrid == null || rowIndex < 0 || rowIndex >= _actuatorGrid.Rows.Count) return;
                DataGridViewRow selectedRow = _actuatorGrid.Rows[rowIndex];
                ActuatorDef selectedFunction = selectedRow.Tag as ActuatorDef;
                if (selectedFunction == null)
                {
                    MessageBox.Show(this, TextOnlyRealDiagnosisMetadata(), TextActuatorsTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Stops only when the row context could not be applied and an all-scan selection
                // is active. A failed context outside all-scan still goes on to the plan.
                if (!ApplyAllObd2RowContext(selectedRow) && IsAllScanSelection())
                    return;

                SafeFunctionPlan plan = BuildSafeFunctionPlan(selectedFunction);
                if (!ConfirmSafeFunctionExecution(plan, selectedRow))
                    return;

                RunSafeFunctionPlan(plan, selectedRow);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above ends in a log line that holds only the
                // message; no dialog is shown from this handler.
                AppendLog("Actuator function click error: " + ex.Message);
            }
        }

        /// <summary>
        /// Handles a click on a cycle grid row, like the actuator handler: the same index guard,
        /// context check, confirmation and run, but the Tag must be a CycleDef.
        /// </summary>
        private void ConfirmAndShowCycleFunctionMessage(int rowIndex)
        {
            try
            {
                if (_cycleGrid == null || rowIndex < 0 || rowIndex >= _cycleGrid.Rows.Count) return;
                DataGridViewRow selectedRow = _cycleGrid.Rows[rowIndex];
                CycleDef selectedCycle = selectedRow.Tag as CycleDef;
                if (selectedCycle == null)
                {
                    MessageBox.Show(this, TextOnlyRealCycleMetadata(), TextCyclesTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                if (!ApplyAllObd2RowContext(selectedRow) && IsAllScanSelection())
                    return;

                SafeFunctionPlan plan = BuildSafeFunctionPlan(selectedCycle);
                if (!ConfirmSafeFunctionExecution(plan, selectedRow))
                    return;

                RunSafeFunctionPlan(plan, selectedRow);
            }
            catch (Exception ex)
            {
                AppendLog("Cycle function click error: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens the continue window for a guided procedure, with body text from
        /// BuildGuidedProcedureDialogText. The delegate holds the work: it logs name and source,
        /// adds a coding_assistant info row stamped with local time as HH:mm:ss (for example
        /// 14:05:09), then dispatches through RunCodingAssistantAction. When the delegate runs is
        /// decided by OpenFunctionContinueWindow.
        /// </summary>
        private void StartCodingAssistantWorkflow(GuidedProcedureUiRow guide)
        {
            if (guide == null)
                return;

            string body = BuildGuidedProcedureDialogText(guide);

            OpenFunctionContinueWindow(guide.Name, body, delegate
            {
                AppendLog("Coding Assistant selected: " + guide.Name + " / " + guide.Source);
                AddInfoRow("coding_assistant", DateTime.Now.ToString("HH:mm:ss") + "  " + guide.Name + " / " + CurrentEcuTitle());
                RunCodingAssistantAction(guide);
            });
        }

        /// <summary>
        /// Routes a guided procedure by substrings of its lower-cased name. The first matching
        /// branch wins, so order matters: "Raw Coding Assistant" contains both "raw coding" and
        /// "coding assistant" and is shown as a read-only report, never reaching the backup/restore
        /// workflow. A name that matches nothing only gets a status message.
        /// </summary>
        private void RunCodingAssistantAction(GuidedProcedureUiRow guide)
        {
            if (guide == null)
                return;

            // ToLowerInvariant makes the matching case-insensitive. A null name becomes empty and
            // matches no substring, but the workshop-lock and catalog checks still see the guide.
            string key = (guide.Name ?? string.Empty).ToLowerInvariant();
            // Workshop-locked flash guides come here whatever their name; an empty name falls back
            // to the title "Flash ECU".
            if (IsWorkshopLockedFlashGuide(guide) || key.Contains("flash ecu") || key.Contains("flash manager") || key.Contains("ecu flash"))
            {
                RunFlashBackupRestoreManager(guide, string.IsNullOrWhiteSpace(guide.Name) ? "Flash ECU" : guide.Name);
                return;
            }

            if (key.Contains("tcu settings") || key.Contains("tcu data"))
            {
                RunFlashBackupRestoreManager(guide, "TCU Settings/Data Manager");
                return;
            }

            // Read-only branch: builds a fixed text report and shows it, with no backup or write
            // step.
            if (key.Contains("raw coding") || key.Contains("variant data"))
            {
                AppendLog("Coding Assistant read-only decode prepared: " + CurrentEcuTitle());
                ShowGuidedResultDialog(guide.Name, BuildRawCodingVariantReport());
                SetStatus("Raw Coding / Variant Data shown read-only.");
                return;
            }

            // Backup, restore and vault names also use the flash manager, so they pass the same
            // workshop-lock and wired-connection checks as flashing.
            if (key.Contains("backup current variant") || key.Contains("make ecu backup") || key.Contains("restore previous backup") || key.Contains("coding vault"))
            {
                RunFlashBackupRestoreManager(guide, string.IsNullOrWhiteSpace(guide.Name) ? "Flash/Backup/Restore" : guide.Name);
                return;
            }

            if (key.Contains("market") || key.Contains("coding assistant"))
            {
                RunCodingAssistantBackupRestoreWorkflow(guide);
                return;
            }

            if (IsMercedesCatalogExecutionRow(guide))
            {
                RunMercedesCatalogExecution(guide);
                return;
            }

            SetStatus("Coding Assistant ready. Backup/read-only data must be created before write.");
        }

        /// <summary>
        /// Offers backup or restore for coding data. The returned choice string picks the path:
        /// "backup", "restore", or any other value, which is treated as cancel. The finder option
        /// is not requested (false), so "findsw" would also land in the cancel branch.
        /// </summary>
        private void RunCodingAssistantBackupRestoreWorkflow(GuidedProcedureUiRow guide)
        {
            if (guide == null)
                return;

            string functionTitle = string.IsNullOrWhiteSpace(guide.Name) ? "Coding Assistant" : guide.Name;
            string choice = ShowBackupRestoreChoiceDialog(functionTitle, "Choose Backup to save the current coding/variant data, or Restore to open an existing .kdsdx backup for this ECU.", false);
            if (choice == "backup")
            {
                // An empty or blank path from the save step means nothing was saved, so no log,
                // report event or dialog follows.
                string backupFile = SaveGuidedProcedureBackupFile(guide, functionTitle + " backup before coding.");
                if (!string.IsNullOrWhiteSpace(backupFile))
                {
                    AppendLog(functionTitle + " backup saved before write: " + backupFile);
                    AppendLog("Result: Command Accepted");
                    RecordLocalExecutionReportEvent("Coding", functionTitle + " backup", backupFile, true);
                    SetStatus(functionTitle + " backup saved. Restore is available from the same function or Procedure -> Flash/Backup/Restore ECU Configuration DATA.");
                    ShowGuidedOkDialog(functionTitle, "Backup created:" + Environment.NewLine + backupFile + Environment.NewLine + Environment.NewLine + "Use Restore in this function or Procedure -> Flash/Backup/Restore ECU Configuration DATA to select this .kdsdx file.");
                }
            }
            else if (choice == "restore")
            {
                string restoreFile = SelectGuidedProcedureRestoreFile(guide, functionTitle + " restore previous .kdsdx backup.");
                if (!string.IsNullOrWhiteSpace(restoreFile))
                {
                    // Stores the chosen file in the shared restore path field. No gate check runs
                    // here, unlike the restore branch of RunFlashBackupRestoreManager.
                    _selectedProcedureRestorePath = restoreFile;
                    AppendLog(functionTitle + " restore selected: " + restoreFile);
                    RecordLocalExecutionReportEvent("Coding", functionTitle + " restore selected", restoreFile, true);
                    // The two modes differ only in log text: simulation logs an accepted result,
                    // and real mode logs that communication happens in a later step.
                    if (IsSimulationMode())
                    {
                        AppendLog("Simulation " + functionTitle + ": restore prepared from selected backup. No real vehicle communication.");
                        AppendLog("Result: Command Accepted");
                    }
                    else
                    {
                        AppendLog(functionTitle + " restore prepared for live vehicle communication. Communication will be logged during the executable restore step.");
                    }
                    SetStatus(functionTitle + " restore file selected. Real restore uses live vehicle communication only.");
                    ShowGuidedOkDialog(functionTitle, "Restore file selected:" + Environment.NewLine + restoreFile + Environment.NewLine + Environment.NewLine + "Real mode restore/write is live vehicle communication only. Use stable 13.8-14.4V power.");
                }
            }
            else
            {
                SetStatus(functionTitle + " cancelled.");
            }
        }

        /// <summary>
        /// Captures the selected device and the current simulation, native-provider, VCI and ECU
        /// flags at call time. When no device is selected, or the selected item is not a
        /// JDeviceInfo, all four device strings are empty rather than null. Each caller shown here
        /// builds a new snapshot, so the policy checks read current state.
        /// </summary>
        private JalvalixConnectionPolicy.ConnectionSnapshot BuildConnectionSnapshot()
        {
            JDeviceInfo device = _deviceCombo != null ? _deviceCombo.SelectedItem as JDeviceInfo : null;
            return new JalvalixConnectionPolicy.ConnectionSnapshot {
                DeviceName = device != null ? device.name : string.Empty,
                DeviceKey = device != null ? device.key : string.Empty,
                DeviceSource = device != null ? device.source : string.Empty,
                DeviceDll = device != null ? device.dll : string.Empty,
                SimulationMode = IsSimulationMode(),
                NativeProviderMode = IsNativeProviderMode(),
                VciConnected = _vciConnected,
                EcuConnected = _ecuConnected
            };
        }

        /// <summary>
        /// Returns true at once when JalvalixConnectionPolicy allows flashing for the current snapshot.
        /// Otherwise it shows the policy's wired-connection message as a warning, puts it in the
        /// status bar, logs it and returns false. A blank title falls back to "Flash ECU" for the
        /// dialog.
        /// </summary>
        private bool EnsureFlashWiredConnection(string title)
        {
            if (JalvalixConnectionPolicy.IsFlashAllowedByConnection(BuildConnectionSnapshot()))
                return true;
            string msg = JalvalixConnectionPolicy.FlashWiredRequiredUserMessage();
            MessageBox.Show(this, msg, string.IsNullOrWhiteSpace(title) ? "Flash ECU" : title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus(msg);
            AppendLog("Flash blocked - wired USB/COM connection required: " + (title ?? string.Empty));
            return false;
        }

        /// <summary>
        /// Log callback handed to the flash gate and the finder. Any exception from AppendLog is
        /// swallowed, so a logging failure cannot abort a search, download or validation run.
        /// </summary>
        private void LogFlashInternal(string text)
        {
            try
            {
                AppendLog(text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs a file through JalvalixFlashSafetyGate before restore or flash. A blank path returns
        /// false with no message. The context carries a fresh connection snapshot, the download
        /// tracker and the caller's two flags. The result's Validation is stored in
        /// _lastFlashValidation whatever the outcome.
        /// </summary>
        private bool ValidateFlashFileForRestore(string path, GuidedProcedureUiRow guide, string title, bool requireCompletedDownload, bool userConfirmed)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            JalvalixFlashSafetyGate.GateContext ctx = new JalvalixFlashSafetyGate.GateContext {
                Connection = BuildConnectionSnapshot(),
                Download = _flashDownloadTracker,
                FlashFilePath = path,
                ExpectedContentLength = _flashDownloadTracker != null && _flashDownloadTracker.ExpectedContentLength > 0 ? (long?)_flashDownloadTracker.ExpectedContentLength : null,
                RequireCompletedDownload = requireCompletedDownload,
                UserConfirmed = userConfirmed,
                InternalLog = LogFlashInternal
            };

            JalvalixFlashSafetyGate.GateResult gate = JalvalixFlashSafetyGate.EvaluateForFlash(ctx);
            _lastFlashValidation = gate.Validation;

            // Only an allowed result records the path in _verifiedFlashFilePath and reports it as
            // verified.
            if (gate.Allowed)
            {
                _verifiedFlashFilePath = path;
                SetStatus("File verified — flash/restore may continue after operator confirmation.");
                AppendLog((title ?? "Flash") + " file verified: " + Path.GetFileName(path));
                return true;
            }

            // A result stopped at the "confirm" stage also returns true, but leaves
            // _verifiedFlashFilePath and the status bar unchanged.
            if (gate.Stage == "confirm")
                return true;

            // Every other stage blocks. The gate's message, or a default text when it is blank,
            // goes to a warning dialog, the status bar and a log line naming the stage ("gate"
            // when Stage is null).
            string msgBox = string.IsNullOrWhiteSpace(gate.UserMessage) ? "Downloaded file failed integrity check. Re-download or select another file." : gate.UserMessage;
            MessageBox.Show(this, msgBox, string.IsNullOrWhiteSpace(title) ? "Flash ECU" : title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            SetStatus(msgBox);
            AppendLog((title ?? "Flash") + " blocked at " + (gate.Stage ?? "gate") + ": " + msgBox);
            return false;
        }

        /// <summary>
        /// True only when the path is the tracker's own download and the tracker reports it ready
        /// for flash. The comparison ignores case but does no path normalization, so a relative or
        /// differently written path to the same file does not match.
        /// </summary>
        private bool IsSwFinderFlashPath(string path)
        {
            return _flashDownloadTracker != null &&
                _flashDownloadTracker.IsReadyForFlash &&
                !string.IsNullOrWhiteSpace(path) &&
                string.Equals(path, _flashDownloadTracker.LocalPath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Searches for, downloads and checks a software file. The brand check and the wired
        /// connection come first, so no search starts without them. Search terms come from the ECU
        /// title, the vehicle name and the context text. The first term seeds the dialog, or the
        /// ECU title when no term is found.
        /// </summary>
        private void RunSwFinderFlashWorkflow(GuidedProcedureUiRow guide, string title)
        {
            if (!IsMercedesBrandActive())
            {
                SetStatus("SW Finder is available for Mercedes-Benz only.");
                return;
            }

            if (!EnsureFlashWiredConnection(title ?? "SW Finder"))
                return;

            string hay = BuildMercedesContextHaystack();
            List<string> terms = JalvalixSwFinder.BuildSearchTerms(CurrentEcuTitle(), _currentVehicle != null ? _currentVehicle.name : string.Empty, hay);
            string defaultQuery = terms.Count > 0 ? terms[0] : CurrentEcuTitle();

            JalvalixSwFinderResult pickedResult;
            // The delegate merges results across all terms and drops duplicates by download URL
            // plus name, ignoring case. It stops after the term that brings the total to 40 or
            // more, so the list can exceed 40. If nothing was found, the default query is searched
            // once more.
            string action = JalvalixSwFinder.ShowSearchDialog(this, defaultQuery, delegate {
                List<JalvalixSwFinderResult> merged = new List<JalvalixSwFinderResult>();
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string term in terms)
                {
                    foreach (JalvalixSwFinderResult item in JalvalixSwFinder.Search(term, LogFlashInternal))
                    {
                        string key = (item.DownloadUrl ?? string.Empty) + "|" + (item.Name ?? string.Empty);
                        if (seen.Add(key))
                            merged.Add(item);
                    }
                    if (merged.Count >= 40)
                        break;
                }
                if (merged.Count == 0 && !string.IsNullOrWhiteSpace(defaultQuery))
                    merged.AddRange(JalvalixSwFinder.Search(defaultQuery, LogFlashInternal));
                // Sorts newest first. Entries without a SortDate count as DateTime.MinValue and
                // sink to the end. List.Sort is not stable, so entries with equal dates may come
                // back in any order.
                merged.Sort(delegate (JalvalixSwFinderResult a, JalvalixSwFinderResult b) {
                    DateTime da = a.SortDate ?? DateTime.MinValue;
                    DateTime db = b.SortDate ?? DateTime.MinValue;
                    return db.CompareTo(da);
                });
                return merged;
            }, out pickedResult);

            // A blank action means the dialog was left without a choice. An action starting with
            // "flash:" (case ignored) continues toward flashing; any other action only downloads.
            if (string.IsNullOrWhiteSpace(action))
                return;

            bool continueToFlash = action.StartsWith("flash:", StringComparison.OrdinalIgnoreCase);
            // A non-blank action without a picked result stops here with a status message and no
            // download.
            if (pickedResult == null)
            {
                SetStatus("SW Finder selection not found. Search again and retry.");
                return;
            }

            _lastSwFinderSelection = pickedResult;
            string dir = JalvalixSwFinder.DefaultDownloadFolder();
            string outPath;
            string err;
            // The same _flashDownloadTracker is passed to Download and later to the file check,
            // which links this download to restore validation. On failure the finder's error text
            // is shown, or a default retry text when the error is blank.
            if (!JalvalixSwFinder.Download(pickedResult, dir, _flashDownloadTracker, LogFlashInternal, out outPath, out err))
            {
                SetStatus("SW Finder download failed.");
                MessageBox.Show(this, string.IsNullOrWhiteSpace(err) ? "Download failed. Retry from SW Finder." : err, "SW Finder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Checks the downloaded file on its own with ValidateFileOnly, passing the tracker's
            // expected length. The result is stored in _lastFlashValidation even when the check
            // fails.
            JalvalixFlashSafetyGate.GateResult gate = JalvalixFlashSafetyGate.ValidateFileOnly(outPath, new long?(_flashDownloadTracker.ExpectedContentLength), LogFlashInternal, _flashDownloadTracker);
            _lastFlashValidation = gate.Validation;
            if (!gate.Allowed)
            {
                SetStatus("File check failed");
                MessageBox.Show(this, gate.UserMessage, "SW Finder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Once the file is verified, the same path becomes both the verified flash file and
            // the selected restore path.
            _verifiedFlashFilePath = outPath;
            _selectedProcedureRestorePath = outPath;
            SetStatus("File verified — ready for flash workflow.");
            AppendLog("SW Finder download verified: " + Path.GetFileName(outPath));
            // Both branches only show a dialog; no write starts from this method.
            if (continueToFlash)
            {
                ShowGuidedOkDialog(title ?? "Flash ECU", "Software file verified:" + Environment.NewLine + Path.GetFileName(outPath) + Environment.NewLine + Environment.NewLine + "Status: File verified" + Environment.NewLine + Environment.NewLine + "Continue the flash/restore workflow with operator confirmation.");
            }
            else
            {
                ShowGuidedOkDialog("SW Finder", "Download complete:" + Environment.NewLine + Path.GetFileName(outPath) + Environment.NewLine + Environment.NewLine + "Status: File verified");
            }
        }

        /// <summary>
        /// Main flash/backup/restore entry point. Workshop-locked guides first need a PRO license
        /// or an accepted 24-hour pass. After that, every path needs the wired connection, backup
        /// included. The dialog result then picks finder, backup, restore or cancel.
        /// </summary>
        private void RunFlashBackupRestoreManager(GuidedProcedureUiRow guide, string title)
        {
            if (IsWorkshopLockedFlashGuide(guide))
            {
                // IsProLicense short-circuits the pass, so PRO users see no unlock prompt here.
                // The odometer flag is passed as false.
                if (!IsProLicense() && !EnsureRestrictedWorkshopUnlock(guide, false, "24-Hour Workshop Pass - Flash ECU"))
                {
                    SetStatus("Flash operation cancelled. 24-Hour Workshop Pass was not accepted.");
                    AppendLog("24-Hour Workshop Pass for Flash ECU cancelled: " + (guide != null ? guide.Name : title));
                    return;
                }
            }

            // Checked after the workshop pass, so a missing wired link still blocks after a pass
            // was accepted.
            if (!EnsureFlashWiredConnection(title))
                return;

            // The software check wins over the configuration-data check. A guide that matches
            // neither is called "selected control unit" in the prompt.
            string guideInternalName = IsSoftwareFlashBackupRestoreGuide(guide)
                ? "ECU Software"
                : IsConfigurationDataFlashBackupRestoreGuide(guide)
                    ? "ECU Configuration DATA"
                    : "selected control unit";
            // The finder option is offered only when the brand check passes, and only for
            // software, workshop-locked or unified flash guides.
            bool allowThirdPartyFinder = IsMercedesBrandActive() &&
                (IsSoftwareFlashBackupRestoreGuide(guide) || IsWorkshopLockedFlashGuide(guide) || IsUnifiedFlashBackupRestoreGuide(guide));

            string flashChoice = ShowBackupRestoreChoiceDialog(title, "Select Backup/Restore for " + guideInternalName + ". Real flash/write actions remain guarded live vehicle communication only.", allowThirdPartyFinder);
            if (flashChoice == "findsw")
            {
                RunSwFinderFlashWorkflow(guide, title);
                return;
            }
            if (flashChoice == "backup")
            {
                string backupFile = SaveGuidedProcedureBackupFile(guide, title + " backup.");
                if (!string.IsNullOrWhiteSpace(backupFile))
                {
                    AppendLog(title + " backup saved: " + backupFile);
                    AppendLog("Result: Command Accepted");
                    RecordLocalExecutionReportEvent("Coding", title + " backup", backupFile, true);
                    SetStatus(title + " backup saved. Real flash operations use live vehicle communication only.");
                    ShowGuidedOkDialog(title, "Backup created:" + Environment.NewLine + backupFile + Environment.NewLine + Environment.NewLine + "Restore can open this file later from " + title + " or Flash/Backup/Restore ECU Configuration DATA under Procedure when supported.");
                }
            }
            else if (flashChoice == "restore")
            {
                string restoreFile = SelectGuidedProcedureRestoreFile(guide, title + " restore previous backup.");
                if (!string.IsNullOrWhiteSpace(restoreFile))
                {
                    // A restore file must pass the gate, with the operator flag set to true. A
                    // completed download is required only when the file is the tracker's ready
                    // download; a backup from anywhere else is checked without that requirement. A
                    // false result returns before the path is stored.
                    if (!ValidateFlashFileForRestore(restoreFile, guide, title, IsSwFinderFlashPath(restoreFile), true))
                        return;
                    _selectedProcedureRestorePath = restoreFile;
                    AppendLog(title + " restore selected: " + restoreFile);
                    RecordLocalExecutionReportEvent("Coding", title + " restore selected", restoreFile, true);
                    if (IsSimulationMode())
                    {
                        AppendLog("Simulation " + title + ": restore prepared from selected backup. No real vehicle communication.");
                        AppendLog("Result: Command Accepted");
                    }
                    else
                    {
                        AppendLog(title + " restore prepared for live vehicle communication. Communication will be logged during the executable restore step.");
                    }
                    SetStatus(title + " restore file selected.");
                    ShowGuidedOkDialog(title, "Restore file selected:" + Environment.NewLine + restoreFile + Environment.NewLine + Environment.NewLine + "Real mode restore/write is live vehicle communication only. Use stable 13.8-14.4V power.");
                }
            }
            else
            {
                SetStatus(title + " cancelled.");
            }
        }

        /// <summary>
        /// Builds a fixed text report whose only live values are the ECU title and the mode. The
        /// decode lines are static labels, joined with Environment.NewLine.
        /// </summary>
        private string BuildRawCodingVariantReport()
        {
            List<string> lines = new List<string>();
            lines.Add("Raw Coding / Variant Data");
            lines.Add("ECU: " + CurrentEcuTitle());
            lines.Add("Mode: " + (IsSimulationMode() ? "SIMULATION" : "REAL live vehicle communication"));
            lines.Add(string.Empty);
            lines.Add("Current coding: read-only until PRO write confirmation.");
            lines.Add("Decoded values where supported by selected ECU mapping:");
            lines.Add("- Market / region");
            lines.Add("- Lighting / rear light configuration");
            lines.Add("- Radio region");
            lines.Add("- Units / language");
            lines.Add(string.Empty);
            lines.Add("Backup / Compare / Export / Decode are safe read/local operations.");
            lines.Add("Write/coding requires PRO Full Access confirmation and live vehicle communication in Real mode.");
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Handles a click on a programming grid row. The row's Tag is tried as
        /// GuidedProcedureUiRow, then ActuatorDef, then CycleDef; a row that matches none gets the
        /// "no programming/coding mapped" dialog.
        /// </summary>
        private void ConfirmAndShowProgrammingFunctionMessage(int rowIndex)
        {
            try
            {
                if (_programmingGrid == null || rowIndex < 0 || rowIndex >= _programmingGrid.Rows.Count) return;
                DataGridViewRow selectedRow = _programmingGrid.Rows[rowIndex];

                GuidedProcedureUiRow guide = selectedRow.Tag as GuidedProcedureUiRow;
                if (guide != null)
                {
                    // Without PRO access, workshop-locked flash guides and restricted workshop
                    // procedures can still open through a 24-hour pass. Every other guide shows
                    // the unlock request and stops.
                    if (!HasProgrammingCodingProAccess())
                    {
                        if (IsWorkshopLockedFlashGuide(guide) || IsRestrictedWorkshopProcedure(guide))
                        {
                            // The reason text is picked in order: flash, then cluster replacement,
                            // then odometer zero, which also sets the flag passed to the unlock.
                            // Any other restricted procedure keeps the sensitive-write text. For
                            // example, a guide that is both flash-locked and odometer-zero gets
                            // the flash reason, with the flag left false.
                            string workshopPassReason = "24-Hour Workshop Pass - Sensitive Write";
                            bool workshopOdometerZero = false;
                            if (IsWorkshopLockedFlashGuide(guide)) workshopPassReason = "24-Hour Workshop Pass - Flash ECU";
                            else if (IsInstrumentClusterReplacementProcedure(guide)) workshopPassReason = "24-Hour Workshop Pass - Cluster";
                            else if (IsOdometerZeroRestrictedWorkshopProcedure(guide)) { workshopPassReason = "24-Hour Workshop Pass"; workshopOdometerZero = true; }
                            if (!EnsureRestrictedWorkshopUnlock(guide, workshopOdometerZero, workshopPassReason))
                            {
                                SetStatus("Workshop Access required (PRO or 24-hour pass): " + guide.Name);
                                AppendLog("Workshop Access blocked - PRO Full Access or 24-Hour Workshop Pass required: " + guide.Name);
                                return;
                            }
                        }
                        else
                        {
                            ShowProcedureUnlockRequest(guide.Name);
                            SetStatus("Coding Assistant requires PRO Full Access: " + guide.Name);
                            AppendLog("Coding Assistant blocked - PRO Full Access required: " + guide.Name);
                            return;
                        }
                    }

                    StartCodingAssistantWorkflow(guide);
                    return;
                }

                ActuatorDef selectedFunction = selectedRow.Tag as ActuatorDef;
                if (selectedFunction != null)
                {
                    // The definition is marked as programming/coding before the plan is built from
                    // it. The same confirm-then-run sequence as the actuator grid follows.
                    MarkProgrammingCodingProcedure(selectedFunction);
                    SafeFunctionPlan plan = BuildSafeFunctionPlan(selectedFunction);
                    if (!ConfirmSafeFunctionExecution(plan, selectedRow))
                        return;

                    RunSafeFunctionPlan(plan, selectedRow);
                    return;
                }

                CycleDef selectedCycle = selectedRow.Tag as CycleDef;
                if (selectedCycle != null)
                {
                    MarkProgrammingCodingProcedure(selectedCycle);
                    SafeFunctionPlan plan = BuildSafeFunctionPlan(selectedCycle);
                    if (!ConfirmSafeFunctionExecution(plan, selectedRow))
                        return;

                    RunSafeFunctionPlan(plan, selectedRow);
                    return;
                }

                MessageBox.Show(this, TextNoProgrammingCodingMapped(), "Programming/Coding", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                AppendLog("Programming/Coding function click error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns a live battery voltage line for the confirmation text. It returns null in
        /// simulation, without the native backend, on a failed reply or missing volts value, or on
        /// any exception. Values outside 11.5 to 15.0 V get a caution suffix, and the bounds
        /// themselves pass. For example, 11.2 gives "11.2V -- CAUTION" and 12.64 gives "12.6V" with
        /// no suffix, using the current culture's decimal separator.
        /// </summary>
        private string BatteryVoltageLine()
        {
            if (IsSimulationMode() || !Backend.NativeAvailable)
                return null;
            try
            {
                string json = Backend.ReadBatteryVoltage();
                if (!JsonOk(json))
                    return null;
                double? volts = JsonDouble(json, "volts");
                if (volts == null)
                    return null;
                bool low = volts.Value < 11.5 || volts.Value > 15.0;
                string line = "Battery voltage (live): " + volts.Value.ToString("0.0") + "V";
                if (low)
                    line += " -- CAUTION";
                return line;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Asks the operator to confirm a plan. It starts the awaiting-confirmation blink, then
        /// builds the body from the function title, plan name, trimmed reference line and battery
        /// line (null when unavailable). Cancel marks the status, visual state and row as cancelled
        /// in DimGray and returns false; Continue only logs acceptance and returns true. The plan
        /// must not be null, since plan.Cycle is read first.
        /// </summary>
        private bool ConfirmBeforeProceeding(SafeFunctionPlan plan, DataGridViewRow row, string title, string functionTitle, string extraReferenceLine)
        {
            StartActionBlink(TextAwaitingSafetyConfirmation(plan.Cycle));
            string extra = string.IsNullOrWhiteSpace(extraReferenceLine) ? string.Empty : extraReferenceLine.Trim();
            string body = TextConfirmFunctionExecution(functionTitle, plan.Name, extra, plan.Cycle, BatteryVoltageLine());
            if (!ShowContinueCancelDialog(title, body))
            {
                SetStatus(TextFunctionExecutionCancelled());
                RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextFunctionCancelledShort(), Color.DimGray);
                UpdateFunctionRowStatus(row, TextFunctionCancelledShort(), Color.DimGray);
                AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding click declined at operator confirmation: " : plan.Cycle ? "Cycle click declined at operator confirmation: " : "Actuator click declined at operator confirmation: ") + (plan.Name ?? string.Empty));
                return false;
            }
            AppendLog((plan.ProgrammingCodingProcedure ? "Programming/Coding operator confirmation accepted: " : plan.Cycle ? "Cycle operator confirmation accepted: " : "Actuator operator confirmation accepted: ") + (plan.Name ?? string.Empty));
            return true;
        }
    }
}
