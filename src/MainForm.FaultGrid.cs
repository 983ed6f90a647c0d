/*
 * Decides which catalogue entries count as runnable cycles, actuators or visible faults, then
 * fills the fault grid from the current ECU definition or the ALL OBD2 catalogue. Each grid row
 * carries its FaultDef (or read result) in Tag, so later language refreshes and row selection can
 * recover the entry without parsing the cells again. Selecting a row resolves a FaultDef into
 * _selectedFaultHelp, and opening help then shows that fault's guided dialog or falls back to
 * listing the catalogue. Licence checks gate fault definitions, actuator text and help, and all
 * user-facing strings are chosen by comparing the selected UI language name. Legacy .HLP help goes
 * through the WinHelp API with a parsed numeric context ID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Cryptography;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Accepts a name as runnable when its lowercased, quote-stripped text contains any verb as
        /// a substring, so "Restart engine" passes through "start" and "Horn activation" through
        /// "activation", while "Read errors" or "Display" match nothing and return false.
        /// </summary>
        private static bool LooksLikeExecutableFunctionName(string raw)
        {
            // Cleaning, trimming and lowercasing come first so the UI-only check and the substring
            // tests all see the same normalised text.
            string t = CleanText(raw).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(t)) return false;
            if (IsUiOnlyDiagnosticString(t)) return false;
            string[] verbs = new[] { "check", "test", "activation", "activate", "command", "calibration", "learn", "reset", "configuration", "configure", "setting", "settings", "coding", "customization", "customisation", "bleed", "purge", "adjust", "run", "start", "stop", "initialize", "initialise" };
            foreach (string v in verbs) if (t.Contains(v)) return true;
            string[] subjects = new[] { "actuator", "sensor", "pedal", "switch", "lamp", "light", "warning", "tachometer", "accelerometer", "steering", "motor", "pump", "valve", "fan", "injector", "solenoid", "airbag", "abs", "clutch", "gear", "brake", "suspension", "bilstein", "iso code", "errors" };
            foreach (string s in subjects)
                if (t.Contains(s) && (t.Contains("check") || t.Contains("test") || t.Contains("activation"))) return true;
            return false;
        }

        /// <summary>
        /// The filters run from cheapest to most specific, and a row must clear every one before
        /// the positive tests at the end decide it.
        /// </summary>
        private static bool IsRealCycleCandidate(CycleDef c)
        {
            if (c == null || string.IsNullOrWhiteSpace(c.name)) return false;
            if (c.procedureStepOnly) return false;
            if (IsInternalTesterCheckName(c.name)) return false;
            if (IsUiOnlyDiagnosticString(c.name)) return false;
            // The id and the other fields are read through Convert.ToString, so a null or
            // non-string value becomes comparable lowercase text.
            string id = Convert.ToString(c.id ?? string.Empty).Trim().ToLowerInvariant();
            string sec = Convert.ToString(c.section ?? string.Empty).Trim().ToLowerInvariant();
            string source = Convert.ToString(c.source ?? string.Empty).Trim().ToLowerInvariant();
            string comment = Convert.ToString(c.comment ?? string.Empty).Trim().ToLowerInvariant();

            // MB.1 codefile is not a stream of real diagnostic checks. The embedded SDVIEWC.DLL .TXT
            // split creates many source-gap rows for menu/screen/function strings. Real cycles are
            // only rows with an actual .MENU stub/Menu identity/action/tier/safety/execution data.
            if (id == "-menu" || id == "-screen" || id == "-text") return false;
            // The " sd2 menu" marker keeps its leading space, so it matches only when another word
            // comes before it in the trimmed comment.
            if (comment.Contains(" sd2 menu") || comment.Contains("screen text") || comment.Contains("function text mapped")) return false;
            if (source == "sdc-c" && sec.StartsWith("c") && IsUiOnlyDiagnosticString(c.name)) return false;
            // Reject generated SDVIEWC function-table rows that are not real SD2 Cycle/Check identities.
            if (source == "sdc-c" && sec.StartsWith("c") && !LooksLikeExecutableFunctionName(c.name)) return false;
            // Any execution metadata is enough to keep the row; without it, a non-blank id alone
            // qualifies it.
            if (!string.IsNullOrWhiteSpace(c.tier) || !string.IsNullOrWhiteSpace(c.safety) || c.execution != null || !string.IsNullOrWhiteSpace(c.item_index)) return true;
            return !string.IsNullOrWhiteSpace(id);
        }

        /// <summary>
        /// Applies the same screening as the cycle filter, plus a fixed list of menu captions, and
        /// at the end requires a non-blank id when no execution metadata is present.
        /// </summary>
        private static bool IsRealActuatorCandidate(ActuatorDef a)
        {
            if (a == null || string.IsNullOrWhiteSpace(a.name)) return false;
            if (a.procedureStepOnly) return false;
            if (IsUiOnlyDiagnosticString(a.name)) return false;
            string id = Convert.ToString(a.id ?? string.Empty).Trim().ToLowerInvariant();
            // Quotes are removed before the caption comparison, so "\"Exit\"" still matches
            // "exit", while "Exit program" is not matched because the comparison needs the whole
            // name.
            string name = (a.name ?? string.Empty).Trim().Trim('"', '\'').Trim().ToLowerInvariant();
            string comment = (a.comment ?? string.Empty).Trim().ToLowerInvariant();

            if (id == "-menu" || id == "-screen" || id == "-text") return false;
            if (comment.Contains(" sd2 menu") || comment.Contains("menu mapped")) return false;
            if (comment.Contains("screen text") || comment.Contains("function text mapped")) return false;
            // These are exact whole-name matches against menu and screen captions that must never
            // become actuator rows.
            if (name == "main" || name == "errors" || name == "parameters" || name == "diagnosis" || name == "cycle" || name == "data acquisition" || name == "display" || name == "information" || name == "set printer" || name == "set printer..." || name == "exit" || name == "active diagnoses" || name == "acquisition without display" || name == "acquisition with display" || name == "tester/pc data acquisition reading environment" || name == "tester printout environment" || name == "tool bar" || name == "status bar" || name == "help index" || name == "protection" || name == "read errors" || name == "erase errors" || name == "print" || name == "help" || name == "return" || name == "back") return false;

            // Do not let SDVIEWC/TotalDefinitions UI menu strings become actuators.
            string source0 = (a.source ?? string.Empty).Trim().ToLowerInvariant();
            string section0 = (a.section ?? string.Empty).Trim().ToLowerInvariant();
            // Rows from either source tag must also look like a runnable function name, even if
            // they carry tier or execution data.
            if ((source0 == "sdc-d" || source0 == "sdc-c") && !LooksLikeExecutableFunctionName(a.name)) return false;
            if ((!string.IsNullOrWhiteSpace(a.tier) || !string.IsNullOrWhiteSpace(a.safety) || a.execution != null || !string.IsNullOrWhiteSpace(a.item_index))) return true;

            // Avoid generating fake actuator queries for display/info Subyt screen strings.
            if (a.id == null || id.Length == 0) return false;

            // Reaching here means the id was non-blank after trimming, so a whitespace-only id was
            // already rejected.
            return true;
        }

        /// <summary>
        /// Any PRO or add-on access gives the unlocked label. Otherwise a language name with no
        /// match falls through to English "Locked".
        /// </summary>
        private string ActuatorLockedText()
        {
            // Cycle add-on access also unlocks the actuator label here.
            if (IsProLicense() || HasAddOnActuatorAccess() || HasAddOnCycleAccess()) return TextUnlockedLabel();
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Låst";
            if (lang == "Italiano") return "Bloccato";
            if (lang == "Français") return "Verrouillé";
            if (lang == "Español") return "Bloqueado";
            if (lang == "Deutsch") return "Gesperrt";
            if (IsJapaneseLanguageName(lang)) return "ロック";
            return "Locked";
        }

        /// <summary>
        /// The message always goes to the status bar when it is non-blank, and a modal dialog is
        /// shown only when popup is true.
        /// </summary>
        private void ShowActuatorSafetyMessage(bool popup)
        {
            string msg;
            // Only add-on actuator or cycle access selects the standard-access message.
            if (IsProLicense()) msg = TextProUnlocksActuatorsCycles();
            else if (HasAddOnActuatorAccess() || HasAddOnCycleAccess()) msg = TextStandardFunctionAccessActive();
            else msg = TextProUnlocksActuatorsCycles();
            // A blank localized message skips both the status update and the popup.
            if (string.IsNullOrWhiteSpace(msg)) return;
            SetStatus(msg);
            if (popup) MessageBox.Show(this, msg, TextActuatorsTitle(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Turns the object-typed code, id and address fields into strings for joining, with null
        /// becoming empty.
        /// </summary>
        private static string FaultFieldForSourceFilter(object value)
        {
            return value == null ? string.Empty : Convert.ToString(value);
        }

        /// <summary>
        /// Hides a fault only when its combined text has both a source/catalogue-available marker
        /// and a backend marker. For example "LEO_DTC_SOURCE" holds both "LEO_DTC_SOURCE" and
        /// "LEO", so it is hidden, while "DTC CATALOGUE AVAILABLE" with no backend word stays
        /// visible.
        /// </summary>
        private static bool IsBackendForwardSourceOnlyFault(FaultDef f)
        {
            if (f == null) return false;
            // All fields are joined with spaces and uppercased, so the two markers may sit in
            // different fields and the match ignores case.
            string text = CleanText(string.Join(" ", new [] {
                FaultFieldForSourceFilter(f.code), FaultFieldForSourceFilter(f.id), FaultFieldForSourceFilter(f.address),
                f.name ?? string.Empty, f.description ?? string.Empty, f.source ?? string.Empty,
                f.status ?? string.Empty, f.section ?? string.Empty, f.comment ?? string.Empty,
                f.details ?? string.Empty, f.referenceDetails ?? string.Empty, f.general ?? string.Empty,
                f.help ?? string.Empty
            })).ToUpperInvariant();

            // Do not show backend/source references as faults. The visible fault
            // list must only show real catalogue/read-fault entries, not source triggers.
            bool meta = text.Contains("LEO_DTC_SOURCE") || text.Contains("LEO DTC SOURCE")
                     || text.Contains("DTC SOURCE AVAILABLE") || text.Contains("DTC CATALOGUE AVAILABLE")
                     || text.Contains("DTC CATALOG AVAILABLE");
            // These checks are plain substring tests, so "LEO" matches anywhere in the joined text
            // and not only as a separate word.
            bool backend = text.Contains("BACKEND") || text.Contains("LEO") || text.Contains("VEHICLE COMMUNICATION") || text.Contains(".DTC");
            return meta && backend;
        }

        /// <summary>
        /// Applies the same two-marker rule to a read result, but searches only its code,
        /// description, status and details.
        /// </summary>
        private static bool IsBackendForwardSourceOnlyFault(FaultResultItem f)
        {
            if (f == null) return false;
            // Missing fields become empty strings, so a partly filled read result is still tested.
            string text = CleanText(string.Join(" ", new [] { f.code ?? string.Empty, f.description ?? string.Empty, f.status ?? string.Empty, f.details ?? string.Empty })).ToUpperInvariant();
            bool meta = text.Contains("LEO_DTC_SOURCE") || text.Contains("LEO DTC SOURCE")
                     || text.Contains("DTC SOURCE AVAILABLE") || text.Contains("DTC CATALOGUE AVAILABLE")
                     || text.Contains("DTC CATALOG AVAILABLE");
            bool backend = text.Contains("BACKEND") || text.Contains("LEO") || text.Contains("VEHICLE COMMUNICATION") || text.Contains(".DTC");
            return meta && backend;
        }

        /// <summary>
        /// Always returns a new list, even for null or empty input, so callers can reassign the
        /// result without changing the definition's own list. Null entries pass the filter.
        /// </summary>
        private static List<FaultDef> VisibleFaultDefinitions(List<FaultDef> faults)
        {
            if (faults == null || faults.Count == 0) return new List<FaultDef>();
            return faults.Where(f => !IsBackendForwardSourceOnlyFault(f)).ToList();
        }

        /// <summary>
        /// Both branches fill the grid with catalogue rows. The ALL OBD2 branch returns before the
        /// per-ECU licence check and list.
        /// </summary>
        private void LoadDefinitionFaultRows()
        {
            // Rows are cleared first, so every early return below leaves an empty grid.
            if (_faultResultsGrid == null) return;
            _faultResultsGrid.Rows.Clear();
            if (IsAllScanSelection())
            {
                if (IsSimulationMode())
                {
                    // Marks simulation faults as loaded, so the per-ECU branch below will not log
                    // its auto-load message again while the flag stays set.
                    _simulationFaultsLoadedIntoMainDiagnostics = true;
                    LoadAllObd2FaultDefinitionRows();
                    SetStatus("Simulation ALL OBD2 fault catalogue loaded.");
                }
                else
                {
                    LoadAllObd2FaultDefinitionRows();
                }
                return;
            }
            // The auto-load message is written only the first time a simulation ECU's catalogue is
            // shown.
            if (IsSimulationMode() && !_simulationFaultsLoadedIntoMainDiagnostics)
            {
                _simulationFaultsLoadedIntoMainDiagnostics = true;
                AppendLog("Simulation fault catalogue auto-loaded for selected ECU after Connect ECU.");
            }
            if (!HasFaultDefinitionAccessForCurrentSelection())
            {
                // Grid Tag records the grid state as "locked", "empty" or null for a filled grid.
                _faultResultsGrid.Tag = "locked";
                if (_faultStatusLabel != null) _faultStatusLabel.Text = TextFaultDefinitionsLockedForModel();
                SetStatus(TextFaultDefinitionsLockedForModel());
                AppendLog("Fault definitions locked by model license: " + CurrentSelectedModelNameForLicense());
                return;
            }
            // A non-empty faults list wins, otherwise faultcodes is used, and a missing definition
            // gives an empty list. FindFaultDefinitionByCode and the catalogue opener choose their
            // list the same way.
            List<FaultDef> faults = _currentDefinition == null ? new List<FaultDef>() : ((_currentDefinition.faults != null && _currentDefinition.faults.Count > 0) ? _currentDefinition.faults : (_currentDefinition.faultcodes ?? new List<FaultDef>()));
            faults = VisibleFaultDefinitions(faults);
            ConfigureFaultResultsGridColumns();
            ApplyReadFaultOnlyDemoMode();
            // Rows are cleared again after column setup and demo-mode handling, so only the
            // definition rows added below fill the grid.
            _faultResultsGrid.Rows.Clear();
            if (faults == null || faults.Count == 0)
            {
                _faultResultsGrid.Tag = "empty";
                if (_faultStatusLabel != null) _faultStatusLabel.Text = "No fault definitions for this ECU";
                return;
            }
            _faultResultsGrid.Tag = null;
            // At most 500 rows are added, while the label below counts the full filtered list, so
            // 800 visible definitions give 500 rows and "800 fault definition(s)".
            foreach (FaultDef f in faults.Take(500))
            {
                // The ?? chain moves on only when a field is null, so an empty but non-null code
                // is still used before id or address.
                string code = FormatValue(f.code ?? f.id ?? f.address);
                string desc = FaultDescriptionForLanguage(f);
                string action = FaultHelpActionText(f);
                int rowIndex = _faultResultsGrid.Rows.Add(TextCatalogue(), code, desc, action);
                // Tag keeps the FaultDef so the language refresh and the help lookup can work from
                // the row.
                if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count) _faultResultsGrid.Rows[rowIndex].Tag = f;
            }
            _faultStatusLabel.Text = faults.Count.ToString() + " fault definition(s)";
        }

        /// <summary>
        /// Returns the first usable text in this order: the selected fault language's translation,
        /// trimmed and returned as is; the "ing" translation; the description; and then the name.
        /// Each of the last three is passed through ManualFunctionTranslation for the display
        /// language. If the selected code has no entry but "ing" holds "Sensor fault", the result
        /// is ManualFunctionTranslation("Sensor fault", display code).
        /// </summary>
        private string FaultDescriptionForLanguage(FaultDef f)
        {
            if (f == null) return string.Empty;
            string langCode = SelectedFaultLanguageCode();
            string selectedDisplayCode = SelectedDisplayLanguageCode();
            if (f.translations != null)
            {
                string tr;
                // An empty language code skips the direct lookup, and a blank translation counts
                // as missing.
                if (!string.IsNullOrEmpty(langCode) && f.translations.TryGetValue(langCode, out tr) && !string.IsNullOrWhiteSpace(tr)) return tr.Trim();
                if (f.translations.TryGetValue("ing", out tr) && !string.IsNullOrWhiteSpace(tr)) return ManualFunctionTranslation(tr.Trim(), selectedDisplayCode);
            }
            if (!string.IsNullOrWhiteSpace(f.description)) return ManualFunctionTranslation(f.description.Trim(), selectedDisplayCode);
            if (!string.IsNullOrWhiteSpace(f.name)) return ManualFunctionTranslation(f.name.Trim(), selectedDisplayCode);
            return string.Empty;
        }

        /// <summary>
        /// Uses the read result's own translations first, then the matching catalogue definition's
        /// full fallback chain, and only then the read result's description.
        /// </summary>
        private string FaultDescriptionForLanguage(FaultResultItem f)
        {
            if (f == null) return string.Empty;
            string langCode = SelectedFaultLanguageCode();
            if (f.translations != null)
            {
                string tr;
                if (!string.IsNullOrEmpty(langCode) && f.translations.TryGetValue(langCode, out tr) && !string.IsNullOrWhiteSpace(tr)) return tr.Trim();
                if (f.translations.TryGetValue("ing", out tr) && !string.IsNullOrWhiteSpace(tr)) return ManualFunctionTranslation(tr.Trim(), SelectedDisplayLanguageCode());
            }
            FaultDef def = FindFaultDefinitionByCode(f.code);
            if (def != null) return FaultDescriptionForLanguage(def);
            // Unlike the definition overload, a null or blank description still goes through
            // ManualFunctionTranslation as an empty string.
            return ManualFunctionTranslation(f.description ?? string.Empty, SelectedDisplayLanguageCode());
        }

        /// <summary>
        /// Rewrites all four cells of rows tagged with a FaultDef after a language change. Rows
        /// tagged with read results or nothing are left as they are, and any exception stops the
        /// refresh without being reported.
        /// </summary>
        private void RefreshFaultCatalogueRowsLanguage()
        {
            try
            {
                if (_faultResultsGrid == null) return;
                foreach (DataGridViewRow row in _faultResultsGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    FaultDef def = row.Tag as FaultDef;
                    if (def == null) continue;
                    // Column 0 is set to the catalogue label even for rows first added with
                    // "Mapped" by the catalogue opener.
                    if (row.Cells.Count > 0) row.Cells[0].Value = TextCatalogue();
                    // Each write checks the cell count, so a grid with fewer columns is updated
                    // only as far as its columns go.
                    if (row.Cells.Count > 1) row.Cells[1].Value = FormatValue(def.code ?? def.id ?? def.address);
                    if (row.Cells.Count > 2) row.Cells[2].Value = FaultDescriptionForLanguage(def);
                    if (row.Cells.Count > 3) row.Cells[3].Value = FaultHelpActionText(def);
                }
            }
            catch { }
        }

        /// <summary>
        /// Resolves the clicked row to a FaultDef in this order: Tag FaultDef; Tag read result,
        /// looked up by code or else converted; code cell lookup; and finally a FaultDef built from
        /// the visible cells.
        /// </summary>
        private void CaptureFaultHelpFromRow(int rowIndex)
        {
            try
            {
                // An out-of-range index returns early and leaves the previous _selectedFaultHelp
                // unchanged.
                if (_faultResultsGrid == null || rowIndex < 0 || rowIndex >= _faultResultsGrid.Rows.Count) return;
                DataGridViewRow row = _faultResultsGrid.Rows[rowIndex];
                // The row context is applied before the selection is replaced. If it throws, the
                // catch leaves the earlier selection in place.
                ApplyAllObd2RowContext(row);
                _selectedFaultHelp = row.Tag as FaultDef;
                FaultResultItem r = row.Tag as FaultResultItem;
                // A catalogue definition is preferred over the read result because it may carry
                // help and general fields that the read result lacks.
                if (_selectedFaultHelp == null && r != null) _selectedFaultHelp = FindFaultDefinitionByCode(r.code) ?? BuildFaultDefFromReadFault(r);
                // The cell fallbacks run only when an ECU definition is loaded.
                if (_selectedFaultHelp == null && _currentDefinition != null && row.Cells.Count > 1)
                {
                    string code = Convert.ToString(row.Cells[1].Value);
                    _selectedFaultHelp = FindFaultDefinitionByCode(code);
                    if (_selectedFaultHelp == null && row.Cells.Count > 2)
                    {
                        // The text in column 3 becomes both details and referenceDetails of the
                        // built FaultDef.
                        _selectedFaultHelp = new FaultDef { code = code, description = Convert.ToString(row.Cells[2].Value), details = row.Cells.Count > 3 ? Convert.ToString(row.Cells[3].Value) : string.Empty, referenceDetails = row.Cells.Count > 3 ? Convert.ToString(row.Cells[3].Value) : string.Empty };
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Copies a read result into a FaultDef so help can open for faults that are not in the
        /// catalogue, with details filling both details and referenceDetails.
        /// </summary>
        private FaultDef BuildFaultDefFromReadFault(FaultResultItem f)
        {
            if (f == null) return null;
            return new FaultDef { code = f.code, description = f.description, translations = f.translations, details = f.details, referenceDetails = f.details, current = f.current, status = f.status };
        }

        /// <summary>
        /// Searches only visible definitions and returns the first whose cleaned code, id or
        /// address, or whose cleaned general value, matches the cleaned code without regard to
        /// case. Null means no ECU definition is loaded or nothing matches.
        /// </summary>
        private FaultDef FindFaultDefinitionByCode(string code)
        {
            if (_currentDefinition == null) return null;
            List<FaultDef> faults = (_currentDefinition.faults != null && _currentDefinition.faults.Count > 0) ? _currentDefinition.faults : (_currentDefinition.faultcodes ?? new List<FaultDef>());
            faults = VisibleFaultDefinitions(faults);
            string wanted = CleanFaultGeneralValue(code);
            foreach (FaultDef f in faults)
            {
                // Convert.ToString is used because the code fields may hold non-string values.
                string c1 = CleanFaultGeneralValue(Convert.ToString(f.code ?? f.id ?? f.address));
                string c2 = CleanFaultGeneralValue(f.general);
                if (string.Equals(c1, wanted, StringComparison.OrdinalIgnoreCase) || string.Equals(c2, wanted, StringComparison.OrdinalIgnoreCase)) return f;
            }
            return null;
        }

        private bool IsHelpUnlocked()
        {
            return HasHelpAccess();
        }

        /// <summary>
        /// A blank help id gives an empty action cell. Otherwise the fault-finding title is shown,
        /// with a lock prefix while help is locked.
        /// </summary>
        private string HelpActionText(string helpId)
        {
            if (string.IsNullOrWhiteSpace(CleanText(helpId))) return string.Empty;
            if (!IsHelpUnlocked()) return "🔒 " + TextFaultFindingTitle();
            return TextFaultFindingTitle();
        }

        /// <summary>
        /// The returned text depends only on whether f is null and whether help is unlocked, so
        /// every non-null definition gets a fault-finding action.
        /// </summary>
        private string FaultHelpActionText(FaultDef f)
        {
            if (f == null) return string.Empty;
            string helpId = CleanText(f.help);
            string guide = BuildFaultBeginnerGuide(f);
            if (!IsHelpUnlocked()) return "🔒 " + TextFaultFindingTitle();
            return TextFaultFindingTitle();
        }

        /// <summary>
        /// Gives the same lock-aware action text for read results, and only null input gives an
        /// empty cell.
        /// </summary>
        private string FaultHelpActionText(FaultResultItem f)
        {
            if (f == null) return string.Empty;
            if (!IsHelpUnlocked()) return "🔒 " + TextFaultFindingTitle();
            return TextFaultFindingTitle();
        }

        /// <summary>
        /// Has no Japanese branch, so Japanese falls through to the English text. With a model "X"
        /// the English result ends " Selected model: X".
        /// </summary>
        private string TextHelpRequiresPro()
        {
            string lang = SelectedUiLanguage();
            string modelName = CurrentSelectedModelNameForLicense();
            string modelSuffix = string.IsNullOrWhiteSpace(modelName) ? string.Empty : " " + TextSelectedModelLabel() + ": " + modelName;
            if (lang == "Dansk") return "Fault Finding kræver modellicens, AddOn Help eller PRO." + modelSuffix;
            if (lang == "Italiano") return "La ricerca guasto richiede licenza modello, AddOn Help o PRO." + modelSuffix;
            if (lang == "Français") return "La recherche de panne nécessite une licence modèle, AddOn Help ou PRO." + modelSuffix;
            if (lang == "Español") return "La localización de averías requiere licencia de modelo, AddOn Help o PRO." + modelSuffix;
            if (lang == "Deutsch") return "Fehlersuche erfordert Modelllizenz, AddOn Help oder PRO." + modelSuffix;
            return "Fault Finding requires a model license, AddOn Help, or PRO." + modelSuffix;
        }

        private string TextSelectedModelLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Valgt model";
            if (lang == "Italiano") return "Modello selezionato";
            if (lang == "Français") return "Modèle sélectionné";
            if (lang == "Español") return "Modelo seleccionado";
            if (lang == "Deutsch") return "Ausgewähltes Modell";
            if (IsJapaneseLanguageName(lang)) return "選択モデル";
            return "Selected model";
        }

        /// <summary>
        /// The model name is added in parentheses, for example "... or PRO (X)", and left out when
        /// blank.
        /// </summary>
        private string TextFaultDefinitionsLockedForModel()
        {
            string lang = SelectedUiLanguage();
            string modelName = CurrentSelectedModelNameForLicense();
            string modelSuffix = string.IsNullOrWhiteSpace(modelName) ? string.Empty : " (" + modelName + ")";
            if (lang == "Dansk") return "Fejllæsning/rydning kræver modellicens eller PRO" + modelSuffix;
            if (lang == "Italiano") return "Lettura/cancellazione guasti richiede licenza modello o PRO" + modelSuffix;
            if (lang == "Français") return "Lecture/effacement défauts nécessite une licence modèle ou PRO" + modelSuffix;
            if (lang == "Español") return "Lectura/borrado de fallos requiere licencia de modelo o PRO" + modelSuffix;
            if (lang == "Deutsch") return "Fehler lesen/löschen erfordert Modelllizenz oder PRO" + modelSuffix;
            return "Fault reading/clearing requires a model license or PRO" + modelSuffix;
        }

        /// <summary>
        /// Looks for winhlp32.exe in the Windows folder. Any exception from the path lookup or the
        /// file check counts as not available.
        /// </summary>
        private bool IsWinHelpAvailable()
        {
            try
            {
                return File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "winhlp32.exe"));
            }
            catch { return false; }
        }

        /// <summary>
        /// The localized explanation is followed by a blank line and the help file path.
        /// </summary>
        private string TextWinHelpMissing(string helpFile)
        {
            string lang = SelectedUiLanguage();
            string msg;
            if (lang == "Dansk") msg = "winhlp32.exe blev ikke fundet. Installer/aktiver WinHelp for at åbne .HLP filer.";
            else if (lang == "Italiano") msg = "winhlp32.exe non è stato trovato. Installa/abilita WinHelp per aprire i file .HLP.";
            else if (lang == "Français") msg = "winhlp32.exe est introuvable. Installez/activez WinHelp pour ouvrir les fichiers .HLP.";
            else if (lang == "Español") msg = "No se encontró winhlp32.exe. Instale/active WinHelp para abrir los archivos .HLP.";
            else if (lang == "Deutsch") msg = "winhlp32.exe wurde nicht gefunden. Installieren/aktivieren Sie WinHelp, um .HLP-Dateien zu öffnen.";
            else msg = "winhlp32.exe was not found. Install/enable WinHelp to open .HLP files.";
            return msg + Environment.NewLine + Environment.NewLine + "File:" + Environment.NewLine + helpFile;
        }

        /// <summary>
        /// Always English. Null error texts become empty, so both labelled lines are always
        /// present.
        /// </summary>
        private string TextWinHelpCouldNotOpen(string helpFile, string helpId, string apiError, string wrapperError)
        {
            return "The help file was found, but WinHelp could not open the requested context." + Environment.NewLine + Environment.NewLine
                + "File:" + Environment.NewLine + helpFile + Environment.NewLine + Environment.NewLine
                + "Help context: " + helpId + Environment.NewLine
                + "WinHelp API: " + (apiError ?? string.Empty) + Environment.NewLine
                + ".NET Help wrapper: " + (wrapperError ?? string.Empty);
        }

        /// <summary>
        /// Returns true only when the ID parses and WinHelp reports success. On every failure the
        /// error text is set, and on success it stays empty.
        /// </summary>
        private bool TryOpenHelpContext(string helpFile, string helpId, out string error)
        {
            error = string.Empty;
            try
            {
                UIntPtr ctx;
                // A context ID that does not parse never reaches the native call.
                if (!TryParseHelpContextId(helpId, out ctx))
                {
                    error = "Invalid help context ID: " + helpId;
                    return false;
                }
                // this.Handle is used as the owner window, which creates the form's handle if it
                // does not exist yet.
                bool ok = WinHelp(this.Handle, helpFile, 0x0001, ctx); // HELP_CONTEXT
                if (!ok)
                {
                    int le = Marshal.GetLastWin32Error();
                    error = "WinHelp API returned false. Error " + le.ToString();
                }
                return ok;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Accepts "$1A" and "0x1A" as hex (both give 26) and "26" as decimal. Negative, malformed
        /// or too-large values throw inside Convert and are turned into false by the catch.
        /// </summary>
        private static bool TryParseHelpContextId(string helpId, out UIntPtr context)
        {
            context = UIntPtr.Zero;
            try
            {
                string raw = CleanText(helpId);
                // A null or blank ID fails before any parsing, and the out value stays
                // UIntPtr.Zero.
                if (string.IsNullOrWhiteSpace(raw)) return false;
                raw = raw.Trim();
                ulong val;
                if (raw.StartsWith("$"))
                    val = Convert.ToUInt64(raw.Substring(1), 16);
                else if (raw.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    val = Convert.ToUInt64(raw.Substring(2), 16);
                else
                    val = Convert.ToUInt64(raw);
                context = new UIntPtr(val);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Locked help shows the licence message both as a dialog and in the status bar. Otherwise
        /// a selected fault opens its guided dialog, and no selection opens the catalogue.
        /// </summary>
        private void OpenSelectedFaultHelp()
        {
            if (!IsHelpUnlocked())
            {
                MessageBox.Show(this, TextHelpRequiresPro(), TextOpenHelp(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(TextHelpRequiresPro());
                return;
            }
            // Progress is pulsed before either path, so the user sees activity while the dialog or
            // catalogue opens.
            PulseFaultFindingProgress("opening");
            if (_selectedFaultHelp == null)
            {
                OpenFaultFindingCatalogForCurrentSelection();
                return;
            }
            ShowFaultFindingDialog(_selectedFaultHelp);
        }

        /// <summary>
        /// Rebuilds the grid as a de-duplicated catalogue with no row cap and clears the old
        /// selection. Any exception is logged and reported in the status bar rather than thrown.
        /// </summary>
        private void OpenFaultFindingCatalogForCurrentSelection()
        {
            try
            {
                ConfigureFaultResultsGridColumns();
                if (_faultResultsGrid == null) return;
                _faultResultsGrid.Rows.Clear();
                // The selection is cleared so a fault chosen before the rebuild cannot open after
                // the rows change.
                _selectedFaultHelp = null;
                ShowMiddleView("faults");
                if (IsAllScanSelection())
                {
                    LoadAllObd2FaultDefinitionRows();
                    SetStatus(IsJapaneseUiLanguage() ? "選択モデルのALL OBD2 ECU用故障診断カタログを開きました。ガイドテストを開くには故障行を選択してください。" : TranslateFaultFindingBlockForUi("Fault Finding catalogue opened for ALL OBD2 ECUs in selected model. Select a fault row to open the guided test."));
                    return;
                }
                // Without an ECU definition the grid stays empty, and the user is told to select
                // or connect one.
                if (_currentDefinition == null)
                {
                    if (_faultStatusLabel != null) _faultStatusLabel.Text = "No ECU selected";
                    SetStatus("Select/connect an ECU, then open Fault Finding again.");
                    return;
                }
                List<FaultDef> faults = (_currentDefinition.faults != null && _currentDefinition.faults.Count > 0) ? _currentDefinition.faults : (_currentDefinition.faultcodes ?? new List<FaultDef>());
                faults = VisibleFaultDefinitions(faults);
                HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int shown = 0;
                foreach (FaultDef f in faults)
                {
                    if (f == null) continue;
                    string code = FormatValue(f.code ?? f.id ?? f.address);
                    string desc = FaultDescriptionForLanguage(f);
                    // Rows are de-duplicated by formatted code without regard to case, falling
                    // back to the normalised description when the code is blank. Two definitions
                    // with code "P0100" give one row, and so do two code-less entries with the
                    // same description.
                    string key = !string.IsNullOrWhiteSpace(code) ? code : Normalize(desc);
                    if (!seen.Add(key)) continue;
                    // These rows are labelled "Mapped" and tagged with their FaultDef, so the row
                    // help lookup can use them.
                    int rowIndex = _faultResultsGrid.Rows.Add("Mapped", code, desc, FaultHelpActionText(f));
                    if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count) _faultResultsGrid.Rows[rowIndex].Tag = f;
                    shown++;
                }
                if (_faultStatusLabel != null) _faultStatusLabel.Text = shown.ToString() + " fault catalogue row(s)";
                SetStatus(IsJapaneseUiLanguage() ? "故障診断カタログを開きました。ガイドテストを開くには故障行を選択してください。" : TranslateFaultFindingBlockForUi("Fault Finding catalogue opened. Select a fault row to open the guided test."));
            }
            catch (Exception ex)
            {
                AppendLog("Fault Finding catalogue open error: " + ex.Message);
                SetStatus("Fault Finding catalogue could not be opened. See Log.");
            }
        }
    }
}
