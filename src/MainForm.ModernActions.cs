/*
 * Implements the Clear Results workflow, which clears result grids, optionally clears fault memory
 * in the control unit, and restores the ALL OBD2 unit list. It also loads unit definition files
 * and resolves their per-language text maps. On the Read Faults page the clear action branches
 * into a dialog or a direct backend call. The backend call builds a JSON payload from a verified
 * fault-memory clear plan found in the current definition, and interprets the reply flags into
 * status text and colours. Definition loading normalizes the JSON, replaces language maps on name
 * and description fields with one display string, and caches the normalized text per file,
 * language and modification time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Resets the fault grid to its empty state; columns and demo mode are applied before rows
        /// are cleared, so the grid is empty under the current layout.
        /// </summary>
        private void ClearFaultResultsPlaceholder()
        {
            ConfigureFaultResultsGridColumns();
            ApplyReadFaultOnlyDemoMode();
            _faultResultsGrid.Rows.Clear();
            _faultResultsGrid.Enabled = true;
            _faultResultsGrid.ClearSelection();
            _faultResultsGrid.BackgroundColor = Color.White;
            _faultResultsGrid.DefaultCellStyle.NullValue = string.Empty;
            // The "empty" tag marks the plain placeholder state, as opposed to "allObd2Scan" set
            // when the ECU list is shown in this grid.
            _faultResultsGrid.Tag = "empty";
            if (_faultStatusLabel != null) _faultStatusLabel.Text = "Not read";
        }

        /// <summary>
        /// True when the middle view is named "faults" (any case) or whenever the fault grid is
        /// visible, even if the view name differs.
        /// </summary>
        private bool IsReadFaultsPageActive()
        {
            return string.Equals(_currentMiddleView, "faults", StringComparison.OrdinalIgnoreCase) ||
                   (_faultResultsGrid != null && _faultResultsGrid.Visible);
        }

        private void HandleClearResultsClick()
        {
            // Clear Results is the main diagnostic reset workflow.
            // On Read Faults it asks whether DTCs must also be deleted/re-scanned from the ECU.
            // On every other Functions window it simply clears current results and returns to the ECU page.
            if (IsReadFaultsPageActive())
            {
                ShowFaultClearConfirmDialog();
            }
            else
            {
                ClearAllResultsAndReturnToParams();
            }
        }

        /// <summary>
        /// Builds a three-button modal dialog whose DialogResult values encode the choice: Yes
        /// means delete, Retry means delete and re-read, and Cancel (or closing the window) does
        /// nothing. Enter maps to delete and Escape to cancel.
        /// </summary>
        private void ShowFaultClearConfirmDialog()
        {
            try
            {
                using (Form dlg = new Form())
                using (TableLayoutPanel tlp = new TableLayoutPanel())
                using (Label lbl = new Label())
                using (FlowLayoutPanel flp = new FlowLayoutPanel())
                using (Button btnClear = MakeActionButton(TranslateUiRuntimeText("Delete Errors"), 140))
                using (Button btnRescan = MakeActionButton(TranslateUiRuntimeText("Delete + Re-scan"), 150))
                using (Button btnCancel = MakeActionButton(TranslateUiRuntimeText("Cancel"), 90))
                {
                    dlg.Text = TranslateUiRuntimeText("Clear Fault Codes");
                    try { dlg.Icon = this.Icon; } catch { }
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dlg.MaximizeBox = false;
                    dlg.MinimizeBox = false;
                    dlg.ClientSize = new Size(500, 130);
                    dlg.BackColor = Dm(SystemColors.Control, DarkBase);
                    if (_darkModeEnabled) { try { ApplyDarkTheme(dlg); } catch { } }
                    dlg.Font = new Font("Segoe UI", 9F);

                    tlp.Dock = DockStyle.Fill;
                    tlp.ColumnCount = 1;
                    tlp.RowCount = 2;
                    // The label row takes the remaining height and the button row is fixed at 46
                    // pixels.
                    tlp.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                    tlp.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
                    tlp.Padding = new Padding(10, 10, 10, 4);

                    lbl.Text = TranslateUiRuntimeText("What would you like to do with the fault codes?");
                    lbl.Dock = DockStyle.Fill;
                    lbl.TextAlign = ContentAlignment.MiddleLeft;
                    lbl.Font = new Font("Segoe UI", 9.5F);

                    flp.Dock = DockStyle.Fill;
                    flp.FlowDirection = FlowDirection.LeftToRight;
                    flp.WrapContents = false;
                    flp.Padding = new Padding(0, 4, 0, 0);

                    btnCancel.DialogResult = DialogResult.Cancel;
                    btnRescan.DialogResult = DialogResult.Retry;
                    btnClear.DialogResult = DialogResult.Yes;

                    flp.Controls.Add(btnClear);
                    flp.Controls.Add(btnRescan);
                    flp.Controls.Add(btnCancel);

                    tlp.Controls.Add(lbl, 0, 0);
                    tlp.Controls.Add(flp, 0, 1);
                    dlg.Controls.Add(tlp);
                    dlg.AcceptButton = btnClear;
                    dlg.CancelButton = btnCancel;

                    // Any result other than Yes or Retry, including closing the window, falls
                    // through with no action.
                    DialogResult result = dlg.ShowDialog(this);
                    if (result == DialogResult.Yes)
                    {
                        RunMainDiagnosticButtonAction("Delete Errors", delegate { ClearFaultCodesForCurrentSelection(); });
                    }
                    else if (result == DialogResult.Retry)
                    {
                        // Clearing runs before reading, so the re-read shows the state after the
                        // clear.
                        RunMainDiagnosticButtonAction("Delete + Re-scan", delegate
                        {
                            ClearFaultCodesForCurrentSelection();
                            ReadFaultResults();
                        });
                    }
                }
            }
            catch (Exception ex) { AppendLog("Clear dialog error: " + ex.Message); }
        }

        private void ClearFaultCodesForCurrentSelection()
        {
            ShowDemoLocked("Clear Faults");
        }

        /// <summary>
        /// Makes the given vehicle and unit current and reads its fault codes into the fault grid.
        /// The combo is matched by id ignoring case; if no item matches, the combo selection stays
        /// unchanged, but the fields are still set to the passed target.
        /// </summary>
        private void ReadFaultResultsForSingleAllObd2Target(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            try
            {
                if (vehicle == null || ecu == null) return;
                if (_ecuCombo != null)
                {
                    for (int i = 0; i < _ecuCombo.Items.Count; i++)
                    {
                        EcuCatalogItem item = _ecuCombo.Items[i] as EcuCatalogItem;
                        if (item != null && string.Equals(item.id, ecu.id, StringComparison.OrdinalIgnoreCase))
                        {
                            _ecuCombo.SelectedIndex = i;
                            break;
                        }
                    }
                }
                // Both fields are assigned before SelectCurrentEcu and ReadFaultResults run, so
                // those calls see the requested target.
                _currentCatalogEcu = ecu;
                _currentVehicle = vehicle;
                SelectCurrentEcu();
                ConfigureFaultResultsGridColumns();
                _faultResultsGrid.Rows.Clear();
                ShowMiddleView("faults");
                if (_faultStatusLabel != null) _faultStatusLabel.Text = "Reading: " + DisplayEcuName(ecu);
                ReadFaultResults();
            }
            catch (Exception ex) { AppendLog("Rescan fault read error: " + ex.Message); }
        }

        private void RestoreAllObd2EcuScanPage()
        {
            // Restores the top ECU list AND the middle ECU window to the safe
            // ALL OBD2 ECUs list state. No ECU identification/read command is sent here.
            try
            {
                if (_ecuCombo != null)
                {
                    // Chooses which combo item to select. An all-pin item wins only if the current
                    // selection is all-pin; otherwise the first ALL OBD2 item is used, then the
                    // first all-pin item. With ALL OBD2 at index 3 and all-pin at 5 and no all-pin
                    // selection, index 3 is chosen; if neither exists, the selection is left
                    // alone.
                    bool restoreAllPinList = IsAllPinSelection();
                    int itemIndex = -1;
                    int preferredAllPinIndex = -1;
                    int preferredAllObd2Index = -1;
                    for (int i = 0; i < _ecuCombo.Items.Count; i++)
                    {
                        EcuCatalogItem item = _ecuCombo.Items[i] as EcuCatalogItem;
                        if (item == null) continue;
                        if (IsAllObd2Ecu(item) && preferredAllObd2Index < 0) preferredAllObd2Index = i;
                        if (IsAllPinEcu(item) && preferredAllPinIndex < 0) preferredAllPinIndex = i;
                    }
                    if (restoreAllPinList && preferredAllPinIndex >= 0) itemIndex = preferredAllPinIndex;
                    else if (preferredAllObd2Index >= 0) itemIndex = preferredAllObd2Index;
                    else if (preferredAllPinIndex >= 0) itemIndex = preferredAllPinIndex;
                    if (itemIndex >= 0) _ecuCombo.SelectedIndex = itemIndex;
                    // SelectedItem can be null or a non-catalog item, which leaves the current
                    // unit null.
                    _currentCatalogEcu = _ecuCombo.SelectedItem as EcuCatalogItem;
                }

                ConfigureFaultResultsGridColumns();
                _faultResultsGrid.Rows.Clear();
                // Adds one row per scan target; rows with a null vehicle or unit are skipped. A
                // target counts as detected when its key was recorded in the detected set.
                foreach (Tuple<VehicleItem, EcuCatalogItem> target in GetAllObd2ScanTargets())
                {
                    if (target == null || target.Item1 == null || target.Item2 == null) continue;
                    bool detected = _allObd2DetectedTargetKeys.Contains(AllObd2TargetKey(target.Item1, target.Item2));
                    EcuDefinition def;
                    string defPath;
                    // The address defaults to 0x10 when the definition cannot be loaded or has no
                    // slow-init value; ParseUInt gets the same fallback. The cell shows it as two
                    // hex digits, e.g. "0x10".
                    uint slowInitAddress = 0x10;
                    if (TryLoadDefinitionForTarget(target.Item1, target.Item2, out def, out defPath) && def.j2534 != null && def.j2534.slowInitAddress != null)
                    {
                        slowInitAddress = ParseUInt(def.j2534.slowInitAddress, 0x10);
                    }
                    string groupTitle = AllObd2GroupTitle(target.Item1, target.Item2);
                    // The cells are status, address, group title and the literal "Rescan" text, in
                    // column order.
                    int rowIndex = _faultResultsGrid.Rows.Add(detected ? "Detected" : "No reply", "0x" + slowInitAddress.ToString("X2"), groupTitle, "Rescan");
                    if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count)
                    {
                        // The row tag keeps the vehicle, unit and definition path (empty if
                        // unknown), so the row carries its own target.
                        _faultResultsGrid.Rows[rowIndex].Tag = Tuple.Create<VehicleItem, EcuCatalogItem, string>(target.Item1, target.Item2, defPath ?? string.Empty);
                        if (!detected)
                        {
                            _faultResultsGrid.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.Gray;
                        }
                    }
                }
                if (_faultStatusLabel != null) _faultStatusLabel.Text = "ALL OBD2 ECUs selected";
                _faultResultsGrid.Tag = "allObd2Scan";
                AppendLog("ALL OBD2 ECU list restored.");
            }
            catch (Exception ex) { AppendLog("RestoreAllObd2EcuScanPage error: " + ex.Message); }
        }

        /// <summary>
        /// Clears every result grid. It then rebuilds the ALL OBD2 list when an all-scan selection
        /// is active or any target was detected, and shows the empty fault placeholder otherwise.
        /// It always ends on the faults view.
        /// </summary>
        private void ClearAllResultsAndReturnToParams()
        {
            try
            {
                if (_paramGrid != null) _paramGrid.Rows.Clear();
                if (_actuatorGrid != null) _actuatorGrid.Rows.Clear();
                if (_cycleGrid != null) _cycleGrid.Rows.Clear();
                if (_programmingGrid != null) _programmingGrid.Rows.Clear();
                if (_procedureGrid != null) _procedureGrid.Rows.Clear();
                if (IsAllScanSelection() || _allObd2DetectedTargetKeys.Count > 0)
                {
                    RestoreAllObd2EcuScanPage();
                }
                else
                {
                    ClearFaultResultsPlaceholder();
                }
                ShowMiddleView("faults");
                SetStatus("Results cleared.");
                AppendLog("Clear Results: all results cleared, returned to ECU page.");
            }
            catch (Exception ex) { AppendLog("Clear Results error: " + ex.Message); }
        }

        /// <summary>
        /// Checks grids in a fixed order (parameters, actuators, cycles, programming) and clears
        /// only the first visible one. If none is visible, the fault grid placeholder is reset.
        /// </summary>
        private void ClearCurrentMiddleWindowOnly()
        {
            if (_paramGrid != null && _paramGrid.Visible)
            {
                _paramGrid.Rows.Clear();
                SetStatus("Parameter results cleared.");
                AppendLog("Clear Results: parameter window cleared only.");
                return;
            }
            if (_actuatorGrid != null && _actuatorGrid.Visible)
            {
                _actuatorGrid.Rows.Clear();
                SetStatus("Actuator window cleared.");
                AppendLog("Clear Results: actuator window cleared only.");
                return;
            }
            if (_cycleGrid != null && _cycleGrid.Visible)
            {
                _cycleGrid.Rows.Clear();
                SetStatus("Cycle window cleared.");
                AppendLog("Clear Results: cycle window cleared only.");
                return;
            }
            if (_programmingGrid != null && _programmingGrid.Visible)
            {
                _programmingGrid.Rows.Clear();
                SetStatus("Programming/Coding window cleared.");
                AppendLog("Clear Results: programming/coding window cleared only.");
                return;
            }
            ClearFaultResultsPlaceholder();
            SetStatus("Results window cleared.");
            AppendLog("Clear Results: visible window cleared only.");
        }

        /// <summary>
        /// Decides whether fault memory in the unit is cleared as well as the window. Without
        /// access nothing is sent. In simulation with access the clear runs without a prompt. In
        /// live mode, connected and unlocked, the user is asked, and Cancel is the default button.
        /// For example, live, connected, unlocked, answer No: clearEcuMemory is false and only the
        /// window is cleared.
        /// </summary>
        private void HandleReadFaultsClearResults()
        {
            ShowMiddleView("faults");

            bool allowed = HasFaultDefinitionAccessForCurrentSelection();
            // canTalkToEcu and the simulation case of clearEcuMemory are mutually exclusive,
            // because one needs simulation off and the other needs it on.
            bool canTalkToEcu = allowed && !IsSimulationMode() && _ecuConnected && _catalogueUnlocked;
            bool clearEcuMemory = allowed && IsSimulationMode();
            if (!allowed)
            {
                AppendLog("Clear fault memory blocked by license: " + CurrentSelectedModelNameForLicense());
                SetStatus(TextFaultDefinitionsLockedForModel());
            }
            if (canTalkToEcu)
            {
                DialogResult ask = MessageBox.Show(
                    this,
                    "You are on Read Faults.\r\n\r\nDo you also want to clear the fault memory inside the connected ECU?\r\n\r\nYES = clear ECU fault memory and clear this window.\r\nNO = only clear the displayed results window.\r\nCANCEL = do nothing.",
                    "Clear ECU Fault Memory",
                    MessageBoxButtons.YesNoCancel,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button3);

                if (ask == DialogResult.Cancel)
                {
                    SetStatus("Clear Results cancelled.");
                    AppendLog("Clear Results cancelled on Read Faults page.");
                    return;
                }
                // Yes sets the flag; No leaves it false, giving a window-only clear.
                clearEcuMemory = ask == DialogResult.Yes;
            }

            string ecuResult = string.Empty;
            if (clearEcuMemory)
            {
                ecuResult = ClearEcuFaultMemoryFromReadFaultsPage();
            }
            else if (IsSimulationMode())
            {
                AppendLog("Clear Faults on Read Faults: simulation clear executed; no real ECU command transmitted.");
            }
            else if (!_ecuConnected || !_catalogueUnlocked)
            {
                AppendLog("Clear Results on Read Faults: window only; ECU is not connected/unlocked so ECU fault memory was not cleared.");
            }
            else
            {
                AppendLog("Clear Results on Read Faults: user selected window-only clear; ECU fault memory was not cleared.");
            }

            // Always finish with the Read Faults window visible.
            // This avoids returning to ECU/Params tabs and matches the expected workflow.
            ClearFaultResultsPlaceholder();
            // Definition fault rows are reloaded into the cleared grid only while connected and
            // unlocked.
            if (_ecuConnected && _catalogueUnlocked)
            {
                LoadDefinitionFaultRows();
            }

            // Status text priority: the licence message first, then the unit result when a clear
            // ran and returned text, then the plain message.
            if (!allowed)
            {
                SetStatus(TextFaultDefinitionsLockedForModel() + ". Fault results window cleared only.");
            }
            else if (clearEcuMemory && !string.IsNullOrWhiteSpace(ecuResult))
            {
                SetStatus(ecuResult + " Fault results window cleared.");
            }
            else
            {
                SetStatus("Fault results window cleared.");
            }
        }

        /// <summary>
        /// Returns the status text for the caller. Without access it returns the lock message. In
        /// live mode without forward-all it routes the request and reports based on whether the
        /// bridge is running. Otherwise it serializes a payload to the backend and maps the reply
        /// flags to status.
        /// </summary>
        private string ClearEcuFaultMemoryFromReadFaultsPage()
        {
            if (!HasFaultDefinitionAccessForCurrentSelection())
            {
                AppendLog("Clear ECU fault memory blocked by license: " + CurrentSelectedModelNameForLicense());
                return TextFaultDefinitionsLockedForModel();
            }
            if (!IsSimulationMode() && !IsBackendForwardAllExecutionsEnabled())
            {
                TryRouteDiagnosticReadViaBackendForward("clear-fault-memory", "Clear Results");
                if (!IsWsdc32BridgeRunning())
                {
                    return TextLiveForwardRequiredDetail("Clear Results");
                }
                return "Clear Results routed to live vehicle communication. Follow the diagnostic flow for live vehicle communication.";
            }
            Dictionary<string, object> payload = new Dictionary<string, object>();
            payload["action"] = "clear-fault-memory";
            payload["source"] = "Clear Results / Read Faults";
            // Names come from the loaded definition first, then from the current vehicle or unit,
            // else empty.
            payload["vehicle"] = _currentDefinition != null ? _currentDefinition.vehicle : _currentVehicle != null ? _currentVehicle.name : string.Empty;
            payload["ecu"] = _currentDefinition != null ? _currentDefinition.ecu : _currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : string.Empty;
            payload["definitionPath"] = _currentDefinitionPath ?? string.Empty;
            // Plan fields are copied into the payload only when a verified clear plan exists;
            // clearHex and startHex both carry the start bytes.
            SafeFunctionPlan plan = FindVerifiedFaultMemoryClearPlan();
            if (plan != null)
            {
                payload["name"] = plan.Name ?? "Clear fault memory";
                payload["mode"] = plan.Mode ?? string.Empty;
                payload["clearHex"] = plan.StartHex ?? string.Empty;
                payload["startHex"] = plan.StartHex ?? string.Empty;
                payload["stopHex"] = plan.StopHex ?? string.Empty;
                payload["commandType"] = plan.CommandType ?? string.Empty;
                payload["payloadHex"] = plan.PayloadHex ?? string.Empty;
                // A blank trailer in the plan is sent as "03".
                payload["trailer"] = string.IsNullOrWhiteSpace(plan.TrailerHex) ? "03" : plan.TrailerHex;
                payload["sequence"] = plan.Sequence ?? string.Empty;
                payload["timeoutMs"] = plan.TimeoutMs;
            }
            else
            {
                payload["name"] = "Clear fault memory";
                // Without a verified plan, no hex fields are sent and the mode names the
                // live-forward requirement.
                payload["mode"] = "backend-live-forward-required";
            }
            string json = Backend.ClearFaultMemory(_json.Serialize(payload));
            AppendLog("Clear ECU fault memory result: " + json);
            AppendReadProbeExecutionTrace("Clear Results", json);
            bool ok = JsonOk(json);
            bool sent = JsonBool(json, "commandSent");
            bool noTx = JsonBool(json, "noTx");
            bool simulation = JsonBool(json, "simulation");
            bool responseSeen = JsonBool(json, "ecuResponseSeen");
            string message = JsonString(json, "message");
            // An empty message is replaced by a generic completed or failed text chosen from the
            // ok flag.
            if (string.IsNullOrWhiteSpace(message)) message = ok ? "ECU fault-memory clear completed." : "ECU fault-memory clear failed.";
            string result = message;
            // Branch order matters: a sent command outranks noTx, and ok without either flag is
            // reported as a completed function. Any non-ok reply is shown as failed in red.
            if (ok && sent)
            {
                // A seen response is reported over a mere sent command, both in green.
                SetActionStatus(responseSeen ? TextEcuResponseSeenShort() : TextCommandSentShort(), Color.ForestGreen);
                result = "ECU fault-memory clear command sent. " + message;
                SetStatus(result);
            }
            else if (ok && noTx)
            {
                // With noTx, simulation is shown in purple and a backend requirement in orange.
                SetActionStatus(simulation ? TextSimulationShort() : TextBackendRequiredShort(), simulation ? Color.DarkOrchid : Color.DarkOrange);
                result = message;
                SetStatus(result);
            }
            else if (ok)
            {
                SetActionStatus(TextSafeFunctionCompletedShort(), Color.ForestGreen);
                result = message;
                SetStatus(result);
            }
            else
            {
                SetActionStatus(TextSafeFunctionFailedShort(), Color.Firebrick);
                result = message;
                SetStatus(result);
            }
            return result;
        }

        /// <summary>
        /// Searches cycles first, then actuators, for an entry whose name or comment matches a
        /// fault-memory clear. The first matching plan with a verified command is returned. When
        /// none is verified the result is null.
        /// </summary>
        private SafeFunctionPlan FindVerifiedFaultMemoryClearPlan()
        {
            if (_currentDefinition == null) return null;
            SafeFunctionPlan blocked = null;
            if (_currentDefinition.cycles != null)
            {
                foreach (CycleDef c in _currentDefinition.cycles)
                {
                    if (!LooksLikeFaultMemoryClear(c != null ? c.name : string.Empty, c != null ? BuildCycleComment(c) : string.Empty)) continue;
                    SafeFunctionPlan p = BuildSafeFunctionPlan(c);
                    if (p != null && p.HasVerifiedCommand) return p;
                    if (blocked == null) blocked = p;
                }
            }
            if (_currentDefinition.actuators != null)
            {
                foreach (ActuatorDef a in _currentDefinition.actuators)
                {
                    if (!LooksLikeFaultMemoryClear(a != null ? a.name : string.Empty, a != null ? BuildActuatorComment(a) : string.Empty)) continue;
                    SafeFunctionPlan p = BuildSafeFunctionPlan(a);
                    if (p != null && p.HasVerifiedCommand) return p;
                    if (blocked == null) blocked = p;
                }
            }
            return blocked != null && blocked.HasVerifiedCommand ? blocked : null;
        }

        /// <summary>
        /// Joins name and detail, cleans and lowercases them, then looks for any listed phrase as a
        /// substring; English and Italian wordings are both listed. For example, a name containing
        /// "Clear DTC" becomes "clear dtc" and matches. Empty text never matches.
        /// </summary>
        private static bool LooksLikeFaultMemoryClear(string name, string detail)
        {
            string text = CleanText((name ?? string.Empty) + " " + (detail ?? string.Empty)).ToLowerInvariant();
            if (text.Length == 0) return false;
            return ContainsAny(text, new string[] {
                "fault memory clear", "clear fault", "clear dtc", "erase fault", "erase dtc", "error cancelling", "errors cancelling", "memory errors cancelling",
                "error memory cancelling", "cancelling and reading", "cancellazione", "cancellare", "cancella errori", "delete fault", "delete error", "reset fault memory"
            });
        }

        /// <summary>
        /// Picks the data root from the brand of the current vehicle, or else of the model combo
        /// selection. With no brand key it uses the default brand root.
        /// </summary>
        private string LocateDataDir()
        {
            VehicleItem rootHint = _currentVehicle ?? (_modelCombo != null ? _modelCombo.SelectedItem as VehicleItem : null);
            if (rootHint != null && !string.IsNullOrWhiteSpace(rootHint.brandKey))
            {
                return BrandContext.GetBrandDataRoot(rootHint.brandKey);
            }
            return BrandContext.GetBrandDataRoot();
        }

        /// <summary>
        /// Resolves a definition file against its own data root, then the form's data directory,
        /// then the brand root. Forward slashes in the stored file name are turned into the
        /// platform separator, so "ecus/x.json" joins as ecus\x.json on Windows. A missing file
        /// name yields an empty string.
        /// </summary>
        private string DefinitionPathForIndex(EcuDefIndexItem def)
        {
            if (def == null || string.IsNullOrWhiteSpace(def.file)) return string.Empty;
            string root = !string.IsNullOrWhiteSpace(def.dataRoot) ? def.dataRoot : _dataDir;
            if (string.IsNullOrWhiteSpace(root)) root = LocateDataDir();
            return Path.Combine(root, def.file.Replace('/', Path.DirectorySeparatorChar));
        }

        private static void EnableGridDoubleBuffering(Control root)
        {
            if (root == null) return;
            DataGridView grid = root as DataGridView;
            if (grid != null)
            {
                try
                {
                    // DoubleBuffered is not public on DataGridView, so it is set through
                    // reflection. A failure leaves that grid unchanged, and the walk still
                    // recurses into all children.
                    typeof(DataGridView).InvokeMember("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.SetProperty, null, grid, new object[] { true });
                }
                catch { }
            }
            foreach (Control child in root.Controls) EnableGridDoubleBuffering(child);
        }

        /// <summary>
        /// Only unit definitions use the cache. The key combines path, UI language and last-write
        /// ticks, so editing the file or switching language gives a new key. Each hit deserializes
        /// the cached text again, producing a fresh object graph. Any exception falls back to the
        /// uncached path, which reads the file again.
        /// </summary>
        private T DeserializeDataFile<T>(string path)
        {
            if (typeof(T) == typeof(EcuDefinition))
            {
                try
                {
                    string cacheKey = path + "|" + SelectedUiLanguage() + "|" + File.GetLastWriteTimeUtc(path).Ticks.ToString();
                    string normalizedCached;
                    if (_normalizedDefinitionJsonCache.TryGetValue(cacheKey, out normalizedCached))
                    {
                        return _json.Deserialize<T>(normalizedCached);
                    }
                    string raw = NormalizeDataJsonValueNulls(File.ReadAllText(path));
                    string normalized = NormalizeSdxNetLocalizedTextMapsForDisplay(raw);
                    // At 16 entries the whole cache is dropped before adding, so it never holds
                    // more than 16.
                    if (_normalizedDefinitionJsonCache.Count >= 16)
                    {
                        _normalizedDefinitionJsonCache.Clear();
                    }
                    _normalizedDefinitionJsonCache[cacheKey] = normalized;
                    return _json.Deserialize<T>(normalized);
                }
                catch
                {
                }
            }
            return DeserializeDataJson<T>(File.ReadAllText(path));
        }

        /// <summary>
        /// Shared by the cached and uncached paths. Null values are normalized for every type;
        /// language maps are resolved only for unit definitions.
        /// </summary>
        private T DeserializeDataJson<T>(string json)
        {
            string normalized = NormalizeDataJsonValueNulls(json);
            if (typeof(T) == typeof(EcuDefinition))
            {
                normalized = NormalizeSdxNetLocalizedTextMapsForDisplay(normalized);
            }
            return _json.Deserialize<T>(normalized);
        }

        /// <summary>
        /// Parses into the serializer's generic Dictionary and object[] graph. Text that fails to
        /// parse is returned unchanged. The JSON is re-serialized only when at least one map was
        /// replaced, otherwise the original string is kept.
        /// </summary>
        private string NormalizeSdxNetLocalizedTextMapsForDisplay(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return json;
            object root;
            try { root = _json.DeserializeObject(json); }
            catch { return json; }

            bool changed = false;
            ResolveLocalizedTextNode(root, null, ref changed);
            if (!changed) return json;
            return _json.Serialize(root);
        }

        /// <summary>
        /// Walks the graph recursively. A "name" or "description" key (any case) whose value is a
        /// language map gets that value replaced with one string; every other value is descended
        /// into. Keys are copied to a list first because values are reassigned while iterating. For
        /// example, {"name":{"en":"Pump","it":"Pompa"}} with Italiano selected becomes
        /// "name":"Pompa".
        /// </summary>
        private void ResolveLocalizedTextNode(object node, Dictionary<string, object> parent, ref bool changed)
        {
            Dictionary<string, object> dict = node as Dictionary<string, object>;
            if (dict != null)
            {
                foreach (string key in dict.Keys.ToList())
                {
                    object value = dict[key];
                    Dictionary<string, object> valueMap = value as Dictionary<string, object>;
                    if (string.Equals(key, "name", StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(key, "description", StringComparison.OrdinalIgnoreCase))
                    {
                        if (IsSdxNetLanguageMap(valueMap))
                        {
                            // The string id comes from the same object's rawTextRefs entry for
                            // this field, used only if no language has text.
                            dict[key] = ResolveSdxNetLanguageMap(valueMap, GetRawStringId(dict, key));
                            changed = true;
                            continue;
                        }
                    }
                    ResolveLocalizedTextNode(value, dict, ref changed);
                }
                return;
            }

            object[] items = node as object[];
            if (items != null)
            {
                foreach (object item in items) ResolveLocalizedTextNode(item, parent, ref changed);
            }
        }

        /// <summary>
        /// A map qualifies when it has at least one listed language key and every value is a string
        /// or null. Extra string keys are allowed, but {"en":"X","n":5} is rejected because 5 is
        /// not a string.
        /// </summary>
        private static bool IsSdxNetLanguageMap(Dictionary<string, object> map)
        {
            if (map == null || map.Count == 0) return false;
            if (!(new[] { "de", "en", "es", "fr", "it", "zh", "da", "ja" }).Any(delegate(string k) { return map.ContainsKey(k); })) return false;
            foreach (object value in map.Values)
            {
                if (value != null && !(value is string)) return false;
            }
            return true;
        }

        /// <summary>
        /// Tries the selected language, then en, it, de, fr, es, da, zh, with duplicates removed so
        /// the first position wins. "ja" is tried only when it is the selected language. If all of
        /// these are blank or unresolved, any other value is used in map order. Otherwise a marker
        /// with the raw id, or "?" without one, is returned. For example, with ja selected and
        /// {"ja":"","en":"Pump"}, ja is blank, so "Pump" is returned.
        /// </summary>
        private string ResolveSdxNetLanguageMap(Dictionary<string, object> map, string stringId)
        {
            string selected = SelectedSdxNetLanguageCode();
            List<string> keys = new List<string>();
            if (!string.IsNullOrWhiteSpace(selected)) keys.Add(selected);
            keys.Add("en");
            keys.Add("it");
            keys.AddRange(new[] { "de", "fr", "es", "da", "zh" });
            foreach (string key in keys.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string candidate = CleanSdxNetDisplayCandidate(GetMapString(map, key));
                if (!string.IsNullOrWhiteSpace(candidate)) return candidate;
            }
            foreach (KeyValuePair<string, object> kv in map)
            {
                string candidate = CleanSdxNetDisplayCandidate(Convert.ToString(kv.Value));
                if (!string.IsNullOrWhiteSpace(candidate)) return candidate;
            }
            return string.IsNullOrWhiteSpace(stringId) ? "MDB_STRING_ID:?" : "MDB_STRING_ID:" + stringId;
        }

        /// <summary>
        /// Maps the UI language name to a map key; both the native and English names give ja, and
        /// any unknown name falls back to en.
        /// </summary>
        private string SelectedSdxNetLanguageCode()
        {
            string selected = SelectedUiLanguage();
            switch (selected)
            {
                case "Italiano": return "it";
                case "Français": return "fr";
                case "Español": return "es";
                case "Deutsch": return "de";
                case "English": return "en";
                case "Dansk": return "da";
                case "日本語": return "ja";
                case "Japanese": return "ja";
                default: return "en";
            }
        }

        private static string GetMapString(Dictionary<string, object> map, string key)
        {
            if (map == null || string.IsNullOrWhiteSpace(key)) return string.Empty;
            object value;
            if (!map.TryGetValue(key, out value)) return string.Empty;
            return Convert.ToString(value);
        }

        /// <summary>
        /// Blank values and unresolved tokens both become empty, so the caller moves on to the next
        /// language.
        /// </summary>
        private static string CleanSdxNetDisplayCandidate(string value)
        {
            string cleaned = CleanText(value);
            if (string.IsNullOrWhiteSpace(cleaned)) return string.Empty;
            if (LooksLikeUnresolvedSdxNetToken(cleaned)) return string.Empty;
            return cleaned;
        }

        /// <summary>
        /// A value starting with '|' and containing a later '|', such as "|X|", counts as
        /// unresolved; a lone "|" is too short and does not.
        /// </summary>
        private static bool LooksLikeUnresolvedSdxNetToken(string text)
        {
            string cleaned = CleanText(text);
            if (cleaned.Length < 2 || cleaned[0] != '|') return false;
            int second = cleaned.IndexOf('|', 1);
            return second >= 0;
        }

        /// <summary>
        /// Reads parent["rawTextRefs"][fieldName] and returns an empty string if any level is
        /// missing or not a map.
        /// </summary>
        private static string GetRawStringId(Dictionary<string, object> parent, string fieldName)
        {
            if (parent == null || string.IsNullOrWhiteSpace(fieldName)) return string.Empty;
            object raw;
            if (!parent.TryGetValue("rawTextRefs", out raw)) return string.Empty;
            Dictionary<string, object> refs = raw as Dictionary<string, object>;
            if (refs == null) return string.Empty;
            object id;
            if (!refs.TryGetValue(fieldName, out id)) return string.Empty;
            return Convert.ToString(id);
        }
    }
}
