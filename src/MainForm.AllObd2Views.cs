/*
 * Builds the "ALL OBD2" views of the main form, where every control unit of the selected model is
 * listed in one grid per function type, and each unit starts with a group row. Each loader walks
 * GetAllObd2MainDiagnosticTargets and loads that unit's definition with
 * TryLoadDefinitionForTarget, skipping units whose definition does not load. Each loader records
 * every function row in the shared _allObd2RowTargets map, so running that row later uses its own
 * model, unit and definition path. Every loader clears that map first, so loading one grid drops
 * the entries the others recorded. ConnectAllObd2Scan opens the selected pass-through device and
 * probes each scan target, or marks all targets detected in simulation mode. The remaining helpers
 * turn model entries into display names and plug labels.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Fills the fault grid unit by unit. In live mode each unit first gets a reachability row
        /// from a five-baud init, then its catalogue fault definitions. ecuCount counts every unit
        /// whose definition loaded, including units that gave no reply, while connectedCount counts
        /// only units that answered.
        /// </summary>
        private void LoadAllObd2FaultDefinitionRows()
        {
            // Returning here, before anything is cleared, leaves the target map and the grid
            // contents untouched when the grid has not been created.
            if (_faultResultsGrid == null)
                return;

            // Column setup and ApplyReadFaultOnlyDemoMode run before the rows are cleared and
            // refilled, so every row below is added to the grid as these calls left it.
            ConfigureFaultResultsGridColumns();
            ApplyReadFaultOnlyDemoMode();
            _faultResultsGrid.Rows.Clear();
            // The map is shared by all ALL OBD2 grids, so clearing it here discards the entries
            // recorded by whichever grid was loaded before.
            _allObd2RowTargets.Clear();

            int ecuCount = 0;
            int faultCount = 0;
            int connectedCount = 0;

            foreach (Tuple<VehicleItem, EcuCatalogItem> target in GetAllObd2MainDiagnosticTargets())
            {
                EcuDefinition definition;
                string definitionPath;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out definition, out definitionPath))
                    continue;

                ecuCount++;
                // The group row is added for every unit whose definition loaded, before the reply
                // check, so a unit that does not answer still gets its header.
                AddAllObd2GroupRow(_faultResultsGrid, target.Item1, target.Item2, "Fault Codes");

                if (!IsSimulationMode())
                {
                    // The init address is parsed from slowInitAddress when both the j2534 block
                    // and that field exist; otherwise 16 is used, which X2 formatting prints as
                    // "0x10".
                    uint address = definition.j2534 != null && definition.j2534.slowInitAddress != null
                        ? (uint)ParseUInt(definition.j2534.slowInitAddress, 16u)
                        : 16u;
                    BeginTrafficIndicator("ALL OBD2 Read Faults: TX init 0x" + address.ToString("X2"));
                    // Only the initOk flag is read from the init result. A running Wsdc32 bridge
                    // also counts as ready, even when initOk is false.
                    string initResult = Backend.TryFiveBaud(address);
                    bool ready = JsonBool(initResult, "initOk") || IsWsdc32BridgeRunning();
                    // The fault memory read runs before the ready check, so it is attempted even
                    // for a unit that gave no init reply. Its result goes only to the log and the
                    // execution trace, never into the grid.
                    string readResult = Backend.ReadFaults(definitionPath ?? string.Empty);
                    AppendLog("ALL OBD2 Read Faults communication check: " + readResult);
                    AppendReadProbeExecutionTrace("ALL OBD2 Read Faults", readResult);
                    // Closes the traffic indicator opened above; the bool selects between the
                    // ready message and the no-reply message.
                    EndTrafficIndicator(ready
                        ? "ALL OBD2 Read Faults: RX ECU ready 0x" + address.ToString("X2")
                        : "ALL OBD2 Read Faults: no ECU reply 0x" + address.ToString("X2"), ready);
                    AppendLog("ALL OBD2 Read Faults connect: "
                        + (target.Item1 != null ? target.Item1.name : string.Empty) + " / "
                        + (target.Item2 != null ? DisplayEcuName(target.Item2) : string.Empty)
                        + " / addr=0x" + address.ToString("X2") + " / " + (ready ? "ready" : "no reply"));

                    // A unit that gives no reply gets one "No reply" row and none of its catalogue
                    // faults, so it adds nothing to the target map.
                    if (!ready)
                    {
                        _faultResultsGrid.Rows.Add(new object[] { "No reply", "0x" + address.ToString("X2"), "ECU did not answer during ALL OBD2 fault scan", TextFaultFindingTitle() });
                        continue;
                    }

                    connectedCount++;

                    // A unit that is ready gets one status row ahead of its catalogue rows, worded
                    // by whether the bridge is running. These status rows carry no Tag and no map
                    // entry.
                    if (IsWsdc32BridgeRunning())
                        _faultResultsGrid.Rows.Add(new object[] { TextWsdc32ForwardArmedShort(), "", "Vehicle communication armed for this ECU fault memory read", TextFaultFindingTitle() });
                    else
                        _faultResultsGrid.Rows.Add(new object[] { TextBackendRequiredShort(), "", "Vehicle communication required for real fault memory read", TextFaultFindingTitle() });
                }

                // The faults list is used when it has at least one entry. A null or empty faults
                // list falls back to faultcodes, and a null faultcodes falls back to an empty
                // list.
                List<FaultDef> faults = definition.faults != null && definition.faults.Count > 0
                    ? definition.faults
                    : definition.faultcodes ?? new List<FaultDef>();
                // Filtering comes after the choice between faults and faultcodes, so a unit whose
                // chosen list filters down to nothing keeps only its group row and any status row.
                faults = VisibleFaultDefinitions(faults);
                if (faults == null || faults.Count == 0)
                    continue;

                // Duplicates are dropped case-insensitively on code plus description:
                // "P0100|Sensor" and "p0100|sensor" give one row, while the same code with another
                // description gives two. The set is created anew for each unit, so the same pair
                // under two units appears twice.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (FaultDef fault in faults)
                {
                    if (fault == null)
                        continue;

                    // The shown code falls back from code to id to address, taking the first that
                    // is not null.
                    string code = FormatValue(fault.code ?? fault.id ?? fault.address);
                    string description = FaultDescriptionForLanguage(fault);
                    if (!seen.Add(code + "|" + description))
                        continue;

                    // Each catalogue row's Tag holds the FaultDef itself, while the map entry
                    // holds the unit context the row belongs to.
                    int rowIndex = _faultResultsGrid.Rows.Add(new object[] { TextCatalogue(), code, description, FaultHelpActionText(fault) });
                    if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count)
                    {
                        DataGridViewRow row = _faultResultsGrid.Rows[rowIndex];
                        row.Tag = fault;
                        _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, definitionPath);
                    }
                    // faultCount grows for every catalogue row added, whether or not the index
                    // check above passed.
                    faultCount++;
                }
            }

            // Live status rows never count toward faultCount, so the "Ready" placeholder appears
            // whenever no catalogue row was added, even if status rows are present.
            if (faultCount == 0)
                _faultResultsGrid.Rows.Add(new object[] { "Ready", "", "No ALL OBD2 fault-code definitions available", TextFaultFindingTitle() });

            if (_faultStatusLabel != null)
                _faultStatusLabel.Text = "ALL OBD2 fault scan: " + ecuCount + " ECU(s), " + faultCount + " fault code(s)";

            // In simulation the status reports definitions only; in live mode it reports how many
            // units answered.
            SetStatus(AllScanSelectionLabel() + " Fault Codes grouped by ECU: " + faultCount + " row(s). "
                + (IsSimulationMode() ? "Simulation definitions shown." : connectedCount + " ECU(s) connected/checked one by one."));
        }

        /// <summary>
        /// Builds the procedure grid by pointing the form's current vehicle, unit, definition and
        /// path fields at each target in turn. BuildGuidedProceduresForCurrentEcu takes no
        /// arguments and is called with that context set.
        /// </summary>
        private void LoadAllObd2ProcedureRows()
        {
            if (_procedureGrid == null)
                return;

            _procedureGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int procedureCount = 0;
            int ecuCount = 0;
            // The user's current context is saved here and restored in the finally block, so it
            // survives the loop even if building procedures throws.
            VehicleItem savedVehicle = _currentVehicle;
            EcuCatalogItem savedEcu = _currentCatalogEcu;
            EcuDefinition savedDefinition = _currentDefinition;
            string savedDefinitionPath = _currentDefinitionPath;

            try
            {
                foreach (Tuple<VehicleItem, EcuCatalogItem> target in GetAllObd2MainDiagnosticTargets())
                {
                    EcuDefinition definition;
                    string definitionPath;
                    if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out definition, out definitionPath))
                        continue;

                    _currentVehicle = target.Item1;
                    _currentCatalogEcu = target.Item2;
                    _currentDefinition = definition;
                    _currentDefinitionPath = definitionPath;

                    // A unit that yields no procedures gets no group row and is not counted in
                    // ecuCount.
                    List<GuidedProcedureUiRow> procedures = BuildGuidedProceduresForCurrentEcu();
                    if (procedures == null || procedures.Count == 0)
                        continue;

                    ecuCount++;
                    AddAllObd2GroupRow(_procedureGrid, target.Item1, target.Item2, "Procedures");

                    // Procedures are sorted by name, case-insensitive, with null entries sorted as
                    // empty names. At most 30 are taken per unit.
                    var ordered = procedures
                        .OrderBy(x => x != null ? x.Name : string.Empty, StringComparer.OrdinalIgnoreCase)
                        .Take(30);
                    foreach (GuidedProcedureUiRow procedure in ordered)
                    {
                        if (procedure == null)
                            continue;

                        GuidedProcedureUiRow item = procedure;
                        item.Name = DisplayFunctionName(procedure.Name ?? string.Empty);
                        int rowIndex = _procedureGrid.Rows.Add(new object[] { item.Name, item.Category });
                        if (rowIndex >= 0 && rowIndex < _procedureGrid.Rows.Count)
                        {
                            DataGridViewRow row = _procedureGrid.Rows[rowIndex];
                            row.Tag = item;
                            row.Cells[0].Style.ForeColor = Dm(Color.Black, DarkText);
                            row.Cells[0].Style.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                            _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, definitionPath);
                            procedureCount++;
                        }

                        // procedureCount spans all units, so the 500 cap is global. With 30
                        // procedures per unit, 16 units fill 480 rows and the 17th unit stops
                        // after 20 more. Group rows are not counted. The outer check ends the unit
                        // loop as well.
                        if (procedureCount >= 500)
                            break;
                    }

                    if (procedureCount >= 500)
                        break;
                }
            }
            finally
            {
                _currentVehicle = savedVehicle;
                _currentCatalogEcu = savedEcu;
                _currentDefinition = savedDefinition;
                _currentDefinitionPath = savedDefinitionPath;
            }

            // After the rebuild, any selected procedure and its step progress refer to rows that
            // no longer exist. All guided-procedure state is reset, and the step grid and guide
            // controls are redrawn from that empty state.
            _selectedGuidedProcedure = null;
            if (_procedureGuideTitleLabel != null)
                _procedureGuideTitleLabel.Text = TranslateUiRuntimeText("Select an ECU-specific procedure");
            if (_procedureGuideContextLabel != null)
                _procedureGuideContextLabel.Text = string.Empty;

            _activeProcedureSteps.Clear();
            _activeProcedureStepIndex = 0;
            _completedProcedureStepIndexes.Clear();
            _activeProcedureWarningAccepted = false;
            _activeProcedureLastStepExecuted = false;
            _selectedProcedureRestorePath = string.Empty;
            RefreshProcedureStepsGrid();
            RefreshProcedureGuideControls();

            if (_faultStatusLabel != null)
                _faultStatusLabel.Text = "ALL OBD2 procedure groups: " + ecuCount + " ECU(s), " + procedureCount + " procedure(s)";

            SetStatus("ALL OBD2 Procedures grouped by ECU: " + procedureCount + " row(s).");
        }

        /// <summary>
        /// Builds a "model / unit - " prefix from the model name with its plug suffix stripped; a
        /// blank model name becomes "ALL". A unit name longer than 44 characters is cut to 41
        /// characters, trimmed and given "...", so a 50-character name ends up at most 44
        /// characters long.
        /// </summary>
        private string AllObd2FunctionPrefix(VehicleItem v, EcuCatalogItem e)
        {
            string model = v != null ? StripModelPlugSuffix(v.name) : string.Empty;
            string ecu = e != null ? DisplayEcuName(e) : string.Empty;
            if (ecu.Length > 44)
                ecu = ecu.Substring(0, 41).TrimEnd() + "...";
            return (string.IsNullOrWhiteSpace(model) ? "ALL" : model) + " / " + ecu + " - ";
        }

        /// <summary>
        /// Lists actuator and active-diagnosis functions per unit. It leaves out
        /// procedure-step-only entries, names flagged by IsUnsafeUserVisibleServiceFunction, and
        /// functions for which IsProgrammingCodingProcedure is true, which the coding grid picks up
        /// instead.
        /// </summary>
        private void LoadAllObd2ActuatorRows()
        {
            if (_actuatorGrid == null)
                return;

            _actuatorGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int rowCount = 0;
            // One set serves all units, so the key includes the model and unit names. The same
            // function under two units gives two rows; a repeat within one unit gives one.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Tuple<VehicleItem, EcuCatalogItem> target in GetAllObd2MainDiagnosticTargets())
            {
                EcuDefinition definition;
                string definitionPath;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out definition, out definitionPath))
                    continue;

                // groupRowIndex only marks whether the header has been added. It stays -1 until
                // the first surviving candidate, so a unit with no candidates gets no header.
                int groupRowIndex = -1;
                // Same selection rule as for faults: actuators if it has entries, else
                // activeDiagnoses, else an empty list.
                List<ActuatorDef> actuators = definition.actuators != null && definition.actuators.Count > 0
                    ? definition.actuators
                    : definition.activeDiagnoses ?? new List<ActuatorDef>();

                var candidates = actuators.Where(a => a != null
                    && IsRealActuatorCandidate(a)
                    && !a.procedureStepOnly
                    && !IsProgrammingCodingProcedure(a)
                    && !IsUnsafeUserVisibleServiceFunction(a.name));

                foreach (ActuatorDef actuator in candidates)
                {
                    string displayName = DisplayFunctionName(actuator.name);
                    string key = (target.Item1 != null ? target.Item1.name : string.Empty) + "|"
                        + (target.Item2 != null ? target.Item2.name : string.Empty) + "|"
                        + this.BuildFunctionDuplicateKey(actuator);
                    if (!seen.Add(key))
                        continue;

                    // The row shows and stores the object returned by DisplayActuatorCopy under
                    // the display name. The plan built from that object supplies the comment text,
                    // the status label and the row style.
                    ActuatorDef display = DisplayActuatorCopy(actuator, displayName);
                    SafeFunctionPlan plan = BuildSafeFunctionPlan(display);
                    if (groupRowIndex < 0)
                        groupRowIndex = AddAllObd2GroupRow(_actuatorGrid, target.Item1, target.Item2, "Actuators / Active Diagnosis");

                    int rowIndex = _actuatorGrid.Rows.Add(new object[] { displayName, BuildFunctionCommentWithMapState(BuildActuatorComment(display), plan), SafeFunctionStatusLabel(plan), "Run" });
                    if (rowIndex >= 0 && rowIndex < _actuatorGrid.Rows.Count)
                    {
                        DataGridViewRow row = _actuatorGrid.Rows[rowIndex];
                        row.Tag = display;
                        _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, definitionPath);
                        ApplySafeFunctionRowStyle(row, plan);
                        rowCount++;
                    }

                    // The 500-row cap counts function rows across all units, not group rows; the
                    // outer check stops the unit loop once the cap is reached.
                    if (rowCount >= 500)
                        break;
                }

                if (rowCount >= 500)
                    break;
            }

            // The placeholder keeps the grid from being empty. It has no Tag and no map entry.
            if (rowCount == 0)
                _actuatorGrid.Rows.Add(new object[] { TextNoActuatorsMapped(), "No ALL OBD2 actuator rows available", TextFunctionBlocked(), "Run" });

            SetStatus("ALL OBD2 Actions loaded: " + rowCount + " row(s). Running a row uses its own Model/ECU context through live vehicle communication.");
        }

        /// <summary>
        /// Follows the actuator loader step for step, but reads only the definition's cycles list,
        /// with no fallback list.
        /// </summary>
        private void LoadAllObd2CycleRows()
        {
            if (_cycleGrid == null)
                return;

            _cycleGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int rowCount = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Tuple<VehicleItem, EcuCatalogItem> target in GetAllObd2MainDiagnosticTargets())
            {
                EcuDefinition definition;
                string definitionPath;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out definition, out definitionPath))
                    continue;

                int groupRowIndex = -1;
                // A null cycles list is treated as empty, so a unit without cycles adds no rows
                // and no header.
                var candidates = (definition.cycles ?? new List<CycleDef>()).Where(c => c != null
                    && IsRealCycleCandidate(c)
                    && !c.procedureStepOnly
                    && !IsProgrammingCodingProcedure(c)
                    && !IsUnsafeUserVisibleServiceFunction(c.name));

                foreach (CycleDef cycle in candidates)
                {
                    string displayName = DisplayFunctionName(cycle.name);
                    string key = (target.Item1 != null ? target.Item1.name : string.Empty) + "|"
                        + (target.Item2 != null ? target.Item2.name : string.Empty) + "|"
                        + this.BuildFunctionDuplicateKey(cycle);
                    if (!seen.Add(key))
                        continue;

                    CycleDef display = DisplayCycleCopy(cycle, displayName);
                    SafeFunctionPlan plan = BuildSafeFunctionPlan(display);
                    if (groupRowIndex < 0)
                        groupRowIndex = AddAllObd2GroupRow(_cycleGrid, target.Item1, target.Item2, "Cycles");

                    int rowIndex = _cycleGrid.Rows.Add(new object[] { displayName, BuildFunctionCommentWithMapState(BuildCycleComment(display), plan), SafeFunctionStatusLabel(plan), "Run" });
                    if (rowIndex >= 0 && rowIndex < _cycleGrid.Rows.Count)
                    {
                        DataGridViewRow row = _cycleGrid.Rows[rowIndex];
                        row.Tag = display;
                        _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, definitionPath);
                        ApplySafeFunctionRowStyle(row, plan);
                        rowCount++;
                    }

                    if (rowCount >= 500)
                        break;
                }

                if (rowCount >= 500)
                    break;
            }

            if (rowCount == 0)
                _cycleGrid.Rows.Add(new object[] { TextNoCyclesMapped(), "No ALL OBD2 cycle rows available", TextFunctionBlocked(), "Run" });

            SetStatus("ALL OBD2 Cycles loaded: " + rowCount + " row(s). Running a row uses its own Model/ECU context through live vehicle communication.");
        }

        /// <summary>
        /// Collects exactly the functions the actuator and cycle loaders leave out because
        /// IsProgrammingCodingProcedure is true: actuators first, then cycles. The 300-row cap is
        /// shared across all units.
        /// </summary>
        private void LoadAllObd2ProgrammingRows()
        {
            if (_programmingGrid == null)
                return;

            _programmingGrid.Rows.Clear();
            _allObd2RowTargets.Clear();

            int rowCount = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Tuple<VehicleItem, EcuCatalogItem> target in GetAllObd2MainDiagnosticTargets())
            {
                EcuDefinition definition;
                string definitionPath;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out definition, out definitionPath))
                    continue;

                int groupRowIndex = -1;
                // Actuators and cycles are gathered as plain objects in one list, and the loop
                // tells them apart with as-casts.
                var candidates = new List<object>();
                List<ActuatorDef> actuators = definition.actuators != null && definition.actuators.Count > 0
                    ? definition.actuators
                    : definition.activeDiagnoses ?? new List<ActuatorDef>();

                candidates.AddRange(actuators.Where(a => a != null
                    && IsRealActuatorCandidate(a)
                    && !a.procedureStepOnly
                    && IsProgrammingCodingProcedure(a)
                    && !IsUnsafeUserVisibleServiceFunction(a.name)).Cast<object>());
                candidates.AddRange((definition.cycles ?? new List<CycleDef>()).Where(c => c != null
                    && IsRealCycleCandidate(c)
                    && !c.procedureStepOnly
                    && IsProgrammingCodingProcedure(c)
                    && !IsUnsafeUserVisibleServiceFunction(c.name)).Cast<object>());

                foreach (object candidate in candidates)
                {
                    ActuatorDef actuator = candidate as ActuatorDef;
                    CycleDef cycle = candidate as CycleDef;
                    string rawName = actuator != null ? actuator.name : cycle != null ? cycle.name : string.Empty;
                    string displayName = DisplayFunctionName(rawName);
                    // Every candidate added above is one of the two types, so the displayName
                    // fallback is never reached by them.
                    string duplicateKey = actuator != null
                        ? this.BuildFunctionDuplicateKey(actuator)
                        : cycle != null ? this.BuildFunctionDuplicateKey(cycle) : displayName;
                    string key = (target.Item1 != null ? target.Item1.name : string.Empty) + "|"
                        + (target.Item2 != null ? target.Item2.name : string.Empty) + "|"
                        + duplicateKey;
                    if (!seen.Add(key))
                        continue;

                    if (groupRowIndex < 0)
                        groupRowIndex = AddAllObd2GroupRow(_programmingGrid, target.Item1, target.Item2, "Coding / Procedures");

                    SafeFunctionPlan plan;
                    if (actuator != null)
                    {
                        ActuatorDef display = DisplayActuatorCopy(actuator, displayName);
                        // The display object is marked before its plan is built, so
                        // BuildSafeFunctionPlan receives the marked object. The cycle branch below
                        // keeps the same order.
                        MarkProgrammingCodingProcedure(display);
                        plan = BuildSafeFunctionPlan(display);
                        int rowIndex = _programmingGrid.Rows.Add(new object[] { displayName, TextProgrammingCodingProcedureFamily(displayName), SafeFunctionStatusLabel(plan), TextProgrammingCodingGuidedLabel(plan) });
                        if (rowIndex >= 0 && rowIndex < _programmingGrid.Rows.Count)
                        {
                            DataGridViewRow row = _programmingGrid.Rows[rowIndex];
                            row.Tag = display;
                            _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, definitionPath);
                            ApplySafeFunctionRowStyle(row, plan);
                            rowCount++;
                        }
                    }
                    else if (cycle != null)
                    {
                        CycleDef display = DisplayCycleCopy(cycle, displayName);
                        MarkProgrammingCodingProcedure(display);
                        plan = BuildSafeFunctionPlan(display);
                        int rowIndex = _programmingGrid.Rows.Add(new object[] { displayName, TextProgrammingCodingProcedureFamily(displayName), SafeFunctionStatusLabel(plan), TextProgrammingCodingGuidedLabel(plan) });
                        if (rowIndex >= 0 && rowIndex < _programmingGrid.Rows.Count)
                        {
                            DataGridViewRow row = _programmingGrid.Rows[rowIndex];
                            row.Tag = display;
                            _allObd2RowTargets[row] = Tuple.Create(target.Item1, target.Item2, definitionPath);
                            ApplySafeFunctionRowStyle(row, plan);
                            rowCount++;
                        }
                    }

                    if (rowCount >= 300)
                        break;
                }

                if (rowCount >= 300)
                    break;
            }

            // When no definition yields a coding row, LoadGeneratedCodingAssistantRows fills the
            // grid instead; the status line still reports 0 rows.
            if (rowCount == 0)
                LoadGeneratedCodingAssistantRows();

            SetStatus("ALL OBD2 Coding loaded: " + rowCount + " row(s).");
        }

        /// <summary>
        /// Probes each unit from GetAllObd2ScanTargets and writes one result row per unit to the
        /// fault grid. Each row's Tag holds the target tuple directly instead of an entry in the
        /// shared map. Connection flags and detected keys are updated from the outcome.
        /// </summary>
        private void ConnectAllObd2Scan()
        {
            List<Tuple<VehicleItem, EcuCatalogItem>> targets = GetAllObd2ScanTargets();
            if (targets.Count == 0)
            {
                SetStatus("No OBD2 ECU targets available in the selected model.");
                return;
            }

            if (_currentVehicle != null)
            {
                // accessibleCount only feeds the log summary. With an all-pin selection it counts
                // release units with pin access; otherwise it counts units with OBD2 access.
                int accessibleCount = IsAllPinSelection()
                    ? EnumerateModelReleaseEcus(_currentVehicle).Count(t => EcuAccessIncludesPin(t.Item1, t.Item2))
                    : EnumerateModelReleaseEcus(_currentVehicle).Count(t => EcuAccessIncludesObd2(t.Item1, t.Item2));
                LogAllConnectVinFilterSummary(targets.Count, _currentVehicle, accessibleCount);
            }

            // Simulation marks every target detected and sets all three connection flags, then
            // returns before any device call.
            if (IsSimulationMode())
            {
                _vciConnected = true;
                _ecuConnected = true;
                _catalogueUnlocked = true;
                _allObd2DetectedTargetKeys.Clear();
                foreach (Tuple<VehicleItem, EcuCatalogItem> target in targets)
                    _allObd2DetectedTargetKeys.Add(AllObd2TargetKey(target.Item1, target.Item2));
                UpdateConnectionLights();
                AddAllObd2SummaryRows();
                ShowAllObd2Info();
                AppendLog(AllScanSelectionLabel() + " simulation scan ready: " + targets.Count + " ECU target(s).");
                SetStatus(AllScanSelectionLabel() + " simulation connected. Main Diagnostics is grouped by ECU in the selected model.");
                return;
            }

            // A live scan needs a J2534 device entry selected in the combo. Settings are saved
            // only after that check passes.
            JDeviceInfo device = _deviceCombo.SelectedItem as JDeviceInfo;
            if (device == null)
            {
                SetStatus("No J2534 VCI selected for ALL OBD2 ECU scan.");
                return;
            }

            SaveSettings();
            AppendLog("ALL OBD2 ECU scan started: " + targets.Count + " ECU target(s).");
            string openResult = Backend.OpenDll(device.dll);
            AppendLog("PassThruOpen: " + openResult);
            // A failed open clears both connection flags and stops before the grid or the detected
            // keys are touched.
            if (!JsonOk(openResult))
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("OBD2 ECU scan failed. See Log.");
                return;
            }

            _vciConnected = true;
            // Detected keys from an earlier scan are dropped so that only replies from this scan
            // count.
            _allObd2DetectedTargetKeys.Clear();
            int detectedCount = 0;
            int scannedCount = 0;
            ConfigureFaultResultsGridColumns();
            ApplyReadFaultOnlyDemoMode();
            _faultResultsGrid.Rows.Clear();

            foreach (Tuple<VehicleItem, EcuCatalogItem> target in targets)
            {
                EcuDefinition definition;
                string definitionPath;
                if (!TryLoadDefinitionForTarget(target.Item1, target.Item2, out definition, out definitionPath))
                    continue;

                scannedCount++;
                string title = AllObd2GroupTitle(target.Item1, target.Item2);

                // A unit with no j2534 block but an sdxNetInit block is not probed. It counts as
                // detected and gets a "Profile ready" row with an Open action.
                if (definition.j2534 == null && definition.sdxNetInit != null)
                {
                    detectedCount++;
                    _allObd2DetectedTargetKeys.Add(AllObd2TargetKey(target.Item1, target.Item2));
                    int profileRowIndex = _faultResultsGrid.Rows.Add(new object[] { "Profile ready", "", title, "Open" });
                    if (profileRowIndex >= 0 && profileRowIndex < _faultResultsGrid.Rows.Count)
                        _faultResultsGrid.Rows[profileRowIndex].Tag = Tuple.Create(target.Item1, target.Item2, definitionPath);
                    AppendLog("ALL OBD2 scan: " + title + " / profile-ready / live vehicle communication required when functions are run.");
                    continue;
                }

                // Baud defaults to 9600 when there is no j2534 block or its baud is not positive.
                // The address defaults to 16, as in the fault read.
                uint baud = definition.j2534 != null && definition.j2534.baud > 0 ? (uint)definition.j2534.baud : 9600u;
                uint address = definition.j2534 != null && definition.j2534.slowInitAddress != null
                    ? (uint)ParseUInt(definition.j2534.slowInitAddress, 16u)
                    : 16u;
                BeginTrafficIndicator("ALL OBD2: TX init 0x" + address.ToString("X2"));
                // TestIso9141 runs with the baud before the five-baud init, and its result is not
                // read. Detection uses initOk alone, without the bridge fallback used when reading
                // faults.
                Backend.TestIso9141(baud);
                string initResult = Backend.TryFiveBaud(address);
                bool detected = JsonBool(initResult, "initOk");
                EndTrafficIndicator(detected
                    ? "ALL OBD2: RX detected 0x" + address.ToString("X2")
                    : "ALL OBD2: no ECU reply 0x" + address.ToString("X2"), detected);

                if (detected)
                {
                    detectedCount++;
                    _allObd2DetectedTargetKeys.Add(AllObd2TargetKey(target.Item1, target.Item2));
                }

                string state = detected ? "Detected" : "No reply";
                string description = title;
                // Only rows for units that gave no reply get the wiring hint appended to the group
                // title.
                if (!detected)
                    description += " -- VCI connected and TX probe sent, but ECU init was not confirmed. Check ECU power/ground and K-line/breakout wiring; some ECUs may require direct/breakout connection rather than full OBD2 scan.";

                // Every probed unit gets a row with its address and a Rescan action. The Tag lets
                // that row be acted on without the shared map.
                int rowIndex = _faultResultsGrid.Rows.Add(new object[] { state, "0x" + address.ToString("X2"), description, "Rescan" });
                if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count)
                    _faultResultsGrid.Rows[rowIndex].Tag = Tuple.Create(target.Item1, target.Item2, definitionPath);

                AppendLog("ALL OBD2 scan: " + title + " / baud=" + baud + " / addr=0x" + address.ToString("X2") + " / "
                    + (detected ? "detected" : "no reply; check ECU power/ground and K-line/breakout wiring; may require direct/breakout connection"));
            }

            // _ecuConnected needs at least one detected or profile-ready unit, while the catalogue
            // is unlocked even if none answered. scannedCount counts only units whose definition
            // loaded, so 6 loaded units with 2 replies log "detected 2 of 6".
            _ecuConnected = detectedCount > 0;
            _catalogueUnlocked = true;
            UpdateConnectionLights();
            ShowAllObd2Info();
            AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  ALL OBD2 scan / detected " + detectedCount + " of " + scannedCount);
            SetStatus(AllScanSelectionLabel() + " scan complete: " + detectedCount + " detected / " + scannedCount + " scanned.");
        }

        /// <summary>
        /// Resets DisplayMember inside BeginUpdate and EndUpdate, restores the selected index saved
        /// beforehand and invalidates the combo so its items are repainted. Any exception is caught
        /// and ignored, so callers never see an error from this refresh.
        /// </summary>
        private void RefreshModelComboDisplay()
        {
            try
            {
                if (_modelCombo == null)
                    return;

                int selectedIndex = _modelCombo.SelectedIndex;
                _modelCombo.BeginUpdate();
                _modelCombo.DisplayMember = string.Empty;
                _modelCombo.EndUpdate();
                // The saved index is put back only while it still lies within the item count.
                if (selectedIndex >= 0 && selectedIndex < _modelCombo.Items.Count)
                    _modelCombo.SelectedIndex = selectedIndex;
                _modelCombo.Invalidate();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The checks run in order: the VIN-detect entry first, then the ALL entry, then the
        /// cleaned name. In all-brand mode a non-blank brand is prefixed, so brand "B" and name "N"
        /// give "B | N".
        /// </summary>
        private string DisplayModelName(VehicleItem vehicle)
        {
            if (vehicle == null)
                return string.Empty;
            if (JalvalixVinDetect.IsDetectOption(vehicle))
                return "Detect (VIN)";
            if (IsAllObd2Vehicle(vehicle))
                return "ALL";

            string name = CleanText(vehicle.name);
            if (IsAllBrandMode())
            {
                string brand = VehicleBrandDisplayName(vehicle);
                if (!string.IsNullOrWhiteSpace(brand))
                    return brand + " | " + name;
            }
            return name;
        }

        /// <summary>
        /// Removes a trailing parenthesised plug tag, so "Coupe (OBD2 / K-line)" becomes "Coupe".
        /// The match is case-insensitive and the tag must come last. Because [^)]* lets any text
        /// follow the listed words, "(OBD2 via cable)" is removed as well. Blank input gives an
        /// empty string.
        /// </summary>
        private static string StripModelPlugSuffix(string text)
        {
            string cleaned = CleanText(text);
            if (string.IsNullOrWhiteSpace(cleaned))
                return string.Empty;

            return Regex.Replace(cleaned,
                "\\s*\\((OBD|OBD2|CAN OBD2|OBD2 / CAN|OBD2 / K-line|OBD2 / SD2 adapter|OBD2 / 3PIN adapter|OBD2 / adapter|3PIN diagnostic adapter|12PIN diagnostic adapter|Service adapter|Adapter/breakout)[^)]*\\)\\s*$",
                "", RegexOptions.IgnoreCase).Trim();
        }

        /// <summary>
        /// The first matching clause wins, so their order decides the label. A name containing "456
        /// m" hits the 3PIN adapter clause before the broader "456" clause can return "3PIN
        /// diagnostic adapter", and "430" counts only without "challenge". A blank or unmatched
        /// name gives "OBD2 / adapter".
        /// </summary>
        private string GetModelPlugType(VehicleItem vehicle)
        {
            if (IsAllObd2Vehicle(vehicle))
                return "OBD2";

            string name = Normalize(vehicle != null ? vehicle.name : string.Empty);
            if (string.IsNullOrWhiteSpace(name))
                return "OBD2 / adapter";
            if (name.Contains("strumenti") || name.Contains("tools"))
                return "Service adapter";
            if (name.Contains("348"))
                return "3PIN diagnostic adapter";
            if (name.Contains("458") || name.Contains("f458") || name.Contains("california"))
                return "OBD2 / CAN";
            if (name.Contains("f430") || (name.Contains("430") && !name.Contains("challenge")))
                return "OBD2 / K-line";
            if (name.Contains("599") || name.Contains("f599") || name.Contains("gto") || name.Contains("612") || name.Contains("scaglietti"))
                return "OBD2 / K-line";
            if (name.Contains("360") || name.Contains("575") || name.Contains("enzo") || name.Contains("550 maranello") || name.Contains("550m"))
                return "OBD2 / K-line";
            if (name.Contains("456 my2002") || name.Contains("456 gt ry") || name.Contains("456 m") || name.Contains("456m"))
                return "OBD2 / 3PIN adapter";
            if (name.Contains("456 gt") || name.Contains("456gt") || name.Contains("456") || name.Contains("512tr") || name.Contains("512 tr")
                || name.Contains("f355") || name.Contains("f50") || name.Contains("f133") || name.Contains("348") || name.Contains("mondial"))
                return "3PIN diagnostic adapter";

            return "OBD2 / adapter";
        }

        /// <summary>
        /// Resolves the pin label against the current vehicle by passing _currentVehicle to the
        /// two-argument overload.
        /// </summary>
        private string GetEcuDiagnosticPinLabel(EcuCatalogItem ecu)
        {
            return GetEcuDiagnosticPinLabel(_currentVehicle, ecu);
        }
    }
}
