/*
 * Draws a live-value graph, shows localized live-forward and fault-status texts, reads ECU fault
 * codes into the results grid, runs ISO9141 and 5-baud probes, and opens a modal report-type
 * chooser. ReadFaultResults checks the catalogue, licence and loaded definition in turn, then asks
 * TryRouteDiagnosticReadViaBackendForward whether the running bridge or a blocked message has
 * handled the read. Only a false answer from it sends the read to Backend.ReadFaults, whose JSON
 * is parsed into grid rows. The localized text methods compare the exact language name from
 * SelectedUiLanguage and fall back to English. The probes read baud and init address from the
 * current J2534 definition and fall back to fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Paints one parameter's history from points onto g inside bounds; the form's Font sets
        /// both fonts, and an empty parameter name or no matching points leaves only a cleared
        /// white area.
        /// </summary>
        private void DrawLiveRecordingGraph(Graphics g, Rectangle bounds, List<LiveRecordPoint> points, string parameter)
        {
            g.Clear(Color.White);
            if (String.IsNullOrWhiteSpace(parameter))
            {
                return;
            }

            // Matching ignores case, and sorting by time makes the first and last items the start
            // and end of the time axis and the last item the current value.
            var list = points.Where(p => String.Equals(p.Parameter, parameter, StringComparison.OrdinalIgnoreCase)).OrderBy(p => p.Time).ToList();
            if (list.Count == 0)
            {
                return;
            }

            string unit = list.Select(p => p.Unit).FirstOrDefault(u => !String.IsNullOrWhiteSpace(u)) ?? String.Empty;
            // If every recommended bound is NaN, DefaultIfEmpty falls back to the observed minimum
            // (and, next, maximum), so the markers then sit on the data extremes.
            double recommendedMin = list.Select(p => p.RecommendedMin).Where(v => !Double.IsNaN(v)).DefaultIfEmpty(list.Min(p => p.Value)).Min();
            double recommendedMax = list.Select(p => p.RecommendedMax).Where(v => !Double.IsNaN(v)).DefaultIfEmpty(list.Max(p => p.Value)).Max();
            double min = list.Min(p => p.Value);
            double max = list.Max(p => p.Value);
            double currentValue = list[list.Count - 1].Value;
            // The Y range covers both the data and the recommended band; e.g. recommended 10..20
            // with values 12..25 gives 10..25 before padding.
            double yMin = Math.Min(recommendedMin, min);
            double yMax = Math.Max(recommendedMax, max);
            // A flat range would divide by zero in yPos; e.g. every value 100 with no recommended
            // bounds gives pad max(0.5, 2) = 2, so 98..102.
            if (Math.Abs(yMax - yMin) < 0.000001)
            {
                double pad = Math.Max(0.5, Math.Abs(currentValue) * 0.02);
                yMin = currentValue - pad;
                yMax = currentValue + pad;
            }

            // Adds 12% headroom, at least 0.1, on both ends: 10..25 pads by 1.8 to 8.2..26.8, and
            // 98..102 pads by 0.48 to 97.52..102.48.
            double yPad = Math.Max((yMax - yMin) * 0.12, 0.1);
            yMin = yMin - yPad;
            yMax = yMax + yPad;

            // The plot area is inset 10 px; the extra left margin holds the marker labels and the
            // top and bottom margins hold the header and time labels.
            Rectangle r = Rectangle.Inflate(bounds, -10, -10);
            // Extra left/bottom physical axis space keeps labels inside the graph window.
            Rectangle axis = new Rectangle(r.Left + 120, r.Top + 44, Math.Max(40, r.Width - 150), Math.Max(40, r.Height - 92));
            if (axis.Width < 20 || axis.Height < 20)
            {
                return;
            }

            // Maps a value to a pixel row with higher values drawn higher; values outside
            // yMin..yMax are clamped to the frame edges.
            Func<double, float> yPos = (value) =>
            {
                if (yMax <= yMin)
                {
                    return axis.Top + axis.Height / 2.0f;
                }

                double normalized = (value - yMin) / (yMax - yMin);
                normalized = Clamp(normalized, 0, 1);
                return (float)(axis.Bottom - normalized * axis.Height);
            };

            var start = list[0].Time;
            var end = list[list.Count - 1].Time;
            // The 1 ms floor stops a divide by zero when every point has the same timestamp.
            double totalMs = Math.Max(1, (end - start).TotalMilliseconds);
            if (list.Count == 1)
            {
                // A single point cannot become a curve. Expand the displayed axis so the
                // curve visually starts one minute back and the value is drawn straight to Now.
                totalMs = 60000.0;
            }

            // Maps a time to a pixel column proportionally between the first and last sample,
            // clamped to the axis.
            Func<DateTime, float> xPos = (dt) =>
            {
                double ticks = (dt - start).TotalMilliseconds;
                double normalized = ticks / totalMs;
                normalized = Clamp(normalized, 0, 1);
                return (float)(axis.Left + normalized * axis.Width);
            };

            // Every pen, brush and font is disposed when painting ends; the recommended maximum
            // and current value share the blue family and the recommended minimum is green.
            using (Pen gridPen = new Pen(Color.Gainsboro) { DashStyle = DashStyle.Dash })
            using (Pen axisPen = new Pen(Color.DimGray))
            using (Pen maxPen = new Pen(Color.DodgerBlue, 1.5f) { DashStyle = DashStyle.Dash })
            using (Pen graphPen = new Pen(Color.DodgerBlue, 2.0f))
            using (Pen currentPen = new Pen(Color.DodgerBlue, 2.0f))
            using (Pen minPen = new Pen(Color.ForestGreen, 1.5f) { DashStyle = DashStyle.Dash })
            using (SolidBrush textBrush = new SolidBrush(Color.Black))
            using (SolidBrush maxBrush = new SolidBrush(Color.DodgerBlue))
            using (SolidBrush minBrush = new SolidBrush(Color.ForestGreen))
            using (Font font = new Font(Font.FontFamily, Font.Size))
            using (Font axisFont = new Font(Font.FontFamily, Math.Max(7, Font.Size - 0.5f)))
            {
                string header = parameter + (String.IsNullOrWhiteSpace(unit) ? String.Empty : " (" + unit + ")");
                g.DrawString(header, font, textBrush, r.Left + 10, r.Top + 8);

                g.DrawRectangle(axisPen, axis);
                // Quarter gridlines use integer division, e.g. a 400 px wide axis gets verticals
                // at +100, +200 and +300.
                for (int i = 1; i < 4; i++)
                {
                    int x = axis.Left + (axis.Width * i / 4);
                    g.DrawLine(gridPen, x, axis.Top, x, axis.Bottom);
                }

                for (int i = 1; i < 4; i++)
                {
                    int y = axis.Top + (axis.Height * i / 4);
                    g.DrawLine(gridPen, axis.Left, y, axis.Right, y);
                }

                // These are positioned graph markers, not legend entries.
                float maxY = yPos(recommendedMax);
                // The recommended-min and current markers use the same clamped mapping, so a
                // current value outside the padded range is drawn on the frame edge.
                float minY = yPos(recommendedMin);
                float currentY = yPos(currentValue);
                g.DrawLine(maxPen, axis.Left, maxY, axis.Right, maxY);
                g.DrawLine(minPen, axis.Left, minY, axis.Right, minY);

                // Consecutive samples are joined with straight segments; one sample has no segment
                // to draw.
                if (list.Count > 1)
                {
                    PointF? previous = null;
                    foreach (var p in list)
                    {
                        PointF current = new PointF(xPos(p.Time), yPos(p.Value));
                        if (previous.HasValue)
                        {
                            g.DrawLine(graphPen, previous.Value, current);
                        }
                        previous = current;
                    }

                    // The last instantaneous value is extended left to the start and right
                    // to Now using the graph line's own drawing color.
                    g.DrawLine(currentPen, axis.Left, currentY, axis.Right, currentY);
                }
                else
                {
                    // Single-point live graph shows one minute behind Now and draws the
                    // current value straight across.
                    g.DrawLine(currentPen, axis.Left, currentY, axis.Right, currentY);
                }

                // Math.Max keeps the three max labels below the header even when the max marker is
                // near the top.
                g.DrawString("Max", axisFont, maxBrush, r.Left + 10, Math.Max(r.Top + 34, maxY - 24));
                g.DrawString("Recommended", axisFont, maxBrush, r.Left + 10, Math.Max(r.Top + 48, maxY - 10));
                g.DrawString("(" + recommendedMax.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit + ")", axisFont, maxBrush, r.Left + 10, Math.Max(r.Top + 62, maxY + 4));
                // The current label pair follows currentY without limits, so it can overlap the
                // max or min labels when the values are close.
                g.DrawString("Current", axisFont, maxBrush, r.Left + 10, currentY - 16);
                g.DrawString("(" + currentValue.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit + ")", axisFont, maxBrush, r.Left + 10, currentY);
                // Math.Min keeps the min labels above the bottom margin when the min marker is
                // near the bottom.
                g.DrawString("Min", axisFont, minBrush, r.Left + 10, Math.Min(r.Bottom - 62, minY - 24));
                g.DrawString("Recommended", axisFont, minBrush, r.Left + 10, Math.Min(r.Bottom - 48, minY - 10));
                g.DrawString("(" + recommendedMin.ToString("0.###", CultureInfo.InvariantCulture) + " " + unit + ")", axisFont, minBrush, r.Left + 10, Math.Min(r.Bottom - 34, minY + 4));

                // Axis-side labels show the padded range ends and the three marker values at their
                // own heights, all with at most three decimals and invariant formatting.
                g.DrawString(yMax.ToString("0.###", CultureInfo.InvariantCulture), axisFont, textBrush, axis.Left - 48, axis.Top - 6);
                g.DrawString(recommendedMax.ToString("0.###", CultureInfo.InvariantCulture), axisFont, maxBrush, axis.Left - 48, maxY - 7);
                g.DrawString(currentValue.ToString("0.###", CultureInfo.InvariantCulture), axisFont, maxBrush, axis.Left - 48, currentY - 7);
                g.DrawString(recommendedMin.ToString("0.###", CultureInfo.InvariantCulture), axisFont, minBrush, axis.Left - 48, minY - 7);
                g.DrawString(yMin.ToString("0.###", CultureInfo.InvariantCulture), axisFont, textBrush, axis.Left - 48, axis.Bottom - 10);

                // Real-time X axis. The graph is anchored by the latest point and shows the
                // previous minute down to the current value/time Now.
                if (list.Count == 1)
                {
                    g.DrawString("-60 sec", axisFont, textBrush, axis.Left - 3, axis.Bottom + 8);
                    g.DrawString("-45 sec", axisFont, textBrush, axis.Left + axis.Width / 4 - 12, axis.Bottom + 8);
                    g.DrawString("-30 sec", axisFont, textBrush, axis.Left + axis.Width / 2 - 12, axis.Bottom + 8);
                    g.DrawString("-15 sec", axisFont, textBrush, axis.Left + axis.Width * 3 / 4 - 12, axis.Bottom + 8);
                    g.DrawString("0 sec (Now)", axisFont, textBrush, axis.Right - 64, axis.Bottom + 8);
                }
                else
                {
                    // With several samples the time axis shows only the real first and last
                    // timestamps, labelling the last one as Now.
                    g.DrawString(start.ToString("HH:mm:ss"), axisFont, textBrush, axis.Left - 3, axis.Bottom + 8);
                    g.DrawString(end.ToString("HH:mm:ss") + " (Now)", axisFont, textBrush, axis.Right - 88, axis.Bottom + 8);
                }
            }
        }

        
        private void AppendDiagnosticContext(string functionType, string functionName)
        {
        }

        /// <summary>
        /// Builds the ready-via-bridge detail for the parameter grid; languages without a branch
        /// here, Japanese included, get the English text.
        /// </summary>
        private string TextLiveForwardReadReadyDetail(string actionName)
        {
            string name = CleanText(actionName);
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return name + " er klar via Live-forward. Følg diagnoseflowet; real ECU-svar vises når real trafik modtages.";
            if (lang == "Italiano") return name + " pronto tramite Live-forward. Seguire il flusso diagnostico; la risposta ECU reale appare quando arriva traffico reale.";
            if (lang == "Français") return name + " prêt via Live-forward. Suivez le flux de diagnostic; la réponse ECU réelle apparaît lorsque le trafic réel arrive.";
            if (lang == "Español") return name + " listo mediante Live-forward. Siga el flujo de diagnóstico; la respuesta ECU real aparece cuando llega tráfico real.";
            if (lang == "Deutsch") return name + " über Live-forward bereit. Dem Diagnoseablauf folgen; echte ECU-Antworten erscheinen, wenn echter Verkehr empfangen wird.";
            return name + " is ready through Live-forward. Follow the diagnostic flow; real ECU answers appear when real traffic is received.";
        }

        /// <summary>
        /// Builds the blocked detail shown when no bridge is running; the language choice works as
        /// in the ready text above.
        /// </summary>
        private string TextLiveForwardRequiredDetail(string actionName)
        {
            string name = CleanText(actionName);
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return name + " kræver Live-forward i Real VCI mode.";
            if (lang == "Italiano") return name + " richiede Live-forward in modalità VCI reale.";
            if (lang == "Français") return name + " nécessite Live-forward en mode VCI réel.";
            if (lang == "Español") return name + " requiere Live-forward en modo VCI real.";
            if (lang == "Deutsch") return name + " benötigt Live-forward im Real-VCI-Modus.";
            return name + " requires Live-forward in Real VCI mode.";
        }

        /// <summary>
        /// True means the read has been handled here (armed on the bridge or shown as blocked) and
        /// the caller must stop; false means the caller should read from the backend directly.
        /// </summary>
        private bool TryRouteDiagnosticReadViaBackendForward(string readType, string actionName)
        {
            // Simulation mode always reads directly, so no bridge or blocked text appears.
            if (IsSimulationMode())
            {
                return false;
            }

            // An empty read type becomes "diagnostic-read" and an empty action name falls back to
            // the type, so log and grid text never begin blank.
            string type = CleanText(readType).ToLowerInvariant();
            if (String.IsNullOrWhiteSpace(type))
            {
                type = "diagnostic-read";
            }

            string name = CleanText(actionName);
            if (String.IsNullOrWhiteSpace(name))
            {
                name = type;
            }

            bool ignoreBackendForward = IsBackendForwardOrNotMappedForwardOnlyDefinition();
            if (IsBackendForwardAllExecutionsEnabled() && !ignoreBackendForward)
            {
                AppendLog("Live vehicle communication enabled for this execution: " + name + " / no restricted policy row; communication check will be attempted or logged as unavailable.");
            }

            // A runtime decision is only requested for definitions flagged by
            // IsBackendForwardOrNotMappedForwardOnlyDefinition; otherwise only the all-executions
            // switch can allow live forward.
            BackendForwardDecision runtimeDecision = ignoreBackendForward ? LogRuntimeBackendForwardDecision(name) : null;
            bool allowLiveForward = IsBackendForwardAllExecutionsEnabled() ||
                                    (runtimeDecision != null && runtimeDecision.RealTxAllowed && runtimeDecision.RxAllowed);

            // With all executions enabled the method returns false, so the caller runs the normal
            // backend read instead of arming the bridge or showing the blocked message.
            if (IsBackendForwardAllExecutionsEnabled())
            {
                AppendLog("Vehicle communication: " + name + " will execute through native J2534; blocked-return message suppressed.");
                return false;
            }

            // Since the all-executions case has already returned, the LIVE-FORWARD-TXRX mode here
            // comes only from a runtime decision that allows both transmit and receive.
            if (IsWsdc32BridgeRunning())
            {
                string bridgeMode = Wsdc32BridgeModeText();
                string readable = HasRealJ2534SelectedForBridge() ? "LIVE COMMUNICATION" : "FORWARDED";
                if (allowLiveForward)
                {
                    readable = "LIVE-FORWARD-TXRX";
                }
                AppendLog("SDx communication host armed for selected " + type + ": " + name + " / state=" + bridgeMode + " / mode=" + readable);
                // These CAPTURE lines write the vehicle, ECU, function and bridge state between
                // START and END markers in the log.
                AppendLog("CAPTURE BACKEND_UI_TAG START");
                AppendLog("CAPTURE VEHICLE=" + (_currentVehicle != null ? _currentVehicle.name : String.Empty) + " ECU=" + (_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : String.Empty));
                AppendLog("CAPTURE FUNCTION_TYPE=" + type + " NAME=" + name);
                AppendLog("CAPTURE BACKEND_BRIDGE_STATE=" + bridgeMode);
                AppendLog("CAPTURE BACKEND_BRIDGE_MODE=" + readable);
                AppendLog("CAPTURE UI_CLICK_TAG_ONLY=1");
                AppendLog("CAPTURE NOTE=Pipe traffic is the forwarding source.");
                AppendLog("CAPTURE BACKEND_UI_TAG END");
                SetStatus(TextWsdc32ForwardArmedLong());
                SetActionStatus(TextWsdc32ForwardArmedShort(), Color.DodgerBlue);
                AddInfoRow("last_action", DateTime.Now.ToString("HH:mm:ss") + "  SDx communication host armed / " + name);

                // Fault reads get a placeholder row in the fault grid; parameter and live-data
                // reads get one only when the parameter grid is empty, so existing rows are kept.
                if (String.Equals(type, "faults", StringComparison.OrdinalIgnoreCase))
                {
                    if (_faultResultsGrid != null)
                    {
                        _faultResultsGrid.Rows.Add(TextWsdc32ForwardArmedShort(), String.Empty, name, TextFaultFindingTitle());
                    }
                    if (_faultStatusLabel != null)
                    {
                        _faultStatusLabel.Text = TextWsdc32ForwardArmedShort();
                    }
                }
                else if (String.Equals(type, "parameters", StringComparison.OrdinalIgnoreCase) ||
                         String.Equals(type, "live-data", StringComparison.OrdinalIgnoreCase))
                {
                    if (_paramGrid != null && _paramGrid.Rows.Count == 0)
                    {
                        _paramGrid.Rows.Add(ParameterGroupRowValues(TextWsdc32ForwardArmedShort(), TextLiveForwardReadReadyDetail(name), String.Empty, "--", "--", name));
                    }
                }
                return true;
            }

            // Reached only without a running bridge; the user sees the blocked message and the
            // read does not go to the backend.
            string detail = TextLiveForwardRequiredDetail(name);
            SetStatus(detail);
            SetActionStatus(TextBackendRequiredShort(), Color.DarkOrange);
            AppendLog(name + " requires live vehicle communication in Real VCI mode.");

            if (String.Equals(type, "faults", StringComparison.OrdinalIgnoreCase))
            {
                if (_faultStatusLabel != null)
                {
                    _faultStatusLabel.Text = TextBackendRequiredShort();
                }
                if (_faultResultsGrid != null)
                {
                    _faultResultsGrid.Rows.Add(TextBackendRequiredShort(), String.Empty, name, TextFaultFindingTitle());
                }
            }
            else if (String.Equals(type, "parameters", StringComparison.OrdinalIgnoreCase) ||
                     String.Equals(type, "live-data", StringComparison.OrdinalIgnoreCase))
            {
                if (_paramGrid != null && _paramGrid.Rows.Count == 0)
                {
                    _paramGrid.Rows.Add(ParameterGroupRowValues(TextBackendRequiredShort(), TextLiveForwardRequiredDetail(name), String.Empty, "--", "--", name));
                }
            }

            return true;
        }


        /// <summary>
        /// The probe uses 9600 baud unless the current definition gives a positive J2534 baud rate,
        /// and logs the raw JSON result.
        /// </summary>
        private void Iso9141Test()
        {
            uint baud = 9600;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.baud > 0)
            {
                baud = (uint)_currentDefinition.j2534.baud;
            }

            BeginTrafficIndicator("Traffic probe: ISO9141 communication");
            string json = Backend.TestIso9141(baud);
            // The traffic indicator is closed with the success flag from JsonOk, so the result
            // shows even when the probe reports failure.
            EndTrafficIndicator("Traffic probe: ISO9141 complete", JsonOk(json));
            AppendLog("ISO9141 test: " + json);
            SetStatus("ISO9141 test done.");
        }

        /// <summary>
        /// The init address falls back to 0x10 both when the definition has none and when its value
        /// cannot be parsed.
        /// </summary>
        private void FiveBaudTest()
        {
            uint address = 0x10;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.slowInitAddress != null)
            {
                address = ParseUInt(_currentDefinition.j2534.slowInitAddress, 0x10);
            }

            // X2 prints the address as two uppercase hex digits, e.g. a definition value "0x33" or
            // "51" both give 51 and the label "0x33".
            BeginTrafficIndicator("Traffic probe: 5-baud init 0x" + address.ToString("X2"));
            string json = Backend.TryFiveBaud(address);
            EndTrafficIndicator("Traffic probe: 5-baud complete", JsonOk(json));
            AppendLog("5-baud test: " + json);
            SetStatus("5-baud test done.");
        }

        /// <summary>
        /// Boxed int and long are cast directly; any other value goes through its string form, read
        /// as hex after a case-insensitive 0x prefix and as decimal otherwise.
        /// </summary>
        private static uint ParseUInt(object o, uint fallback)
        {
            try
            {
                if (o is int)
                {
                    return (uint)(int)o;
                }
                if (o is long)
                {
                    return (uint)(long)o;
                }
                // A null input throws here, and bad text or an out-of-range number throws in
                // Convert; the catch turns all of these into the fallback.
                string s = o.ToString().Trim();
                if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    return Convert.ToUInt32(s.Substring(2), 16);
                }
                return Convert.ToUInt32(s);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Unlike the live-forward texts, the fault status texts also have a Japanese branch.
        /// </summary>
        private string TextFaultCurrent()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Aktuel";
            if (lang == "Italiano") return "Attuale";
            if (lang == "Français") return "Actuel";
            if (lang == "Español") return "Actual";
            if (lang == "Deutsch") return "Aktuell";
            if (IsJapaneseLanguageName(lang)) return "現在";
            return "Current";
        }

        private string TextFaultStored()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Lagret";
            if (lang == "Italiano") return "Memorizzato";
            if (lang == "Français") return "Mémorisé";
            if (lang == "Español") return "Memorizado";
            if (lang == "Deutsch") return "Gespeichert";
            if (IsJapaneseLanguageName(lang)) return "保存済み";
            return "Stored";
        }

        /// <summary>
        /// Translates the status words the backend returns; Catalogue and Mapped share one label,
        /// and any other status is shown cleaned but untranslated.
        /// </summary>
        private string TextFaultStatus(string status)
        {
            string key = CleanText(status);
            if (String.Equals(key, "Current", StringComparison.OrdinalIgnoreCase)) return TextFaultCurrent();
            if (String.Equals(key, "Stored", StringComparison.OrdinalIgnoreCase)) return TextFaultStored();
            if (String.Equals(key, "Catalogue", StringComparison.OrdinalIgnoreCase) || String.Equals(key, "Mapped", StringComparison.OrdinalIgnoreCase)) return TextCatalogue();
            return key;
        }

        /// <summary>
        /// The grid is cleared before any check, so a blocked or failed read always leaves an empty
        /// result list rather than old rows.
        /// </summary>
        private void ReadFaultResults()
        {
            ConfigureFaultResultsGridColumns();
            ApplyReadFaultOnlyDemoMode();
            _faultResultsGrid.Rows.Clear();

            if (!EnsureCatalogueConnectedForMainDiagnostics("Read Faults"))
            {
                return;
            }

            // An ALL scan loads the full OBD2 fault catalogue instead of reading an ECU; in
            // simulation it also sets the loaded flag so later reads skip the auto-load notice.
            if (IsAllScanSelection())
            {
                if (IsSimulationMode())
                {
                    _simulationFaultsLoadedIntoMainDiagnostics = true;
                    LoadAllObd2FaultDefinitionRows();
                    SetStatus("Simulation ALL OBD2 fault catalogue loaded.");
                    return;
                }

                LoadAllObd2FaultDefinitionRows();
                return;
            }

            // The simulation notice is logged once; the flag stays set afterwards.
            if (IsSimulationMode() && !_simulationFaultsLoadedIntoMainDiagnostics)
            {
                _simulationFaultsLoadedIntoMainDiagnostics = true;
                AppendLog("Simulation Read Faults auto-loaded selected ECU fault catalogue.");
            }

            // The licence check comes before the definition check, so an unlicensed model gets the
            // locked message even without a definition.
            if (!HasFaultDefinitionAccessForCurrentSelection())
            {
                if (_faultStatusLabel != null) _faultStatusLabel.Text = TextFaultDefinitionsLockedForModel();
                SetStatus(TextFaultDefinitionsLockedForModel());
                AppendLog("Read Faults blocked by model license: " + CurrentSelectedModelNameForLicense());
                return;
            }

            if (_currentDefinition == null)
            {
                _faultStatusLabel.Text = "No converted J2534 definition selected";
                SetStatus("Select an ECU with converted J2534 definition before reading faults.");
                return;
            }

            // The fault view is shown before routing so that bridge or blocked rows added by the
            // router are visible.
            ShowMiddleView("faults");

            if (TryRouteDiagnosticReadViaBackendForward("faults", "Read Faults"))
            {
                return;
            }

            // A null definition path is sent as an empty string; the raw JSON goes to the log
            // before parsing, so it is kept even when parsing fails.
            string json = Backend.ReadFaults(_currentDefinitionPath ?? String.Empty);
            AppendLog("Read Faults: " + json);
            AppendReadProbeExecutionTrace("Read Faults", json);

            try
            {
                FaultReadResult result = _json.Deserialize<FaultReadResult>(json);
                // A missing result, a null list or an empty list all show the backend message when
                // one exists, otherwise "No fault data".
                if (result == null || result.faults == null || result.faults.Count == 0)
                {
                    _faultStatusLabel.Text = result != null && !String.IsNullOrEmpty(result.message) ? result.message : "No fault data";
                    SetStatus("No fault rows returned. Raw details are in Log.");
                    return;
                }

                // Source-only backend-forward faults are dropped, so a reply holding only those
                // counts as no real faults.
                result.faults = result.faults.Where(f => !IsBackendForwardSourceOnlyFault(f)).ToList();
                if (result.faults.Count == 0)
                {
                    _faultStatusLabel.Text = "No real ECU fault rows returned";
                    SetStatus("No real ECU fault rows returned. Source-only LEO/backend catalogue cards are hidden.");
                    return;
                }

                foreach (FaultResultItem item in result.faults)
                {
                    // An explicit status string wins; without one the current flag picks between
                    // the Current and Stored labels.
                    string statusText = String.IsNullOrEmpty(item.status) ? (item.current ? TextFaultCurrent() : TextFaultStored()) : TextFaultStatus(item.status);
                    string descriptionText = FaultDescriptionForLanguage(item);
                    int rowIndex = _faultResultsGrid.Rows.Add(statusText, item.code ?? String.Empty, descriptionText, FaultHelpActionText(item));
                    if (rowIndex >= 0 && rowIndex < _faultResultsGrid.Rows.Count)
                    {
                        // The row keeps its FaultResultItem in Tag, so later handlers can reach
                        // the full record from the selected row.
                        _faultResultsGrid.Rows[rowIndex].Tag = item;
                    }
                }
                _faultStatusLabel.Text = result.faults.Count.ToString() + " fault result(s) read";
                SetStatus("Fault results updated.");
            }
            catch (Exception ex)
            {
                _faultStatusLabel.Text = "Fault read parse error";
                AppendLog("Fault parse error: " + ex.Message);
                SetStatus("Fault read returned invalid data. See Log.");
            }
        }

        /// <summary>
        /// Runs SaveCurrentReport through RunMainDiagnosticButtonAction under the given button
        /// label.
        /// </summary>
        private void OpenSaveReportChoiceFromButton(string label)
        {
            RunMainDiagnosticButtonAction(label, new Action(SaveCurrentReport));
        }

        private void SaveCurrentReport()
        {
            ShowDemoLocked("Save Report");
        }

        /// <summary>
        /// Returns "customer", "developer" or "upload" for the chosen button, and an empty string
        /// for Cancel, Esc or closing the window.
        /// </summary>
        private string ShowSaveReportChoiceDialog()
        {
            using (Form dlg = new Form())
            using (Label title = new Label())
            using (Label body = new Label())
            using (Button customerBtn = new Button())
            using (Button developerBtn = new Button())
            using (Button uploadBtn = new Button())
            using (Button cancelBtn = new Button())
            {
                int width = 760;
                int height = 300;
                dlg.Text = TextSaveReportWindowTitle();
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = false;
                dlg.ShowInTaskbar = false;
                dlg.TopMost = false;
                // Icon and dark-theme errors are ignored so the dialog still opens with default
                // styling.
                try { dlg.Icon = this.Icon; } catch { }
                dlg.ClientSize = new Size(width, height);
                dlg.BackColor = Dm(Color.White, DarkBase);
                if (_darkModeEnabled)
                {
                    try { ApplyDarkTheme(dlg); } catch { }
                }

                title.Text = TextSaveReportWindowTitle();
                title.AutoSize = false;
                title.Left = 0;
                title.Top = 0;
                title.Width = width;
                title.Height = 58;
                title.Padding = new Padding(24, 0, 0, 0);
                title.BackColor = BrandLogoYellow();
                title.ForeColor = Color.Black;
                title.Font = GuidedHeaderFont();
                title.TextAlign = ContentAlignment.MiddleLeft;

                body.Text = TextSaveReportWindowBody();
                body.AutoSize = false;
                body.Left = 26;
                body.Top = 82;
                body.Width = width - 52;
                body.Height = 125;
                body.Font = GuidedBodyFont();
                body.TextAlign = ContentAlignment.TopLeft;

                customerBtn.Text = TextCustomerReportButton();
                customerBtn.Width = 150;
                customerBtn.Height = 34;
                // Buttons are placed from the right edge of the 760 px client area: 150 px buttons
                // at 140, 300 and 460 and the 120 px Cancel at 630, leaving 10 px gaps and a 10 px
                // right margin.
                customerBtn.Left = width - 620;
                customerBtn.Top = height - 52;
                // Each choice button stores its key in Tag before closing with OK; the return
                // statement reads Tag after ShowDialog ends.
                customerBtn.Click += delegate(object sender, EventArgs e)
                {
                    dlg.Tag = "customer";
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                developerBtn.Text = TextDeveloperReportButton();
                developerBtn.Width = 150;
                developerBtn.Height = 34;
                developerBtn.Left = width - 460;
                developerBtn.Top = height - 52;
                developerBtn.Click += delegate(object sender, EventArgs e)
                {
                    dlg.Tag = "developer";
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                uploadBtn.Text = TextUploadReportButton();
                uploadBtn.Width = 150;
                uploadBtn.Height = 34;
                uploadBtn.Left = width - 300;
                uploadBtn.Top = height - 52;
                uploadBtn.Click += delegate(object sender, EventArgs e)
                {
                    dlg.Tag = "upload";
                    dlg.DialogResult = DialogResult.OK;
                    dlg.Close();
                };

                cancelBtn.Text = TextOperatorCancelProcedure();
                cancelBtn.Width = 120;
                cancelBtn.Height = 34;
                cancelBtn.Left = width - 130;
                cancelBtn.Top = height - 52;
                cancelBtn.DialogResult = DialogResult.Cancel;

                dlg.Controls.Add(title);
                dlg.Controls.Add(body);
                dlg.Controls.Add(customerBtn);
                dlg.Controls.Add(developerBtn);
                dlg.Controls.Add(uploadBtn);
                dlg.Controls.Add(cancelBtn);
                // With no accept button, Enter does not pick a report type; Esc triggers Cancel
                // through CancelButton.
                dlg.AcceptButton = null;
                dlg.CancelButton = cancelBtn;

                AppendLog("Save Report choice window opened.");
                // ShowDialog blocks until a choice is made, and the using blocks dispose the form
                // and controls only after the result has been read.
                return dlg.ShowDialog(this) == DialogResult.OK ? Convert.ToString(dlg.Tag) : String.Empty;
            }
        }

    }
}
