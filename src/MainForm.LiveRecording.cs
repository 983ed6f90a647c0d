/*
 * Opens modal windows that show chosen parameter-grid rows as live readings, and saves or replays
 * a recording of live samples. The view windows refill their status grid from the parameter rows
 * on a one-second UI timer. The combined window also repaints its graph on each tick, and each
 * repaint rebuilds the plotted points from the same rows. Saving writes the in-memory recording to
 * a seven-column CSV with a header, and playback reads that layout back through
 * ReadLiveRecordingCsv and SplitCsvLine before filling a summary grid, a per-parameter graph and a
 * sample grid. Every window is modal, so its controls and timer are disposed only after ShowDialog
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Shows graphRows as a multi-line graph above a status grid for statusRows, and both
        /// refresh every second while the dialog is open. It returns without a window when there is
        /// no parameter grid, and any exception is logged rather than shown.
        /// </summary>
        private void OpenCombinedParameterWindow(List<int> graphRows, List<int> statusRows)
        {
            try
            {
                if (_paramGrid == null) return;
                BuildLiveGraphPointsForRows(graphRows);

                using (Form frm = new Form())
                using (Font titleFont = new Font(Font.FontFamily, Font.Size + 1, FontStyle.Bold))
                using (Label lbl = new Label { Text = "Selected live parameters", Dock = DockStyle.Fill, Font = titleFont, TextAlign = ContentAlignment.MiddleLeft })
                using (SplitContainer split = new SplitContainer())
                using (Panel graphPanel = new Panel())
                using (DataGridView statusGrid = MakeGrid("Parameter", "Current", "Unit", "Min", "Max", "Address"))
                using (Button ok = new Button { Text = TextOperatorOk(), Width = 110, Height = 30, Anchor = AnchorStyles.Right, DialogResult = DialogResult.OK })
                using (Timer refreshTimer = new Timer { Interval = 1000 })
                {
                    frm.Text = "Selected Parameters - Graph / View";
                    frm.StartPosition = FormStartPosition.CenterScreen;
                    frm.FormBorderStyle = FormBorderStyle.Sizable;
                    frm.MinimizeBox = false;
                    frm.MaximizeBox = true;
                    frm.ClientSize = new Size(940, 620);
                    frm.BackColor = Dm(Color.White, DarkBase);
                    // Theme errors are swallowed so the window still opens in the default colours.
                    if (_darkModeEnabled) try { ApplyDarkTheme(frm); } catch { }

                    // Three rows: a 34-pixel title, the split view taking all remaining height,
                    // and a 42-pixel button strip.
                    TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(12) };
                    panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34)); panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                    frm.Controls.Add(panel); panel.Controls.Add(lbl, 0, 0);

                    split.Dock = DockStyle.Fill;
                    // Horizontal orientation stacks the two panels, so the graph sits above the
                    // status grid, and each panel keeps its stated minimum height when the
                    // splitter is dragged.
                    split.Orientation = Orientation.Horizontal;
                    frm.Load += (a, b) =>
                    {
                        split.SplitterDistance = 340;
                        split.Panel1MinSize = 150;
                        split.Panel2MinSize = 100;
                    };
                    panel.Controls.Add(split, 0, 1);

                    graphPanel.Dock = DockStyle.Fill;
                    graphPanel.BackColor = Color.White;
                    graphPanel.BorderStyle = BorderStyle.FixedSingle;
                    graphPanel.Paint += (sender, e) =>
                    {
                        // Points are rebuilt on every paint, so each timer-driven Invalidate plots
                        // the latest samples; with none, a message is drawn on a cleared
                        // background instead of an empty graph.
                        List<LiveRecordPoint> pts = BuildLiveGraphPointsForRows(graphRows);
                        if (pts.Count == 0)
                        {
                            e.Graphics.Clear(Color.White);
                            using (SolidBrush brush = new SolidBrush(Color.Black))
                                e.Graphics.DrawString("No numeric live data samples are available for the selected graph rows.", Font, brush, new PointF(12, 12));
                            return;
                        }
                        DrawLiveRecordingMultiGraph(e.Graphics, graphPanel.ClientRectangle, pts);
                    };
                    split.Panel1.Controls.Add(graphPanel);

                    statusGrid.Dock = DockStyle.Fill;
                    statusGrid.ReadOnly = true;
                    statusGrid.AllowUserToAddRows = false;
                    statusGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    statusGrid.Columns[0].MinimumWidth = 420;
                    statusGrid.Columns[1].Width = 120;
                    statusGrid.Columns[2].Width = 90;
                    statusGrid.Columns[3].Width = 90;
                    statusGrid.Columns[4].Width = 90;
                    statusGrid.Columns[5].Width = 130;
                    PopulateParameterStatusGrid(statusGrid, statusRows);
                    split.Panel2.Controls.Add(statusGrid);

                    // The Windows Forms timer ticks on the UI thread, so the handler can refill
                    // the grid and request a repaint directly.
                    refreshTimer.Tick += (a, b) =>
                    {
                        PopulateParameterStatusGrid(statusGrid, statusRows);
                        graphPanel.Invalidate();
                    };
                    // Stopping on close keeps a pending tick from touching the grid and panel
                    // after the using blocks dispose them once ShowDialog returns.
                    frm.FormClosed += (a, b) => { try { refreshTimer.Stop(); } catch { } };
                    refreshTimer.Start();

                    // Right-to-left flow places the first added button at the right edge.
                    FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                    buttons.Controls.Add(ok);
                    panel.Controls.Add(buttons, 0, 2);
                    frm.AcceptButton = ok;
                    // Blocks until the window closes; OK closes it through its DialogResult, and
                    // Enter triggers it as the accept button.
                    frm.ShowDialog();
                }
            }
            catch (Exception ex) { AppendLog("Combined parameter view error: " + ex.Message); }
        }
        /// <summary>
        /// Shows the distinct viewable rows in a status grid refreshed every second, with a button
        /// that opens the live graph for the graphable subset. It returns without a window when the
        /// list is null or empty or filters down to nothing; for example, indexes [4, 4, 9] where
        /// row 9 is not viewable leave just [4].
        /// </summary>
        private void OpenParameterViewWindow(List<int> rowIndexes)
        {
            try
            {
                if (_paramGrid == null || rowIndexes == null || rowIndexes.Count == 0) return;
                // Distinct runs before the filter, so a row passed twice is listed once.
                var rows = System.Linq.Enumerable.Where(System.Linq.Enumerable.Distinct(rowIndexes), IsParameterRowViewable).ToList();
                if (rows.Count == 0) return;

                List<int> graphRows = System.Linq.Enumerable.Where(rows, IsParameterRowGraphable).ToList();

                // The title shows a count only for several rows, e.g. "Selected parameters: 3".
                using (Form frm = new Form())
                using (Font titleFont = new Font(Font.FontFamily, Font.Size + 1, FontStyle.Bold))
                using (Label lbl = new Label { Text = rows.Count == 1 ? "Selected parameter" : "Selected parameters: " + rows.Count.ToString(), Dock = DockStyle.Fill, Font = titleFont, TextAlign = ContentAlignment.MiddleLeft })
                using (DataGridView statusGrid = MakeGrid("Parameter", "Current", "Unit", "Min", "Max", "Address"))
                using (Button graph = new Button { Text = TextGraphButton() + " Selected", Width = 140, Height = 30, Enabled = graphRows.Count > 0 })
                using (Button ok = new Button { Text = TextOperatorOk(), Width = 110, Height = 30, Anchor = AnchorStyles.Right, DialogResult = DialogResult.OK })
                using (Timer refreshTimer = new Timer { Interval = 1000 })
                {
                    frm.Text = "Selected Parameters - " + TextViewParameterButton();
                    frm.StartPosition = FormStartPosition.CenterScreen;
                    frm.FormBorderStyle = FormBorderStyle.Sizable;
                    frm.MinimizeBox = false;
                    frm.MaximizeBox = true;
                    frm.ClientSize = new Size(1040, 470);
                    frm.BackColor = Dm(Color.White, DarkBase);
                    if (_darkModeEnabled) try { ApplyDarkTheme(frm); } catch { }

                    TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(12) };
                    panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                    panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                    frm.Controls.Add(panel);
                    panel.Controls.Add(lbl, 0, 0);

                    statusGrid.Dock = DockStyle.Fill;
                    statusGrid.ReadOnly = true;
                    statusGrid.AllowUserToAddRows = false;
                    statusGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    statusGrid.Columns[0].MinimumWidth = 420;
                    statusGrid.Columns[1].Width = 120;
                    statusGrid.Columns[2].Width = 90;
                    statusGrid.Columns[3].Width = 90;
                    statusGrid.Columns[4].Width = 90;
                    statusGrid.Columns[5].Width = 130;
                    PopulateParameterStatusGrid(statusGrid, rows);
                    panel.Controls.Add(statusGrid, 0, 1);

                    // Each refresh uses the filtered list, so the grid keeps showing exactly the
                    // rows listed when the window opened.
                    refreshTimer.Tick += (a, b) => PopulateParameterStatusGrid(statusGrid, rows);
                    frm.FormClosed += (a, b) => { try { refreshTimer.Stop(); } catch { } };
                    refreshTimer.Start();

                    graph.Click += (a, b) => { if (graphRows.Count > 0) OpenLiveParameterGraphForRows(graphRows); };

                    FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                    buttons.Controls.Add(ok);
                    // Added after OK in the right-to-left flow, so it appears to the left of OK.
                    buttons.Controls.Add(graph);
                    panel.Controls.Add(buttons, 0, 2);

                    frm.AcceptButton = ok;
                    frm.ShowDialog();
                }
            }
            catch (Exception ex) { AppendLog("Parameter view error: " + ex.Message); }
        }
        /// <summary>
        /// Bounds-checks the clicked row, then opens the view window for the rows that
        /// CheckedViewParameterRowIndexes returns. A key built from that row list, such as "PV:3-7"
        /// for rows 3 and 7, goes to SuppressDuplicateFunctionClick, and no window opens when that
        /// call returns true.
        /// </summary>
        private void OpenLiveParameterViewForRow(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count) return;
                var rows = CheckedViewParameterRowIndexes(rowIndex);
                if (rows == null || rows.Count == 0) return;
                // The "PV:" prefix keeps view keys apart from the "PG:" graph keys built for the
                // same rows.
                string dedupeKey = "PV:" + string.Join("-", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(rows, x => x.ToString())));
                if (SuppressDuplicateFunctionClick(dedupeKey)) return;
                OpenParameterViewWindow(rows);
            }
            catch (Exception ex) { AppendLog("Parameter view open error: " + ex.Message); }
        }

        /// <summary>
        /// Same flow as the view opener, but for the graph: rows come from
        /// CheckedGraphParameterRowIndexes and the key is prefixed "PG:", e.g. "PG:5" for row 5
        /// alone.
        /// </summary>
        private void OpenLiveParameterGraphForRow(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count) return;
                var rows = CheckedGraphParameterRowIndexes(rowIndex);
                if (rows == null || rows.Count == 0) return;
                string dedupeKey = "PG:" + string.Join("-", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(rows, x => x.ToString())));
                if (SuppressDuplicateFunctionClick(dedupeKey)) return;
                OpenLiveParameterGraphForRows(rows);
            }
            catch (Exception ex) { AppendLog("Parameter graph open error: " + ex.Message); }
        }

        /// <summary>
        /// Writes every recorded live sample to a CSV file the user picks, under the header
        /// Timestamp,ElapsedMs,Parameter,Value,Unit,Min,Max. With no samples it shows guidance and
        /// writes nothing, and any error is both logged and shown in a message box.
        /// </summary>
        private void SaveLiveRecordingAs()
        {
            try
            {
                if (_liveRecordingPoints.Count == 0)
                {
                    ShowGuidedOkDialog("Live Data Recording", "No live data samples recorded yet. Enable Record Live Data, select parameter rows if needed, then start Live Data.");
                    return;
                }
                string dir = System.IO.Path.Combine(_settingsDir, "LiveData");
                // Creating the folder first lets the dialog open inside it; the call does nothing
                // when the folder already exists.
                System.IO.Directory.CreateDirectory(dir);
                string vehicle = _currentVehicle != null ? _currentVehicle.name : BrandContext.Current.DefaultModelFallbackName;
                string ecu = CurrentEcuTitle();
                // The suggested name is the local time in yyyy-MM-dd_HHmmss form, then the vehicle
                // and ECU titles passed through SafeFilePart, then _LiveData.csv.
                string suggested = DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_" + SafeFilePart(vehicle) + "_" + SafeFilePart(ecu) + "_LiveData.csv";

                using (SaveFileDialog dlg = new SaveFileDialog())
                {
                    dlg.Title = "Save Live Data recording";
                    dlg.Filter = "CSV live data recording (*.csv)|*.csv|All files (*.*)|*.*";
                    dlg.InitialDirectory = dir;
                    dlg.FileName = suggested;
                    if (dlg.ShowDialog() != DialogResult.OK) return;

                    List<string> lines = new List<string>();
                    lines.Add("Timestamp,ElapsedMs,Parameter,Value,Unit,Min,Max");
                    // ElapsedMs counts from the stored recording start, or from the first sample's
                    // time when no start was stored. For example, a start of 10:00:00.000 and a
                    // sample at 10:00:01.2507 give 1250, because the cast to long drops the
                    // fraction.
                    DateTime start = _liveRecordingStart == DateTime.MinValue ? _liveRecordingPoints[0].Time : _liveRecordingStart;
                    foreach (var p in _liveRecordingPoints)
                    {
                        double elapsed = (p.Time - start).TotalMilliseconds;
                        // Numbers use the invariant culture so no decimal comma can appear and
                        // split a value across two columns; the text fields go through CsvEscape.
                        lines.Add(string.Join(",", new string[]
                        {
                            CsvEscape(p.Time.ToString("yyyy-MM-dd HH:mm:ss.fff")),
                            ((long)elapsed).ToString(System.Globalization.CultureInfo.InvariantCulture),
                            CsvEscape(p.Name),
                            p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            CsvEscape(p.Unit),
                            p.Min.ToString(System.Globalization.CultureInfo.InvariantCulture),
                            p.Max.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        }));
                    }
                    // WriteAllLines replaces any existing file of the chosen name.
                    System.IO.File.WriteAllLines(dlg.FileName, lines.ToArray(), System.Text.Encoding.UTF8);
                    AppendLog("Live Data recording saved: " + dlg.FileName);
                    SetStatus("Live Data recording saved. Open Playback to graph/view it.");
                }
            }
            catch (Exception ex)
            {
                AppendLog("Live Data recording save error: " + ex.Message);
                MessageBox.Show(this, "Live Data recording save failed:" + Environment.NewLine + ex.Message, "Live Data Recording", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Lets the user pick a recording, starting in the same LiveData folder that saving uses,
        /// and hands the path to the playback window. Cancelling does nothing, and errors from the
        /// dialog or the playback, including file read errors, are logged.
        /// </summary>
        private void OpenLiveRecordingPlayback()
        {
            try
            {
                string dir = System.IO.Path.Combine(_settingsDir, "LiveData");
                System.IO.Directory.CreateDirectory(dir);
                using (OpenFileDialog dlg = new OpenFileDialog())
                {
                    dlg.Title = "Open Live Data recording";
                    dlg.Filter = "CSV live data recording (*.csv)|*.csv|All files (*.*)|*.*";
                    dlg.InitialDirectory = dir;
                    if (dlg.ShowDialog() != DialogResult.OK) return;
                    ShowLiveRecordingPlayback(dlg.FileName);
                }
            }
            catch (Exception ex) { AppendLog("Live Data playback open error: " + ex.Message); }
        }

        /// <summary>
        /// Parses a saved recording back into points, skipping the header line and any row with
        /// fewer than seven fields or an unparsable Value. A failed timestamp parse leaves
        /// DateTime.MinValue, and Min and Max are kept whatever their parse returned, so only Value
        /// decides whether a row is kept. The ElapsedMs field is not read.
        /// </summary>
        private List<LiveRecordPoint> ReadLiveRecordingCsv(string path)
        {
            List<LiveRecordPoint> pts = new List<LiveRecordPoint>();
            foreach (string line in System.Linq.Enumerable.Skip(System.IO.File.ReadAllLines(path), 1))
            {
                List<string> c = SplitCsvLine(line);
                if (c.Count < 7) continue;
                DateTime t; DateTime.TryParse(c[0], out t);
                double v;
                if (!TryParseDoubleInvariant(c[3], out v)) continue;
                double min; TryParseDoubleInvariant(c[5], out min);
                double max; TryParseDoubleInvariant(c[6], out max);
                pts.Add(new LiveRecordPoint { Time = t, Name = c[2], Value = v, Unit = c[4], Min = min, Max = max });
            }
            return pts;
        }

        /// <summary>
        /// Splits one CSV line on commas outside double quotes, and a doubled quote inside a quoted
        /// field yields one literal quote. For example, "a,""b""",c gives the two fields a,"b" and
        /// c. A null or empty line gives one empty field, and a trailing comma gives a trailing
        /// empty field.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            List<string> parts = new List<string>();
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool quote = false;
            for (int i = 0; i < (line ?? string.Empty).Length; i++)
            {
                char ch = line[i];
                if (ch == '"')
                {
                    // Inside quotes a pair of quotes is an escaped quote, so both are consumed;
                    // any other quote only opens or closes the quoted section and is not copied.
                    if (quote && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                    else quote = !quote;
                }
                else if (ch == ',' && !quote) { parts.Add(sb.ToString()); sb.Length = 0; }
                else sb.Append(ch);
            }
            // The last field has no trailing comma, so it is added after the loop.
            parts.Add(sb.ToString());
            return parts;
        }

        /// <summary>
        /// Shows a loaded recording in one modal window with a parameter selector, a per-parameter
        /// summary, a graph of the selected parameter and a sample table. A file with no valid
        /// samples gets a guidance dialog instead, and exceptions from reading the file are left to
        /// the caller.
        /// </summary>
        private void ShowLiveRecordingPlayback(string path)
        {
            List<LiveRecordPoint> points = ReadLiveRecordingCsv(path);
            if (points.Count == 0)
            {
                ShowGuidedOkDialog("Live Data Playback", "No valid samples were found in this recording.");
                return;
            }

            using (Form frm = new Form())
            using (ComboBox parameterCombo = new ComboBox())
            using (DataGridView summary = MakeGrid("Parameter", "Unit", "Min", "Max", "Samples"))
            using (DataGridView grid = MakeGrid("Time", "Parameter", "Value", "Unit", "Min", "Max"))
            using (Panel graphPanel = new Panel())
            using (Button ok = new Button { Text = TextOperatorOk(), Width = 110, Height = 30, Anchor = AnchorStyles.Right, DialogResult = DialogResult.OK })
            {
                frm.Text = "Live Data Playback";
                frm.StartPosition = FormStartPosition.CenterScreen;
                frm.FormBorderStyle = FormBorderStyle.Sizable;
                frm.MinimizeBox = false;
                frm.MaximizeBox = true;
                frm.ClientSize = new Size(940, 620);
                frm.BackColor = Dm(Color.White, DarkBase);
                if (_darkModeEnabled) try { ApplyDarkTheme(frm); } catch { }

                // Row heights: 34 for the selector and 130 for the summary, then graph and samples
                // share the rest 45:55, above a 42-pixel button strip.
                TableLayoutPanel panel = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, ColumnCount = 1, Padding = new Padding(12) };
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 130));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
                panel.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                frm.Controls.Add(panel);

                parameterCombo.DropDownStyle = ComboBoxStyle.DropDownList;
                parameterCombo.Dock = DockStyle.Fill;
                // Names are deduplicated ignoring case and then sorted. DropDownList limits the
                // choice to these names, and the first is selected so the graph has something to
                // draw at once.
                foreach (string name in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Distinct(System.Linq.Enumerable.Select(points, x => x.Name), System.StringComparer.OrdinalIgnoreCase), x => x))
                    parameterCombo.Items.Add(name);
                if (parameterCombo.Items.Count > 0) parameterCombo.SelectedIndex = 0;
                panel.Controls.Add(parameterCombo, 0, 0);

                summary.Dock = DockStyle.Fill;
                summary.ReadOnly = true;
                summary.AllowUserToAddRows = false;
                // Adds one summary row per parameter name with the first non-blank unit, the
                // sample count, and a range built from the finite recorded Min and Max values.
                // When none are finite, the range falls back to the lowest and highest sample
                // Value; for example, Min values that are all NaN with samples 3 and 8 give a
                // minimum of 3.
                foreach (var g in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.GroupBy(points, x => x.Name), x => x.Key))
                {
                    string unit = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Select(g, x => x.Unit), x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
                    double min = System.Linq.Enumerable.Min(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(g, x => x.Min), x => !double.IsNaN(x) && !double.IsInfinity(x)), System.Linq.Enumerable.Min(g, x => x.Value)));
                    double max = System.Linq.Enumerable.Max(System.Linq.Enumerable.DefaultIfEmpty(System.Linq.Enumerable.Where(System.Linq.Enumerable.Select(g, x => x.Max), x => !double.IsNaN(x) && !double.IsInfinity(x)), System.Linq.Enumerable.Max(g, x => x.Value)));
                    // "0.###" keeps at most three decimals, so 12.34567 shows as 12.346 and 5
                    // shows as 5.
                    summary.Rows.Add(g.Key, unit, min.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), max.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), System.Linq.Enumerable.Count(g).ToString());
                }
                panel.Controls.Add(summary, 0, 1);

                graphPanel.Dock = DockStyle.Fill;
                graphPanel.BackColor = Color.White;
                graphPanel.BorderStyle = BorderStyle.FixedSingle;
                // Each repaint draws only the selected parameter, and Convert.ToString turns no
                // selection into an empty string; a selection change invalidates the panel so it
                // redraws.
                graphPanel.Paint += (sender, e) => DrawLiveRecordingGraph(e.Graphics, graphPanel.ClientRectangle, points, Convert.ToString(parameterCombo.SelectedItem));
                parameterCombo.SelectedIndexChanged += (a, b) => graphPanel.Invalidate();
                panel.Controls.Add(graphPanel, 0, 2);

                grid.Dock = DockStyle.Fill;
                grid.ReadOnly = true;
                grid.AllowUserToAddRows = false;
                // Only the first 5000 samples in file order are listed, while the summary and
                // graph still use every point.
                foreach (LiveRecordPoint p in System.Linq.Enumerable.Take(points, 5000))
                {
                    grid.Rows.Add(
                        p.Time.ToString("HH:mm:ss.fff"),
                        p.Name,
                        p.Value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        p.Unit,
                        p.Min.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                        p.Max.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
                }
                panel.Controls.Add(grid, 0, 3);

                FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
                buttons.Controls.Add(ok);
                panel.Controls.Add(buttons, 0, 4);
                frm.AcceptButton = ok;
                // Modal; the using blocks dispose the dialog and its controls once it closes.
                frm.ShowDialog();
            }
        }
    }
}
