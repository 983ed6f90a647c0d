/*
 * Switches the centre pane between fault, parameter, workshop, programming and procedure pages,
 * tears down connections on exit, sets up session and capture log paths, styles buttons and
 * connection lights, and lays out the header controls. It also handles the VIN. A VIN is taken
 * from the text box, the info grid or live data, normalized by ExtractVin, and then used to update
 * the window title and to filter and sort ECU catalogue entries by vinPrefix/vinPrefixes. Flags
 * such as _updatingVinTextBox and _loadingSelections are raised around programmatic changes so
 * that change handlers can tell them from user input. Demo gating runs through
 * RunMainDiagnosticButtonAction, which checks DemoAllowsAction before wrapping the action in
 * begin/end progress calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Linq;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        // ===================== Section 3 =====================

        private void ShowMiddleView(string view)
        {
            // Returns without changing any view while any of the six grids is still null, so calls
            // made before the UI is built do nothing; the two panels are optional and are
            // null-checked where they are used.
            if (_faultResultsGrid == null || _paramGrid == null || _actuatorGrid == null || _cycleGrid == null || _programmingGrid == null || _procedureGrid == null) return;
            // The name is lowercased and an empty or whitespace name falls back to "faults", so
            // the equality checks below only ever see lowercase text.
            string requestedView = CleanText(view).ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(requestedView)) requestedView = "faults";
            BeginUiProgress("Opening " + requestedView + " page");
            try
            {
                // "actuators", "cycles" and "actions" all open the same workshop panel, which
                // shows the actuator and cycle grids together; "procedure" and "procedures" are
                // likewise aliases.
                bool showWorkshop = string.Equals(requestedView, "actuators", StringComparison.OrdinalIgnoreCase) || string.Equals(requestedView, "cycles", StringComparison.OrdinalIgnoreCase) || string.Equals(requestedView, "actions", StringComparison.OrdinalIgnoreCase);
                bool showProcedures = string.Equals(requestedView, "procedures", StringComparison.OrdinalIgnoreCase) || string.Equals(requestedView, "procedure", StringComparison.OrdinalIgnoreCase);
                // The name is stored even when no branch below matches it; an unknown name such as
                // "report" hides every grid and panel.
                _currentMiddleView = requestedView;

                _faultResultsGrid.Visible = string.Equals(requestedView, "faults", StringComparison.OrdinalIgnoreCase);
                _paramGrid.Visible = string.Equals(requestedView, "params", StringComparison.OrdinalIgnoreCase);
                if (_workshopPanel != null) _workshopPanel.Visible = showWorkshop;
                _actuatorGrid.Visible = showWorkshop;
                _cycleGrid.Visible = showWorkshop;
                _programmingGrid.Visible = string.Equals(requestedView, "programming", StringComparison.OrdinalIgnoreCase);
                if (_procedurePanel != null) _procedurePanel.Visible = showProcedures;
                _procedureGrid.Visible = showProcedures;

                // The fault grid is raised first and the visible page is raised after it, because
                // each BringToFront call covers controls raised earlier; the last visible page
                // ends on top.
                _faultResultsGrid.BringToFront();
                if (_paramGrid.Visible) _paramGrid.BringToFront();
                if (showWorkshop && _workshopPanel != null) _workshopPanel.BringToFront();
                if (_programmingGrid.Visible) _programmingGrid.BringToFront();
                if (showProcedures && _procedurePanel != null) _procedurePanel.BringToFront();
            }
            finally
            {
                // Runs in finally so the progress indicator is closed even if a visibility change
                // throws.
                EndUiProgress("Opening " + requestedView + " page");
            }
        }

        /// <summary>
        /// Stops the live timer first so no tick reaches the backend while it closes, then the
        /// bridge host, then the backend, then simulation; each step has its own try so one failure
        /// does not skip the rest, and the flags are always cleared so the lights end red.
        /// </summary>
        private void DisconnectBeforeExit()
        {
            try { if (_liveTimer != null && _liveTimer.Enabled) _liveTimer.Stop(); } catch { }
            try { StopWsdc32BridgeHost(); } catch { }
            try { Backend.Close(); } catch { }
            try { Backend.SetSimulation(false); } catch { }
            _ecuConnected = false; _vciConnected = false; UpdateConnectionLights();
        }
        /// <summary>
        /// One file per session, named with a second-resolution timestamp, so two sessions started
        /// in the same second append to the same file; any failure sets _sessionLogPath to null
        /// instead of leaving a path that could not be written.
        /// </summary>
        private void InitializeSessionLog() { try { string d = GetInstallLogsDir(); Directory.CreateDirectory(d); _sessionLogPath = Path.Combine(d, "KSDx_session_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".log"); File.AppendAllText(_sessionLogPath, "K-Diagnostics Mercedes SDx J2534 DEMO session raw log" + Environment.NewLine); File.AppendAllText(_sessionLogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + Environment.NewLine + Environment.NewLine); } catch { _sessionLogPath = null; } }
        /// <summary>
        /// Machine-wide application data folder, with a subfolder chosen by the current brand
        /// context, then "logs".
        /// </summary>
        private static string GetInstallLogsDir() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "K-Diagnostics", BrandContext.Current.SessionLogSubfolder, "logs"); }
        /// <summary>
        /// Returns a base path without extension, such as backend_capture_ followed by
        /// yyyyMMdd_HHmmss; a failure to create the folder is ignored and the path is still
        /// returned.
        /// </summary>
        private string BuildWsdc32CaptureBase() { string logsDir = GetInstallLogsDir(); try { Directory.CreateDirectory(logsDir); } catch { } return Path.Combine(logsDir, "backend_capture_" + DateTime.Now.ToString("yyyyMMdd_HHmmss")); }
        private void SetCaptureLogsEnabled(bool enabled)
        {
            // Repeating the current state does nothing, so the host is not restarted by redundant
            // calls.
            if (_captureLogsEnabled == enabled) return;
            _captureLogsEnabled = enabled;
            // Enabling stops and then starts the host, so a running host is restarted; disabling
            // only stops it.
            if (enabled) { StopWsdc32BridgeHost(); StartWsdc32BridgeHost(); } else StopWsdc32BridgeHost();
        }
        /// <summary>
        /// Also clears the saved-path and saved flag, since the emptied window no longer matches
        /// any saved file.
        /// </summary>
        private void ClearLogWindow() { if (_rawLog == null) return; _rawLog.Clear(); _savedRawLogPath = null; _rawLogSaved = false; SetStatus("Log cleared."); }
        /// <summary>
        /// A width of zero or less gives a flexible button (width 120, minimum 80, maximum 4096); a
        /// positive width pins width, minimum and maximum to that value. MouseUp and MouseLeave
        /// restore LightGreen when Tag is "connected", so a button marked connected keeps its green
        /// after a press.
        /// </summary>
        private static Button MakeActionButton(string text, int width) { Button b = new Button { Text = text, Width = width > 0 ? width : 120, Height = 32, MinimumSize = new Size(width > 0 ? width : 80, 32), MaximumSize = new Size(width > 0 ? width : 4096, 32), Margin = new Padding(0, 2, 10, 0), AutoSize = false, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false, BackColor = Dm(Color.FromArgb(238,238,238), DarkButton), ForeColor = Dm(Color.Black, DarkText), Cursor = Cursors.Hand }; b.FlatAppearance.BorderSize = 2; b.FlatAppearance.BorderColor = Dm(Color.FromArgb(170,170,170), DarkButtonBorder); b.FlatAppearance.MouseOverBackColor = Dm(Color.FromArgb(230,238,248), DarkHover); b.FlatAppearance.MouseDownBackColor = Dm(Color.FromArgb(205,224,247), DarkPressed); b.MouseDown += delegate { b.BackColor = Dm(Color.FromArgb(205,224,247), DarkPressed); }; b.MouseUp += delegate { b.BackColor = string.Equals(Convert.ToString(b.Tag), "connected", StringComparison.OrdinalIgnoreCase) ? Color.LightGreen : Dm(Color.FromArgb(238,238,238), DarkButton); }; b.MouseLeave += delegate { b.BackColor = string.Equals(Convert.ToString(b.Tag), "connected", StringComparison.OrdinalIgnoreCase) ? Color.LightGreen : Dm(Color.FromArgb(238,238,238), DarkButton); }; return b; }
        /// <summary>
        /// Gives every non-null button equal 5-pixel side margins; a null array or null entries are
        /// skipped.
        /// </summary>
        private static void ApplyCenteredButtonBarMargins(params Button[] buttons) { if (buttons == null) return; for (int i = 0; i < buttons.Length; i++) { if (buttons[i] != null) buttons[i].Margin = new Padding(5, 2, 5, 0); } }
        /// <summary>
        /// Dots start in Gainsboro, the same "off" colour UpdateConnectionLights resets them to.
        /// </summary>
        private static Label MakeConnectionDot() { return new Label { Text = "●", AutoSize = false, Width = 24, Height = 22, Margin = new Padding(2, 1, 2, 0), Font = new Font("Segoe UI", 13, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gainsboro }; }
        /// <summary>
        /// Exactly one dot is lit: green when the ECU is connected (which wins over the VCI flag),
        /// yellow when only the VCI is connected, red otherwise. The connect button, catalogue and
        /// simulation button states are refreshed afterwards, since they depend on the same flags.
        /// </summary>
        private void UpdateConnectionLights() { if (_redDot == null || _yellowDot == null || _greenDot == null) return; Color off = Color.Gainsboro; _redDot.ForeColor = off; _yellowDot.ForeColor = off; _greenDot.ForeColor = off; if (_ecuConnected) _greenDot.ForeColor = Color.LightGreen; else if (_vciConnected) _yellowDot.ForeColor = Color.Goldenrod; else _redDot.ForeColor = Color.Firebrick; UpdateConnectButtonUi(); UpdateCatalogueAvailabilityUi(); UpdateSimulationFaultsButtonVisibility(); }
        private void UpdateSimulationFaultsButtonVisibility()
        {
            try
            {
                // The button shows only in simulation mode; leaving simulation also clears
                // _simulationFaultsLoadedIntoMainDiagnostics, so simulated faults are no longer
                // counted as loaded.
                bool visible = IsSimulationMode();
                if (_simulationFaultsButton != null)
                {
                    _simulationFaultsButton.Visible = visible;
                    if (!visible) _simulationFaultsLoadedIntoMainDiagnostics = false;
                }
                // The header is laid out again because LayoutHeaderLanguageControls places this
                // button next to the language combo and must account for its new visibility.
                Control parent = _languageCombo != null ? _languageCombo.Parent : null;
                if (parent != null) parent.PerformLayout();
            }
            catch { }
        }

        /// <summary>
        /// Places the visible header buttons and the language combo in one row against the host's
        /// right edge, with the combo last.
        /// </summary>
        private void LayoutHeaderLanguageControls(Control host)
        {
            try
            {
                if (host == null || _languageCombo == null) return;
                int comboWidth = 136;
                int gap = 4;
                int rightPadding = 8;
                List<Button> rightButtons = new List<Button>();
                if (_simulationFaultsButton != null && _simulationFaultsButton.Visible) rightButtons.Add(_simulationFaultsButton);

                int totalWidth = comboWidth;
                // A button that reports zero width is counted as 58 pixels. Example: host 600 wide
                // with one 58-pixel button gives a total of 136+4+58=198 and a start x of
                // 600-198-8=394.
                foreach (Button b in rightButtons) totalWidth += gap + (b.Width > 0 ? b.Width : 58);
                // Clamped at 0, so on a host narrower than the row the controls start at the left
                // edge and overflow to the right.
                int x = Math.Max(0, host.ClientSize.Width - totalWidth - rightPadding);

                int comboHeight = 22;
                int rowHeight = comboHeight;
                foreach (Button b in rightButtons) rowHeight = Math.Max(rowHeight, b.Height > 0 ? b.Height : 22);
                // The row height is the tallest control (at least 22), and the row is centred
                // vertically in the host; each control is then centred inside the row.
                int y = Math.Max(0, (host.ClientSize.Height - rowHeight) / 2);

                foreach (Button b in rightButtons)
                {
                    int bw = b.Width > 0 ? b.Width : 58;
                    int bh = b.Height > 0 ? b.Height : 22;
                    b.SetBounds(x, y + Math.Max(0, (rowHeight - bh) / 2), bw, bh);
                    // Each button advances x by its width plus the gap, so the combo lands just
                    // after the last button; in the example above it starts at 394+58+4=456.
                    x += bw + gap;
                }

                _languageCombo.SetBounds(x, y + Math.Max(0, (rowHeight - comboHeight) / 2), comboWidth, comboHeight);
            }
            catch { }
        }

        private string CurrentVinOrEmpty()
        {
            // Prefer the VIN field, fall back to a VIN found in the info grid, else no VIN.
            try
            {
                string v = VinFromTextBoxOrEmpty();
                if (!string.IsNullOrWhiteSpace(v)) return v;
                if (_infoGrid != null)
                {
                    // Rows are searched in order, with tag, key and value joined by spaces so a
                    // VIN in any of them is found; the first row holding a 17-character VIN wins.
                    foreach (DataGridViewRow row in _infoGrid.Rows)
                    {
                        if (row == null || row.IsNewRow) continue;
                        string key = row.Cells.Count > 0 ? Convert.ToString(row.Cells[0].Value) : string.Empty;
                        string val = row.Cells.Count > 1 ? Convert.ToString(row.Cells[1].Value) : string.Empty;
                        string tag = row.Tag as string;
                        string scanned = ExtractVin((tag ?? string.Empty) + " " + (key ?? string.Empty) + " " + (val ?? string.Empty));
                        if (!string.IsNullOrWhiteSpace(scanned)) return scanned;
                    }
                }
            }
            catch { }
            // Exceptions while reading the grid are swallowed and give the same empty result as
            // finding no VIN.
            return string.Empty;
        }
        private string VinFromTextBoxOrEmpty()
        {
            if (_vinTextBox == null) return string.Empty;
            string raw = (_vinTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string extracted = ExtractVin(raw);
            // When the box holds no full VIN, the raw text is returned uppercased (for example
            // "ab12" gives "AB12"), so callers can receive a partial value; checks that need a
            // full VIN use IsPlausibleVin.
            if (string.IsNullOrWhiteSpace(extracted)) return raw.ToUpperInvariant();
            return extracted;
        }
        private static string ExtractVin(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            // The text is uppercased before matching, and the class excludes I, O and Q. The \b
            // anchors reject a 17-character run inside a longer letter, digit or underscore run,
            // so 18 valid characters in a row do not match.
            Match m = Regex.Match((text ?? string.Empty).ToUpperInvariant(), @"\b[A-HJ-NPR-Z0-9]{17}\b");
            if (!m.Success) return string.Empty;
            return m.Value;
        }
        private static bool IsPlausibleVin(string vin)
        {
            // True when the text contains an extractable VIN anywhere, so "VIN: " followed by a
            // valid VIN also counts as plausible.
            return !string.IsNullOrWhiteSpace(vin) && ExtractVin(vin).Length == 17;
        }
        private void SetVinTextBoxValue(string vin, bool fromDetection)
        {
            if (_vinTextBox == null) return;
            string normalized = ExtractVin(vin ?? string.Empty);
            // Text without a full VIN is kept trimmed and uppercased; only null or blank input
            // leaves the box untouched.
            if (string.IsNullOrWhiteSpace(normalized) && !string.IsNullOrWhiteSpace(vin)) normalized = vin.Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalized)) return;
            // _detectedVin is updated only for detected values, so a typed value never overwrites
            // the detected one.
            if (fromDetection) _detectedVin = normalized;
            // Raising _updatingVinTextBox makes OnVinTextBoxTextChanged ignore this programmatic
            // change; the finally lowers it even if the assignment throws.
            _updatingVinTextBox = true;
            try { _vinTextBox.Text = normalized; }
            finally { _updatingVinTextBox = false; }
        }
        private void SyncDetectedVinToTextBox()
        {
            try
            {
                if (_infoGrid == null) return;
                foreach (DataGridViewRow row in _infoGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    string key = row.Cells.Count > 0 ? Convert.ToString(row.Cells[0].Value) : string.Empty;
                    string val = row.Cells.Count > 1 ? Convert.ToString(row.Cells[1].Value) : string.Empty;
                    string tag = row.Tag as string;
                    // Same row scan as CurrentVinOrEmpty; the first VIN found is written to the
                    // box as a detected value and the scan stops.
                    string v = ExtractVin((tag ?? string.Empty) + " " + (key ?? string.Empty) + " " + (val ?? string.Empty));
                    if (string.IsNullOrWhiteSpace(v)) continue;
                    SetVinTextBoxValue(v, true);
                    return;
                }
            }
            catch { }
        }
        private void ClearVinField()
        {
            _detectedVin = string.Empty;
            // Also clears _vinDetectAttempted, the flag TryDetectVinFromConnectedEcu sets,
            // together with the detected VIN.
            _vinDetectAttempted = false;
            _updatingVinTextBox = true;
            try { if (_vinTextBox != null) _vinTextBox.Text = string.Empty; }
            finally { _updatingVinTextBox = false; }
        }
        /// <summary>
        /// Typing/pasting a VIN: refresh the window title and, once a full 17-character
        /// VIN is present, re-sort the ECU dropdown by vinPrefix.
        /// Partial input only updates the title.
        /// </summary>
        private void OnVinTextBoxTextChanged()
        {
            // Programmatic writes are ignored, so detection does not clear the target keys or
            // trigger a re-sort.
            if (_updatingVinTextBox) return;
            // Any user edit empties _allObd2DetectedTargetKeys before the title and ECU list are
            // refreshed.
            _allObd2DetectedTargetKeys.Clear();
            UpdateWindowTitleWithVin();
            TryResortEcuComboForVin();
        }
        private static bool IsVinParameterName(string name)
        {
            string n = Normalize(name);
            if (string.IsNullOrWhiteSpace(n)) return false;
            // A bare "vin" substring is not enough: "vin counter" is false, while "vehicle vin"
            // and "vin chassis" are true. "vin" on its own, or any name containing "vehicle
            // identification" or "chassis number", is also true.
            return n == "vin" || n.Contains("vehicle identification") || n.Contains("chassis number") || (n.Contains("vin") && (n.Contains("vehicle") || n.Contains("chassis")));
        }

        /// <summary>True when the catalogue lists vinPrefix and/or vinPrefixes for filtering.</summary>
        private static bool EcuHasVinApplicabilityData(EcuCatalogItem ecu)
        {
            if (ecu == null) return false;
            if (!string.IsNullOrWhiteSpace(ecu.vinPrefix)) return true;
            return ecu.vinPrefixes != null && ecu.vinPrefixes.Count > 0;
        }

        private static bool VehicleHasVinApplicabilityData(VehicleItem vehicle)
        {
            // One ECU with prefix data is enough to turn on VIN filtering for the whole vehicle.
            if (vehicle == null || vehicle.ecus == null) return false;
            foreach (EcuCatalogItem ecu in vehicle.ecus)
            {
                if (EcuHasVinApplicabilityData(ecu)) return true;
            }
            return false;
        }
        /// <summary>
        /// ECUs whose vinPrefix/vinPrefixes do not apply to the detected VIN do not match.
        /// An unknown VIN or an ECU without prefix data matches any VIN.
        /// </summary>
        private static bool EcuMatchesDetectedVin(EcuCatalogItem ecu, string vin)
        {
            // Null ECU, unknown VIN and ECUs without prefix data all match, so filtering removes
            // only entries whose prefix data positively excludes the VIN.
            if (ecu == null) return true;
            if (string.IsNullOrWhiteSpace(vin)) return true;
            if (!EcuHasVinApplicabilityData(ecu)) return true;
            string v = vin.Trim().ToUpperInvariant();
            // Comparison is case-insensitive on trimmed values. Example: prefix "AB1" matches a
            // VIN starting "AB1…" but not one starting "AB2…".
            if (!string.IsNullOrWhiteSpace(ecu.vinPrefix) &&
                v.StartsWith(ecu.vinPrefix.Trim().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (ecu.vinPrefixes != null)
            {
                foreach (string prefix in ecu.vinPrefixes)
                {
                    // Blank prefixes are skipped, because StartsWith with an empty string would
                    // match every VIN.
                    if (string.IsNullOrWhiteSpace(prefix)) continue;
                    if (v.StartsWith(prefix.Trim().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            return false;
        }

        // Rank ECUs whose vinPrefix matches the detected VIN more specifically
        // (longer prefix) higher.
        private static int EcuVinPrefixSortRank(EcuCatalogItem ecu, string vin)
        {
            // Neutral entries (no VIN, no prefix data, null ECU) rank 100, matched entries rank
            // 100 minus the prefix length, and an entry whose prefixes all miss keeps 200.
            if (ecu == null || string.IsNullOrWhiteSpace(vin) || !EcuHasVinApplicabilityData(ecu)) return 100;
            string v = vin.Trim().ToUpperInvariant();
            int best = 200;
            if (!string.IsNullOrWhiteSpace(ecu.vinPrefix))
            {
                string p = ecu.vinPrefix.Trim().ToUpperInvariant();
                // Longer prefixes give lower ranks and so sort first: a 6-character match ranks
                // 94, ahead of a 3-character match at 97. The best of the singular and listed
                // prefixes is kept, and prefixes of 100 or more characters clamp to 0.
                if (v.StartsWith(p, StringComparison.OrdinalIgnoreCase)) best = Math.Min(best, Math.Max(0, 100 - p.Length));
            }
            if (ecu.vinPrefixes != null)
            {
                foreach (string prefix in ecu.vinPrefixes)
                {
                    if (string.IsNullOrWhiteSpace(prefix)) continue;
                    string p = prefix.Trim().ToUpperInvariant();
                    if (v.StartsWith(p, StringComparison.OrdinalIgnoreCase)) best = Math.Min(best, Math.Max(0, 100 - p.Length));
                }
            }
            return best;
        }

        private string GetEffectiveVinForFiltering()
        {
            // The text box wins whenever it is non-empty. A partial entry there is not replaced by
            // a grid VIN; it fails the plausibility check below and the result is empty.
            string vin = VinFromTextBoxOrEmpty();
            if (string.IsNullOrWhiteSpace(vin)) vin = ExtractVin(CurrentVinOrEmpty());
            if (!IsPlausibleVin(vin)) return string.Empty;
            return vin;
        }

        /// <summary>Removes catalogue rows whose VIN prefixes do not apply to this chassis.</summary>
        private List<Tuple<VehicleItem, EcuCatalogItem>> ApplyVinFilterAndSortToAllScanTargets(
            List<Tuple<VehicleItem, EcuCatalogItem>> targets, VehicleItem vehicle)
        {
            // A null list becomes a new empty list, and a null vehicle returns the list unchanged.
            if (targets == null || vehicle == null) return targets ?? new List<Tuple<VehicleItem, EcuCatalogItem>>();
            string vin = GetEffectiveVinForFiltering();
            // With no full VIN, or no prefix data on any ECU of the vehicle, the original order is
            // kept and nothing is removed.
            if (string.IsNullOrWhiteSpace(vin) || !VehicleHasVinApplicabilityData(vehicle))
                return targets;

            // Null tuples and null ECUs are dropped, non-matching ECUs are removed, and the rest
            // are sorted by prefix rank with ties broken by ECU id, ignoring case, so the order is
            // repeatable.
            return targets.Where(t => t != null && t.Item2 != null && EcuMatchesDetectedVin(t.Item2, vin))
                .OrderBy(t => EcuVinPrefixSortRank(t.Item2, vin))
                .ThenBy(t => t.Item2 == null ? string.Empty : (t.Item2.id ?? string.Empty), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>Logs how many ECUs matched the VIN for ALL connect.</summary>
        private void LogAllConnectVinFilterSummary(int matchedCount, VehicleItem vehicle, int totalUnfiltered)
        {
            if (vehicle == null) return;
            string vin = GetEffectiveVinForFiltering();
            // Uses the same conditions as ApplyVinFilterAndSortToAllScanTargets, so a summary is
            // logged only when filtering actually ran.
            if (string.IsNullOrWhiteSpace(vin) || !VehicleHasVinApplicabilityData(vehicle))
                return;
            string detail = "ALL connect: " + matchedCount.ToString() + " ECU(s) matched VIN " + vin;
            // The total is appended only when it is known and differs. Example: 5 matched of 12
            // gives "ALL connect: 5 ECU(s) matched VIN … (of 12 in model).", while 12 of 12 ends
            // with a plain full stop.
            if (totalUnfiltered > 0 && matchedCount != totalUnfiltered)
                detail += " (of " + totalUnfiltered.ToString() + " in model).";
            else
                detail += ".";
            AppendLog(detail);
        }

        private bool SupportsVinBasedEcuSort()
        {
            // Depends only on whether the current vehicle has prefix data, not on any VIN.
            return VehicleHasVinApplicabilityData(_currentVehicle);
        }

        private void TryResortEcuComboForVin()
        {
            if (!SupportsVinBasedEcuSort()) return;
            if (_currentVehicle == null || _ecuCombo == null) return;
            // Re-sorting waits for a full VIN in the text box, so partial typing leaves the list
            // as it is.
            if (!IsPlausibleVin(VinFromTextBoxOrEmpty())) return;
            // The selected ECU id is saved before PopulateEcuCombo rebuilds the items, so the same
            // ECU can be selected again afterwards.
            string currentId = _currentCatalogEcu != null ? _currentCatalogEcu.id : null;
            PopulateEcuCombo();
            if (string.IsNullOrWhiteSpace(currentId)) return;
            for (int i = 0; i < _ecuCombo.Items.Count; i++)
            {
                EcuCatalogItem item = _ecuCombo.Items[i] as EcuCatalogItem;
                if (item != null && string.Equals(item.id, currentId, StringComparison.OrdinalIgnoreCase))
                {
                    // _loadingSelections is raised around the reselection and always lowered in
                    // finally. If the id is no longer in the list, the selection stays as
                    // PopulateEcuCombo left it.
                    _loadingSelections = true;
                    try { _ecuCombo.SelectedIndex = i; }
                    finally { _loadingSelections = false; }
                    break;
                }
            }
        }
        private void RefreshVinFromDetection()
        {
            SyncDetectedVinToTextBox();
            UpdateWindowTitleWithVin();
        }
        private void TryDetectVinFromConnectedEcu()
        {
            // Runs only with a connected ECU and a single-ECU selection. The attempt is marked
            // before any lookup, so it counts even if nothing is found.
            if (!_ecuConnected || IsAllScanSelection()) return;
            _vinDetectAttempted = true;
            SyncDetectedVinToTextBox();
            // A VIN already in the info grid or text box ends the search before any backend read.
            if (IsPlausibleVin(CurrentVinOrEmpty())) return;
            // Live data is not read while the bridge host runs or when no definition path is
            // loaded.
            if (IsWsdc32BridgeRunning() || string.IsNullOrEmpty(_currentDefinitionPath)) return;
            try
            {
                string raw = Backend.ReadLiveData(_currentDefinitionPath);
                LiveReadResult result = _json.Deserialize<LiveReadResult>(raw);
                if (result == null || result.values == null) return;
                foreach (LiveValueItem item in result.values)
                {
                    if (item == null) continue;
                    // The first live value whose name or value text contains a full VIN is used,
                    // and the loop stops there.
                    string candidate = ExtractVin((item.name ?? string.Empty) + " " + (item.value ?? string.Empty));
                    if (!IsPlausibleVin(candidate)) continue;
                    SetVinTextBoxValue(candidate, true);
                    // The refresh counter is local and is not read after the upsert.
                    int refreshCount = 0;
                    // The VIN is written to the text box, the top of the info grid and the
                    // execution report, and the title and ECU order are then refreshed from it.
                    UpsertInfoRowAtTop(ref refreshCount, "vehicle_vin", candidate);
                    RecordLocalExecutionReportEvent("VIN", "Vehicle VIN", candidate, true);
                    RefreshVinFromDetection();
                    TryResortEcuComboForVin();
                    AppendLog("VIN detected (live-data): " + candidate);
                    return;
                }
            }
            catch { }
        }
        private void UpdateWindowTitleWithVin()
        {
            try
            {
                string vin = CurrentVinOrEmpty();
                // Without a VIN the plain AppTitle is used, so clearing the VIN also restores the
                // title.
                string title = string.IsNullOrWhiteSpace(vin) ? AppTitle : ("K-Diagnostics Mercedes SDx J2534 DEMO  | VIN: " + vin);
                Text = title;
                if (_titleLabel != null) _titleLabel.Text = title;
            }
            catch { }
        }
        private void PulseFaultFindingProgress(string label)
        {
            try
            {
                string clean = CleanText(label);
                if (string.IsNullOrWhiteSpace(clean)) clean = "Fault Finding";
                // The marquee is shown, one DoEvents pass lets it paint, and it is then hidden
                // again, so this is only a brief pulse between the begin and end indicator
                // messages.
                if (_modeSwitchProgress != null) { _modeSwitchProgress.Style = ProgressBarStyle.Marquee; _modeSwitchProgress.MarqueeAnimationSpeed = 35; _modeSwitchProgress.Visible = true; _modeSwitchProgress.Refresh(); }
                BeginTrafficIndicator("Fault Finding: " + clean);
                Application.DoEvents();
                if (_modeSwitchProgress != null) { _modeSwitchProgress.MarqueeAnimationSpeed = 0; _modeSwitchProgress.Visible = false; _modeSwitchProgress.Refresh(); }
                EndTrafficIndicator("Fault Finding ready: " + clean, true);
            }
            catch { }
        }

        private bool DemoAllowsAction(string label)
        {
            string low = (label ?? string.Empty).Trim().ToLowerInvariant();
            // An empty label is allowed. Connect and disconnect must match exactly, so "connect
            // all" is blocked, while the other phrases match as substrings, so "Read Faults (all)"
            // is allowed.
            if (low.Length == 0) return true;
            if (low.Contains("read faults") || low.Contains("read fault codes") || low.Contains("rescan fault")) return true;
            if (low == "connect" || low == "connect ecu" || low == "disconnect" || low == "disconnect ecu") return true;
            if (low.Contains("check vci") || low.Contains("test sdconnect") || low.Contains("sdconnect")) return true;
            if (low.Contains("vin detect") || low.Contains("select model") || low.Contains("select ecu")) return true;
            return false;
        }

        private bool DemoAllowsAiCommand(string command)
        {
            // The switch compares exact uppercase strings, so the base token must come back in
            // that form to be allowed.
            string c = JalvalixAiCommands.BaseToken(command ?? string.Empty);
            switch (c)
            {
                case "NAVIGATE_FAULTS":
                case "SELECT_BRAND":
                case "SELECT_MODEL":
                case "SELECT_ECU":
                case "VIN_DETECT":
                case "CONNECT_ECU":
                case "READ_FAULTS":
                case "DISCONNECT_ECU":
                case "COLLECT_REPORT":
                case "EXPLAIN_FAULT":
                case "GENERATE_CUSTOMER_REPORT":
                    return true;
                default:
                    return false;
            }
        }

        private void ShowDemoLocked(string label)
        {
            // The same text goes to the status bar and to a dialog; each has its own try, so a
            // status failure does not stop the dialog.
            string msg = "DEMO mode: only Read Faults / fault-code view is enabled. Clear/delete, parameters, live data, actuators, cycles, coding, procedures, reports and online AI commands are disabled. DEMO AI can explain the visible fault-code view locally and send collect-only reports online.";
            try
            {
                SetStatus(msg);
                AppendLog("DEMO blocked: " + (label ?? "function") + ". Only Read Faults is available.");
            }
            catch { }
            try { MessageBox.Show(this, msg, "K-Diagnostics DEMO", MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch { }
        }

        private void ApplyReadFaultOnlyDemoMode()
        {
            try
            {
                this.Text = AppTitle;
                if (_titleLabel != null) _titleLabel.Text = AppTitle;
                if (_statusBox != null) _statusBox.Text = "DEMO: fault-code view only. Connect and Read Faults are enabled. Offline AI is local-only. No delete/clear, no coding, no procedures.";

                // Hidden buttons are also disabled, so they stay inactive even if something makes
                // them visible again.
                HideDemoButton(_liveButton); HideDemoButton(_readParamsButton); HideDemoButton(_clearFaultsButton);
                HideDemoButton(_openHelpButton); HideDemoButton(_viewActuatorsButton); HideDemoButton(_viewCyclesButton);
                HideDemoButton(_viewProgrammingButton); HideDemoButton(_viewProcedureButton);
                HideDemoButton(_printButton); HideDemoButton(_saveReportButton);

                if (_aiControlButton != null) { _aiControlButton.Visible = true; _aiControlButton.Enabled = true; _aiControlButton.Text = "Offline AI"; }
                // UpdateSimulationFaultsButtonVisibility sets this button's visibility from
                // IsSimulationMode, so a later call can show it again.
                if (_simulationFaultsButton != null) _simulationFaultsButton.Visible = false;

                if (_readFaultsButton != null) { _readFaultsButton.Visible = true; _readFaultsButton.Enabled = true; _readFaultsButton.Text = "Read Faults"; }
                if (_connectEcuButton != null) { _connectEcuButton.Visible = true; _connectEcuButton.Enabled = true; _connectEcuButton.Text = TextConnectEcuButton(); }
                if (_checkVciButton != null) { _checkVciButton.Visible = true; _checkVciButton.Enabled = true; }
                // Any fault-grid column whose header contains description, finding, guide or help,
                // in any case, is hidden, leaving only the code columns.
                if (_faultResultsGrid != null) { for (int i = 0; i < _faultResultsGrid.Columns.Count; i++) { string header = (_faultResultsGrid.Columns[i].HeaderText ?? string.Empty).ToLowerInvariant(); if (header.Contains("description") || header.Contains("finding") || header.Contains("guide") || header.Contains("help")) _faultResultsGrid.Columns[i].Visible = false; } }
            }
            catch { }
        }

        private static void HideDemoButton(Button b) { if (b == null) return; b.Enabled = false; b.Visible = false; }

        private void RunMainDiagnosticButtonAction(string label, Action action)
        {
            // The demo check runs before the try, so a blocked action never starts a progress
            // indicator.
            if (!DemoAllowsAction(label)) { ShowDemoLocked(label); return; }
            try
            {
                BeginMainDiagnosticButtonProgress(label);
                if (action != null) action();
            }
            finally
            {
                // Progress ends in finally, so an exception thrown by the action still clears the
                // indicator before it propagates.
                EndMainDiagnosticButtonProgress(label);
            }
        }

        /// <summary>
        /// Same begin/end wrapping as RunMainDiagnosticButtonAction, but without the demo check.
        /// </summary>
        private void RunUiProgress(string label, Action action)
        {
            try
            {
                BeginUiProgress(label);
                if (action != null) action();
            }
            finally
            {
                EndUiProgress(label);
            }
        }

        private void BeginUiProgress(string label)
        {
            try
            {
                string clean = CleanText(label);
                if (string.IsNullOrWhiteSpace(clean)) clean = "Loading";
                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.Style = ProgressBarStyle.Marquee;
                    _modeSwitchProgress.MarqueeAnimationSpeed = 35;
                    _modeSwitchProgress.Visible = true;
                    _modeSwitchProgress.Refresh();
                }
                SetStatus(clean + "...");
                BeginTrafficIndicator(clean);
                Refresh();
                // DoEvents lets the marquee and status paint before work that follows on the UI
                // thread; other queued UI events can also run at this point.
                Application.DoEvents();
            }
            catch { }
        }

        private void EndUiProgress(string label)
        {
            try
            {
                string clean = CleanText(label);
                if (string.IsNullOrWhiteSpace(clean)) clean = "Loading";
                EndTrafficIndicator(clean + " complete", true);
                // The bar is left visible while _modeSwitchBusyOwner is set, unlike
                // EndMainDiagnosticButtonProgress, which always hides it.
                if (_modeSwitchProgress != null && !_modeSwitchBusyOwner)
                {
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                    _modeSwitchProgress.Refresh();
                }
                Refresh();
                Application.DoEvents();
            }
            catch { }
        }

        private void BeginMainDiagnosticButtonProgress(string label)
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
                BeginTrafficIndicator("Main Diagnostics: " + CleanText(label));
                Application.DoEvents();
            }
            catch { }
        }

        private void EndMainDiagnosticButtonProgress(string label)
        {
            try
            {
                EndTrafficIndicator("Main Diagnostics complete: " + CleanText(label), true);
                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                    _modeSwitchProgress.Refresh();
                }
            }
            catch { }
        }

        private string TextConnectEcuButton()
        {
            // The label follows _ecuConnected, so it must be read again after each connection
            // change.
            if (!_ecuConnected)
                return "Connect";
            return "Disconnect";
        }
    }
}
