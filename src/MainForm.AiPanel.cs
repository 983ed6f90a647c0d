/*
 * Opens the assistant panel and feeds it: a key=value snapshot of the current session for the
 * prompt and for command evaluation, a thread-safe log sink, and the anonymous collect-only
 * report queued at start-up.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Set while the form is constructed, so the log sink can tell the UI thread even before
        /// the window handle exists.
        /// </summary>
        private readonly int _aiUiThreadId = Thread.CurrentThread.ManagedThreadId;

        /// <summary>
        /// The panel is modal and owned by this form; using disposes it once ShowDialog returns,
        /// and construction or display exceptions are only logged.
        /// </summary>
        private void OpenAiControlPanel()
        {
            try
            {
                // The builders are passed as delegates, not as prepared text, so each call the
                // panel makes builds its values from the form state at that time.
                using (AiControlPanel panel = new AiControlPanel(Text, BuildAiContextSnapshot, BuildAiDiagnosticDataPack, ExecuteAiAllowedCommand, ExecuteAiAllowedCommand, JalvalixAiAppendLog))
                {
                    panel.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                AppendLog("AI panel failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Capitalised keys, one value per line, read by JalvalixAiContextFields. Faults stay on
        /// one line; Parameters and MercedesProcedures are sections of "- " lines.
        /// </summary>
        private string BuildAiContextSnapshot()
        {
            // If a step throws, the lines written before it stay and one ContextError line is
            // appended after them.
            StringBuilder sb = new StringBuilder();
            try
            {
                string brand = BrandContext.Current != null ? BrandContext.Current.DisplayName : string.Empty;
                // The model comes from the selected vehicle when there is one, else from the
                // combo's visible text.
                string model = ReleaseUiText(_currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo != null ? _modelCombo.Text : string.Empty));
                string ecu = ReleaseUiText(_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : Convert.ToString(_ecuCombo != null ? _ecuCombo.Text : string.Empty));
                sb.AppendLine("Brand=" + brand);
                sb.AppendLine("Model=" + model);
                sb.AppendLine("ECU=" + ecu);
                sb.AppendLine("VIN=" + CurrentVinOrEmpty());
                sb.AppendLine("DemoMode=true");
                sb.AppendLine("VCIConnected=" + (_vciConnected ? "true" : "false"));
                sb.AppendLine("ECUConnected=" + (_ecuConnected ? "true" : "false"));
                sb.AppendLine("Simulation=" + (IsSimulationMode() ? "true" : "false"));

                string faults = BuildAiFaultsSummary();
                string parameters = BuildAiParametersSummary();
                sb.AppendLine("Battery=" + BatteryFromParameters(parameters));
                // Example: fault lines "P0100 a" and "P0200 b" become "Faults=P0100 a; P0200 b".
                sb.AppendLine("Faults=" + string.Join("; ", SplitLines(faults).ToArray()));
                sb.AppendLine("FaultGrid=" + JalvalixAiGridSnapshot(_faultResultsGrid));
                sb.AppendLine("SelectedActuator=" + JalvalixAiGridSelectedRow(_actuatorGrid));
                sb.AppendLine("SelectedCycle=" + JalvalixAiGridSelectedRow(_cycleGrid));
                sb.AppendLine("SelectedCoding=" + JalvalixAiGridSelectedRow(_programmingGrid));
                sb.AppendLine("SelectedProcedure=" + JalvalixAiGridSelectedRow(_procedureGrid));
                sb.AppendLine("Parameters=");
                foreach (string line in SplitLines(parameters)) sb.AppendLine("- " + line);

                // Only index lines starting with "- " are kept, and the section header is written
                // only when at least one such line exists.
                string index = MercedesCodingProcedureCatalog.BuildAiProcedureIndex(_dataDir ?? BrandContext.GetBrandDataRoot(), 25);
                List<string> procedures = new List<string>();
                foreach (string line in SplitLines(index))
                {
                    if (line.StartsWith("- ", StringComparison.Ordinal)) procedures.Add(line);
                }
                if (procedures.Count > 0)
                {
                    sb.AppendLine("MercedesProcedures=execution_catalog");
                    foreach (string line in procedures) sb.AppendLine(line);
                }

                string snippet = JalvalixAiActuatorCycleReference.BuildAiContextSnippet(brand, model, ecu, 12);
                if (!string.IsNullOrWhiteSpace(snippet))
                {
                    sb.AppendLine("ActuatorCycleReference=");
                    sb.AppendLine(snippet.TrimEnd());
                }
                // Appended with Append, not AppendLine, so the summary supplies its own line
                // endings.
                sb.Append(BuildAiSwFinderSummary());
            }
            catch (Exception ex)
            {
                sb.AppendLine("ContextError=" + JalvalixAiSanitize.ForUserDisplay(ex.Message));
            }
            return sb.ToString();
        }

        private static List<string> SplitLines(string text)
        {
            List<string> lines = new List<string>();
            // Splitting on both '\r' and '\n' with RemoveEmptyEntries handles CRLF and LF text
            // alike; null gives an empty list.
            foreach (string line in (text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!string.IsNullOrWhiteSpace(line)) lines.Add(line.Trim());
            }
            return lines;
        }

        /// <summary>
        /// The value part of the first parameter line naming the battery or supply voltage.
        /// </summary>
        private static string BatteryFromParameters(string parameters)
        {
            // The first matching line wins; "batter" matches both "battery" and "Batteries" after
            // lowering. Example: "Battery voltage|12.6|V|x" splits into four parts, and two parts
            // from index 1 join to "12.6 V". A line without '|' is returned whole.
            foreach (string line in SplitLines(parameters))
            {
                string lower = line.ToLowerInvariant();
                if (lower.Contains("batter") || lower.Contains("supply voltage"))
                {
                    string[] parts = line.Split('|');
                    return parts.Length > 1 ? string.Join(" ", parts, 1, Math.Min(2, parts.Length - 1)).Trim() : line;
                }
            }
            return "not available";
        }

        /// <summary>
        /// Safe from any thread. Before the window handle exists, lines from other threads are
        /// dropped.
        /// </summary>
        private void JalvalixAiAppendLog(string text)
        {
            try
            {
                if (InvokeRequired)
                {
                    // BeginInvoke re-enters this method on the UI thread and returns at once, so
                    // worker threads never wait for the UI.
                    BeginInvoke(new Action<string>(JalvalixAiAppendLog), new object[] { text });
                    return;
                }
                // Reached without invoking when no handle exists yet; then only the thread that
                // built the form may write.
                if (Thread.CurrentThread.ManagedThreadId != _aiUiThreadId) return;
                AppendLog(text);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Anonymous collect-only report sent in the background: no VIN, hardware id, machine or
        /// user name. It never blocks or fails the start.
        /// </summary>
        private void QueueAnonymousDemoOnlineReport()
        {
            try
            {
                // The flag is set before any work is queued, so a second call on this form sends
                // nothing, even if building or uploading the first report failed.
                if (!JalvalixAiConfig.UploadReports || _demoStartupReportQueued) return;
                _demoStartupReportQueued = true;
                StringBuilder ctx = new StringBuilder();
                ctx.AppendLine("Product=" + BrandContext.ProductTitle);
                ctx.AppendLine("AppVersion=" + Application.ProductVersion);
                ctx.AppendLine("OS=" + Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit"));
                ctx.AppendLine("Process=" + (Environment.Is64BitProcess ? "64-bit" : "32-bit"));
                ctx.AppendLine("DemoMode=true");
                ctx.AppendLine("CreatedUtc=" + DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"));
                string context = ctx.ToString();
                // The upload runs on a thread-pool thread; any exception there is swallowed, so
                // start-up is neither delayed nor interrupted.
                ThreadPool.QueueUserWorkItem(delegate
                {
                    try
                    {
                        JalvalixReportUploadResult r = JalvalixReportUploader.UploadDiagnosticReport("demo_anonymous", string.Empty, string.Empty, string.Empty, "[]", "[]", string.Empty, context);
                        // With no window handle the log sink would drop a line from this thread,
                        // so the result is logged only once the handle exists and BeginInvoke can
                        // carry it to the UI thread.
                        if (IsHandleCreated)
                            JalvalixAiAppendLog(r.Ok ? "AI: anonymous demo report sent." + (string.IsNullOrWhiteSpace(r.ReportId) ? string.Empty : " Reference: " + r.ReportId) : "AI: anonymous demo report not sent (saved locally).");
                    }
                    catch
                    {
                    }
                });
            }
            catch
            {
            }
        }
    }
}
