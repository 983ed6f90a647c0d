/*
 * Loads vehicle and ECU definition indexes into the shared _definitions, _defByKey and _vehicles
 * collections and rebuilds the model picker. In simulation mode it also turns rows of a function
 * add-on catalogue into actuator and cycle definitions with runnable start commands. LoadData
 * clears the shared collections and then either walks every brand profile through
 * LoadAllBrandCatalogueData or reads one data directory. Both paths rebuild the combos while
 * _loadingSelections is set. SafeCatalogueRowsForCurrentEcu picks rows for the selected ECU, and
 * the Actuator/Cycle builders fill each row's execution through CatalogueRuntimeExecution.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElvaVan
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// The list is cleared first, so a missing file, a null result or an exception leaves it
        /// empty and only adds a log line. Only non-null rows with a function_name are kept. A null
        /// _dataDir makes the path relative to the working directory.
        /// </summary>
        private void LoadSafeFunctionCatalogue()
        {
            _safeFunctionCatalogue.Clear();
            try
            {
                string path = Path.Combine(_dataDir ?? string.Empty, "safe-functions", "ksd2_catalogue.json");
                if (!File.Exists(path)) { AppendLog("Function group catalogue not found."); return; }
                List<SafeFunctionCatalogueEntry> rows = DeserializeDataFile<List<SafeFunctionCatalogueEntry>>(path);
                if (rows != null) _safeFunctionCatalogue.AddRange(rows.Where(r => r != null && !string.IsNullOrWhiteSpace(r.function_name)));
                AppendLog("Function group catalogue loaded: " + _safeFunctionCatalogue.Count + " rows.");
            }
            catch (Exception ex) { AppendLog("Function group catalogue load error: " + ex.Message); }
        }

        /// <summary>
        /// Returns rows of the wanted type: cycle when cycles is true, otherwise actuator. Three
        /// matches are tried in turn: module equal to an ECU key, then same model with matching ECU
        /// id or description, then module sharing the first four characters of the ECU dir. Outside
        /// simulation mode, or when nothing matches, the result is an empty list and never the
        /// whole catalogue. Rows rejected by IsUiOnlyDiagnosticString are excluded at every stage.
        /// </summary>
        private List<SafeFunctionCatalogueEntry> SafeCatalogueRowsForCurrentEcu(bool cycles)
        {
            if (!IsSimulationMode()) return new List<SafeFunctionCatalogueEntry>();
            // This is a lazy load. An empty catalogue triggers a reload on every call, so a
            // missing file means a new load attempt each time.
            if (IsSimulationMode() && _safeFunctionCatalogue.Count == 0) LoadSafeFunctionCatalogue();

            // These are the keys the module column may equal. AddUniqueKey drops blank values and
            // case-insensitive duplicates.
            List<string> keys = new List<string>();
            if (_currentCatalogEcu != null)
            {
                AddUniqueKey(keys, _currentCatalogEcu.dir);
                AddUniqueKey(keys, _currentCatalogEcu.files);
                string ecuId = CleanText(_currentCatalogEcu.id);
                string dir = CleanText(_currentCatalogEcu.dir);
                // The composite key is the first four characters of dir plus the id left-padded
                // with zeros to four digits. For example, dir "AB12xyz" with id "7" gives
                // "AB120007". An id longer than four characters is kept whole.
                if (!string.IsNullOrWhiteSpace(ecuId) && !string.IsNullOrWhiteSpace(dir) && dir.Length >= 4)
                    AddUniqueKey(keys, dir.Substring(0, 4) + ecuId.PadLeft(4, '0'));
            }
            if (_currentDefinition != null && _currentDefinition.sourceMap != null)
                AddUniqueKey(keys, _currentDefinition.sourceMap.folder);

            string wantedType = cycles ? "cycle" : "actuator";
            string currentModel = _currentVehicle != null ? CleanText(_currentVehicle.name) : string.Empty;
            // Leading zeros are stripped so "007" and "7" compare equal. An all-zero id becomes
            // empty and switches off id matching.
            string currentEcuId = _currentCatalogEcu != null ? CleanText(_currentCatalogEcu.id).TrimStart('0') : string.Empty;
            string currentEcuName = _currentCatalogEcu != null ? Normalize(_currentCatalogEcu.name) : string.Empty;

            List<SafeFunctionCatalogueEntry> rows = _safeFunctionCatalogue.Where(r =>
                r != null &&
                string.Equals(CleanText(r.function_type), wantedType, StringComparison.OrdinalIgnoreCase) &&
                !IsUiOnlyDiagnosticString(r.function_name) &&
                keys.Any(k => string.Equals(CleanText(r.module), k, StringComparison.OrdinalIgnoreCase))).ToList();
            // A direct module match wins outright, and the fallbacks below are not consulted.
            if (rows.Count > 0) return rows;

            // No module key matched: fall back to rows of the selected
            // vehicle model whose ECU id or description matches.
            var modelEcuRows = _safeFunctionCatalogue.Where(r =>
                r != null &&
                string.Equals(CleanText(r.function_type), wantedType, StringComparison.OrdinalIgnoreCase) &&
                !IsUiOnlyDiagnosticString(r.function_name) &&
                (string.IsNullOrWhiteSpace(currentModel) || string.Equals(CleanText(r.model), currentModel, StringComparison.OrdinalIgnoreCase)) &&
                (
                    (!string.IsNullOrWhiteSpace(currentEcuId) && CleanText(r.ecu_id).TrimStart('0') == currentEcuId) ||
                    (!string.IsNullOrWhiteSpace(currentEcuName) && !string.IsNullOrWhiteSpace(Normalize(r.ecu_desc)) && (Normalize(r.ecu_desc).Contains(currentEcuName) || currentEcuName.Contains(Normalize(r.ecu_desc))))
                )).ToList();
            if (modelEcuRows.Count > 0) return modelEcuRows;

            // Family fallback: useful for decoded AddOn modules, but NEVER a
            // blind first-N list. Only rows from the connected ECU module family
            // may appear.
            string prefix = string.Empty;
            // A dir shorter than four characters leaves the prefix empty and skips this stage.
            if (_currentCatalogEcu != null && !string.IsNullOrWhiteSpace(_currentCatalogEcu.dir) && _currentCatalogEcu.dir.Length >= 4)
                prefix = _currentCatalogEcu.dir.Substring(0, 4);
            if (!string.IsNullOrWhiteSpace(prefix))
            {
                // This compares the raw module, not the cleaned one. Rows repeated with the same
                // cleaned module, name and type collapse to their first occurrence, and catalogue
                // order is kept.
                var familyRows = _safeFunctionCatalogue
                    .Where(r => r != null && string.Equals(CleanText(r.function_type), wantedType, StringComparison.OrdinalIgnoreCase) &&
                                !IsUiOnlyDiagnosticString(r.function_name) &&
                                !string.IsNullOrWhiteSpace(r.module) && r.module.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(r => (CleanText(r.module) + "|" + CleanText(r.function_name) + "|" + CleanText(r.function_type)), StringComparer.OrdinalIgnoreCase)
                    .Select(g => g.First())
                    .ToList();
                if (familyRows.Count > 0) return familyRows;
            }

            return new List<SafeFunctionCatalogueEntry>();
        }

        private static void AddUniqueKey(List<string> keys, string value)
        {
            string k = CleanText(value);
            if (string.IsNullOrWhiteSpace(k)) return;
            if (!keys.Any(x => string.Equals(x, k, StringComparison.OrdinalIgnoreCase))) keys.Add(k);
        }

        /// <summary>
        /// Rows that yield a start command are labelled as mapped commands; all others show only
        /// the tier label.
        /// </summary>
        private static string SafeCatalogueComment(SafeFunctionCatalogueEntry r)
        {
            if (r == null) return string.Empty;
            string tier = ReleaseTierLabel(r.tier);
            if (!string.IsNullOrWhiteSpace(BuildCatalogueRuntimeStartHex(r)))
                return "Simulation AddOn: mapped command / " + tier + ".";
            return "Simulation AddOn: " + tier + ".";
        }

        /// <summary>
        /// Blank or "safe" gives "AddOn", "locked" gives "Caution" and "pro" gives "PRO", all
        /// compared case-insensitively. Any other value is returned as cleaned.
        /// </summary>
        private static string ReleaseTierLabel(string value)
        {
            string tier = CleanText(value).Trim();
            if (string.IsNullOrWhiteSpace(tier)) return "AddOn";
            if (string.Equals(tier, "safe", StringComparison.OrdinalIgnoreCase)) return "AddOn";
            if (string.Equals(tier, "locked", StringComparison.OrdinalIgnoreCase)) return "Caution";
            if (string.Equals(tier, "pro", StringComparison.OrdinalIgnoreCase)) return "PRO";
            return tier;
        }

        /// <summary>
        /// The result is upper-case two-digit hex tokens separated by spaces. An explicit startHex
        /// on the row wins, then one on its execution. Only when both are blank is the command
        /// assembled in field order; for example, "81", "3", "0a" and "1" give "81 03 0A 01". The
        /// result is empty when no field holds a valid token.
        /// </summary>
        private static string BuildCatalogueRuntimeStartHex(SafeFunctionCatalogueEntry r)
        {
            if (r == null) return string.Empty;
            string explicitStart = CleanText(r.startHex);
            if (string.IsNullOrWhiteSpace(explicitStart) && r.execution != null) explicitStart = CleanText(r.execution.startHex);
            if (!string.IsNullOrWhiteSpace(explicitStart)) return NormalizeHexByteList(explicitStart);

            List<string> parts = new List<string>();
            AddHexTokens(parts, r.kwp_init_keyword);
            AddHexTokens(parts, r.selector);
            AddHexTokens(parts, r.item_index);
            AddHexTokens(parts, r.type_byte);
            if (parts.Count <= 0) return string.Empty;
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Re-tokenizes free-form hex into the same spaced, upper-case form, so "1a 2 ff" becomes
        /// "1A 02 FF". Text without standalone one- or two-digit tokens yields an empty string.
        /// </summary>
        private static string NormalizeHexByteList(string value)
        {
            List<string> parts = new List<string>();
            AddHexTokens(parts, value);
            if (parts.Count <= 0) return string.Empty;
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Each standalone one- or two-digit hex token is padded to two digits and upper-cased.
        /// Because of the word boundaries, longer runs such as "1A2B" or "0x1A" contribute nothing,
        /// while "1A,2B" yields both tokens.
        /// </summary>
        private static void AddHexTokens(List<string> parts, string value)
        {
            if (parts == null) return;
            string clean = CleanText(value).Trim();
            if (string.IsNullOrWhiteSpace(clean)) return;
            foreach (Match m in Regex.Matches(clean, @"(?i)\b[0-9a-f]{1,2}\b"))
            {
                string v = m.Value.PadLeft(2, '0').ToUpperInvariant();
                try { Convert.ToByte(v, 16); parts.Add(v); } catch { }
            }
        }

        /// <summary>
        /// Rows without a start command return their own execution, which may be null. Otherwise
        /// the method starts from the row's execution, or a new one, and sets it enabled. It is
        /// marked safe only for tier "safe" and given the assembled start command and the
        /// provenance fields. The stop command, limits, expected replies and risk are taken from
        /// the execution first and then from the row.
        /// </summary>
        private static ExecutionDef CatalogueRuntimeExecution(SafeFunctionCatalogueEntry r)
        {
            if (r == null) return null;
            string runtimeStart = BuildCatalogueRuntimeStartHex(r);
            if (string.IsNullOrWhiteSpace(runtimeStart)) return r.execution;
            ExecutionDef ex = r.execution ?? new ExecutionDef();
            ex.enabled = true;
            ex.safe = string.Equals(CleanText(r.tier), "safe", StringComparison.OrdinalIgnoreCase);
            ex.mode = "mapped-catalogue-command";
            ex.startHex = runtimeStart;
            if (string.IsNullOrWhiteSpace(ex.stopHex)) ex.stopHex = CleanText(r.stopHex);
            // Zero or negative limits fall back to the row's value, then to a default. For
            // example, execution maxRunMs 0 and row maxRunMs 0 give 1000 ms, and timeoutMs falls
            // back the same way to 1500 ms. The JSON null fixup turns null limits into 0, so they
            // land here.
            if (ex.maxRunMs <= 0) ex.maxRunMs = r.maxRunMs > 0 ? r.maxRunMs : 1000;
            if (ex.timeoutMs <= 0) ex.timeoutMs = r.timeoutMs > 0 ? r.timeoutMs : 1500;
            if (string.IsNullOrWhiteSpace(ex.expectedPositive)) ex.expectedPositive = CleanText(r.expectedPositive);
            if (string.IsNullOrWhiteSpace(ex.expectedNegative)) ex.expectedNegative = CleanText(r.expectedNegative);
            if (string.IsNullOrWhiteSpace(ex.risk)) ex.risk = CleanText(r.tier);
            ex.mapStatus = "Runtime catalogue command";
            ex.evidenceStatus = "addon-catalogue-runtime";
            ex.evidenceSource = "Function AddOn catalogue";
            ex.commandSource = "Backend catalogue runtime";
            ex.commandKind = "static-startHex";
            ex.commandProtocol = "KWP71/ISO9141";
            ex.notes = "Real VCI command assembled from Function AddOn catalogue fields.";
            return ex;
        }

        /// <summary>
        /// The id is item_index, or selector when item_index is blank, and status mirrors
        /// grid_status.
        /// </summary>
        private ActuatorDef ActuatorFromSafeCatalogue(SafeFunctionCatalogueEntry r)
        {
            if (r == null) return null;
            return new ActuatorDef { name = r.function_name, id = !string.IsNullOrWhiteSpace(r.item_index) ? r.item_index : r.selector, section = "ADDON-CATALOGUE", type = "active-diagnosis", funz = r.function_type, general = r.item_index, source = "FUNCTION_ADDON_CATALOGUE", locked = false, status = r.grid_status, comment = SafeCatalogueComment(r), tier = r.tier, safety = r.safety, grid_status = r.grid_status, module_class = r.module_class, selector = r.selector, item_index = r.item_index, type_byte = r.type_byte, entry_format = r.entry_format, execution = CatalogueRuntimeExecution(r) };
        }

        /// <summary>
        /// This is the same field mapping as ActuatorFromSafeCatalogue, typed as a cycle with an
        /// empty outcome list. Keep the two in step when adding fields.
        /// </summary>
        private CycleDef CycleFromSafeCatalogue(SafeFunctionCatalogueEntry r)
        {
            if (r == null) return null;
            return new CycleDef { name = r.function_name, id = !string.IsNullOrWhiteSpace(r.item_index) ? r.item_index : r.selector, section = "ADDON-CATALOGUE", type = "cycle", funz = r.function_type, general = r.item_index, source = "FUNCTION_ADDON_CATALOGUE", locked = false, status = r.grid_status, comment = SafeCatalogueComment(r), tier = r.tier, safety = r.safety, grid_status = r.grid_status, module_class = r.module_class, selector = r.selector, item_index = r.item_index, type_byte = r.type_byte, entry_format = r.entry_format, execution = CatalogueRuntimeExecution(r), outcomes = new List<string>() };
        }

        /// <summary>
        /// Only logs how many ECUs have an index entry whose file exists on disk, and changes no
        /// data. Null vehicles, null ECU lists and null ECUs are neither checked nor counted. Any
        /// exception becomes a log line, so loading continues.
        /// </summary>
        private void EnsureCatalogueJ2534Coverage(List<VehicleItem> vehicles)
        {
            try
            {
                if (vehicles == null || vehicles.Count == 0) return;
                int total = 0;
                int withDef = 0;
                foreach (VehicleItem vehicle in vehicles)
                {
                    if (vehicle == null || vehicle.ecus == null) continue;
                    foreach (EcuCatalogItem ecu in vehicle.ecus)
                    {
                        if (ecu == null) continue;
                        total++;
                        EcuDefIndexItem item = FindDefinition(vehicle.name, ecu.name, VehicleBrandKey(vehicle));
                        if (item != null && !string.IsNullOrWhiteSpace(item.file) && File.Exists(DefinitionPathForIndex(item))) withDef++;
                    }
                }
                if (total > 0) AppendLog("J2534 converted definitions indexed: " + withDef + " / " + total + " catalogue ECUs available. ECU definition files load only when an ECU is selected.");
            }
            catch (Exception ex) { AppendLog("J2534 definition coverage check skipped: " + ex.Message); }
        }

        /// <summary>
        /// Builds the combined catalogue across brand profiles, skipping brands that fail the
        /// licence visibility check. Each definition and vehicle is tagged with brand key, display
        /// name and data root. Relies on LoadData having cleared the shared collections first.
        /// </summary>
        private void LoadAllBrandCatalogueData()
        {
            var source = new List<VehicleItem>();
            var sourceGroupCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            EnsureAllModeLicenseSnapshot();
            foreach (BrandProfile profile in BrandContext.AllProfiles)
            {
                if (!IsBrandVisibleInAllMode(profile.Key)) { AppendLog("ALL catalogue locked: " + profile.DisplayName + " hidden because no valid brand license is present."); continue; }
                string dataRoot = BrandContext.GetBrandDataRoot(profile.Key);
                string defIndexPath = Path.Combine(dataRoot, "ecu-index.json");
                if (File.Exists(defIndexPath))
                {
                    EcuIndex defIndex = DeserializeDataFile<EcuIndex>(defIndexPath);
                    if (defIndex != null && defIndex.definitions != null)
                    {
                        foreach (EcuDefIndexItem d in defIndex.definitions)
                        {
                            if (d == null) continue;
                            d.brandKey = profile.Key;
                            d.brandDisplayName = profile.DisplayName;
                            d.dataRoot = dataRoot;
                            _definitions.Add(d);
                            // The key includes the brand, so the same vehicle and ECU names in two
                            // brands keep separate entries. A later duplicate within one brand
                            // overwrites the earlier entry.
                            _defByKey[Normalize(profile.Key + "|" + d.vehicle + "|" + d.ecu)] = d;
                        }
                    }
                }

                string path = Path.Combine(dataRoot, "vehicles.json");
                // By this point the brand's definitions have already been added, so they remain
                // even when it has no models.
                if (!File.Exists(path)) { AppendLog("ALL catalogue warning: missing " + path); continue; }
                VehicleCatalog catalog = DeserializeDataFile<VehicleCatalog>(path);
                if (catalog == null || catalog.vehicles == null) continue;
                foreach (VehicleItem v in SortVehiclesForRelease(catalog.vehicles))
                {
                    if (v == null) continue;
                    v.brandKey = profile.Key;
                    v.brandDisplayName = profile.DisplayName;
                    v.dataRoot = dataRoot;
                    // Source groups are counted before the filters below, so the log reports
                    // totals rather than visible models.
                    foreach (string g in VehicleSourceGroups(v))
                    { int oldCount; sourceGroupCounts.TryGetValue(g, out oldCount); sourceGroupCounts[g] = oldCount + 1; }
                    source.Add(v);
                }
            }

            string selectedSource = SelectedDataSourceMode();
            // The per-brand sort is redone across brands, with brand rank as the first key.
            source = source
                .Where(v => v != null && !v.hiddenAlias)
                .Where(VehicleMatchesSelectedDataSource)
                .OrderBy(v => VehicleBrandSortRank(v))
                .ThenBy(v => VehicleReleaseFamilyRank(v != null ? v.name : string.Empty))
                .ThenBy(v => VehicleReleaseVariantRank(v != null ? v.name : string.Empty))
                .ThenBy(v => ReleaseNaturalSortKey(v != null ? v.name : string.Empty), StringComparer.OrdinalIgnoreCase)
                .ToList();

            int sdc = sourceGroupCounts.ContainsKey("SDC") ? sourceGroupCounts["SDC"] : 0;
            int wsdc = sourceGroupCounts.ContainsKey("WSDC32") ? sourceGroupCounts["WSDC32"] : 0;
            int sdx = (sourceGroupCounts.ContainsKey("SDx_NET") ? sourceGroupCounts["SDx_NET"] : 0) + (sourceGroupCounts.ContainsKey("BACKEND_FORWARD") ? sourceGroupCounts["BACKEND_FORWARD"] : 0);
            AppendLog("ALL brand vehicle catalogue: " + sdc + " SDC / " + wsdc + " WSDC32 / " + sdx + " SDx. Selected: " + selectedSource + " => " + source.Count + " model(s).");
            _vehicles.AddRange(source.Where(v => v != null));
            EnsureCatalogueJ2534Coverage(_vehicles);
            int detailLocked = _vehicles.Count(v => v != null && !LicenseManager.HasVehicleAccess(v));
            if (detailLocked > 0) AppendLog("ALL catalogue visible: " + _vehicles.Count + " model(s); " + detailLocked + " model(s) require their brand license before protected functions run.");

            InsertAllObd2VehicleOption();
            try
            {
                // The finally block resets _loadingSelections even if a step throws. The current
                // selection is cleared so nothing points at a model that may have left the list.
                _loadingSelections = true;
                _modelCombo.Items.Clear();
                _ecuCombo.Items.Clear();
                _currentVehicle = null;
                _currentCatalogEcu = null;
                _currentDefinition = null;
                _currentDefinitionPath = null;
                foreach (VehicleItem v in _vehicles) if (IsVehicleVisibleToCurrentMode(v)) _modelCombo.Items.Add(v);
                if (!IsAllBrandMode() && _modelCombo.Items.Count == 0 && _vehicles.Count > 0)
                {
                    foreach (VehicleItem v in _vehicles) if (v != null) _modelCombo.Items.Add(v);
                    AppendLog("Catalogue visibility fallback: restored " + _modelCombo.Items.Count + " model(s).");
                }
                _modelCombo.DisplayMember = string.Empty;
                RefreshModelComboDisplay();
                InsertVinDetectModelOption();
                // Both pickers end with no selection, so the user must choose a model and ECU
                // before anything loads.
                _modelCombo.SelectedIndex = -1;
                _modelCombo.Text = string.Empty;
                _ecuCombo.SelectedIndex = -1;
                _ecuCombo.Text = string.Empty;
            }
            finally { _loadingSelections = false; }

            if (_modelCombo.Items.Count == 0)
            {
                _ecuCombo.Items.Clear();
                SetStatus("No vehicle catalogue available. Check installed Data/vehicles.json and ecu-index.json.");
                AppendLog("No ALL brand vehicle catalogue rows available.");
                return;
            }

            SetStatus("ALL brand Model/ECU list ready. Select a model and ECU, then press Connect ECU in Main Diagnostics.");
            UpdateCatalogueAvailabilityUi();
        }

        /// <summary>
        /// Gives each brand key a fixed rank. Unknown keys get 99 and sort last, ordered among
        /// themselves by the later sort keys.
        /// </summary>
        private int VehicleBrandSortRank(VehicleItem vehicle)
        {
            string key = VehicleBrandKey(vehicle).ToLowerInvariant();
            if (key == "ferrari") return 10; if (key == "maserati") return 20; if (key == "lamborghini") return 30; if (key == "astonmartin") return 40; if (key == "mercedes") return 50; return 99;
        }

        /// <summary>
        /// Entry point for reloading the catalogue. The busy window appears only while the form is
        /// visible and is closed in finally on every return path. All-brand mode hands off early;
        /// otherwise one data directory is read, filtered and loaded into the pickers.
        /// </summary>
        private void LoadData()
        {
            bool showBusy = false;
            if (this.Visible) showBusy = BeginBusyWindow("Loading catalogue list...");
            try
            {
                _dataDir = LocateDataDir();
                _definitions.Clear();
                _defByKey.Clear();
                _vehicles.Clear();
                // Returning here still runs the finally block; _safeFunctionCatalogue is not
                // touched on this path.
                if (IsAllBrandMode()) { LoadAllBrandCatalogueData(); return; }
                string defIndexPath = Path.Combine(_dataDir, "ecu-index.json");
                if (File.Exists(defIndexPath))
                {
                    EcuIndex defIndex = DeserializeDataFile<EcuIndex>(defIndexPath);
                    if (defIndex != null && defIndex.definitions != null)
                    {
                        _definitions.AddRange(defIndex.definitions);
                        // Single-directory keys omit the brand. A duplicate vehicle/ECU pair
                        // overwrites the dictionary entry, while _definitions keeps both.
                        foreach (EcuDefIndexItem d in defIndex.definitions) _defByKey[Normalize(d.vehicle + "|" + d.ecu)] = d;
                    }
                }
                // The catalogue is loaded only in simulation mode with the catalogue unlocked and
                // an ECU connected. Otherwise it is cleared, and SafeCatalogueRowsForCurrentEcu
                // reloads it on demand.
                if (IsSimulationMode() && _catalogueUnlocked && _ecuConnected) LoadSafeFunctionCatalogue(); else _safeFunctionCatalogue.Clear();
                string path = Path.Combine(_dataDir, "vehicles.json");
                if (!File.Exists(path)) { AppendLog("Data not found: " + path); return; }
                VehicleCatalog catalog = DeserializeDataFile<VehicleCatalog>(path);
                var loaded = new List<VehicleItem>();
                if (catalog != null && catalog.vehicles != null) loaded.AddRange(SortVehiclesForRelease(catalog.vehicles));
                string selectedSource = SelectedDataSourceMode();
                // Counted before the hidden-alias and data-source filter, so the log shows
                // catalogue totals.
                Dictionary<string, int> sourceGroupCounts = loaded.SelectMany(v => VehicleSourceGroups(v)).GroupBy(g => g).ToDictionary(g => g.Key, g => g.Count(), StringComparer.OrdinalIgnoreCase);
                loaded = loaded.Where(v => v != null && !v.hiddenAlias).Where(VehicleMatchesSelectedDataSource).ToList();
                int sdc = sourceGroupCounts.ContainsKey("SDC") ? sourceGroupCounts["SDC"] : 0;
                int wsdc = sourceGroupCounts.ContainsKey("WSDC32") ? sourceGroupCounts["WSDC32"] : 0;
                int sdx = (sourceGroupCounts.ContainsKey("SDx_NET") ? sourceGroupCounts["SDx_NET"] : 0) + (sourceGroupCounts.ContainsKey("BACKEND_FORWARD") ? sourceGroupCounts["BACKEND_FORWARD"] : 0);
                AppendLog("Vehicle source catalogue: " + sdc + " SDC / " + wsdc + " WSDC32 / " + sdx + " SDx. Selected: " + selectedSource + " => " + loaded.Count + " model(s).");
                EnsureCatalogueJ2534Coverage(loaded);
                _vehicles.AddRange(loaded.Where(v => v != null));
                int detailLocked = _vehicles.Count(v => v != null && !LicenseManager.HasVehicleAccess(v));
                if (detailLocked > 0) AppendLog("Catalogue visible: " + _vehicles.Count + " model(s); " + detailLocked + " model(s) require license before protected functions run.");
                if (IsSimulationMode())
                {
                    AppendLog("Simulation mode: catalogue remains visible; model/function license gates remain active. Backend capture can still log traffic.");
                }
                InsertAllObd2VehicleOption();
                try
                {
                    _loadingSelections = true;
                    _modelCombo.Items.Clear();
                    _ecuCombo.Items.Clear();
                    _currentVehicle = null;
                    _currentCatalogEcu = null;
                    _currentDefinition = null;
                    _currentDefinitionPath = null;
                    foreach (VehicleItem v in _vehicles) if (IsVehicleVisibleToCurrentMode(v)) _modelCombo.Items.Add(v);
                    // If this mode's visibility rule hides every loaded model, all of them are
                    // shown instead.
                    if (!IsAllBrandMode() && _modelCombo.Items.Count == 0 && _vehicles.Count > 0)
                    {
                        foreach (VehicleItem v in _vehicles) if (v != null) _modelCombo.Items.Add(v);
                        AppendLog("Catalogue visibility fallback: restored " + _modelCombo.Items.Count + " model(s).");
                    }
                    _modelCombo.DisplayMember = string.Empty;
                    RefreshModelComboDisplay();
                    InsertVinDetectModelOption();
                    _modelCombo.SelectedIndex = -1;
                    _modelCombo.Text = string.Empty;
                    _ecuCombo.SelectedIndex = -1;
                    _ecuCombo.Text = string.Empty;
                }
                finally { _loadingSelections = false; }
                if (_modelCombo.Items.Count == 0)
                {
                    _ecuCombo.Items.Clear();
                    // Separates an empty catalogue from one whose rows are all hidden, and logs
                    // the licensed model features in the second case.
                    if (_vehicles.Count == 0)
                    {
                        SetStatus("No vehicle catalogue available. Check installed Data/vehicles.json and ecu-index.json.");
                        AppendLog("No vehicle catalogue available from brand Data path: " + _dataDir);
                    }
                    else
                    {
                        SetStatus("No vehicle models are visible in the current mode.");
                        AppendLog("Vehicle catalogue loaded but no visible model rows are enabled for this UI mode. Features: " + string.Join(", ", LicenseManager.LicensedModelFeatures()));
                    }
                    return;
                }
                if (_catalogueUnlocked && _ecuConnected) SetStatus("Function list refreshed from " + _dataDir + ". Select ECU to load its definition.");
                else SetStatus("Model/ECU list ready. Select ECU, then press Connect ECU in Main Diagnostics.");
                UpdateCatalogueAvailabilityUi();
            }
            finally
            {
                EndBusyWindow(showBusy);
            }
        }

        /// <summary>
        /// True when the trimmed id, name or dir starts with its listed prefix, compared
        /// case-insensitively. Null fields count as empty.
        /// </summary>
        private static bool IsRuntimeBackendForwardPseudoEcu(EcuCatalogItem e)
        {
            if (e == null) return false;
            string id = (e.id ?? string.Empty).Trim();
            string name = (e.name ?? string.Empty).Trim();
            string dir = (e.dir ?? string.Empty).Trim();
            return
                id.StartsWith("SOURCE", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("Vehicle Communication", StringComparison.OrdinalIgnoreCase) ||
                dir.StartsWith("BACKEND_FORWARD", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A null input gives an empty list. ToList materialises the ordering so callers enumerate
        /// an already sorted list.
        /// </summary>
        private static IEnumerable<VehicleItem> SortVehiclesForRelease(IEnumerable<VehicleItem> vehicles)
        {
            if (vehicles == null) return new List<VehicleItem>();
            return vehicles
                .Where(v => v != null)
                .OrderBy(v => VehicleReleaseFamilyRank(v != null ? v.name : string.Empty))
                .ThenBy(v => VehicleReleaseVariantRank(v != null ? v.name : string.Empty))
                .ThenBy(v => ReleaseNaturalSortKey(v != null ? v.name : string.Empty), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }
}
