/*
 * Saves and uploads diagnostic reports built from the form's current vehicle, ECU, connection
 * state, grids and executed-event list. Customer reports go straight to a user-chosen HTML or text
 * file. Developer reports are first written as a folder of files in a unique temp directory by
 * WriteDeveloperReportFolder, which is then either zipped to the chosen path or read back and
 * uploaded. Every builder reads live form fields at call time, so one report can mix values if the
 * UI changes while it is being built. The file helpers swallow their own errors so that one bad
 * section never stops the rest of the bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        private void SaveCustomerReport()
        {
            try
            {
                // The Reports folder under the settings directory is created up front because the
                // dialog opens there, and a missing folder would not be the suggested location.
                string dir = Path.Combine(_settingsDir, "Reports");
                Directory.CreateDirectory(dir);

                // The model name is passed through SanitizeFileName because it becomes part of a
                // file name. The catalog vehicle is preferred, and the combo text is used only
                // when no vehicle object is loaded.
                string modelName = SanitizeFileName(_currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo.SelectedItem));
                string defaultPath = Path.Combine(dir, BrandContext.CustomerReportPrefix + modelName + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html");

                string fullPath;
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Title = TextCustomerReportSaveTitle();
                    dlg.InitialDirectory = dir;
                    dlg.FileName = Path.GetFileName(defaultPath);
                    dlg.Filter = "PDF-like HTML report (*.html)|*.html|Text report (*.txt)|*.txt|All files (*.*)|*.*";
                    dlg.DefaultExt = "html";
                    dlg.AddExtension = true;
                    dlg.OverwritePrompt = true;

                    // Any result other than OK, such as Cancel or closing the dialog, ends the
                    // method with a status and log entry and writes nothing.
                    if (dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        SetStatus("Customer report save cancelled.");
                        AppendLog("Customer report save cancelled by user.");
                        return;
                    }

                    fullPath = dlg.FileName;
                }

                // The chosen folder is created again because the user may have typed a path that
                // does not exist yet.
                string parent = Path.GetDirectoryName(fullPath);
                if (!String.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);

                // Only .html and .htm get the HTML report, ignoring case. Every other extension,
                // including .txt, a typed .pdf or no extension at all, gets the plain-text report.
                // For example, "report.HTM" is written as HTML and "report.log" as text.
                if (String.Equals(Path.GetExtension(fullPath), ".html", StringComparison.OrdinalIgnoreCase) ||
                    String.Equals(Path.GetExtension(fullPath), ".htm", StringComparison.OrdinalIgnoreCase))
                {
                    File.WriteAllText(fullPath, BuildDiagnosticReportHtml(), Encoding.UTF8);
                }
                else
                {
                    File.WriteAllText(fullPath, BuildDiagnosticReportText(), Encoding.UTF8);
                }

                SetStatus("Customer report saved: " + fullPath);
                AppendLog("Customer report saved: " + fullPath);
                ShowGuidedOkDialog(TextCustomerReportSavedTitle(), TextCustomerReportSavedMessage(fullPath));
            }
            catch (Exception ex)
            {
                // Any failure from folder creation, the dialog or the write lands here, so the
                // user sees the raw exception message and no success status is set.
                MessageBox.Show(this, ex.Message, "Save customer report failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("Save customer report failed.");
            }
        }

        private string TextUploadReportButton()
        {
            // The language codes are compared ignoring case. Any code other than "da" or "de",
            // including null, falls back to the English label.
            string lang = SelectedDisplayLanguageCode();
            if (String.Equals(lang, "da", StringComparison.OrdinalIgnoreCase)) return "Upload rapport";
            if (String.Equals(lang, "de", StringComparison.OrdinalIgnoreCase)) return "Bericht hochladen";
            return "Upload Report";
        }

        private void UploadDeveloperReport()
        {
            try
            {
                // Uploading is refused unless the AI configuration flag allows it. In that case
                // nothing is built and no temp folder is created.
                if (!JalvalixAiConfig.UploadReports)
                {
                    ShowGuidedOkDialog("Upload Report", "Report upload is collect-only in AI settings. It sends diagnostic/report data only and does not run commands or fixes.");
                    return;
                }

                // Each upload gets its own temp folder named with a 32-hex-digit GUID, so two runs
                // never share files.
                string tempDir = Path.Combine(Path.GetTempPath(), BrandContext.Current.ReportFilePrefix + "_DeveloperUpload_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                try
                {
                    // The summary sent with the upload is read back from the file that
                    // WriteDeveloperReportFolder just wrote. If that write failed silently,
                    // ReadAllText throws and the outer catch reports the error.
                    WriteDeveloperReportFolder(tempDir);
                    string summary = File.ReadAllText(Path.Combine(tempDir, "developer_report_summary.txt"), Encoding.UTF8);
                    string vin = CurrentVinOrEmpty();
                    string modelName = _currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo.SelectedItem);
                    string ecuName = _currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : Convert.ToString(_ecuCombo.SelectedItem);
                    // The summary file and the vehicle-communication text are sent, along with the
                    // model, ECU and VIN taken from the same live fields that the local reports
                    // use. Two of the string arguments are always empty here.
                    JalvalixReportUploadResult result = JalvalixReportUploader.UploadDiagnosticReport("developer", modelName, ecuName, vin, String.Empty, String.Empty, BuildBackendForwardReportText(), summary);
                    if (result.Ok)
                    {
                        SetStatus("Developer report uploaded for AI analysis.");
                        AppendLog("Developer report uploaded. reportId=" + (result.ReportId ?? String.Empty));
                        // The reference line is added only when the backend returned a non-blank
                        // report id.
                        ShowGuidedOkDialog("Upload Report", "Diagnostic report uploaded securely for AI analysis." + (String.IsNullOrWhiteSpace(result.ReportId) ? String.Empty : Environment.NewLine + "Reference: " + result.ReportId));
                    }
                    else
                    {
                        // The text shown to the user goes through SanitizeForUser, while the
                        // unfiltered error goes to the log. A null error is replaced by a fixed
                        // message.
                        ShowGuidedOkDialog("Upload Report", JalvalixAiClient.SanitizeForUser(result.Error ?? "Upload failed. Report saved locally; retry when backend is available."));
                        AppendLog("Developer report upload failed: " + (result.Error ?? "unknown"));
                    }
                }
                finally
                {
                    // The temp folder is always deleted, on success, on failure or on exception. A
                    // failed delete is ignored so that it cannot hide the upload result.
                    try { Directory.Delete(tempDir, true); } catch { }
                }
            }
            catch (Exception ex)
            {
                // Exception text is passed through SanitizeForUser before it is shown, unlike the
                // save methods, which show ex.Message directly.
                MessageBox.Show(this, JalvalixAiClient.SanitizeForUser(ex.Message), "Upload report failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void SaveDeveloperReport()
        {
            try
            {
                string dir = Path.Combine(_settingsDir, "Reports");
                Directory.CreateDirectory(dir);

                // The unsanitized names are kept for display. Only the safe copies go into the
                // suggested zip file name, which combines the prefix, model, ECU and timestamp.
                string modelName = _currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo.SelectedItem);
                string ecuName = _currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : Convert.ToString(_ecuCombo.SelectedItem);
                string safeModel = SanitizeFileName(modelName);
                string safeEcu = SanitizeFileName(ecuName);

                string zipPath = Path.Combine(dir, BrandContext.DeveloperReportPrefix + safeModel + "_" + safeEcu + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".zip");

                string fullPath;
                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Title = TextDeveloperReportSaveTitle();
                    dlg.InitialDirectory = dir;
                    dlg.FileName = Path.GetFileName(zipPath);
                    dlg.Filter = "Developer report ZIP (*.zip)|*.zip|All files (*.*)|*.*";
                    dlg.DefaultExt = "zip";
                    dlg.AddExtension = true;
                    dlg.OverwritePrompt = true;

                    if (dlg.ShowDialog(this) != DialogResult.OK)
                    {
                        SetStatus("Developer report save cancelled.");
                        AppendLog("Developer report save cancelled by user.");
                        return;
                    }

                    fullPath = dlg.FileName;
                }

                // The bundle is assembled in a unique temp folder and not next to the zip, so a
                // partly written folder never appears in the Reports directory.
                string tempDir = Path.Combine(Path.GetTempPath(), BrandContext.Current.ReportFilePrefix + "_DeveloperReport_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                try
                {
                    WriteDeveloperReportFolder(tempDir);
                    string parent = Path.GetDirectoryName(fullPath);
                    if (!String.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                    // ZipFile.CreateFromDirectory throws if the destination file already exists.
                    // Any file the user agreed to overwrite in the dialog is therefore deleted
                    // first.
                    if (File.Exists(fullPath)) File.Delete(fullPath);
                    // With includeBaseDirectory set to false, the files sit at the root of the
                    // archive instead of inside a folder named after the temp directory.
                    System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, fullPath, System.IO.Compression.CompressionLevel.Optimal, false);
                }
                finally
                {
                    // The temp folder is removed even when zipping throws. The exception still
                    // reaches the outer catch, so no success message is shown.
                    try { Directory.Delete(tempDir, true); } catch { }
                }

                SetStatus("Developer report saved: " + fullPath);
                AppendLog("Developer report saved: " + fullPath);
                ShowGuidedOkDialog(TextDeveloperReportSavedTitle(), TextDeveloperReportSavedMessage(fullPath));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Save developer report failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("Save developer report failed.");
            }
        }

        /// <summary>
        /// Each writer here catches its own errors, so a missing grid or an unreadable log leaves
        /// that file absent or empty while the others are still written. The file names are fixed,
        /// and UploadDeveloperReport depends on "developer_report_summary.txt".
        /// </summary>
        private void WriteDeveloperReportFolder(string root)
        {
            Directory.CreateDirectory(root);

            WriteTextSafe(Path.Combine(root, "README_SEND_TO_SUPPORT.txt"), TextDeveloperReportReadme());
            WriteTextSafe(Path.Combine(root, "developer_report_summary.txt"), BuildDeveloperReportText());
            WriteTextSafe(Path.Combine(root, "customer_report.txt"), BuildDiagnosticReportText());
            WriteTextSafe(Path.Combine(root, "customer_report.html"), BuildDiagnosticReportHtml());
            // A null raw-log control yields an empty file rather than no file, so the bundle
            // always holds the same set of text files.
            WriteTextSafe(Path.Combine(root, "visible_ui_log.txt"), _rawLog != null ? _rawLog.Text : String.Empty);
            WriteTextSafe(Path.Combine(root, "session_state.json"), BuildDeveloperSessionStateJson());
            WriteTextSafe(Path.Combine(root, "backend_forward_snapshot.txt"), BuildBackendForwardReportText());
            WriteTextSafe(Path.Combine(root, "executed_functions.csv"), BuildExecutedEventsCsv());

            WriteGridCsvSafe(Path.Combine(root, "ecu_info_grid.csv"), _infoGrid);
            WriteGridCsvSafe(Path.Combine(root, "fault_results_grid.csv"), _faultResultsGrid);
            WriteGridCsvSafe(Path.Combine(root, "parameters_grid.csv"), _paramGrid);
            WriteGridCsvSafe(Path.Combine(root, "actuators_grid.csv"), _actuatorGrid);
            WriteGridCsvSafe(Path.Combine(root, "cycles_grid.csv"), _cycleGrid);
            WriteGridCsvSafe(Path.Combine(root, "coding_grid.csv"), _programmingGrid);
            WriteGridCsvSafe(Path.Combine(root, "procedures_grid.csv"), _procedureGrid);

            // The selected ECU definition is copied only if its path is set and the file still
            // exists. It gets a prefix so it cannot collide with the fixed report names.
            if (!String.IsNullOrWhiteSpace(_currentDefinitionPath) && File.Exists(_currentDefinitionPath))
            {
                string defName = Path.GetFileName(_currentDefinitionPath);
                string dest = Path.Combine(root, "selected_ecu_definition_" + SanitizeFileName(defName));
                CopyFileSafe(_currentDefinitionPath, dest);
            }

            CopyReportRelatedLogs(root);
        }

        /// <summary>
        /// Builds the summary as labelled sections separated by blank lines. The last section
        /// embeds the full customer text report after a 72-dash rule, so this text is always longer
        /// than the customer report.
        /// </summary>
        private string BuildDeveloperReportText()
        {
            List<string> lines = new List<string>();
            lines.Add("SelsaNex " + BrandContext.ProductTitle + " Developer Report");
            lines.Add("Generated: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            lines.Add("Support email: helpdesk@vendor.example");
            lines.Add("Baseline: FIX200 vehicle-communication backend-only package or later package built from it");
            lines.Add("");

            lines.Add("Vehicle / ECU");
            lines.Add("Model: " + ReleaseUiText(_currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo.SelectedItem)));
            lines.Add("ECU: " + ReleaseUiText(_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : Convert.ToString(_ecuCombo.SelectedItem)));
            lines.Add("Definition: " + (_currentDefinitionPath ?? String.Empty));
            string reportVin = CurrentVinOrEmpty();
            // The VIN line has three cases: it shows the value when one is known, shows a dash
            // when detection was tried and found nothing, and is left out entirely when detection
            // was never attempted.
            if (!String.IsNullOrWhiteSpace(reportVin))
                lines.Add("VIN: " + reportVin);
            else if (_vinDetectAttempted)
                lines.Add("VIN: —");
            lines.Add("");

            lines.Add("Connection");
            lines.Add("Simulation mode: " + _simulationMode.ToString());
            lines.Add("ECU connected: " + _ecuConnected.ToString());
            lines.Add("VCI connected: " + _vciConnected.ToString());
            lines.Add("VCI: " + ReleaseUiText(_deviceCombo != null && _deviceCombo.SelectedItem != null ? _deviceCombo.SelectedItem.ToString() : String.Empty));
            lines.Add("ISO route: " + (_activeIsoRouteDisplay ?? String.Empty));
            lines.Add("Vehicle communication only: true");
            lines.Add("");

            lines.Add("Machine / app");
            lines.Add("Windows: " + Environment.OSVersion.VersionString);
            lines.Add("64-bit OS: " + Environment.Is64BitOperatingSystem.ToString());
            lines.Add("64-bit process: " + Environment.Is64BitProcess.ToString());
            lines.Add("App base: " + AppDomain.CurrentDomain.BaseDirectory);
            lines.Add("Data dir: " + (_dataDir ?? String.Empty));
            lines.Add("Settings dir: " + (_settingsDir ?? String.Empty));
            lines.Add("Session log: " + (_sessionLogPath ?? String.Empty));
            lines.Add("Auto raw log: " + (_autoRawLogPath ?? String.Empty));
            lines.Add("Saved raw log: " + (_savedRawLogPath ?? String.Empty));
            lines.Add("");

            lines.Add("Counts");
            // Counts come from CountGridDataRows, so the grid's blank new-row placeholder is never
            // counted.
            lines.Add("Fault rows visible: " + CountGridDataRows(_faultResultsGrid));
            lines.Add("Parameter rows visible: " + CountGridDataRows(_paramGrid));
            lines.Add("Actuator rows visible: " + CountGridDataRows(_actuatorGrid));
            lines.Add("Cycle rows visible: " + CountGridDataRows(_cycleGrid));
            lines.Add("Coding rows visible: " + CountGridDataRows(_programmingGrid));
            lines.Add("Procedure rows visible: " + CountGridDataRows(_procedureGrid));
            lines.Add("Executed report events: " + _executedReportEvents.Count);
            lines.Add("");
            lines.Add("Vehicle Communication");
            lines.Add(BuildBackendForwardReportText());
            lines.Add("");
            lines.Add("Customer report follows");
            lines.Add(new string('-', 72));
            lines.Add(BuildDiagnosticReportText());

            return String.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Gathers the session state as a flat key/value dictionary and serializes it with the
        /// form's _json serializer. Booleans stay booleans and missing paths become empty strings,
        /// never null.
        /// </summary>
        private string BuildDeveloperSessionStateJson()
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["generated"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            d["supportEmail"] = SupportEmail;
            d["appTitle"] = AppTitle;
            d["model"] = _currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo.SelectedItem);
            d["ecu"] = _currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : Convert.ToString(_ecuCombo.SelectedItem);
            d["definitionPath"] = _currentDefinitionPath ?? String.Empty;
            d["simulationMode"] = _simulationMode;
            d["ecuConnected"] = _ecuConnected;
            d["vciConnected"] = _vciConnected;
            d["vci"] = _deviceCombo != null && _deviceCombo.SelectedItem != null ? _deviceCombo.SelectedItem.ToString() : String.Empty;
            d["isoRoute"] = _activeIsoRouteDisplay ?? String.Empty;
            d["isoInitBytes"] = _activeIsoRouteInitBytes ?? String.Empty;
            d["language"] = SelectedDisplayLanguageCode();
            // backendGatedOnly is the negation of the forward-only check. The gate below is
            // evaluated only when that check is true, so in the gated-only case the four
            // live/local flags are all false and the UI label is empty.
            d["backendGatedOnly"] = !IsBackendForwardOrNotMappedForwardOnlyDefinition();
            BackendForwardDecision gate = IsBackendForwardOrNotMappedForwardOnlyDefinition() ? ClassifyBackendForwardDecision("Session state") : null;
            d["localRealTx"] = gate != null && gate.RealTxAllowed;
            d["localFunctionTx"] = gate != null && gate.FunctionTxAllowed;
            // liveForwardDirectTxRx repeats RealTxAllowed, so it always equals localRealTx.
            d["liveForwardDirectTxRx"] = gate != null && gate.RealTxAllowed;
            d["liveForwardUiState"] = gate == null ? String.Empty : (gate.UiStateLabel ?? String.Empty);
            d["sessionLogPath"] = _sessionLogPath ?? String.Empty;
            d["autoRawLogPath"] = _autoRawLogPath ?? String.Empty;
            d["savedRawLogPath"] = _savedRawLogPath ?? String.Empty;
            d["windows"] = Environment.OSVersion.VersionString;
            d["is64BitOS"] = Environment.Is64BitOperatingSystem;
            d["is64BitProcess"] = Environment.Is64BitProcess;
            d["appBase"] = AppDomain.CurrentDomain.BaseDirectory;
            d["dataDir"] = _dataDir ?? String.Empty;
            return _json.Serialize(d);
        }

        /// <summary>
        /// The same text feeds three places: the developer summary, the
        /// backend_forward_snapshot.txt file and the upload payload. Changing it changes all three.
        /// </summary>
        private string BuildBackendForwardReportText()
        {
            List<string> lines = new List<string>();
            lines.Add("Vehicle Communication: full live vehicle communication when SDx ECU selected.");
            lines.Add("ECU definition local realTx: derived from vehicle-communication policy (not native SDx blob decode).");
            if (_currentDefinition != null)
            {
                // Reflection failures are swallowed. At worst one of the two definition lines is
                // missing, and the fixed lines around it are still written.
                try
                {
                    lines.Add("Selected definition realTx: " + BoolValueFromObject(_currentDefinition, "realTxAllowed"));
                    lines.Add("Selected definition functionTx: " + BoolValueFromObject(_currentDefinition, "functionTxAllowed"));
                }
                catch { }
            }
            lines.Add("Vehicle communication route is the real bus authorization path.");
            return String.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Looks up a public instance property with the given name first, then a public field. It
        /// returns the value as text, for example True becomes "True". It returns "not present" for
        /// a null object, a blank name, no matching member or any reflection error. A member whose
        /// value is null yields an empty string, not "not present".
        /// </summary>
        private static string BoolValueFromObject(object obj, string fieldName)
        {
            if (obj == null || String.IsNullOrWhiteSpace(fieldName)) return "not present";
            try
            {
                Type t = obj.GetType();
                var p = t.GetProperty(fieldName);
                if (p != null) return Convert.ToString(p.GetValue(obj, null));
                var f = t.GetField(fieldName);
                if (f != null) return Convert.ToString(f.GetValue(obj));
            }
            catch { }
            return "not present";
        }

        private string BuildExecutedEventsCsv()
        {
            // The header has nine columns, matching the nine values appended for each event. Every
            // value goes through Csv so that commas and line breaks cannot shift columns.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Time,Type,ECU,Name,Mode,TX,RX,Result,Details");
            // Events are sorted by Time ascending. OrderBy is stable, so events with equal times
            // keep the order in which they were recorded.
            foreach (ExecutedReportEvent ev in _executedReportEvents.OrderBy(x => x.Time))
            {
                sb.Append(Csv(ev.Time.ToString("yyyy-MM-dd HH:mm:ss"))).Append(',')
                  .Append(Csv(ev.Type)).Append(',')
                  .Append(Csv(ev.Ecu)).Append(',')
                  .Append(Csv(ev.Name)).Append(',')
                  .Append(Csv(ev.Mode)).Append(',')
                  .Append(Csv(ev.Tx)).Append(',')
                  .Append(Csv(ev.Rx)).Append(',')
                  .Append(Csv(ev.Result)).Append(',')
                  .AppendLine(Csv(ev.Details));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Writes the file as UTF-8, creating the parent folder first. A null text gives an empty
        /// file. Any I/O error is discarded, and callers cannot tell whether the file was written.
        /// </summary>
        private static void WriteTextSafe(string path, string text)
        {
            try
            {
                string parent = Path.GetDirectoryName(path);
                if (!String.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                File.WriteAllText(path, text ?? String.Empty, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// A blank or missing source is a silent no-op. An existing destination is overwritten, and
        /// copy errors are discarded.
        /// </summary>
        private static void CopyFileSafe(string source, string dest)
        {
            try
            {
                if (String.IsNullOrWhiteSpace(source) || !File.Exists(source)) return;
                string parent = Path.GetDirectoryName(dest);
                if (!String.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
                File.Copy(source, dest, true);
            }
            catch { }
        }

        /// <summary>
        /// The whole CSV is built in memory and written once at the end, so an exception partway
        /// through leaves no file at all rather than a truncated one. A null grid or null column
        /// collection still produces an empty file.
        /// </summary>
        private void WriteGridCsvSafe(string path, DataGridView grid)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                if (grid != null && grid.Columns != null)
                {
                    for (int c = 0; c < grid.Columns.Count; c++)
                    {
                        if (c > 0) sb.Append(',');
                        // Headers and cells both pass through ReleaseUiText before CSV quoting, so
                        // the export shows the same display text as the report.
                        sb.Append(Csv(ReleaseUiText(grid.Columns[c].HeaderText ?? String.Empty)));
                    }
                    sb.AppendLine();
                    if (grid.Rows != null)
                    {
                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            // The new-row placeholder is skipped. Every other row writes exactly
                            // one cell per column, so all lines have the same column count as the
                            // header.
                            if (row == null || row.IsNewRow) continue;
                            for (int c = 0; c < grid.Columns.Count; c++)
                            {
                                if (c > 0) sb.Append(',');
                                sb.Append(Csv(ReleaseUiText(Convert.ToString(row.Cells[c].Value) ?? String.Empty)));
                            }
                            sb.AppendLine();
                        }
                    }
                }
                WriteTextSafe(path, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// CR and LF are turned into spaces first, so each record stays on one line. The value is
        /// then quoted only if it contains a quote, comma or tab, with inner quotes doubled. For
        /// example, a"b,c becomes "a""b,c", and plain text such as abc passes through unchanged. A
        /// null value becomes an empty field.
        /// </summary>
        private static string Csv(string value)
        {
            string s = value ?? String.Empty;
            s = s.Replace("\r", " ").Replace("\n", " ");
            if (s.Contains("\"") || s.Contains(",") || s.Contains("\t"))
                s = "\"" + s.Replace("\"", "\"\"") + "\"";
            return s;
        }

        /// <summary>
        /// A null grid or null row collection counts as zero. Otherwise the count includes every
        /// row except the new-row placeholder.
        /// </summary>
        private static int CountGridDataRows(DataGridView grid)
        {
            if (grid == null || grid.Rows == null) return 0;
            int count = 0;
            foreach (DataGridViewRow row in grid.Rows)
                if (row != null && !row.IsNewRow) count++;
            return count;
        }

        /// <summary>
        /// Copies logs into a "logs" subfolder of the bundle and writes LOG_COLLECTION_NOTES.txt
        /// listing what was skipped or failed. The notes file is written even when it is empty.
        /// </summary>
        private void CopyReportRelatedLogs(string root)
        {
            string logRoot = Path.Combine(root, "logs");
            Directory.CreateDirectory(logRoot);
            List<string> notes = new List<string>();
            // The set compares paths ignoring case. It keeps the directory scan from copying a
            // session or raw log a second time under its plain name, as long as the path strings
            // match.
            HashSet<string> copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Each named log is copied under a label prefix, such as session_ plus the file name.
            // It is marked as copied even if CopyFileSafe fails silently, so the scan below will
            // not retry it.
            Action<string, string> copySpecific = delegate(string path, string label)
            {
                if (String.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
                string dest = Path.Combine(logRoot, SanitizeFileName(label + "_" + Path.GetFileName(path)));
                CopyFileSafe(path, dest);
                copied.Add(path);
            };

            copySpecific(_sessionLogPath, "session");
            copySpecific(_autoRawLogPath, "auto_raw");
            copySpecific(_savedRawLogPath, "saved_raw");

            try
            {
                string logsDir = GetInstallLogsDir();
                if (Directory.Exists(logsDir))
                {
                    // Only the top level of the install logs folder is scanned, newest write time
                    // first.
                    string[] files = Directory.GetFiles(logsDir, "*.*", SearchOption.TopDirectoryOnly)
                        .OrderByDescending(x => File.GetLastWriteTimeUtc(x))
                        .ToArray();
                    foreach (string file in files)
                    {
                        try
                        {
                            if (copied.Contains(file)) continue;
                            FileInfo info = new FileInfo(file);
                            // Files larger than 50 MB (52,428,800 bytes) are skipped and recorded
                            // in the notes.
                            if (info.Length > 50L * 1024L * 1024L)
                            {
                                notes.Add("Skipped large log (>50MB): " + file + " size=" + info.Length);
                                continue;
                            }
                            // The age cutoff is measured from app start, not from now: a file last
                            // written more than 24 hours before the app started is skipped. For
                            // example, with the app started at 10:00, a file written at 09:59 the
                            // previous day is skipped, while one written at 10:01 that day is
                            // kept.
                            if (info.LastWriteTime < _appStartTime.AddHours(-24))
                            {
                                notes.Add("Skipped old log: " + file + " modified=" + info.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss"));
                                continue;
                            }
                            string dest = Path.Combine(logRoot, SanitizeFileName(Path.GetFileName(file)));
                            CopyFileSafe(file, dest);
                            copied.Add(file);
                        }
                        catch (Exception ex)
                        {
                            // A failure on one file is noted and the loop moves on. A failure in
                            // listing the directory goes to the outer catch and ends the scan.
                            notes.Add("Could not copy log: " + file + " / " + ex.Message);
                        }
                    }
                }
                else
                {
                    notes.Add("Logs directory not found: " + logsDir);
                }
            }
            catch (Exception ex)
            {
                notes.Add("Log collection failed: " + ex.Message);
            }

            WriteTextSafe(Path.Combine(logRoot, "LOG_COLLECTION_NOTES.txt"), String.Join(Environment.NewLine, notes.ToArray()));
        }

        /// <summary>
        /// Writes a fixed header, then the info, scan, fault and parameter sections, then the
        /// executed actuator, cycle and procedure results, with a blank line between sections. The
        /// ECU uses the raw catalog name here, whereas the developer summary uses DisplayEcuName.
        /// </summary>
        private string BuildDiagnosticReportText()
        {
            List<string> lines = new List<string>();
            string model = _currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo.SelectedItem);
            string ecu = _currentCatalogEcu != null ? _currentCatalogEcu.name : Convert.ToString(_ecuCombo.SelectedItem);

            lines.Add("SelsaNex " + BrandContext.ProductTitle + " Diagnostic Report");
            lines.Add("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            string reportVin = CurrentVinOrEmpty();
            // The VIN line appears only when a VIN is known. Unlike the developer summary, this
            // report never shows a dash placeholder.
            if (!String.IsNullOrWhiteSpace(reportVin)) lines.Add("VIN: " + reportVin);
            lines.Add("Model: " + ReleaseUiText(model));
            lines.Add("ECU: " + ReleaseUiText(ecu));
            lines.Add("VCI: " + ReleaseUiText(_deviceCombo.SelectedItem != null ? _deviceCombo.SelectedItem.ToString() : String.Empty));
            lines.Add("Release mode: Model / AddOn / PRO licensing");
            lines.Add("");

            AppendInfoReportText(lines);
            lines.Add("");
            AppendEcuScanReportText(lines);
            lines.Add("");
            AppendFaultReportText(lines);
            lines.Add("");
            AppendParameterReportText(lines);
            lines.Add("");
            // The three executed-results sections share one helper. The last argument selects
            // which recorded event type each section lists.
            AppendExecutedResultsText(lines, TextActuatorsTitle(), "actuator");
            lines.Add("");
            AppendExecutedResultsText(lines, TextCyclesTitle(), "cycle");
            lines.Add("");
            AppendExecutedResultsText(lines, TextEcuProceduresTitle(), "procedure");

            return String.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// The HTML report mirrors the text report section by section. Every dynamic value passes
        /// through Html before insertion, and the print media rules keep table rows and section
        /// headings from splitting across pages.
        /// </summary>
        private string BuildDiagnosticReportHtml()
        {
            string model = ReleaseUiText(_currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo.SelectedItem));
            string ecu = ReleaseUiText(_currentCatalogEcu != null ? _currentCatalogEcu.name : Convert.ToString(_ecuCombo.SelectedItem));
            string vci = ReleaseUiText(_deviceCombo.SelectedItem != null ? _deviceCombo.SelectedItem.ToString() : String.Empty);
            CurrentVinOrEmpty();
            StringBuilder sb = new StringBuilder();

            sb.AppendLine("<!doctype html><html><head><meta charset=\"utf-8\"><title>SelsaNex " + BrandContext.ProductTitle + " Report</title>");
            sb.AppendLine("<style>body{font-family:Segoe UI,Arial,sans-serif;margin:32px;color:#111}h1{font-size:24px;margin:0 0 4px}h2{font-size:16px;margin:24px 0 8px;border-bottom:2px solid #222;padding-bottom:4px}.meta{display:grid;grid-template-columns:160px 1fr 160px 1fr;gap:6px 14px;margin:18px 0;padding:12px;background:#f5f5f5;border:1px solid #ddd}.label{font-weight:600;color:#444}table{border-collapse:collapse;width:100%;font-size:12px;margin-bottom:16px}th{background:#222;color:#fff;text-align:left;padding:6px;border:1px solid #222}td{padding:5px 6px;border:1px solid #ccc;vertical-align:top}tr:nth-child(even){background:#fafafa}.note{color:#666;font-size:12px}.ok{color:#0b6b0b;font-weight:600}.footer{margin-top:28px;color:#777;font-size:11px}@media print{body{margin:14mm}h2{page-break-after:avoid}table{page-break-inside:auto}tr{page-break-inside:avoid}}</style></head><body>");

            sb.AppendLine("<h1>SelsaNex Mercedes SDx J2534 DEMO</h1><div class=\"note\">Diagnostic Report</div>");
            // The meta block is a four-column CSS grid, so the label/value pairs fill two pairs
            // per row: Date and VCI, then Model and ECU, then Release mode.
            sb.AppendLine("<div class=\"meta\">" +
                "<div class=\"label\">Date</div><div>" + Html(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")) + "</div>" +
                "<div class=\"label\">VCI</div><div>" + Html(vci) + "</div>" +
                "<div class=\"label\">Model</div><div>" + Html(model) + "</div>" +
                "<div class=\"label\">ECU</div><div>" + Html(ecu) + "</div>" +
                "<div class=\"label\">Release mode</div><div colspan=\"3\">Model / AddOn / PRO licensing</div>" +
                "</div>");

            AppendInfoReportHtml(sb);
            AppendEcuScanReportHtml(sb);
            AppendFaultReportHtml(sb);
            AppendParameterReportHtml(sb);
            AppendExecutedResultsHtml(sb, TextActuatorsTitle(), "actuator");
            AppendExecutedResultsHtml(sb, TextCyclesTitle(), "cycle");
            AppendExecutedResultsHtml(sb, TextEcuProceduresTitle(), "procedure");

            sb.AppendLine("<div class=\"footer\">Generated by SelsaNex Mercedes SDx J2534 DEMO</div></body></html>");
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes an empty string before encoding. For example, &lt;a &amp; b&gt; becomes
        /// &amp;lt;a &amp;amp; b&amp;gt;.
        /// </summary>
        private static string Html(string s)
        {
            return System.Net.WebUtility.HtmlEncode(s ?? String.Empty);
        }

        /// <summary>
        /// After CleanText and trimming, a value counts as a placeholder if it is blank or is
        /// exactly "-" or "--". Text that merely contains dashes, such as "-5", is not a
        /// placeholder.
        /// </summary>
        private static bool IsPlaceholderValue(string v)
        {
            string t = CleanText(v).Trim();
            return String.IsNullOrWhiteSpace(t) || t == "--" || t == "-";
        }

        /// <summary>
        /// The field and value are normalized together as one string, so a marker phrase is
        /// detected whether it appears in the field name or in the value. A match in either one
        /// hides the line.
        /// </summary>
        private static bool ShouldHideReportLine(string field, string value)
        {
            string key = Normalize((field ?? String.Empty) + " " + (value ?? String.Empty));
            return key.Contains("wsdc32") || key.Contains("wdsc32") || key.Contains("sdc wsdc32") || key.Contains("source file") ||
                   key.Contains("source map") || key.Contains("log file") || key.Contains("original pc strings") ||
                   key.Contains("original sd2 languages") || key.Contains("original error strings");
        }

        /// <summary>
        /// Yields grid rows lazily and skips the new-row placeholder and rows whose cells are all
        /// blank after ReleaseUiText. Duplicates are detected by joining the cell texts with "|"
        /// and comparing them ignoring case, so rows differing only in letter case count as one.
        /// </summary>
        private IEnumerable<DataGridViewRow> DistinctGridRows(DataGridView grid, int maxRows)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (grid == null) yield break;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row == null || row.IsNewRow) continue;
                List<string> cells = new List<string>();
                for (int c = 0; c < grid.Columns.Count; c++)
                    cells.Add(ReleaseUiText(Convert.ToString(row.Cells[c].Value) ?? String.Empty));
                if (cells.All(v => String.IsNullOrWhiteSpace(v))) continue;
                string key = String.Join("|", cells.ToArray());
                // The set grows only when a row is yielded, so its size equals the number of rows
                // returned, and the loop stops once maxRows distinct rows are out. A maxRows of
                // zero or less still returns one row, because the check runs only after the first
                // row is yielded.
                if (!seen.Add(key)) continue;
                yield return row;
                if (seen.Count >= maxRows) yield break;
            }
        }
    }
}
