/*
 * A Windows Forms dialog for searching software files by text and downloading a selected result
 * into the folder given by JalvalixSwFinder.DownloadsDirectory. Search and download each call
 * JalvalixSwFinder on a thread-pool thread and marshal the response back with BeginInvoke, where
 * the grid, status label and buttons are updated. The _busy flag stops RunSearch while either
 * operation runs. Results reach the grid through BindResults, both after a search and from
 * LastResults when the form loads. A download looks its row up again through FindByToken using the
 * grid's index column.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ElvaVan
{
    internal sealed class JalvalixSwFinderDialog : Form
    {
        private readonly TextBox _queryBox;
        private readonly DataGridView _grid;
        private readonly Label _statusLabel;
        private readonly Button _searchButton;
        private readonly Button _downloadButton;
        private readonly Button _closeButton;
        /// <summary>
        /// Both delegates may be null; the Load handler and AppendLogSafe check for that.
        /// </summary>
        private readonly Func<string> _defaultQueryProvider;
        private readonly Action<string> _appendLog;
        /// <summary>
        /// Set on the UI thread when a search or download starts and cleared in the marshalled
        /// callback. Only RunSearch reads it.
        /// </summary>
        private bool _busy;

        internal JalvalixSwFinderDialog(string title, Func<string> defaultQueryProvider, Action<string> appendLog)
        {
            _defaultQueryProvider = defaultQueryProvider;
            _appendLog = appendLog;

            Text = string.IsNullOrWhiteSpace(title) ? "SW Finder — ECU Software Files" : title + " — SW Finder";
            Width = 980;
            Height = 620;
            MinimumSize = new Size(820, 480);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9f);

            // Four rows: a fixed 34-pixel hint, a 44-pixel search row, the grid taking all
            // remaining height, and a 46-pixel button bar.
            TableLayoutPanel root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                RowCount = 4,
                ColumnCount = 1,
                Padding = new Padding(10)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            Controls.Add(root);

            root.Controls.Add(new Label
            {
                Text = "Search Mercedes ECU software (CFF) files — minimum 4 characters. Results sorted newest first.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft
            }, 0, 0);

            TableLayoutPanel searchRow = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            searchRow.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            _queryBox = new TextBox { Dock = DockStyle.Fill, Margin = new Padding(0, 8, 8, 0) };
            _searchButton = new Button { Text = "Search", Dock = DockStyle.Fill, Height = 30, Margin = new Padding(0, 6, 0, 0) };
            searchRow.Controls.Add(_queryBox, 0, 0);
            searchRow.Controls.Add(_searchButton, 1, 0);
            root.Controls.Add(searchRow, 0, 1);

            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false
            };
            _grid.Columns.Add("Index", "#");
            _grid.Columns.Add("Name", "File");
            _grid.Columns.Add("DateText", "Date");
            _grid.Columns.Add("SizeText", "Size");
            // The fill weights 12, 58, 18 and 12 add up to 100, so the file name column gets just
            // over half the width.
            _grid.Columns[0].FillWeight = 12f;
            _grid.Columns[1].FillWeight = 58f;
            _grid.Columns[2].FillWeight = 18f;
            _grid.Columns[3].FillWeight = 12f;
            root.Controls.Add(_grid, 0, 2);

            // Right-to-left flow puts the first-added Close button at the right edge, with
            // Download to its left.
            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            _closeButton = new Button
            {
                Text = "Close",
                Width = 88,
                Height = 32,
                Margin = new Padding(6, 6, 0, 0)
            };
            _downloadButton = new Button
            {
                Text = "Download",
                Width = 110,
                Height = 32,
                Margin = new Padding(6, 6, 0, 0)
            };
            buttons.Controls.Add(_closeButton);
            buttons.Controls.Add(_downloadButton);
            root.Controls.Add(buttons, 0, 3);

            // Docked to the bottom of the form itself, outside the layout table.
            _statusLabel = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 22,
                ForeColor = Color.DimGray,
                Text = "Ready."
            };
            Controls.Add(_statusLabel);

            _searchButton.Click += delegate { RunSearch(); };
            _downloadButton.Click += delegate { RunDownload(); };
            _closeButton.Click += delegate { Close(); };
            // Enter runs the search, and suppressing the key press keeps the text box from also
            // handling the key.
            _queryBox.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    RunSearch();
                }
            };
            // The default query is only a suggestion: a throwing provider is ignored so the form
            // still opens, and cached results are shown without running a new search.
            Load += delegate
            {
                try
                {
                    string guess = _defaultQueryProvider == null ? string.Empty : (_defaultQueryProvider() ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(guess))
                    {
                        _queryBox.Text = guess;
                    }
                }
                catch
                {
                }

                BindResults(JalvalixSwFinder.LastResults);
            };
        }

        private void RunSearch()
        {
            if (_busy)
            {
                return;
            }

            // The length check uses the trimmed text, so "  ab  " counts as 2 characters and is
            // rejected.
            string query = (_queryBox.Text ?? string.Empty).Trim();
            if (query.Length < 4)
            {
                _statusLabel.Text = "Enter at least " + 4 + " characters.";
                return;
            }

            _busy = true;
            _searchButton.Enabled = false;
            _downloadButton.Enabled = false;
            _statusLabel.Text = "Searching...";

            // The search runs off the UI thread, and its response is applied inside BeginInvoke
            // because controls may only be touched on the thread that created them.
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                JalvalixSwFinderSearchResponse resp = JalvalixSwFinder.Search(query);
                // If the form has closed before the search finishes, BeginInvoke throws and the
                // empty catch drops the result.
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        _busy = false;
                        _searchButton.Enabled = true;
                        _downloadButton.Enabled = true;
                        if (!resp.Ok)
                        {
                            _statusLabel.Text = resp.Error ?? "Search failed.";
                            AppendLogSafe("SW Finder search failed: " + (_statusLabel.Text ?? string.Empty));
                            return;
                        }

                        BindResults(resp.Results);
                        // On success the query appears in the status label, but the log line
                        // records only the result count.
                        _statusLabel.Text = resp.Results.Count + " file(s) found for \"" + query + "\".";
                        AppendLogSafe("SW Finder: " + resp.Results.Count + " result(s) for query.");
                    });
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Clears the grid first, so a null list leaves it empty; when rows exist, the first one is
        /// selected.
        /// </summary>
        private void BindResults(IReadOnlyList<JalvalixSwFinderResult> results)
        {
            _grid.Rows.Clear();
            if (results == null)
            {
                return;
            }

            foreach (JalvalixSwFinderResult r in results)
            {
                _grid.Rows.Add(r.Index, r.Name ?? string.Empty, r.DateText ?? string.Empty, r.SizeText ?? string.Empty);
            }

            if (_grid.Rows.Count > 0)
            {
                _grid.Rows[0].Selected = true;
            }
        }

        /// <summary>
        /// The index column's value is parsed to an int and passed back as a string token, so the
        /// row is resolved against JalvalixSwFinder's current list rather than the grid. A row no
        /// longer in that list is refused.
        /// </summary>
        private void RunDownload()
        {
            if (_grid.CurrentRow == null || _grid.CurrentRow.Index < 0)
            {
                _statusLabel.Text = "Select a file row first.";
                return;
            }

            int index;
            if (!int.TryParse(Convert.ToString(_grid.CurrentRow.Cells[0].Value), out index))
            {
                _statusLabel.Text = "Invalid selection.";
                return;
            }

            JalvalixSwFinderResult? row = JalvalixSwFinder.FindByToken(index.ToString());
            if (row == null)
            {
                _statusLabel.Text = "Selected file is no longer in the current result list.";
                return;
            }

            // The destination folder is shown only after passing through
            // JalvalixAiSanitize.ForUserDisplay.
            DialogResult confirm = MessageBox.Show(
                this,
                "Download ECU software file to workshop folder?\n\n" + (row.Name ?? "file") +
                "\n\nDestination: " + JalvalixAiSanitize.ForUserDisplay(JalvalixSwFinder.DownloadsDirectory()),
                "SW Finder — Download",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirm != DialogResult.Yes)
            {
                return;
            }

            // Only the Download button is disabled here. Search stays enabled, but RunSearch
            // returns early while _busy is set.
            _busy = true;
            _downloadButton.Enabled = false;
            _statusLabel.Text = "Downloading...";

            JalvalixSwFinderResult selected = row;
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                JalvalixSwFinderDownloadResponse resp = JalvalixSwFinder.Download(selected, JalvalixSwFinder.DownloadsDirectory());
                try
                {
                    // Clears _busy and re-enables Download whether the download succeeded or
                    // failed.
                    BeginInvoke((Action)delegate
                    {
                        _busy = false;
                        _downloadButton.Enabled = true;
                        if (!resp.Ok)
                        {
                            _statusLabel.Text = resp.Error ?? "Download failed.";
                            AppendLogSafe("SW Finder download failed.");
                            return;
                        }

                        // The log line uses a fixed placeholder instead of the file name, while
                        // the message box shows the name after ForUserDisplay.
                        _statusLabel.Text = "Saved: " + (resp.FileName ?? "file");
                        AppendLogSafe("SW Finder downloaded: [workshop downloads folder]");
                        MessageBox.Show(
                            this,
                            "File saved to workshop downloads folder:\n" + JalvalixAiSanitize.ForUserDisplay(resp.FileName ?? string.Empty),
                            "SW Finder",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    });
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// Swallows any exception from the log callback, so logging cannot break the dialog's event
        /// handlers.
        /// </summary>
        private void AppendLogSafe(string text)
        {
            try
            {
                if (_appendLog != null)
                {
                    _appendLog(text);
                }
            }
            catch
            {
            }
        }
    }
}
