/*
 * Builds the whole main window in code and wires every button, grid and switch to the handler
 * methods of the same form class. The root table stacks four rows: a title bar with the language
 * selector, a header with the logo and the interface, model, ECU and connection boxes, a work
 * area, and a status bar. The work area holds a button row, a status label and one middle panel
 * that stacks the fault, parameter, actions, coding and procedure views, with the Log and ECU Info
 * tabs below it. The order of steps matters: controls are stored in fields before the helpers and
 * handlers that use them are called, the middle panel is filled before ShowMiddleView picks the
 * start-up view, and ApplyLanguage runs last so every text created above is translated.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Assigns every UI field the handlers below read, such as _faultResultsGrid, _paramGrid
        /// and _liveRecordSwitch, so those handlers only find their controls after this method has
        /// run; the grid column indices used by number here are also the ones the click handlers
        /// check.
        /// </summary>
        private void BuildUi()
        {
            // The three fixed rows take 76 + 150 + 26 = 252 px and the vertical padding takes 18
            // px, so the work area gets the remaining height; for example, a 900 px client area
            // leaves 900 - 18 - 252 = 630 px for the diagnostics and tabs.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 1, Padding = new Padding(24, 12, 24, 6) };
            // Give brand, SDx interface, model, ECU and connection enough vertical room so
            // the logo and labels do not drift outside their cells after UI scaling/language changes.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 150));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            Controls.Add(root);

            // The two fixed columns take 170 + 260 = 430 px, and the title column gets all
            // remaining width, so only the title shrinks when the window narrows.
            var topTitleGrid = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 3, BackColor = this.BackColor };
            topTitleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); // title owns left space: no clipped name
            topTitleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170)); // always-reserved empty center zone
            topTitleGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260)); // simulation faults and language controls
            root.Controls.Add(topTitleGrid, 0, 0);
            _titleLabel = new Label
            {
                Text = AppTitle,
                AutoSize = false,
                Font = new System.Drawing.Font("Segoe UI", 17F, FontStyle.Bold),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(8, 4, 0, 0)
            };
            topTitleGrid.Controls.Add(_titleLabel, 0, 0);

            // Center dead zone: Action Idle moved to the bottom status bar.
            var unlockZone = new Panel { Dock = DockStyle.Fill };
            topTitleGrid.Controls.Add(unlockZone, 1, 0);

            var langPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0), Margin = new Padding(0) };
            // The button's size is pinned by setting MinimumSize and MaximumSize to the same 58 x
            // 22, so scaling or autosizing cannot resize it; it starts hidden, and the
            // VisibleChanged handler below re-lays out the panel whenever it is shown or hidden.
            _simulationFaultsButton = MakeActionButton("Faults", 58);
            _simulationFaultsButton.Width = 58;
            _simulationFaultsButton.Height = 22;
            _simulationFaultsButton.MinimumSize = new Size(58, 22);
            _simulationFaultsButton.MaximumSize = new Size(58, 22);
            _simulationFaultsButton.Padding = new Padding(0);
            _simulationFaultsButton.Margin = new Padding(0);
            _simulationFaultsButton.FlatAppearance.BorderSize = 1;
            _simulationFaultsButton.Visible = false;
            _simulationFaultsButton.Click += (s, e) => OpenSimulationFaultSelector();

            // Item order matters, because SelectedIndex 1 selects "English", and the selection is
            // set before the handler is attached, so building the form does not trigger a language
            // change or a settings save.
            _languageCombo = new ComboBox { Width = 136, Height = 22, DropDownStyle = ComboBoxStyle.DropDownList, Margin = new Padding(0) };
            _languageCombo.MinimumSize = new Size(136, 22);
            _languageCombo.MaximumSize = new Size(136, 22);
            _languageCombo.Items.Add("Dansk");
            _languageCombo.Items.Add("English");
            _languageCombo.Items.Add("Italiano");
            _languageCombo.Items.Add("Français");
            _languageCombo.Items.Add("Español");
            _languageCombo.Items.Add("Deutsch");
            _languageCombo.Items.Add("日本語");
            _languageCombo.SelectedIndex = 1;
            // Both caches are cleared before ApplyLanguage so no text from the old language is
            // reused; mapped rows are then refreshed, and the choice is saved last, all inside one
            // RunUiProgress step labeled "Changing language".
            _languageCombo.SelectedIndexChanged += (s, e) => RunUiProgress("Changing language", delegate
            {
                _ecuDisplayNameCache.Clear();
                _functionLanguageCache.Clear();
                ApplyLanguage();
                RefreshMappedTextRows();
                SaveSettings();
            });
            langPanel.Controls.Add(_simulationFaultsButton);
            langPanel.Controls.Add(_languageCombo);
            // A plain Panel does not arrange its children, so LayoutHeaderLanguageControls places
            // the Faults button and the combo box by hand; it runs again on panel layout, on a
            // change in the button's visibility and on a change in the combo box's size.
            langPanel.Layout += (s, e) => LayoutHeaderLanguageControls(langPanel);
            _simulationFaultsButton.VisibleChanged += (s, e) => LayoutHeaderLanguageControls(langPanel);
            _languageCombo.SizeChanged += (s, e) => LayoutHeaderLanguageControls(langPanel);
            topTitleGrid.Controls.Add(langPanel, 2, 0);

            // Important connection area.
            // Keep the sections wide enough that the SDx interface selector, model,
            // ECU detection and connection status are never clipped at Form.MinimumSize.
            // At 1280px width: 112 brand + 330 SDx + 390 model + flexible ECU + 260 connection.
            var headerGrid = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 5, Padding = new Padding(0, 0, 0, 8) };
            // The fixed columns add up to 112 + 330 + 390 + 260 = 1092 px, so the ECU column,
            // which is the only percent column, receives whatever width remains and is the one
            // that shrinks first.
            headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112));
            headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330));
            headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 390));
            headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            headerGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 260));
            root.Controls.Add(headerGrid, 0, 1);

            _headerLogoHost = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), Padding = new Padding(12, 10, 8, 10), BackColor = System.Drawing.Color.Transparent };
            _headerLogo = new PictureBox
            {
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = System.Drawing.Color.Transparent
            };
            // Runs once _headerLogo exists, so the brand update has a picture box to act on before
            // the box is added to its host panel.
            UpdateBrandVisuals();
            _headerLogoHost.Controls.Add(_headerLogo);

            // Every box except the last one keeps a 12 px right margin, which gives even gaps
            // between the header sections, while the connection box sits flush at the right edge.
            _j2534Panel = new GroupBox { Text = "Interface", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0) };
            _modelPanel = new GroupBox { Text = "Model", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0) };
            _ecuPanel = new GroupBox { Text = "ECU", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0) };
            _connectionPanel = new GroupBox { Text = "Connection", Dock = DockStyle.Fill, Margin = new Padding(0) };
            headerGrid.Controls.Add(_headerLogoHost, 0, 0);
            headerGrid.Controls.Add(_j2534Panel, 1, 0);
            headerGrid.Controls.Add(_modelPanel, 2, 0);
            headerGrid.Controls.Add(_ecuPanel, 3, 0);
            headerGrid.Controls.Add(_connectionPanel, 4, 0);

            // These run after the four group boxes are stored in their fields, so none of the
            // fields they are named after is still null when they run.
            BuildJ2534Panel();
            BuildModelPanel();
            BuildEcuPanel();
            BuildConnectionPanel();

            // Main diagnostic area: SDx behavior + clickable DTC/data grids
            var workArea = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(0) };
            // The work area's height is split 61/39 between the diagnostics box and the tabs; with
            // the 630 px from the example above, that is about 384 px and 246 px.
            workArea.RowStyles.Add(new RowStyle(SizeType.Percent, 61));
            workArea.RowStyles.Add(new RowStyle(SizeType.Percent, 39));
            root.Controls.Add(workArea, 0, 2);
            _sessionPanel = new GroupBox
            {
                Text = "Main Diagnostics",
                Dock = DockStyle.Fill,
                Padding = new Padding(8),
                Margin = new Padding(2, 0, 2, 6)
            };
            workArea.Controls.Add(_sessionPanel, 0, 0);

            var sessionLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, ColumnCount = 1, Padding = new Padding(6) };
            // Row 0 (44 px) holds the centered button bar, row 1 (26 px) holds the fault status
            // label, and row 2 takes the rest for the stacked middle views.
            sessionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
            sessionLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            sessionLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            _sessionPanel.Controls.Add(sessionLayout);

            _viewFaultsButton = null; _viewParamsButton = null;
            // Column index 3 is "Fault Finding", and the click handlers below check that index by
            // number, so inserting or reordering columns here would change which clicks open help
            // or trigger a rescan.
            _faultResultsGrid = MakeGrid(new[] { "Type", "Code", "Description", "Fault Finding" });
            ConfigureFaultResultsGridColumns();
            // HandleAllObd2FaultGridRescanClick gets the first chance and ends the click when it
            // returns true. Next, a click in column 3 whose trimmed text equals "Rescan" or
            // "Re-scan" in any letter case re-reads the faults, so a cell holding " rescan "
            // matches. A null cell becomes "" and does not match, and the row bounds check keeps
            // header clicks (row -1) from indexing Rows.
            _faultResultsGrid.CellClick += (sender, e) => {
                if (HandleAllObd2FaultGridRescanClick(e.RowIndex, e.ColumnIndex)) return;
                if (e.ColumnIndex == 3 && e.RowIndex >= 0 && e.RowIndex < _faultResultsGrid.Rows.Count) {
                    string actionText = (_faultResultsGrid.Rows[e.RowIndex].Cells[3].Value ?? "").ToString().Trim();
                    if (string.Equals(actionText, "Rescan", StringComparison.OrdinalIgnoreCase) || string.Equals(actionText, "Re-scan", StringComparison.OrdinalIgnoreCase)) {
                        RunMainDiagnosticButtonAction("Rescan Fault Codes", delegate {
                            ShowMiddleView("faults");
                            ReadFaultResults();
                        });
                        return;
                    }
                }
                // Every other click records the row for help, whatever the column, but only a
                // click in column 3 also opens the fault help.
                CaptureFaultHelpFromRow(e.RowIndex);
                if (e.ColumnIndex == 3) OpenSelectedFaultHelp();
            };
            // A double-click anywhere on a row opens the help, once the OBD2 rescan check has
            // passed on it.
            _faultResultsGrid.CellDoubleClick += (sender, e) => {
                if (HandleAllObd2FaultGridRescanClick(e.RowIndex, e.ColumnIndex)) return;
                CaptureFaultHelpFromRow(e.RowIndex);
                OpenSelectedFaultHelp();
            };
            _faultStatusLabel = new Label { Text = "Not read", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = System.Drawing.Color.DimGray, Padding = new Padding(2, 0, 0, 0) };

            // The two 50% columns share the space left after the auto-sized middle column equally,
            // which keeps the button flow centered whatever the form's width.
            var actionBar = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 3, Padding = new Padding(0, 4, 0, 4), Margin = new Padding(0) };
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            actionBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            actionBar.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Anchor None inside its auto-sized cell, together with GrowAndShrink and no wrapping,
            // keeps the buttons on one line at their natural width in the middle of the bar.
            var buttons = new FlowLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.None,
                Anchor = AnchorStyles.None,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            _liveButton = MakeActionButton("▷  Start Live Data", 150);
            _readParamsButton = MakeActionButton("Read Parameters", 145);
            _readFaultsButton = MakeActionButton("Read Faults", 120);
            _clearFaultsButton = MakeActionButton("Clear Results", 130);
            _printButton = MakeActionButton("Print", 115);
            _saveReportButton = MakeActionButton("Save Report", 130);
            _aiControlButton = MakeActionButton("AI", 72);
            _openHelpButton = MakeActionButton("Fault Finding", 135);
            _viewActuatorsButton = MakeActionButton("Actions", 130);
            _viewCyclesButton = null;
            _viewProgrammingButton = MakeActionButton("Coding", 120);
            _swFinderButton = MakeActionButton("SW Finder", 110);
            _viewProcedureButton = MakeActionButton("Procedure", 125);
            // Keep the centered action row evenly balanced even with the new SW Finder
            // button. This reduces the wide empty gap on the right side of the bar.
            ApplyCenteredButtonBarMargins(new[] { _liveButton, _readParamsButton, _readFaultsButton, _openHelpButton, _clearFaultsButton, _viewActuatorsButton, _viewProgrammingButton, _swFinderButton, _viewProcedureButton, _printButton, _saveReportButton, _aiControlButton });
            buttons.Controls.Add(_liveButton);
            buttons.Controls.Add(_readParamsButton);
            buttons.Controls.Add(_readFaultsButton);
            buttons.Controls.Add(_openHelpButton);
            buttons.Controls.Add(_clearFaultsButton);
            buttons.Controls.Add(_viewActuatorsButton);
            buttons.Controls.Add(_viewProgrammingButton);
            buttons.Controls.Add(_swFinderButton);
            buttons.Controls.Add(_viewProcedureButton);
            buttons.Controls.Add(_printButton);
            buttons.Controls.Add(_saveReportButton);
            if (_aiControlButton != null) buttons.Controls.Add(_aiControlButton);
            // Each main action goes through RunMainDiagnosticButtonAction with a label and a
            // delegate, so the work runs inside that shared wrapper and not directly in the click
            // event.
            _liveButton.Click += (s, e) => RunMainDiagnosticButtonAction("Start Live Data", delegate { StartLive(); });
            _readParamsButton.Click += (s, e) => RunMainDiagnosticButtonAction("Read Parameters", delegate { ReadParameterSnapshot(true); });
            _clearFaultsButton.Click += (s, e) => RunMainDiagnosticButtonAction("Clear Results", delegate { HandleClearResultsClick(); });
            _readFaultsButton.Click += (s, e) => RunMainDiagnosticButtonAction("Read Faults", delegate { ShowMiddleView("faults"); ReadFaultResults(); });
            // The catalogue check runs first and returns without changing anything if it fails;
            // _selectedFaultHelp is then cleared, so the catalogue opens for the current selection
            // and not for a fault row clicked earlier.
            _openHelpButton.Click += (s, e) =>
            {
                RunMainDiagnosticButtonAction("Fault Finding", delegate {
                    if (!EnsureCatalogueConnectedForMainDiagnostics("Fault Finding")) return;
                    _selectedFaultHelp = null;
                    OpenFaultFindingCatalogForCurrentSelection();
                });
            };
            // Both actuator and cycle rows are loaded before the "actuators" view is shown, so the
            // two grids are filled when they appear side by side; the safety message comes last.
            _viewActuatorsButton.Click += (s, e) => RunMainDiagnosticButtonAction("Actions", delegate {
                if (!EnsureCatalogueConnectedForMainDiagnostics("Actions")) return;
                LoadActuatorRowsFromDefinition();
                LoadCycleRowsFromDefinition();
                ShowMiddleView("actuators");
                SetStatus("Actions shown. Actuators and Cycles are available side by side.");
                AppendLog("Actions page opened: Actuators and Cycles shown side by side.");
                ShowActuatorSafetyMessage(false);
            });
            _viewProgrammingButton.Click += (s, e) => RunMainDiagnosticButtonAction("Coding", delegate {
                if (!EnsureCatalogueConnectedForMainDiagnostics("Coding")) return;
                LoadProgrammingCodingRowsFromDefinition();
                ShowMiddleView("programming");
                SetStatus("Coding shown. PRO license required. Click a guided procedure to continue.");
                AppendLog("Coding page opened.");
            });
            _swFinderButton.Click += (s, e) => RunMainDiagnosticButtonAction("SW Finder", delegate { OpenSwFinderDialog(); });
            // Like Actions and Coding, the Procedure page is gated by the catalogue check before
            // its rows are loaded and the "procedures" view is shown.
            _viewProcedureButton.Click += (s, e) => RunMainDiagnosticButtonAction("Procedure", delegate {
                    if (!EnsureCatalogueConnectedForMainDiagnostics("Procedure")) return;
                LoadGuidedProcedureRowsFromDefinition();
                ShowMiddleView("procedures");
                SetStatus("Procedure page shown. Guided procedures are ECU-based and ready.");
                AppendLog("Procedure page opened: ECU-based guided procedures loaded.");
            });
            _printButton.Click += (s, e) => RunMainDiagnosticButtonAction("Print", delegate { PrintCurrentReport(); });
            // Save Report and AI are the only buttons in this row whose clicks do not go through
            // RunMainDiagnosticButtonAction.
            _saveReportButton.Click += (s, e) => OpenSaveReportChoiceFromButton("Save Report");
            if (_aiControlButton != null) _aiControlButton.Click += (s, e) => OpenAiControlPanel();
            actionBar.Controls.Add(buttons, 1, 0);
            sessionLayout.Controls.Add(actionBar, 0, 0);
            sessionLayout.Controls.Add(_faultStatusLabel, 0, 1);

            // Parameter grid column indices are 0 Name, 1 Value, 2 Unit, 3 Min, 4 Max, 5 Address,
            // 6 View and 7 Select; the width and display-order code below uses these indices by
            // number.
            _paramGrid = MakeGrid(new[] { "Name", "Value", "Unit", "Min", "Max", "Address", "View", "Select" });
            _actuatorGrid = MakeGrid(new[] { "Actuator", "Description", "License", "Run" });
            _cycleGrid = MakeGrid(new[] { "Cycle", "Description", "License", "Run" });
            _programmingGrid = MakeGrid(new[] { TranslateUiRuntimeText("Function"), TranslateUiRuntimeText("Type"), "License", TranslateUiRuntimeText("Guided Procedure") });
            _procedureGrid = MakeGrid(new[] { TranslateUiRuntimeText("Procedure"), TranslateUiRuntimeText("Type") });
            MakeRunColumnButtonLike(_actuatorGrid);
            MakeRunColumnButtonLike(_cycleGrid);
            MakeFunctionColumnButtonLike(_programmingGrid);
            MakeFunctionColumnButtonLike(_procedureGrid);

            // Replace the Select column with a checkbox column shown at the grid's left side.
            try {
                // The text "Select" column at index 7 is removed, and a two-state checkbox column
                // is inserted at the same index, so the indices 0 to 7 keep their meaning. If any
                // step throws, the exception is swallowed and the grid carries on with whatever
                // columns it has.
                var selectCol = new DataGridViewCheckBoxColumn();
                selectCol.HeaderText = "Select";
                selectCol.Name = "Select";
                selectCol.Width = 58;
                selectCol.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                selectCol.TrueValue = true;
                selectCol.FalseValue = false;
                selectCol.ThreeState = false;
                _paramGrid.Columns.RemoveAt(7);
                _paramGrid.Columns.Insert(7, selectCol);
                _paramGrid.Columns[7].DisplayIndex = 0; // fixed at grid left
            } catch { }

            // Index 6 is passed along with the name "View", matching the fallback that
            // ParamColumnIndex uses in the click handlers below.
            MakeNamedColumnButtonLike(_paramGrid, "View", 6);
            // The License column (2) and Run column (3) get fixed widths, so the Actuator and
            // Description columns share the rest of the width; the cycle grid gets the same sizes
            // on the next lines.
            _actuatorGrid.Columns[2].Width = 230; _actuatorGrid.Columns[2].MinimumWidth = 140; _actuatorGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _actuatorGrid.Columns[3].Width = 72; _actuatorGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _cycleGrid.Columns[2].Width = 230; _cycleGrid.Columns[2].MinimumWidth = 140; _cycleGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _cycleGrid.Columns[3].Width = 72; _cycleGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            // Columns 1 and 2 here are the translated "Type" header and "License"; the Function
            // and Guided Procedure columns keep their own auto-size mode.
            _programmingGrid.Columns[1].Width = 230; _programmingGrid.Columns[1].MinimumWidth = 170; _programmingGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _programmingGrid.Columns[2].Width = 135; _programmingGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _procedureGrid.Columns[1].Width = 245; _procedureGrid.Columns[1].MinimumWidth = 180; _procedureGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _paramGrid.Columns[3].Width = 90; _paramGrid.Columns[3].MinimumWidth = 55; _paramGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _paramGrid.Columns[4].Width = 90; _paramGrid.Columns[4].MinimumWidth = 55; _paramGrid.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _paramGrid.Columns[6].Width = 120; _paramGrid.Columns[6].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            // Checkbox column is fixed width and visible by default; no hide logic.
            _paramGrid.Columns[7].Width = 58; _paramGrid.Columns[7].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            _paramGrid.RowHeadersVisible = false;
            _paramGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _paramGrid.ReadOnly = false;
            foreach (DataGridViewColumn col in _paramGrid.Columns) col.ReadOnly = true;
            _paramGrid.Columns[7].ReadOnly = true; // Select checkbox is toggled by the click handler
            _paramGrid.Columns[6].Visible = true; _paramGrid.Columns[7].Visible = true;
            // DisplayIndex changes only the visible order (Select, Name, Value, Unit, Min, Max,
            // Address, View), while the Columns indices stay the same. Name fills any spare width
            // with a floor of 260 px, and any failure here is swallowed.
            try {
                _paramGrid.Columns[7].DisplayIndex = 0; // Select
                _paramGrid.Columns[0].DisplayIndex = 1; // Name
                _paramGrid.Columns[1].DisplayIndex = 2; // Value
                _paramGrid.Columns[2].DisplayIndex = 3; // Unit
                _paramGrid.Columns[3].DisplayIndex = 4; // Min
                _paramGrid.Columns[4].DisplayIndex = 5; // Max
                _paramGrid.Columns[5].DisplayIndex = 6; // Address
                _paramGrid.Columns[5].MinimumWidth = 80; // address can be long/generic; keep it readable
                _paramGrid.Columns[6].DisplayIndex = 7; // View
                _paramGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill; _paramGrid.Columns[0].MinimumWidth = 260;
            } catch { }
            // Runs for each batch of added rows: for RowIndex 4 and RowCount 3 it styles rows 4, 5
            // and 6, and the Rows.Count bound stops early if the grid is shorter. Exceptions are
            // swallowed, so a styling failure never stops rows from being added.
            _paramGrid.RowsAdded += (sender, e) =>
            {
                try
                {
                    for (int i = e.RowIndex; i < e.RowIndex + e.RowCount && i < _paramGrid.Rows.Count; i++)
                        ApplyParameterGraphCell(_paramGrid.Rows[i]);
                }
                catch { }
            };
            // Only the last column (Run, index 3) starts an actuator or cycle, and header clicks
            // with row -1 are ignored.
            _actuatorGrid.CellClick += (sender, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == _actuatorGrid.Columns.Count - 1) RunActuatorRowClick(e.RowIndex); };
            _cycleGrid.CellClick += (sender, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == _cycleGrid.Columns.Count - 1) RunCycleRowClick(e.RowIndex); };
            // Unlike the actuator and cycle grids, the coding grid reacts to a click in any column
            // of a data row.
            _programmingGrid.CellClick += (sender, e) => { if (e.RowIndex >= 0) RunProgrammingRowClick(e.RowIndex); };

            // e.ColumnIndex is the index in Columns, not the display position, so the Select and
            // View columns are found by name, with 7 and 6 used if the name lookup fails. Because
            // of this, moving Select to the far left does not change which handler runs; View only
            // opens for rows where IsParameterActionCellActive is true.
            _paramGrid.CellClick += (sender, e) =>
            {
                if (e.RowIndex < 0) return;
                int selectIndex = ParamColumnIndex("Select", 7);
                int viewIndex = ParamColumnIndex("View", 6);
                if (e.ColumnIndex == selectIndex) ToggleParameterSelectForGraph(e.RowIndex);
                else if (e.ColumnIndex == viewIndex && IsParameterActionCellActive(e.RowIndex)) OpenLiveParameterViewForRow(e.RowIndex);
            };
            _paramGrid.CellDoubleClick += (sender, e) =>
            {
                if (e.RowIndex < 0) return;
                int viewIndex = ParamColumnIndex("View", 6);
                if (e.ColumnIndex == viewIndex && IsParameterActionCellActive(e.RowIndex)) OpenLiveParameterViewForRow(e.RowIndex);
            };
            // Committing as soon as the current cell becomes dirty pushes a checkbox change into
            // the cell value at once, rather than when the cell loses focus.
            _paramGrid.EditMode = DataGridViewEditMode.EditOnEnter;
            _paramGrid.CurrentCellDirtyStateChanged += (sender, e) => { try { if (_paramGrid != null && _paramGrid.IsCurrentCellDirty) _paramGrid.CommitEdit(DataGridViewDataErrorContexts.Commit); } catch { } };

            _procedureGrid.CellClick += (sender, e) => { if (e.RowIndex >= 0) SelectGuidedProcedureRow(e.RowIndex); };

            // All five views are added to the same panel and fill it; ShowMiddleView("faults")
            // runs right after the placeholder is set up, so the fault grid is the start-up view.
            _workshopPanel = BuildActuatorsCyclesMainDiagnosticsPanel();
            _procedurePanel = BuildProcedureMainDiagnosticsPanel();
            _middleContentPanel = new Panel { Dock = DockStyle.Fill };
            _middleContentPanel.Controls.Add(_faultResultsGrid);
            _middleContentPanel.Controls.Add(_paramGrid);
            _middleContentPanel.Controls.Add(_workshopPanel);
            _middleContentPanel.Controls.Add(_programmingGrid);
            _middleContentPanel.Controls.Add(_procedurePanel);
            sessionLayout.Controls.Add(_middleContentPanel, 0, 2);
            ClearFaultResultsPlaceholder();
            ShowMiddleView("faults");

            _tabs = new TabControl { Dock = DockStyle.Fill, Margin = new Padding(2, 0, 2, 0) };
            // The lower area holds the Log and ECU Info tabs.
            workArea.Controls.Add(_tabs, 0, 1);

            _infoGrid = MakeGrid(new[] { "Field", "Value" });
            // A fixed-width font with word wrap turned off keeps the raw log lines in their
            // columns, and long lines scroll sideways instead of wrapping.
            _rawLog = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, Font = new System.Drawing.Font("Consolas", 9F) };
            var logPage = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(0) };
            logPage.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            logPage.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var logButtons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 3, 0, 2) };
            // The Save Report button on the Log tab calls the same choice routine as the main
            // button row, under the same label.
            _saveRawLogButton = MakeActionButton("Save Report", 120);
            _saveRawLogButton.Click += (s, e) => OpenSaveReportChoiceFromButton("Save Report");
            _clearLogButton = MakeActionButton("Clear Log", 120);
            _clearLogButton.Click += (s, e) => ClearLogWindow();
            _liveRecordSwitch = new CheckBox { Text = "Record Live Data", AutoSize = false, Width = 150, Height = 28, Margin = new Padding(0, 7, 10, 0), Checked = false };
            // Turning recording on clears the stored samples and the min/max tables and resets the
            // start time, so a new recording never mixes in older samples. Turning it off keeps
            // the samples and only logs their count.
            _liveRecordSwitch.CheckedChanged += (s, e) =>
            {
                if (_liveRecordSwitch.Checked)
                {
                    _liveRecordingPoints.Clear();
                    _liveRecordMin.Clear();
                    _liveRecordMax.Clear();
                    _liveRecordingStart = DateTime.Now;
                    AppendLog("Live Data recording armed. Selected parameter rows will be recorded; if nothing is selected, all live values are recorded.");
                }
                else
                {
                    AppendLog("Live Data recording stopped. Samples: " + _liveRecordingPoints.Count);
                }
            };
            // The starting state comes from IsDeveloperMode and is set before the handler is
            // attached, so building the form does not call SetDeveloperModeRuntime; while
            // _updatingDeveloperModeSwitch is set, changing Checked from code is ignored by the
            // handler.
            _developerModeSwitch = new CheckBox { Text = "Developer mode", AutoSize = false, Width = 150, Height = 28, Margin = new Padding(0, 7, 10, 0), Checked = IsDeveloperMode() };
            _developerModeSwitch.CheckedChanged += (s, e) => { if (_updatingDeveloperModeSwitch) return; SetDeveloperModeRuntime(_developerModeSwitch.Checked, "developer-mode-checkbox"); };
            _saveLiveRecordingButton = MakeActionButton("Save Live", 105);
            _saveLiveRecordingButton.Click += (s, e) => SaveLiveRecordingAs();
            _playLiveRecordingButton = MakeActionButton("Playback", 105);
            _playLiveRecordingButton.Click += (s, e) => OpenLiveRecordingPlayback();
            logButtons.Controls.Add(_saveRawLogButton);
            logButtons.Controls.Add(_clearLogButton);
            logButtons.Controls.Add(_liveRecordSwitch);
            logButtons.Controls.Add(_developerModeSwitch);
            logButtons.Controls.Add(_saveLiveRecordingButton);
            logButtons.Controls.Add(_playLiveRecordingButton);
            logPage.Controls.Add(logButtons, 0, 0);
            logPage.Controls.Add(_rawLog, 0, 1);
            _tabs.TabPages.Add(MakePage("Log", logPage));
            _tabs.TabPages.Add(MakePage("ECU Info", _infoGrid));

            // Printing is drawn page by page in PrintDocument_PrintPage; this document object is
            // created once here, together with its name.
            _printDocument = new PrintDocument();
            _printDocument.DocumentName = "K-Diagnostics Mercedes SDx J2534 DEMO Report";
            _printDocument.PrintPage += new PrintPageEventHandler(PrintDocument_PrintPage);

            var statusBar = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 1, ColumnCount = 4, BackColor = this.BackColor, Padding = new Padding(0, 0, 0, 0) };
            // The fixed columns take 220 + 300 + 104 = 624 px, and the status text gets the rest
            // of the width; on a 1280 px wide bar that leaves 656 px, minus the root panel's
            // horizontal padding.
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300));
            statusBar.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
            // Readable status text, not a thin white/grey strip.
            _statusBox = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, ReadOnly = true, Text = "Ready", BackColor = this.BackColor };
            statusBar.Controls.Add(_statusBox, 0, 0);
            // The marquee bar stays hidden until code elsewhere makes it visible, so the status
            // bar shows no animation at start-up.
            _modeSwitchProgress = new ProgressBar
            {
                Dock = DockStyle.Fill,
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 28,
                Visible = false,
                Margin = new Padding(6, 5, 10, 5)
            };
            statusBar.Controls.Add(_modeSwitchProgress, 1, 0);

            // The bottom status line shows the current action text next to a small action LED,
            // beside the connection LEDs.
            var actionBox = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(4, 0, 0, 0), Margin = new Padding(0) };
            // The action LED is built with the same helper as the three connection LEDs, so all
            // four dots look alike.
            _actionDot = MakeConnectionDot();
            _actionLabel = new Label { Text = "Action idle", AutoSize = false, Width = 260, Height = 22, Margin = new Padding(0, 2, 0, 0), TextAlign = ContentAlignment.MiddleLeft, ForeColor = System.Drawing.Color.DimGray };
            actionBox.Controls.Add(_actionDot);
            actionBox.Controls.Add(_actionLabel);
            statusBar.Controls.Add(actionBox, 2, 0);

            // Three tiny bottom-right connection LEDs; clicking the green LED toggles dark mode.
            var ecuIndicatorBox = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(18, 0, 0, 0), Margin = new Padding(0) };
            // The LEDs are added left to right as red, yellow, green, and only the green one gets
            // a hand cursor and a click handler.
            _redDot = MakeConnectionDot();
            _yellowDot = MakeConnectionDot();
            _greenDot = MakeConnectionDot();
            _greenDot.Cursor = Cursors.Hand;
            _greenDot.Click += (s, e) => ToggleDarkModeFromGreenLightSecret();
            ecuIndicatorBox.Controls.Add(_redDot);
            ecuIndicatorBox.Controls.Add(_yellowDot);
            ecuIndicatorBox.Controls.Add(_greenDot);
            statusBar.Controls.Add(ecuIndicatorBox, 3, 0);
            root.Controls.Add(statusBar, 0, 3);
            // These calls come last because they act on controls created above: the connection
            // dots must exist before they are colored, and ApplyLanguage must run after every text
            // is set so that all of it is translated.
            UpdateConnectionLights();
            SetActionStatus("Action idle", System.Drawing.Color.Gainsboro);
            ApplyLanguage();
        }
    }
}
