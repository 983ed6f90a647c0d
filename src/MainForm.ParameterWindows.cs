/*
 * Builds two modal windows for the rows chosen in _paramGrid: a value table that re-reads the grid
 * cells every second, and a graph window that plots recorded samples per parameter above a summary
 * grid. Rows are read by fixed cell positions: 0 is the name, 1 the current value, 2 the unit, 3
 * the min, 4 the max and 5 the address, while 6 and 7 hold the action cells. Samples are taken
 * from _liveRecordingPoints by matching names without regard to case. When a row has no recorded
 * sample, one point is made from its current value and stamped with the present time. The table's
 * graph button passes its pre-filtered graphable rows to the graph window, which opens modally
 * over the table, and errors while building either window are written to the log.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Gathers the samples for every usable row into one list, then shows a modal window with
        /// the plot and a per-series summary grid. If no row yields a point, only a message dialog
        /// appears. The point gathering matches BuildLiveGraphPointsForRows step for step.
        /// </summary>
        private void OpenLiveParameterGraphForRows(List<int> rowIndexes)
        {
            try
            {
                // A null grid, a null list or an empty list returns at once, so nothing is shown
                // at all, not even the "no data" message.
                if (_paramGrid == null || rowIndexes == null || rowIndexes.Count == 0)
                    return;

                List<LiveRecordPoint> allPoints = new List<LiveRecordPoint>();

                // Distinct stops a row index listed twice from adding the same samples twice to
                // allPoints, which would double the sample counts and the drawn lines.
                foreach (int rowIndex in rowIndexes.Distinct().ToList())
                {
                    // Indexes that no longer fit the grid, for example after it was refilled, are
                    // skipped rather than throwing.
                    if (rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count)
                        continue;

                    DataGridViewRow row = _paramGrid.Rows[rowIndex];
                    // The row must have at least 7 cells, the same bar that
                    // IsParameterActionCellActive uses, even though this path reads only cells 0
                    // to 4.
                    if (row == null || row.IsNewRow || row.Cells.Count < 7)
                        continue;

                    string name = CleanText(Convert.ToString(row.Cells[0].Value));
                    string unit = CleanText(Convert.ToString(row.Cells[2].Value));
                    string current = CleanText(Convert.ToString(row.Cells[1].Value));

                    // Rows with a blank name, or rows that IsGraphableParameter rejects for this
                    // name, unit and current text, add nothing.
                    if (string.IsNullOrWhiteSpace(name) || !IsGraphableParameter(name, unit, current))
                        continue;

                    // Every recorded sample whose name equals the row name, ignoring case, is
                    // taken and sorted oldest first, so the series can later be drawn left to
                    // right.
                    List<LiveRecordPoint> points = _liveRecordingPoints
                        .Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.Time)
                        .ToList();

                    double currentValue = 0;
                    double minValue = 0;
                    double maxValue = 0;

                    // Each flag records whether its cell parsed. The min and max values are only
                    // used when their flag is set.
                    bool hasCurrent = TryParseDoubleInvariant(current, out currentValue);
                    bool hasMin = row.Cells.Count > 3 && TryParseDoubleInvariant(Convert.ToString(row.Cells[3].Value), out minValue);
                    bool hasMax = row.Cells.Count > 4 && TryParseDoubleInvariant(Convert.ToString(row.Cells[4].Value), out maxValue);

                    // The fallback point is made only when no sample was recorded and the current
                    // text parses. Min and Max fall back to the current value, so a current of
                    // "12.5" with a min cell of "--" gives Min = Max = 12.5. A row with neither
                    // samples nor a numeric current adds nothing.
                    if (points.Count == 0 && hasCurrent)
                    {
                        points.Add(new LiveRecordPoint
                        {
                            Time = DateTime.Now,
                            Name = name,
                            Value = currentValue,
                            Unit = unit,
                            Min = hasMin ? minValue : currentValue,
                            Max = hasMax ? maxValue : currentValue
                        });
                    }

                    allPoints.AddRange(points);
                }

                // Reached when every row was skipped or yielded no point. The user gets an
                // explanation instead of an empty graph.
                if (allPoints.Count == 0)
                {
                    ShowGuidedOkDialog(TextGraphButton(), "No numeric live data samples are available for the selected parameter rows.");
                    return;
                }

                // The using block disposes the window and its controls after ShowDialog returns.
                // ShowDialog blocks until the window is closed.
                using (Font titleFont = new Font(Font.FontFamily, Font.Size + 1f, FontStyle.Bold))
                using (Form f = new Form())
                using (Label title = new Label())
                using (Label infoLabel = new Label())
                using (Panel graphPanel = new Panel())
                using (DataGridView legendGrid = MakeGrid(new[] { "Parameter", "Unit", "Current", "Min", "Max", "Samples" }))
                using (Button closeButton = new Button())
                {
                    f.Text = "Selected Parameters - " + TextGraphButton();
                    f.StartPosition = FormStartPosition.CenterScreen;
                    f.FormBorderStyle = FormBorderStyle.Sizable;
                    f.MinimizeBox = false;
                    f.MaximizeBox = true;
                    f.ClientSize = new Size(900, 560);
                    f.BackColor = Dm(Color.White, DarkBase);
                    // A failure while applying the dark theme is ignored, so the window still
                    // opens with its default colours.
                    if (_darkModeEnabled)
                    {
                        try
                        {
                            ApplyDarkTheme(f);
                        }
                        catch
                        {
                        }
                    }

                    // There are five rows: title, info line, graph (65% of the remaining height),
                    // summary grid (35%) and the button bar.
                    TableLayoutPanel layout = new TableLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        RowCount = 5,
                        ColumnCount = 1,
                        Padding = new Padding(12)
                    };

                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 65));
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 35));
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                    f.Controls.Add(layout);

                    title.Text = "Selected live parameters";
                    title.Dock = DockStyle.Fill;
                    title.Font = titleFont;
                    title.TextAlign = ContentAlignment.MiddleLeft;
                    layout.Controls.Add(title, 0, 0);

                    // Counts distinct names without regard to case for the info line. The sample
                    // count is the total across all series.
                    List<string> selectedNames = allPoints.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    infoLabel.Text = "Series: " + selectedNames.Count.ToString() + "    Samples: " + allPoints.Count.ToString();
                    infoLabel.Dock = DockStyle.Fill;
                    infoLabel.TextAlign = ContentAlignment.MiddleLeft;
                    layout.Controls.Add(infoLabel, 0, 1);

                    graphPanel.Dock = DockStyle.Fill;
                    // The panel is fixed to white whatever the theme, to match the white that
                    // DrawLiveRecordingMultiGraph clears to.
                    graphPanel.BackColor = Color.White;
                    graphPanel.BorderStyle = BorderStyle.FixedSingle;
                    // Each paint, including after a resize, redraws from the captured allPoints.
                    // That list is fixed when the window opens, so the plot does not follow new
                    // live samples.
                    graphPanel.Paint += delegate(object sender, PaintEventArgs e)
                    {
                        DrawLiveRecordingMultiGraph(e.Graphics, graphPanel.ClientRectangle, allPoints);
                    };
                    layout.Controls.Add(graphPanel, 0, 2);

                    legendGrid.Dock = DockStyle.Fill;
                    legendGrid.ReadOnly = true;
                    legendGrid.AllowUserToAddRows = false;

                    // Adds one summary row per name, in name order. Current is the value of the
                    // latest sample. Min and max are taken over the sample Values, not from the
                    // stored Min and Max fields, so a single fallback point shows the same number
                    // in all three columns.
                    foreach (IGrouping<string, LiveRecordPoint> group in allPoints.GroupBy(x => x.Name).OrderBy(x => x.Key))
                    {
                        string unit = group.Select(x => x.Unit).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? string.Empty;
                        double current = group.OrderBy(x => x.Time).Last().Value;
                        double minValue = group.Min(x => x.Value);
                        double maxValue = group.Max(x => x.Value);

                        legendGrid.Rows.Add(new object[]
                        {
                            group.Key,
                            unit,
                            current.ToString("0.###", CultureInfo.InvariantCulture),
                            minValue.ToString("0.###", CultureInfo.InvariantCulture),
                            maxValue.ToString("0.###", CultureInfo.InvariantCulture),
                            group.Count().ToString()
                        });
                    }

                    layout.Controls.Add(legendGrid, 0, 3);

                    // Because the button's DialogResult is OK, clicking it closes the modal window
                    // without a Click handler.
                    closeButton.Text = TextOperatorOk();
                    closeButton.Width = 110;
                    closeButton.Height = 30;
                    closeButton.Anchor = AnchorStyles.Right;
                    closeButton.DialogResult = DialogResult.OK;

                    FlowLayoutPanel buttons = new FlowLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        FlowDirection = FlowDirection.RightToLeft
                    };
                    buttons.Controls.Add(closeButton);
                    layout.Controls.Add(buttons, 0, 4);

                    // Setting the AcceptButton lets Enter close the window as well.
                    f.AcceptButton = closeButton;
                    f.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The user sees no error dialog.
                AppendLog("Multi parameter graph error: " + ex.Message);
            }
        }

        /// <summary>
        /// Draws every series on one shared value scale and one shared time axis, with a colour
        /// legend along the top right. Each series is a polyline through its samples in time order,
        /// or a flat line when it has a single sample.
        /// </summary>
        private void DrawLiveRecordingMultiGraph(Graphics g, Rectangle bounds, List<LiveRecordPoint> points)
        {
            g.Clear(Color.White);

            if (points == null || points.Count == 0)
                return;

            // The 10px inset leaves room around the frame. The plot rectangle then reserves 78px
            // on the left for value labels and 42px at the top for the title and legend. Because
            // 110 and 82 are subtracted from the width and height, this also leaves 32px on the
            // right and 40px at the bottom for the time labels.
            Rectangle area = Rectangle.Inflate(bounds, -10, -10);
            Rectangle r = new Rectangle(
                area.Left + 78,
                area.Top + 42,
                Math.Max(40, area.Width - 110),
                Math.Max(40, area.Height - 82));

            if (r.Width < 20 || r.Height < 20)
                return;

            double yMin = points.Min(x => x.Value);
            double yMax = points.Max(x => x.Value);
            // When all values are equal, the range is widened by max(0.5, 2% of |value|) on each
            // side, so the scale never divides by zero. For example, all values at 100 give a pad
            // of 2 and a range of 98 to 102.
            if (Math.Abs(yMax - yMin) < 0.000001)
            {
                double pad = Math.Max(0.5, Math.Abs(yMax) * 0.02);
                yMin -= pad;
                yMax += pad;
            }

            // Adds 12% headroom on each side, at least 0.1, so lines stay clear of the frame.
            // Continuing the example, 4 × 0.12 = 0.48 gives 97.52 to 102.48, and the value labels
            // show these padded bounds.
            double range = Math.Max((yMax - yMin) * 0.12, 0.1);
            yMin -= range;
            yMax += range;

            DateTime start = points.Min(x => x.Time);
            DateTime end = points.Max(x => x.Time);
            // The time span is at least 1ms. When every sample falls within 1ms of the others,
            // singleTime makes xPixel place them all at the horizontal centre.
            double totalMs = Math.Max(1.0, (end - start).TotalMilliseconds);
            bool singleTime = totalMs <= 1.0;
            if (singleTime)
                totalMs = 60000;

            Func<double, float> yPixel = delegate(double value)
            {
                // Maps linearly, so yMin lands on r.Bottom and yMax on r.Top. Screen y grows
                // downward, hence the subtraction from Bottom.
                return (float)(r.Bottom - ((value - yMin) / (yMax - yMin)) * r.Height);
            };

            Func<DateTime, float> xPixel = delegate(DateTime value)
            {
                if (singleTime)
                    return (float)((r.Left + r.Right) / 2.0);

                // Maps linearly, so start lands on r.Left and end on r.Right. For a 30s span, a
                // sample 15s after start falls at the horizontal middle.
                return (float)(r.Left + ((value - start).TotalMilliseconds / totalMs) * r.Width);
            };

            // There are eight colours, picked by series position, so the ninth series reuses the
            // first colour.
            Color[] colors = new Color[]
            {
                Color.DodgerBlue,
                Color.ForestGreen,
                Color.DarkOrange,
                Color.MediumVioletRed,
                Color.Teal,
                Color.Purple,
                Color.SaddleBrown,
                Color.DarkRed
            };

            // Pens, brushes and fonts are created and disposed on every paint. The fonts are
            // derived from the form's own font.
            using (Pen axis = new Pen(Color.DimGray))
            using (Pen grid = new Pen(Color.Gainsboro) { DashStyle = DashStyle.Dash })
            using (SolidBrush brush = new SolidBrush(Color.Black))
            using (Font font = new Font(Font.FontFamily, Font.Size))
            using (Font small = new Font(Font.FontFamily, Math.Max(7f, Font.Size - 0.5f)))
            {
                g.DrawString("Selected parameter graph", font, brush, area.Left + 10, area.Top + 8);
                g.DrawRectangle(axis, r);

                // Draws three dashed lines each way, at 1/4, 2/4 and 3/4 of the plot. Integer
                // division rounds them down to whole pixels.
                for (int i = 1; i < 4; i++)
                {
                    int x = r.Left + (r.Width * i / 4);
                    int y = r.Top + (r.Height * i / 4);
                    g.DrawLine(grid, x, r.Top, x, r.Bottom);
                    g.DrawLine(grid, r.Left, y, r.Right, y);
                }

                g.DrawString(yMax.ToString("0.###", CultureInfo.InvariantCulture), small, brush, r.Left - 54, r.Top - 6);
                g.DrawString(yMin.ToString("0.###", CultureInfo.InvariantCulture), small, brush, r.Left - 54, r.Bottom - 10);
                g.DrawString(start.ToString("HH:mm:ss"), small, brush, r.Left - 3, r.Bottom + 8);
                // The "(Now)" label shows the time of the newest sample, not the clock time when
                // the window is painted.
                g.DrawString(end.ToString("HH:mm:ss") + " (Now)", small, brush, r.Right - 88, r.Bottom + 8);

                int index = 0;
                int legendTop = area.Top + 8;

                // Sorting by name keeps the colours stable from paint to paint and matches the
                // order of the summary grid. Grouping here compares names exactly.
                foreach (IGrouping<string, LiveRecordPoint> group in points.GroupBy(x => x.Name).OrderBy(x => x.Key))
                {
                    Color color = colors[index % colors.Length];

                    using (Pen linePen = new Pen(color, 2f))
                    using (SolidBrush legendBrush = new SolidBrush(color))
                    {
                        List<LiveRecordPoint> series = group.OrderBy(x => x.Time).ToList();

                        // A lone sample is drawn as a horizontal line across the full width, so it
                        // stays visible instead of becoming a single point.
                        if (series.Count == 1)
                        {
                            float y = yPixel(series[0].Value);
                            g.DrawLine(linePen, r.Left, y, r.Right, y);
                        }
                        else
                        {
                            // Joins each sample to the one before it. The first sample only sets
                            // the starting point.
                            PointF? previous = null;
                            foreach (LiveRecordPoint point in series)
                            {
                                PointF current = new PointF(xPixel(point.Time), yPixel(point.Value));
                                if (previous.HasValue)
                                    g.DrawLine(linePen, previous.Value, current);
                                previous = current;
                            }
                        }

                        string label = group.Key;
                        // Names longer than 38 characters are cut to 35 plus "...", which is 38
                        // again, so the legend column keeps its width.
                        if (label.Length > 38)
                            label = label.Substring(0, 35) + "...";

                        // Legend entries are stacked 16px apart, measured from the right edge of
                        // the whole panel rather than the plot area.
                        g.FillRectangle(legendBrush, bounds.Right - 190, legendTop + (index * 16), 10, 10);
                        g.DrawString(label, small, brush, bounds.Right - 176, legendTop - 2 + (index * 16));
                    }

                    index++;
                    // No more than 14 series are drawn or listed. The value scale was already
                    // computed from all points, so any series past the limit still affects the
                    // scale.
                    if (index >= 14)
                        break;
                }
            }
        }

        /// <summary>
        /// Returns true when the row exists, is not the new-row placeholder, has at least 7 cells
        /// and holds non-blank text in cell 6. Any exception gives false.
        /// </summary>
        private bool IsParameterActionCellActive(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count)
                    return false;

                DataGridViewRow row = _paramGrid.Rows[rowIndex];
                if (row == null || row.IsNewRow || row.Cells.Count < 7)
                    return false;

                object value = row.Cells[6].Value;
                return !string.IsNullOrWhiteSpace(Convert.ToString(value));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Needs 8 cells and non-blank text in cell 7, and the row must also pass
        /// IsParameterRowGraphable. Exceptions give false.
        /// </summary>
        private bool IsParameterGraphActionCellActive(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count)
                    return false;

                DataGridViewRow row = _paramGrid.Rows[rowIndex];
                if (row == null || row.IsNewRow || row.Cells.Count < 8)
                    return false;

                return !string.IsNullOrWhiteSpace(Convert.ToString(row.Cells[7].Value))
                    && IsParameterRowGraphable(rowIndex);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides purely on whether the row can be graphed, ignoring what the action cells
        /// contain.
        /// </summary>
        private bool IsParameterGraphCellActive(int rowIndex)
        {
            return IsParameterRowGraphable(rowIndex);
        }

        /// <summary>
        /// Rebuilds the target grid from the selected source rows. The target is cleared first, so
        /// each timer tick replaces the previous rows rather than adding to them. A null source
        /// grid or list leaves the target empty. Exceptions are swallowed, so a failure partway
        /// through leaves the rows added so far, and the next tick tries again.
        /// </summary>
        private void PopulateParameterStatusGrid(DataGridView grid, List<int> rowIndexes)
        {
            try
            {
                if (grid == null)
                    return;

                grid.Rows.Clear();

                if (_paramGrid == null || rowIndexes == null)
                    return;

                foreach (int rowIndex in rowIndexes.Distinct().ToList())
                {
                    if (rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count)
                        continue;

                    DataGridViewRow r = _paramGrid.Rows[rowIndex];
                    // This view needs only 6 cells, since the address in cell 5 is the last value
                    // it reads.
                    if (r == null || r.IsNewRow || r.Cells.Count < 6)
                        continue;

                    string name = CleanText(Convert.ToString(r.Cells[0].Value));
                    // Rows whose name normalises to "ecu", in any case, are left out of the table.
                    if (string.IsNullOrWhiteSpace(name) || string.Equals(Normalize(name), "ecu", StringComparison.OrdinalIgnoreCase))
                        continue;

                    string current = CleanText(Convert.ToString(r.Cells[1].Value));
                    string unit = r.Cells.Count > 2 ? CleanText(Convert.ToString(r.Cells[2].Value)) : string.Empty;
                    string minValue = r.Cells.Count > 3 ? CleanText(Convert.ToString(r.Cells[3].Value)) : string.Empty;
                    string maxValue = r.Cells.Count > 4 ? CleanText(Convert.ToString(r.Cells[4].Value)) : string.Empty;
                    string address = r.Cells.Count > 5 ? CleanText(Convert.ToString(r.Cells[5].Value)) : string.Empty;

                    // Blank current, min or max values are shown as "--" so empty cells are not
                    // mistaken for zero. The address is shown exactly as read.
                    grid.Rows.Add(new object[]
                    {
                        name,
                        string.IsNullOrWhiteSpace(current) ? "--" : current,
                        unit,
                        string.IsNullOrWhiteSpace(minValue) ? "--" : minValue,
                        string.IsNullOrWhiteSpace(maxValue) ? "--" : maxValue,
                        address
                    });
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Collects the same points as the graph window does, including the fallback point for rows
        /// without samples. A null grid or list gives an empty list. If an exception occurs, the
        /// points gathered up to that row are still returned.
        /// </summary>
        private List<LiveRecordPoint> BuildLiveGraphPointsForRows(List<int> rowIndexes)
        {
            List<LiveRecordPoint> allPoints = new List<LiveRecordPoint>();

            try
            {
                if (_paramGrid == null || rowIndexes == null)
                    return allPoints;

                foreach (int rowIndex in rowIndexes.Distinct().ToList())
                {
                    if (rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count)
                        continue;

                    DataGridViewRow row = _paramGrid.Rows[rowIndex];
                    if (row == null || row.IsNewRow || row.Cells.Count < 7)
                        continue;

                    string name = CleanText(Convert.ToString(row.Cells[0].Value));
                    string unit = CleanText(Convert.ToString(row.Cells[2].Value));
                    string current = CleanText(Convert.ToString(row.Cells[1].Value));

                    if (string.IsNullOrWhiteSpace(name) || !IsGraphableParameter(name, unit, current))
                        continue;

                    List<LiveRecordPoint> points = _liveRecordingPoints
                        .Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(x => x.Time)
                        .ToList();

                    double currentValue = 0;
                    double minValue = 0;
                    double maxValue = 0;

                    bool hasCurrent = TryParseDoubleInvariant(current, out currentValue);
                    bool hasMin = row.Cells.Count > 3 && TryParseDoubleInvariant(Convert.ToString(row.Cells[3].Value), out minValue);
                    bool hasMax = row.Cells.Count > 4 && TryParseDoubleInvariant(Convert.ToString(row.Cells[4].Value), out maxValue);

                    if (points.Count == 0 && hasCurrent)
                    {
                        points.Add(new LiveRecordPoint
                        {
                            Time = DateTime.Now,
                            Name = name,
                            Value = currentValue,
                            Unit = unit,
                            Min = hasMin ? minValue : currentValue,
                            Max = hasMax ? maxValue : currentValue
                        });
                    }

                    allPoints.AddRange(points);
                }
            }
            catch
            {
            }

            return allPoints;
        }

        /// <summary>
        /// Opens a modal table of the selected rows that refreshes every second. Its graph button
        /// opens the graph window for the rows that could be graphed when the table opened.
        /// </summary>
        private void OpenParameterStatusTable(List<int> rowIndexes)
        {
            try
            {
                if (_paramGrid == null || rowIndexes == null || rowIndexes.Count == 0)
                    return;

                // The graphable rows are worked out once, at open. The button's enabled state and
                // the rows passed to the graph are not updated if rows change later.
                List<int> graphRows = rowIndexes.Distinct().Where(x => IsParameterRowGraphable(x)).ToList();

                using (Font titleFont = new Font(Font.FontFamily, Font.Size + 1f, FontStyle.Bold))
                using (Form f = new Form())
                using (Label title = new Label())
                using (DataGridView grid = MakeGrid(new[] { "Parameter", "Current", "Unit", "Min", "Max", "Address" }))
                using (Button graphButton = new Button())
                using (Button closeButton = new Button())
                using (System.Windows.Forms.Timer refreshTimer = new System.Windows.Forms.Timer())
                {
                    f.Text = "Selected Parameters - View";
                    f.StartPosition = FormStartPosition.CenterScreen;
                    f.FormBorderStyle = FormBorderStyle.Sizable;
                    f.MinimizeBox = false;
                    f.MaximizeBox = true;
                    f.ClientSize = new Size(820, 430);
                    f.BackColor = Dm(Color.White, DarkBase);
                    if (_darkModeEnabled)
                    {
                        try
                        {
                            ApplyDarkTheme(f);
                        }
                        catch
                        {
                        }
                    }

                    TableLayoutPanel layout = new TableLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        RowCount = 3,
                        ColumnCount = 1,
                        Padding = new Padding(12)
                    };

                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
                    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
                    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
                    f.Controls.Add(layout);

                    title.Text = "Selected live parameter values";
                    title.Dock = DockStyle.Fill;
                    title.Font = titleFont;
                    title.TextAlign = ContentAlignment.MiddleLeft;
                    layout.Controls.Add(title, 0, 0);

                    grid.Dock = DockStyle.Fill;
                    grid.ReadOnly = true;
                    grid.AllowUserToAddRows = false;
                    grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    grid.Columns[1].Width = 100;
                    grid.Columns[2].Width = 80;
                    grid.Columns[3].Width = 80;
                    grid.Columns[4].Width = 80;
                    grid.Columns[5].Width = 110;
                    // The grid is filled once before the window shows, so it is not empty during
                    // the first second before the timer fires.
                    PopulateParameterStatusGrid(grid, rowIndexes);
                    layout.Controls.Add(grid, 0, 1);

                    // The Windows Forms timer fires on the UI thread, so the handler can rebuild
                    // the grid without marshalling. Each tick re-reads the same rowIndexes from
                    // the live grid.
                    refreshTimer.Interval = 1000;
                    refreshTimer.Tick += delegate(object sender, EventArgs e)
                    {
                        PopulateParameterStatusGrid(grid, rowIndexes);
                    };

                    // Stopping the timer on close prevents a tick after the window is gone. The
                    // using block disposes the timer afterwards.
                    f.FormClosed += delegate(object sender, FormClosedEventArgs e)
                    {
                        try
                        {
                            refreshTimer.Stop();
                        }
                        catch
                        {
                        }
                    };

                    // The timer is started before ShowDialog, so ticks are handled by the modal
                    // window's message loop.
                    refreshTimer.Start();

                    graphButton.Text = TextGraphButton() + " Selected";
                    graphButton.Width = 140;
                    graphButton.Height = 30;
                    graphButton.Enabled = graphRows.Count > 0;
                    // Opens the graph modally over this table. The check on the count repeats the
                    // guard behind Enabled.
                    graphButton.Click += delegate(object sender, EventArgs e)
                    {
                        if (graphRows.Count > 0)
                            OpenLiveParameterGraphForRows(graphRows);
                    };

                    closeButton.Text = TextOperatorOk();
                    closeButton.Width = 110;
                    closeButton.Height = 30;
                    closeButton.Anchor = AnchorStyles.Right;
                    closeButton.DialogResult = DialogResult.OK;

                    FlowLayoutPanel buttons = new FlowLayoutPanel
                    {
                        Dock = DockStyle.Fill,
                        FlowDirection = FlowDirection.RightToLeft
                    };
                    // With right-to-left flow, the close button, added first, sits at the far
                    // right and the graph button sits to its left.
                    buttons.Controls.Add(closeButton);
                    buttons.Controls.Add(graphButton);
                    layout.Controls.Add(buttons, 0, 2);

                    f.AcceptButton = closeButton;
                    f.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Failures while building or showing the table are only logged.
                AppendLog("Parameter status view error: " + ex.Message);
            }
        }
    }
}
