/*
 * Saves and restores the form's choices in a Key=Value settings file, maps language aliases to
 * display names, and reselects the last-used interface when the device list is filled. It also
 * checks the selected interface: simulation and native-provider modes return early, and otherwise
 * it opens the pass-through DLL, tests an ISO9141 link, sends a K-line probe and tries a 5-baud
 * init, updating the connection flags and lights along the way. Backend results arrive as JSON
 * strings, and small helpers read ok flags, booleans, strings and RX frames from them, falling
 * back to a text search when parsing fails. Each command trace is written to the log and added to
 * the shared _executedReportEvents list used for reports.
 */
using ElvaVan;
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The whole settings file is rewritten each time, so every key is first read back from the
        /// current file. A key with no live selection keeps its stored value, which means a missing
        /// or empty combo never erases an earlier choice.
        /// </summary>
        private void SaveSettings()
        {
            // Any exception, such as an unwritable folder, is swallowed, so a save never
            // interrupts its caller; CheckSelectedVci relies on this because it saves before
            // touching hardware.
            try
            {
                Directory.CreateDirectory(_settingsDir);
                JDeviceInfo dev = _deviceCombo != null ? _deviceCombo.SelectedItem as JDeviceInfo : null;
                VehicleItem vehicle = _modelCombo != null ? _modelCombo.SelectedItem as VehicleItem : null;
                EcuCatalogItem ecu = _ecuCombo != null ? _ecuCombo.SelectedItem as EcuCatalogItem : null;
                string existingLanguage = GetSetting("Language");
                string existingVciName = GetSetting("LastVciName");
                string existingVciDll = GetSetting("LastVciDll");
                string existingVciKey = GetSetting("LastVciKey");
                string existingVehicle = GetSetting("LastModel");
                string existingEcuId = GetSetting("LastEcuId");
                string existingEcuName = GetSetting("LastEcuName");
                string existingDevMode = GetSetting("DeveloperMode");
                // The DarkMode value comes from the path given by
                // DarkModeAuthoritativeSettingsPath and is written back unchanged after the main
                // file is rewritten. The main file's line list has no DarkMode key.
                string existingDark = GetSettingFromFile(DarkModeAuthoritativeSettingsPath(), "DarkMode");
                string existingSourceGroup = GetSetting("VehicleSourceGroup");
                string existingCommMode = GetSetting("CommunicationMode");
                string existingNativeProfile = GetSetting("NativeBackendProfile");

                // Order of preference is the combo selection, then the stored value, then
                // "English". The result is then normalized, so a stored "dk" is written back as
                // "Dansk".
                string lang = _languageCombo != null && _languageCombo.SelectedItem != null ? Convert.ToString(_languageCombo.SelectedItem) : (!string.IsNullOrWhiteSpace(existingLanguage) ? existingLanguage : "English");
                lang = NormalizeLanguageSettingAlias(lang);
                // A whitespace-only combo item normalizes to an empty string, so "English" is
                // forced again here.
                if (string.IsNullOrWhiteSpace(lang)) lang = "English";
                bool isNativeProviderDevice = dev != null && IsNativeProviderDevice(dev);
                bool isSimulationDevice = dev != null && IsSimulationDevice(dev);
                // Native-provider and simulation entries are not pass-through DLL devices.
                // Selecting one keeps the previously stored VCI name, DLL and key, so
                // SelectLastUsedVci can still find the real interface later.
                string vciName = dev != null && !isNativeProviderDevice && !isSimulationDevice ? dev.name : existingVciName;
                string vciDll = dev != null && !isNativeProviderDevice && !isSimulationDevice ? dev.dll : existingVciDll;
                string vciKey = dev != null && !isNativeProviderDevice && !isSimulationDevice ? dev.key : existingVciKey;
                string sourceGroup = _sourceGroupCombo != null && _sourceGroupCombo.SelectedItem != null ? Convert.ToString(_sourceGroupCombo.SelectedItem) : (!string.IsNullOrWhiteSpace(existingSourceGroup) ? existingSourceGroup : "All vehicle sources");
                string communicationMode = SelectedCommunicationMode();
                // Falls back to the stored mode, then to the J2534 mode, so the file always holds
                // a non-empty mode.
                if (string.IsNullOrWhiteSpace(communicationMode)) communicationMode = !string.IsNullOrWhiteSpace(existingCommMode) ? existingCommMode : CommunicationModeJ2534;
                string nativeProfile = SelectedNativeBackendProfile();
                if (string.IsNullOrWhiteSpace(nativeProfile)) nativeProfile = !string.IsNullOrWhiteSpace(existingNativeProfile) ? existingNativeProfile : NativeProfileAmdsMcs1;
                string lastVehicle = vehicle != null ? vehicle.name : existingVehicle;
                string lastEcuId = ecu != null ? ecu.id : existingEcuId;
                string lastEcuName = ecu != null ? ecu.name : existingEcuName;

                // Writes the lines in a fixed order as UTF-8 without a byte-order mark, turning
                // null values into empty text. LastVciDllFile keeps only the DLL's file name, so
                // SelectLastUsedVci can still match a device whose folder changed. DeveloperMode
                // is written as "1" while the runtime flag is set. Otherwise the stored value is
                // kept, or "0" if there is none, so saving never switches it off.
                File.WriteAllLines(_settingsPath, new string[] {
                    "Language=" + (lang ?? ""),
                    "LastVciName=" + (vciName ?? ""),
                    "LastVciDll=" + (vciDll ?? ""),
                    "LastVciKey=" + (vciKey ?? ""),
                    "LastVciDllFile=" + (!string.IsNullOrEmpty(vciDll) ? Path.GetFileName(vciDll) : ""),
                    "CommunicationMode=" + (communicationMode ?? ""),
                    "NativeBackendProfile=" + (nativeProfile ?? ""),
                    "VehicleSourceGroup=" + (sourceGroup ?? ""),
                    "LastModel=" + (lastVehicle ?? ""),
                    "LastEcuId=" + (lastEcuId ?? ""),
                    "LastEcuName=" + (lastEcuName ?? ""),
                    "DeveloperMode=" + (_developerModeRuntime ? "1" : (!string.IsNullOrWhiteSpace(existingDevMode) ? existingDevMode : "0"))
                }, new UTF8Encoding(false));
                // Restores the dark-mode value read at the start, so it survives this save
                // unchanged.
                WriteDarkModeToFile(DarkModeAuthoritativeSettingsPath(), existingDark);
                // Remember the last selected user Brand so the app returns to the last used Brand on next startup.
                // If "All brands / all ECU" mode is currently active, remember "all" specifically.
                BrandContext.SaveLastBrandKey(IsAllBrandMode() ? "all" : BrandContext.Current.Key);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Trims the input and compares it case-insensitively against codes, English names and
        /// native names, returning the display name used by the language combo. For example, " ES "
        /// becomes "es" and then "Español". Chinese aliases resolve to "English". Unknown input
        /// comes back trimmed with its casing kept, and blank input gives an empty string.
        /// </summary>
        private static string NormalizeLanguageSettingAlias(string lang)
        {
            if (string.IsNullOrWhiteSpace(lang)) return string.Empty;

            string trimmed = lang.Trim();
            // Lower-casing lets "DANSK" and "dansk" reach the same case. Labels in non-Latin
            // scripts are unchanged by it and match as written.
            switch (trimmed.ToLowerInvariant())
            {
                case "da":
                case "dk":
                case "dan":
                case "dansk":
                case "danish":
                case "sdx dansk":
                    return "Dansk";
                case "en":
                case "eng":
                case "ing":
                case "english":
                case "sdx english":
                    return "English";
                case "it":
                case "ita":
                case "italian":
                case "italiano":
                case "sdx italiano":
                    return "Italiano";
                case "fr":
                case "fra":
                case "fre":
                case "french":
                case "francais":
                case "français":
                case "sdx français":
                case "sdx francais":
                    return "Français";
                case "es":
                case "spa":
                case "esp":
                case "spanish":
                case "espanol":
                case "español":
                case "sdx español":
                case "sdx espanol":
                    return "Español";
                case "de":
                case "deu":
                case "ger":
                case "ted":
                case "german":
                case "deutsch":
                case "sdx deutsch":
                    return "Deutsch";
                case "ja":
                case "jp":
                case "jpn":
                case "日本語":
                case "nihongo":
                case "sdx 日本語":
                case "japanese":
                case "sdx japanese":
                    return "日本語";
                case "zh":
                case "中文":
                case "zho":
                case "chinese":
                    return "English";
                default:
                    return trimmed;
            }
        }

        /// <summary>
        /// Leaves the current selection alone when there is no combo, no stored value, or no item
        /// whose text matches the normalized value without regard to case.
        /// </summary>
        private void LoadSavedLanguage()
        {
            string saved = GetSetting("Language");
            if (_languageCombo == null || string.IsNullOrWhiteSpace(saved)) return;
            saved = NormalizeLanguageSettingAlias(saved);

            foreach (object item in _languageCombo.Items)
            {
                string value = Convert.ToString(item);
                if (string.Equals(value, saved, StringComparison.OrdinalIgnoreCase))
                {
                    _languageCombo.SelectedItem = item;
                    break;
                }
            }
        }

        /// <summary>
        /// Chooses the device in this order: the native-provider entry whose profile matches, when
        /// the stored mode is native provider; the simulation entry, when the mode is simulation;
        /// then the first pass-through device that matches the stored DLL path, key, file name,
        /// exact name or partial name; and finally index 0. _deviceCombo must not be null. An empty
        /// list returns with nothing selected.
        /// </summary>
        private void SelectLastUsedVci()
        {
            if (_deviceCombo.Items.Count == 0) return;

            string mode = GetSetting("CommunicationMode");
            string profile = GetSetting("NativeBackendProfile");
            string lastDll = GetSetting("LastVciDll");
            string lastName = GetSetting("LastVciName");
            string lastKey = GetSetting("LastVciKey");
            string lastFile = GetSetting("LastVciDllFile");
            // Settings that lack LastVciDllFile derive the file name from the full DLL path.
            if (string.IsNullOrEmpty(lastFile) && !string.IsNullOrEmpty(lastDll)) lastFile = Path.GetFileName(lastDll);

            // If no native entry matches the profile, control falls through to the simulation and
            // device checks below.
            if (string.Equals(mode, CommunicationModeNativeProvider, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(profile))
            {
                for (int i = 0; i < _deviceCombo.Items.Count; i++)
                {
                    if (IsNativeProviderDevice(_deviceCombo.Items[i]) && string.Equals(NativeProviderProfileFromDevice(_deviceCombo.Items[i]), profile, StringComparison.OrdinalIgnoreCase))
                    {
                        _deviceCombo.SelectedIndex = i;
                        return;
                    }
                }
            }

            if (string.Equals(mode, CommunicationModeSimulation, StringComparison.OrdinalIgnoreCase))
            {
                for (int i = 0; i < _deviceCombo.Items.Count; i++)
                    if (IsSimulationDevice(_deviceCombo.Items[i])) { _deviceCombo.SelectedIndex = i; return; }
            }

            // All tests run on one item before moving to the next, so the first item that passes
            // any test wins, not the closest match in the list. For example, with a stored name
            // "Mini" and items "Mini VCI" at index 1 and "Mini" at index 3, index 1 is chosen by
            // the partial-name test before index 3 is reached.
            int foundIndex = -1;
            for (int i = 0; i < _deviceCombo.Items.Count; i++)
            {
                JDeviceInfo item = _deviceCombo.Items[i] as JDeviceInfo;
                if (item != null)
                {
                    // Simulation and native entries are skipped, so only pass-through DLL devices
                    // can match here.
                    if (IsSimulationDevice(item) || IsNativeProviderDevice(item)) continue;
                    if (!string.IsNullOrEmpty(lastDll) && string.Equals(item.dll, lastDll, StringComparison.OrdinalIgnoreCase)) { foundIndex = i; break; }
                    if (!string.IsNullOrEmpty(lastKey) && string.Equals(item.key, lastKey, StringComparison.OrdinalIgnoreCase)) { foundIndex = i; break; }
                    if (!string.IsNullOrEmpty(lastFile) && string.Equals(Path.GetFileName(item.dll), lastFile, StringComparison.OrdinalIgnoreCase)) { foundIndex = i; break; }
                    if (!string.IsNullOrEmpty(lastName) && string.Equals(item.name, lastName, StringComparison.OrdinalIgnoreCase)) { foundIndex = i; break; }
                    if (!string.IsNullOrEmpty(lastName) && !string.IsNullOrEmpty(item.name) && item.name.IndexOf(lastName, StringComparison.OrdinalIgnoreCase) >= 0) { foundIndex = i; break; }
                }
            }

            // With no match, index 0 is selected, and that may be any kind of entry.
            _deviceCombo.SelectedIndex = foundIndex >= 0 ? foundIndex : 0;
        }

        /// <summary>
        /// Lists the supported lines in a fixed order. For example, iso1 and can set gives "ISO1,
        /// CAN". A null input or one with no flags set gives an empty string.
        /// </summary>
        private static string FormatLines(LineInfo l)
        {
            if (l == null) return "";

            List<string> lines = new List<string>();

            if (l.iso1) lines.Add("ISO1");
            if (l.iso2) lines.Add("ISO2");
            if (l.can) lines.Add("CAN");
            if (l.rs232) lines.Add("RS232");

            return string.Join(", ", lines.ToArray());
        }

        /// <summary>
        /// Boxed int and long values become upper-case hex with no padding, so 255 gives "0xFF" and
        /// an int of -1 gives "0xFFFFFFFF". Any other type uses ToString, and null gives an empty
        /// string.
        /// </summary>
        private static string FormatValue(object o)
        {
            if (o == null) return "";

            if (o is int)
            {
                int value = (int)o;
                return "0x" + value.ToString("X");
            }

            if (o is long)
            {
                long value = (long)o;
                return "0x" + value.ToString("X");
            }

            return o.ToString();
        }


        /// <summary>
        /// Adds one event stamped with the local time. Blank TX or RX is stored as "-", and the
        /// mode label reflects IsSimulationMode at the moment of recording. Exceptions are
        /// swallowed, so recording can never break the command flow that called it.
        /// </summary>
        private void RecordExecutionReportEvent(string type, string name, string txHex, string rxHex, bool accepted, string details)
        {
            try
            {
                _executedReportEvents.Add(new ExecutedReportEvent
                {
                    Time = DateTime.Now,
                    Type = CleanText(type),
                    Name = CleanText(name),
                    Mode = IsSimulationMode() ? CommunicationModeSimulation : "Real live vehicle communication",
                    Ecu = CurrentEcuTitle(),
                    Tx = string.IsNullOrWhiteSpace(txHex) ? "-" : CleanText(txHex),
                    Rx = string.IsNullOrWhiteSpace(rxHex) ? "-" : CleanText(rxHex),
                    Result = accepted ? "Accepted" : "Failed",
                    Details = CleanText(details)
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Operations that send nothing on the bus store "local/file" as both TX and RX, so they
        /// stand apart from real traffic in the report.
        /// </summary>
        private void RecordLocalExecutionReportEvent(string type, string name, string detail, bool accepted)
        {
            RecordExecutionReportEvent(type, name, "local/file", "local/file", accepted, detail);
        }

        /// <summary>
        /// Logs TX, RX and the result of an executed command and records it for the execution report.
        /// </summary>
        private void AppendCommandExecutionTrace(string commandLabel, string txHex, string rxHex, bool accepted)
        {
            // Text is cleaned before trimming, and blank values become "-" so every log line and
            // report field has visible content.
            string tx = CleanText(txHex).Trim();
            string rx = CleanText(rxHex).Trim();
            if (string.IsNullOrWhiteSpace(tx)) tx = "-";
            if (string.IsNullOrWhiteSpace(rx)) rx = "-";
            string label = CleanText(commandLabel).Trim();
            if (string.IsNullOrWhiteSpace(label)) label = "Command";

            AppendLog("TX sent: " + tx);
            AppendLog("RX Received: " + rx);
            string result = accepted ? "Accepted" : "Failed";
            AppendLog("Result: " + label + " " + result);
            // The label is used as both the event type and its name, with "Command trace" as the
            // detail.
            RecordExecutionReportEvent(label, label, tx, rx, accepted, "Command trace");
        }

        /// <summary>
        /// Picks the label from the plan: "Command" when the plan is null or is a
        /// programming/coding procedure, "Cycles Run" for cycles, and "Actuator Run" otherwise. TX
        /// comes from txHex, then tx, then a preview built from the plan itself.
        /// </summary>
        private void AppendCommandExecutionTraceFromBackend(SafeFunctionPlan plan, string resultJson)
        {
            string label = "Command";
            if (plan != null)
            {
                if (plan.ProgrammingCodingProcedure) label = "Command";
                else if (plan.Cycle) label = "Cycles Run";
                else label = "Actuator Run";
            }

            string tx = JsonString(resultJson, "txHex");
            if (string.IsNullOrWhiteSpace(tx)) tx = JsonString(resultJson, "tx");
            if (string.IsNullOrWhiteSpace(tx)) tx = BuildPlanTxPreview(plan);
            string rx = ExtractRxHexSummaryFromBackendResult(resultJson);
            bool ok = JsonOk(resultJson);
            bool commandSent = JsonBool(resultJson, "commandSent");
            bool simulation = JsonBool(resultJson, "simulation");
            bool noTx = JsonBool(resultJson, "noTx");

            // An ok result is accepted when the command was sent, when it ran in simulation, or
            // when noTx is not set and some RX was found. For example, ok true with a non-empty
            // rxHex and no other flags is accepted, but adding "noTx":true makes it Failed.
            bool accepted = ok && (commandSent || simulation || (!noTx && !string.IsNullOrWhiteSpace(rx)));
            AppendCommandExecutionTrace(label, tx, rx, accepted);
        }

        /// <summary>
        /// Uses the same acceptance rule as the backend trace, but TX comes only from the JSON,
        /// with no plan preview. Exceptions are logged rather than thrown.
        /// </summary>
        private void AppendReadProbeExecutionTrace(string commandLabel, string resultJson)
        {
            try
            {
                string tx = JsonString(resultJson, "txHex");
                if (string.IsNullOrWhiteSpace(tx)) tx = JsonString(resultJson, "tx");
                string rx = ExtractRxHexSummaryFromBackendResult(resultJson);
                bool ok = JsonOk(resultJson);
                bool commandSent = JsonBool(resultJson, "commandSent");
                bool simulation = JsonBool(resultJson, "simulation");
                bool noTx = JsonBool(resultJson, "noTx");
                bool accepted = ok && (commandSent || simulation || (!noTx && !string.IsNullOrWhiteSpace(rx)));
                AppendCommandExecutionTrace(commandLabel, tx, rx, accepted);
            }
            catch (Exception ex)
            {
                AppendLog("Read/communication trace failed: " + ex.Message);
            }
        }

        /// <summary>
        /// StartHex wins when present. Otherwise the command type, payload and any trailer are
        /// joined with single spaces. With no payload, the result is an empty string.
        /// </summary>
        private string BuildPlanTxPreview(SafeFunctionPlan plan)
        {
            if (plan == null) return string.Empty;
            if (!string.IsNullOrWhiteSpace(plan.StartHex)) return plan.StartHex;
            if (!string.IsNullOrWhiteSpace(plan.PayloadHex))
            {
                string parts = CleanText(plan.CommandType).Trim() + " " + CleanText(plan.PayloadHex).Trim();
                string trailer = CleanText(plan.TrailerHex).Trim();
                if (!string.IsNullOrWhiteSpace(trailer)) parts += " " + trailer;
                return parts.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Collects RX text from the direct keys first, then from the rx and stopRx frames.
        /// Duplicates are dropped without regard to case while keeping first-seen order, and the
        /// parts are joined with " | ". Unparsable, null or non-object JSON gives an empty string.
        /// </summary>
        private string ExtractRxHexSummaryFromBackendResult(string resultJson)
        {
            try
            {
                Dictionary<string, object> root = _json.DeserializeObject(resultJson) as Dictionary<string, object>;
                if (root == null) return string.Empty;

                List<string> parts = new List<string>();
                string[] directKeys = new string[] { "rxHex", "responseHex", "rxData", "response" };
                foreach (string key in directKeys)
                {
                    if (!root.ContainsKey(key) || root[key] == null) continue;
                    string value = CleanText(Convert.ToString(root[key])).Trim();
                    if (!string.IsNullOrWhiteSpace(value)) parts.Add(value);
                }

                AddRxHexParts(parts, root.ContainsKey("rx") ? root["rx"] : null);
                AddRxHexParts(parts, root.ContainsKey("stopRx") ? root["stopRx"] : null);

                return string.Join(" | ", parts.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The string case is checked first because a string is also IEnumerable and would
        /// otherwise be walked one character at a time. A lone "[]" is treated as no data.
        /// </summary>
        private void AddRxHexParts(List<string> parts, object rxObj)
        {
            if (parts == null || rxObj == null) return;
            string direct = rxObj as string;
            if (direct != null)
            {
                string clean = CleanText(direct).Trim();
                if (!string.IsNullOrWhiteSpace(clean) && clean != "[]") parts.Add(clean);
                return;
            }

            // Arrays from JavaScriptSerializer arrive as object arrays. Each frame object gives
            // its "hex" value, or its "data" value when "hex" is absent, and any other frame is
            // turned into text.
            IEnumerable frames = rxObj as IEnumerable;
            if (frames == null) return;
            foreach (object frame in frames)
            {
                Dictionary<string, object> fd = frame as Dictionary<string, object>;
                if (fd != null)
                {
                    if (fd.ContainsKey("hex") && fd["hex"] != null)
                    {
                        string hex = CleanText(Convert.ToString(fd["hex"])).Trim();
                        if (!string.IsNullOrWhiteSpace(hex)) parts.Add(hex);
                    }
                    else if (fd.ContainsKey("data") && fd["data"] != null)
                    {
                        string hex = CleanText(Convert.ToString(fd["data"])).Trim();
                        if (!string.IsNullOrWhiteSpace(hex)) parts.Add(hex);
                    }
                }
                else
                {
                    string fallback = CleanText(Convert.ToString(frame)).Trim();
                    if (!string.IsNullOrWhiteSpace(fallback) && fallback != "[]") parts.Add(fallback);
                }
            }
        }

        /// <summary>
        /// Uses the parsed "ok" value only when it is a real boolean. Otherwise it searches the raw
        /// text for the compact form "ok":true, ignoring case, anywhere in the string. A null
        /// string gives false.
        /// </summary>
        private bool JsonOk(string json)
        {
            try
            {
                Dictionary<string, object> o = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (o != null && o.ContainsKey("ok") && o["ok"] is bool) return (bool)o["ok"];
            }
            catch { }

            return json != null && json.IndexOf("\"ok\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Follows the same parse-then-text-search order as JsonOk for any key, so a missing or
        /// non-boolean key counts as false unless the compact "key":true text appears.
        /// </summary>
        private bool JsonBool(string json, string key)
        {
            try
            {
                Dictionary<string, object> o = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (o != null && o.ContainsKey(key) && o[key] is bool) return (bool)o[key];
            }
            catch { }

            return json != null && json.IndexOf("\"" + key + "\":true", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Any non-null value is turned into text, so a number such as 5 gives "5". A missing key
        /// or invalid JSON gives an empty string.
        /// </summary>
        private string JsonString(string json, string key)
        {
            try
            {
                Dictionary<string, object> o = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (o != null && o.ContainsKey(key) && o[key] != null) return Convert.ToString(o[key]);
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Returns null when the key is missing, the JSON cannot be parsed, or the value cannot be
        /// converted to a double.
        /// </summary>
        private double? JsonDouble(string json, string key)
        {
            try
            {
                Dictionary<string, object> o = _json.DeserializeObject(json) as Dictionary<string, object>;
                if (o != null && o.ContainsKey(key) && o[key] != null) return Convert.ToDouble(o[key]);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns whether the interface is usable. Simulation always succeeds without touching
        /// hardware. Native-provider mode succeeds only when the provider was detected. Otherwise
        /// the check runs stage by stage, and each failed stage sets the status and stops.
        /// </summary>
        private bool CheckSelectedVci()
        {
            if (IsSimulationMode())
            {
                _vciConnected = true;
                UpdateConnectionLights();
                SetStatus("Simulation mode: virtual VCI check OK. No J2534 DLL opened for direct UI TX; Backend capture/forward can still be armed.");
                AppendLog("Simulation Check VCI: virtual OK / direct UI TX disabled.");
                return true;
            }

            if (IsNativeProviderMode())
            {
                RefreshNativeProviderStatus(false);
                bool detected = _nativeProviderLastResult != null && _nativeProviderLastResult.Detected;
                _vciConnected = detected;
                UpdateConnectionLights();
                SetStatus(detected ? "Native provider detected. Last selected VCI remains available; live action/procedure pages are unlocked through SDx SafetyGate." : "Native provider missing. Install the original/native driver/software first; SDx does not install drivers.");
                AppendLog("Native Provider Check: " + SelectedNativeBackendProfile() + " / " + (detected ? "Detected" : "Missing") + " / actions-procedures=unlocked-through-SDx-SafetyGate");
                return detected;
            }

            JDeviceInfo dev = _deviceCombo.SelectedItem as JDeviceInfo;
            if (dev == null)
            {
                AppendLog("No J2534 device selected.");
                return false;
            }

            // Saves before any hardware call, so the chosen device is remembered even if a later
            // stage fails.
            SaveSettings();

            // Uses 9600 baud unless the current definition gives a positive J2534 baud rate.
            uint baud = 9600;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.baud > 0)
                baud = (uint)_currentDefinition.j2534.baud;

            // The 5-baud init address defaults to 0x10, and ParseUInt also falls back to 0x10 when
            // the stored text does not parse.
            uint addr = 0x10;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.slowInitAddress != null)
                addr = ParseUInt(_currentDefinition.j2534.slowInitAddress, 0x10);

            AppendLog("Check VCI started: " + dev.name);
            AppendLog("DLL: " + dev.dll);

            string open = Backend.OpenDll(dev.dll);
            AppendLog("PassThruOpen: " + open);

            // A failed open clears both the VCI and ECU flags before returning.
            if (!JsonOk(open))
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("Check VCI failed. See Log.");
                return false;
            }

            string iso = Backend.TestIso9141(baud);
            AppendLog("ISO9141 connect @ " + baud.ToString() + ": " + iso);

            if (!JsonOk(iso))
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("Check VCI failed at ISO9141 connect. See Log.");
                return false;
            }

            // The VCI counts as connected once ISO9141 succeeds, before the probe and the 5-baud
            // init, so a later failure leaves this flag set.
            _vciConnected = true;
            UpdateConnectionLights();

            // The probe result is only logged and never changes the outcome.
            string kProbe = Backend.KLineActivityProbe();
            AppendLog("K-line physical TX probe: " + kProbe);

            string fiveBaud = Backend.TryFiveBaud(addr);
            // The address is shown as two hex digits, so 0x10 appears as "0x10".
            AppendLog("5-baud init address 0x" + addr.ToString("X2") + ": " + fiveBaud);

            // This stage fails only when the result is neither ok nor a warning. The flags and
            // lights keep the state set after ISO9141.
            if (!JsonOk(fiveBaud) && !JsonBool(fiveBaud, "warning"))
            {
                SetStatus("Check VCI failed at 5-baud init. See Log.");
                return false;
            }

            // A warning without initOk still returns true, and the status says the ECU is not
            // connected. _ecuConnected is not changed here.
            if (JsonBool(fiveBaud, "warning") && !JsonBool(fiveBaud, "initOk"))
            {
                _vciConnected = true;
                UpdateConnectionLights();
                SetStatus("VCI OK: ISO9141 works. Physical TX probe sent. 5-baud not confirmed. ECU is not connected.");
                return true;
            }

            // On full success _ecuConnected is also left unchanged; this method only clears it in
            // the open and ISO9141 failure paths.
            _vciConnected = true;
            UpdateConnectionLights();
            SetStatus("Check VCI OK. VCI open, ISO9141, physical TX probe, and 5-baud passed.");
            return true;
        }
    }
}
