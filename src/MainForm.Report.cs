/*
 * Turns the grids on the main form into report sections, as tab-separated text lines or HTML table
 * fragments, and draws a one-page printed report. Each Append method reads one grid or the
 * executed-event list, skips new or empty rows, drops duplicates and adds a placeholder line when
 * nothing is left. The fault grid holds two kinds of rows that are split by their Status cell:
 * ECU, Detected, No reply and Ready rows go only to the scan section, and all other rows go to the
 * fault section. The rest of the file opens a print dialog for the HTML report, starts or stops
 * the live data timer, and throttles the live communication log.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm
    {
        private void AppendInfoReportText(List<string> lines)
        {
            if (lines == null)
            {
                return;
            }

            // The header is always written, so an empty grid still gives a titled section that
            // ends with the placeholder line.
            lines.Add("ECU Info");
            lines.Add("Field\tValue");
            var rows = 0;
            if (_infoGrid != null)
            {
                // The text loop checks the cell count before reading Cells[1]; rows with fewer
                // than two cells are skipped.
                foreach (DataGridViewRow row in _infoGrid.Rows)
                {
                    if (row == null || row.IsNewRow || row.Cells.Count < 2)
                    {
                        continue;
                    }

                    var field = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? "");
                    var value = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? "");
                    // A field with a blank name is dropped whatever its value.
                    // ShouldHideReportLine gets the field and value after ReleaseUiText, not the
                    // raw cells.
                    if (string.IsNullOrWhiteSpace(field) || ShouldHideReportLine(field, value))
                    {
                        continue;
                    }

                    lines.Add(field + "\t" + value);
                    rows++;
                }
            }

            // rows counts only lines that were written, so a grid whose rows were all hidden still
            // ends with the placeholder.
            if (rows == 0)
            {
                lines.Add("No ECU info shown yet.");
            }
        }

        /// <summary>
        /// Writes nothing when no scan rows exist, not even a title. The ECU info and fault
        /// sections write a placeholder instead.
        /// </summary>
        private void AppendEcuScanReportText(List<string> lines)
        {
            if (lines == null || _faultResultsGrid == null)
            {
                return;
            }

            var scanRows = new List<string>();
            foreach (DataGridViewRow row in _faultResultsGrid.Rows)
            {
                if (row == null || row.IsNewRow || row.Cells.Count < 4)
                {
                    continue;
                }

                var status = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? "");
                var ecu = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? "");
                var description = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? "");
                var action = ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? "");
                // Only these four status keys mark scan rows. AppendFaultReportText and
                // AppendFaultReportHtml skip the same keys, so every fault-grid row goes to
                // exactly one of the two sections.
                var key = Normalize(status);

                if (key == "ecu" || key == "detected" || key == "no reply" || key == "ready")
                {
                    scanRows.Add(status + "\t" + ecu + "\t" + description + "\t" + action);
                }
            }

            if (scanRows.Count == 0)
            {
                return;
            }

            lines.Add("ECU Scan Results");
            lines.Add("Status\tECU\tDescription\tAction");
            // Duplicates are whole tab-joined lines compared without case, so "Ready\tA" and
            // "READY\ta" count once. Distinct keeps the first one and its order.
            lines.AddRange(scanRows.Distinct(StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// HTML form of AppendEcuScanReportText with the same filter and the same rule of no
        /// section when empty. Rows are gathered as arrays so each cell can be escaped on its own.
        /// </summary>
        private void AppendEcuScanReportHtml(StringBuilder sb)
        {
            if (sb == null || _faultResultsGrid == null)
            {
                return;
            }

            var scanRows = new List<string[]>();
            foreach (DataGridViewRow row in _faultResultsGrid.Rows)
            {
                if (row == null || row.IsNewRow || row.Cells.Count < 4)
                {
                    continue;
                }

                var status = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? "");
                var ecu = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? "");
                var description = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? "");
                var action = ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? "");
                var key = Normalize(status);

                if (key == "ecu" || key == "detected" || key == "no reply" || key == "ready")
                {
                    scanRows.Add(new[] { status, ecu, description, action });
                }
            }

            if (scanRows.Count == 0)
            {
                return;
            }

            sb.AppendLine("<h2>ECU Scan Results</h2><table><tr><th>Status</th><th>ECU</th><th>Description</th><th>Action</th></tr>");
            // The key joins the four cells with "|" and ignores case. It matches the text
            // version's whole-line Distinct unless a cell itself contains "|" or a tab.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var row in scanRows)
            {
                var key = string.Join("|", row);
                if (!seen.Add(key))
                {
                    continue;
                }

                sb.AppendLine("<tr><td>" + Html(row[0]) + "</td><td>" + Html(row[1]) + "</td><td>" + Html(row[2]) + "</td><td>" + Html(row[3]) + "</td></tr>");
            }

            sb.AppendLine("</table>");
        }

        /// <summary>
        /// typeKey is matched as a substring of Normalize(Type + " " + Name), so it must be written
        /// in the form Normalize returns. A short key can match several kinds of event, and one
        /// event can appear under more than one title.
        /// </summary>
        private void AppendExecutedResultsText(List<string> lines, string title, string typeKey)
        {
            if (lines == null)
            {
                return;
            }

            lines.Add(title);
            lines.Add("Time\tECU\tName\tMode\tResult\tDetails");
            var count = 0;
            // OrderBy is stable, so events with the same Time keep their recorded order. Only the
            // clock time is printed, so events from different days would not show their date.
            foreach (var item in _executedReportEvents.Where(x => x != null && Normalize(x.Type + " " + x.Name).Contains(typeKey)).OrderBy(x => x.Time))
            {
                lines.Add(item.Time.ToString("HH:mm:ss") + "\t" + ReleaseUiText(item.Ecu) + "\t" + ReleaseUiText(item.Name) + "\t" + ReleaseUiText(item.Mode) + "\t" + ReleaseUiText(item.Result) + "\t" + ReleaseUiText(item.Details));
                count++;
            }

            if (count == 0)
            {
                // The title is lower-cased into the message: the title "Routines" gives "No
                // routines result recorded in this session."
                lines.Add("No " + title.ToLowerInvariant() + " result recorded in this session.");
            }
        }

        /// <summary>
        /// HTML form of AppendExecutedResultsText with the same filter and order. Every cell goes
        /// through ReleaseUiText and then Html, and the empty-state row spans all six columns.
        /// </summary>
        private void AppendExecutedResultsHtml(StringBuilder sb, string title, string typeKey)
        {
            if (sb == null)
            {
                return;
            }

            sb.AppendLine("<h2>" + Html(title) + "</h2><table><tr><th>Time</th><th>ECU</th><th>Name</th><th>Mode</th><th>Result</th><th>Details</th></tr>");
            var count = 0;
            foreach (var item in _executedReportEvents.Where(x => x != null && Normalize(x.Type + " " + x.Name).Contains(typeKey)).OrderBy(x => x.Time))
            {
                sb.AppendLine("<tr><td>" + Html(item.Time.ToString("HH:mm:ss")) + "</td><td>" + Html(ReleaseUiText(item.Ecu)) + "</td><td>" + Html(ReleaseUiText(item.Name)) + "</td><td>" + Html(ReleaseUiText(item.Mode)) + "</td><td>" + Html(ReleaseUiText(item.Result)) + "</td><td>" + Html(ReleaseUiText(item.Details)) + "</td></tr>");
                count++;
            }

            if (count == 0)
            {
                sb.AppendLine("<tr><td colspan=\"6\" class=\"note\">No " + Html(title.ToLowerInvariant()) + " result recorded in this session.</td></tr>");
            }

            sb.AppendLine("</table>");
        }
        /// <summary>
        /// Expects lines and _faultResultsGrid to be non-null and each row to have at least four
        /// cells, because there is no guard here as there is in the scan methods.
        /// </summary>
        private void AppendFaultReportText(List<string> lines)
        {
            lines.Add("Fault Results");
            lines.Add("Status\tCode\tDescription\tFault Finding");
            var count = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _faultResultsGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                var status = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? "");
                // "Catalogue" is shown as "Mapped". The check runs before Normalize and before the
                // dedup key is built, so Catalogue and Mapped rows with the same code and
                // description collapse into one.
                if (string.Equals(status, "Catalogue", StringComparison.OrdinalIgnoreCase)) status = "Mapped";
                var code = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? "");
                var desc = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? "");
                var fault = ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? "");
                var statusKey = Normalize(status);
                if (statusKey == "ecu" || statusKey == "detected" || statusKey == "no reply" || statusKey == "ready")
                {
                    continue;
                }

                // Fault Finding is left out of the key. Two rows that differ only in Fault Finding
                // keep the first row's text.
                var key = status + "|" + code + "|" + desc;
                // A row with a blank code and a blank description is dropped even if its status or
                // fault finding has text.
                if (string.IsNullOrWhiteSpace(code + desc) || !seen.Add(key))
                {
                    continue;
                }

                lines.Add(status + "\t" + code + "\t" + desc + "\t" + fault);
                count++;
            }

            if (count == 0)
            {
                lines.Add("No fault data read yet.");
            }
        }

        /// <summary>
        /// The title goes through ManualFunctionTranslation for the selected display language. The
        /// HTML version always uses the fixed "Live Parameters".
        /// </summary>
        private void AppendParameterReportText(List<string> lines)
        {
            lines.Add(ManualFunctionTranslation("Parameters", SelectedDisplayLanguageCode()));
            lines.Add("Name\tValue\tUnit\tMin\tMax\tAddress");
            var count = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _paramGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                // The raw value is tested with IsPlaceholderValue before ReleaseUiText, so a
                // placeholder is judged on the grid's own text.
                var valueText = Convert.ToString(row.Cells[1].Value) ?? "";
                if (IsPlaceholderValue(valueText))
                {
                    continue;
                }

                var name = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? "");
                var unit = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? "");
                // Min, Max and Address are optional. Rows with three to five cells give empty
                // strings for the missing ones instead of failing.
                var min = row.Cells.Count > 3 ? ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? "") : "";
                var max = row.Cells.Count > 4 ? ReleaseUiText(Convert.ToString(row.Cells[4].Value) ?? "") : "";
                var address = row.Cells.Count > 5 ? ReleaseUiText(Convert.ToString(row.Cells[5].Value) ?? "") : "";
                // The same name at a different address is kept. Example: "RPM|0x10" and "RPM|0x20"
                // both print, but a second "rpm|0x10" is dropped because the set ignores case.
                var key = name + "|" + address;
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(key))
                {
                    continue;
                }

                lines.Add(name + "\t" + ReleaseUiText(valueText) + "\t" + unit + "\t" + min + "\t" + max + "\t" + address);
                count++;
            }

            if (count == 0)
            {
                lines.Add("No live parameter snapshot recorded yet. Press Read Parameters or Start Live Data before saving the report.");
            }
        }

        /// <summary>
        /// Unlike AppendGridToReport, it cleans headers and cells with ReleaseUiText and reads rows
        /// through DistinctGridRows with 120 as the second argument.
        /// </summary>
        private void AppendGridToReportClean(List<string> lines, DataGridView grid)
        {
            // Needs lines to be non-null. A missing grid or a grid with no columns writes only the
            // placeholder, with no header line.
            if (grid == null || grid.Columns.Count == 0)
            {
                lines.Add("No data shown yet.");
                return;
            }

            lines.Add(string.Join("\t", grid.Columns.Cast<DataGridViewColumn>().Select(c => ReleaseUiText(c.HeaderText)).ToArray()));
            var count = 0;
            foreach (DataGridViewRow row in DistinctGridRows(grid, 120))
            {
                var values = new List<string>();
                // Reads one cell per grid column by index, so each row from DistinctGridRows must
                // have as many cells as the grid has columns.
                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    values.Add(ReleaseUiText(Convert.ToString(row.Cells[i].Value) ?? ""));
                }

                lines.Add(string.Join("\t", values.ToArray()));
                count++;
            }

            if (count == 0)
            {
                lines.Add("No data shown yet.");
            }
        }

        /// <summary>
        /// HTML form of AppendFaultReportText with the same Catalogue-to-Mapped rename, scan-status
        /// exclusion, status|code|desc dedup and blank-row rule. Like that method it has no null or
        /// cell-count guard.
        /// </summary>
        private void AppendFaultReportHtml(StringBuilder sb)
        {
            sb.AppendLine("<h2>Fault Results</h2><table><tr><th>Status</th><th>Code</th><th>Description</th><th>Fault Finding</th></tr>");
            var count = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _faultResultsGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                var status = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? "");
                if (string.Equals(status, "Catalogue", StringComparison.OrdinalIgnoreCase)) status = "Mapped";
                var code = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? "");
                var desc = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? "");
                var fault = ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? "");
                var statusKey = Normalize(status);
                if (statusKey == "ecu" || statusKey == "detected" || statusKey == "no reply" || statusKey == "ready")
                {
                    continue;
                }

                var key = status + "|" + code + "|" + desc;
                if (string.IsNullOrWhiteSpace(code + desc) || !seen.Add(key))
                {
                    continue;
                }

                sb.AppendLine("<tr><td>" + Html(status) + "</td><td>" + Html(code) + "</td><td>" + Html(desc) + "</td><td>" + Html(fault) + "</td></tr>");
                count++;
            }

            if (count == 0)
            {
                // The colspan of 4 matches the four header cells so the note spans the whole
                // table.
                sb.AppendLine("<tr><td colspan=\"4\" class=\"note\">No fault data read yet.</td></tr>");
            }

            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Same filtering, optional columns and name|address dedup as AppendParameterReportText.
        /// The value is escaped only after ReleaseUiText.
        /// </summary>
        private void AppendParameterReportHtml(StringBuilder sb)
        {
            sb.AppendLine("<h2>Live Parameters</h2><table><tr><th>Name</th><th>Value</th><th>Unit</th><th>Min</th><th>Max</th><th>Address</th></tr>");
            var count = 0;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DataGridViewRow row in _paramGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                var value = Convert.ToString(row.Cells[1].Value) ?? "";
                if (IsPlaceholderValue(value))
                {
                    continue;
                }

                var name = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? "");
                var unit = ReleaseUiText(Convert.ToString(row.Cells[2].Value) ?? "");
                var min = row.Cells.Count > 3 ? ReleaseUiText(Convert.ToString(row.Cells[3].Value) ?? "") : "";
                var max = row.Cells.Count > 4 ? ReleaseUiText(Convert.ToString(row.Cells[4].Value) ?? "") : "";
                var address = row.Cells.Count > 5 ? ReleaseUiText(Convert.ToString(row.Cells[5].Value) ?? "") : "";
                var key = name + "|" + address;
                if (string.IsNullOrWhiteSpace(name) || !seen.Add(key))
                {
                    continue;
                }

                sb.AppendLine("<tr><td>" + Html(name) + "</td><td>" + Html(ReleaseUiText(value)) + "</td><td>" + Html(unit) + "</td><td>" + Html(min) + "</td><td>" + Html(max) + "</td><td>" + Html(address) + "</td></tr>");
                count++;
            }

            if (count == 0)
            {
                sb.AppendLine("<tr><td colspan=\"6\" class=\"note\">No live parameter snapshot recorded yet. Press Read Parameters or Start Live Data before saving the report.</td></tr>");
            }

            sb.AppendLine("</table>");
        }

        /// <summary>
        /// maxRows is passed on to DistinctGridRows. When the grid is missing or has no columns, a
        /// div note is written instead of a table, and the title heading is written first in either
        /// case.
        /// </summary>
        private void AppendGridHtml(StringBuilder sb, string title, DataGridView grid, int maxRows)
        {
            sb.AppendLine("<h2>" + Html(title) + "</h2>");
            if (grid == null || grid.Columns.Count == 0)
            {
                sb.AppendLine("<div class=\"note\">No data shown yet.</div>");
                return;
            }

            sb.AppendLine("<table><tr>");
            foreach (DataGridViewColumn col in grid.Columns)
            {
                sb.AppendLine("<th>" + Html(ReleaseUiText(col.HeaderText)) + "</th>");
            }
            sb.AppendLine("</tr>");
            var count = 0;
            foreach (DataGridViewRow row in DistinctGridRows(grid, maxRows))
            {
                sb.AppendLine("<tr>");
                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    sb.AppendLine("<td>" + Html(ReleaseUiText(Convert.ToString(row.Cells[i].Value) ?? "")) + "</td>");
                }
                sb.AppendLine("</tr>");
                count++;
            }

            if (count == 0)
            {
                // colspan takes the column count, so the note always spans the header row.
                sb.AppendLine("<tr><td colspan=\"" + grid.Columns.Count + "\" class=\"note\">No data shown yet.</td></tr>");
            }

            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Expects _infoGrid to be non-null and each row to have at least two cells. It applies the
        /// same blank-field and ShouldHideReportLine filter as AppendInfoReportText.
        /// </summary>
        private void AppendInfoReportHtml(StringBuilder sb)
        {
            sb.AppendLine("<h2>ECU Info</h2><table><tr><th>Field</th><th>Value</th></tr>");
            var count = 0;
            foreach (DataGridViewRow row in _infoGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                var field = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? "");
                var value = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? "");
                if (string.IsNullOrWhiteSpace(field) || ShouldHideReportLine(field, value))
                {
                    continue;
                }

                sb.AppendLine("<tr><td>" + Html(field) + "</td><td>" + Html(value) + "</td></tr>");
                count++;
            }

            if (count == 0)
            {
                sb.AppendLine("<tr><td colspan=\"2\" class=\"note\">No ECU info shown yet.</td></tr>");
            }

            sb.AppendLine("</table>");
        }

        /// <summary>
        /// Static and unfiltered: headers and cells are written as the grid holds them, with no
        /// ReleaseUiText, no dedup and no row limit.
        /// </summary>
        private static void AppendGridToReport(List<string> lines, DataGridView grid)
        {
            if (lines == null)
            {
                return;
            }

            if (grid == null || grid.Columns == null || grid.Rows == null || grid.Columns.Count == 0)
            {
                lines.Add("No data shown yet.");
                return;
            }

            var headers = new List<string>();
            foreach (DataGridViewColumn col in grid.Columns)
            {
                // A null column or a null header becomes an empty header cell, so the header keeps
                // one slot per column.
                headers.Add(col == null ? "" : (col.HeaderText ?? ""));
            }
            lines.Add(string.Join("\t", headers.ToArray()));

            int rows = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                var values = new List<string>();
                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    values.Add(Convert.ToString(row.Cells[i].Value) ?? "");
                }

                // Only rows whose cells are all blank are skipped. A row with one non-blank cell
                // is written in full, empty cells included.
                if (values.All(v => string.IsNullOrWhiteSpace(v)))
                {
                    continue;
                }

                lines.Add(string.Join("\t", values.ToArray()));
                rows++;
            }

            if (rows == 0)
            {
                lines.Add("No data shown yet.");
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character and then each space with an underscore.
        /// Example: "Fault Report: A/B" becomes "Fault Report_ A_B" and then "Fault_Report__A_B".
        /// Null or whitespace input returns "Report".
        /// </summary>
        private static string SanitizeFileName(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return "Report";
            }

            foreach (var c in Path.GetInvalidFileNameChars())
            {
                s = s.Replace(c, '_');
            }

            return s.Replace(' ', '_');
        }

        /// <summary>
        /// Loads the HTML from BuildDiagnosticReportHtml into a WebBrowser on a modal form and
        /// opens the print dialog once the document has loaded. Errors raised while building or
        /// showing the form end in a message box. Errors from the dialog itself are only logged.
        /// </summary>
        private void PrintCurrentReport()
        {
            try
            {
                var html = BuildDiagnosticReportHtml();
                using (var form = new Form())
                using (var browser = new WebBrowser())
                {
                    form.Text = "Diagnostic Report";
                    form.StartPosition = FormStartPosition.CenterParent;
                    form.ClientSize = new Size(900, 700);
                    browser.Dock = DockStyle.Fill;
                    form.Controls.Add(browser);
                    // DocumentCompleted can fire more than once for one document. The flag makes
                    // sure the print dialog opens at most once per call.
                    bool loaded = false;
                    browser.DocumentCompleted += (a, b) =>
                    {
                        if (loaded) return;
                        loaded = true;
                        try
                        {
                            browser.ShowPrintDialog();
                            SetStatus("PDF-like report sent to print dialog.");
                            AppendLog("Report print dialog opened.");
                        }
                        catch (Exception ex) { AppendLog("Report print dialog error: " + ex.Message); }
                    };
                    // The handler is attached before DocumentText is set, so the completion event
                    // is not missed. ShowDialog then blocks until the user closes the preview, and
                    // the using blocks dispose the form and the browser after that.
                    browser.DocumentText = html;
                    form.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "Print failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("Print failed.");
            }
        }

        /// <summary>
        /// Draws one page top to bottom with y as a running cursor: a header block, then the fault
        /// table, then ECU info. HasMorePages is always false, so content below the margin is cut
        /// off rather than moved to another page.
        /// </summary>
        private void PrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            var area = e.MarginBounds;
            var y = area.Top;
            using (var headerFont = new Font("Segoe UI", 16, FontStyle.Bold))
            using (var subFont = new Font("Segoe UI", 10, FontStyle.Bold))
            using (var normalFont = new Font("Segoe UI", 9))
            using (var smallFont = new Font("Segoe UI", 8))
            using (var pen = new Pen(Color.Black))
            {
                e.Graphics.DrawString(AppTitle, headerFont, Brushes.Black, area.Left, y);
                y += 34;
                e.Graphics.DrawString("Diagnostic Report", subFont, Brushes.Black, area.Left, y);
                // The timestamp is placed 160 units left of the right margin, on the same line as
                // the subtitle.
                e.Graphics.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), normalFont, Brushes.Black, area.Right - 160, y);
                y += 26;
                // The catalogue model and ECU objects win over the combo boxes, which are used
                // only when those objects are null.
                var model = _currentVehicle == null ? Convert.ToString(_modelCombo.SelectedItem) : _currentVehicle.name;
                var ecu = _currentCatalogEcu == null ? Convert.ToString(_ecuCombo.SelectedItem) : _currentCatalogEcu.name;
                var vci = _deviceCombo.SelectedItem == null ? "" : _deviceCombo.SelectedItem.ToString();
                e.Graphics.DrawString("Model: " + model, normalFont, Brushes.Black, area.Left, y); y += 20;
                e.Graphics.DrawString("ECU: " + ecu, normalFont, Brushes.Black, area.Left, y); y += 20;
                e.Graphics.DrawString("VCI: " + vci, normalFont, Brushes.Black, area.Left, y); y += 24;
                e.Graphics.DrawLine(pen, area.Left, y, area.Right, y); y += 10;

                e.Graphics.DrawString("Fault Results", subFont, Brushes.Black, area.Left, y); y += 24;
                // Column offsets add up from area.Left: Status at 0, Code at 90, Description at
                // 170 and Fault Finding at 400.
                int c1 = 90, c2 = 80, c3 = 230;
                e.Graphics.DrawString("Status", subFont, Brushes.Black, area.Left, y);
                e.Graphics.DrawString("Code", subFont, Brushes.Black, area.Left + c1, y);
                e.Graphics.DrawString("Description", subFont, Brushes.Black, area.Left + c1 + c2, y);
                e.Graphics.DrawString(TextFaultFindingTitle(), subFont, Brushes.Black, area.Left + c1 + c2 + c3, y);
                y += 20;
                e.Graphics.DrawLine(pen, area.Left, y, area.Right, y);
                y += 8;

                int rowCount = 0;
                foreach (DataGridViewRow row in _faultResultsGrid.Rows)
                {
                    // This loop has no null-row or cell-count check and does not skip scan-status
                    // rows, so the printed fault table can include ECU, Detected, No reply and
                    // Ready rows.
                    if (row.IsNewRow) continue;
                    var statusText = ReleaseUiText(Convert.ToString(row.Cells[0].Value) ?? "");
                    if (string.Equals(statusText, "Catalogue", StringComparison.OrdinalIgnoreCase)) statusText = "Mapped";
                    var codeText = Convert.ToString(row.Cells[1].Value) ?? "";
                    var descText = Convert.ToString(row.Cells[2].Value) ?? "";
                    var errText = Convert.ToString(row.Cells[3].Value) ?? "";
                    // A row is skipped only when all four cells are blank. The status is tested
                    // after the Catalogue-to-Mapped rename.
                    if (string.IsNullOrWhiteSpace(statusText)
                        && string.IsNullOrWhiteSpace(codeText)
                        && string.IsNullOrWhiteSpace(descText)
                        && string.IsNullOrWhiteSpace(errText))
                    {
                        continue;
                    }

                    e.Graphics.DrawString(statusText, normalFont, Brushes.Black, area.Left, y);
                    e.Graphics.DrawString(codeText, normalFont, Brushes.Black, area.Left + c1, y);
                    // Description is cut to 44 characters and Fault Finding to 54 so each stays
                    // within its column.
                    e.Graphics.DrawString(TrimForPrint(descText, 44), normalFont, Brushes.Black, area.Left + c1 + c2, y);
                    e.Graphics.DrawString(TrimForPrint(errText, 54), normalFont, Brushes.Black, area.Left + c1 + c2 + c3, y);
                    y += 20;
                    rowCount++;
                    // When the cursor comes within 40 units of the bottom margin, the method
                    // returns at once. The rest of the faults, the ECU Info block and the footer
                    // are not drawn on this page.
                    if (y > area.Bottom - 40)
                    {
                        e.HasMorePages = false;
                        return;
                    }
                }

                if (rowCount == 0)
                {
                    e.Graphics.DrawString("No fault data read yet.", normalFont, Brushes.DimGray, area.Left, y);
                    y += 24;
                }

                y += 12;
                e.Graphics.DrawLine(pen, area.Left, y, area.Right, y);
                y += 10;

                e.Graphics.DrawString("ECU Info", subFont, Brushes.Black, area.Left, y);
                y += 22;
                foreach (DataGridViewRow row in _infoGrid.Rows)
                {
                    if (row.IsNewRow) continue;
                    var key = Convert.ToString(row.Cells[0].Value) ?? "";
                    var val = Convert.ToString(row.Cells[1].Value) ?? "";
                    if (string.IsNullOrWhiteSpace(key) && string.IsNullOrWhiteSpace(val))
                    {
                        continue;
                    }

                    e.Graphics.DrawString(key, smallFont, Brushes.Black, area.Left, y);
                    e.Graphics.DrawString(TrimForPrint(val, 80), smallFont, Brushes.Black, area.Left + 170, y);
                    y += 16;
                    // The ECU info loop stops at the same bottom limit but still falls through to
                    // draw the footer.
                    if (y > area.Bottom - 40) break;
                }

                // The footer is drawn 18 units below the bottom margin, inside the page's lower
                // margin area.
                e.Graphics.DrawString("Generated by K-Diagnostics Mercedes SDx J2534 DEMO", smallFont, Brushes.DimGray, area.Left, area.Bottom + 18);
                e.HasMorePages = false;
            }
        }

        /// <summary>
        /// Keeps strings of max characters or fewer and otherwise returns the first max-3
        /// characters plus "...". Example: ("ABCDEFGHIJ", 8) gives "ABCDE...", 8 characters in all.
        /// For max below 3 the prefix is empty and the result is just "...". Null becomes an empty
        /// string.
        /// </summary>
        private static string TrimForPrint(string s, int max)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= max)
            {
                return s ?? string.Empty;
            }

            return s.Substring(0, Math.Max(0, max - 3)) + "...";
        }

        private void StartLive()
        {
            // One button both starts and stops polling. A running timer is stopped, and the label
            // is restored in Danish or English according to the language combo.
            if (_liveTimer.Enabled)
            {
                _liveTimer.Stop();
                _liveButton.Text = _languageCombo != null && Convert.ToString(_languageCombo.SelectedItem) == "Dansk" ? "▷  Start livedata" : "▷  Start Live Data";
                SetStatus("Live Data stopped.");
                return;
            }
            // The catalogue check runs after the stop branch, so only starting live data has to
            // pass it.
            if (!EnsureCatalogueConnectedForMainDiagnostics("Start Live Data"))
            {
                return;
            }

            // Outside simulation mode the read may be handed to the backend forward. If that route
            // takes it, the local timer is not started.
            if (!IsSimulationMode() && TryRouteDiagnosticReadViaBackendForward("live-data", "Start Live Data"))
            {
                return;
            }

            // In simulation mode a missing definition is loaded on demand. The second loader is
            // tried only when the first left it null and a single, non-All-Scan ECU is selected.
            if (IsSimulationMode() && _currentDefinition == null && !IsAllScanSelection())
            {
                EnsureSelectedEcuDefinitionLoaded();
                if (_currentDefinition == null && _currentVehicle != null && _currentCatalogEcu != null && !IsAllScanEcu(_currentCatalogEcu))
                {
                    LoadSelectedEcuDefinitionForConnection();
                }
            }

            if (_currentDefinition == null)
            {
                AppendLog("Select an ECU with converted J2534 definition first.");
                return;
            }

            _liveStart = DateTime.Now;
            // _liveRecordingStart equal to DateTime.MinValue means no recording is open. Recording
            // buffers are cleared only when a new recording begins, so a stop and restart with one
            // already open keeps its points and min/max values.
            if (_liveRecordSwitch != null && _liveRecordSwitch.Checked && _liveRecordingStart == DateTime.MinValue)
            {
                _liveRecordingStart = DateTime.Now;
                _liveRecordingPoints.Clear();
                _liveRecordMin.Clear();
                _liveRecordMax.Clear();
            }
            _liveTimer.Start();
            _liveButton.Text = _languageCombo != null && Convert.ToString(_languageCombo.SelectedItem) == "Dansk" ? "■  Stop livedata" : "■  Stop Live Data";
            AppendLog("Live Data polling started for " + _currentDefinition.vehicle + " / " + _currentDefinition.ecu);
            // Takes a snapshot right away so values show before the first timer tick.
            UpdateLiveValues();
        }


        /// <summary>
        /// Called directly by StartLive and presumably on each timer tick. It returns quietly when
        /// no definition is loaded, so a tick after the definition is cleared does nothing.
        /// </summary>
        private void UpdateLiveValues()
        {
            if (_currentDefinition == null)
            {
                return;
            }

            ReadParameterSnapshot(false);
        }

        private void AppendLogOnceInAWhile(string text)
        {
            // The counter starts at one on the first call, so the modulo test logs the 1st, 11th,
            // 21st and so on calls and drops the nine in between.
            _logThrottle++;
            if (_logThrottle % 10 == 1) AppendLog("Live vehicle communication: " + Shorten(text));
        }
    }
}
