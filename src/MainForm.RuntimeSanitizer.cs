/*
 * Relays output lines from the K-SDx helper process into the form's log, and sends commands back
 * to that process over its standard input. Incoming lines are filtered and normalized. They update
 * the shared connection flag and are then marshalled to the UI thread before logging. A
 * "Simulation TX" line stores its hex so that the next "Simulation RX" line can be paired with it
 * while a simulated function result is pending. Stopping the host clears the simulate-mode and
 * pending-result state that the other methods check.
 */
using System;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm
    {
        private void AppendWsdc32HostLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            try
            {
                string clean = line.Trim();
                if (!IsBridgeUiLine(clean)) return;
                clean = NormalizeBridgeLogLineForUi(clean);
                if (clean.StartsWith("Connected=1", StringComparison.OrdinalIgnoreCase)) _wsdc32BridgeConnected = true;
                else if (clean.StartsWith("Connected=0", StringComparison.OrdinalIgnoreCase)) _wsdc32BridgeConnected = false;

                // The connection flag is set before this thread check, so a line arriving on
                // another thread updates it there. The marshalled call then runs this whole method
                // again on the cleaned text, on the UI thread.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action<string>(AppendWsdc32HostLine), new object[] { clean });
                    return;
                }

                // Lines starting with "Connected" or "Simulation " are logged as they are; every
                // other line gets the host prefix.
                bool formattedInput = clean.StartsWith("Connected", StringComparison.OrdinalIgnoreCase) ||
                                      clean.StartsWith("Simulation ", StringComparison.OrdinalIgnoreCase);
                AppendLog(formattedInput ? clean : "K-SDxHost: " + clean);

                if (clean.StartsWith("Simulation TX", StringComparison.OrdinalIgnoreCase))
                {
                    _wsdc32LastSimulationTx = RegexValue(clean, "hex=([0-9A-Fa-f ]+)");
                }

                // Only the first RX line after a pending name is set gets paired. Clearing the
                // name here means later RX lines are only logged. A missing TX or RX hex is shown
                // as "-".
                if (!string.IsNullOrEmpty(_wsdc32PendingResultFunctionName) && clean.StartsWith("Simulation RX", StringComparison.OrdinalIgnoreCase))
                {
                    string rx = RegexValue(clean, "hex=([0-9A-Fa-f ]*)");
                    string tx = _wsdc32LastSimulationTx ?? string.Empty;
                    string name = _wsdc32PendingResultFunctionName;
                    bool wasCycle = _wsdc32PendingResultCycle;
                    _wsdc32PendingResultFunctionName = null;
                    AppendLog("Simulation test reply received for " + (wasCycle ? "cycle" : "actuator") + ": " + name + " / TX=" + (string.IsNullOrEmpty(tx) ? "-" : tx) + " / RX=" + (string.IsNullOrEmpty(rx) ? "-" : rx));
                }
            }
            catch { }
        }

        private void StopWsdc32BridgeHost()
        {
            try
            {
                if (_wsdc32BridgeProcess != null)
                {
                    // EXIT is written only when stdin is redirected. Kill follows without waiting
                    // for the process to act on it. State is reset whether or not the process was
                    // still running.
                    bool running = !_wsdc32BridgeProcess.HasExited;
                    if (running)
                    {
                        if (_wsdc32BridgeProcess.StartInfo.RedirectStandardInput)
                        {
                            try { _wsdc32BridgeProcess.StandardInput.WriteLine("EXIT"); } catch { }
                        }
                        try { _wsdc32BridgeProcess.Kill(); } catch { }
                    }
                    _wsdc32BridgeProcess.Dispose();
                    _wsdc32BridgeProcess = null;
                    _wsdc32SimulateMode = false;
                    _wsdc32PendingResultFunctionName = null;
                    if (running)
                    {
                        SetStatus("K-SDx host stopped.");
                        AppendLog("Stopped Backend Host.");
                    }
                }
            }
            catch { }
        }

        private void SendWsdc32SimulateCommand(string line)
        {
            // Commands go out only in simulate mode and only to a live process with redirected
            // stdin; otherwise the line is dropped.
            if (!_wsdc32SimulateMode) return;
            try
            {
                if (_wsdc32BridgeProcess == null || _wsdc32BridgeProcess.HasExited) return;
                if (!_wsdc32BridgeProcess.StartInfo.RedirectStandardInput) return;
                _wsdc32BridgeProcess.StandardInput.WriteLine(line);
                // Flushing pushes the line to the host at once instead of leaving it in the
                // writer's buffer.
                _wsdc32BridgeProcess.StandardInput.Flush();
            }
            catch { }
        }

        /// <summary>
        /// Escapes embedded quotes and wraps the whole value in quotes, so a"b becomes "a\"b" and
        /// null becomes "".
        /// </summary>
        private static string QuoteArg(string s)
        {
            return "\"" + (s ?? string.Empty).Replace("\"", "\\\"") + "\"";
        }

        private static TabPage MakePage(string title, Control control)
        {
            return new TabPage(title) { Padding = new Padding(4), Controls = { control } };
        }
    }
}
