/*
 * Orders vehicle models and control units for display, fills the unit selector for the chosen
 * vehicle, loads the matching definition when a unit is picked, and fills the info grid with
 * labels in the selected language. Model ordering relies on two integer ranks, a family rank and a
 * variant rank. Unit ordering first applies a functional group rank (or a VIN prefix rank when a
 * plausible VIN and applicability data exist), then natural-sorted title and id keys.
 * PopulateEcuCombo runs on a model change and resets the unit and definition state, and
 * SelectCurrentEcu then runs on a unit change and fills that state again. Info grid rows carry
 * their key in Tag, so they can be relabelled, and rows with the same key can be replaced in
 * place.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns a coarse ordering rank for a model name. The checks run top to bottom and the
        /// first match wins, so order matters: "F430_Spider" normalises to "f430 spider" and
        /// returns 800. Names containing "strumenti" or "tool" return 9900 even when they also
        /// contain a number, and unmatched names return 8000, so they land after every listed
        /// family but before tool entries.
        /// </summary>
        private static int VehicleReleaseFamilyRank(string modelName)
        {
            string n = ReleaseSortText(modelName);

            // Release sequence for the bundled Ferrari vehicle catalogue.
            if (n.Contains("strumenti") || n.Contains("tool")) return 9900;

            if (n.Contains("348")) return 100;
            if (n.Contains("mondial")) return 120;
            if (n.Contains("512tr") || n.Contains("512 tr") || n.Contains("512")) return 140;
            // The word-boundary regex catches a bare "355" token without also matching it inside a
            // longer number.
            if (n.Contains("f355") || System.Text.RegularExpressions.Regex.IsMatch(n, @"\b355\b")) return 200;
            if (n.Contains("f50")) return 220;
            if (n.Contains("360")) return 300;
            if (n.Contains("456")) return 400;
            if (n.Contains("550") || n.Contains("f133")) return 500;
            if (n.Contains("575")) return 550;
            if (n.Contains("enzo")) return 600;
            if (n.Contains("612")) return 700;
            if (n.Contains("f430") || System.Text.RegularExpressions.Regex.IsMatch(n, @"\b430\b")) return 800;
            if (n.Contains("599")) return 900;
            if (n.Contains("california")) return 1000;
            if (n.Contains("458") || n.Contains("f458")) return 1100;

            // Fallback rank for any name that matches no listed family.
            return 8000;
        }

        /// <summary>
        /// Ranks a model within its family, so a lower value shows earlier. The first match wins:
        /// "f430 scuderia spider" returns 70 because the combined check runs before the plain
        /// "scuderia" check, "f430 spider" returns 20 and a plain "f430" falls through to 10.
        /// </summary>
        private static int VehicleReleaseVariantRank(string modelName)
        {
            string n = ReleaseSortText(modelName);

            // Inside one family, show the ordinary model first, then ELP/other.
            if (n.Contains("elp")) return 90;
            if (n.Contains("16m")) return 80;
            if (n.Contains("scuderia") && n.Contains("spider")) return 70;
            if (n.Contains("scuderia")) return 60;
            if (n.Contains("my08") && n.Contains("spider")) return 50;
            if (n.Contains("my08")) return 40;
            if (n.Contains("challenge")) return 30;
            if (n.Contains("spider")) return 20;
            if (n.Contains("gto")) return 20;
            if (n.Contains("my2002")) return 30;
            if (n.Contains("ry")) return 20;
            // The \bm\b pattern matches only a standalone "m" token, such as the "m" left after
            // separators in "456 m" become spaces.
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\bm\b") || n.Contains("456m")) return 40;
            return 10;
        }

        /// <summary>
        /// Returns a new list and never returns null, even for null input. Null entries are
        /// dropped. With VIN data in use, only units matching the VIN are kept and they are ordered
        /// by VIN prefix rank. Otherwise the functional group rank decides. Ties fall to the
        /// natural-sort title key and then to the id key.
        /// </summary>
        private List<EcuCatalogItem> SortEcusForRelease(VehicleItem vehicle, IEnumerable<EcuCatalogItem> ecus)
        {
            if (ecus == null) return new List<EcuCatalogItem>();

            // The VIN typed in the text box takes priority, and the stored current VIN is the
            // fallback.
            string currentVin = VinFromTextBoxOrEmpty();
            if (string.IsNullOrWhiteSpace(currentVin)) currentVin = CurrentVinOrEmpty();
            // VIN filtering needs both applicability data on the vehicle and a VIN that passes the
            // plausibility check. Without both, every non-null unit is kept.
            bool useVin = VehicleHasVinApplicabilityData(vehicle) && IsPlausibleVin(currentVin);

            IEnumerable<EcuCatalogItem> query = ecus.Where(e => e != null);
            if (useVin)
                query = query.Where(e => EcuMatchesDetectedVin(e, currentVin));

            // Release/readability order: all-ECU scan, all-pin scan, engine, transmission,
            // ABS/ESP/brakes, SRS, immobilizer, instrument/clock; then NQS/body/doors/suspension/steering;
            // climate/parking/TPMS; finally other gateway/proxy/unknown functions.
            return query
                .OrderBy(e => useVin ? EcuVinPrefixSortRank(e, currentVin) : EcuReleaseGroupRank(e))
                .ThenBy(e => ReleaseNaturalSortKey(CleanEcuDisplayTitle(e != null ? e.name : string.Empty)), StringComparer.OrdinalIgnoreCase)
                .ThenBy(e => ReleaseNaturalSortKey(e != null ? e.id : string.Empty), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Same ordering as the non-VIN path of SortEcusForRelease, applied to vehicle/unit pairs
        /// across models. Null tuples and tuples with no unit are dropped. LINQ ordering is stable,
        /// so fully tied pairs keep their input order.
        /// </summary>
        private List<Tuple<VehicleItem, EcuCatalogItem>> SortAllObd2TargetsForRelease(IEnumerable<Tuple<VehicleItem, EcuCatalogItem>> targets)
        {
            if (targets == null) return new List<Tuple<VehicleItem, EcuCatalogItem>>();

            return targets
                .Where(t => t != null && t.Item2 != null)
                .OrderBy(t => EcuReleaseGroupRank(t.Item2))
                .ThenBy(t => ReleaseNaturalSortKey(CleanEcuDisplayTitle(t.Item2 != null ? t.Item2.name : string.Empty)), StringComparer.OrdinalIgnoreCase)
                .ThenBy(t => ReleaseNaturalSortKey(t.Item2 != null ? t.Item2.id : string.Empty), StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Maps a unit to a display group by keyword regexes over its combined name, id, dir and
        /// files text, so a keyword in any of those fields counts. Null returns 999. The synthetic
        /// all-OBD2 and all-pin rows return 0 and 1 so they always lead. The first matching group
        /// wins, so a unit text containing both "engine" and "abs" ranks 10. Anything unmatched
        /// returns 120.
        /// </summary>
        private int EcuReleaseGroupRank(EcuCatalogItem ecu)
        {
            if (ecu == null) return 999;
            if (IsAllObd2Ecu(ecu)) return 0;
            if (IsAllPinEcu(ecu)) return 1;

            string n = EcuReleaseSortText(ecu);

            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(engine|motronic|injection|iniezione|bosch me|me7|me 7|dme|ecu dx|ecu sx|ecu dx sx|centralina motore|ncmdx|ncmsx|cmdx|cmsx)\b")) return 10;
            // Catches unit codes written with optional spaces or dots. After normalisation "M-5.2"
            // becomes "m 5.2", which matches \bm\s*5\.?2\b and ranks 10.
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\bm\s*2\.?7\b|\bm\s*5\.?2\b|\bme\s*7\.?1\b|\bme\s*7\.?3\b")) return 10;

            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(gearbox|transmission|cambio|cambiocorsa|clutch|frizione|f1|tcu|ncr|differential|differenziale|ediff|e diff)\b")) return 20;

            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(abs|asr|esp|cst|stability|brake|brakes|freno|freni|frenante|impianto frenante|ccm)\b")) return 30;

            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(airbag|srs)\b")) return 40;

            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(immobilizer|immobiliser|immo|antitheft|anti theft|antifurto|alarm|metasystem|meta system)\b")) return 50;

            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(instrument|cluster|dashboard|dash|odometer|odometro|quadro|cruscotto|strumenti|digitek)\b")) return 60;

            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(body|nqs|door|doors|porta|capote|roof|cabrio|window|glass|alzacristallo|node|nodo|lifter|locks|central locking)\b")) return 70;

            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(suspension|suspensions|sospension|sospensioni|skyhook|sachs|damper|dampers)\b")) return 80;
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(steering|power steering|eps|epas|servosterzo|volante)\b")) return 90;

            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(climate|air conditioning|a/c|ac |hvac|heater|heating|clima|climatizzatore|condizionatore|cond\.|diavia)\b")) return 100;
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"\b(parking|park|parcheggio|pdc|tpms|tyre|tire|pressure|pressione|pneumatici|radio|audio|infotainment|proxy|proxi|diagnostic socket)\b")) return 110;

            return 120;
        }

        /// <summary>
        /// Null fields become empty strings before joining with spaces, so the combined text never
        /// contains "null" and a null unit yields an empty string.
        /// </summary>
        private static string EcuReleaseSortText(EcuCatalogItem ecu)
        {
            if (ecu == null) return string.Empty;
            return ReleaseSortText((ecu.name ?? string.Empty) + " " + (ecu.id ?? string.Empty) + " " + (ecu.dir ?? string.Empty) + " " + (ecu.files ?? string.Empty));
        }

        /// <summary>
        /// Lowercases with the invariant culture, turns "/", "-" and "_" into spaces and collapses
        /// whitespace runs. Example: " F430_Scuderia-Spider " becomes "f430 scuderia spider". Every
        /// rank and key in this class runs on this form, so the keyword lists assume lowercase,
        /// space-separated words.
        /// </summary>
        private static string ReleaseSortText(string value)
        {
            string s = (value ?? string.Empty).ToLowerInvariant();
            s = s.Replace("/", " ").Replace("-", " ").Replace("_", " ");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            return s;
        }

        private static string ReleaseNaturalSortKey(string value)
        {
            // Natural-sort key: pad numeric runs so
            // V1.10.ECU sorts after V1.9.ECU.
            string s = ReleaseSortText(value);
            // Each digit run is left-padded to eight digits: "V1.10.ECU" becomes
            // "v00000001.00000010.ecu" and "V1.9.ECU" becomes "v00000001.00000009.ecu", so a
            // string comparison places 1.9 first. Runs longer than eight digits are left as they
            // are.
            return System.Text.RegularExpressions.Regex.Replace(
                s,
                @"\d+",
                m => m.Value.PadLeft(8, '0'));
        }

        /// <summary>
        /// Rebuilds the unit selector for the model now chosen in the model combo. The previous
        /// unit and definition are cleared first because they belonged to the old model.
        /// </summary>
        private void PopulateEcuCombo()
        {
            _currentVehicle = _modelCombo.SelectedItem as VehicleItem;
            _currentCatalogEcu = null;
            _currentDefinition = null;
            _currentDefinitionPath = null;
            _ecuCombo.Items.Clear();

            // With no model chosen, the selector stays empty and the info grid is not rebuilt.
            if (_currentVehicle == null)
            {
                UpdateCatalogueAvailabilityUi();
                return;
            }

            // The all-OBD2 row is added first whenever the plug type text contains "OBD2" in any
            // case, so it heads the list.
            if (GetModelPlugType(_currentVehicle).IndexOf("OBD2", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Keep the OBD-II scan selectable on OBD2 models, even where the
                // ECU catalogue is empty or incomplete.
                _ecuCombo.Items.Add(MakeAllObd2EcuItem());
            }

            // The all-pin row appears only when there are at least two pin targets, since a single
            // target is nothing to scan across.
            if (GetAllPinScanTargets().Count > 1)
                _ecuCombo.Items.Add(MakeAllPinEcuItem());

            // Backend forward pseudo-ECU rows remain hidden because they are
            // not diagnostic targets.
            int hiddenForwardItems = 0;
            // Recomputes the same VIN choice as SortEcusForRelease so that it can apply its own
            // VIN ordering below.
            string currentVin = VinFromTextBoxOrEmpty();
            if (string.IsNullOrWhiteSpace(currentVin)) currentVin = CurrentVinOrEmpty();
            bool useVinOrder = VehicleHasVinApplicabilityData(_currentVehicle) && IsPlausibleVin(currentVin);
            IEnumerable<EcuCatalogItem> comboSorted = SortEcusForRelease(_currentVehicle, _currentVehicle.ecus ?? new List<EcuCatalogItem>());
            // When VIN ordering applies, the list is re-ordered by VIN prefix rank and then by the
            // raw id, which replaces the title-based tie-break from the sort.
            if (useVinOrder)
                comboSorted = comboSorted
                    .Where(e => e == null || EcuMatchesDetectedVin(e, currentVin))
                    .OrderBy(e => EcuVinPrefixSortRank(e, currentVin))
                    .ThenBy(e => e != null ? e.id : string.Empty, StringComparer.OrdinalIgnoreCase);

            foreach (var ecu in comboSorted)
            {
                // Catalogue scan rows are skipped because the synthetic scan rows added above
                // already represent them.
                if (ecu == null || IsAllScanEcu(ecu)) continue;
                if (IsRuntimeBackendForwardPseudoEcu(ecu))
                {
                    hiddenForwardItems++;
                    continue;
                }
                _ecuCombo.Items.Add(ecu);
            }

            // Hidden rows are counted only so that the log can report how many were withheld.
            if (hiddenForwardItems > 0)
                AppendLog("Vehicle communication function rows hidden from ECU selector: " + hiddenForwardItems.ToString() + " item(s). Open the matched ECU and use Actions/Cycles/Coding after Connect ECU.");

            RefreshEcuComboDisplay();
            // The loading flag is raised while the selection is cleared, and the finally block
            // restores its earlier value even if setting the index or text throws.
            bool wasLoadingSelections = _loadingSelections;
            try
            {
                _loadingSelections = true;
                _ecuCombo.SelectedIndex = -1;
                _ecuCombo.Text = "";
            }
            finally
            {
                _loadingSelections = wasLoadingSelections;
            }

            // Rebuilds the info grid for the new model and refreshes the lights and availability
            // state.
            ShowVehicleInfo(_currentVehicle);
            UpdateConnectionLights();
            UpdateCatalogueAvailabilityUi();
            if (!_loadingSelections)
                SaveSettings();
        }

        /// <summary>
        /// Runs when a unit is picked. The previous definition is always discarded first, so a
        /// failed load leaves it null rather than leaving the last unit's definition in place.
        /// </summary>
        private void SelectCurrentEcu()
        {
            _currentCatalogEcu = _ecuCombo.SelectedItem as EcuCatalogItem;
            _currentDefinition = null;
            _currentDefinitionPath = null;

            // With no model or no unit, the ISO route selector is cleared, and the vehicle info is
            // shown again if a model remains.
            if (_currentVehicle == null || _currentCatalogEcu == null)
            {
                UpdateIsoRouteSelector(null);
                if (_currentVehicle != null) ShowVehicleInfo(_currentVehicle);
                UpdateCatalogueAvailabilityUi();
                return;
            }

            // Scan rows show the all-OBD2 info and return before any definition lookup or
            // connection light reset.
            if (IsAllScanEcu(_currentCatalogEcu))
            {
                // The scan rows have no definition of their own.
                UpdateIsoRouteSelector(null);
                _currentDefinition = null;
                _currentDefinitionPath = null;
                ShowAllObd2Info();
                UpdateCatalogueAvailabilityUi();
                if (!_loadingSelections) SaveSettings();
                return;
            }

            // Selecting an ECU loads the matching definition file.
            bool busyOpen = this.Visible && !_loadingSelections
                ? BeginBusyWindow("Loading ECU definition...")
                : false;
            try
            {
                // The lookup uses the model name and the catalogue unit name. When nothing
                // matches, the definition stays null and nothing is logged.
                var match = FindDefinition(_currentVehicle.name, _currentCatalogEcu.name);
                if (match != null)
                {
                    _currentDefinitionPath = DefinitionPathForIndex(match);
                    if (System.IO.File.Exists(_currentDefinitionPath))
                    {
                        try
                        {
                            // A read or parse failure is logged and the definition stays null, so
                            // the rest of the selection still runs.
                            _currentDefinition = DeserializeDataFile<EcuDefinition>(_currentDefinitionPath);
                        }
                        catch (Exception ex)
                        {
                            AppendLog("Definition load error: " + ex.Message);
                        }
                    }
                    else
                    {
                        AppendLog("Definition file missing: " + _currentDefinitionPath);
                    }
                }
            }
            finally
            {
                EndBusyWindow(busyOpen);
            }

            // Preserve a live link during catalogue browsing when the catalogue is
            // unlocked or the connection is to be kept; otherwise reset both lights.
            if (!_catalogueUnlocked && !_preserveConnectionDuringCatalogueSelection)
            {
                // Both flags are cleared together, so the unit and interface lights drop together
                // before UpdateConnectionLights repaints them.
                _ecuConnected = false;
                _vciConnected = false;
            }

            UpdateConnectionLights();

            UpdateIsoRouteSelector(_currentCatalogEcu);
            UpdateCatalogueAvailabilityUi();
            if (!_loadingSelections)
                SaveSettings();

            // Language is applied before the unit info is built, so the new rows get the current
            // labels.
            ApplyLanguage();
            ShowEcuInfo(_currentVehicle, _currentCatalogEcu);
        }

        /// <summary>
        /// Appends a label/value row. A null value shows as empty, and only non-empty text passes
        /// through ReleaseUiText. The key is stored in the row Tag so that RelabelInfoRows and
        /// UpsertInfoRowAtTop can find the row again.
        /// </summary>
        private void AddInfoRow(string key, object value)
        {
            if (_infoGrid == null) return;

            string displayValue = value == null ? string.Empty : Convert.ToString(value);
            if (!string.IsNullOrEmpty(displayValue)) displayValue = ReleaseUiText(displayValue);

            int rowIndex = _infoGrid.Rows.Add(new object[] { InfoLabel(key), displayValue });
            // The index is checked before the row is used, and the Tag is set only for a row that
            // exists.
            if (rowIndex >= 0 && rowIndex < _infoGrid.Rows.Count)
                _infoGrid.Rows[rowIndex].Tag = key;
            // Refresh the VIN field after every populated row.
            RefreshVinFromDetection();
        }

        /// <summary>
        /// Replaces every row with the given key (case-insensitive) with one row at insertAt, then
        /// advances insertAt past it. Successive calls therefore stack in call order: starting at
        /// 0, the first goes to row 0 and the next to row 1. An empty key or a missing grid returns
        /// without changing insertAt.
        /// </summary>
        private void UpsertInfoRowAtTop(ref int insertAt, string key, object value)
        {
            if (_infoGrid == null || string.IsNullOrEmpty(key)) return;
            string displayValue = value == null ? string.Empty : Convert.ToString(value);
            if (!string.IsNullOrWhiteSpace(displayValue)) displayValue = ReleaseUiText(displayValue);

            // The loop runs backwards so that each RemoveAt shifts only rows already visited.
            for (int i = _infoGrid.Rows.Count - 1; i >= 0; i--)
            {
                DataGridViewRow r = _infoGrid.Rows[i];
                if (r == null || r.IsNewRow) continue;
                if (string.Equals(r.Tag as string, key, StringComparison.OrdinalIgnoreCase))
                    _infoGrid.Rows.RemoveAt(i);
            }

            // Clamps the position to 0..row count, so a stale insertAt after removals still
            // inserts at a valid position, at the end at most.
            int row = Math.Max(0, Math.Min(insertAt, _infoGrid.Rows.Count));
            _infoGrid.Rows.Insert(row, new object[] { InfoLabel(key), displayValue });
            _infoGrid.Rows[row].Tag = key;
            insertAt = row + 1;
        }

        /// <summary>
        /// Moves the plug type, diagnostic pin and related-models rows to the top in that order.
        /// The pin row is placed only when a unit is selected.
        /// </summary>
        private void EnsureCurrentConnectionInfoRowsOnTop()
        {
            if (_infoGrid == null || _currentVehicle == null) return;
            int insertAt = 0;
            // Keep the model connector, ECU diagnostic pin and related models at the top.
            UpsertInfoRowAtTop(ref insertAt, "model_plug_type", GetModelPlugType(_currentVehicle));
            if (_currentCatalogEcu != null)
                UpsertInfoRowAtTop(ref insertAt, "diagnostic_pin", GetEcuDiagnosticPinLabel(_currentVehicle, _currentCatalogEcu));
            UpsertInfoRowAtTop(ref insertAt, "supported_under_models", GetSupportedUnderModelsText(_currentVehicle));
        }

        /// <summary>
        /// Rewrites only the label cell of each keyed row from its Tag, so values survive a
        /// language switch. Rows without a key keep their label.
        /// </summary>
        private void RelabelInfoRows()
        {
            if (_infoGrid == null) return;
            foreach (DataGridViewRow r in _infoGrid.Rows)
            {
                if (r == null || r.IsNewRow) continue;
                string key = r.Tag as string;
                if (!string.IsNullOrEmpty(key) && r.Cells.Count > 0)
                    r.Cells[0].Value = InfoLabel(key);
            }
        }

        /// <summary>
        /// The key is matched case-insensitively through ToLowerInvariant, and the language by its
        /// exact display name, with English as the fallback. Some keys such as model_plug_type,
        /// diagnostic_pin and the ISO selection keys always return fixed English text. An unknown
        /// key returns the key itself, and a null key returns an empty string.
        /// </summary>
        private string InfoLabel(string key)
        {
            string lang = SelectedUiLanguage();
            bool da = lang == "Dansk";
            bool it = lang == "Italiano";
            bool fr = lang == "Français";
            bool es = lang == "Español";
            bool de = lang == "Deutsch";

            switch ((key ?? "").ToLowerInvariant())
            {
                case "vehicle": return da ? "Køretøj" : (it ? "Veicolo" : (fr ? "Véhicule" : (es ? "Vehículo" : (de ? "Fahrzeug" : "Vehicle"))));
                case "ecu_count": return da ? "Antal ECU'er" : (it ? "Numero ECU" : (fr ? "Nombre ECU" : (es ? "Número de ECU" : (de ? "ECU-Anzahl" : "ECU count"))));
                case "source": return da ? "Kilde" : (it ? "Fonte" : (fr ? "Source" : (es ? "Fuente" : (de ? "Quelle" : "Source"))));
                case "model_plug_type": return "Model PlugType";
                case "supported_under_models": return "Supported under / other named models";
                case "ecu_access": return da ? "ECU-adgang" : (it ? "Accesso ECU" : (fr ? "Accès ECU" : (es ? "Acceso ECU" : (de ? "ECU-Zugang" : "ECU access"))));
                case "diagnostic_pin": return "ECU diagnostic pin";
                case "vehicle_vin": return "VIN";
                case "wsdc32_ecu_id": return da ? "ECU-ID" : (it ? "ID ECU" : (fr ? "ID ECU" : (es ? "ID ECU" : (de ? "ECU-ID" : "ECU ID"))));
                case "wsdc32_name": return da ? "ECU-navn" : (it ? "Nome ECU" : (fr ? "Nom ECU" : (es ? "Nombre ECU" : (de ? "ECU-Name" : "ECU Name"))));
                case "directory": return da ? "Mappe" : (it ? "Cartella" : (fr ? "Dossier" : (es ? "Carpeta" : (de ? "Ordner" : "Directory"))));
                case "help": return da ? "Hjælp" : (it ? "Aiuto" : (fr ? "Aide" : (es ? "Ayuda" : (de ? "Hilfe" : "Help"))));
                case "iso1": return da ? "ISO1" : (it ? "ISO1" : (fr ? "ISO1" : (es ? "ISO1" : (de ? "ISO1" : "ISO1"))));
                case "iso2": return da ? "ISO2" : (it ? "ISO2" : (fr ? "ISO2" : (es ? "ISO2" : (de ? "ISO2" : "ISO2"))));
                case "selected_iso": return "Selected ISO";
                case "active_iso": return "Active ISO";
                case "iso_route": return "ISO selection";
                case "iso2_note":
                    // Japanese is detected through the helper rather than by one exact name, and
                    // only this key has a Japanese label in this switch.
                    if (IsJapaneseLanguageName(lang)) return "ISO2注記";
                    return "ISO2 Note";
                case "lines": return da ? "Linjer" : (it ? "Linee" : (fr ? "Lignes" : (es ? "Líneas" : (de ? "Leitungen" : "Lines"))));
                case "definition_vehicle": return da ? "Definitionskøretøj" : (it ? "Veicolo definizione" : (fr ? "Véhicule définition" : (es ? "Vehículo definición" : (de ? "Definitionsfahrzeug" : "Definition Vehicle"))));
                case "definition_ecu": return da ? "Definitions-ECU" : (it ? "ECU definizione" : (fr ? "ECU définition" : (es ? "ECU definición" : (de ? "Definitions-ECU" : "Definition ECU"))));
                case "protocol": return da ? "Protokol" : (it ? "Protocollo" : (fr ? "Protocole" : (es ? "Protocolo" : (de ? "Protokoll" : "Protocol"))));
                case "baud": return da ? "Baudrate" : (it ? "Baud" : (fr ? "Baud" : (es ? "Baudios" : (de ? "Baudrate" : "Baud"))));
                case "address": return da ? "Adresse" : (it ? "Indirizzo" : (fr ? "Adresse" : (es ? "Dirección" : (de ? "Adresse" : "Address"))));
                case "j2534_transport": return da ? "J2534 transport" : (it ? "Trasporto J2534" : (fr ? "Transport J2534" : (es ? "Transporte J2534" : (de ? "J2534-Transport" : "J2534 Transport"))));
                case "j2534_init": return da ? "J2534 init" : (it ? "Init J2534" : (fr ? "Init J2534" : (es ? "Inicio J2534" : (de ? "J2534-Init" : "J2534 Init"))));
                case "_sd2_languages": return da ? "Sprog" : (it ? "Lingue" : (fr ? "Langues" : (es ? "Idiomas" : (de ? "Sprachen" : "Languages"))));
                case "_pc_strings": return da ? "Tekstressourcer" : (it ? "Risorse testo" : (fr ? "Ressources texte" : (es ? "Recursos de texto" : (de ? "Textressourcen" : "Text resources"))));
                case "_error_strings": return da ? "Fejltekster" : (it ? "Testi errore" : (fr ? "Textes défaut" : (es ? "Textos de error" : (de ? "Fehlertexte" : "Fault text resources"))));
                case "definition": return da ? "Definition" : (it ? "Definizione" : (fr ? "Définition" : (es ? "Definición" : (de ? "Definition" : "Definition"))));
                case "connection": return da ? "Forbindelse" : (it ? "Connessione" : (fr ? "Connexion" : (es ? "Conexión" : (de ? "Verbindung" : "Connection"))));
                case "protocol_engine": return da ? "Protokolmotor" : (it ? "Motore protocollo" : (fr ? "Moteur protocole" : (es ? "Motor de protocolo" : (de ? "Protokoll-Engine" : "Protocol Engine"))));
                case "traffic_probe": return da ? "Trafiktest" : (it ? "Test traffico" : (fr ? "Test trafic" : (es ? "Prueba de tráfico" : (de ? "Verkehrstest" : "Traffic Probe"))));
                case "last_action": return da ? "Sidste handling" : (it ? "Ultima azione" : (fr ? "Dernière action" : (es ? "Última acción" : (de ? "Letzte Aktion" : "Last action"))));
                case "init_address": return da ? "Init-adresse" : (it ? "Indirizzo init" : (fr ? "Adresse init" : (es ? "Dirección init" : (de ? "Init-Adresse" : "Init Address"))));
                case "selection": return da ? "Valg" : (it ? "Selezione" : (fr ? "Sélection" : (es ? "Selección" : (de ? "Auswahl" : "Selection"))));
            }
            return key ?? string.Empty;
        }

        /// <summary>
        /// These message helpers use the same exact-name checks as InfoLabel, then the Japanese
        /// helper, then English.
        /// </summary>
        private string TextNoConvertedDefinition()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Ingen konverteret J2534-definition endnu";
            if (lang == "Italiano") return "Nessuna definizione J2534 convertita ancora";
            if (lang == "Français") return "Aucune définition J2534 convertie pour le moment";
            if (lang == "Español") return "Aún no hay definición J2534 convertida";
            if (lang == "Deutsch") return "Noch keine konvertierte J2534-Definition";
            if (IsJapaneseLanguageName(lang)) return "変換済みJ2534定義はまだありません";
            return "No converted J2534 definition yet";
        }

        private string TextEcuInitConfirmed()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ECU init bekræftet via J2534 ISO9141/K-line";
            if (lang == "Italiano") return "Init ECU confermato via J2534 ISO9141/K-line";
            if (lang == "Français") return "Init ECU confirmé via J2534 ISO9141/K-line";
            if (lang == "Español") return "Init ECU confirmado por J2534 ISO9141/K-line";
            if (lang == "Deutsch") return "ECU-Init über J2534 ISO9141/K-line bestätigt";
            if (IsJapaneseLanguageName(lang)) return "J2534 ISO9141/KラインでECU初期化を確認";
            return "ECU init confirmed over J2534 ISO9141/K-line";
        }

        private string TextReadOnly()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "kun læsning";
            if (lang == "Italiano") return "sola lettura";
            if (lang == "Français") return "lecture seule";
            if (lang == "Español") return "solo lectura";
            if (lang == "Deutsch") return "nur Lesen";
            if (IsJapaneseLanguageName(lang)) return "読み取り専用";
            return "read-only";
        }

        /// <summary>
        /// Expects a non-null vehicle, since its ecus and source are read directly. The vehicle row
        /// goes to row 0, and insertAt starts at 1 so that the plug type and related-models rows
        /// sit directly beneath it before the count and source rows are appended.
        /// </summary>
        private void ShowVehicleInfo(VehicleItem v)
        {
            _infoGrid.Rows.Clear();
            AddInfoRow("vehicle", DisplayModelName(v));
            int insertAt = 1;
            UpsertInfoRowAtTop(ref insertAt, "model_plug_type", GetModelPlugType(v));
            UpsertInfoRowAtTop(ref insertAt, "supported_under_models", GetSupportedUnderModelsText(v));
            // A null unit list shows as "0" rather than failing.
            AddInfoRow("ecu_count", v.ecus == null ? "0" : v.ecus.Count.ToString());
            AddInfoRow("source", v.source);
            // The parameter and actuator grids are cleared without a null check, while the cycle
            // and programming grids are checked first.
            _paramGrid.Rows.Clear();
            _actuatorGrid.Rows.Clear();
            if (_cycleGrid != null) _cycleGrid.Rows.Clear();
            if (_programmingGrid != null) _programmingGrid.Rows.Clear();
        }
    }
}
