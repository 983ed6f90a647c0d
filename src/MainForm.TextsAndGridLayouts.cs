/*
 * Builds the main form's licence- and language-dependent labels and the layouts of its grids and
 * diagnostic panels. Each text method compares the selected interface language name with a fixed
 * set of names and falls back to English when none matches. The column helpers swap an ordinary
 * grid column for a flat button column at the same position, so each cell's own value becomes its
 * button caption. Swapping a column drops that column's cell values, so RefreshHelpColumnLocks
 * must run afterwards to write the fault-finding captions back. The two panel builders start
 * hidden and reset the form's layout fields to the controls of the layout just built.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the licence status line. A PRO licence always gets the full-access sentence,
        /// whatever else the licence allows; every other case gets the add-on sentence. A language
        /// name with no match, including Japanese on the PRO path, falls through to the English
        /// text.
        /// </summary>
        private string TextStandardFunctionAccessActive()
        {
            string _lang = SelectedUiLanguage();
            if (IsProLicense())
            {
                if (_lang == "Dansk") return "PRO Full Access aktiv. Alle funktioner er åbne uden ekstra 24-timers pass.";
                if (_lang == "Italiano") return "PRO Full Access attiva. Tutte le funzioni sono aperte senza pass extra di 24 ore.";
                if (_lang == "Français") return "PRO Full Access active. Toutes les fonctions sont ouvertes sans pass 24 h supplémentaire.";
                if (_lang == "Español") return "PRO Full Access activa. Todas las funciones están abiertas sin pase extra de 24 horas.";
                if (_lang == "Deutsch") return "PRO Full Access aktiv. Alle Funktionen sind ohne zusätzlichen 24-Stunden-Pass offen.";
                return "PRO Full Access active. All functions are unlocked with no extra 24-hour pass.";
            }
            if (_lang == "Dansk") return "AddOn licens aktiv. Funktioner sendes efter bekræftelse.";
            if (_lang == "Italiano") return "Licenza AddOn attiva. Le funzioni vengono inviate dopo conferma.";
            if (_lang == "Français") return "Licence AddOn active. Les fonctions sont envoyées après confirmation.";
            if (_lang == "Español") return "Licencia AddOn activa. Las funciones se envían tras confirmación.";
            if (_lang == "Deutsch") return "AddOn-Lizenz aktiv. Funktionen werden nach Bestätigung gesendet.";
            if (IsJapaneseLanguageName(_lang)) return "アドオンライセンス有効。機能は確認後に送信されます。";
            return "AddOn license active. Functions are sent after confirmation.";
        }

        /// <summary>
        /// Returns a localized "requires" sentence. The needed licence name is kept in English and
        /// is inserted into the translated sentence. For example, Deutsch with cycle true gives
        /// "Diese Funktion erfordert: AddOn Cycles or PRO."
        /// </summary>
        private string TextStandardFeatureRequired(bool cycle)
        {
            string _lang = SelectedUiLanguage();
            string _need = cycle ? "AddOn Cycles or PRO" : "AddOn Actuators or PRO";
            if (_lang == "Dansk") return "Denne funktion kræver: " + _need + ".";
            if (_lang == "Italiano") return "Questa funzione richiede: " + _need + ".";
            if (_lang == "Français") return "Cette fonction nécessite : " + _need + ".";
            if (_lang == "Español") return "Esta función requiere: " + _need + ".";
            if (_lang == "Deutsch") return "Diese Funktion erfordert: " + _need + ".";
            return "This function requires: " + _need + ".";
        }

        /// <summary>
        /// Same sentence as TextStandardFeatureRequired, but the required licence comes from the
        /// plan. A null plan is treated as a non-cycle function.
        /// </summary>
        private string TextFeatureRequiredForPlan(SafeFunctionPlan plan)
        {
            if (plan == null) return TextStandardFeatureRequired(false);
            // The PRO requirement takes precedence over the cycle flag. A plan with Cycle and
            // ProOnly both true needs "PRO", and a plan with only Cycle true needs "AddOn Cycles
            // or PRO".
            string _need = (plan.ProgrammingCodingProcedure || plan.ProOnly) ? "PRO" : (plan.Cycle ? "AddOn Cycles or PRO" : "AddOn Actuators or PRO");
            string _lang = SelectedUiLanguage();
            if (_lang == "Dansk") return "Denne funktion kræver: " + _need + ".";
            if (_lang == "Italiano") return "Questa funzione richiede: " + _need + ".";
            if (_lang == "Français") return "Cette fonction nécessite : " + _need + ".";
            if (_lang == "Español") return "Esta función requiere: " + _need + ".";
            if (_lang == "Deutsch") return "Diese Funktion erfordert: " + _need + ".";
            return "This function requires: " + _need + ".";
        }

        private string TextProUnlocksActuatorsCycles()
        {
            return string.Empty;
        }

        /// <summary>
        /// Localized caption for an unlocked state. The Japanese check comes after the five fixed
        /// names, and any name with no match gets English.
        /// </summary>
        private string TextUnlockedLabel()
        {
            string _lang = SelectedUiLanguage();
            if (_lang == "Dansk") return "Åben";
            if (_lang == "Italiano") return "Sbloccato";
            if (_lang == "Français") return "Déverrouillé";
            if (_lang == "Español") return "Desbloqueado";
            if (_lang == "Deutsch") return "Entsperrt";
            if (IsJapaneseLanguageName(_lang)) return "ロック解除済み";
            return "Unlocked";
        }

        /// <summary>
        /// Relabels the view and help buttons for the current language and licence, then refreshes
        /// the fault-finding cells in the results grid. Each null check lets this run before a
        /// button has been created.
        /// </summary>
        private void UpdateLicenseLockedUi()
        {
            string _lang = SelectedUiLanguage();
            // The flags are worked out once so the nested conditionals below stay short. Japanese
            // is tested first in each chain, and English is the final default.
            bool _da = _lang == "Dansk";
            bool _it = _lang == "Italiano";
            bool _fr = _lang == "Français";
            bool _es = _lang == "Español";
            bool _de = _lang == "Deutsch";
            bool _ja = IsJapaneseLanguageName(_lang);

            if (_viewActuatorsButton != null)
            {
                _viewActuatorsButton.Text = _ja ? "アクション" : (_da ? "Handlinger" : (_it ? "Azioni" : (_fr ? "Actions" : (_es ? "Acciones" : (_de ? "Aktionen" : "Actions")))));
                // The actions button is always enabled here, and its label carries no lock marker.
                _viewActuatorsButton.Enabled = true;
            }
            if (_viewCyclesButton != null)
            {
                _viewCyclesButton.Text = _ja ? "サイクル" : (_da ? "Cyklusser" : (_it ? "Cicli" : (_fr ? "Cycles" : (_es ? "Ciclos" : (_de ? "Zyklen" : "Cycles")))));
            }
            if (_viewProgrammingButton != null)
            {
                string _codingText = _ja ? "コーディング" : (_da ? "Kodning" : (_it ? "Codifica" : (_fr ? "Codage" : (_es ? "Codificación" : (_de ? "Codierung" : "Coding")))));
                // Coding access is decided by HasProgrammingCodingProAccess, not by IsProLicense.
                // A locked caption gets a padlock prefix and a "(PRO)" suffix.
                _viewProgrammingButton.Text = HasProgrammingCodingProAccess() ? _codingText : "🔒 " + _codingText + " (PRO)";
            }
            if (_viewProcedureButton != null)
            {
                string _procedureText = _ja ? "手順" : (_da ? "Procedure" : (_it ? "Procedura" : (_fr ? "Procédure" : (_es ? "Procedimiento" : (_de ? "Prozedur" : "Procedure")))));
                // A locked caption here is, for example, "🔒 Prozedur (PRO)" for Deutsch without
                // PRO. The button stays enabled either way, so the caption only marks the lock and
                // does not block the click.
                _viewProcedureButton.Text = IsProLicense() ? _procedureText : "🔒 " + _procedureText + " (PRO)";
                _viewProcedureButton.Enabled = true;
            }
            if (_openHelpButton != null)
            {
                // Help access is decided by HasHelpAccess. The locked form only adds the padlock
                // prefix.
                _openHelpButton.Text = HasHelpAccess() ? TextFaultFindingTitle() : "🔒 " + TextFaultFindingTitle();
                _openHelpButton.Enabled = true;
            }
            RefreshHelpColumnLocks();
        }

        /// <summary>
        /// Rewrites the caption in column 3 of every data row, using the object stored in the row's
        /// Tag. Rows whose Tag is neither a FaultDef nor a FaultResultItem keep their current
        /// value. Any exception is swallowed, so a partly built grid is simply left as it is.
        /// </summary>
        private void RefreshHelpColumnLocks()
        {
            try
            {
                // With fewer than four columns there is no fault-finding column to write into.
                if (_faultResultsGrid == null || _faultResultsGrid.Columns.Count < 4) return;
                foreach (DataGridViewRow row in _faultResultsGrid.Rows)
                {
                    // The placeholder new row is skipped because it has no Tag to describe.
                    if (row == null || row.IsNewRow) continue;
                    // FaultDef is tested before FaultResultItem, so a Tag of the first type never
                    // reaches the second overload.
                    FaultDef fd = row.Tag as FaultDef;
                    if (fd != null)
                    {
                        row.Cells[3].Value = FaultHelpActionText(fd);
                    }
                    else
                    {
                        FaultResultItem item = row.Tag as FaultResultItem;
                        if (item != null) row.Cells[3].Value = FaultHelpActionText(item);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// True whenever SelectedLanguageCode returns any non-empty code.
        /// </summary>
        private bool IsLanguageMode()
        {
            return !string.IsNullOrEmpty(SelectedLanguageCode());
        }

        /// <summary>
        /// Puts the fault results grid into its fixed four-column form: type, code, description and
        /// a fault-finding button column. The grid has to exist first, and any failure is
        /// swallowed.
        /// </summary>
        private void ConfigureFaultResultsGridColumns()
        {
            if (_faultResultsGrid == null) return;
            try
            {
                // Adds fault-finding columns until there are four, so the fixed indexes 0 to 3
                // used below always exist.
                while (_faultResultsGrid.Columns.Count < 4)
                {
                    int idx = _faultResultsGrid.Columns.Add("FaultFinding", TextFaultFindingTitle());
                    _faultResultsGrid.Columns[idx].SortMode = DataGridViewColumnSortMode.NotSortable;
                }
                _faultResultsGrid.Columns[0].HeaderText = TextTypeColumnTitle();
                _faultResultsGrid.Columns[1].HeaderText = TextCodeColumnTitle();
                _faultResultsGrid.Columns[2].HeaderText = TextDescriptionColumnTitle();
                _faultResultsGrid.Columns[3].HeaderText = TextFaultFindingTitle();
                // Column 3 may be replaced by a new button column at this point. The later
                // settings are applied after this call so that they land on the replacement column
                // and not on the removed one.
                MakeFaultFindingColumnButtonLike(_faultResultsGrid);
                _faultResultsGrid.Columns[0].Visible = true;
                _faultResultsGrid.Columns[1].Visible = true;
                _faultResultsGrid.Columns[2].Visible = true;
                _faultResultsGrid.Columns[3].Visible = true;
                // Display order is reset explicitly because a column inserted by the button
                // conversion may otherwise show in a different position.
                _faultResultsGrid.Columns[0].DisplayIndex = 0;
                _faultResultsGrid.Columns[1].DisplayIndex = 1;
                _faultResultsGrid.Columns[2].DisplayIndex = 2;
                _faultResultsGrid.Columns[3].DisplayIndex = 3;
                // Type, code and fault-finding columns have fixed widths of 135, 110 and 155, and
                // the description fills the rest with at least 250. The grid therefore needs about
                // 650 pixels before the description would shrink below its minimum.
                _faultResultsGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                _faultResultsGrid.Columns[0].Width = 135;
                _faultResultsGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                _faultResultsGrid.Columns[1].Width = 110;
                _faultResultsGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                _faultResultsGrid.Columns[3].MinimumWidth = 135;
                _faultResultsGrid.Columns[3].Width = 155;
                _faultResultsGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                _faultResultsGrid.Columns[2].MinimumWidth = 250;
            }
            catch { }
        }

        /// <summary>
        /// Turns column 3 into a flat button column, keeping its name and header when they are not
        /// blank. If the column is already a button column, it only refreshes the header and width,
        /// so repeated calls do not rebuild it.
        /// </summary>
        private void MakeFaultFindingColumnButtonLike(DataGridView g)
        {
            if (g == null || g.Columns.Count < 4) return;
            try
            {
                int idx = 3;
                if (g.Columns[idx] is DataGridViewButtonColumn)
                {
                    g.Columns[idx].HeaderText = TextFaultFindingTitle();
                    g.Columns[idx].Width = 155;
                    g.Columns[idx].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    return;
                }
                string name = g.Columns[idx].Name;
                string header = g.Columns[idx].HeaderText;
                // Removing the column also drops the values its cells held. Those captions have to
                // be written again, which RefreshHelpColumnLocks does.
                g.Columns.RemoveAt(idx);
                DataGridViewButtonColumn col = new DataGridViewButtonColumn();
                col.Name = string.IsNullOrWhiteSpace(name) ? "FaultFinding" : name;
                col.HeaderText = string.IsNullOrWhiteSpace(header) ? TextFaultFindingTitle() : header;
                // With this false, each cell shows its own Value as the button text. That is how
                // different rows can show locked and unlocked captions.
                col.UseColumnTextForButtonValue = false;
                col.FlatStyle = FlatStyle.Flat;
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                col.Width = 155;
                col.MinimumWidth = 135;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
                col.DefaultCellStyle.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                col.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
                col.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(235, 244, 255), DarkSelection);
                col.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                // Inserted at the same index, so code that addresses the column as index 3 still
                // finds it.
                g.Columns.Insert(idx, col);
                g.Cursor = Cursors.Hand;
            }
            catch { }
        }

        /// <summary>
        /// General version of the button conversion. It finds the column by name first, uses the
        /// fallback index if the name is not found, and does nothing if neither gives a valid
        /// column or the column is already a button column. Unlike the fault-finding variant, it
        /// carries over the old column's sizing, display position and visibility.
        /// </summary>
        private static void MakeNamedColumnButtonLike(DataGridView g, string columnName, int fallbackIndex)
        {
            if (g == null || g.Columns.Count == 0) return;
            try
            {
                int idx = -1;
                // A blank or unknown name leaves idx at -1, so the fallback index is tried next.
                if (!string.IsNullOrWhiteSpace(columnName) && g.Columns.Contains(columnName)) idx = g.Columns[columnName].Index;
                if (idx < 0 && fallbackIndex >= 0 && fallbackIndex < g.Columns.Count) idx = fallbackIndex;
                if (idx < 0 || idx >= g.Columns.Count) return;
                if (g.Columns[idx] is DataGridViewButtonColumn) return;
                string name = g.Columns[idx].Name;
                string header = g.Columns[idx].HeaderText;
                // These properties are read before the column is removed, because the removed
                // column cannot be queried afterwards.
                DataGridViewAutoSizeColumnMode sizeMode = g.Columns[idx].AutoSizeMode;
                int width = g.Columns[idx].Width;
                int minWidth = g.Columns[idx].MinimumWidth;
                int displayIndex = g.Columns[idx].DisplayIndex;
                bool visible = g.Columns[idx].Visible;
                g.Columns.RemoveAt(idx);
                DataGridViewButtonColumn col = new DataGridViewButtonColumn();
                // A blank old name or header is replaced by the requested column name.
                col.Name = string.IsNullOrWhiteSpace(name) ? columnName : name;
                col.HeaderText = string.IsNullOrWhiteSpace(header) ? columnName : header;
                col.UseColumnTextForButtonValue = false;
                col.FlatStyle = FlatStyle.Flat;
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                col.AutoSizeMode = sizeMode;
                // Widths of 20 or less are treated as unusable and replaced with defaults. For
                // example, a column with width 15 and minimum 5 becomes width 72 and minimum 48,
                // while width 90 is kept.
                col.Width = width > 20 ? width : 72;
                col.MinimumWidth = minWidth > 20 ? minWidth : 48;
                col.Visible = visible;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.DefaultCellStyle.Padding = new Padding(3, 0, 3, 0);
                col.DefaultCellStyle.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                col.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
                col.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(235, 244, 255), DarkSelection);
                col.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                g.Columns.Insert(idx, col);
                // The display-index restore has its own catch, so a rejected index does not skip
                // the hand cursor below.
                try { g.Columns[idx].DisplayIndex = displayIndex; } catch { }
                g.Cursor = Cursors.Hand;
            }
            catch { }
        }

        /// <summary>
        /// Looks up a parameter grid column by name and returns its index. It returns the fallback
        /// index when the grid is missing, the name is not found, or the lookup throws.
        /// </summary>
        private int ParamColumnIndex(string columnName, int fallbackIndex)
        {
            try
            {
                if (_paramGrid != null && _paramGrid.Columns.Contains(columnName)) return _paramGrid.Columns[columnName].Index;
            }
            catch { }
            return fallbackIndex;
        }

        /// <summary>
        /// Creates a read-only, full-row-select grid that fills its parent, with one non-sortable
        /// text column per argument. Multi-select is on, and users cannot add, delete or resize
        /// rows or columns.
        /// </summary>
        private static DataGridView MakeGrid(params string[] columns)
        {
            DataGridView g = new DataGridView();
            g.Dock = DockStyle.Fill;
            g.AllowUserToAddRows = false;
            g.AllowUserToDeleteRows = false;
            g.AllowUserToResizeColumns = false;
            g.AllowUserToResizeRows = false;
            g.ReadOnly = true;
            g.RowHeadersVisible = false;
            g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            g.TabStop = false;
            g.BackgroundColor = Dm(Color.White, DarkPanel);
            g.BorderStyle = BorderStyle.FixedSingle;
            g.GridColor = Dm(Color.FromArgb(220, 220, 220), DarkGridLine);
            g.MultiSelect = true;
            // Visual styles are turned off for the headers; otherwise the header colors set below
            // would not be used.
            g.EnableHeadersVisualStyles = false;
            // With StandardTab false, the Tab key moves between cells inside the grid rather than
            // leaving it.
            g.StandardTab = false;
            // The same colors are set at the default, alternating-row, rows and row-template
            // levels. Because every level matches, alternating rows show no stripes and no level
            // can show a different color.
            g.DefaultCellStyle.BackColor = Dm(Color.White, DarkInput);
            g.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
            g.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
            g.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
            g.AlternatingRowsDefaultCellStyle.BackColor = Dm(Color.White, DarkInput);
            g.AlternatingRowsDefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
            g.AlternatingRowsDefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
            g.AlternatingRowsDefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
            g.RowsDefaultCellStyle.BackColor = Dm(Color.White, DarkInput);
            g.RowsDefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
            g.RowsDefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
            g.RowsDefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
            g.RowTemplate.DefaultCellStyle.BackColor = Dm(Color.White, DarkInput);
            g.RowTemplate.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
            g.RowTemplate.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
            g.RowTemplate.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
            g.ColumnHeadersDefaultCellStyle.BackColor = Dm(Color.FromArgb(242, 242, 242), DarkHeader);
            g.ColumnHeadersDefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
            g.ColumnHeadersDefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(242, 242, 242), DarkHeader);
            g.ColumnHeadersDefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
            g.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 9F, FontStyle.Regular);
            // The row-template height only affects rows added after this point.
            g.RowTemplate.Height = 28;
            foreach (string c in columns)
            {
                // The column name is the header with spaces removed. For example, "Run Step"
                // becomes the name "RunStep", which is the name later lookups by column name must
                // use.
                int idx = g.Columns.Add(c.Replace(" ", ""), c);
                DataGridViewColumn col = g.Columns[idx];
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                col.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
                col.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                col.HeaderCell.Style.BackColor = Dm(Color.FromArgb(242, 242, 242), DarkHeader);
                col.HeaderCell.Style.ForeColor = Dm(Color.Black, DarkText);
                col.HeaderCell.Style.SelectionBackColor = Dm(Color.FromArgb(242, 242, 242), DarkHeader);
                col.HeaderCell.Style.SelectionForeColor = Dm(Color.Black, Color.White);
            }
            // Double buffering is turned on after all columns exist.
            EnableGridDoubleBuffering(g);
            return g;
        }

        /// <summary>
        /// Replaces the first column with a filling, left-aligned flat button column, keeping its
        /// name and header. It does not check whether the column is already a button column, so
        /// each call rebuilds it.
        /// </summary>
        private static void MakeFunctionColumnButtonLike(DataGridView g)
        {
            if (g == null || g.Columns.Count == 0) return;
            try
            {
                string name = g.Columns[0].Name;
                string header = g.Columns[0].HeaderText;
                g.Columns.RemoveAt(0);
                DataGridViewButtonColumn col = new DataGridViewButtonColumn();
                col.Name = name;
                col.HeaderText = header;
                col.UseColumnTextForButtonValue = false;
                col.FlatStyle = FlatStyle.Flat;
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                col.DefaultCellStyle.Padding = new Padding(10, 0, 10, 0);
                col.DefaultCellStyle.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                col.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
                col.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(235, 244, 255), DarkSelection);
                col.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                g.Columns.Insert(0, col);
                // Rows added after this are 34 pixels high. If MakeRunColumnButtonLike is also
                // called, whichever runs later sets the row height. Both should run before the
                // grid is filled so that the new height applies to its rows.
                g.RowTemplate.Height = 34;
                g.Cursor = Cursors.Hand;
            }
            catch { }
        }

        /// <summary>
        /// Replaces the last column with a fixed 72-pixel, centred flat button column at the same
        /// index, keeping its name and header.
        /// </summary>
        private static void MakeRunColumnButtonLike(DataGridView g)
        {
            if (g == null || g.Columns.Count == 0) return;
            try
            {
                int runIndex = g.Columns.Count - 1;
                string name = g.Columns[runIndex].Name;
                string header = g.Columns[runIndex].HeaderText;
                g.Columns.RemoveAt(runIndex);
                DataGridViewButtonColumn col = new DataGridViewButtonColumn();
                col.Name = name;
                col.HeaderText = header;
                col.UseColumnTextForButtonValue = false;
                col.FlatStyle = FlatStyle.Flat;
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                col.Width = 72;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.DefaultCellStyle.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                col.DefaultCellStyle.ForeColor = Dm(Color.Black, DarkText);
                col.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(235, 244, 255), DarkSelection);
                col.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                g.Columns.Insert(runIndex, col);
                g.RowTemplate.Height = 30;
                g.Cursor = Cursors.Hand;
            }
            catch { }
        }

        /// <summary>
        /// Builds the hidden actuators/cycles view: two equal-width group boxes side by side. They
        /// hold the existing actuator and cycle grids rather than new ones.
        /// </summary>
        private Panel BuildActuatorsCyclesMainDiagnosticsPanel()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.Visible = false;

            TableLayoutPanel mainSplit = new TableLayoutPanel();
            mainSplit.Dock = DockStyle.Fill;
            mainSplit.RowCount = 1;
            mainSplit.ColumnCount = 2;
            mainSplit.Padding = new Padding(0);
            mainSplit.Margin = new Padding(0);
            mainSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            mainSplit.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            // Each column takes half the width. The inner margins of 8 on each box leave a
            // 16-pixel gap between them.
            panel.Controls.Add(mainSplit);

            // This layout has no workshop navigation or quick-action controls. These fields are
            // cleared so they no longer refer to controls from a layout built earlier, and code
            // that tests them for null treats them as absent.
            _workshopActuatorsNav = null;
            _workshopCyclesNav = null;
            _workshopGuidedNav = null;
            _workshopActionsNav = null;
            _quickActionsGroup = null;
            _quickActionButtons.Clear();

            _actuatorsGroupBox = new GroupBox();
            _actuatorsGroupBox.Text = TextActuatorsTitle();
            _actuatorsGroupBox.Dock = DockStyle.Fill;
            _actuatorsGroupBox.Padding = new Padding(6);
            _actuatorsGroupBox.Margin = new Padding(0, 0, 8, 0);
            // Adding the shared grid here moves it out of any parent it had before, because a
            // WinForms control has only one parent.
            _actuatorsGroupBox.Controls.Add(_actuatorGrid);
            mainSplit.Controls.Add(_actuatorsGroupBox, 0, 0);

            _cyclesGroupBox = new GroupBox();
            _cyclesGroupBox.Text = TextCyclesTitle();
            _cyclesGroupBox.Dock = DockStyle.Fill;
            _cyclesGroupBox.Padding = new Padding(6);
            _cyclesGroupBox.Margin = new Padding(8, 0, 0, 0);
            _cyclesGroupBox.Controls.Add(_cycleGrid);
            mainSplit.Controls.Add(_cyclesGroupBox, 1, 0);

            return panel;
        }

        /// <summary>
        /// Builds the hidden procedure view. The ECU procedure grid is on the left. On the right is
        /// a guide with a title, a hidden context line, a step grid and a row of navigation
        /// buttons, and those controls are wired to the guided-procedure methods.
        /// </summary>
        private Panel BuildProcedureMainDiagnosticsPanel()
        {
            Panel panel = new Panel();
            panel.Dock = DockStyle.Fill;
            panel.Visible = false;

            TableLayoutPanel split = new TableLayoutPanel();
            split.Dock = DockStyle.Fill;
            split.RowCount = 1;
            split.ColumnCount = 2;
            split.Padding = new Padding(0);
            split.Margin = new Padding(0);
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            panel.Controls.Add(split);

            _ecuProceduresGroupBox = new GroupBox();
            _ecuProceduresGroupBox.Text = TextEcuProceduresTitle();
            _ecuProceduresGroupBox.Dock = DockStyle.Fill;
            _ecuProceduresGroupBox.Padding = new Padding(6);
            _ecuProceduresGroupBox.Margin = new Padding(0, 0, 8, 0);
            _procedureGrid.Dock = DockStyle.Fill;
            _ecuProceduresGroupBox.Controls.Add(_procedureGrid);
            split.Controls.Add(_ecuProceduresGroupBox, 0, 0);

            _procedureGuideGroupBox = new GroupBox();
            _procedureGuideGroupBox.Text = TextProcedureGuideTitle();
            _procedureGuideGroupBox.Dock = DockStyle.Fill;
            _procedureGuideGroupBox.Padding = new Padding(6);
            _procedureGuideGroupBox.Margin = new Padding(8, 0, 0, 0);

            TableLayoutPanel inner = new TableLayoutPanel();
            inner.Dock = DockStyle.Fill;
            inner.RowCount = 4;
            inner.ColumnCount = 1;
            inner.Padding = new Padding(0);
            inner.Margin = new Padding(0);
            // The rows are a 30-pixel title, a zero-height context row, the steps filling the
            // remaining space, and a 44-pixel button strip. The context label is hidden, so its
            // row takes up no space.
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 0F));
            inner.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            inner.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            _procedureGuideGroupBox.Controls.Add(inner);

            _procedureGuideTitleLabel = new Label();
            _procedureGuideTitleLabel.Text = "Select an ECU-specific procedure";
            _procedureGuideTitleLabel.Dock = DockStyle.Fill;
            _procedureGuideTitleLabel.TextAlign = ContentAlignment.MiddleLeft;
            _procedureGuideTitleLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
            _procedureGuideTitleLabel.ForeColor = Color.Black;
            inner.Controls.Add(_procedureGuideTitleLabel, 0, 0);

            _procedureGuideContextLabel = new Label();
            _procedureGuideContextLabel.Text = string.Empty;
            _procedureGuideContextLabel.Dock = DockStyle.Fill;
            _procedureGuideContextLabel.TextAlign = ContentAlignment.MiddleLeft;
            _procedureGuideContextLabel.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular);
            _procedureGuideContextLabel.ForeColor = Color.DimGray;
            _procedureGuideContextLabel.Visible = false;
            inner.Controls.Add(_procedureGuideContextLabel, 0, 1);

            // This layout has no warning box. The field is cleared so that it does not keep
            // pointing at a control from another layout.
            _procedureWarningTextBox = null;

            _procedureStepsGrid = MakeGrid("Step", "Instruction");
            _procedureStepsGrid.Dock = DockStyle.Fill;
            _procedureStepsGrid.ReadOnly = true;
            _procedureStepsGrid.AllowUserToAddRows = false;
            _procedureStepsGrid.AllowUserToDeleteRows = false;
            _procedureStepsGrid.AllowUserToResizeRows = false;
            _procedureStepsGrid.RowHeadersVisible = false;
            _procedureStepsGrid.MultiSelect = false;
            _procedureStepsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _procedureStepsGrid.Columns[0].Width = 54;
            _procedureStepsGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _procedureStepsGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // Clicking a step makes it the active step, and the guide controls are refreshed to
            // match. A header click has row index -1 and is ignored. Once the last step has run,
            // clicks no longer move the active step.
            _procedureStepsGrid.CellClick += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && !_activeProcedureLastStepExecuted)
                {
                    if (IsProcedureStepJumpBlocked(e.RowIndex)) return;
                    _activeProcedureStepIndex = e.RowIndex;
                    RefreshProcedureGuideControls();
                }
            };
            inner.Controls.Add(_procedureStepsGrid, 0, 2);

            FlowLayoutPanel actions = new FlowLayoutPanel();
            actions.Dock = DockStyle.Fill;
            // Right-to-left flow puts the first-added button on the right. The buttons therefore
            // show, from left to right, as Back, Next, Run Step, Finish and Cancel.
            actions.FlowDirection = FlowDirection.RightToLeft;
            actions.WrapContents = false;
            actions.Padding = new Padding(0, 6, 0, 0);
            actions.Margin = new Padding(0);

            _procedureCancelButton = MakeActionButton("Cancel", 92);
            _procedureFinishButton = MakeActionButton("Finish", 92);
            _procedureRunStepButton = MakeActionButton("Run Step", 105);
            _procedureNextButton = MakeActionButton("Next", 92);
            _procedureBackButton = MakeActionButton("Back", 92);

            _procedureCancelButton.Click += delegate(object sender, EventArgs e) { CancelInlineGuidedProcedure(); };
            _procedureFinishButton.Click += delegate(object sender, EventArgs e) { FinishInlineGuidedProcedure(); };
            // Run Step calls StartSelectedGuidedProcedure rather than a single-step method.
            _procedureRunStepButton.Click += delegate(object sender, EventArgs e) { StartSelectedGuidedProcedure(); };
            // Next and Back pass step offsets of +1 and -1 to the same method.
            _procedureNextButton.Click += delegate(object sender, EventArgs e) { MoveInlineProcedureStep(1); };
            _procedureBackButton.Click += delegate(object sender, EventArgs e) { MoveInlineProcedureStep(-1); };

            actions.Controls.Add(_procedureCancelButton);
            actions.Controls.Add(_procedureFinishButton);
            actions.Controls.Add(_procedureRunStepButton);
            actions.Controls.Add(_procedureNextButton);
            actions.Controls.Add(_procedureBackButton);
            inner.Controls.Add(actions, 0, 3);

            // This layout has no guide text box or continue button, so both fields are cleared
            // before the guide box is placed in the right column.
            _procedureGuideTextBox = null;
            _procedureContinueButton = null;
            split.Controls.Add(_procedureGuideGroupBox, 1, 0);
            return panel;
        }
    }
}
