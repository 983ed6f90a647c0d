/*
 * Turns assistant command strings into actions on the main form's own controls, and builds text
 * summaries of the diagnostic grids and the raw log for the assistant to read.
 * ExecuteAiAllowedCommand is the single entry point: it applies the demo gate and the
 * JalvalixAiCommands block list, then sends each verb to a helper. Most helpers either show a middle
 * view and load its rows, or search every open form for a button by its caption and click it. Row
 * helpers set the grid's CurrentCell before calling the row-click handler, so the selection and
 * the row being run stay the same. The summary builders only read grid cells and the log text, and
 * they return an empty string on any exception.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm
    {
        /// <summary>
        /// Joins the non-blank, trimmed cells of each row with " | " and puts each row on its own
        /// line, skipping the new-row placeholder and rows with no text. maxRows counts only rows
        /// that were written, and it is checked after a row is added, so a maxRows of zero or less
        /// still returns the first non-empty row.
        /// </summary>
        private static string BuildAiGridRowsSummary(DataGridView grid, int maxRows)
        {
            try
            {
                if (grid == null || grid.Rows.Count == 0)
                {
                    return string.Empty;
                }

                List<string> lines = new List<string>();
                int count = 0;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }

                    List<string> parts = new List<string>();
                    foreach (DataGridViewCell cell in row.Cells)
                    {
                        string val = Convert.ToString(cell.Value);
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            parts.Add(val.Trim());
                        }
                    }

                    if (parts.Count == 0)
                    {
                        continue;
                    }

                    lines.Add(string.Join(" | ", parts.ToArray()));
                    count++;
                    if (count >= maxRows)
                    {
                        break;
                    }
                }

                return string.Join(Environment.NewLine, lines.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the grid's current row as one " | "-joined line of its non-blank, trimmed cells.
        /// It returns empty when there is no grid, no current row, or when the current row is the
        /// new-row placeholder.
        /// </summary>
        private static string JalvalixAiGridSelectedRow(DataGridView grid)
        {
            try
            {
                if (grid == null || grid.CurrentRow == null || grid.CurrentRow.IsNewRow)
                {
                    return string.Empty;
                }

                List<string> parts = new List<string>();
                foreach (DataGridViewCell cell in grid.CurrentRow.Cells)
                {
                    string val = Convert.ToString(cell.Value);
                    if (!string.IsNullOrWhiteSpace(val))
                    {
                        parts.Add(val.Trim());
                    }
                }

                return string.Join(" | ", parts.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The section is trimmed and lower-cased, so " Faults " selects the faults summary. "txrx"
        /// and "tx_rx" are the same key. Any other value, including null or empty, returns the full
        /// pack instead.
        /// </summary>
        private string BuildAiDiagnosticDataPack(string section, string extra)
        {
            string key = (section ?? string.Empty).Trim().ToLowerInvariant();

            if (key == "faults")
            {
                return BuildAiFaultsSummary();
            }

            if (key == "parameters")
            {
                return BuildAiParametersSummary();
            }

            if (key == "txrx" || key == "tx_rx")
            {
                return BuildAiTxRxSummary();
            }

            // The full pack writes one key=value line per field. The AI panel keeps only the
            // first line of each value, so multi-line values are joined onto one line with "; ".
            System.Text.StringBuilder full = new System.Text.StringBuilder();
            // Model and ECU prefer the loaded vehicle and catalogue ECU objects and fall back to
            // the combo text. Both go through ReleaseUiText, the same path
            // BuildSwFinderDefaultQuery uses.
            string model = ReleaseUiText(_currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo != null ? _modelCombo.Text : string.Empty));
            string ecu = ReleaseUiText(_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : Convert.ToString(_ecuCombo != null ? _ecuCombo.Text : string.Empty));
            string vin = CurrentVinOrEmpty();
            string faultsSummary = BuildAiFaultsSummary();
            string paramSummary = BuildAiParametersSummary();
            string txRx = BuildAiTxRxSummary();

            full.AppendLine("model=" + model);
            full.AppendLine("ecu=" + ecu);
            full.AppendLine("vin=" + vin);
            full.AppendLine("faults=" + faultsSummary.Replace(Environment.NewLine, "; "));
            full.AppendLine("parameters=" + paramSummary.Replace(Environment.NewLine, "; "));
            full.AppendLine("txrx=" + txRx.Replace("\n", "; ").Replace("\r", string.Empty));
            // The context snapshot goes through JalvalixAiSanitize.ForAiContext with a limit of 12000,
            // the same number BuildAiTxRxSummary uses to cut the raw log.
            full.AppendLine("context=" + JalvalixAiSanitize.ForAiContext(BuildAiContextSnapshot(), 12000).Replace("\n", "; ").Replace("\r", string.Empty));
            return full.ToString();
        }

        /// <summary>
        /// Reads the fault grid by position: column 0 is the number, 1 the description, 2 the
        /// status. Output puts the description first, so cells "1", "Sensor open", "stored" become
        /// "Sensor open | 1 | stored".
        /// </summary>
        private string BuildAiFaultsSummary()
        {
            try
            {
                if (_faultResultsGrid == null)
                {
                    return string.Empty;
                }

                List<string> lines = new List<string>();
                foreach (DataGridViewRow row in _faultResultsGrid.Rows)
                {
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }

                    string noVal = Convert.ToString(row.Cells.Count > 0 ? row.Cells[0].Value : null);
                    string description = Convert.ToString(row.Cells.Count > 1 ? row.Cells[1].Value : null);
                    string status = Convert.ToString(row.Cells.Count > 2 ? row.Cells[2].Value : null);
                    // A row is dropped only when both description and status are blank. A row with
                    // just a number and a status is still written. Values here are not trimmed.
                    if (string.IsNullOrWhiteSpace(description) && string.IsNullOrWhiteSpace(status))
                    {
                        continue;
                    }

                    lines.Add((description ?? "—") + " | " + noVal + " | " + status);
                }

                return string.Join(Environment.NewLine, lines.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Takes at most the first four cells of each parameter row and drops blank ones, so the
        /// columns can shift. For example, a row whose second cell is empty becomes "Speed | 42 |
        /// ok" rather than keeping an empty slot. Unlike BuildAiGridRowsSummary, there is no row
        /// limit.
        /// </summary>
        private string BuildAiParametersSummary()
        {
            try
            {
                if (_paramGrid == null)
                {
                    return string.Empty;
                }

                List<string> lines = new List<string>();
                foreach (DataGridViewRow row in _paramGrid.Rows)
                {
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }

                    List<string> parts = new List<string>();
                    for (int i = 0; i < row.Cells.Count && i < 4; i++)
                    {
                        string val = Convert.ToString(row.Cells[i].Value);
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            parts.Add(val.Trim());
                        }
                    }

                    if (parts.Count > 0)
                    {
                        lines.Add(string.Join(" | ", parts.ToArray()));
                    }
                }

                return string.Join(Environment.NewLine, lines.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        private string BuildAiTxRxSummary()
        {
            try
            {
                // An empty or whitespace-only log gives an empty summary rather than a blank line
                // of text.
                if (_rawLog == null || string.IsNullOrWhiteSpace(_rawLog.Text))
                {
                    return string.Empty;
                }

                string raw = _rawLog.Text;
                // Keeps only the newest 12000 characters. A 15000-character log is cut with
                // Substring(3000), which can start in the middle of a line.
                if (raw.Length > 12000)
                {
                    raw = raw.Substring(raw.Length - 12000);
                }

                return raw;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns the control's Name, or its runtime type name when Name is blank, and an empty
        /// string for null.
        /// </summary>
        private static string JalvalixAiControlName(Control c)
        {
            if (c == null)
            {
                return "";
            }

            if (!string.IsNullOrWhiteSpace(c.Name))
            {
                return c.Name;
            }

            return c.GetType().Name;
        }

        /// <summary>
        /// Walks the control tree lazily in depth-first pre-order. Each control is yielded before
        /// its children, and the root itself is never yielded. Because it is an iterator, the tree
        /// is read as the caller enumerates it.
        /// </summary>
        private static IEnumerable<Control> JalvalixAiAllControls(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control child in JalvalixAiAllControls(c))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Gives a short "rows=N; selected=a | b" line. Rows.Count includes the new-row placeholder
        /// when the grid allows adding rows. A null grid throws inside the try and comes back as an
        /// empty string.
        /// </summary>
        private static string JalvalixAiGridSnapshot(DataGridView grid)
        {
            try
            {
                List<string> parts = new List<string>();
                parts.Add("rows=" + grid.Rows.Count);
                if (grid.CurrentRow != null)
                {
                    List<string> sel = new List<string>();
                    foreach (DataGridViewCell cell in grid.CurrentRow.Cells)
                    {
                        string v = Convert.ToString(cell.Value);
                        if (!string.IsNullOrWhiteSpace(v))
                        {
                            sel.Add(v.Trim());
                        }
                    }

                    parts.Add("selected=" + string.Join(" | ", sel.ToArray()));
                }

                return string.Join("; ", parts.ToArray());
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The order of checks matters. The demo gate runs first, then the safety block list, which
        /// also logs the blocked command. Only after both does the verb dispatch run, so no action
        /// helper is reached for a refused command. Both checks look at the whole trimmed command,
        /// while dispatch uses the verb and argument split out by JalvalixAiCommands.
        /// </summary>
        private string ExecuteAiAllowedCommand(string command)
        {
            string raw = (command ?? string.Empty).Trim();
            string verb = JalvalixAiCommands.BaseToken(raw);
            string arg = JalvalixAiCommands.Argument(raw);
            if (!DemoAllowsAiCommand(raw))
            {
                return "DEMO: only Connect, Disconnect, VIN Detect, Select Model/ECU, Read Faults and local/offline AI fault explanation are available.";
            }

            string block;
            if (JalvalixAiCommands.IsBlocked(raw, out block))
            {
                JalvalixAiAppendLog("AI ALLOW blocked: " + block + " | " + raw);
                return "Blocked by safety policy: " + block;
            }
            // Report and explanation verbs pass both checks but do nothing here. They return a
            // fixed message because the AI panel carries them out.
            if (verb == "COLLECT_REPORT" || verb == "SEND_REPORT_TO_AI" || verb == "UPLOAD_REPORT" || verb == "UPLOAD_AI_REPORT")
            {
                return "Handled by AI panel.";
            }

            if (verb == "EXPLAIN_FAULT" || verb == "EXPLAIN_PARAMETERS" || verb == "GENERATE_CUSTOMER_REPORT")
            {
                return "Handled by AI panel.";
            }

            // Verbs are compared with ==, which is an ordinal, case-sensitive match against
            // whatever BaseToken returns. A verb with no match falls through to the "Unsupported
            // AI command" reply at the end.
            if (verb == "NAVIGATE_HOME")
            {
                return JalvalixAiNavigate("faults");
            }

            if (verb == "NAVIGATE_FAULTS")
            {
                return JalvalixAiNavigate("faults");
            }

            if (verb == "NAVIGATE_PARAMETERS")
            {
                return JalvalixAiNavigate("params");
            }

            // First moves to the parameters view, then throws away that navigation message and
            // reports the result of clicking a live-data start button.
            if (verb == "NAVIGATE_LIVE_DATA")
            {
                JalvalixAiNavigate("params");
                return JalvalixAiClickByTexts("Start Live Data", "Live Data", "Start Live Read");
            }

            if (verb == "NAVIGATE_ACTIONS")
            {
                return JalvalixAiNavigate("actuators");
            }

            if (verb == "NAVIGATE_CODING")
            {
                return JalvalixAiNavigate("programming");
            }

            if (verb == "NAVIGATE_PROCEDURE")
            {
                return JalvalixAiNavigate("procedures");
            }

            if (verb == "SELECT_BRAND")
            {
                return JalvalixAiSelectBrand(arg);
            }

            if (verb == "SELECT_MODEL")
            {
                return JalvalixAiSelectModel(arg);
            }

            if (verb == "SELECT_ECU")
            {
                return JalvalixAiSelectEcu(arg);
            }

            if (verb == "VIN_DETECT")
            {
                return JalvalixAiRunVinDetect();
            }

            if (verb == "DISCONNECT_ECU")
            {
                return JalvalixAiClickByTexts("Disconnect", "Disconnect ECU", "Close ECU");
            }

            if (verb == "CONNECT_ECU")
            {
                return JalvalixAiClickByTexts("Connect ECU", "Connect");
            }

            if (verb == "READ_FAULTS")
            {
                return JalvalixAiClickByTexts("Read Faults", "Faults");
            }

            // The faults view is shown before clearing so the clear acts on the visible selection.
            // The reply is fixed and does not report whether the clear worked.
            if (verb == "CLEAR_FAULTS" || verb == "CLEAR_RESULTS")
            {
                ShowMiddleView("faults");
                ClearFaultCodesForCurrentSelection();
                return "Clear faults requested for current selection.";
            }

            if (verb == "READ_PARAMETERS")
            {
                return JalvalixAiClickByTexts("Read Parameters", "Parameters");
            }

            if (verb == "START_LIVE_DATA")
            {
                return JalvalixAiClickByTexts("Start Live Data", "Live Data", "Start Live Read");
            }

            if (verb == "STOP_LIVE_DATA")
            {
                return JalvalixAiStopLiveData();
            }

            if (verb == "OPEN_FAULT_GUIDE")
            {
                return JalvalixAiClickByTexts("Fault Finding", "Help", "Fault Guide");
            }

            if (verb == "OPEN_ACTUATORS")
            {
                return JalvalixAiClickByTexts("Actuators", "Actions");
            }

            if (verb == "OPEN_CYCLES")
            {
                return JalvalixAiClickByTexts("Cycles", "Actions");
            }

            if (verb == "OPEN_CODING")
            {
                return JalvalixAiClickByTexts("Coding");
            }

            if (verb == "OPEN_PROCEDURE")
            {
                return JalvalixAiClickByTexts("Procedure");
            }

            if (verb == "RUN_SELECTED_ACTUATOR")
            {
                return JalvalixAiRunSelectedActuator(string.Empty);
            }

            if (verb == "RUN_SELECTED_CYCLE")
            {
                return JalvalixAiRunSelectedCycle(string.Empty);
            }

            // Coding and procedure rows are run by sending ENTER to their grid, so the grid's own
            // key handling decides what happens to the selected row.
            if (verb == "RUN_SELECTED_CODING")
            {
                return JalvalixAiEnterNamedGrid("coding", _programmingGrid);
            }

            if (verb == "RUN_SELECTED_PROCEDURE")
            {
                return JalvalixAiEnterNamedGrid("procedure", _procedureGrid);
            }

            if (verb == "ACTUATOR_ACTIVATE")
            {
                return JalvalixAiRunSelectedActuator(arg);
            }

            if (verb == "ACTUATOR_DEACTIVATE")
            {
                return JalvalixAiDeactivateActuator(arg);
            }

            if (verb == "ACTUATOR_READ_STATUS")
            {
                return JalvalixAiReadActuatorStatus(arg);
            }

            if (verb == "CYCLE_START")
            {
                return JalvalixAiRunSelectedCycle(arg);
            }

            if (verb == "CYCLE_STOP")
            {
                return JalvalixAiStopCycle(arg);
            }

            if (verb == "CYCLE_STEP")
            {
                return JalvalixAiCycleStep(arg);
            }

            if (verb == "ROUTINE_RUN")
            {
                return JalvalixAiRunRoutine(arg);
            }

            // These aliases share the actuator helpers, so ACTIVATE_OUTPUT and ACTUATOR_ACTIVATE
            // behave the same way.
            if (verb == "ACTIVATE_OUTPUT" || verb == "ACTIVATE_SELECTED_OUTPUT")
            {
                return JalvalixAiRunSelectedActuator(arg);
            }

            if (verb == "DEACTIVATE_OUTPUT" || verb == "DEACTIVATE_SELECTED_OUTPUT")
            {
                return JalvalixAiDeactivateActuator(arg);
            }

            if (verb == "MERCEDES_SCN_BACKUP")
            {
                return JalvalixAiRunMercedesScn("backup");
            }

            if (verb == "MERCEDES_SCN_RESTORE")
            {
                return JalvalixAiRunMercedesScn("restore");
            }

            if (verb == "MERCEDES_SCN_WRITE")
            {
                return JalvalixAiRunMercedesScn("write");
            }

            if (verb == "SW_FINDER_OPEN")
            {
                return JalvalixAiOpenSwFinder();
            }

            if (verb == "SW_FINDER_SEARCH")
            {
                return JalvalixAiSwFinderSearch(arg);
            }

            if (verb == "SW_FINDER_DOWNLOAD")
            {
                return JalvalixAiSwFinderDownload(arg);
            }

            if (verb == "SAVE_REPORT")
            {
                return JalvalixAiClickByTexts("Save Report", "Export Backup");
            }

            return "Unsupported AI command: " + raw;
        }

        /// <summary>
        /// Shows the middle view, then clicks the matching tab-like button so the view's sub-panel
        /// is also chosen. The click results are ignored. Both "procedures" and "procedure" select
        /// the Procedure button. Any exception comes back as a "Navigation failed" reply instead of
        /// being thrown.
        /// </summary>
        private string JalvalixAiNavigate(string view)
        {
            try
            {
                ShowMiddleView(view);
                if (string.Equals(view, "actuators", StringComparison.OrdinalIgnoreCase))
                {
                    JalvalixAiClickByTexts("Actions");
                }
                else if (string.Equals(view, "programming", StringComparison.OrdinalIgnoreCase))
                {
                    JalvalixAiClickByTexts("Coding");
                }
                else if (string.Equals(view, "procedures", StringComparison.OrdinalIgnoreCase) || string.Equals(view, "procedure", StringComparison.OrdinalIgnoreCase))
                {
                    JalvalixAiClickByTexts("Procedure");
                }

                return "Navigated to " + view + ".";
            }
            catch (Exception ex)
            {
                return "Navigation failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Matching runs both ways and ignores case: an item matches if it contains the argument or
        /// the argument contains it. So "Mercedes-Benz" would pick an item "Mercedes". The first
        /// matching index in list order wins. Setting SelectedIndex raises the combo's usual
        /// selection-change handling.
        /// </summary>
        private string JalvalixAiSelectBrand(string name)
        {
            if (_brandCombo == null || _brandCombo.Items.Count == 0)
            {
                return "Brand selector not available in this build.";
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return "SELECT_BRAND requires a brand name argument.";
            }

            for (int i = 0; i < _brandCombo.Items.Count; i++)
            {
                string item = Convert.ToString(_brandCombo.Items[i]);
                if (item.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _brandCombo.SelectedIndex = i;
                    return "Selected brand: " + item;
                }
            }

            return "Brand not found: " + name;
        }

        /// <summary>
        /// Labels come from DisplayModelName for VehicleItem entries and from the item's string
        /// form otherwise, and they are matched the same two-way, first-wins way as brands.
        /// </summary>
        private string JalvalixAiSelectModel(string name)
        {
            if (_modelCombo == null || _modelCombo.Items.Count == 0)
            {
                return "Model selector not available.";
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return "SELECT_MODEL requires a model name argument.";
            }

            for (int i = 0; i < _modelCombo.Items.Count; i++)
            {
                VehicleItem vi = _modelCombo.Items[i] as VehicleItem;
                string label = vi != null ? DisplayModelName(vi) : Convert.ToString(_modelCombo.Items[i]);
                if (label.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _modelCombo.SelectedIndex = i;
                    return "Selected model: " + label;
                }
            }

            return "Model not found: " + name;
        }

        /// <summary>
        /// Uses the same two-way, first-wins matching as brand and model. Labels for EcuCatalogItem
        /// entries come from DisplayEcuName.
        /// </summary>
        private string JalvalixAiSelectEcu(string name)
        {
            if (_ecuCombo == null || _ecuCombo.Items.Count == 0)
            {
                return "ECU selector not available.";
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                return "SELECT_ECU requires an ECU name argument.";
            }

            for (int i = 0; i < _ecuCombo.Items.Count; i++)
            {
                EcuCatalogItem e = _ecuCombo.Items[i] as EcuCatalogItem;
                string label = e != null ? DisplayEcuName(e) : Convert.ToString(_ecuCombo.Items[i]);
                if (label.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(label, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _ecuCombo.SelectedIndex = i;
                    return "Selected ECU: " + label;
                }
            }

            return "ECU not found: " + name;
        }

        private string JalvalixAiRunVinDetect()
        {
            try
            {
                // The detect option is inserted before the search, so the loop below can find it
                // in the model list.
                InsertVinDetectModelOption();
                if (_modelCombo == null)
                {
                    return "Model selector not available.";
                }

                for (int i = 0; i < _modelCombo.Items.Count; i++)
                {
                    // Selecting the detect entry hands the work to the combo's own selection
                    // handling. HandleVinDetectModelSelection is called directly only when no
                    // entry passes IsDetectOption.
                    if (JalvalixVinDetect.IsDetectOption(_modelCombo.Items[i] as VehicleItem))
                    {
                        _modelCombo.SelectedIndex = i;
                        return "VIN Detect started.";
                    }
                }

                HandleVinDetectModelSelection();
                return "VIN Detect invoked.";
            }
            catch (Exception ex)
            {
                return "VIN Detect failed: " + ex.Message;
            }
        }

        private string JalvalixAiStopLiveData()
        {
            try
            {
                // When the live timer is running, it is stopped here directly. The button caption
                // is set back to its start text so the next press reads as Start. Only when the
                // timer is not running does this fall back to clicking a stop button by caption.
                if (_liveTimer != null && _liveTimer.Enabled)
                {
                    _liveTimer.Stop();
                    if (_liveButton != null)
                    {
                        _liveButton.Text = "▷  Start Live Data";
                    }

                    SetStatus("Live Data stopped.");
                    return "Live data stopped.";
                }

                return JalvalixAiClickByTexts("Stop Live Data", "Stop livedata");
            }
            catch (Exception ex)
            {
                return "Stop live data failed: " + ex.Message;
            }
        }

        private string JalvalixAiRunMercedesScn(string kind)
        {
            // The brand gate comes first, so the Coding action never runs for another brand.
            if (!IsMercedesBrandActive())
            {
                return "Mercedes SCN commands require Mercedes brand selection.";
            }

            try
            {
                // Opens the coding view and loads its rows from the definition, but only after the
                // catalogue connection check passes. Otherwise the grid keeps whatever rows it
                // already had.
                RunMainDiagnosticButtonAction("Coding", delegate()
                {
                    if (!EnsureCatalogueConnectedForMainDiagnostics("Coding")) return;
                    LoadProgrammingCodingRowsFromDefinition();
                    ShowMiddleView("programming");
                });

                // Maps the kind to a caption fragment: "restore" maps to "RESTORE", "write" to the
                // SCN coding label, and anything else, including "backup", to the read/save backup
                // label.
                string needle;
                if (string.Equals(kind, "restore", StringComparison.OrdinalIgnoreCase))
                {
                    needle = "RESTORE";
                }
                else if (string.Equals(kind, "write", StringComparison.OrdinalIgnoreCase))
                {
                    needle = "SCN CODING / SAVE / RESTORE";
                }
                else
                {
                    needle = "READ / SAVE BACKUP";
                }

                if (_programmingGrid == null)
                {
                    return "Coding grid not available.";
                }

                for (int i = 0; i < _programmingGrid.Rows.Count; i++)
                {
                    DataGridViewRow row = _programmingGrid.Rows[i];
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }

                    string name = Convert.ToString(row.Cells.Count > 0 ? row.Cells[0].Value : null);
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        continue;
                    }

                    // The first row in grid order whose column-0 text contains the fragment is
                    // chosen. "RESTORE" also appears inside the write label, so a restore skips
                    // the write row.
                    if (name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                        && !(needle == "RESTORE" && name.IndexOf("SCN CODING / SAVE / RESTORE", StringComparison.OrdinalIgnoreCase) >= 0))
                    {
                        _programmingGrid.CurrentCell = row.Cells[0];
                        RunProgrammingRowClick(i);
                        return "Mercedes SCN procedure staged: " + name;
                    }
                }

                return "Mercedes SCN procedure not found for: " + kind;
            }
            catch (Exception ex)
            {
                return "Mercedes SCN failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Searches the open forms in Application.OpenForms order and clicks the first matching
        /// button. A search of this form is kept as a last step. The reply names the caption of the
        /// button that was actually clicked.
        /// </summary>
        private string JalvalixAiClickByTexts(params string[] texts)
        {
            foreach (Form form in Application.OpenForms)
            {
                Button b = JalvalixAiFindButton(form, texts);
                if (b != null)
                {
                    b.PerformClick();
                    return "Clicked button: " + b.Text;
                }
            }

            Button fallback = JalvalixAiFindButton(this, texts);
            if (fallback != null)
            {
                fallback.PerformClick();
                return "Clicked button: " + fallback.Text;
            }

            return "No matching button found for: " + string.Join(", ", texts);
        }

        /// <summary>
        /// Returns the first button in depth-first control order whose trimmed caption contains any
        /// wanted text, ignoring case. The order of the texts does not set priority, so control
        /// order decides the result. For example, the texts "Read Faults" and "Faults" can both be
        /// satisfied by one "Read Faults" button.
        /// </summary>
        private static Button JalvalixAiFindButton(Control root, params string[] texts)
        {
            foreach (Control c in JalvalixAiAllControls(root))
            {
                Button b = c as Button;
                if (b == null)
                {
                    continue;
                }

                string t = (b.Text ?? string.Empty).Trim();
                foreach (string want in texts)
                {
                    if (string.Equals(t, want, StringComparison.OrdinalIgnoreCase) || t.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return b;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// With no preferred grid, only a grid that already has keyboard focus can receive the
        /// ENTER.
        /// </summary>
        private string JalvalixAiEnterCurrentGrid(string hint)
        {
            return JalvalixAiEnterNamedGrid(hint, null);
        }

        private string JalvalixAiEnterNamedGrid(string hint, DataGridView preferred)
        {
            try
            {
                // The preferred grid is focused before the key is sent because SendKeys goes to
                // whichever control has focus. SendWait blocks until the key message has been
                // processed.
                if (preferred != null && preferred.Visible && preferred.CurrentRow != null)
                {
                    preferred.Focus();
                    SendKeys.SendWait("{ENTER}");
                    return "Sent ENTER to " + hint + " grid selection.";
                }

                foreach (Control c in JalvalixAiAllControls(this))
                {
                    DataGridView grid = c as DataGridView;
                    // A grid in the fallback path must be visible, have a current row and already
                    // be focused. Otherwise the user is asked to select a row and press ALLOW
                    // again.
                    if (grid != null && grid.Visible && grid.CurrentRow != null && grid.Focused)
                    {
                        SendKeys.SendWait("{ENTER}");
                        return "Sent ENTER to focused grid for " + hint + ".";
                    }
                }

                return "Select the desired " + hint + " row first, then press ALLOW again.";
            }
            catch (Exception ex)
            {
                return "Grid action failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Loads the actuator rows, then finds a row by name or uses the current selection. It
        /// moves CurrentCell to that row before calling RunActuatorRowClick, so the grid shows the
        /// row being run.
        /// </summary>
        private string JalvalixAiRunSelectedActuator(string name)
        {
            try
            {
                RunMainDiagnosticButtonAction("Actions", delegate()
                {
                    if (!EnsureCatalogueConnectedForMainDiagnostics("Actions")) return;
                    LoadActuatorRowsFromDefinition();
                    ShowMiddleView("actuators");
                });

                int row = JalvalixAiFindActuatorRow(name);
                if (row < 0)
                {
                    // An empty name means the current row was needed but was missing. A non-empty
                    // name means the search failed, and in that case there is no fallback to the
                    // current row.
                    return string.IsNullOrWhiteSpace(name) ? "Select an actuator row first, then press ALLOW again." : "Actuator not found in grid: " + name;
                }

                if (_actuatorGrid != null && row < _actuatorGrid.Rows.Count)
                {
                    _actuatorGrid.CurrentCell = _actuatorGrid.Rows[row].Cells[0];
                }

                RunActuatorRowClick(row);
                return "Actuator run staged: " + Convert.ToString(_actuatorGrid.Rows[row].Cells[0].Value);
            }
            catch (Exception ex)
            {
                return "Actuator run failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Calls JalvalixAiRunSelectedActuator for the named or selected row first and ignores its
        /// reply. It then returns the result of clicking the first Deactivate, OFF or Stop button
        /// found.
        /// </summary>
        private string JalvalixAiDeactivateActuator(string name)
        {
            try
            {
                JalvalixAiRunSelectedActuator(name);
                return JalvalixAiClickByTexts("Deactivate", "OFF", "Stop");
            }
            catch (Exception ex)
            {
                return "Actuator deactivate failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Only reads the grid: it shows column 0 as the name, column 2 as the result and column 1
        /// as helper text. It does not call any row-click handler. For example, "Actuator status —
        /// Fan: ON | 12 V".
        /// </summary>
        private string JalvalixAiReadActuatorStatus(string name)
        {
            try
            {
                RunMainDiagnosticButtonAction("Actions", delegate()
                {
                    if (!EnsureCatalogueConnectedForMainDiagnostics("Actions")) return;
                    LoadActuatorRowsFromDefinition();
                    ShowMiddleView("actuators");
                });

                int row = JalvalixAiFindActuatorRow(name);
                // Unlike the run path, a name that is given but not found still falls back to the
                // current row.
                if (row < 0 && _actuatorGrid != null && _actuatorGrid.CurrentRow != null)
                {
                    row = _actuatorGrid.CurrentRow.Index;
                }

                if (row < 0 || _actuatorGrid == null || row >= _actuatorGrid.Rows.Count)
                {
                    return "No actuator selected for status read.";
                }

                DataGridViewRow r = _actuatorGrid.Rows[row];
                string displayName = Convert.ToString(r.Cells.Count > 0 ? r.Cells[0].Value : null);
                string result = Convert.ToString(r.Cells.Count > 2 ? r.Cells[2].Value : null);
                string helper = Convert.ToString(r.Cells.Count > 1 ? r.Cells[1].Value : null);
                return "Actuator status — " + displayName + ": " + (string.IsNullOrWhiteSpace(result) ? "(no status)" : result) + (string.IsNullOrWhiteSpace(helper) ? string.Empty : " | " + helper);
            }
            catch (Exception ex)
            {
                return "Actuator status read failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Follows the same path as the actuator run, but loads cycle rows and uses the cycle grid.
        /// It also shows the "actuators" view.
        /// </summary>
        private string JalvalixAiRunSelectedCycle(string name)
        {
            try
            {
                RunMainDiagnosticButtonAction("Actions", delegate()
                {
                    if (!EnsureCatalogueConnectedForMainDiagnostics("Actions")) return;
                    LoadCycleRowsFromDefinition();
                    ShowMiddleView("actuators");
                });

                int row = JalvalixAiFindCycleRow(name);
                if (row < 0)
                {
                    return string.IsNullOrWhiteSpace(name) ? "Select a cycle row first, then press ALLOW again." : "Cycle not found in grid: " + name;
                }

                if (_cycleGrid != null && row < _cycleGrid.Rows.Count)
                {
                    _cycleGrid.CurrentCell = _cycleGrid.Rows[row].Cells[0];
                }

                RunCycleRowClick(row);
                return "Cycle run staged: " + Convert.ToString(_cycleGrid.Rows[row].Cells[0].Value);
            }
            catch (Exception ex)
            {
                return "Cycle run failed: " + ex.Message;
            }
        }

        /// <summary>
        /// The name is not used. This clicks the first button in control order whose caption
        /// contains any of the stop-like words.
        /// </summary>
        private string JalvalixAiStopCycle(string name)
        {
            return JalvalixAiClickByTexts("Stop", "Abort", "Cancel", "Deactivate", "OFF");
        }

        /// <summary>
        /// The name is not used. This clicks the first button whose caption contains Next,
        /// Continue, Step or OK.
        /// </summary>
        private string JalvalixAiCycleStep(string name)
        {
            return JalvalixAiClickByTexts("Next", "Continue", "Step", "OK");
        }

        /// <summary>
        /// Loads the procedure rows, then matches the name two ways against column 0 of the
        /// procedure grid, then selects and runs that procedure row. With no name, or
        /// no match, it falls back to sending ENTER to the procedure grid's current row.
        /// </summary>
        private string JalvalixAiRunRoutine(string name)
        {
            try
            {
                ShowMiddleView("procedures");
                LoadGuidedProcedureRowsFromDefinition();
                if (!string.IsNullOrWhiteSpace(name) && _procedureGrid != null)
                {
                    for (int i = 0; i < _procedureGrid.Rows.Count; i++)
                    {
                        string item = Convert.ToString(_procedureGrid.Rows[i].Cells.Count > 0 ? _procedureGrid.Rows[i].Cells[0].Value : null);
                        if (!string.IsNullOrWhiteSpace(item) && (item.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0))
                        {
                            _procedureGrid.CurrentCell = _procedureGrid.Rows[i].Cells[0];
                            SelectGuidedProcedureRow(i);
                            StartSelectedGuidedProcedure();
                            return "Routine staged: " + item;
                        }
                    }
                }

                return JalvalixAiEnterNamedGrid("procedure", _procedureGrid);
            }
            catch (Exception ex)
            {
                return "Routine run failed: " + ex.Message;
            }
        }

        /// <summary>
        /// A non-empty name searches column 0 two ways and returns -1 on a miss, without trying the
        /// current row. An empty name returns the current row's index, unless that row is the
        /// new-row placeholder.
        /// </summary>
        private int JalvalixAiFindActuatorRow(string name)
        {
            if (_actuatorGrid == null)
            {
                return -1;
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                for (int i = 0; i < _actuatorGrid.Rows.Count; i++)
                {
                    string item = Convert.ToString(_actuatorGrid.Rows[i].Cells.Count > 0 ? _actuatorGrid.Rows[i].Cells[0].Value : null);
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        if (item.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return i;
                        }
                    }
                }

                return -1;
            }

            if (_actuatorGrid.CurrentRow != null && !_actuatorGrid.CurrentRow.IsNewRow)
            {
                return _actuatorGrid.CurrentRow.Index;
            }

            return -1;
        }

        /// <summary>
        /// Uses the same rules as JalvalixAiFindActuatorRow, applied to the cycle grid.
        /// </summary>
        private int JalvalixAiFindCycleRow(string name)
        {
            if (_cycleGrid == null)
            {
                return -1;
            }

            if (!string.IsNullOrWhiteSpace(name))
            {
                for (int i = 0; i < _cycleGrid.Rows.Count; i++)
                {
                    string item = Convert.ToString(_cycleGrid.Rows[i].Cells.Count > 0 ? _cycleGrid.Rows[i].Cells[0].Value : null);
                    if (!string.IsNullOrWhiteSpace(item))
                    {
                        if (item.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return i;
                        }
                    }
                }

                return -1;
            }

            if (_cycleGrid.CurrentRow != null && !_cycleGrid.CurrentRow.IsNewRow)
            {
                return _cycleGrid.CurrentRow.Index;
            }

            return -1;
        }

        private void OpenSwFinderDialog()
        {
            try
            {
                // The dialog gets the window title, the default-query builder and the log callback
                // as delegates, so it can build the query when it needs one. It is shown modally
                // and disposed by the using block. Any failure is logged and also shown in a
                // message box.
                using (JalvalixSwFinderDialog dlg = new JalvalixSwFinderDialog(Text, BuildSwFinderDefaultQuery, JalvalixAiAppendLog))
                {
                    dlg.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                AppendLog("SW Finder failed: " + ex.Message);
                MessageBox.Show(this, "SW Finder failed: " + ex.Message, "SW Finder", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Uses the same model and ECU fallbacks as the full AI data pack, plus the VIN and the
        /// info and parameter lines, to build the suggested query.
        /// </summary>
        private string BuildSwFinderDefaultQuery()
        {
            string ecu = ReleaseUiText(_currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : Convert.ToString(_ecuCombo != null ? _ecuCombo.Text : string.Empty));
            string model = ReleaseUiText(_currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo != null ? _modelCombo.Text : string.Empty));
            string vin = CurrentVinOrEmpty();
            return JalvalixSwFinder.BuildSuggestedQuery(ecu, model, vin, CollectSwFinderInfoLines(), CollectSwFinderParameterLines());
        }

        /// <summary>
        /// Because this is an iterator, the info grid is read only when the result is enumerated,
        /// not when the method is called. Lines are gathered into a list inside the try, because C#
        /// does not allow yield return inside a try block that has a catch. Yield break is allowed
        /// there.
        /// </summary>
        private IEnumerable<string> CollectSwFinderInfoLines()
        {
            List<string> lines = new List<string>();
            try
            {
                if (_infoGrid == null)
                {
                    yield break;
                }

                foreach (DataGridViewRow row in _infoGrid.Rows)
                {
                    // Rows need at least two cells and are written as label=value. Rows with a
                    // blank value are skipped, and the values are not trimmed.
                    if (row == null || row.IsNewRow || row.Cells.Count < 2)
                    {
                        continue;
                    }

                    string label = Convert.ToString(row.Cells[0].Value);
                    string value = Convert.ToString(row.Cells[1].Value);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        lines.Add((label ?? string.Empty) + "=" + value);
                    }
                }
            }
            catch
            {
            }

            // After an exception, whatever lines were collected before it are still yielded.
            foreach (string l in lines)
            {
                yield return l;
            }
        }

        /// <summary>
        /// Collects the rows eagerly into a list. It keeps only the first three cells of each
        /// parameter row, one fewer than BuildAiParametersSummary, and returns any partial list if
        /// reading throws.
        /// </summary>
        private IEnumerable<string> CollectSwFinderParameterLines()
        {
            List<string> lines = new List<string>();
            try
            {
                if (_paramGrid == null)
                {
                    return lines;
                }

                foreach (DataGridViewRow row in _paramGrid.Rows)
                {
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }

                    List<string> parts = new List<string>();
                    for (int i = 0; i < row.Cells.Count && i < 3; i++)
                    {
                        string val = Convert.ToString(row.Cells[i].Value);
                        if (!string.IsNullOrWhiteSpace(val))
                        {
                            parts.Add(val.Trim());
                        }
                    }

                    if (parts.Count > 0)
                    {
                        lines.Add(string.Join(" | ", parts.ToArray()));
                    }
                }
            }
            catch
            {
            }

            return lines;
        }
    }
}
