/*
 * Drives the status area of the main window. It recolors the connect button, pulses the activity
 * and connection dots on timers, and turns log lines into traffic start and end signals. It builds
 * the interface panel with a device dropdown and a VCI check button. It works out the
 * communication mode from the selected device item or the saved settings, falling back to J2534.
 * Native backend detection scans J2534 registry entries, candidate install folders and, for one
 * profile, COM ports, and gathers evidence and warnings into one result that the status grid and
 * the log then show.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElvaVan
{
    // Communication mode / native provider / simulation groundwork.
    partial class MainForm
    {
        /// <summary>
        /// Restyles the connect button from _ecuConnected. The connected state gets a fixed green
        /// look and the "connected" Tag. The idle state passes a light color and a dark-theme color
        /// to Dm for each of background, text and border.
        /// </summary>
        private void UpdateConnectButtonUi()
        {
            // Returns early until BuildJ2534Panel or other setup has created the button, so it can
            // be called at any time during startup.
            if (_connectEcuButton == null) return;
            _connectEcuButton.Text = TextConnectEcuButton();
            if (_ecuConnected)
            {
                _connectEcuButton.Tag = "connected";
                _connectEcuButton.BackColor = Color.LightGreen;
                _connectEcuButton.ForeColor = Color.Black;
                // Windows Forms ignores BackColor while visual styles paint the button, so this
                // must be false for the green to show.
                _connectEcuButton.UseVisualStyleBackColor = false;
                _connectEcuButton.FlatAppearance.BorderColor = Color.ForestGreen;
            }
            else
            {
                _connectEcuButton.Tag = null;
                _connectEcuButton.UseVisualStyleBackColor = false;
                _connectEcuButton.BackColor = Dm(Color.FromArgb(238, 238, 238), DarkButton);
                _connectEcuButton.ForeColor = Dm(SystemColors.ControlText, DarkText);
                _connectEcuButton.FlatAppearance.BorderColor = Dm(Color.FromArgb(170, 170, 170), DarkButtonBorder);
            }
        }
        /// <summary>
        /// Starts the traffic indicator with a 1.8 second visibility window that TickTrafficPulse
        /// checks on each tick. Each call moves the deadline forward, so a steady stream of TX
        /// lines keeps the pulse alive without it ever timing out in between.
        /// </summary>
        private void BeginTrafficIndicator(string text)
        {
            _trafficIndicatorActive = true;
            // Blank text falls back to a default label; other text is trimmed before
            // ShortActionText shortens it further.
            _trafficIndicatorText = string.IsNullOrWhiteSpace(text) ? "Traffic active" : text.Trim();
            _trafficVisibleUntil = DateTime.Now.AddMilliseconds(1800);
            _trafficPulseOn = true;

            // While _modeSwitchBusyOwner is set, the progress bar is left alone, so traffic
            // neither shows nor hides it over whatever set that flag.
            if (_modeSwitchProgress != null && !_modeSwitchBusyOwner)
            {
                _modeSwitchProgress.Style = ProgressBarStyle.Marquee;
                _modeSwitchProgress.MarqueeAnimationSpeed = 45;
                _modeSwitchProgress.Visible = true;
            }

            if (_actionLabel != null)
            {
                _actionLabel.Text = ShortActionText(_trafficIndicatorText);
                _actionLabel.ForeColor = Color.Black;
            }
            if (_actionDot != null) _actionDot.ForeColor = Color.DodgerBlue;
            // The connection dot is only taken over while connected; when disconnected it keeps
            // whatever color the connection lights gave it.
            if (_greenDot != null && _ecuConnected) _greenDot.ForeColor = Color.DodgerBlue;

            // Calling Start on a Windows Forms timer that is already running keeps it running, so
            // repeated begin and end calls share a single pulse.
            if (_trafficPulseTimer != null) _trafficPulseTimer.Start();
        }

        /// <summary>
        /// Marks the end of an exchange but leaves the indicator active for another 1.4 seconds, so
        /// the result text stays visible before TickTrafficPulse clears it. The slower marquee
        /// speed (30 against 45) sets the end phase apart from the begin phase.
        /// </summary>
        private void EndTrafficIndicator(string text, bool ok)
        {
            _trafficIndicatorActive = true;
            // With no text, the default depends on ok. For example, ok=false with empty text gives
            // "Traffic failed".
            _trafficIndicatorText = string.IsNullOrWhiteSpace(text) ? (ok ? "Traffic complete" : "Traffic failed") : text.Trim();
            _trafficVisibleUntil = DateTime.Now.AddMilliseconds(1400);

            if (_modeSwitchProgress != null && !_modeSwitchBusyOwner)
            {
                _modeSwitchProgress.Style = ProgressBarStyle.Marquee;
                _modeSwitchProgress.MarqueeAnimationSpeed = 30;
                _modeSwitchProgress.Visible = true;
            }

            if (_actionLabel != null)
            {
                _actionLabel.Text = ShortActionText(_trafficIndicatorText);
                _actionLabel.ForeColor = Color.Black;
            }
            // Green or red on the action dot shows the outcome. Once the pulse timer ticks again,
            // TickTrafficPulse switches it back to the alternating blue shades until the deadline
            // passes.
            if (_actionDot != null) _actionDot.ForeColor = ok ? Color.ForestGreen : Color.Firebrick;
            if (_greenDot != null && _ecuConnected) _greenDot.ForeColor = ok ? Color.LightGreen : Color.Goldenrod;
            if (_trafficPulseTimer != null) _trafficPulseTimer.Start();
        }

        /// <summary>
        /// Runs once per pulse timer tick. Before the deadline it flips between two blues on the
        /// action dot and, when connected, on the connection dot. After the deadline it stops the
        /// timer, hides the progress bar it owns, and hands the dots back to
        /// UpdateConnectionLights.
        /// </summary>
        private void TickTrafficPulse()
        {
            // Ticks that arrive after the indicator has ended, or before any traffic, do nothing.
            if (!_trafficIndicatorActive) return;

            if (DateTime.Now >= _trafficVisibleUntil)
            {
                _trafficIndicatorActive = false;
                if (_trafficPulseTimer != null) _trafficPulseTimer.Stop();

                if (_modeSwitchProgress != null && !_modeSwitchBusyOwner)
                {
                    _modeSwitchProgress.MarqueeAnimationSpeed = 0;
                    _modeSwitchProgress.Visible = false;
                }

                UpdateConnectionLights();
                return;
            }

            // Each tick flips the shade, so the dots blink at half the timer rate.
            _trafficPulseOn = !_trafficPulseOn;
            Color c = _trafficPulseOn ? Color.DodgerBlue : Color.LightSkyBlue;
            if (_actionDot != null) _actionDot.ForeColor = c;
            if (_greenDot != null && _ecuConnected) _greenDot.ForeColor = c;
        }

        /// <summary>
        /// Turns one log line into indicator calls. The checks run in a fixed order and the first
        /// match wins, so a line that matches both the TX and RX patterns counts as TX. For
        /// example, "TX sent: 22 F1 90" begins traffic, and "RX Received: 62 F1 90" fails every TX
        /// test and ends it as a success.
        /// </summary>
        private void UpdateTrafficIndicatorFromLogText(string text)
        {
            string t = (text ?? string.Empty).Trim();
            // Null and whitespace-only lines are ignored, so blank log output never disturbs the
            // indicator.
            if (t.Length == 0) return;

            if (t.StartsWith("TX sent:", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(t, @"(?i)(\bTX\b|tx=|tx:|transmit|sent to ecu)"))
            {
                BeginTrafficIndicator("Traffic: TX sent → waiting for RX");
                return;
            }

            if (t.StartsWith("RX Received:", StringComparison.OrdinalIgnoreCase) ||
                t.StartsWith("RX Recived:", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(t, @"(?i)(\bRX\b|rx=|rx:|received from ecu|ecu response)"))
            {
                EndTrafficIndicator("Traffic: RX received", true);
                return;
            }

            if (t.StartsWith("Result:", StringComparison.OrdinalIgnoreCase))
            {
                // A result counts as success only if it contains a success word and no failure
                // word. For example, "Result: Completed" gives ok=true and failed=false, so
                // success. "Result: OK, Cancelled" sets both, so failed wins.
                bool ok = t.IndexOf("Accepted", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          t.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0 ||
                          t.IndexOf("Completed", StringComparison.OrdinalIgnoreCase) >= 0;

                bool failed = t.IndexOf("Failed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              t.IndexOf("Rejected", StringComparison.OrdinalIgnoreCase) >= 0 ||
                              t.IndexOf("Cancelled", StringComparison.OrdinalIgnoreCase) >= 0;

                EndTrafficIndicator("Traffic: " + t, ok && !failed);
                return;
            }

            if (t.StartsWith("Function Discovery automatic:", StringComparison.OrdinalIgnoreCase))
            {
                BeginTrafficIndicator("Discovery: reading ECU functions");
                return;
            }

            if (t.StartsWith("Function Discovery result:", StringComparison.OrdinalIgnoreCase))
            {
                EndTrafficIndicator("Discovery complete", true);
                return;
            }

            // Lines that match none of these checks leave the indicator as it is.
            if (t.StartsWith("Live vehicle communication:", StringComparison.OrdinalIgnoreCase) ||
                t.IndexOf("live vehicle communication", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                BeginTrafficIndicator("Vehicle communication active");
            }
        }


        /// <summary>
        /// Sets a fixed action status and cancels any running blink, resetting its counter and
        /// phase so a later StartActionBlink starts from zero.
        /// </summary>
        private void SetActionStatus(string text, Color dotColor)
        {
            if (_actionBlinkTimer != null) _actionBlinkTimer.Stop();
            _actionBlinkTicks = 0;
            _actionBlinkOn = false;
            if (_actionDot != null) _actionDot.ForeColor = dotColor;
            if (_actionLabel != null)
            {
                _actionLabel.Text = ShortActionText(text);
                // The label is dimmed only for the named Gainsboro color. Color equality in .NET
                // also compares known-color identity, so an ARGB value with the same channels does
                // not count as equal here.
                _actionLabel.ForeColor = dotColor == Color.Gainsboro ? Color.DimGray : Color.Black;
            }
        }

        /// <summary>
        /// Starts a blink that begins in the on phase with a blue dot. TickActionBlink alternates
        /// the color and stops by itself after 24 ticks.
        /// </summary>
        private void StartActionBlink(string text)
        {
            _actionBlinkTicks = 0;
            _actionBlinkOn = true;
            if (_actionLabel != null)
            {
                _actionLabel.Text = ShortActionText(text);
                _actionLabel.ForeColor = Color.Black;
            }
            if (_actionDot != null) _actionDot.ForeColor = Color.DodgerBlue;
            if (_actionBlinkTimer != null) _actionBlinkTimer.Start();
        }

        private void TickActionBlink()
        {
            // Without a dot there is nothing to blink, and the counter does not advance either.
            if (_actionDot == null) return;
            // After 24 ticks (12 off/on pairs) the timer stops and the dot is forced back to blue,
            // so the blink always ends in the on color whatever phase it was in.
            _actionBlinkTicks++;
            _actionBlinkOn = !_actionBlinkOn;
            _actionDot.ForeColor = _actionBlinkOn ? Color.DodgerBlue : Color.Gainsboro;
            if (_actionBlinkTicks >= 24)
            {
                if (_actionBlinkTimer != null) _actionBlinkTimer.Stop();
                _actionDot.ForeColor = Color.DodgerBlue;
            }
        }

        /// <summary>
        /// Puts text on one line and caps it for the action label. Text longer than 42 characters
        /// keeps its first 42 and gets "..." added: 50 characters become 45. Only
        /// Environment.NewLine pairs are replaced, so a bare line feed stays in the text.
        /// </summary>
        private string ShortActionText(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;
            text = text.Replace(Environment.NewLine, " ").Trim();
            return text.Length <= 42 ? text : (text.Substring(0, 42) + "...");
        }

        /// <summary>
        /// Builds "state: kind - name" for a cycle or actuator action, shows it in the action
        /// status, and stores a timestamped copy in the "last_action" info row. For example,
        /// stateText "Running" with an actuator named "Fan" gives "Running: " +
        /// TextActuatorsTitle() + " - Fan".
        /// </summary>
        private void RecordFunctionVisualStatus(bool cycle, string name, string stateText, Color dotColor)
        {
            string kind = cycle ? TextCyclesTitle() : TextActuatorsTitle();
            string n = CleanText(name);
            // When CleanText leaves the name blank, the " - name" part is dropped instead of
            // leaving a dangling dash.
            string status = stateText + ": " + kind + (string.IsNullOrWhiteSpace(n) ? string.Empty : " - " + n);
            SetActionStatus(status, dotColor);
            AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  " + status);
        }

        /// <summary>
        /// Builds the interface panel: a device dropdown on the first row and a Check VCI button
        /// below it. In a standalone build only the first row gets an explicit 28 pixel style and
        /// the top padding is larger.
        /// </summary>
        private void BuildJ2534Panel()
        {
            bool standalone = IsMercedesStandaloneBuild();

            if (_j2534Panel != null)
            {
                _j2534Panel.Text = "Interface";
            }

            TableLayoutPanel devicePanel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = standalone ? new Padding(12, 38, 12, 0) : new Padding(12, 34, 12, 6), Margin = new Padding(0) };
            devicePanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            devicePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            if (!standalone)
            {
                devicePanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            }
            _j2534Panel.Controls.Add(devicePanel);

            // The minimum and maximum sizes pin the dropdown to one height, so Dock Fill cannot
            // stretch it to fill the row.
            _deviceCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0), Height = 24, IntegralHeight = false };
            _deviceCombo.MinimumSize = new Size(0, 24);
            _deviceCombo.MaximumSize = new Size(10000, 24);
            devicePanel.Controls.Add(_deviceCombo, 0, 0);

            _checkVciButton = MakeActionButton("▣  Check VCI", 0);
            _checkVciButton.Dock = DockStyle.Fill;
            _checkVciButton.Margin = new Padding(0);
            _checkVciButton.MinimumSize = new Size(0, 24);
            _checkVciButton.MaximumSize = new Size(10000, 28);
            devicePanel.Controls.Add(_checkVciButton, 0, 1);

            // These fields stay null in this layout, so the null checks in
            // RefreshNativeProviderStatus and elsewhere skip those controls.
            _nativeProviderStatusLabel = null;
            _nativeProviderStatusButton = null;
            _nativeReplayImportButton = null;

            _checkVciButton.Click += delegate { CheckSelectedVci(); };
            // While the device list is being loaded, the mode is applied with false and nothing is
            // saved or rescanned. So filling the combo does not overwrite settings or start
            // registry and file scans. A real user selection applies the mode with true, saves,
            // and refreshes native detection without a message box.
            _deviceCombo.SelectedIndexChanged += delegate
            {
                if (_loadingDevices)
                {
                    ApplyDiagnosticMode(false);
                    return;
                }
                ApplyDiagnosticMode(true);
                SaveSettings();
                RefreshNativeProviderStatus(false);
            };
        }

        /// <summary>
        /// True when any source says simulation: the effective mode, the _simulationMode flag, or
        /// the selected device item itself.
        /// </summary>
        private bool IsSimulationMode()
        {
            return IsSelectedCommunicationMode(CommunicationModeSimulation) || _simulationMode || IsSimulationDevice(_deviceCombo == null ? null : _deviceCombo.SelectedItem);
        }

        /// <summary>
        /// Any one match counts, and all of them are case-insensitive. This covers the internal
        /// simulation item as well as items that carry only the name or the unlocked name.
        /// </summary>
        private static bool IsSimulationDevice(object item)
        {
            JDeviceInfo info = item as JDeviceInfo;
            if (info == null) return false;
            return string.Equals(info.key, "SIMULATION", StringComparison.OrdinalIgnoreCase)
                || string.Equals(info.name, "SIMULATION", StringComparison.OrdinalIgnoreCase)
                || string.Equals(info.name, "SIMULATION - unlocked", StringComparison.OrdinalIgnoreCase)
                || string.Equals(info.source, "internal-simulation", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// This item matches IsSimulationDevice on key, name and source, so later checks find it
        /// whichever field they compare.
        /// </summary>
        private static JDeviceInfo MakeSimulationDevice()
        {
            JDeviceInfo d = new JDeviceInfo();
            d.key = "SIMULATION";
            d.name = "SIMULATION";
            d.dll = string.Empty;
            d.source = "internal-simulation";
            return d;
        }

        /// <summary>
        /// A device counts as native either by source or by the "NATIVE_PROVIDER:" key prefix, so
        /// items built elsewhere with only one of the two still count.
        /// </summary>
        private static bool IsNativeProviderDevice(object item)
        {
            JDeviceInfo info = item as JDeviceInfo;
            if (info == null) return false;
            return string.Equals(info.source, "native-provider", StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(info.key) && info.key.StartsWith("NATIVE_PROVIDER:", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The key is the prefix plus the profile. A null profile gives the bare "NATIVE_PROVIDER:"
        /// key and an empty name.
        /// </summary>
        private static JDeviceInfo MakeNativeProviderDevice(string profile)
        {
            JDeviceInfo d = new JDeviceInfo();
            d.key = "NATIVE_PROVIDER:" + (profile ?? string.Empty);
            d.name = profile ?? string.Empty;
            d.dll = string.Empty;
            d.source = "native-provider";
            return d;
        }

        /// <summary>
        /// Gets the profile back from a native item: the trimmed name first, otherwise the key
        /// after the prefix. For example, key "NATIVE_PROVIDER: X " with an empty name gives "X".
        /// Non-native items give an empty string.
        /// </summary>
        private static string NativeProviderProfileFromDevice(object item)
        {
            JDeviceInfo info = item as JDeviceInfo;
            if (info == null || !IsNativeProviderDevice(info)) return string.Empty;
            if (!string.IsNullOrWhiteSpace(info.name)) return info.name.Trim();
            if (!string.IsNullOrWhiteSpace(info.key) && info.key.StartsWith("NATIVE_PROVIDER:", StringComparison.OrdinalIgnoreCase))
                return info.key.Substring("NATIVE_PROVIDER:".Length).Trim();
            return string.Empty;
        }

        private static string[] NativeBackendProfiles()
        {
            return new string[] { NativeProfileAmdsMcs1, NativeProfileSdcSd2, NativeProfileSd3Sdx, NativeProfileLeoDigitool };
        }

        /// <summary>
        /// Works out the mode. When an item is selected it alone decides, and any item that is
        /// neither native nor simulation means J2534. Only when nothing is selected is the saved
        /// "CommunicationMode" setting read. Unknown or empty values, and any exception, fall back
        /// to J2534.
        /// </summary>
        private string SelectedCommunicationMode()
        {
            try
            {
                object selected = _deviceCombo == null ? null : _deviceCombo.SelectedItem;
                if (selected != null)
                {
                    if (IsNativeProviderDevice(selected)) return CommunicationModeNativeProvider;
                    if (IsSimulationDevice(selected)) return CommunicationModeSimulation;
                    return CommunicationModeJ2534;
                }
                string saved = GetSetting("CommunicationMode");
                if (!string.IsNullOrWhiteSpace(saved))
                {
                    if (string.Equals(saved, CommunicationModeNativeProvider, StringComparison.OrdinalIgnoreCase)) return CommunicationModeNativeProvider;
                    if (string.Equals(saved, CommunicationModeSimulation, StringComparison.OrdinalIgnoreCase)) return CommunicationModeSimulation;
                }
            }
            catch { }
            return CommunicationModeJ2534;
        }

        private bool IsSelectedCommunicationMode(string mode)
        {
            return string.Equals(SelectedCommunicationMode(), mode, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsNativeProviderMode()
        {
            return IsSelectedCommunicationMode(CommunicationModeNativeProvider);
        }

        /// <summary>
        /// Profile order: the selected native item, then the "NativeBackendProfile" setting, then
        /// NativeProfileAmdsMcs1. The saved value is returned as stored, without checking it
        /// against NativeBackendProfiles.
        /// </summary>
        private string SelectedNativeBackendProfile()
        {
            try
            {
                string fromDevice = NativeProviderProfileFromDevice(_deviceCombo == null ? null : _deviceCombo.SelectedItem);
                if (!string.IsNullOrWhiteSpace(fromDevice)) return fromDevice;
                string saved = GetSetting("NativeBackendProfile");
                if (!string.IsNullOrWhiteSpace(saved)) return saved;
            }
            catch { }
            return NativeProfileAmdsMcs1;
        }

        /// <summary>
        /// Keeps only letters and digits, in upper case, so spacing, dots and dashes don't affect
        /// matching. For example, "mcs1v232.dll" becomes "MCS1V232DLL".
        /// </summary>
        private static string NormalizeNativeProviderText(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            StringBuilder sb = new StringBuilder();
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// True when any normalized token appears inside the normalized text. For example, folder
        /// "SD-X Net" becomes "SDXNET", which contains token "SDX". Tokens that normalize to empty
        /// are skipped, so they never match everything.
        /// </summary>
        private static bool NativeTextMatches(string text, IEnumerable<string> tokens)
        {
            string normalizedText = NormalizeNativeProviderText(text);
            if (normalizedText.Length == 0) return false;
            foreach (string token in tokens)
            {
                string normalizedToken = NormalizeNativeProviderText(token);
                if (normalizedToken.Length > 0 && normalizedText.IndexOf(normalizedToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Token sets used to recognize each profile in registry entries and folder names. An
        /// unknown profile uses its own name as the only token, and a null profile gives an empty
        /// token that never matches.
        /// </summary>
        private string[] NativeProviderTokens(string profile)
        {
            if (string.Equals(profile, NativeProfileAmdsMcs1, StringComparison.OrdinalIgnoreCase))
                return new[] { "AMDS", "MCS1", "MCS132", "MCS1V232", "803", "803DIAG", "FTD2XX" };
            if (string.Equals(profile, NativeProfileSdcSd2, StringComparison.OrdinalIgnoreCase))
                return new[] { "SDC", "SD2", "WSDC32", "DIGCOMM32", "SERIAL" };
            if (string.Equals(profile, NativeProfileSd3Sdx, StringComparison.OrdinalIgnoreCase))
                return new[] { "SD3", "SDX", "SDXNET", "PASSTHRU", "USB" };
            if (string.Equals(profile, NativeProfileLeoDigitool, StringComparison.OrdinalIgnoreCase))
                return new[] { "LEO", "DIGITOOL", "DIGI", "LEODIGITOOL" };
            return new[] { profile ?? string.Empty };
        }

        /// <summary>
        /// Exact file names checked in each root and in each matching folder. An unknown profile
        /// has none, so only folder-name matching and the registry can detect it.
        /// </summary>
        private string[] NativeProviderFileHints(string profile)
        {
            if (string.Equals(profile, NativeProfileAmdsMcs1, StringComparison.OrdinalIgnoreCase))
                return new[] { "mcs132.dll", "mcs1v232.dll", "ftd2xx.dll", "AMDS.exe", "803Diag.exe" };
            if (string.Equals(profile, NativeProfileSdcSd2, StringComparison.OrdinalIgnoreCase))
                return new[] { "WSDC32.exe", "DIGCOMM32.dll", "SDC.exe", "SD2.exe" };
            if (string.Equals(profile, NativeProfileSd3Sdx, StringComparison.OrdinalIgnoreCase))
                return new[] { "SD3.exe", "SDx.exe", "SDX.exe", "PassThru.dll", "J2534.dll" };
            if (string.Equals(profile, NativeProfileLeoDigitool, StringComparison.OrdinalIgnoreCase))
                return new[] { "LEO.exe", "DigiTool.exe", "DIGITOOL.exe", "LeoBackend.exe" };
            return new string[0];
        }

        /// <summary>
        /// Gathers the application folder, its Data and Tools subfolders, and the Program Files
        /// folders, each lookup guarded so one failure does not drop the rest. GetFolderPath
        /// returns an empty string for a folder that does not exist on this system, and the blank
        /// check skips it. Duplicates are removed case-insensitively; the list is built when
        /// enumeration starts.
        /// </summary>
        private IEnumerable<string> NativeProviderCandidateRoots()
        {
            List<string> roots = new List<string>();
            try { roots.Add(AppDomain.CurrentDomain.BaseDirectory); } catch { }
            try { roots.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data")); } catch { }
            try { roots.Add(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools")); } catch { }
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)); } catch { }
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)); } catch { }
            try { roots.Add(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86)); } catch { }

            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in roots)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                string root = raw.Trim();
                if (!seen.Add(root)) continue;
                yield return root;
            }
        }

        /// <summary>
        /// Runs each detection stage inside its own try, so a failure becomes a warning and the
        /// later stages still run. Only the first level of subfolders under each root is searched.
        /// Files found inside a matching folder only add evidence, because the folder match has
        /// already set the flag. The status always says "Not verified", since no stage opens the
        /// device.
        /// </summary>
        private NativeProviderDetectionResult DetectNativeProvider()
        {
            NativeProviderDetectionResult result = new NativeProviderDetectionResult();
            result.Profile = SelectedNativeBackendProfile();
            result.CommunicationMode = SelectedCommunicationMode();

            string[] tokens = NativeProviderTokens(result.Profile);
            string[] fileHints = NativeProviderFileHints(result.Profile);

            try
            {
                AddNativeProviderJ2534Evidence(result, tokens);
            }
            catch (Exception ex)
            {
                result.Warnings.Add("J2534 registry scan warning: " + ex.Message);
            }

            try
            {
                foreach (string root in NativeProviderCandidateRoots())
                {
                    // Roots that don't exist are skipped without a warning.
                    if (!Directory.Exists(root)) continue;
                    foreach (string hint in fileHints)
                    {
                        try
                        {
                            string direct = Path.Combine(root, hint);
                            if (File.Exists(direct))
                            {
                                result.FileOrFolderDetected = true;
                                result.Evidence.Add("File: " + direct);
                            }
                        }
                        catch { }
                    }

                    string[] dirs = new string[0];
                    // A root that can't be listed, for example because access is denied, yields no
                    // folders instead of ending the whole scan.
                    try { dirs = Directory.GetDirectories(root); } catch { }
                    foreach (string dir in dirs)
                    {
                        if (!NativeTextMatches(Path.GetFileName(dir), tokens)) continue;
                        result.FileOrFolderDetected = true;
                        result.Evidence.Add("Folder: " + dir);
                        foreach (string hint in fileHints)
                        {
                            try
                            {
                                string file = Path.Combine(dir, hint);
                                if (File.Exists(file)) result.Evidence.Add("File: " + file);
                            }
                            catch { }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add("File/folder scan warning: " + ex.Message);
            }

            try
            {
                // Only this profile treats COM ports as evidence, and any visible port counts. For
                // example, a PC with only COM1 is reported as detected for this profile.
                if (string.Equals(result.Profile, NativeProfileSdcSd2, StringComparison.OrdinalIgnoreCase))
                {
                    string[] ports = System.IO.Ports.SerialPort.GetPortNames();
                    if (ports != null && ports.Length > 0)
                    {
                        result.FileOrFolderDetected = true;
                        result.Evidence.Add("COM ports visible to Windows: " + string.Join(", ", ports));
                    }
                }
            }
            catch (Exception ex)
            {
                result.Warnings.Add("COM scan warning: " + ex.Message);
            }

            // Detection is the OR of registry and file evidence. The COM check feeds in through
            // FileOrFolderDetected.
            result.Detected = result.J2534ProviderDetected || result.FileOrFolderDetected;
            if (result.Detected)
            {
                result.Status = "Detected / Not verified";
                result.Summary = result.Profile + " native provider/backend evidence found. Driver installation remains customer-side; SDx will use only installed native/J2534 providers.";
            }
            else
            {
                result.Status = "Missing / Not verified";
                result.Summary = result.Profile + " native provider/backend was not found on this PC. Install the original/native driver/software first; SDx does not install drivers.";
            }

            return result;
        }

        /// <summary>
        /// Looks for matching J2534 pass-thru registrations. For each device subkey it joins Name,
        /// FunctionLibrary, Vendor and the subkey name into one text and tests it against the
        /// profile tokens. A missing Name falls back to the subkey name. All failures are swallowed
        /// here, so a registry problem shows up as no J2534 evidence, not as a warning.
        /// </summary>
        private void AddNativeProviderJ2534Evidence(NativeProviderDetectionResult result, string[] tokens)
        {
            if (result == null) return;
            try
            {
                // The 32-bit registry view is read on purpose: on 64-bit Windows it maps to the
                // WOW6432Node branch, where 32-bit pass-thru libraries register under the 04.04
                // key.
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey base32 = root.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04"))
                {
                    if (base32 == null) return;
                    foreach (string child in base32.GetSubKeyNames())
                    {
                        try
                        {
                            using (RegistryKey key = base32.OpenSubKey(child))
                            {
                                if (key == null) continue;
                                string name = Convert.ToString(key.GetValue("Name") ?? child);
                                string library = Convert.ToString(key.GetValue("FunctionLibrary") ?? string.Empty);
                                string vendor = Convert.ToString(key.GetValue("Vendor") ?? string.Empty);
                                string combined = name + " " + library + " " + vendor + " " + child;
                                if (!NativeTextMatches(combined, tokens)) continue;
                                result.J2534ProviderDetected = true;
                                result.Evidence.Add("J2534 provider: " + name + (string.IsNullOrWhiteSpace(library) ? string.Empty : " | " + library));
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs detection again and caches the result in _nativeProviderLastResult. It then updates
        /// the label (when present), the grid, the "native_provider" info row and the log. Only the
        /// first 12 evidence lines and 6 warnings go to the log. The device-change handler calls
        /// this silently; the Detect button passes true to also show the summary.
        /// </summary>
        private void RefreshNativeProviderStatus(bool showMessage)
        {
            _nativeProviderLastResult = DetectNativeProvider();
            NativeProviderDetectionResult r = _nativeProviderLastResult;

            if (_nativeProviderStatusLabel != null)
            {
                _nativeProviderStatusLabel.Text = "Native provider: " + r.Status;
            }
            PopulateNativeProviderGrid(r);

            AddInfoRow("native_provider", r.Profile + " - " + r.Status);
            AppendLog("Native Provider profile: " + r.Profile + " / " + r.Status);
            foreach (string e in r.Evidence.Take(12)) AppendLog("Native Provider evidence: " + e);
            foreach (string w in r.Warnings.Take(6)) AppendLog("Native Provider warning: " + w);

            if (showMessage)
            {
                MessageBox.Show(r.Summary, "Native Provider", MessageBoxButtons.OK, r.Detected ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Refills the status grid: fixed explanatory rows first, then evidence capped at 20 rows,
        /// then every warning. Only the first evidence row says "Found". Nothing happens before
        /// BuildNativeProviderStatusPage has created the grid, and a null result starts a fresh
        /// detection.
        /// </summary>
        private void PopulateNativeProviderGrid(NativeProviderDetectionResult r)
        {
            if (_nativeProviderGrid == null) return;
            _nativeProviderGrid.Rows.Clear();
            if (r == null) r = DetectNativeProvider();

            _nativeProviderGrid.Rows.Add("Communication mode", r.CommunicationMode, "J2534 stays the default runtime path unless Native Provider or Simulation is selected.");
            _nativeProviderGrid.Rows.Add("Backend profile", r.Profile, "Profiles: AMDS/MCS1, SDC/SD2 (COM), SD3/SDx (USB), LEO DigiTool.");
            _nativeProviderGrid.Rows.Add("Detection", r.Status, r.Summary);
            _nativeProviderGrid.Rows.Add("Driver boundary", "Customer-side", "SDx does not install, repair, or bundle interface drivers.");
            _nativeProviderGrid.Rows.Add("Live action/procedure state", "Unlocked", "Execution remains through the existing SDx SafetyGate/provider path; raw legacy files are not executed directly.");
            _nativeProviderGrid.Rows.Add("Raw legacy files", "Reference/import only", ".DEF/.PAR/.DTC/.ATT/.COD/.LST stay quarantined until converted and audited into SDx JSON.");
            _nativeProviderGrid.Rows.Add("Replay/log import", "Available", "Imports existing backend logs for review/demo; it does not send traffic.");

            int count = 0;
            foreach (string e in r.Evidence)
            {
                _nativeProviderGrid.Rows.Add("Evidence", count == 0 ? "Found" : "", e);
                count++;
                if (count >= 20) break;
            }
            foreach (string w in r.Warnings)
            {
                _nativeProviderGrid.Rows.Add("Warning", "Review", w);
            }
        }

        /// <summary>
        /// Builds the native provider page: a 44 pixel button row above a grid that fills the rest.
        /// Building it assigns _nativeProviderGrid, which PopulateNativeProviderGrid needs before
        /// it will draw anything.
        /// </summary>
        private Control BuildNativeProviderStatusPage()
        {
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(4) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            FlowLayoutPanel flow = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 4, 0, 2) };
            Button detect = MakeActionButton("Detect Native Provider", 170);
            detect.Click += delegate { RefreshNativeProviderStatus(true); };
            Button replay = MakeActionButton("Import Replay Log", 145);
            replay.Click += delegate { ImportNativeProviderReplayLog(); };
            flow.Controls.Add(detect);
            flow.Controls.Add(replay);
            root.Controls.Add(flow, 0, 0);

            _nativeProviderGrid = MakeGrid(new[] { "Item", "Status", "Details" });
            // Setting the widths is guarded, so the page still builds if MakeGrid makes fewer
            // columns than expected.
            try
            {
                _nativeProviderGrid.Columns[0].Width = 180;
                _nativeProviderGrid.Columns[1].Width = 170;
                _nativeProviderGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            }
            catch { }
            root.Controls.Add(_nativeProviderGrid, 0, 1);
            return root;
        }
    }
}
