/*
 * Builds the form's brand and model pickers and keeps the brand context, the data folder, the
 * caches, the backend provider and the licence state in step whenever the brand or the chosen
 * model changes. A user's brand change runs through OnBrandSelectionChanged inside a progress
 * wrapper. In all-brand mode, picking a model switches the runtime brand to that model's brand
 * while the list of all brands stays shown. The _switchingBrand and _loadingSelections flags keep
 * the change handlers quiet while code sets selections itself. A second part loads the brand's
 * coding-procedure catalog, filters it into UI rows and sends each row to a flash, service, SCN or
 * plain backup-and-restore workflow. The header logo and title are refreshed from the current
 * brand.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Linq;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Creates the brand and model combo boxes in a one-column stack and wires their handlers.
        /// It must run before InitializeBrandSelection, which does nothing while _brandCombo is
        /// still null. In a single-brand build the stack holds only the model combo, and the brand
        /// combo is filled but never added to the stack and kept hidden.
        /// </summary>
        private void BuildModelPanel()
        {
            bool standaloneSingleBrand = IsSingleBrandStandaloneBuild();
            TableLayoutPanel modelStack = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 34, 12, 6), Margin = new Padding(0), ColumnCount = 1, RowCount = standaloneSingleBrand ? 1 : 2 };
            modelStack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Two fixed 28-pixel rows are added even when RowCount is 1. In that case the model
            // combo is placed in row 0.
            modelStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            modelStack.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));

            _brandCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = false, Margin = new Padding(0), Height = 24, IntegralHeight = false };
            _brandCombo.MinimumSize = new Size(0, 24);
            _brandCombo.MaximumSize = new Size(10000, 24);
            if (!standaloneSingleBrand)
            {
                // "ALL" takes index 0, so profiles are listed from index 1 on.
                // InitializeBrandSelection maps profile position i to combo item i + 1.
                _brandCombo.Items.Add("ALL");
                // Makes sure the all-mode licence snapshot exists before the visibility checks in
                // the loop read it.
                EnsureAllModeLicenseSnapshot();
                foreach (BrandProfile profile in BrandContext.AllProfiles)
                {
                    // While ALL is the current brand, only brands that pass the all-mode licence
                    // check are listed. Otherwise every profile is listed.
                    if (!BrandContext.AllBrandsSelected || IsBrandVisibleInAllMode(profile.Key))
                        _brandCombo.Items.Add(profile.DisplayName);
                }
            }
            else
            {
                // The one item is the current brand's display name, or empty text when no brand is
                // current.
                _brandCombo.Items.Add(BrandContext.Current != null ? BrandContext.Current.DisplayName : string.Empty);
                _brandCombo.SelectedIndex = 0;
            }
            // Changes are ignored while a brand switch or a settings restore is under way.
            // Otherwise code that sets SelectedIndex would re-enter OnBrandSelectionChanged.
            _brandCombo.SelectedIndexChanged += (a, b) =>
            {
                if (_switchingBrand || _loadingSelections) return;
                OnBrandSelectionChanged();
            };
            if (!standaloneSingleBrand)
                modelStack.Controls.Add(_brandCombo, 0, 0);
            else
                _brandCombo.Visible = false;

            // Created hidden with a single item. SelectSavedSourceGroup may ask for indices up to
            // 3 and falls back to 0 when the index it asks for is not present.
            _sourceGroupCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = false, Visible = false };
            _sourceGroupCombo.Items.Add("All vehicle sources");
            _sourceGroupCombo.SelectedIndex = 0;

            _modelCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true, Margin = new Padding(0), Height = 24, IntegralHeight = false };
            _modelCombo.MinimumSize = new Size(0, 24);
            _modelCombo.MaximumSize = new Size(10000, 24);
            // FormattingEnabled = true is what makes this event fire. The VIN-detect placeholder
            // shows as "Detect (VIN)", and every other item is shown through DisplayModelName.
            _modelCombo.Format += (sender, e) =>
            {
                if (e.ListItem is VehicleItem && JalvalixVinDetect.IsDetectOption(e.ListItem as VehicleItem))
                {
                    e.Value = "Detect (VIN)";
                    return;
                }
                e.Value = DisplayModelName(e.ListItem as VehicleItem);
            };
            modelStack.Controls.Add(_modelCombo, 0, standaloneSingleBrand ? 0 : 1);
            _modelPanel.Controls.Add(modelStack);

            // Picking the VIN-detect placeholder hands control to the VIN handler and skips the
            // rest. That happens only for a user choice, not while saved selections are being
            // loaded.
            _modelCombo.SelectedIndexChanged += (a, b) =>
            {
                if (!_loadingSelections && _modelCombo != null && _modelCombo.SelectedItem is VehicleItem && JalvalixVinDetect.IsDetectOption(_modelCombo.SelectedItem as VehicleItem))
                {
                    HandleVinDetectModelSelection();
                    return;
                }
                _simulationFaultsLoadedIntoMainDiagnostics = false;
                // Must come before PopulateEcuCombo. In all-brand mode it repoints _dataDir at the
                // chosen model's brand, and the ECU list is then read from that brand's data.
                ActivateRuntimeBrandForSelectedModel();
                PopulateEcuCombo();
                // Settings are saved only for user changes, so restoring saved selections does not
                // write them back partway through.
                if (!_loadingSelections) SaveSettings();
            };
        }

        /// <summary>
        /// Sets the brand combo to match BrandContext without starting a brand switch, then checks
        /// the licence without showing a dialog. _switchingBrand is raised inside try/finally, so
        /// the flag is cleared even if setting the index throws.
        /// </summary>
        private void InitializeBrandSelection()
        {
            if (_brandCombo == null) return;

            if (IsSingleBrandStandaloneBuild())
            {
                _switchingBrand = true;
                try
                {
                    string label = BrandContext.Current != null ? BrandContext.Current.DisplayName : string.Empty;
                    // Adds the label only when BuildModelPanel left the list empty, so that index
                    // 0 exists.
                    if (_brandCombo.Items.Count == 0)
                        _brandCombo.Items.Add(label);
                    _brandCombo.SelectedIndex = 0;
                }
                finally { _switchingBrand = false; }
                ValidateLicenseForCurrentBrand(false);
                return;
            }

            _switchingBrand = true;
            try
            {
                // Index 0 is the ALL item. A profile matched at position i selects i + 1; for
                // example the third profile (i = 2) selects item 3. When no key matches, ALL stays
                // selected.
                int brandSelectionIndex = 0;
                if (!BrandContext.AllBrandsSelected)
                {
                    for (int i = 0; i < BrandContext.AllProfiles.Count; i++)
                    {
                        if (string.Equals(BrandContext.AllProfiles[i].Key, BrandContext.Current.Key, StringComparison.OrdinalIgnoreCase))
                        {
                            brandSelectionIndex = i + 1;
                            break;
                        }
                    }
                }
                _brandCombo.SelectedIndex = brandSelectionIndex;
            }
            finally { _switchingBrand = false; }
            // Runs after the flag is cleared, so any selection side effects of validation are not
            // suppressed.
            ValidateLicenseForCurrentBrand(false);
            if (IsAllBrandMode())
                AppendLog("Brand mode: ALL. Select a model to activate its brand-specific license/provider while keeping the MultiBrand header logo.");
        }

        /// <summary>
        /// Applies the user's brand choice. It disconnects, clears workshop unlock state, switches
        /// BrandContext and saves the choice. It then refreshes the visuals and the licence, clears
        /// the name and language caches, reloads data and the backend provider, and clears the
        /// model and ECU selection before reloading the procedure pages.
        /// </summary>
        private void OnBrandSelectionChanged()
        {
            if (_brandCombo == null || _brandCombo.SelectedItem == null) return;
            string selected = Convert.ToString(_brandCombo.SelectedItem);
            bool wantAll = BrandContext.IsAllBrandDisplayName(selected);
            // Choosing ALL again while already in all mode with vehicles loaded only refreshes the
            // visuals and skips the full reload.
            if (wantAll && BrandContext.AllBrandsSelected && _vehicles.Count > 0)
            {
                UpdateBrandVisuals();
                return;
            }

            RunUiProgress("Switching brand", () =>
            {
                // Disconnecting and clearing both unlock states comes first, so no session or
                // unlock carries over into another brand's data.
                DisconnectBeforeExit();
                ClearRestrictedWorkshopUnlockState();
                _vipSdxWorkshopUnlocked = false;
                if (wantAll)
                {
                    BrandContext.SetBrand("all");
                    BrandContext.SaveLastBrandKey("all");
                    UpdateBrandVisuals();
                    ValidateLicenseForCurrentBrand(false);
                    _ecuDisplayNameCache.Clear();
                    _functionLanguageCache.Clear();
                    LoadData();
                    InitializeBackendForwardProvider();
                    ClearModelEcuSelection("brand-switch-all");
                    ReloadCodingProcedurePagesAfterBrandChange();
                    AppendLog("Brand switched to ALL. MultiBrand logo restored; all brand models are visible in one dropdown.");
                    return;
                }

                BrandProfile selectedBrand = BrandContext.FindByDisplayName(selected);
                // Choosing the brand that is already active, outside all mode, returns here. By
                // then the disconnect and unlock reset above have already run.
                if (string.Equals(selectedBrand.Key, BrandContext.Current.Key, StringComparison.OrdinalIgnoreCase) && !BrandContext.AllBrandsSelected) return;
                BrandContext.SetBrand(selectedBrand.Key);
                BrandContext.SaveLastBrandKey(selectedBrand.Key);
                UpdateBrandVisuals();
                // Unlike the ALL branch, an explicit brand switch shows the licence dialog when
                // the check fails.
                ValidateLicenseForCurrentBrand(true);
                _ecuDisplayNameCache.Clear();
                _functionLanguageCache.Clear();
                LoadData();
                InitializeBackendForwardProvider();
                ClearModelEcuSelection("brand-switch");
                ReloadCodingProcedurePagesAfterBrandChange();
                AppendLog("Brand switched to " + BrandContext.Current.DisplayName + ". Data root: " + (_dataDir ?? string.Empty));
            });
        }

        /// <summary>
        /// Returns a fixed true. The checks below that call it therefore return their single-brand
        /// answer first.
        /// </summary>
        private static bool IsMercedesStandaloneBuild()
        {
            return true;
        }

        /// <summary>
        /// True when the build flag is set. Otherwise it is true only outside all mode with at most
        /// one profile, and false if reading BrandContext throws.
        /// </summary>
        private static bool IsSingleBrandStandaloneBuild()
        {
            if (IsMercedesStandaloneBuild()) return true;
            try { return !BrandContext.AllBrandsSelected && BrandContext.AllProfiles != null && BrandContext.AllProfiles.Count <= 1; }
            catch { }
            return false;
        }

        /// <summary>
        /// The combo's selected text wins over BrandContext. BrandContext.AllBrandsSelected is used
        /// only when the combo is missing or empty, or when reading it throws.
        /// </summary>
        private bool IsAllBrandMode()
        {
            if (IsMercedesStandaloneBuild()) return false;
            try
            {
                if (_brandCombo != null && _brandCombo.SelectedItem != null)
                    return BrandContext.IsAllBrandDisplayName(Convert.ToString(_brandCombo.SelectedItem));
            }
            catch { }
            return BrandContext.AllBrandsSelected;
        }

        /// <summary>
        /// Same order as IsAllBrandMode: a case-insensitive brand-name substring in the combo text,
        /// otherwise the same test on the current profile's display name.
        /// </summary>
        private bool IsMercedesBrandActive()
        {
            if (IsMercedesStandaloneBuild()) return true;
            try
            {
                if (_brandCombo != null && _brandCombo.SelectedItem != null)
                {
                    string v = Convert.ToString(_brandCombo.SelectedItem);
                    return v != null && v.IndexOf("Mercedes", StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            catch { }
            return BrandContext.Current != null && BrandContext.Current.DisplayName != null &&
                   BrandContext.Current.DisplayName.IndexOf("Mercedes", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Returns the current profile key, or empty when it is blank, when it is the "all"
        /// pseudo-key, or when reading it throws.
        /// </summary>
        private string GetActiveBrandKey()
        {
            if (IsMercedesStandaloneBuild()) return "mercedes";
            try
            {
                if (BrandContext.Current != null && !string.IsNullOrWhiteSpace(BrandContext.Current.Key) &&
                    !string.Equals(BrandContext.Current.Key, "all", StringComparison.OrdinalIgnoreCase))
                    return BrandContext.Current.Key;
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Marks a procedure as belonging to one brand when it matches keywords in its lower-cased
        /// name or source, or an id prefix. Such procedures pass only while that brand is active,
        /// and everything else passes. For example, id "mb-42" passes only with the brand active,
        /// whatever its name. A blank name is always rejected.
        /// </summary>
        private bool IsBrandProcedureAllowed(string procedureName, string procedureSource, string procedureId)
        {
            if (string.IsNullOrWhiteSpace(procedureName)) return false;
            string n = procedureName.ToLowerInvariant();
            string s = (procedureSource ?? string.Empty).ToLowerInvariant();
            string id = (procedureId ?? string.Empty).ToLowerInvariant();
            bool mbOnly = n.Contains("apple carplay") || n.Contains("applecarplay") || n.Contains("android auto") ||
                   n.Contains("scn coding") || n.Contains("scn ") || n.Contains("adblue") || n.Contains("scr counter") ||
                   n.Contains("mirror link") || n.Contains("mirorr link") || id.StartsWith("mb-") || id.StartsWith("safe-") ||
                   s.Contains("mbcoding") || s.Contains("mercedes mbcoding") || s.Contains("mercedes scn") || s.Contains("mercedes generated") || s.Contains("mercedes mbcoding execution catalog");
            if (mbOnly) return IsMercedesBrandActive();
            return true;
        }

        /// <summary>
        /// Looks for a root whose brands/&lt;brand&gt;/coding-procedures folder exists. It tries
        /// _dataDir first, then the brand data root, then the parent of the brand root when the
        /// brand folder sits directly under it. If all fail it returns _dataDir anyway, so the
        /// result can point at a folder without a catalog.
        /// </summary>
        private string ResolveMercedesCatalogDataRoot()
        {
            if (!IsMercedesBrandActive()) return string.Empty;
            if (!string.IsNullOrWhiteSpace(_dataDir) && Directory.Exists(Path.Combine(_dataDir, "brands", "mercedes", "coding-procedures"))) return _dataDir;
            try
            {
                string mercedesRoot = BrandContext.GetBrandDataRoot();
                if (!string.IsNullOrWhiteSpace(mercedesRoot))
                {
                    if (Directory.Exists(Path.Combine(mercedesRoot, "brands", "mercedes", "coding-procedures"))) return mercedesRoot;
                    if (Directory.Exists(Path.Combine(Path.GetDirectoryName(mercedesRoot) ?? string.Empty, "mercedes", "coding-procedures"))) return Path.GetDirectoryName(mercedesRoot) ?? mercedesRoot;
                }
            }
            catch { }
            return _dataDir ?? string.Empty;
        }

        /// <summary>
        /// Joins the discovery text, ECU title, model text and brand text with spaces for catalog
        /// context matching. If a step throws, the parts gathered so far are still used, and null
        /// parts join as empty text.
        /// </summary>
        private string BuildMercedesContextHaystack()
        {
            List<string> parts = new List<string>();
            try
            {
                parts.Add(BuildProcedureDiscoveryTextForCurrentEcu());
                parts.Add(CurrentEcuTitle());
                if (_modelCombo != null) parts.Add(_modelCombo.Text ?? string.Empty);
                if (_brandCombo != null) parts.Add(_brandCombo.Text ?? string.Empty);
            }
            catch { }
            return string.Join(" ", parts.ToArray());
        }

        /// <summary>
        /// Returns null for a null or disallowed entry. Blank fields get defaults: category,
        /// licence "PRO", source and exposure "execution". An empty step list gets the five generic
        /// steps below. Steps are copied into a new list, so editing the row leaves the catalog
        /// entry unchanged.
        /// </summary>
        private GuidedProcedureUiRow MercedesEntryToUiRow(MercedesCodingProcedureCatalog.MercedesCodingProcedureEntry entry)
        {
            if (entry == null) return null;
            if (!IsBrandProcedureAllowed(entry.Name, entry.Source, entry.Id)) return null;
            return new GuidedProcedureUiRow
            {
                Name = entry.Name,
                Category = string.IsNullOrWhiteSpace(entry.Category) ? "Mercedes Coding" : entry.Category,
                License = string.IsNullOrWhiteSpace(entry.License) ? "PRO" : entry.License,
                Detail = entry.Detail,
                Source = string.IsNullOrWhiteSpace(entry.Source) ? "Mercedes MBcoding execution catalog" : entry.Source,
                Steps = entry.Steps != null && entry.Steps.Count > 0 ? new List<string>(entry.Steps) : BuildMercedesDefaultExecutionSteps(entry.Name),
                MercedesProcedureId = entry.Id,
                ExposureMode = string.IsNullOrWhiteSpace(entry.ExposureMode) ? "execution" : entry.ExposureMode,
                OperationType = entry.OperationType
            };
        }

        private static List<string> BuildMercedesDefaultExecutionSteps(string title)
        {
            return new List<string>
            {
                "Read ECU identity and verify vehicle/model/ECU match for " + (title ?? "Mercedes procedure") + ".",
                "Create .kdsdx backup before any write or service routine.",
                "Confirm stable 13.8-14.4V power and Real mode backend connection.",
                "Execute guided Mercedes procedure through CAESAR/J2534 backend live-forward.",
                "Re-read DTCs/counters and save before/after report."
            };
        }

        /// <summary>
        /// Adds context-matching catalog rows that are not view-only, skipping names already in
        /// rows. Names are compared after Normalize and ignoring case. The seen set is filled only
        /// after the allowed and context checks, so a filtered-out entry never blocks a later one
        /// with the same name.
        /// </summary>
        private void AddMercedesCatalogCodingRows(List<GuidedProcedureUiRow> rows)
        {
            if (!IsMercedesBrandActive() || rows == null) return;
            string root = ResolveMercedesCatalogDataRoot();
            if (string.IsNullOrWhiteSpace(root)) return;
            string haystack = BuildMercedesContextHaystack();
            string ecu = CurrentEcuTitle() ?? string.Empty;
            // A null row adds the normalised empty name to the set.
            HashSet<string> seen = new HashSet<string>(rows.Select(r => Normalize(r != null ? r.Name : string.Empty)), StringComparer.OrdinalIgnoreCase);
            foreach (MercedesCodingProcedureCatalog.MercedesCodingProcedureEntry entry in MercedesCodingProcedureCatalog.Load(root))
            {
                if (entry == null) continue;
                if (string.Equals(entry.ExposureMode, "view", StringComparison.OrdinalIgnoreCase)) continue;
                if (!IsBrandProcedureAllowed(entry.Name, entry.Source, entry.Id)) continue;
                if (!MercedesCodingProcedureCatalog.MatchesCurrentContext(entry, haystack, ecu)) continue;
                if (!seen.Add(Normalize(entry.Name))) continue;
                GuidedProcedureUiRow row = MercedesEntryToUiRow(entry);
                if (row != null) rows.Add(row);
            }
        }

        /// <summary>
        /// Same filter chain as AddMercedesCatalogCodingRows, but it uses the caller's set and adds
        /// to it. The caller sets the set's comparer and keeps seeing these names after the call.
        /// </summary>
        private void AddMercedesCatalogProcedureRows(List<GuidedProcedureUiRow> rows, HashSet<string> seen)
        {
            if (!IsMercedesBrandActive() || rows == null || seen == null) return;
            string root = ResolveMercedesCatalogDataRoot();
            if (string.IsNullOrWhiteSpace(root)) return;
            string haystack = BuildMercedesContextHaystack();
            string ecu = CurrentEcuTitle() ?? string.Empty;
            foreach (MercedesCodingProcedureCatalog.MercedesCodingProcedureEntry entry in MercedesCodingProcedureCatalog.Load(root))
            {
                if (entry == null) continue;
                if (string.Equals(entry.ExposureMode, "view", StringComparison.OrdinalIgnoreCase)) continue;
                if (!IsBrandProcedureAllowed(entry.Name, entry.Source, entry.Id)) continue;
                if (!MercedesCodingProcedureCatalog.MatchesCurrentContext(entry, haystack, ecu)) continue;
                string key = Normalize(entry.Name);
                if (!seen.Add(key)) continue;
                GuidedProcedureUiRow row = MercedesEntryToUiRow(entry);
                if (row != null) rows.Add(row);
            }
        }

        /// <summary>
        /// A row with a procedure id always counts. Without one, it counts only with exposure
        /// "execution" and a catalog-source keyword in its source.
        /// </summary>
        private bool IsMercedesCatalogExecutionRow(GuidedProcedureUiRow guide)
        {
            if (guide == null) return false;
            if (!string.IsNullOrWhiteSpace(guide.MercedesProcedureId)) return true;
            if (!string.Equals(guide.ExposureMode, "execution", StringComparison.OrdinalIgnoreCase)) return false;
            string source = (guide.Source ?? string.Empty).ToLowerInvariant();
            return source.Contains("mbcoding") || source.Contains("mercedes mbcoding") || source.Contains("mercedes generated");
        }

        /// <summary>
        /// Routes by plain substrings of the lower-cased operation type and name. The order decides
        /// ties: flash keywords win over service keywords, and those win over SCN. A name holding
        /// both a flash keyword and "scn" goes to the flash manager. Anything unmatched is staged
        /// through the generic backup-and-restore workflow.
        /// </summary>
        private void RunMercedesCatalogExecution(GuidedProcedureUiRow guide)
        {
            if (guide == null) return;
            string op = (guide.OperationType ?? string.Empty).ToLowerInvariant();
            string name = (guide.Name ?? string.Empty).ToLowerInvariant();
            if (op.Contains("flash") || name.Contains("carplay") || name.Contains("android auto"))
            {
                // The flash path stops here unless a wired connection is confirmed.
                if (!EnsureFlashWiredConnection(guide.Name)) return;
                RunFlashBackupRestoreManager(guide, guide.Name);
                return;
            }
            if (name.Contains("adblue") || name.Contains("scr") || op.Contains("calibration") || op.Contains("service"))
            {
                RunCodingAssistantBackupRestoreWorkflow(guide);
                AppendLog("Mercedes service execution staged: " + guide.Name + " / " + CurrentEcuTitle());
                SetStatus("Mercedes execution staged: " + guide.Name);
                return;
            }
            if (op.Contains("scn") || name.Contains("scn"))
            {
                RunMercedesScnCodingWorkflow(guide);
                return;
            }
            RunCodingAssistantBackupRestoreWorkflow(guide);
            AppendLog("Mercedes coding execution staged: " + guide.Name + " / " + CurrentEcuTitle());
            SetStatus("Mercedes coding execution staged: " + guide.Name);
        }

        /// <summary>
        /// Builds an SCN context from the row and lets JalvalixScnCoding pick an action. A mapped
        /// "backup" or "restore" runs straight away with a confirmation dialog. Any other result
        /// asks the operator. A restore only picks a file, checks the connection and the file, and
        /// stores the path in _selectedProcedureRestorePath; nothing is written here.
        /// </summary>
        private void RunMercedesScnCodingWorkflow(GuidedProcedureUiRow guide)
        {
            if (guide == null) return;

            JalvalixScnProcedureContext context = new JalvalixScnProcedureContext
            {
                Name = guide.Name,
                OperationType = guide.OperationType,
                ProcedureId = guide.MercedesProcedureId,
                Detail = guide.Detail
            };

            JalvalixScnAction action = JalvalixScnCoding.DetectAction(context);
            string logPrefix = JalvalixScnCoding.BuildLogPrefix(context);
            string mappedChoice = JalvalixScnCoding.MapBackupRestoreChoice(action);

            if (!String.IsNullOrWhiteSpace(mappedChoice))
            {
                if (mappedChoice == "backup")
                {
                    // The title passed for the save comes from the dialog title, while the
                    // ask-the-operator path below uses the log prefix.
                    string backupPath = SaveGuidedProcedureBackupFile(guide, JalvalixScnCoding.BuildDialogTitle(context) + " backup.");
                    if (!String.IsNullOrWhiteSpace(backupPath))
                    {
                        AppendLog(logPrefix + " backup saved: " + backupPath);
                        SetStatus(logPrefix + " backup saved.");
                        ShowGuidedOkDialog(
                            JalvalixScnCoding.BuildDialogTitle(context),
                            "SCN backup created:" + Environment.NewLine + backupPath);
                    }
                    return;
                }

                if (mappedChoice == "restore")
                {
                    string restorePath = SelectGuidedProcedureRestoreFile(guide, JalvalixScnCoding.BuildDialogTitle(context) + " restore.");
                    if (!String.IsNullOrWhiteSpace(restorePath))
                    {
                        // The connection is checked after a file is chosen, then the file is
                        // validated. Either failure returns and leaves the stored restore path as
                        // it was.
                        if (!EnsureFlashWiredConnection(JalvalixScnCoding.BuildDialogTitle(context))) return;
                        if (!ValidateFlashFileForRestore(restorePath, guide, JalvalixScnCoding.BuildDialogTitle(context), IsSwFinderFlashPath(restorePath), true)) return;
                        _selectedProcedureRestorePath = restorePath;
                        AppendLog(logPrefix + " restore selected: " + restorePath);
                        SetStatus(logPrefix + " restore prepared — operator ALLOW required before write.");
                        ShowGuidedOkDialog(
                            JalvalixScnCoding.BuildDialogTitle(context),
                            "SCN restore file selected:" + Environment.NewLine + restorePath +
                            Environment.NewLine + Environment.NewLine +
                            "Confirm ECU match before writing.");
                    }
                    return;
                }
            }

            // Reached when the action maps to nothing or to a value other than backup or restore.
            // Any answer other than those two, such as cancel, does nothing.
            string choice = ShowBackupRestoreChoiceDialog(
                JalvalixScnCoding.BuildDialogTitle(context),
                JalvalixScnCoding.BuildDialogMessage(context, action),
                false);

            if (choice == "backup")
            {
                // Unlike the mapped path, this shows no confirmation dialog, only a log line and a
                // status line.
                string backupPath = SaveGuidedProcedureBackupFile(guide, logPrefix + " backup.");
                if (!String.IsNullOrWhiteSpace(backupPath))
                {
                    AppendLog(logPrefix + " backup saved: " + backupPath);
                    SetStatus(logPrefix + " backup saved.");
                }
            }
            else if (choice == "restore")
            {
                string restorePath = SelectGuidedProcedureRestoreFile(guide, logPrefix + " restore.");
                if (!String.IsNullOrWhiteSpace(restorePath))
                {
                    if (!EnsureFlashWiredConnection(JalvalixScnCoding.BuildDialogTitle(context))) return;
                    if (!ValidateFlashFileForRestore(restorePath, guide, JalvalixScnCoding.BuildDialogTitle(context), IsSwFinderFlashPath(restorePath), true)) return;
                    _selectedProcedureRestorePath = restorePath;
                    AppendLog(logPrefix + " restore selected: " + restorePath);
                    SetStatus(logPrefix + " restore prepared.");
                }
            }
        }

        /// <summary>
        /// Runs the all-brand aggregate check only when there is no snapshot yet. Exceptions are
        /// swallowed and leave it null, and IsBrandVisibleInAllMode then hides every brand unless
        /// full access is set.
        /// </summary>
        private void EnsureAllModeLicenseSnapshot()
        {
            try
            {
                if (LicenseManager.LastAllModeStatuses == null)
                    LicenseManager.CheckAllBrandsAggregate();
            }
            catch { }
        }

        /// <summary>
        /// Full access shows every brand. Otherwise a brand is visible only when a status with Ok
        /// matches its key ignoring case, and a blank key is never visible.
        /// </summary>
        private bool IsBrandVisibleInAllMode(string brandKey)
        {
            if (string.IsNullOrWhiteSpace(brandKey)) return false;
            if (LicenseManager.AllModeAggregateProFullAccess)
                return true;
            EnsureAllModeLicenseSnapshot();
            var statuses = LicenseManager.LastAllModeStatuses;
            if (statuses == null) return false;
            foreach (LicenseManager.AllModeBrandLicenseStatus status in statuses)
            {
                if (status != null && status.Ok && string.Equals(status.BrandKey, brandKey, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private bool IsVehicleBrandLicensedInAllMode(VehicleItem vehicle)
        {
            if (vehicle == null) return false;
            // All-OBD2 vehicles count as licensed whatever their brand.
            if (IsAllObd2Vehicle(vehicle)) return true;
            string key = VehicleBrandKey(vehicle);
            return IsBrandVisibleInAllMode(key);
        }

        /// <summary>
        /// Uses the vehicle's own key, then the current profile's key, and a fixed literal key only
        /// when there is no current profile.
        /// </summary>
        private string VehicleBrandKey(VehicleItem vehicle)
        {
            if (vehicle != null && !String.IsNullOrWhiteSpace(vehicle.brandKey))
                return vehicle.brandKey;
            return BrandContext.Current != null ? BrandContext.Current.Key : "ferrari";
        }

        private string VehicleBrandDisplayName(VehicleItem vehicle)
        {
            if (vehicle != null && !String.IsNullOrWhiteSpace(vehicle.brandDisplayName))
                return vehicle.brandDisplayName;
            BrandProfile profile = BrandContext.FindByKey(VehicleBrandKey(vehicle));
            return profile != null ? profile.DisplayName : String.Empty;
        }

        /// <summary>
        /// Acts only in all-brand mode. When the chosen model's brand differs from the runtime
        /// brand, or none is set, it switches the runtime brand and points _dataDir at its root. It
        /// then rebuilds the backend provider and refreshes the licence and the UI that depends on
        /// it. For the same brand only _dataDir is refreshed. Exceptions are logged, not rethrown,
        /// so the model handler goes on to PopulateEcuCombo.
        /// </summary>
        private void ActivateRuntimeBrandForSelectedModel()
        {
            try
            {
                if (!IsAllBrandMode()) return;
                VehicleItem vehicle = _modelCombo != null ? _modelCombo.SelectedItem as VehicleItem : null;
                if (vehicle == null) return;
                string brandKey = VehicleBrandKey(vehicle);
                if (String.IsNullOrWhiteSpace(brandKey)) return;

                if (BrandContext.Current == null ||
                    BrandContext.AllModeWithoutRuntimeBrand ||
                    !String.Equals(BrandContext.Current.Key, brandKey, StringComparison.OrdinalIgnoreCase))
                {
                    BrandContext.SetRuntimeBrandForAllMode(brandKey);
                    _dataDir = BrandContext.GetBrandDataRoot(brandKey);
                    InitializeBackendForwardProvider();
                    // A full licence re-check runs only when an all-mode PRO licence exists for
                    // this brand, and it runs before the per-brand validation.
                    if (LicenseManager.AllModeProLicenseForBrand(brandKey) != null)
                        LicenseManager.CheckAll();
                    ValidateLicenseForCurrentBrand(false);
                    RefreshLicenseDependentUiAfterBrandChange();
                    AppendLog("ALL brand model selected: " + VehicleBrandDisplayName(vehicle) + " / " + (vehicle.name ?? string.Empty) + ". MultiBrand header logo remains active.");
                }
                else
                {
                    _dataDir = BrandContext.GetBrandDataRoot(brandKey);
                }
            }
            catch (Exception ex)
            {
                AppendLog("ALL brand runtime activation warning: " + ex.Message);
            }
        }

        /// <summary>
        /// Without a runtime brand in all mode it runs the aggregate check, and otherwise the
        /// per-brand check. Both paths refresh the locked UI and the brand text whatever the
        /// outcome. A dialog opens only when the check failed and showDialog is true.
        /// </summary>
        private void ValidateLicenseForCurrentBrand(bool showDialog)
        {
            if (BrandContext.AllModeWithoutRuntimeBrand)
            {
                LicenseCheckResult allResult = LicenseManager.CheckAllBrandsAggregate();
                AppendLog("License (ALL mode): " + allResult.Message + (LicenseManager.AllModeAggregateProFullAccess ? " / PRO Full Access (all brands)" : string.Empty));
                UpdateLicenseLockedUi();
                RefreshDarkModeBrandText();
                if (showDialog && !allResult.Ok)
                {
                    using (LicenseDialog dialog = new LicenseDialog(allResult))
                        dialog.ShowDialog(this);
                }
                return;
            }

            LicenseCheckResult result = LicenseManager.CheckAll();
            if (result.Ok)
            {
                AppendLog("License: " + result.Message + (IsProLicense() ? " / PRO Full Access" : string.Empty));
                UpdateLicenseLockedUi();
                RefreshDarkModeBrandText();
                return;
            }
            AppendLog("License check (" + BrandContext.Current.DisplayName + "): " + result.Message);
            UpdateLicenseLockedUi();
            RefreshDarkModeBrandText();
            if (showDialog)
            {
                using (LicenseDialog dialog = new LicenseDialog(result))
                    dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// The key is "all" in all-brand mode and otherwise the current key, lower-cased. The first
        /// case follows dark mode for the host colour. The two shared cases use a tighter 4-pixel
        /// padding. The third case copies the form's BackColor. Any other key keeps the defaults.
        /// </summary>
        private void ApplyHeaderLogoPresentation()
        {
            if (_headerLogoHost == null || _headerLogo == null)
                return;

            string key = IsAllBrandMode()
                ? "all"
                : (BrandContext.Current != null ? (BrandContext.Current.Key ?? String.Empty) : String.Empty);
            key = key.ToLowerInvariant();

            Padding hostPadding = new Padding(12, 10, 8, 10);
            Color hostColor = Color.Transparent;
            Color logoColor = Color.Transparent;

            switch (key)
            {
                case "ferrari":
                    hostPadding = new Padding(12, 10, 8, 10);
                    hostColor = _darkModeEnabled ? DarkBase : Color.Transparent;
                    logoColor = Color.Transparent;
                    break;
                case "maserati":
                case "lamborghini":
                    hostPadding = new Padding(4, 4, 4, 4);
                    hostColor = Color.Transparent;
                    logoColor = Color.Transparent;
                    break;
                case "astonmartin":
                    hostPadding = new Padding(12, 10, 8, 10);
                    hostColor = this.BackColor;
                    logoColor = Color.Transparent;
                    break;
                default:
                    hostPadding = new Padding(12, 10, 8, 10);
                    hostColor = Color.Transparent;
                    logoColor = Color.Transparent;
                    break;
            }

            _headerLogoHost.Padding = hostPadding;
            _headerLogoHost.BackColor = hostColor;
            _headerLogo.BackColor = logoColor;
            _headerLogo.SizeMode = PictureBoxSizeMode.Zoom;
        }

        /// <summary>
        /// Applies the padding and colours before loading the image. The old image is disposed
        /// after it is replaced. The loaded file is copied into a new Bitmap so that disposing it
        /// by the using block releases the file lock Image.FromFile holds. Exceptions are
        /// swallowed, and a failure while loading the logo also skips the title update.
        /// </summary>
        private void UpdateBrandVisuals()
        {
            try
            {
                ApplyHeaderLogoPresentation();
                if (_headerLogo != null)
                {
                    string logoPath = BrandContext.ResolveHeaderLogoPath(IsAllBrandMode());
                    if (!String.IsNullOrWhiteSpace(logoPath))
                    {
                        Image previousLogo = _headerLogo.Image;
                        using (Image image = Image.FromFile(logoPath))
                            _headerLogo.Image = new Bitmap(image);
                        if (previousLogo != null) previousLogo.Dispose();
                    }
                }
                if (_titleLabel != null)
                    _titleLabel.Text = AppTitle;
            }
            catch { }
        }

        /// <summary>
        /// Maps the saved setting to an index: a value starting "SDC" gives 1, one starting
        /// "WSDC32" gives 2, and one containing "SDx" but not "SDC" gives 3; anything else gives 0.
        /// For example, "WSDC32 main" gives 2. If setting an index throws, the catch falls back to
        /// index 0 when the list has items.
        /// </summary>
        private void SelectSavedSourceGroup()
        {
            try
            {
                if (_sourceGroupCombo == null) return;
                string saved = GetSetting("VehicleSourceGroup");
                int selected = 0;
                if (saved.StartsWith("SDC", StringComparison.OrdinalIgnoreCase)) selected = 1;
                else if (saved.StartsWith("WSDC32", StringComparison.OrdinalIgnoreCase)) selected = 2;
                else if (saved.IndexOf("SDx", StringComparison.OrdinalIgnoreCase) >= 0 && saved.IndexOf("SDC", StringComparison.OrdinalIgnoreCase) < 0) selected = 3;
                _sourceGroupCombo.SelectedIndex = selected;
            }
            catch
            {
                try
                {
                    if (_sourceGroupCombo != null && _sourceGroupCombo.Items.Count > 0)
                        _sourceGroupCombo.SelectedIndex = 0;
                }
                catch { }
            }
        }
    }
}
