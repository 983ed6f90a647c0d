/*
 * Runs a modal guided fault-finding dialog for one fault. Step objects from BuildFaultFindingSteps
 * fill a checklist grid, one row per step, each row tagged with its step. Single-slot arrays
 * captured by every handler hold the shared state: the active step index, what the lower grid now
 * shows, and the last step announced as progress. Button and grid handlers write a step's Result
 * or move the index, then call refresh, which re-renders the details text, selection, button
 * states and lower grid from that state. After ShowDialog returns, the main window switches to its
 * faults view and the using blocks dispose every control.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns without showing anything when there is no fault or no step to walk through;
        /// otherwise blocks until the dialog is closed.
        /// </summary>
        private void ShowFaultFindingDialog(FaultDef fault)
        {
            if (fault == null)
            {
                return;
            }
            var steps = BuildFaultFindingSteps(fault);
            // An empty list has to stop here: refresh would clamp the index to Count - 1 = -1 and
            // then index steps[-1], which throws.
            if (steps == null || steps.Count == 0)
            {
                return;
            }
            // Every control lives in this using chain, so all are disposed once ShowDialog
            // returns. The header arrays fix column order, and later code reads columns by index:
            // 0 number, 1 step, 2 action, 3 result in the checklist grid, with the last column
            // acting as Run in the lower grid.
            using (var titleFont = new Font("Segoe UI", 15, FontStyle.Bold))
            using (var subTitleFont = new Font("Segoe UI", 9.5f, FontStyle.Regular))
            using (var detailsFont = new Font("Segoe UI", 9.2f, FontStyle.Regular))
            using (var dlg = new Form())
            using (var root = new TableLayoutPanel())
            using (var titleBar = new Panel())
            using (var titleIcon = new PictureBox())
            using (var titleLabel = new Label())
            using (var subTitle = new Label())
            using (var split = new SplitContainer())
            using (var left = new TableLayoutPanel())
            using (var stepBox = new GroupBox())
            using (var stepGrid = MakeGrid(new[]
            {
                "No",
                ManualFunctionTranslation("Fault Finding Step", SelectedDisplayLanguageCode()),
                ManualFunctionTranslation("Action", SelectedDisplayLanguageCode()),
                ManualFunctionTranslation("Result", SelectedDisplayLanguageCode())
            }))
            using (var importedActionsGroup = new GroupBox())
            using (var importedActionsGrid = MakeGrid(new[]
            {
                TextTypeColumnTitle(),
                ManualFunctionTranslation("Name", SelectedDisplayLanguageCode()),
                ManualFunctionTranslation("License", SelectedDisplayLanguageCode()),
                ManualFunctionTranslation("Run", SelectedDisplayLanguageCode())
            }))
            using (var detailsGroup = new GroupBox())
            using (var detailsBox = new RichTextBox())
            using (var buttonPanel = new FlowLayoutPanel())
            using (var showLiveButton = MakeActionButton(ManualFunctionTranslation("Show Live", SelectedDisplayLanguageCode()), 130))
            using (var actionButton = MakeActionButton(ManualFunctionTranslation("Import Actions", SelectedDisplayLanguageCode()), 140))
            using (var clearReReadButton = MakeActionButton(ManualFunctionTranslation("Clear + Re-read", SelectedDisplayLanguageCode()), 145))
            using (var okButton = MakeActionButton(ManualFunctionTranslation("Confirm OK", SelectedDisplayLanguageCode()), 125))
            using (var ngButton = MakeActionButton(ManualFunctionTranslation("Not OK", SelectedDisplayLanguageCode()), 105))
            using (var nextButton = MakeActionButton(ManualFunctionTranslation("Next", SelectedDisplayLanguageCode()), 90))
            using (var closeButton = MakeActionButton(ManualFunctionTranslation("Close", SelectedDisplayLanguageCode()), 90))
            {
                // Each array holds its value in slot 0: the active step index, a tag for what the
                // lower grid shows ("actions", "live:i" or "manual:i"), and the last step key
                // announced as progress.
                string[] lowerGridMode;
                int[] activeIndex;
                string[] lastProgressKey;
                // refresh calls the other two delegates, so both are assigned before refresh first
                // runs at the end of setup.
                System.Action importActions;
                System.Action showManualStepBox;
                System.Action refresh;

                dlg.Text = TextFaultFindingTitle();
                // Copying the owner's icon is best effort; on failure the dialog keeps its default
                // icon.
                try { dlg.Icon = this.Icon; } catch { }
                dlg.StartPosition = FormStartPosition.CenterScreen;
                dlg.FormBorderStyle = FormBorderStyle.Sizable;
                dlg.MinimizeBox = false;
                dlg.MaximizeBox = true;
                dlg.ClientSize = new Size(1500, 860);
                dlg.MinimumSize = new Size(1280, 740);
                dlg.BackColor = Dm(Color.White, DarkBase);
                try { if (this._darkModeEnabled) { this.ApplyDarkTheme(dlg); } } catch { }

                root.Dock = DockStyle.Fill;
                // Four rows: title bar 58 px, subtitle 38 px, the split content taking all
                // remaining height, and the button bar 58 px.
                root.RowCount = 4;
                root.ColumnCount = 1;
                root.Padding = new Padding(14);
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38f));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 58f));
                dlg.Controls.Add(root);

                titleBar.Dock = DockStyle.Fill;
                titleBar.Padding = new Padding(0);

                titleIcon.Dock = DockStyle.Left;
                titleIcon.Width = 52;
                titleIcon.SizeMode = PictureBoxSizeMode.CenterImage;
                try { if (this.Icon != null) titleIcon.Image = this.Icon.ToBitmap(); } catch { }

                titleLabel.Text = TextFaultFindingTitle();
                titleLabel.Font = titleFont;
                titleLabel.Dock = DockStyle.Fill;
                titleLabel.TextAlign = ContentAlignment.MiddleLeft;
                titleLabel.Padding = new Padding(10, 0, 0, 0);
                titleBar.Controls.Add(titleLabel);
                // Docked controls added later are laid out first, so the icon, added after the
                // label, claims the left 52 px and the Fill label takes what remains.
                titleBar.Controls.Add(titleIcon);
                root.Controls.Add(titleBar, 0, 0);

                // The shown code falls back from code to id to address, so a fault with no code
                // still shows its id.
                string code = FormatValue(fault.code ?? fault.id ?? fault.address);
                string desc = FaultDescriptionForLanguage(fault);
                // The description part and its separator are left out when the description is
                // blank, so the subtitle never ends in a dangling "|".
                subTitle.Text = CurrentEcuTitle() + "  |  " + TextFaultCodeLabel() + " " + code + (string.IsNullOrWhiteSpace(desc) ? string.Empty : "  |  " + desc);
                subTitle.Dock = DockStyle.Fill;
                subTitle.TextAlign = ContentAlignment.MiddleLeft;
                subTitle.ForeColor = Color.DimGray;
                subTitle.Font = subTitleFont;
                root.Controls.Add(subTitle, 0, 1);

                split.Dock = DockStyle.Fill;
                split.Orientation = Orientation.Vertical;
                split.FixedPanel = FixedPanel.None;
                // Minimum sizes stay small here because the final width is not known yet; the
                // Shown handler sets the real splitter position and raises these minimums.
                split.Panel1MinSize = 25;
                split.Panel2MinSize = 25;
                split.SplitterWidth = 8;
                split.Panel1.Padding = new Padding(0, 0, 8, 0);
                split.Panel2.Padding = new Padding(8, 0, 0, 0);
                root.Controls.Add(split, 0, 2);

                left.Dock = DockStyle.Fill;
                left.RowCount = 2;
                left.ColumnCount = 1;
                // The checklist takes 43 % of the left column's height and the lower grid the
                // remaining 57 %.
                left.RowStyles.Add(new RowStyle(SizeType.Percent, 43f));
                left.RowStyles.Add(new RowStyle(SizeType.Percent, 57f));
                split.Panel1.Controls.Add(left);

                stepBox.Text = ManualFunctionTranslation("Fault Finding checklist", SelectedDisplayLanguageCode());
                stepBox.Dock = DockStyle.Fill;
                stepBox.Padding = new Padding(8);
                stepBox.Margin = new Padding(0, 0, 0, 8);
                stepBox.Controls.Add(stepGrid);
                left.Controls.Add(stepBox, 0, 0);
                stepGrid.Columns[0].Width = 48;
                stepGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                stepGrid.Columns[2].Width = 135;
                stepGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                stepGrid.Columns[3].Width = 190;
                stepGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                stepGrid.Columns[3].MinimumWidth = 190;
                stepGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                stepGrid.RowTemplate.Height = 32;
                stepGrid.MultiSelect = false;
                // Row i of the grid is step i, which the selection handler and refresh rely on
                // when they use a row index as a step index.
                for (int i = 0; i < steps.Count; i++)
                {
                    int rowIndex = stepGrid.Rows.Add((i + 1).ToString(), TranslateFaultFindingJapaneseInline(steps[i].Title), TranslateFaultFindingJapaneseInline(steps[i].Action), TranslateFaultFindingJapaneseInline(steps[i].Result));
                    // The tag is attached only to a row index that exists in the grid.
                    if (rowIndex >= 0 && rowIndex < stepGrid.Rows.Count)
                    {
                        stepGrid.Rows[rowIndex].Tag = steps[i];
                    }
                }

                importedActionsGroup.Text = TranslateUiRuntimeText("Imported Actions / Cycles for this fault");
                importedActionsGroup.Dock = DockStyle.Fill;
                importedActionsGroup.Padding = new Padding(8);
                importedActionsGroup.Margin = new Padding(0, 0, 0, 0);
                importedActionsGroup.Controls.Add(importedActionsGrid);
                left.Controls.Add(importedActionsGroup, 0, 1);
                importedActionsGrid.Columns[0].Width = 85;
                importedActionsGrid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                importedActionsGrid.Columns[2].Width = 170;
                importedActionsGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                importedActionsGrid.Columns[3].Width = 76;
                importedActionsGrid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                importedActionsGrid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                importedActionsGrid.MultiSelect = false;
                // Run-column styling is applied before any row is added.
                MakeRunColumnButtonLike(importedActionsGrid);
                // Placeholder row with no Tag. Clicking its last column still reaches the Run path
                // in the CellClick handler.
                importedActionsGrid.Rows.Add(TranslateUiRuntimeText("Info"), TranslateUiRuntimeText("Select step 5 or click Import Actions to load matching actuators/cycles here."), "", "");

                detailsGroup.Text = ManualFunctionTranslation("Fault Finding Guide", SelectedDisplayLanguageCode());
                detailsGroup.Dock = DockStyle.Fill;
                detailsGroup.Padding = new Padding(8);
                detailsGroup.Controls.Add(detailsBox);
                split.Panel2.Controls.Add(detailsGroup);

                detailsBox.Dock = DockStyle.Fill;
                detailsBox.Multiline = true;
                detailsBox.ReadOnly = true;
                detailsBox.ScrollBars = RichTextBoxScrollBars.Vertical;
                detailsBox.WordWrap = true;
                detailsBox.Font = detailsFont;
                detailsBox.BackColor = Dm(Color.White, DarkInput);
                detailsBox.BorderStyle = BorderStyle.FixedSingle;
                detailsBox.Margin = new Padding(0);
                detailsBox.DetectUrls = false;

                buttonPanel.Dock = DockStyle.Fill;
                buttonPanel.FlowDirection = FlowDirection.LeftToRight;
                buttonPanel.WrapContents = false;
                buttonPanel.Padding = new Padding(0, 8, 0, 0);
                // Bar order, left to right: live, import, clear and re-read, OK, Not OK, Next,
                // Close.
                ApplyCenteredButtonBarMargins(new Button[] { showLiveButton, actionButton, clearReReadButton, okButton, ngButton, nextButton, closeButton });
                buttonPanel.Controls.Add(showLiveButton);
                buttonPanel.Controls.Add(actionButton);
                buttonPanel.Controls.Add(clearReReadButton);
                buttonPanel.Controls.Add(okButton);
                buttonPanel.Controls.Add(ngButton);
                buttonPanel.Controls.Add(nextButton);
                buttonPanel.Controls.Add(closeButton);
                root.Controls.Add(buttonPanel, 0, 3);

                // The index starts at the first step. The empty mode and key make the first
                // refresh always announce progress and fill the lower grid.
                activeIndex = new int[] { 0 };
                lowerGridMode = new string[] { string.Empty };
                lastProgressKey = new string[] { string.Empty };
                // Loads matching actions into the lower grid and records the "actions" mode, so
                // later refreshes of an IMPORT ACTIONS step leave the list as it is.
                importActions = delegate
                {
                    LoadFaultFindingImportedActionsGrid(fault, importedActionsGrid);
                    importedActionsGroup.Text = TranslateUiRuntimeText("Imported Actions / Cycles for this fault - use Run here");
                    lowerGridMode[0] = "actions";
                };
                // Replaces the lower grid with a single row holding the active step's title and
                // result. Columns are reconfigured first because a live or actions load may have
                // left a different column layout.
                showManualStepBox = delegate
                {
                    FaultFindingStep s = steps[activeIndex[0]];
                    ConfigureFaultFindingActionGridColumns(importedActionsGrid);
                    importedActionsGrid.Rows.Clear();
                    importedActionsGroup.Text = ManualFunctionTranslation("Fault Finding step result", SelectedDisplayLanguageCode());
                    importedActionsGrid.Rows.Add(TranslateUiRuntimeText("Step"), s != null ? TranslateFaultFindingJapaneseInline(s.Title) : string.Empty, s != null ? TranslateFaultFindingJapaneseInline(s.Result ?? string.Empty) : string.Empty, "");
                    // The mode includes the step index, so moving to another manual step rebuilds
                    // the box while repeated refreshes on the same step do not.
                    lowerGridMode[0] = "manual:" + activeIndex[0].ToString();
                };
                // Central re-render, called after every state change. It clamps the index,
                // announces progress on a real step change, and rebuilds the guide text,
                // selection, button states and lower grid.
                refresh = delegate
                {
                    // Clamp example: with 6 steps, an index of 7 becomes 5 and an index of -1
                    // becomes 0.
                    if (activeIndex[0] < 0) activeIndex[0] = 0;
                    if (activeIndex[0] >= steps.Count) activeIndex[0] = steps.Count - 1;
                    FaultFindingStep current = steps[activeIndex[0]];
                    // A null step leaves the whole UI, including button states, as it was.
                    if (current == null) return;
                    // The key combines index and title, so a refresh on the same step announces
                    // nothing. Example: OK on the last step does not advance, and the following
                    // refresh pulses no progress.
                    string progressKey = activeIndex[0].ToString() + ":" + (current.Title ?? string.Empty);
                    if (!string.Equals(lastProgressKey[0], progressKey, StringComparison.OrdinalIgnoreCase))
                    {
                        lastProgressKey[0] = progressKey;
                        PulseFaultFindingProgress("step " + (activeIndex[0] + 1).ToString() + " / " + steps.Count.ToString());
                    }
                    // Step numbers shown to the user are 1-based: index 0 is "1 of Count".
                    detailsBox.Text = BuildFaultFindingDetailsText(fault, current, activeIndex[0] + 1, steps.Count);
                    try
                    {
                        // The caret moves back to the start so the new guide text is shown from
                        // the top; any failure here is ignored.
                        detailsBox.SelectionStart = 0;
                        detailsBox.SelectionLength = 0;
                        detailsBox.ScrollToCaret();
                    }
                    catch { }
                    // Selecting the row here raises SelectionChanged. That handler does nothing
                    // because the row index already equals activeIndex, which prevents a refresh
                    // loop.
                    if (activeIndex[0] >= 0 && activeIndex[0] < stepGrid.Rows.Count)
                    {
                        stepGrid.ClearSelection();
                        stepGrid.Rows[activeIndex[0]].Selected = true;
                        stepGrid.CurrentCell = stepGrid.Rows[activeIndex[0]].Cells[1];
                    }
                    // Each action button is enabled only when the step's Action matches its
                    // keyword, ignoring case. Next is disabled on the last step.
                    showLiveButton.Enabled = string.Equals(current.Action, "SHOW LIVE", StringComparison.OrdinalIgnoreCase);
                    actionButton.Enabled = string.Equals(current.Action, "IMPORT ACTIONS", StringComparison.OrdinalIgnoreCase);
                    clearReReadButton.Enabled = string.Equals(current.Action, "CLEAR + RE-READ", StringComparison.OrdinalIgnoreCase);
                    nextButton.Enabled = activeIndex[0] < steps.Count - 1;
                    // Unlike the other branches, a live step reloads the live parameter grid on
                    // every refresh, with no check of the current mode.
                    if (string.Equals(current.Action, "SHOW LIVE", StringComparison.OrdinalIgnoreCase))
                    {
                        LoadFaultFindingLiveParametersGrid(fault, current, importedActionsGrid);
                        importedActionsGroup.Text = TranslateFaultFindingBlockForUi("Involved Live Parameters for this fault");
                        lowerGridMode[0] = "live:" + activeIndex[0].ToString();
                    }
                    else if (string.Equals(current.Action, "IMPORT ACTIONS", StringComparison.OrdinalIgnoreCase))
                    {
                        // Imports only when the grid is not already in actions mode, so a refresh
                        // does not rebuild a list that is already loaded.
                        if (!string.Equals(lowerGridMode[0], "actions", StringComparison.OrdinalIgnoreCase))
                        {
                            importActions();
                        }
                    }
                    else
                    {
                        if (!string.Equals(lowerGridMode[0], "manual:" + activeIndex[0].ToString(), StringComparison.OrdinalIgnoreCase))
                        {
                            showManualStepBox();
                        }
                    }
                };

                // Only a user selection of a different valid row moves the index and re-renders.
                // The selection refresh makes itself is filtered out by the idx != activeIndex
                // test.
                stepGrid.SelectionChanged += delegate { if (stepGrid.SelectedRows.Count > 0) { int idx = stepGrid.SelectedRows[0].Index; if (idx >= 0 && idx < steps.Count && idx != activeIndex[0]) { activeIndex[0] = idx; refresh(); } } };
                // Clicks on rows tagged with a live candidate go to View, Graph or Show/Unshow by
                // column. On any other row, only a click in the last column runs that row's
                // action.
                importedActionsGrid.CellClick += delegate (object s, DataGridViewCellEventArgs e)
                {
                    // Header clicks arrive with RowIndex -1 and are ignored, as are clicks on a
                    // grid with no columns.
                    if (e.RowIndex < 0 || importedActionsGrid.Columns.Count == 0)
                    {
                        return;
                    }
                    FaultFindingLiveParamCandidate live = importedActionsGrid.Rows[e.RowIndex].Tag as FaultFindingLiveParamCandidate;
                    if (live != null)
                    {
                        try
                        {
                            // With six or more columns, the last three are View, Graph and Show.
                            // Example: 6 columns gives view 3, graph 4 and show 5. With fewer
                            // columns, view and graph are -1 and never match a clicked column.
                            int viewCol = importedActionsGrid.Columns.Count >= 6 ? importedActionsGrid.Columns.Count - 3 : -1;
                            int graphCol = importedActionsGrid.Columns.Count >= 6 ? importedActionsGrid.Columns.Count - 2 : -1;
                            int showCol = importedActionsGrid.Columns.Count - 1;
                            if (e.ColumnIndex == viewCol)
                            {
                                OpenFaultFindingLiveParameterView(live);
                                return;
                            }
                            if (e.ColumnIndex == graphCol)
                            {
                                OpenFaultFindingLiveParameterGraph(live);
                                return;
                            }
                            if (e.ColumnIndex != showCol)
                            {
                                return;
                            }
                            // The Show cell reads "Unshow" when this parameter is currently the
                            // one shown, so a click on it hides the parameter again.
                            string showState = Convert.ToString(importedActionsGrid.Rows[e.RowIndex].Cells[showCol].Value);
                            FaultFindingStep current = steps[activeIndex[0]];
                            if (string.Equals(showState, "Unshow", StringComparison.OrdinalIgnoreCase))
                            {
                                importedActionsGrid.Rows[e.RowIndex].Cells[showCol].Value = "Show";
                                // Hiding clears the step result only when it begins with "Live:",
                                // so a result recorded any other way stays.
                                if (current != null && current.Result != null && current.Result.StartsWith("Live:", StringComparison.OrdinalIgnoreCase))
                                {
                                    current.Result = string.Empty;
                                    stepGrid.Rows[activeIndex[0]].Cells[3].Value = string.Empty;
                                }
                                this.SetStatus("Fault Finding live parameter hidden: " + live.Name);
                                return;
                            }
                            // Only one parameter is shown at a time: every live row is reset to
                            // "Show" before the clicked row is marked "Unshow".
                            foreach (DataGridViewRow row in importedActionsGrid.Rows)
                            {
                                if (row != null && row.Tag is FaultFindingLiveParamCandidate && row.Cells.Count > showCol)
                                {
                                    row.Cells[showCol].Value = "Show";
                                }
                            }
                            // RowIndex refers to a row of the main window's parameter grid. That
                            // row is selected there only when the index is inside that grid's
                            // bounds.
                            if (_paramGrid != null && live.RowIndex >= 0 && live.RowIndex < _paramGrid.Rows.Count)
                            {
                                _paramGrid.ClearSelection();
                                _paramGrid.Rows[live.RowIndex].Selected = true;
                                _paramGrid.CurrentCell = _paramGrid.Rows[live.RowIndex].Cells[0];
                            }
                            if (current != null)
                            {
                                // The step result becomes the formatted live value and is mirrored
                                // into the checklist's result column.
                                current.Result = FormatFaultFindingLiveCandidateResult(live);
                            }
                            stepGrid.Rows[activeIndex[0]].Cells[3].Value = current != null ? current.Result : string.Empty;
                            importedActionsGrid.Rows[e.RowIndex].Cells[showCol].Value = "Unshow";
                            this.SetStatus("Fault Finding live parameter shown: " + live.Name);
                        }
                        catch { }
                        return;
                    }
                    // For untagged rows, the last column acts as Run.
                    if (e.ColumnIndex == importedActionsGrid.Columns.Count - 1)
                    {
                        RunFaultFindingImportedActionRow(importedActionsGrid, e.RowIndex);
                    }
                };
                // Records a positive answer, logs it with the fault code and advances one step. On
                // the last step the index stays where it is.
                okButton.Click += delegate
                {
                    FaultFindingStep s = steps[activeIndex[0]];
                    s.Result = FaultFindingAnswerResult(s, true);
                    stepGrid.Rows[activeIndex[0]].Cells[3].Value = s.Result;
                    AppendLog("Fault Finding OK: " + s.Title + " / " + code + " / " + s.Result);
                    if (activeIndex[0] < steps.Count - 1) activeIndex[0]++;
                    refresh();
                };
                // Records a negative answer and reports where the walk stopped. The index does not
                // move, so the same step stays active.
                ngButton.Click += delegate
                {
                    FaultFindingStep s = steps[activeIndex[0]];
                    s.Result = FaultFindingAnswerResult(s, false);
                    stepGrid.Rows[activeIndex[0]].Cells[3].Value = s.Result;
                    AppendLog("Fault Finding Not OK: " + s.Title + " / " + code + " / " + s.Result);
                    SetStatus("Fault Finding stopped at: " + s.Title);
                    refresh();
                };
                // Moves forward without recording any result for the step being left.
                nextButton.Click += delegate
                {
                    if (activeIndex[0] < steps.Count - 1) activeIndex[0]++;
                    refresh();
                };
                closeButton.Click += delegate { dlg.Close(); };
                // Loads live parameters for the current step and marks the grid as live for this
                // index. The step's stored result is written back into its row, and the status
                // line is shown in Japanese or translated English.
                showLiveButton.Click += delegate
                {
                    FaultFindingStep current = steps[activeIndex[0]];
                    LoadFaultFindingLiveParametersGrid(fault, current, importedActionsGrid);
                    importedActionsGroup.Text = TranslateFaultFindingBlockForUi("Involved Live Parameters for this fault");
                    lowerGridMode[0] = "live:" + activeIndex[0].ToString();
                    if (activeIndex[0] >= 0 && activeIndex[0] < stepGrid.Rows.Count) stepGrid.Rows[activeIndex[0]].Cells[3].Value = current.Result;
                    SetStatus(IsJapaneseUiLanguage()
                        ? "このステップの故障診断ライブパラメータを読み込みました。一致する値で表示を使用してください。"
                        : TranslateFaultFindingBlockForUi("Fault Finding live parameters loaded for this step. Use Show on the matching value."));
                };
                // The button is enabled only on IMPORT ACTIONS steps, so the refresh that follows
                // finds mode "actions" and keeps the freshly imported list.
                actionButton.Click += delegate
                {
                    importActions();
                    SetStatus(IsJapaneseUiLanguage()
                        ? "一致するアクション/サイクルを故障診断ウィンドウに読み込みました。ウィンドウ内の実行を使用してください。"
                        : TranslateFaultFindingBlockForUi("Fault Finding imported matching Actions/Cycles. Use Run inside the Fault Finding window."));
                    AppendLog("Fault Finding imported Actions/Cycles for: " + code);
                    refresh();
                };

                // Enabled only on CLEAR + RE-READ steps. After clearing and re-reading, the step
                // is marked "Done" and the checklist row is updated before the re-render.
                clearReReadButton.Click += delegate
                {
                    ClearAndReReadFromFaultFinding();
                    FaultFindingStep current = steps[activeIndex[0]];
                    current.Result = "Done";
                    stepGrid.Rows[activeIndex[0]].Cells[3].Value = current.Result;
                    refresh();
                };

                // The splitter can be placed once the dialog is shown and the container has its
                // real width. Example for an available width of 1472 with an 8 px splitter: 1472 >
                // 560 + 650 + 8, so the distance is 0.49 × 1472 = 721, already within 620–740 and
                // below 1472 − 650 − 8 = 814. Panel1MinSize then becomes 560 and Panel2MinSize
                // becomes 650.
                dlg.Shown += delegate
                {
                    try
                    {
                        int available = split.ClientSize.Width;
                        int splitter = Math.Max(4, split.SplitterWidth);
                        int minLeft = 560;
                        int minRight = 650;
                        if (available > minLeft + minRight + splitter)
                        {
                            int distance = (int)(available * 0.49);
                            if (distance < 620) distance = 620;
                            if (distance > 740) distance = 740;
                            int maxDistance = available - minRight - splitter;
                            if (distance > maxDistance) distance = maxDistance;
                            if (distance < minLeft) distance = minLeft;
                            split.SplitterDistance = distance;
                            // The minimums are raised only after the distance is set, and each is
                            // capped by the space its panel actually has.
                            split.Panel1MinSize = Math.Min(minLeft, Math.Max(25, split.SplitterDistance));
                            split.Panel2MinSize = Math.Min(minRight, Math.Max(25, available - split.SplitterDistance - splitter));
                        }
                        else if (available > 300)
                        {
                            int distance = Math.Max(150, (int)(available * 0.50));
                            int maxDistance = Math.Max(50, available - 160 - splitter);
                            if (distance > maxDistance) distance = maxDistance;
                            if (distance < 50) distance = 50;
                            split.SplitterDistance = distance;
                        }
                    }
                    catch (Exception ex)
                    {
                        AppendLog("Fault Finding layout warning: " + ex.Message);
                    }
                };

                // The first render happens before the dialog appears, so the guide text, selection
                // and lower grid are already filled when it opens.
                refresh();
                SetStatus(IsJapaneseUiLanguage()
                    ? "故障診断を開きました: " + code + "。チェックリストに従ってOK確認 / NGを選択してください。"
                    : TranslateFaultFindingBlockForUi("Fault Finding opened for " + code + ". Follow the checklist and confirm OK / Not OK."));
                AppendLog("Fault Finding opened: " + code + " / " + CurrentEcuTitle());
                dlg.ShowDialog();
                Image titleImage = titleIcon.Image;
                titleIcon.Image = null;
                if (titleImage != null) titleImage.Dispose();
                // Runs after the modal dialog closes; a failure while switching the main view is
                // ignored.
                try { this.ShowMiddleView("faults"); } catch { }
            }
        }
    }
}
