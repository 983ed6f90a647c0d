/*
 * Lets the user pick an interface language, builds the list of ECUs to scan for the selected car
 * model, and runs a modal dialog that loads chosen simulated faults into the main diagnostics
 * view. Language helpers map the language combo's text to short codes for UI, fault and display
 * text. Sentinel catalog items stand for "scan every ECU" over OBD2/CAN or over PIN A/B, and
 * target lists are built in three steps: enumerate or map the model's ECUs, filter them by access
 * type, then sort and filter by VIN. The current vehicle, the current catalog ECU and the set of
 * detected target keys are shared state that these steps read.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Collections.Generic;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Falls back to "English" when the combo doesn't exist yet or has no selection, so the
        /// code helpers below always get a name to map.
        /// </summary>
        private string SelectedUiLanguage()
        {
            if (_languageCombo == null || _languageCombo.SelectedItem == null)
                return "English";

            return Convert.ToString(_languageCombo.SelectedItem);
        }

        /// <summary>
        /// Accepts both the native and the English spelling of the language name, ignoring case.
        /// </summary>
        private bool IsJapaneseUiLanguage()
        {
            string lang = SelectedUiLanguage();
            return string.Equals(lang, "日本語", StringComparison.OrdinalIgnoreCase)
                || string.Equals(lang, "Japanese", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Static twin of IsJapaneseUiLanguage for any language name, not only the combo's current
        /// selection.
        /// </summary>
        private static bool IsJapaneseLanguageName(string lang)
        {
            return string.Equals(lang, "日本語", StringComparison.OrdinalIgnoreCase)
                || string.Equals(lang, "Japanese", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Names without a case here, such as "Dansk", reach the default and return "ing".
        /// </summary>
        private string SelectedLanguageCode()
        {
            switch (SelectedUiLanguage())
            {
                case "English": return "ing";
                case "Italiano": return "ita";
                case "Français": return "fra";
                case "Español": return "spa";
                case "Deutsch": return "ted";
                case "日本語": return "ja";
                case "Japanese": return "ja";
                default: return "ing";
            }
        }

        private string SelectedFaultLanguageCode()
        {
            // Fault descriptions follow the same selected language.
            switch (SelectedUiLanguage())
            {
                // "Dansk" has its own code here, unlike SelectedLanguageCode. Any name not listed
                // maps to "ing".
                case "Dansk": return "dan";
                case "English": return "ing";
                case "Italiano": return "ita";
                case "Français": return "fra";
                case "Español": return "spa";
                case "Deutsch": return "ted";
                case "日本語": return "ja";
                case "Japanese": return "ja";
                default: return "ing";
            }
        }

        private string SelectedDisplayLanguageCode()
        {
            // Display units follow the visible UI language too.
            switch (SelectedUiLanguage())
            {
                // Uses the same mapping as the fault codes, so "Dansk" gives "dan" and an unknown
                // name gives "ing".
                case "Dansk": return "dan";
                case "English": return "ing";
                case "Italiano": return "ita";
                case "Français": return "fra";
                case "Español": return "spa";
                case "Deutsch": return "ted";
                case "日本語": return "ja";
                case "Japanese": return "ja";
                default: return "ing";
            }
        }

        /// <summary>
        /// Assigning DisplayMember again makes the combo re-read each item's text. The saved index
        /// is then restored in case the reset moved the selection, and any exception is swallowed
        /// so a refresh never throws.
        /// </summary>
        private void RefreshEcuComboDisplay()
        {
            try
            {
                if (_ecuCombo == null) return;
                int idx = _ecuCombo.SelectedIndex;
                _ecuCombo.BeginUpdate();
                _ecuCombo.DisplayMember = string.Empty;
                _ecuCombo.EndUpdate();
                if (idx >= 0 && idx < _ecuCombo.Items.Count) _ecuCombo.SelectedIndex = idx;
                _ecuCombo.Invalidate();
            }
            catch { }
        }

        private bool IsAllObd2Vehicle(VehicleItem vehicle)
        {
            return vehicle != null && string.Equals(vehicle.id, AllObd2VehicleId, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsAllObd2Ecu(EcuCatalogItem ecu)
        {
            return ecu != null && (string.Equals(ecu.id, AllObd2EcuId, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(ecu.dir, AllObd2EcuId, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsAllPinEcu(EcuCatalogItem ecu)
        {
            return ecu != null && (string.Equals(ecu.id, AllPinEcuId, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(ecu.dir, AllPinEcuId, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsAllScanEcu(EcuCatalogItem ecu)
        {
            return IsAllObd2Ecu(ecu) || IsAllPinEcu(ecu);
        }

        /// <summary>
        /// Prefers the combo's live selection. If the combo is absent or its item isn't an
        /// EcuCatalogItem, it uses _currentCatalogEcu.
        /// </summary>
        private bool IsAllScanSelection()
        {
            EcuCatalogItem ecu = _ecuCombo != null ? _ecuCombo.SelectedItem as EcuCatalogItem : _currentCatalogEcu;
            if (ecu == null) ecu = _currentCatalogEcu;
            return IsAllScanEcu(ecu);
        }

        private bool IsAllPinSelection()
        {
            EcuCatalogItem ecu = _ecuCombo != null ? _ecuCombo.SelectedItem as EcuCatalogItem : _currentCatalogEcu;
            if (ecu == null) ecu = _currentCatalogEcu;
            return IsAllPinEcu(ecu);
        }

        /// <summary>
        /// Builds the OBD2 sentinel entry for the ECU list. Only K-line flags are set, the CAN flag
        /// is off, and no files or ECU number are attached.
        /// </summary>
        private EcuCatalogItem MakeAllObd2EcuItem()
        {
            return new EcuCatalogItem
            {
                id = AllObd2EcuId,
                name = "ALL OBD2 ECUs - scan selected model",
                dir = AllObd2EcuId,
                helpDir = string.Empty,
                files = string.Empty,
                nEcu = 0,
                iso1 = string.Empty,
                iso2 = string.Empty,
                lines = new LineInfo { iso1 = true, iso2 = true, can = false, rs232 = false }
            };
        }

        /// <summary>
        /// The PIN sentinel sets only iso1, and its name comes from AllPinScanLabel for the current
        /// vehicle.
        /// </summary>
        private EcuCatalogItem MakeAllPinEcuItem()
        {
            return new EcuCatalogItem
            {
                id = AllPinEcuId,
                name = AllPinScanLabel(_currentVehicle) + " - scan selected model",
                dir = AllPinEcuId,
                helpDir = string.Empty,
                files = string.Empty,
                nEcu = 0,
                iso1 = string.Empty,
                iso2 = string.Empty,
                lines = new LineInfo { iso1 = true, iso2 = false, can = false, rs232 = false }
            };
        }

        /// <summary>
        /// Reads the pin count from the model's plug text: "3PIN adapter" matches the first pattern
        /// and gives 3, and "PIN 16" matches the second and gives 16. No match, or a value of zero
        /// or less, returns 0, and callers treat that as "no PIN access".
        /// </summary>
        private int GetModelDiagnosticPinNumber(VehicleItem vehicle)
        {
            string plug = GetModelPlugType(vehicle) ?? string.Empty;
            Match m = Regex.Match(plug, @"(\d+)\s*PIN", RegexOptions.IgnoreCase);
            if (!m.Success) m = Regex.Match(plug, @"PIN\s*(\d+)", RegexOptions.IgnoreCase);
            int pin;
            if (m.Success && int.TryParse(m.Groups[1].Value, out pin) && pin > 0)
                return pin;
            return 0;
        }

        private string AllPinScanLabel(VehicleItem vehicle)
        {
            GetModelDiagnosticPinNumber(vehicle);
            return "PIN A/B ALL ECUs (A=VCI PIN / B=Vehicle PIN)";
        }

        /// <summary>
        /// When the selection is not the PIN sentinel (which includes no selection at all) the
        /// label is "ALL OBD2 ECUs".
        /// </summary>
        private string AllScanSelectionLabel()
        {
            if (!IsAllPinSelection())
                return "ALL OBD2 ECUs";
            return AllPinScanLabel(_currentVehicle);
        }

        /// <summary>
        /// Resolved in this order: an ECU with a CAN line is always "OBD2 / CAN". An OBD2 model
        /// whose plug text mentions K-line, paired with a K-line ECU, gets the 3PIN adapter. Any
        /// other OBD2 model returns its own plug text. For example, plug "OBD2 K-line" with an iso1
        /// ECU gives "3PIN diagnostic adapter", while plug "OBD2" with the same ECU gives "OBD2".
        /// </summary>
        private string GetEcuConnectorPlugType(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            if (HasCanLine(ecu))
                return "OBD2 / CAN";

            string modelPlug = GetModelPlugType(vehicle) ?? string.Empty;
            bool modelObd2 = modelPlug.IndexOf("OBD2", StringComparison.OrdinalIgnoreCase) >= 0;
            bool ecuK = HasIso1Line(ecu) || HasIso2Line(ecu);

            if (modelObd2 && modelPlug.IndexOf("K-line", StringComparison.OrdinalIgnoreCase) >= 0 && ecuK)
                return "3PIN diagnostic adapter";
            if (modelObd2)
                return modelPlug;

            // A non-OBD2 model with a parsable pin count or "3PIN" in its text uses the adapter.
            // Otherwise the non-blank plug text is returned, and the last fallback is "OBD2 /
            // adapter".
            if (GetModelDiagnosticPinNumber(vehicle) > 0 || modelPlug.IndexOf("3PIN", StringComparison.OrdinalIgnoreCase) >= 0)
                return "3PIN diagnostic adapter";

            if (!string.IsNullOrWhiteSpace(modelPlug))
                return modelPlug;
            return "OBD2 / adapter";
        }

        /// <summary>
        /// Combines the connector text with the model's pin count. Connector "OBD2 / CAN" on a
        /// model whose plug text gives pin 3 yields "OBD / PIN A/B". Connector "3PIN diagnostic
        /// adapter" with pin 3 yields "PIN A/B". A model with no pin count yields "OBD2" in every
        /// case.
        /// </summary>
        private string GetEcuAccessType(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            string plug = GetEcuConnectorPlugType(vehicle, ecu) ?? string.Empty;
            bool obd2 = plug.IndexOf("OBD2", StringComparison.OrdinalIgnoreCase) >= 0 || plug.IndexOf("CAN", StringComparison.OrdinalIgnoreCase) >= 0;
            int pin = GetModelDiagnosticPinNumber(vehicle);
            if (obd2 && pin > 0) return "OBD / PIN A/B";
            if (pin > 0 && plug.IndexOf("3PIN", StringComparison.OrdinalIgnoreCase) >= 0) return "PIN A/B";
            if (obd2) return "OBD2";
            if (pin > 0) return "PIN A/B";
            return "OBD2";
        }

        /// <summary>
        /// True when the connector text contains "OBD2" or "CAN", and this decides which ECUs the
        /// OBD2 all-scan keeps.
        /// </summary>
        private bool EcuAccessIncludesObd2(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            string plug = GetEcuConnectorPlugType(vehicle, ecu) ?? string.Empty;
            return plug.IndexOf("OBD2", StringComparison.OrdinalIgnoreCase) >= 0
                || plug.IndexOf("CAN", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Both "PIN A/B" and "OBD / PIN A/B" contain "PIN", so an ECU reachable either way counts
        /// for the PIN scan.
        /// </summary>
        private bool EcuAccessIncludesPin(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            return GetEcuAccessType(vehicle, ecu).IndexOf("PIN", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private VehicleItem BuildAllObd2VehicleOption(IEnumerable<VehicleItem> vehicles)
        {
            return null;
        }

        /// <summary>
        /// Builds "vehicle name|ECU id|ECU name", with null parts as empty text. For example, a
        /// vehicle "M1" with ECU id "7" named "Engine" gives "M1|7|Engine". The detected-key set
        /// compares these keys ignoring case.
        /// </summary>
        private string AllObd2TargetKey(VehicleItem v, EcuCatalogItem e)
        {
            return (v == null ? string.Empty : v.name ?? string.Empty)
                + "|"
                + (e == null ? string.Empty : e.id ?? string.Empty)
                + "|"
                + (e == null ? string.Empty : e.name ?? string.Empty);
        }

        /// <summary>
        /// Returns the selected model paired with each of its ECUs. Duplicates are not removed, and
        /// list order is kept until the sort.
        /// </summary>
        private List<Tuple<VehicleItem, EcuCatalogItem>> EnumerateModelReleaseEcus(VehicleItem selectedVehicle)
        {
            List<Tuple<VehicleItem, EcuCatalogItem>> results = new List<Tuple<VehicleItem, EcuCatalogItem>>();
            if (selectedVehicle == null || selectedVehicle.ecus == null)
                return results;

            // Every ECU of the selected model with a diagnostic line or a definition file is kept.
            foreach (EcuCatalogItem ecu in selectedVehicle.ecus)
            {
                if (ecu == null) continue;
                // Sentinel rows and runtime-forward pseudo ECUs are never scan targets themselves.
                if (IsAllScanEcu(ecu)) continue;
                if (IsRuntimeBackendForwardPseudoEcu(ecu)) continue;

                bool hasLine = HasIso1Line(ecu) || HasIso2Line(ecu) || HasCanLine(ecu) || HasRs232Line(ecu);
                if (!hasLine)
                {
                    // An ECU with no declared line is still kept when its definition index entry
                    // names a non-blank file.
                    EcuDefIndexItem def = FindDefinition(selectedVehicle.name, ecu.name);
                    if (def == null || string.IsNullOrWhiteSpace(def.file)) continue;
                }

                results.Add(Tuple.Create(selectedVehicle, ecu));
            }

            return results;
        }

        /// <summary>
        /// Unlike EnumerateModelReleaseEcus, this also keeps ECUs that only have forward-mapping
        /// data or a blocked-connect status. It drops entries whose cleaned display name is blank.
        /// </summary>
        private List<Tuple<VehicleItem, EcuCatalogItem>> GetBackendMappedBrandObd2Targets(VehicleItem selectedVehicle)
        {
            List<Tuple<VehicleItem, EcuCatalogItem>> results = new List<Tuple<VehicleItem, EcuCatalogItem>>();
            if (selectedVehicle == null || selectedVehicle.ecus == null)
                return results;

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (EcuCatalogItem ecu in selectedVehicle.ecus)
            {
                if (ecu == null) continue;
                if (IsAllScanEcu(ecu)) continue;
                if (IsRuntimeBackendForwardPseudoEcu(ecu)) continue;
                if (string.IsNullOrWhiteSpace(CleanCustomerEcuDisplayName(ecu.name))) continue;

                bool hasLine = HasIso1Line(ecu) || HasIso2Line(ecu) || HasCanLine(ecu) || HasRs232Line(ecu);
                bool hasData = FindDefinition(selectedVehicle.name, ecu.name) != null;
                bool hasForwardTarget = !string.IsNullOrWhiteSpace(ecu.backendForwardFiles)
                    || !string.IsNullOrWhiteSpace(ecu.backendForwardSource)
                    || string.Equals(ecu.mapStatus, "NOT_MAPPED_CONNECT_BLOCKED", StringComparison.OrdinalIgnoreCase);
                if (!hasLine && !hasData && !hasForwardTarget)
                    continue;

                // Entries with the same id, name and dir (ignoring case) are added once, and the
                // first one wins.
                string key = (ecu.id ?? string.Empty) + "|" + (ecu.name ?? string.Empty) + "|" + (ecu.dir ?? string.Empty);
                if (!seen.Add(key))
                    continue;

                results.Add(Tuple.Create(selectedVehicle, ecu));
            }

            return results;
        }

        /// <summary>
        /// Chooses the target source from the selection and brand. A PIN sentinel selection is
        /// handed to the PIN scan. No vehicle, or the all-OBD2 pseudo vehicle, gives an empty list.
        /// </summary>
        private List<Tuple<VehicleItem, EcuCatalogItem>> GetAllObd2ScanTargets()
        {
            if (IsAllPinSelection())
                return GetAllPinScanTargets();

            List<Tuple<VehicleItem, EcuCatalogItem>> results = new List<Tuple<VehicleItem, EcuCatalogItem>>();
            VehicleItem selectedVehicle = _currentVehicle ?? (_modelCombo != null ? _modelCombo.SelectedItem as VehicleItem : null);
            if (selectedVehicle == null) return results;
            if (IsAllObd2Vehicle(selectedVehicle)) return results;

            // When no brand context is set, a fixed default key is used, which takes the generic
            // path below.
            string brandKey = BrandContext.Current != null ? BrandContext.Current.Key : "ferrari";

            if (string.Equals(brandKey, "maserati", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(brandKey, "lamborghini", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(brandKey, "astonmartin", StringComparison.OrdinalIgnoreCase))
            {
                // For the three listed brand keys, a model whose plug text lacks "OBD2" is still
                // scanned if it has mapped targets. A model with "OBD2" in its plug text goes on
                // even when the mapped list is empty.
                string plugCheck = GetModelPlugType(selectedVehicle);
                if (plugCheck.IndexOf("OBD2", StringComparison.OrdinalIgnoreCase) < 0 &&
                    GetBackendMappedBrandObd2Targets(selectedVehicle).Count == 0)
                    return results;

                List<Tuple<VehicleItem, EcuCatalogItem>> brandDiagTargets = SortAllObd2TargetsForRelease(GetBackendMappedBrandObd2Targets(selectedVehicle));
                return ApplyVinFilterAndSortToAllScanTargets(brandDiagTargets, selectedVehicle);
            }

            // All other brands need "OBD2" in the model plug text. After that, only ECUs whose
            // connector resolves to OBD2 or CAN are kept.
            if (GetModelPlugType(selectedVehicle).IndexOf("OBD2", StringComparison.OrdinalIgnoreCase) < 0)
                return results;

            List<Tuple<VehicleItem, EcuCatalogItem>> candidates = EnumerateModelReleaseEcus(selectedVehicle)
                .Where(t => EcuAccessIncludesObd2(t.Item1, t.Item2))
                .ToList();

            List<Tuple<VehicleItem, EcuCatalogItem>> sorted = SortAllObd2TargetsForRelease(candidates);
            return ApplyVinFilterAndSortToAllScanTargets(sorted, selectedVehicle);
        }

        /// <summary>
        /// Returns nothing for models without a parsable pin count, so the PIN scan needs both a
        /// PIN-capable model and ECUs whose access type includes PIN.
        /// </summary>
        private List<Tuple<VehicleItem, EcuCatalogItem>> GetAllPinScanTargets()
        {
            List<Tuple<VehicleItem, EcuCatalogItem>> results = new List<Tuple<VehicleItem, EcuCatalogItem>>();
            VehicleItem v = _currentVehicle ?? (_modelCombo != null ? _modelCombo.SelectedItem as VehicleItem : null);
            if (v == null) return results;
            if (IsAllObd2Vehicle(v)) return results;
            if (GetModelDiagnosticPinNumber(v) <= 0) return results;

            List<Tuple<VehicleItem, EcuCatalogItem>> candidates = EnumerateModelReleaseEcus(v)
                .Where(t => EcuAccessIncludesPin(t.Item1, t.Item2))
                .ToList();

            List<Tuple<VehicleItem, EcuCatalogItem>> sorted = SortAllObd2TargetsForRelease(candidates);
            return ApplyVinFilterAndSortToAllScanTargets(sorted, v);
        }

        // When targets were detected, only those are kept; otherwise every scan target is returned.
        private List<Tuple<VehicleItem, EcuCatalogItem>> GetAllObd2MainDiagnosticTargets()
        {
            // The full target list is rebuilt on every call, so detected keys that no longer match
            // any target simply drop out.
            List<Tuple<VehicleItem, EcuCatalogItem>> all = GetAllObd2ScanTargets();
            if (_allObd2DetectedTargetKeys.Count == 0)
                return all;

            return all.Where(t => _allObd2DetectedTargetKeys.Contains(AllObd2TargetKey(t.Item1, t.Item2))).ToList();
        }

        /// <summary>
        /// Both out values are reset first, so callers never see stale data on false. The path is
        /// filled in before the existence check, so a false result may still carry the path that
        /// was tried. Any exception is logged with a warning prefix and turns into false.
        /// </summary>
        private bool TryLoadDefinitionForTarget(VehicleItem vehicle, EcuCatalogItem ecu, out EcuDefinition def, out string path)
        {
            def = null;
            path = string.Empty;
            try
            {
                if (vehicle == null || ecu == null) return false;
                // Unlike the lookups in the target enumerators, this passes the vehicle's brand
                // key to FindDefinition.
                EcuDefIndexItem item = FindDefinition(vehicle.name, ecu.name, VehicleBrandKey(vehicle));
                if (item == null || string.IsNullOrWhiteSpace(item.file)) return false;
                path = DefinitionPathForIndex(item);
                if (!File.Exists(path)) return false;
                def = DeserializeDataFile<EcuDefinition>(path);
                return def != null;
            }
            catch (Exception ex)
            {
                AppendLog("ALL OBD2 definition load warning: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Does nothing outside simulation mode. If there are no choices, an information box is
        /// shown instead of the dialog.
        /// </summary>
        private void OpenSimulationFaultSelector()
        {
            if (!IsSimulationMode()) return;

            try
            {
                List<SimulationFaultChoice> choices = BuildSimulationFaultChoices();
                if (choices.Count == 0)
                {
                    MessageBox.Show(this,
                        TranslateUiRuntimeText("No fault definitions available for the selected ECU."),
                        TranslateUiRuntimeText("Simulation Faults"),
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                // Every control is created inside using blocks, so all of them are disposed once
                // the modal dialog returns.
                using (Form dlg = new Form())
                using (TableLayoutPanel root = new TableLayoutPanel())
                using (Label info = new Label())
                using (DataGridView grid = MakeGrid(new string[] { TranslateUiRuntimeText("Use"), "ECU", TranslateUiRuntimeText("Code"), TranslateUiRuntimeText("Fault") }))
                using (FlowLayoutPanel buttons = new FlowLayoutPanel())
                using (Button btnSelectAll = MakeActionButton(TranslateUiRuntimeText("Select All"), 110))
                using (Button btnClear = MakeActionButton(TranslateUiRuntimeText("Clear"), 90))
                using (Button btnSimulate = MakeActionButton(TranslateUiRuntimeText("Simulate Selected"), 155))
                using (Button btnClose = MakeActionButton(TranslateUiRuntimeText("Close"), 90))
                {
                    dlg.Text = TranslateUiRuntimeText("Simulation Faults");
                    try { dlg.Icon = this.Icon; } catch { }
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.ClientSize = new Size(940, 640);
                    dlg.MinimumSize = new Size(820, 520);

                    root.Dock = DockStyle.Fill;
                    root.RowCount = 3;
                    root.ColumnCount = 1;
                    root.Padding = new Padding(12);
                    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                    root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
                    dlg.Controls.Add(root);

                    info.Text = TranslateUiRuntimeText("Select faults to simulate. This is visible only in Simulation Mode and lets you reproduce realistic fault combinations for the selected ECU or ALL OBD2 ECUs.");
                    info.Dock = DockStyle.Fill;
                    info.TextAlign = ContentAlignment.MiddleLeft;
                    root.Controls.Add(info, 0, 0);

                    grid.Dock = DockStyle.Fill;
                    // The headers given to MakeGrid are dropped here and rebuilt, so that column 0
                    // is a real checkbox column. The click handler and both buttons depend on that
                    // index.
                    grid.Columns.Clear();
                    DataGridViewCheckBoxColumn colUse = new DataGridViewCheckBoxColumn();
                    colUse.HeaderText = TranslateUiRuntimeText("Use");
                    colUse.Width = 54;
                    colUse.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    grid.Columns.Add(colUse);
                    DataGridViewTextBoxColumn colECU = new DataGridViewTextBoxColumn();
                    colECU.HeaderText = "ECU";
                    colECU.Width = 270;
                    colECU.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    grid.Columns.Add(colECU);
                    DataGridViewTextBoxColumn colCode = new DataGridViewTextBoxColumn();
                    colCode.HeaderText = TranslateUiRuntimeText("Code");
                    colCode.Width = 80;
                    colCode.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    grid.Columns.Add(colCode);
                    DataGridViewTextBoxColumn colFault = new DataGridViewTextBoxColumn();
                    colFault.HeaderText = TranslateUiRuntimeText("Fault");
                    colFault.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    grid.Columns.Add(colFault);

                    grid.AllowUserToAddRows = false;
                    grid.AllowUserToDeleteRows = false;
                    grid.RowHeadersVisible = false;
                    grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
                    grid.EditMode = DataGridViewEditMode.EditOnEnter;

                    // In all-scan mode a bold, read-only header row is added whenever the
                    // vehicle|ECU pair differs from the previous choice. Only consecutive runs are
                    // grouped, so the choices must already come in group order.
                    string lastChoiceGroup = null;
                    foreach (SimulationFaultChoice item in choices)
                    {
                        string ecuName = item.Ecu != null ? DisplayEcuName(item.Ecu) : CurrentEcuTitle();
                        if (IsAllScanSelection())
                        {
                            string choiceGroup = (item.Vehicle != null ? item.Vehicle.name : string.Empty) + "|" + (item.Ecu != null ? item.Ecu.name : string.Empty);
                            if (!string.Equals(choiceGroup, lastChoiceGroup, StringComparison.OrdinalIgnoreCase))
                            {
                                int headerIndex = grid.Rows.Add(false, string.Empty, string.Empty, AllObd2GroupTitle(item.Vehicle, item.Ecu));
                                if (headerIndex >= 0 && headerIndex < grid.Rows.Count)
                                {
                                    DataGridViewRow h = grid.Rows[headerIndex];
                                    h.ReadOnly = true;
                                    // A null Tag marks a header row. The click handler, Select
                                    // All, Clear and Simulate all skip rows whose Tag isn't a
                                    // SimulationFaultChoice.
                                    h.Tag = null;
                                    h.DefaultCellStyle.BackColor = Dm(Color.FromArgb(235, 235, 235), DarkZebra);
                                    h.DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
                                }
                                lastChoiceGroup = choiceGroup;
                            }
                        }
                        // The code column falls back from code to id to address. A missing fault
                        // shows formatted empty text.
                        string code = FormatValue(item.Fault == null ? string.Empty : (item.Fault.code ?? item.Fault.id ?? item.Fault.address));
                        string desc = FaultDescriptionForLanguage(item.Fault);
                        int rowIndex = grid.Rows.Add(false, ecuName, code, desc);
                        if (rowIndex >= 0 && rowIndex < grid.Rows.Count)
                            grid.Rows[rowIndex].Tag = item;
                    }

                    root.Controls.Add(grid, 0, 1);

                    // A one-element array gives the handlers a shared flag. Select All sets it,
                    // and any single-row toggle or Clear resets it.
                    bool[] selectAllMode = new bool[] { false };
                    // Clicks in column 0 flip the checkbox value directly. A value that can't be
                    // converted counts as unchecked, and clicks on header rows and column headers
                    // (index -1) are ignored.
                    grid.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
                    {
                        if (e.RowIndex < 0 || e.ColumnIndex != 0)
                            return;

                        SimulationFaultChoice choice = grid.Rows[e.RowIndex].Tag as SimulationFaultChoice;
                        if (choice == null)
                            return;

                        bool current = false;
                        try { current = Convert.ToBoolean(grid.Rows[e.RowIndex].Cells[0].Value); } catch { }
                        grid.Rows[e.RowIndex].Cells[0].Value = !current;
                        selectAllMode[0] = false;
                    };

                    buttons.Dock = DockStyle.Fill;
                    buttons.FlowDirection = FlowDirection.LeftToRight;
                    buttons.WrapContents = false;
                    buttons.Padding = new Padding(0, 8, 0, 0);
                    // With left-to-right flow, the add order puts Close at the far left and Select
                    // All at the far right.
                    buttons.Controls.Add(btnClose);
                    buttons.Controls.Add(btnSimulate);
                    buttons.Controls.Add(btnClear);
                    buttons.Controls.Add(btnSelectAll);
                    root.Controls.Add(buttons, 0, 2);

                    btnSelectAll.Click += delegate
                    {
                        selectAllMode[0] = true;
                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            if (!row.IsNewRow && row.Tag is SimulationFaultChoice)
                                row.Cells[0].Value = true;
                        }
                    };
                    // Clear also applies an empty choice list right away, which removes loaded
                    // simulated faults without closing the dialog.
                    btnClear.Click += delegate
                    {
                        selectAllMode[0] = false;
                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            if (!row.IsNewRow && row.Tag is SimulationFaultChoice)
                                row.Cells[0].Value = false;
                        }
                        ApplySimulationFaultChoices(new List<SimulationFaultChoice>());
                    };
                    btnClose.Click += delegate { dlg.Close(); };
                    // Collects checked rows that carry a non-null fault and applies them, even
                    // when the list is empty. Every path then shows the faults view and closes the
                    // dialog.
                    btnSimulate.Click += delegate
                    {
                        List<SimulationFaultChoice> selectedChoices = new List<SimulationFaultChoice>();
                        foreach (DataGridViewRow row in grid.Rows)
                        {
                            if (row == null || row.IsNewRow)
                                continue;
                            bool use = false;
                            try { use = Convert.ToBoolean(row.Cells[0].Value); } catch { }
                            SimulationFaultChoice c = row.Tag as SimulationFaultChoice;
                            if (use && c != null && c.Fault != null)
                                selectedChoices.Add(c);
                        }
                        ApplySimulationFaultChoices(selectedChoices);

                        if (selectedChoices.Count == 0)
                        {
                            ShowMiddleView("faults");
                        }
                        else if (selectAllMode[0] && selectedChoices.Count == choices.Count)
                        {
                            ShowMiddleView("faults");
                            SetStatus("Simulation Select All loaded into Main Diagnostics: " + selectedChoices.Count + " fault(s).");
                        }
                        else
                        {
                            ShowMiddleView("faults");
                            SetStatus("Simulation selected faults loaded into Main Diagnostics: " + selectedChoices.Count + " fault(s).");
                        }
                        dlg.Close();
                    };

                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                // Any failure while building choices or the dialog is reported in an error box
                // rather than passed on to the caller.
                MessageBox.Show(this, ex.Message, "Simulation Faults", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
