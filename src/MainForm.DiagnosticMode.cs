/*
 * Drives the main form's diagnostic session state: choosing simulation or real interface mode,
 * filtering the vehicle model list by data source and mode visibility, and locking diagnostic
 * pages until a control-unit connection is confirmed. Mode changes run through
 * ApplyDiagnosticMode, which resets connection flags, reloads data and clears the Model/ECU
 * selection. The catalogue stays locked by ResetCatalogueUntilEcuConnected until
 * UnlockCatalogueAfterEcuConnect runs. Shared fields such as _ecuConnected, _catalogueUnlocked,
 * _currentVehicle, _currentCatalogEcu and _currentDefinition tie these paths together, and
 * _loadingSelections is raised around combo rebuilds and restored to its earlier value afterwards.
 * Developer mode combines an environment variable with a persisted key=value setting, and a change
 * to it re-filters the model list.
 */
namespace ElvaVan
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Windows.Forms;

    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lets the user pick one log file, counts the lines that contain keyword markers, and
        /// reports the totals to the log, the status bar and the provider grid; nothing is sent to
        /// the vehicle. Any failure, including a read error, is caught and reported as a failed
        /// import.
        /// </summary>
        private void ImportNativeProviderReplayLog()
        {
            try
            {
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = "Import native provider replay/log file";
                    dlg.Filter = "Log/Text files (*.log;*.txt;*.json;*.csv)|*.log;*.txt;*.json;*.csv|All files (*.*)|*.*";
                    dlg.Multiselect = false;
                    if (dlg.ShowDialog(this) != DialogResult.OK) return;
                    string path = dlg.FileName;
                    // The whole file is read into memory as UTF-8, one entry per line, so an empty
                    // file gives zero for every count.
                    string[] lines = File.ReadAllLines(path, Encoding.UTF8);
                    // Counts are per line and use case-insensitive substring matches, so one line
                    // can count in several categories. For example, "RX fault after send" adds one
                    // each to TX/send, RX/receive and fault/DTC, and words such as "sender" or
                    // "received" also match.
                    int txCount = lines.Count(l => l.IndexOf("TX", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("send", StringComparison.OrdinalIgnoreCase) >= 0);
                    int rxCount = lines.Count(l => l.IndexOf("RX", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("recv", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("receive", StringComparison.OrdinalIgnoreCase) >= 0);
                    int faultCount = lines.Count(l => l.IndexOf("fault", StringComparison.OrdinalIgnoreCase) >= 0 || l.IndexOf("DTC", StringComparison.OrdinalIgnoreCase) >= 0);
                    AppendLog("Native Provider replay/log imported: " + path);
                    AppendLog("Replay summary: lines=" + lines.Length + ", TX/send markers=" + txCount + ", RX/receive markers=" + rxCount + ", fault/DTC markers=" + faultCount + ". No traffic sent.");
                    // Rows are only appended when the grid exists; repeated imports add further
                    // rows rather than replacing earlier ones.
                    if (_nativeProviderGrid != null)
                    {
                        _nativeProviderGrid.Rows.Add("Replay/log import", "Imported", Path.GetFileName(path));
                        _nativeProviderGrid.Rows.Add("Replay/log summary", "Review", "Lines=" + lines.Length + ", TX/send=" + txCount + ", RX/receive=" + rxCount + ", fault/DTC=" + faultCount);
                    }
                    SetStatus("Native provider replay/log imported for review. No traffic was sent.");
                }
            }
            catch (Exception ex)
            {
                AppendLog("Native Provider replay/log import failed: " + ex.Message);
                SetStatus("Native provider replay/log import failed. See Log.");
            }
        }

        /// <summary>
        /// Acts only when native provider mode is active: it turns backend simulation off, relabels
        /// the interface panel, refreshes provider status and records the mode together with the
        /// selected backend profile. Outside that mode it returns without changing anything.
        /// </summary>
        private void ApplyNativeProviderModeSelection(bool reloadData)
        {
            if (IsNativeProviderMode())
            {
                Backend.SetSimulation(false);
                if (_j2534Panel != null) _j2534Panel.Text = "Native Provider";
                RefreshNativeProviderStatus(false);
                SetStatus("Installed native provider/original backend mode selected. Last selected VCI remains available; action/procedure pages are unlocked through the existing SDx SafetyGate path.");
                AddInfoRow("mode", "NATIVE PROVIDER - " + SelectedNativeBackendProfile());
                return;
            }
        }

        /// <summary>
        /// Maps the source-group combo text onto one of the lowercase keys "sdc", "wsdc32",
        /// "sdx_net" or "all". A hidden or missing combo, an empty selection, unmatched text or any
        /// exception all yield "all".
        /// </summary>
        private string SelectedDataSourceMode()
        {
            try
            {
                string text = _sourceGroupCombo != null && _sourceGroupCombo.Visible ? Convert.ToString(_sourceGroupCombo.SelectedItem) : string.Empty;
                if (string.IsNullOrWhiteSpace(text)) text = "All vehicle sources";
                text = (text ?? string.Empty).Trim();
                // Matching is by case-insensitive prefix, so "SDC vehicles" gives "sdc" and
                // "WSDC32 list" gives "wsdc32"; "WSDC32" does not start with "SDC", so the two
                // keys do not collide.
                if (text.StartsWith("SDC", StringComparison.OrdinalIgnoreCase)) return "sdc";
                if (text.StartsWith("WSDC32", StringComparison.OrdinalIgnoreCase)) return "wsdc32";
                if (text.StartsWith("SDx", StringComparison.OrdinalIgnoreCase) && !text.StartsWith("SDC", StringComparison.OrdinalIgnoreCase)) return "sdx_net";
            }
            catch { }
            return "all";
        }

        /// <summary>
        /// A null vehicle never matches. In "all" mode every non-null vehicle matches; otherwise
        /// the vehicle's group set must contain the group for the mode, and "sdx_net" also accepts
        /// BACKEND_FORWARD vehicles. An unrecognised mode key lets everything through.
        /// </summary>
        private bool VehicleMatchesSelectedDataSource(VehicleItem v)
        {
            if (v == null) return false;
            string mode = SelectedDataSourceMode();
            if (string.Equals(mode, "all", StringComparison.OrdinalIgnoreCase)) return true;
            HashSet<string> groups = VehicleSourceGroups(v);
            if (string.Equals(mode, "sdc", StringComparison.OrdinalIgnoreCase)) return groups.Contains("SDC");
            if (string.Equals(mode, "wsdc32", StringComparison.OrdinalIgnoreCase)) return groups.Contains("WSDC32");
            if (string.Equals(mode, "sdx_net", StringComparison.OrdinalIgnoreCase)) return groups.Contains("SDx_NET") || groups.Contains("BACKEND_FORWARD");
            return true;
        }

        /// <summary>
        /// Picks one display group by the fixed priority BACKEND_FORWARD, SDx_NET, WSDC32, SDC, so
        /// a vehicle tagged both SDC and WSDC32 reports WSDC32. Vehicles tagged only SD3, or not
        /// tagged at all, report "Other".
        /// </summary>
        private static string VehicleSourceGroup(VehicleItem v)
        {
            if (v == null) return string.Empty;
            HashSet<string> groups = VehicleSourceGroups(v);
            if (groups.Contains("BACKEND_FORWARD")) return "BACKEND_FORWARD";
            if (groups.Contains("SDx_NET")) return "SDx_NET";
            if (groups.Contains("WSDC32")) return "WSDC32";
            if (groups.Contains("SDC")) return "SDC";
            return "Other";
        }

        /// <summary>
        /// Combines the groups found in sourceGroups, sourceGroup and source into one
        /// case-insensitive set; duplicates collapse, and a null vehicle gives an empty set.
        /// </summary>
        private static HashSet<string> VehicleSourceGroups(VehicleItem v)
        {
            HashSet<string> groups = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (v == null) return groups;
            if (v.sourceGroups != null)
            {
                foreach (string group in v.sourceGroups)
                {
                    AddVehicleSourceGroupsFromRaw(groups, group);
                }
            }
            AddVehicleSourceGroupsFromRaw(groups, v.sourceGroup);
            AddVehicleSourceGroupsFromRaw(groups, v.source);
            return groups;
        }

        /// <summary>
        /// Raw text is first reduced to upper-case letters and digits, so "sdx-net", "SDx NET" and
        /// "SDX_NET" all become "SDXNET". One raw value can add several groups: "SDC_WSDC32"
        /// becomes "SDCWSDC32", which adds WSDC32 and, because it starts with "SDC", SDC as well.
        /// Blank values add nothing.
        /// </summary>
        private static void AddVehicleSourceGroupsFromRaw(HashSet<string> groups, string value)
        {
            if (groups == null || string.IsNullOrWhiteSpace(value)) return;
            string s = NormalizeVehicleSourceGroupToken(value);
            // Source-raw tags are filed under BACKEND_FORWARD as well.
            if (s.Contains("BACKENDFORWARD") || s.Contains("BACKENDFORWARD") || s.Contains("SOURCERAW")) groups.Add("BACKEND_FORWARD");
            if (s.Contains("SDXNET")) groups.Add("SDx_NET");
            if (s == "SD3" || s.Contains("SD3VEHICLES")) groups.Add("SD3");
            if (s.Contains("WSDC32")) groups.Add("WSDC32");
            if (s == "SDC" || s.StartsWith("SDC") || s.Contains("CLASSICSDC") || s.Contains("AUTOSD") || s.Contains("ECUSD")) groups.Add("SDC");

        }

        /// <summary>
        /// Returns true only when the whole normalised token equals one of the five group names,
        /// unlike the substring matching used when collecting groups; "sdx net" counts as known,
        /// but "SDx_NET vehicles" does not.
        /// </summary>
        private static bool IsKnownVehicleSourceGroup(string value)
        {
            string s = NormalizeVehicleSourceGroupToken(value);
            return s == "SDC" || s == "WSDC32" || s == "SDXNET" || s == "SD3" || s == "BACKENDFORWARD";
        }

        /// <summary>
        /// Converts a known token to its canonical spelling, for example "backend-forward" to
        /// "BACKEND_FORWARD". Unknown values come back unchanged, and null comes back as an empty
        /// string.
        /// </summary>
        private static string NormalizeVehicleSourceGroupName(string value)
        {
            string s = NormalizeVehicleSourceGroupToken(value);
            if (s == "BACKENDFORWARD") return "BACKEND_FORWARD";
            if (s == "SDXNET") return "SDx_NET";
            if (s == "SD3") return "SD3";
            if (s == "WSDC32") return "WSDC32";
            if (s == "SDC") return "SDC";
            return value ?? string.Empty;
        }

        /// <summary>
        /// Keeps only letters and digits, upper-cased with the invariant culture; null or
        /// punctuation-only input gives an empty string.
        /// </summary>
        private static string NormalizeVehicleSourceGroupToken(string value)
        {
            StringBuilder sb = new StringBuilder();
            string s = value ?? string.Empty;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }
        /// <summary>
        /// Rebuilds the model combo from _vehicles using only the vehicles visible in the current
        /// mode, and tries to keep the previous selection by matching id. If the previously
        /// selected vehicle is no longer visible, any live control-unit session is closed and the
        /// Model/ECU selection is cleared.
        /// </summary>
        private void RepopulateModelComboForVisibility(string reason)
        {
            if (_modelCombo == null) return;

            // The tracked current vehicle takes precedence; the combo's own selection is used only
            // when no current vehicle is tracked.
            VehicleItem oldSelected = _currentVehicle ?? _modelCombo.SelectedItem as VehicleItem;
            string selectedId = oldSelected != null ? oldSelected.id : null;
            bool oldLoading = _loadingSelections;
            VehicleItem newlySelected = null;
            try
            {
                // The loading flag stays raised while the items are cleared and re-added and while
                // the selection is restored; finally puts back the earlier value, so a caller that
                // had already raised it keeps it raised.
                _loadingSelections = true;
                _modelCombo.Items.Clear();
                foreach (VehicleItem v in _vehicles)
                {
                    if (!IsVehicleVisibleToCurrentMode(v)) continue;
                    _modelCombo.Items.Add(v);
                    // Ids are compared ordinally and case-sensitively; if ids repeat, the last
                    // matching visible vehicle is the one selected.
                    if (selectedId != null && v != null && string.Equals(v.id, selectedId, StringComparison.Ordinal)) newlySelected = v;
                }
                _modelCombo.DisplayMember = string.Empty;
                RefreshModelComboDisplay();
                if (newlySelected != null)
                {
                    _modelCombo.SelectedItem = newlySelected;
                }
                else
                {
                    // With no match the combo is emptied instead of being left on an arbitrary
                    // entry.
                    _modelCombo.SelectedIndex = -1;
                    _modelCombo.Text = string.Empty;
                }
            }
            catch { }
            finally
            {
                _loadingSelections = oldLoading;
            }

            // This runs only when a vehicle had been selected and has now dropped out of the list;
            // with no earlier selection nothing is cleared.
            if (selectedId != null && newlySelected == null)
            {
                // Connection flags, the loaded definition and the unlocked catalogue are all reset
                // before the lights are redrawn, so the connection indicators no longer show a
                // session for the hidden vehicle.
                if (_ecuConnected)
                {
                    AppendLog("Connected vehicle is no longer visible after visibility re-evaluation (" + (reason ?? string.Empty) + "). Closing ECU session.");
                    // The close result is logged; an exception from it is swallowed so the local
                    // state below is still reset.
                    try { AppendLog("Close J2534: " + Backend.Close()); } catch { }
                    _ecuConnected = false;
                    _vciConnected = false;
                    ClearCurrentEcuDefinition("visibility-hidden-disconnect");
                    ResetCatalogueUntilEcuConnected("visibility-hidden-disconnect");
                    UpdateConnectionLights();
                }
                ClearModelEcuSelection("visibility-reeval-hidden:" + (reason ?? string.Empty));
            }

            AppendLog("Model combo visibility re-evaluated (" + (reason ?? string.Empty) + "): " + _modelCombo.Items.Count + " visible model(s).");
        }

        /// <summary>
        /// Accepts "1", "true", "yes", "on" or "lab" in any case after trimming; a variable that is
        /// unset or blank gives false.
        /// </summary>
        private static bool IsTruthyEnvironmentFlag(string name)
        {
            string value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrWhiteSpace(value)) return false;
            value = value.Trim();
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "on", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "lab", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTrafficLabFakeEcuRealVciEnabled()
        {
            return false;
        }

        /// <summary>
        /// Developer mode is in effect when the environment forces it or the runtime flag is set,
        /// so clearing the runtime flag cannot turn off a mode that the environment forces.
        /// </summary>
        private bool IsDeveloperMode()
        {
            return IsDeveloperModeEnvironmentForced() || _developerModeRuntime;
        }

        private bool IsDeveloperModeEnvironmentForced()
        {
            // Only the exact value "1" forces developer mode here, which is narrower than the set
            // of values ReadDeveloperModeSetting accepts.
            return string.Equals(Environment.GetEnvironmentVariable(BrandContext.Current.DevModeEnvironmentVariable), "1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the persisted "DeveloperMode" key; "1", "true" or "yes" in any case count as on,
        /// and anything else, including a missing key, counts as off.
        /// </summary>
        private bool ReadDeveloperModeSetting()
        {
            string value = GetSetting("DeveloperMode");
            return string.Equals(value, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Stores the requested flag, persists it and syncs the switch to the effective value, then
        /// re-filters the models only if the effective mode actually changed. Example: while the
        /// environment forces the mode on, turning the runtime flag off leaves the effective mode
        /// on, so only the setting is updated and visibility stays as it is.
        /// </summary>
        private void SetDeveloperModeRuntime(bool enabled, string reason)
        {
            bool oldEffective = IsDeveloperMode();
            _developerModeRuntime = enabled;
            PersistDeveloperModeSetting(enabled);
            bool newEffective = IsDeveloperMode();
            // The switch shows the effective mode, which can differ from the requested value when
            // the environment forces developer mode.
            SetDeveloperModeSwitchChecked(newEffective);

            if (oldEffective == newEffective)
            {
                AppendLog("Developer mode setting updated (" + (reason ?? string.Empty) + "): " + (newEffective ? "ON" : "OFF") + ". Visibility unchanged.");
                return;
            }

            AppendLog("Developer mode changed at runtime (" + (reason ?? string.Empty) + "): " + (newEffective ? "ON" : "OFF") + ". Re-evaluating model visibility.");
            RepopulateModelComboForVisibility(reason ?? "developer-mode-runtime");
        }

        /// <summary>
        /// The guard flag is raised only while Checked is assigned, and finally restores its
        /// earlier value even if the assignment throws.
        /// </summary>
        private void SetDeveloperModeSwitchChecked(bool effectiveMode)
        {
            if (_developerModeSwitch == null) return;
            bool old = _updatingDeveloperModeSwitch;
            try
            {
                _updatingDeveloperModeSwitch = true;
                _developerModeSwitch.Checked = effectiveMode;
            }
            catch { }
            finally
            {
                _updatingDeveloperModeSwitch = old;
            }
        }

        /// <summary>
        /// Stored as "1" or "0"; write failures are ignored, so the runtime flag still changes when
        /// the value cannot be persisted.
        /// </summary>
        private void PersistDeveloperModeSetting(bool enabled)
        {
            try { SetSettingValue("DeveloperMode", enabled ? "1" : "0"); } catch { }
        }

        /// <summary>
        /// Rewrites the settings file as key=value lines, creating the directory first. Every line
        /// whose key matches case-insensitively is replaced; otherwise a new line is appended. For
        /// example, with "developermode=0" present, setting DeveloperMode to "1" replaces that line
        /// with "DeveloperMode=1". Any IO error is swallowed.
        /// </summary>
        private void SetSettingValue(string key, string value)
        {
            try
            {
                Directory.CreateDirectory(_settingsDir);
                List<string> lines = new List<string>();
                if (File.Exists(_settingsPath)) lines.AddRange(File.ReadAllLines(_settingsPath));
                bool replaced = false;
                for (int i = 0; i < lines.Count; i++)
                {
                    int idx = lines[i].IndexOf('=');
                    // Lines without "=", or that start with it, are kept exactly as they are.
                    if (idx <= 0) continue;
                    string k = lines[i].Substring(0, idx).Trim();
                    if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[i] = key + "=" + (value ?? string.Empty);
                        replaced = true;
                    }
                }
                // A null value is written as an empty value, giving "Key=".
                if (!replaced) lines.Add(key + "=" + (value ?? string.Empty));
                // The whole file is rewritten; untouched lines keep their content and order.
                File.WriteAllLines(_settingsPath, lines.ToArray());
            }
            catch { }
        }

        /// <summary>
        /// A null vehicle is never visible. In all-brand mode visibility depends on brand
        /// licensing; in every other mode all vehicles are visible.
        /// </summary>
        private bool IsVehicleVisibleToCurrentMode(VehicleItem v)
        {
            if (v == null) return false;
            if (IsAllBrandMode()) return IsVehicleBrandLicensedInAllMode(v);
            return true;
        }
        /// <summary>
        /// Derives the requested mode from the device combo, where a simulation device means
        /// simulation, and applies it to the backend. When a reload is requested outside device
        /// loading, the backend is closed and connection state is reset; a real mode change also
        /// resets the catalogue, reloads data and clears the selection. Real mode with the native
        /// provider takes its own path and returns early. finally hides the busy indicator even on
        /// early return or exception.
        /// </summary>
        private void ApplyDiagnosticMode(bool reloadData)
        {
            var oldSimulationMode = _simulationMode;
            var switchingRequested = IsSimulationDevice(_deviceCombo != null ? _deviceCombo.SelectedItem : null);
            var switchingMode = oldSimulationMode != switchingRequested;
            // The busy indicator appears only for an actual mode change that reloads outside
            // device loading; choosing another real VCI while already in real mode gives
            // switchingMode false and no indicator.
            bool showLoading = reloadData && !_loadingDevices && switchingMode;
            if (showLoading)
            {
                ShowModeSwitchLoading(switchingRequested);
            }

            try
            {
            _simulationMode = switchingRequested;
            Backend.SetSimulation(_simulationMode);
            // The native provider path skips the backend close and data reload below, so the
            // current connection flags stay as they are.
            if (!_simulationMode && IsNativeProviderMode())
            {
                ApplyNativeProviderModeSelection(reloadData);
                UpdateConnectionLights();
                UpdateLicenseLockedUi();
                UpdateCatalogueAvailabilityUi();
                return;
            }
            if (reloadData && !_loadingDevices)
            {
                // Live updates are stopped before the backend is closed, and both connection flags
                // are dropped whatever the close returns.
                if (_liveTimer != null && _liveTimer.Enabled) _liveTimer.Stop();
                try { Backend.Close(); } catch { }
                _vciConnected = false;
                _ecuConnected = false;
                // A real mode change invalidates the catalogue and the loaded data. A VCI change
                // within the same mode only refreshes the lights and catalogue state and keeps the
                // Model/ECU selection.
                if (switchingMode)
                {
                    ResetCatalogueUntilEcuConnected("mode-switch");
                    LoadData();
                    ClearModelEcuSelection("mode-switch");
                }
                else
                {
                    UpdateConnectionLights();
                    UpdateCatalogueAvailabilityUi();
                }
            }
            if (_simulationMode)
            {
                // Without a reload, entering simulation still drops both connection flags unless
                // devices are being loaded.
                if (!_loadingDevices && !reloadData)
                {
                    _vciConnected = false;
                    _ecuConnected = false;
                }
                if (_j2534Panel != null) _j2534Panel.Text = "Interface";
                SetStatus("Simulation mode selected. Select Model/ECU, then press Connect ECU in Main Diagnostics.");
                AddInfoRow("mode", "SIMULATION");
            }
            else
            {
                if (_j2534Panel != null) _j2534Panel.Text = "Interface";
                Backend.SetSimulation(false);
                // On an actual mode change the message asks for a new selection; on a VCI change
                // within real mode it reports that the selection was kept.
                SetStatus(switchingMode ? "Real VCI mode selected. Select Model/ECU, then press Connect ECU in Main Diagnostics." : "VCI changed. Model/ECU selection kept; definitions were not reloaded.");
                AddInfoRow("mode", "REAL - J2534 vehicle mode");
            }
            UpdateConnectionLights();
            UpdateLicenseLockedUi();
            UpdateCatalogueAvailabilityUi();
            }
            finally
            {
                if (showLoading) HideModeSwitchLoading();
            }
        }

        /// <summary>
        /// Shows the marquee progress bar, sets the status and pumps pending messages so the form
        /// repaints before a blocking operation. Because Application.DoEvents processes queued
        /// input, event handlers on this form can run during the call. Returns true when this call
        /// owns the indicator and false if an exception occurred, in which case EndBusyWindow does
        /// nothing.
        /// </summary>
        private bool BeginBusyWindow(string statusText)
        {
            try
            {
                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.Visible = true;
                    _modeSwitchProgress.MarqueeAnimationSpeed = 28;
                    _modeSwitchProgress.Refresh();
                }
                SetStatus(statusText ?? "Loading...");
                this.Refresh();
                Application.DoEvents();
                return true;
            }
            catch
            {
                SetStatus(statusText ?? "Loading...");
                try { this.Refresh(); Application.DoEvents(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Only the owner, as returned by BeginBusyWindow, stops and hides the progress bar; a
        /// false owner makes the call a no-op.
        /// </summary>
        private void EndBusyWindow(bool owner)
        {
            if (!owner) return;
            try
            {
                if (_modeSwitchProgress != null)
                {
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                }
                this.Refresh();
                Application.DoEvents();
            }
            catch { }
        }

        /// <summary>
        /// Ownership is kept in _modeSwitchBusyOwner so that HideModeSwitchLoading ends exactly
        /// what this call began.
        /// </summary>
        private void ShowModeSwitchLoading(bool toSimulation)
        {
            _modeSwitchBusyOwner = BeginBusyWindow(toSimulation ? "Switching to SIMULATION..." : "Switching to REAL VCI...");
        }

        /// <summary>
        /// Ownership is cleared after the indicator is ended, so a second call leaves the progress
        /// bar alone but still repaints.
        /// </summary>
        private void HideModeSwitchLoading()
        {
            EndBusyWindow(_modeSwitchBusyOwner);
            _modeSwitchBusyOwner = false;
            try { this.Refresh(); Application.DoEvents(); } catch { }
        }

        /// <summary>
        /// Chooses the message by UI language name; any language not listed falls back to English.
        /// </summary>
        private string TextCatalogueLockedUntilConnect()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Forbind ECU først";
            if (lang == "Italiano") return "Collegare prima la ECU";
            if (lang == "Français") return "Connectez d\'abord l\'ECU";
            if (lang == "Español") return "Conecte primero la ECU";
            if (lang == "Deutsch") return "Zuerst ECU verbinden";
            if (IsJapaneseLanguageName(lang)) return "先にECUを接続してください";
            return "Connect ECU first";
        }

        /// <summary>
        /// Whenever an ECU is connected, the selection combos are disabled and the panels greyed,
        /// so device, source, brand, model, ECU and route cannot change during a session. The fault
        /// label is set to the connect prompt whenever the catalogue is not both unlocked and
        /// connected; it is left unchanged when functions are available.
        /// </summary>
        private void UpdateCatalogueAvailabilityUi()
        {
            bool available = _catalogueUnlocked && _ecuConnected;
            bool locked = _ecuConnected;
            try
            {
                if (_deviceCombo != null) _deviceCombo.Enabled = !locked;
                if (_sourceGroupCombo != null) _sourceGroupCombo.Enabled = !locked;
                if (_brandCombo != null) _brandCombo.Enabled = !locked;
                if (_modelCombo != null) _modelCombo.Enabled = !locked;
                if (_ecuCombo != null) _ecuCombo.Enabled = !locked;
                if (_isoRouteCombo != null) _isoRouteCombo.Enabled = !locked;
                if (_modelPanel != null) _modelPanel.ForeColor = locked ? Color.DimGray : SystemColors.ControlText;
                if (_ecuPanel != null) _ecuPanel.ForeColor = locked ? Color.DimGray : SystemColors.ControlText;
                if (_j2534Panel != null) _j2534Panel.ForeColor = locked ? Color.DimGray : SystemColors.ControlText;

                if (!available && _faultStatusLabel != null)
                {
                    _faultStatusLabel.Text = TextCatalogueLockedUntilConnect();
                }
            }
            catch { }
        }

        /// <summary>
        /// Clears the current vehicle, ECU, definition, ISO route and VIN and empties both combos
        /// while the loading flag is raised. It then resets the info grid and fault label, shows
        /// the faults view and reapplies the lock state. The coding and procedure grids are cleared
        /// as well only when the reason contains "brand-switch", for example "brand-switch:next".
        /// </summary>
        private void ClearModelEcuSelection(string reason)
        {
            bool oldLoading = _loadingSelections;
            try
            {
                _loadingSelections = true;
                _currentVehicle = null;
                _currentCatalogEcu = null;
                _currentDefinition = null;
                _currentDefinitionPath = null;
                ClearActiveIsoRoute();
                if (_ecuCombo != null)
                {
                    _ecuCombo.Items.Clear();
                    _ecuCombo.SelectedIndex = -1;
                    _ecuCombo.Text = string.Empty;
                }
                UpdateIsoRouteSelector(null);
                if (_modelCombo != null)
                {
                    _modelCombo.SelectedIndex = -1;
                    _modelCombo.Text = string.Empty;
                }
                ClearVinField();
            }
            catch { }
            finally { _loadingSelections = oldLoading; }

            // The grid and view reset sits in its own try, so a failure while clearing the
            // selections does not skip it.
            try
            {
                if (_infoGrid != null)
                {
                    _infoGrid.Rows.Clear();
                    AddInfoRow("selection", "Select Model/ECU, then press Connect ECU in Main Diagnostics");
                }
                if (_faultStatusLabel != null) _faultStatusLabel.Text = TextCatalogueLockedUntilConnect();
                ShowMiddleView("faults");
            }
            catch { }

            UpdateCatalogueAvailabilityUi();
            if (!string.IsNullOrWhiteSpace(reason) && reason.IndexOf("brand-switch", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                ClearCodingProcedureGrids();
            }
            AppendLog("Model/ECU selection cleared: " + (reason ?? string.Empty));
        }

        /// <summary>
        /// Empties the programming and procedure grids and resets all guided-procedure state: the
        /// active steps, the step index back to 0, the completed set, warning acceptance, the
        /// last-step flag and the restore path. The step grid and guide controls are then refreshed
        /// to match.
        /// </summary>
        private void ClearCodingProcedureGrids()
        {
            try
            {
                if (_programmingGrid != null)
                {
                    _programmingGrid.Rows.Clear();
                }
                if (_procedureGrid != null)
                {
                    _procedureGrid.Rows.Clear();
                }
                _selectedGuidedProcedure = null;
                if (_procedureGuideTitleLabel != null)
                {
                    _procedureGuideTitleLabel.Text = TranslateUiRuntimeText("Select an ECU-specific procedure");
                }
                if (_procedureGuideContextLabel != null)
                {
                    _procedureGuideContextLabel.Text = string.Empty;
                }
                _activeProcedureSteps.Clear();
                _activeProcedureStepIndex = 0;
                _completedProcedureStepIndexes.Clear();
                _activeProcedureWarningAccepted = false;
                _activeProcedureLastStepExecuted = false;
                _selectedProcedureRestorePath = string.Empty;
                RefreshProcedureStepsGrid();
                RefreshProcedureGuideControls();
            }
            catch { }
        }

        /// <summary>
        /// The catalogue cache is invalidated before the grids are cleared and the
        /// license-dependent UI is refreshed; a failure to invalidate is ignored.
        /// </summary>
        private void ReloadCodingProcedurePagesAfterBrandChange()
        {
            try { MercedesCodingProcedureCatalog.InvalidateCache(); } catch { }
            ClearCodingProcedureGrids();
            RefreshLicenseDependentUiAfterBrandChange();
        }

        /// <summary>
        /// Clears only the loaded definition and the flag that marks simulation faults as loaded;
        /// the vehicle and ECU selection stay in place.
        /// </summary>
        private void ClearCurrentEcuDefinition(string reason)
        {
            _simulationFaultsLoadedIntoMainDiagnostics = false;
            _currentDefinition = null;
            _currentDefinitionPath = null;
            AppendLog("ECU definition cleared: " + (reason ?? string.Empty));
        }

        /// <summary>
        /// Needs both a vehicle and an ECU to be selected, otherwise it returns false without
        /// touching the definition. Any existing definition is dropped and reloaded, and the method
        /// returns true even when no definition is found, as the log message notes live
        /// communication is used instead. The busy indicator is shown only while the form is
        /// visible.
        /// </summary>
        private bool LoadSelectedEcuDefinitionForConnection()
        {
            if (_currentVehicle == null || _currentCatalogEcu == null) return false;
            bool busy = this.Visible ? BeginBusyWindow("Loading ECU definition before ECU init...") : false;
            try
            {
                _currentDefinition = null;
                _currentDefinitionPath = null;
                EnsureSelectedEcuDefinitionLoaded();
                if (_currentDefinition != null) AppendLog("ECU definition loaded before init: " + (_currentDefinitionPath ?? string.Empty));
                else AppendLog("No converted ECU definition loaded before init; live vehicle communication will be used where available.");
                return true;
            }
            finally
            {
                EndBusyWindow(busy);
            }
        }

        /// <summary>
        /// Locks the catalogue by clearing the unlock and preserve flags and the function list,
        /// empties the result grids, resets the info and fault views, and then applies the lock
        /// state to the controls.
        /// </summary>
        private void ResetCatalogueUntilEcuConnected(string reason)
        {
            _catalogueUnlocked = false;
            _preserveConnectionDuringCatalogueSelection = false;
            _safeFunctionCatalogue.Clear();
            try
            {
                if (_paramGrid != null) _paramGrid.Rows.Clear();
                if (_actuatorGrid != null) _actuatorGrid.Rows.Clear();
                if (_cycleGrid != null) _cycleGrid.Rows.Clear();
                if (_programmingGrid != null) _programmingGrid.Rows.Clear();
                if (_faultResultsGrid != null) _faultResultsGrid.Rows.Clear();
                if (_faultStatusLabel != null) _faultStatusLabel.Text = TextCatalogueLockedUntilConnect();
                if (_infoGrid != null)
                {
                    _infoGrid.Rows.Clear();
                    AddInfoRow("selection", "Select Model/ECU, then press Connect ECU in Main Diagnostics");
                }
                ShowMiddleView("faults");
            }
            catch { }
            UpdateCatalogueAvailabilityUi();
            AppendLog("Diagnostic functions locked until ECU connection: " + (reason ?? string.Empty));
        }

        /// <summary>
        /// Sets the unlocked flag first, then loads the definition and the dependent rows while
        /// _preserveConnectionDuringCatalogueSelection is held true; finally restores its earlier
        /// value even if a step throws. In simulation mode it also loads the function catalogue
        /// when it is empty, arms the bridge capture and marks simulation faults as loaded.
        /// </summary>
        private void UnlockCatalogueAfterEcuConnect(string reason)
        {
            _catalogueUnlocked = true;
            bool oldPreserve = _preserveConnectionDuringCatalogueSelection;
            try
            {
                _preserveConnectionDuringCatalogueSelection = true;
                EnsureSelectedEcuDefinitionLoaded();
                if (IsSimulationMode() && _safeFunctionCatalogue.Count == 0) LoadSafeFunctionCatalogue();
                if (IsSimulationMode()) EnsureSimulationBridgeCaptureArmed();
                if (_currentVehicle != null && _currentCatalogEcu != null) ShowEcuInfo(_currentVehicle, _currentCatalogEcu);
                if (IsSimulationMode()) _simulationFaultsLoadedIntoMainDiagnostics = true;
                RefreshMappedTextRows();
                LoadDefinitionFaultRows();
                RunAutomaticFunctionDiscoveryForCurrentEcu(reason);
            }
            finally
            {
                _preserveConnectionDuringCatalogueSelection = oldPreserve;
            }
            UpdateCatalogueAvailabilityUi();
            AppendLog("Diagnostic functions available after ECU connection: " + (reason ?? string.Empty));
        }

        /// <summary>
        /// Fills in a missing vehicle or ECU from the combos, then loads the definition file only
        /// when both are set, the selection is not an all-scan and no definition is loaded yet. An
        /// existing definition is never replaced here, which is why callers null it first to force
        /// a reload. A missing index entry or file leaves the definition null, and read or parse
        /// errors are logged rather than thrown.
        /// </summary>
        private void EnsureSelectedEcuDefinitionLoaded()
        {
            if (_currentVehicle == null && _modelCombo != null) _currentVehicle = _modelCombo.SelectedItem as VehicleItem;
            if (_currentCatalogEcu == null && _ecuCombo != null) _currentCatalogEcu = _ecuCombo.SelectedItem as EcuCatalogItem;
            if (_currentVehicle == null || _currentCatalogEcu == null) return;
            if (IsAllScanEcu(_currentCatalogEcu) || IsAllScanSelection()) return;
            if (_currentDefinition != null) return;

            try
            {
                EcuDefIndexItem def = FindDefinition(_currentVehicle.name, _currentCatalogEcu.name);
                if (def == null || string.IsNullOrWhiteSpace(def.file)) return;
                // The path is set even when the file then turns out to be missing, so it names the
                // file that was looked for.
                _currentDefinitionPath = DefinitionPathForIndex(def);
                if (File.Exists(_currentDefinitionPath))
                {
                    _currentDefinition = DeserializeDataFile<EcuDefinition>(_currentDefinitionPath);
                }
                else
                {
                    AppendLog("Definition file missing: " + _currentDefinitionPath);
                }
            }
            catch (Exception ex)
            {
                AppendLog("Definition load error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true only when the ECU is connected and the catalogue is unlocked. Otherwise it
        /// shows the connect prompt on the faults view, logs which action was blocked and sets a
        /// red action status.
        /// </summary>
        private bool EnsureCatalogueConnectedForMainDiagnostics(string actionName)
        {
            if (_ecuConnected && _catalogueUnlocked) return true;
            string text = TextCatalogueLockedUntilConnect();
            if (_faultStatusLabel != null) _faultStatusLabel.Text = text;
            ShowMiddleView("faults");
            AppendLog((actionName ?? "Main Diagnostics") + " blocked until ECU connection is confirmed.");
            SetActionStatus(TextFunctionBlocked(), Color.Firebrick);
            return false;
        }
    }
}
