/*
 * The K-SDx communication host: an outside console program started only while capture logs are
 * enabled. It is started with redirected stdin/stdout; its output lines are relayed through
 * AppendWsdc32HostLine, and simulate commands go to its stdin through SendWsdc32SimulateCommand.
 * Also holds the backend-forward gates that decide whether real reads and functions reach the
 * backend.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        // Real-mode reads, clears and functions always go to the backend; the request builder
        // marks every request with backendForwardAllExecutions=true to match.
        private bool IsBackendForwardAllExecutionsEnabled()
        {
            return true;
        }

        /// <summary>
        /// The exact opposite of the "no verified function frame" gate: a verified command with a
        /// start frame, or a verified KWP71 command (which needs no start frame).
        /// </summary>
        private bool HasVerifiedTxRxFrameForBackendForward(SafeFunctionPlan plan)
        {
            return plan != null && plan.HasVerifiedCommand && (plan.IsKwp71Command || !string.IsNullOrWhiteSpace(plan.StartHex));
        }

        private bool HasRealJ2534SelectedForBridge()
        {
            if (IsSimulationMode()) return false;
            object selected = _deviceCombo == null ? null : _deviceCombo.SelectedItem;
            JDeviceInfo d = selected as JDeviceInfo;
            return d != null && !IsSimulationDevice(d) && !IsNativeProviderDevice(d) && !string.IsNullOrWhiteSpace(d.dll);
        }

        private bool IsWsdc32BridgeRunning()
        {
            try { return _wsdc32BridgeProcess != null && !_wsdc32BridgeProcess.HasExited; }
            catch { return false; }
        }

        /// <summary>
        /// Starts the host from the application folder (or its Tools folder). Simulation selects
        /// the host's simulate mode, whose capture files end in _SIMULATE; otherwise it forwards,
        /// through the selected J2534 DLL when one is selected. A missing program is only logged.
        /// </summary>
        private void StartWsdc32BridgeHost()
        {
            if (IsWsdc32BridgeRunning()) return;
            string exe = null;
            foreach (string dir in new[] { AppDomain.CurrentDomain.BaseDirectory, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools") })
            {
                string candidate = Path.Combine(dir, "KSDxHost.exe");
                if (File.Exists(candidate)) { exe = candidate; break; }
            }
            if (exe == null)
            {
                AppendLog("K-SDx host not started: KSDxHost.exe not found beside the application or in Tools.");
                return;
            }

            bool simulate = IsSimulationMode();
            string dll = HasRealJ2534SelectedForBridge() ? ((JDeviceInfo)_deviceCombo.SelectedItem).dll : null;
            string capture = BuildWsdc32CaptureBase() + (simulate ? "_SIMULATE" : string.Empty);
            string args = "--mode " + (simulate ? "simulate" : "forward")
                + " --capture " + QuoteArg(capture)
                + (dll != null ? " --j2534 " + QuoteArg(dll) : string.Empty)
                + " --vehicle " + QuoteArg(_currentVehicle != null ? _currentVehicle.name : string.Empty)
                + " --ecu " + QuoteArg(_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : string.Empty);

            _wsdc32SimulateMode = simulate;
            _wsdc32BridgeConnected = false;
            _wsdc32PendingResultFunctionName = null;
            _wsdc32LastSimulationTx = null;
            try
            {
                Process p = new Process();
                p.StartInfo = new ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                p.OutputDataReceived += (s, e) => AppendWsdc32HostLine(e.Data);
                p.ErrorDataReceived += (s, e) => AppendWsdc32HostLine(e.Data);
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                _wsdc32BridgeProcess = p;
                AppendLog("Started Backend Host: mode=" + (simulate ? "SIMULATE" : (dll != null ? "FORWARD-J2534" : "FORWARD-LOG")) + " capture=" + capture);
                SetStatus(simulate ? "K-SDx host started in simulate mode." : "K-SDx host started.");
            }
            catch (Exception ex)
            {
                _wsdc32BridgeProcess = null;
                _wsdc32SimulateMode = false;
                AppendLog("K-SDx host start failed: " + ex.Message);
            }
        }

        private void EnsureSimulationBridgeCaptureArmed()
        {
            // Only simulation with capture logs enabled runs the host; capture is off by default.
            if (!IsSimulationMode() || !_captureLogsEnabled) return;
            if (!IsWsdc32BridgeRunning()) StartWsdc32BridgeHost();
        }

        private string Wsdc32BridgeModeText()
        {
            if (!IsWsdc32BridgeRunning()) return "STOPPED";
            return _wsdc32BridgeConnected ? "CONNECTED" : "WAITING";
        }

        private string Wsdc32ArmedStatusShort()
        {
            return _wsdc32SimulateMode ? "Host simulate" : TextWsdc32ForwardArmedShort();
        }

        private string Wsdc32ArmedStatusLong()
        {
            return _wsdc32SimulateMode
                ? "Simulation host armed: synthetic communication only, logged to *_SIMULATE capture files."
                : TextWsdc32ForwardArmedLong();
        }

        private Color Wsdc32ArmedColor()
        {
            return _wsdc32SimulateMode ? Color.DarkOrchid : Color.DodgerBlue;
        }

        private string TextWsdc32ForwardArmedShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Live-forward klar";
            if (lang == "Italiano") return "Live-forward armato";
            if (lang == "Français") return "Live-forward armé";
            if (lang == "Español") return "Live-forward armado";
            if (lang == "Deutsch") return "Live-forward bereit";
            if (IsJapaneseLanguageName(lang)) return "ライブ転送待機中";
            return "Live-forward armed";
        }

        private string TextWsdc32ForwardArmedLong()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Live køretøjskommunikation klar via SDx-kommunikationsværten; følg diagnoseflowet, real ECU-svar logges når de modtages.";
            if (lang == "Italiano") return "Comunicazione veicolo live armata tramite l'host di comunicazione SDx; seguire il flusso diagnostico, le risposte ECU reali vengono registrate all'arrivo.";
            if (lang == "Français") return "Communication véhicule en direct armée via l'hôte de communication SDx; suivez le flux de diagnostic, les réponses ECU réelles sont journalisées à leur arrivée.";
            if (lang == "Español") return "Comunicación de vehículo en vivo armada mediante el host de comunicación SDx; siga el flujo de diagnóstico, las respuestas ECU reales se registran al llegar.";
            if (lang == "Deutsch") return "Live-Fahrzeugkommunikation über den SDx-Kommunikationshost bereit; dem Diagnoseablauf folgen, echte ECU-Antworten werden beim Eintreffen protokolliert.";
            if (IsJapaneseLanguageName(lang)) return "SDx通信ホスト経由でライブ車両通信が待機中です。診断フローに従ってください。実際のECU応答は受信時に記録されます。";
            return "Live vehicle communication armed through the SDx communication host; follow the diagnostic flow, real ECU answers are logged as they arrive.";
        }

        /// <summary>
        /// Simulate mode: the host gets the function with its TX preview and the procedure lines,
        /// and answers with a synthetic TX/RX pair that AppendWsdc32HostLine pairs with this name.
        /// </summary>
        private void TagWsdc32SimulateFunctionSelection(SafeFunctionPlan plan, DataGridViewRow row)
        {
            if (plan == null) return;
            _wsdc32PendingResultFunctionName = plan.Name ?? string.Empty;
            _wsdc32PendingResultCycle = plan.Cycle;
            string tx = BuildPlanTxPreview(plan).Replace(" ", string.Empty);
            SendWsdc32SimulateCommand("FUNCTION " + (plan.Cycle ? "cycle" : "actuator") + " TX=" + (string.IsNullOrEmpty(tx) ? "-" : tx) + " NAME=" + (plan.Name ?? string.Empty));
            SendWsdc32SimulateProcedureSteps(plan);
            AppendLog("SDx communication host simulate tagged " + (plan.Cycle ? "cycle" : "actuator") + ": " + (plan.Name ?? string.Empty) + " / state=" + Wsdc32BridgeModeText());
            SetStatus(Wsdc32ArmedStatusLong());
            RecordFunctionVisualStatus(plan.Cycle, plan.Name, Wsdc32ArmedStatusShort(), Wsdc32ArmedColor());
            UpdateFunctionRowStatus(row, Wsdc32ArmedStatusShort(), Wsdc32ArmedColor());
        }

        /// <summary>
        /// Forward mode: the click is only tagged in the capture log; the host forwards the pipe
        /// traffic itself, so nothing is sent from here.
        /// </summary>
        private void TagWsdc32BridgeFunctionSelection(SafeFunctionPlan plan, DataGridViewRow row)
        {
            if (plan == null) return;
            AppendLog("CAPTURE BACKEND_UI_TAG START");
            AppendLog("CAPTURE VEHICLE=" + (_currentVehicle != null ? _currentVehicle.name : string.Empty) + " ECU=" + (_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : string.Empty));
            AppendLog("CAPTURE FUNCTION_TYPE=" + (plan.Cycle ? "cycle" : "actuator") + " NAME=" + (plan.Name ?? string.Empty));
            AppendLog("CAPTURE BACKEND_BRIDGE_STATE=" + Wsdc32BridgeModeText());
            AppendLog("CAPTURE UI_CLICK_TAG_ONLY=1");
            AppendLog("CAPTURE NOTE=Pipe traffic is the forwarding source.");
            AppendLog("CAPTURE BACKEND_UI_TAG END");
            SetStatus(TextWsdc32ForwardArmedLong());
            RecordFunctionVisualStatus(plan.Cycle, plan.Name, TextWsdc32ForwardArmedShort(), Color.DodgerBlue);
            UpdateFunctionRowStatus(row, TextWsdc32ForwardArmedShort(), Color.DodgerBlue);
        }

        /// <summary>
        /// First capture group (the whole match when the pattern has none), trimmed; empty on no
        /// match.
        /// </summary>
        private static string RegexValue(string input, string pattern)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(pattern)) return string.Empty;
            Match m = Regex.Match(input, pattern, RegexOptions.IgnoreCase);
            if (!m.Success) return string.Empty;
            return (m.Groups.Count > 1 ? m.Groups[1].Value : m.Value).Trim();
        }

        // Heartbeats and debug dumps from the host are not shown.
        private static bool IsBridgeUiLine(string line)
        {
            string s = NormalizeBridgeLogLineForUi(line);
            if (s.Length == 0) return false;
            return !Regex.IsMatch(s, @"^(PING|PONG|HEARTBEAT|KEEPALIVE|ALIVE)\b|^(DEBUG|TRACE)\b", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Strips leading [..] tags, a time stamp and a host prefix, and writes the connection state
        /// as Connected=0/1, so "[12:00:01] K-SDxHost: connected = 1" becomes "Connected=1".
        /// </summary>
        private static string NormalizeBridgeLogLineForUi(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return string.Empty;
            string s = line.Trim();
            s = Regex.Replace(s, @"^((\[[^\]]*\]|\d{1,2}:\d{2}:\d{2}(\.\d+)?)\s*)+", string.Empty);
            s = Regex.Replace(s, @"^K-?SDx\s*Host\s*:\s*", string.Empty, RegexOptions.IgnoreCase);
            Match m = Regex.Match(s, @"^Connected\s*[=:]\s*([01])\s*$", RegexOptions.IgnoreCase);
            if (m.Success) return "Connected=" + m.Groups[1].Value;
            return s.Trim();
        }
    }
}
