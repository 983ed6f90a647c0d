/*
 * Builds the main window's ALL-ECU views: simulated fault lists, a VIN-driven model pick, per-ECU
 * rescans and a merged parameter list. Simulated faults are gathered from the loaded definition or
 * from every ALL-scan target, de-duplicated, then written into the fault grid. When ALL scan is
 * selected, each ECU's rows sit under a bold group row. Rows that belong to a target are recorded
 * in `_allObd2RowTargets` or in their own `Tag`, so a later click can restore that vehicle, ECU
 * and definition path or start a rescan. VIN detection reads or asks for a VIN, matches a
 * catalogue model, moves it to the top of the model list and selects it, then refills the ECU
 * list.
 */
using ElvaVan.Forms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Collects the simulated fault choices the user can pick from, either from every ALL-scan
        /// target or from the currently loaded definition only. Each choice is de-duplicated per
        /// vehicle and ECU, and the list is sorted by ECU display name, then by fault code.
        /// </summary>
        private List<SimulationFaultChoice> BuildSimulationFaultChoices()
        {
            var choices = new List<SimulationFaultChoice>();

            // If enumeration or loading throws, the choices gathered before the exception are
            // still de-duplicated and returned.
            try
            {
                if (IsAllScanSelection())
                {
                    foreach (var target in GetAllObd2MainDiagnosticTargets())
                    {
                        EcuDefinition def;
                        string path;

                        // Targets whose definition cannot be loaded are skipped, so one missing
                        // file does not stop the other ECUs from adding choices.
                        if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out def, out path))
                            continue;

                        // Prefers the `faults` list when it has entries and falls back to
                        // `faultcodes`, then to an empty list, so a definition that uses either
                        // field still yields choices.
                        var faults =
                            def.faults != null && def.faults.Count > 0
                                ? def.faults
                                : def.faultcodes ?? new List<FaultDef>();

                        foreach (var fault in VisibleFaultDefinitions(faults).Where(x => x != null))
                        {
                            choices.Add(new SimulationFaultChoice
                            {
                                Vehicle = target.Item1,
                                Ecu = target.Item2,
                                DefinitionPath = path,
                                Fault = fault
                            });
                        }
                    }
                }
                else
                {
                    // Uses the same faults-then-faultcodes preference as the ALL branch, and gives
                    // an empty list when no definition is loaded at all.
                    var currentFaults =
                        _currentDefinition != null && _currentDefinition.faults != null && _currentDefinition.faults.Count > 0
                            ? _currentDefinition.faults
                            : _currentDefinition == null
                                ? new List<FaultDef>()
                                : _currentDefinition.faultcodes ?? new List<FaultDef>();

                    foreach (var fault in VisibleFaultDefinitions(currentFaults).Where(x => x != null))
                    {
                        choices.Add(new SimulationFaultChoice
                        {
                            Vehicle = _currentVehicle,
                            Ecu = _currentCatalogEcu,
                            DefinitionPath = _currentDefinitionPath,
                            Fault = fault
                        });
                    }
                }
            }
            catch
            {
            }

            var list = new List<SimulationFaultChoice>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var c in choices)
            {
                if (c == null || c.Fault == null)
                    continue;

                // The identity of a fault is its code, else its id, else its address, in that
                // order.
                string code = FormatValue(c.Fault.code ?? c.Fault.id ?? c.Fault.address);
                string desc = FaultDescriptionForLanguage(c.Fault);

                string key = code;

                // A fault with no code, id or address is keyed by its normalized description
                // instead, so two such faults with the same text count as one.
                if (string.IsNullOrWhiteSpace(key))
                    key = Normalize(desc);

                // The key adds vehicle name, ECU id and ECU name in front of the fault key, so the
                // same code on two ECUs stays separate. For example, code P0100 listed twice for
                // one ECU gives the same key, and only the first entry is kept.
                string uniqueKey =
                    (c.Vehicle != null ? c.Vehicle.name : string.Empty) +
                    "|" +
                    (c.Ecu != null ? c.Ecu.id + "|" + c.Ecu.name : string.Empty) +
                    "|" +
                    key;

                // `HashSet.Add` returns false for a key already seen, case-insensitively, so later
                // duplicates are dropped and the first one wins.
                if (!seen.Add(uniqueKey))
                    continue;

                list.Add(c);
            }

            return list
                .OrderBy(x => x.Ecu != null ? DisplayEcuName(x.Ecu) : string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(x => FormatValue(x.Fault != null ? x.Fault.code ?? x.Fault.id ?? x.Fault.address : string.Empty), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Replaces the fault grid contents with the chosen simulated faults, one row per fault. In
        /// ALL-scan mode it also adds a group row per vehicle and ECU, and maps each fault row to
        /// its target. An empty or null selection clears the grid and the simulation flag instead.
        /// </summary>
        private void ApplySimulationFaultChoices(List<SimulationFaultChoice> selected)
        {
            ConfigureFaultResultsGridColumns();
            ApplyReadFaultOnlyDemoMode();
            _faultResultsGrid.Rows.Clear();
            // Old row-to-target entries refer to rows that were just removed, so the map is
            // emptied along with the grid.
            _allObd2RowTargets.Clear();

            if (selected == null || selected.Count == 0)
            {
                _simulationFaultsLoadedIntoMainDiagnostics = false;

                if (_faultStatusLabel != null)
                    _faultStatusLabel.Text = "Simulation faults cleared";

                SetStatus("Simulation faults cleared. Select ALL or choose specific faults in the Faults window before using Read Faults in Simulation.");
                return;
            }

            _simulationFaultsLoadedIntoMainDiagnostics = true;

            // Groups by vehicle name and ECU name, so faults of one ECU end up together under a
            // single group row. The order stays the order of the input, which
            // `BuildSimulationFaultChoices` has already sorted by ECU.
            var groups = selected.GroupBy(x =>
                (x.Vehicle != null ? x.Vehicle.name : string.Empty) +
                "|" +
                (x.Ecu != null ? x.Ecu.name : string.Empty));

            int count = 0;

            foreach (var group in groups)
            {
                var first = group.First();

                // Group rows are only added in ALL-scan mode; for a single ECU the fault rows go
                // into the grid directly.
                if (IsAllScanSelection())
                    AddAllObd2GroupRow(_faultResultsGrid, first.Vehicle, first.Ecu, "Simulated Faults");

                foreach (var item in group)
                {
                    string code = FormatValue(item.Fault.code ?? item.Fault.id ?? item.Fault.address);
                    string description = FaultDescriptionForLanguage(item.Fault);

                    // Fills the four fault-grid columns in order: status text, code, description,
                    // and the help action text for the fault.
                    int rowIndex = _faultResultsGrid.Rows.Add(
                        TextFaultCurrent(),
                        code,
                        description,
                        FaultHelpActionText(item.Fault));

                    if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count)
                    {
                        var r = _faultResultsGrid.Rows[rowIndex];
                        // The fault row's `Tag` holds the `FaultDef` rather than a target tuple,
                        // so `HandleAllObd2FaultGridRescanClick` ignores clicks on fault rows and
                        // only reacts to group rows.
                        r.Tag = item.Fault;
                        if (IsAllScanSelection())
                            _allObd2RowTargets[r] = Tuple.Create(item.Vehicle, item.Ecu, item.DefinitionPath ?? string.Empty);
                    }

                    count++;
                }
            }

            ShowMiddleView("faults");

            if (_faultStatusLabel != null)
                _faultStatusLabel.Text = count + " simulated fault(s) selected";

            AppendLog("Simulation faults selected: " + count);
            SetStatus("Simulation faults applied: " + count + " fault(s). Open Fault Finding to test guided cards.");
        }

        /// <summary>
        /// Fills the info grid with a summary of the ALL-ECU selection for the current model and
        /// sets the status text. When the model carries VIN applicability data and a VIN is set,
        /// the status reports the VIN-matched target count instead.
        /// </summary>
        private void ShowAllObd2Info()
        {
            if (_infoGrid == null)
                return;

            _infoGrid.Rows.Clear();

            // Plug mode is chosen when the ALL-pin selection is active; it changes the labels and,
            // below, which access test is used to count ECUs.
            bool plugMode = IsAllPinSelection();
            GetModelDiagnosticPinNumber(_currentVehicle);
            string label = plugMode ? "PIN A/B (A=VCI PIN / B=Vehicle PIN)" : "OBD2";
            string selection = plugMode ? label + " ALL ECUs" : "ALL OBD2 ECUs";

            var targets = GetAllObd2ScanTargets();

            AddInfoRow("vehicle", _currentVehicle != null ? _currentVehicle.name : "Selected " + label + " model");
            AddInfoRow("model_plug_type", label);
            AddInfoRow("ecu_selection", selection);
            AddInfoRow("ecu_count", targets.Count.ToString());
            AddInfoRow("connection", "ALL ECU scan mode - selected model only");
            AddInfoRow("definition", targets.Count + " ECU target(s) in selected model");

            if (_faultStatusLabel != null)
                _faultStatusLabel.Text = selection + " selected";

            string allVin = GetEffectiveVinForFiltering();
            // The VIN branch needs all three: a non-blank VIN, a selected vehicle, and
            // applicability data on that vehicle; otherwise the general status is shown.
            if (!String.IsNullOrWhiteSpace(allVin) && _currentVehicle != null && VehicleHasVinApplicabilityData(_currentVehicle))
            {
                // Counts the model's release ECUs that allow pin access in plug mode, or OBD2
                // access otherwise. This count is logged next to the scan-target count.
                int filtered = plugMode
                    ? EnumerateModelReleaseEcus(_currentVehicle).Count(t => EcuAccessIncludesPin(t.Item1, t.Item2))
                    : EnumerateModelReleaseEcus(_currentVehicle).Count(t => EcuAccessIncludesObd2(t.Item1, t.Item2));
                LogAllConnectVinFilterSummary(targets.Count, _currentVehicle, filtered);
                SetStatus("ALL connect: " + targets.Count + " ECU(s) matched VIN " + allVin + ". Connect ECU to scan matched ECUs.");
                return;
            }

            SetStatus(selection + " selected. Connect ECU to scan each ECU in the selected model.");
        }

        private void InsertAllObd2VehicleOption()
        {
        }

        /// <summary>
        /// Puts the VIN Detect entry at the top of the model list when the current brand supports
        /// it. It adds at most one such entry, and does nothing if no combo exists.
        /// </summary>
        private void InsertVinDetectModelOption()
        {
            if (_modelCombo == null)
                return;

            try
            {
                if (!JalvalixVinDetect.BrandSupportsVinDetect(BrandContext.Current != null ? BrandContext.Current.Key : string.Empty, _dataDir))
                    return;

                // Stops if an entry already counts as the detect option, so repeated calls, such
                // as after a re-sort, never add a second one.
                foreach (object ex in _modelCombo.Items)
                {
                    if (JalvalixVinDetect.IsDetectOption(ex as VehicleItem))
                        return;
                }

                _modelCombo.Items.Insert(0, JalvalixVinDetect.CreateDetectOption());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns a VIN usable for detection, or an empty string. It uses the VIN already entered
        /// when it is plausible; outside simulation it then tries one live read through backend
        /// forwarding.
        /// </summary>
        private string TryReadVinForVinDetect()
        {
            string vin = CurrentVinOrEmpty();
            if (JalvalixVinDetect.IsPlausibleVin(vin))
                return vin;

            try
            {
                // Simulation has no vehicle to read from, so it returns empty here and the caller
                // goes on to ask the user for the VIN.
                if (IsSimulationMode())
                    return string.Empty;

                // A forward-only backend connection is set up only when a real J2534 adapter is
                // selected for the bridge; the read below is attempted either way.
                if (HasRealJ2534SelectedForBridge())
                    ArmBackendForwardOnlyConnection("VIN_DETECT");

                // VIN detect must use backend forwarding, not the legacy WSDC32/Soap32 direct path.
                TryRouteDiagnosticReadViaBackendForward("vin-detect", "VIN Detect");
                // Copies any VIN found by the read into the VIN text box, so `CurrentVinOrEmpty`
                // picks it up on the next line.
                SyncDetectedVinToTextBox();

                vin = CurrentVinOrEmpty();
                if (JalvalixVinDetect.IsPlausibleVin(vin))
                {
                    AppendLog("VIN Detect read VIN from live vehicle communication: " + vin);
                    return vin;
                }
            }
            catch (Exception ex)
            {
                // A failed live read is only logged; the empty return lets the caller fall back to
                // manual entry.
                AppendLog("VIN Detect live read warning: " + ex.Message);
            }

            return string.Empty;
        }

        /// <summary>
        /// Handles choosing the VIN Detect entry. It gets a VIN by reading the vehicle or asking
        /// the user, then matches it to a catalogue model. The model list is re-sorted with that
        /// model first and selected, and the ECU list is refilled and sorted for the VIN. Each
        /// failure clears the model and ECU selection with its own reason tag.
        /// </summary>
        private void HandleVinDetectModelSelection()
        {
            try
            {
                string vin = TryReadVinForVinDetect();
                // The dialog is only shown when no plausible VIN was read; pressing cancel in it
                // clears the selection and ends here.
                if (!JalvalixVinDetect.IsPlausibleVin(vin) &&
                    !ShowAnswerContinueCancelDialog(
                        "VIN Detect",
                        "Enter 17-character VIN to detect model (A-HJ-NPR-Z0-9):",
                        "VIN",
                        out vin))
                {
                    ClearModelEcuSelection("vin-detect-cancel");
                    return;
                }

                // Checks the typed VIN again, since the dialog itself does not enforce the
                // 17-character format.
                if (!JalvalixVinDetect.IsPlausibleVin(vin))
                {
                    ShowGuidedOkDialog("VIN Detect", "Invalid VIN. Enter exactly 17 valid characters.");
                    ClearModelEcuSelection("vin-detect-invalid");
                    return;
                }

                JalvalixVinMatchResult match = JalvalixVinDetect.MatchVehicle(
                    BrandContext.Current != null ? BrandContext.Current.Key : string.Empty,
                    _dataDir,
                    _vehicles,
                    vin);

                // The VIN is written to the text box and the detection refreshed before the match
                // result is checked, so the entered VIN stays even when no model matches.
                SetVinTextBoxValue(vin, true);
                RefreshVinFromDetection();

                if (!match.Success || String.IsNullOrWhiteSpace(match.MatchedModelId))
                {
                    ShowGuidedOkDialog("VIN Detect", match.Message ?? "No model matched.");
                    ClearModelEcuSelection("vin-detect-no-match");
                    return;
                }

                VehicleItem target = null;
                // Finds the catalogue entry whose id equals the matched model id, ignoring case. A
                // match result that names a model outside `_vehicles` is handled as its own
                // failure below.
                foreach (VehicleItem v in _vehicles)
                {
                    if (v != null && String.Equals(v.id, match.MatchedModelId, StringComparison.OrdinalIgnoreCase))
                    {
                        target = v;
                        break;
                    }
                }

                if (target == null)
                {
                    ShowGuidedOkDialog("VIN Detect", match.Message ?? "Matched model not in catalogue.");
                    ClearModelEcuSelection("vin-detect-missing-model");
                    return;
                }

                // The flag is held true only while the combo is rebuilt and reselected; `finally`
                // resets it even if sorting throws.
                _loadingSelections = true;
                try
                {
                    // VIN Detect sorts the catalogue itself. Do not rely on stale/main sorting.
                    // Put the VIN-matched model at the top of the Model list, select it, and then
                    // let the ECU list use VIN data before allowing Connect ECU.
                    SortModelComboForDetectedVin(target);
                }
                finally
                {
                    _loadingSelections = false;
                }

                // The current vehicle is assigned after the sort, and the ECU combo is filled from
                // it, before the ECU list is re-sorted using the VIN.
                _currentVehicle = target;
                PopulateEcuCombo();
                TryResortEcuComboForVin();

                AppendLog("VIN Detect: " + (match.Message ?? vin));
                SetStatus("VIN Detect matched model and sorted Models/ECUs by VIN data: " + (match.MatchedModelName ?? target.name));
            }
            catch (Exception ex)
            {
                AppendLog("VIN Detect error: " + ex.Message);
                ShowGuidedOkDialog("VIN Detect", "VIN Detect failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Moves the target model to the front of `_vehicles`, keeping the others in their previous
        /// order. It then rebuilds the model combo, with the detect entry first when supported, and
        /// selects the target. For example, [A, B, T] becomes [T, A, B], and the combo reads
        /// [detect, T, A, B] with `SelectedIndex` 1.
        /// </summary>
        private void SortModelComboForDetectedVin(VehicleItem target)
        {
            if (target == null || _modelCombo == null)
                return;

            try
            {
                List<VehicleItem> sorted = new List<VehicleItem>();
                sorted.Add(target);
                foreach (VehicleItem v in _vehicles)
                {
                    // Null entries and any other entry with the target's id are left out, so the
                    // target appears exactly once.
                    if (v != null && !String.Equals(v.id, target.id, StringComparison.OrdinalIgnoreCase))
                        sorted.Add(v);
                }

                // `_vehicles` is reordered in place, so the new order is kept beyond this method.
                _vehicles.Clear();
                _vehicles.AddRange(sorted);

                _modelCombo.BeginUpdate();
                try
                {
                    _modelCombo.Items.Clear();
                    // The detect entry has to be re-added after `Items.Clear`; because of it the
                    // target can sit at index 0 or 1, which is why the index is searched for
                    // below.
                    InsertVinDetectModelOption();
                    foreach (VehicleItem v in sorted)
                        _modelCombo.Items.Add(v);

                    for (int i = 0; i < _modelCombo.Items.Count; i++)
                    {
                        VehicleItem item = _modelCombo.Items[i] as VehicleItem;
                        if (item != null && String.Equals(item.id, target.id, StringComparison.OrdinalIgnoreCase))
                        {
                            _modelCombo.SelectedIndex = i;
                            break;
                        }
                    }
                }
                finally
                {
                    // `EndUpdate` sits in `finally` so the combo starts redrawing again even if
                    // adding items throws.
                    _modelCombo.EndUpdate();
                }

                RefreshModelComboDisplay();
                AppendLog("VIN Detect sorted Model list by VIN match: " + (target.name ?? target.id));
            }
            catch (Exception ex)
            {
                AppendLog("VIN Detect model sort warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Makes the vehicle, ECU and definition path stored for a grid row the current context,
        /// and reloads the definition from that path. It returns true when a definition is loaded
        /// afterwards, and false for rows with no stored target or on error.
        /// </summary>
        private bool ApplyAllObd2RowContext(DataGridViewRow row)
        {
            try
            {
                Tuple<VehicleItem, EcuCatalogItem, string> target;
                if (row == null || !_allObd2RowTargets.TryGetValue(row, out target) || target == null)
                    return false;

                _currentVehicle = target.Item1;
                _currentCatalogEcu = target.Item2;
                _currentDefinitionPath = target.Item3 ?? string.Empty;

                // With a blank or missing path, `_currentDefinition` keeps whatever it held
                // before, and the return value reflects that earlier definition.
                if (!string.IsNullOrWhiteSpace(_currentDefinitionPath) && File.Exists(_currentDefinitionPath))
                    _currentDefinition = this.DeserializeDataFile<EcuDefinition>(_currentDefinitionPath);

                AppendLog("ALL OBD2 active ECU context: " + (_currentVehicle != null ? _currentVehicle.name : string.Empty) + " / " + (_currentCatalogEcu != null ? _currentCatalogEcu.name : string.Empty));
                return _currentDefinition != null;
            }
            catch (Exception ex)
            {
                AppendLog("ALL OBD2 context error: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Handles a click in the action column (index 3) of the fault grid, on a row whose `Tag`
        /// is a target tuple and whose text reads Rescan or Scan. It returns true when the click
        /// was handled, including when handling threw, and false so that other handlers can process
        /// it.
        /// </summary>
        private bool HandleAllObd2FaultGridRescanClick(int rowIndex, int columnIndex)
        {
            try
            {
                if (_faultResultsGrid == null || rowIndex < 0 || rowIndex >= _faultResultsGrid.Rows.Count)
                    return false;

                if (columnIndex != 3)
                    return false;

                // Only group and summary rows carry a vehicle/ECU/path tuple in `Tag`; fault rows
                // hold a `FaultDef`, so the cast yields null and the click is passed on.
                Tuple<VehicleItem, EcuCatalogItem, string> target = _faultResultsGrid.Rows[rowIndex].Tag as Tuple<VehicleItem, EcuCatalogItem, string>;
                if (target == null)
                    return false;

                string actionText = Convert.ToString(_faultResultsGrid.Rows[rowIndex].Cells[3].Value) ?? string.Empty;
                if (!String.Equals(actionText, "Rescan", StringComparison.OrdinalIgnoreCase) &&
                    !String.Equals(actionText, "Scan", StringComparison.OrdinalIgnoreCase))
                    return false;

                RescanAllObd2Target(target.Item1, target.Item2, target.Item3, rowIndex);
                return true;
            }
            catch (Exception ex)
            {
                AppendLog("ALL OBD2 ECU rescan click error: " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Checks whether one ECU replies: it sends a five-baud init to the ECU's slow-init address
        /// and triggers a fault read. It then records the result, rewrites the clicked row, and
        /// when the ECU was detected queues a fault-code read for it.
        /// </summary>
        private void RescanAllObd2Target(VehicleItem vehicle, EcuCatalogItem ecu, string defPath, int rowIndex)
        {
            try
            {
                if (vehicle == null || ecu == null)
                {
                    SetStatus("No ECU target selected for rescan.");
                    return;
                }

                EcuDefinition def;
                string path;
                // The definition is loaded again from the vehicle and ECU, and the path it returns
                // is used for the fault read.
                if (!TryLoadDefinitionForTarget(vehicle, ecu, out def, out path))
                {
                    SetStatus("No definition available for ECU rescan.");
                    return;
                }

                // Starts as detected, so in simulation every rescan counts as detected and goes on
                // to read faults.
                bool detected = true;
                // The address comes from the definition's `slowInitAddress` when present, and is
                // 0x10 otherwise.
                uint addr = def.j2534 != null && def.j2534.slowInitAddress != null ? ParseUInt(def.j2534.slowInitAddress, 16u) : 0x10u;

                if (!IsSimulationMode())
                {
                    BeginTrafficIndicator("ALL OBD2 ECU rescan: TX init 0x" + addr.ToString("X2"));
                    try
                    {
                        string initJson = Backend.TryFiveBaud(addr);
                        // Counts as detected when the init reply reports initOk, or when the WSDC32
                        // bridge is running, whatever the init reply says.
                        detected = JsonBool(initJson, "initOk") || IsWsdc32BridgeRunning();

                        string rawFaults = Backend.ReadFaults(path ?? string.Empty);
                        AppendLog("ALL OBD2 ECU rescan communication check: " + rawFaults);
                        AppendReadProbeExecutionTrace("ALL OBD2 ECU rescan", rawFaults);
                    }
                    catch
                    {
                        EndTrafficIndicator("ALL OBD2 ECU rescan: no reply 0x" + addr.ToString("X2"), false);
                        throw;
                    }

                    EndTrafficIndicator(detected ? "ALL OBD2 ECU rescan: RX ready 0x" + addr.ToString("X2") : "ALL OBD2 ECU rescan: no reply 0x" + addr.ToString("X2"), detected);
                }

                string key = AllObd2TargetKey(vehicle, ecu);
                // The detected-key set is kept in step with the latest result: a key is added when
                // detected and removed after no reply.
                if (detected)
                    _allObd2DetectedTargetKeys.Add(key);
                else
                    _allObd2DetectedTargetKeys.Remove(key);

                // The row index is checked again because the grid may have been rebuilt since the
                // click; each cell is written only if that column exists.
                if (_faultResultsGrid != null && rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count)
                {
                    DataGridViewRow row = _faultResultsGrid.Rows[rowIndex];
                    if (row.Cells.Count > 0) row.Cells[0].Value = detected ? "Detected" : "No reply";
                    if (row.Cells.Count > 1) row.Cells[1].Value = "0x" + addr.ToString("X2");
                    if (row.Cells.Count > 2) row.Cells[2].Value = AllObd2GroupTitle(vehicle, ecu);
                    if (row.Cells.Count > 3) row.Cells[3].Value = "Rescan";
                }

                AppendLog("ALL OBD2 ECU rescan: " + AllObd2GroupTitle(vehicle, ecu) + " / addr=0x" + addr.ToString("X2") + " / " + (detected ? "detected" : "no reply"));
                SetStatus("ALL OBD2 ECU rescan " + (detected ? "detected: " : "no reply: ") + DisplayEcuName(ecu));

                if (detected)
                {
                    // The read is queued through the main button action runner under a titled
                    // label, and it runs only for ECUs that replied.
                    RunMainDiagnosticButtonAction("Read Fault Codes: " + DisplayEcuName(ecu), delegate
                    {
                        ReadFaultResultsForSingleAllObd2Target(vehicle, ecu);
                    });
                }
            }
            catch (Exception ex)
            {
                AppendLog("ALL OBD2 ECU rescan error: " + ex.Message);
                SetStatus("ALL OBD2 ECU rescan error: " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the parameter grid with one bold group row per ALL-scan ECU that has parameters,
        /// followed by its parameters sorted by display name. Each parameter row is mapped to its
        /// vehicle, ECU and definition path, both in its `Tag` and in `_allObd2RowTargets`.
        /// </summary>
        private void LoadAllObd2ParameterDefinitionRows()
        {
            if (_paramGrid == null)
                return;

            _paramGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int ecuGroupCount = 0;
            int paramCount = 0;
            var allTargets = GetAllObd2MainDiagnosticTargets();

            foreach (var target in allTargets)
            {
                EcuDefinition def;
                string defPath;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out def, out defPath))
                    continue;

                // ECUs whose definition fails to load, or that have no parameters for the selected
                // language, get no group row at all.
                var parameters = ParametersForSelectedLanguage(def.parameters ?? new List<ParameterDef>()).ToList();
                if (parameters.Count == 0)
                    continue;

                int groupRow = _paramGrid.Rows.Add(ParameterGroupRowValues("ECU", AllObd2GroupTitle(target.Item1, target.Item2), parameters.Count.ToString(), "--", "--", target.Item2 != null ? target.Item2.id : string.Empty));
                if (groupRow >= 0 && groupRow < _paramGrid.Rows.Count)
                {
                    DataGridViewRow gr = _paramGrid.Rows[groupRow]; gr.ReadOnly = true; gr.DefaultCellStyle.BackColor = Dm(Color.FromArgb(235, 235, 235), DarkZebra); gr.DefaultCellStyle.Font = new Font(_paramGrid.Font, FontStyle.Bold);
                }
                ecuGroupCount++;

                // De-duplication is per ECU only: the same display name and address on two ECUs
                // produces two rows.
                HashSet<string> seenParameterKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var param in parameters.OrderBy(x => DisplayParameterName(x != null ? x.name : string.Empty), StringComparer.OrdinalIgnoreCase))
                {
                    if (param == null || String.IsNullOrWhiteSpace(param.name))
                        continue;

                    string displayName = DisplayParameterName(param.name);
                    // Parameters are keyed by address, else by id.
                    string paramKey = FormatValue(param.address ?? param.id);
                    string dedupeKey = displayName + "|" + paramKey;

                    if (!seenParameterKeys.Add(dedupeKey))
                        continue;

                    string units = ReleaseUiText(param.units ?? string.Empty);

                    int rowIndex = _paramGrid.Rows.Add(ParameterRowValues(
                        displayName,
                        "--",
                        units,
                        "--",
                        "--",
                        paramKey,
                        false
                    ));

                    if (rowIndex >= 0 && rowIndex < _paramGrid.Rows.Count)
                    {
                        DataGridViewRow row = _paramGrid.Rows[rowIndex];
                        var context = Tuple.Create(target.Item1, target.Item2, defPath);
                        row.Tag = context;
                        _allObd2RowTargets[row] = context;
                        ApplyParameterGraphCell(row);
                    }

                    paramCount++;

                    // The 1600-row limit counts parameter rows across all ECUs together; the outer
                    // loop stops as well once it is reached, so later ECUs are left out.
                    if (paramCount >= 1600)
                        break;
                }

                if (paramCount >= 1600)
                    break;
            }

            // With no parameters anywhere, a single summary row shows the scan-target count, so
            // the grid is not left empty.
            if (paramCount == 0)
                _paramGrid.Rows.Add(ParameterGroupRowValues("ALL OBD2 ECU targets", GetAllObd2ScanTargets().Count.ToString(), "count", "--", "--", "OBD2"));

            if (_faultStatusLabel != null)
                _faultStatusLabel.Text = "ALL OBD2 parameters: " + ecuGroupCount.ToString() + " ECU(s), " + paramCount.ToString() + " parameter(s)";
        }

        /// <summary>
        /// Fills the fault grid with one row per ALL-scan target, each marked Detected with a
        /// Rescan action, and puts a count row in the parameter grid. These rows are not added to
        /// `_allObd2RowTargets`; each stores its target in `Tag` with an empty path.
        /// </summary>
        private void AddAllObd2SummaryRows()
        {
            // Rows from earlier layouts are about to be removed, so the map of those rows is
            // emptied first.
            _allObd2RowTargets.Clear();
            var targets = GetAllObd2ScanTargets();

            if (_faultResultsGrid != null)
            {
                ConfigureFaultResultsGridColumns();
                _faultResultsGrid.Rows.Clear();

                foreach (var target in targets)
                {
                    int rowIndex = _faultResultsGrid.Rows.Add(new object[] { "Detected", target.Item2 != null ? target.Item2.id : string.Empty, AllObd2GroupTitle(target.Item1, target.Item2), "Rescan" });

                    if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count)
                        _faultResultsGrid.Rows[rowIndex].Tag = Tuple.Create(target.Item1, target.Item2, string.Empty);
                }

                if (_faultStatusLabel != null)
                    _faultStatusLabel.Text = targets.Count.ToString() + " OBD2 ECU target(s) ready";
            }

            if (_paramGrid != null)
            {
                _paramGrid.Rows.Clear();
                _paramGrid.Rows.Add(ParameterGroupRowValues("ALL OBD2 ECU targets", targets.Count.ToString(), "count", "--", "--", "OBD2"));
            }
        }

        /// <summary>
        /// Builds the title "model / ECU" from the model name with the plug suffix removed and the
        /// ECU display name, using "OBD2" and "ECU" when either part is missing. For example, a
        /// null vehicle and null ECU give "OBD2 / ECU".
        /// </summary>
        private string AllObd2GroupTitle(VehicleItem v, EcuCatalogItem e)
        {
            string model = v != null ? StripModelPlugSuffix(v.name) : string.Empty;
            string ecu = e != null ? DisplayEcuName(e) : string.Empty;
            if (String.IsNullOrWhiteSpace(model)) model = "OBD2";
            if (String.IsNullOrWhiteSpace(ecu)) ecu = "ECU";
            return model + " / " + ecu;
        }

        /// <summary>
        /// Adds a bold, read-only group row to the given grid and returns its index, or -1 when the
        /// grid is null or has no columns. The values array is sized to the grid's column count, so
        /// short grids simply get fewer filled cells.
        /// </summary>
        private int AddAllObd2GroupRow(DataGridView grid, VehicleItem v, EcuCatalogItem e, string section)
        {
            if (grid == null || grid.Columns.Count == 0)
                return -1;

            object[] values = new object[grid.Columns.Count];
            // The fault grid uses its four-column layout with a Rescan action; any other grid gets
            // the title in the first column and the section in the second.
            if (object.ReferenceEquals(grid, _faultResultsGrid))
            {
                values[0] = "ECU";
                if (grid.Columns.Count > 1) values[1] = section ?? string.Empty;
                if (grid.Columns.Count > 2) values[2] = AllObd2GroupTitle(v, e);
                if (grid.Columns.Count > 3) values[3] = "Rescan";
            }
            else
            {
                values[0] = AllObd2GroupTitle(v, e);
                if (grid.Columns.Count > 1) values[1] = section ?? string.Empty;
            }

            int idx = grid.Rows.Add(values);
            if (idx >= 0 && idx < grid.Rows.Count)
            {
                DataGridViewRow row = grid.Rows[idx];
                // Only fault-grid group rows get a target tuple in `Tag`, which is what lets
                // `HandleAllObd2FaultGridRescanClick` rescan them; rows in other grids are left
                // without one.
                row.Tag = object.ReferenceEquals(grid, _faultResultsGrid) ? (object)Tuple.Create(v, e, string.Empty) : null;
                row.ReadOnly = true;
                row.DefaultCellStyle.BackColor = Dm(Color.FromArgb(235, 235, 235), DarkZebra);
                row.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
                row.DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
            }
            return idx;
        }
    }
}
