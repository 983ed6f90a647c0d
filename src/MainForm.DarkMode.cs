/*
 * Lets the user switch the main window between a light and a dark look, and paints the dark look
 * across the whole control tree. The selector builds a modal dialog at run time with two preview
 * panels. Clicking anywhere on a panel updates a captured flag and the highlight. Save passes that
 * flag to a routine that writes the setting, removes it from the other settings files, saves the
 * remaining settings, logs the change and queues an application restart. Applying dark mode reads
 * the setting, recolours the form and walks every child control, hooking ControlAdded so that
 * later controls are themed too. Colours are replaced only when the neutral-colour tests treat
 * them as default light backgrounds or dark text, so deliberately set colours are kept.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
                /// <summary>
                /// Reads the stored mode to preselect a panel, then shows the dialog modally. Any
                /// exception, including one from reading the setting, is swallowed, so the dialog
                /// simply does not appear.
                /// </summary>
                private void ShowUiModeSelectorFromGreenLightSecret()
        {
            bool selectedDark;
            try
            {
                // The lambdas below capture selectedDark. Save writes whatever it holds when
                // clicked, which is the stored value if the user never clicks a panel.
                selectedDark = ReadDarkModeSetting();

                // ShowDialog does not dispose a form, so the using block disposes the dialog and
                // its child controls once it closes.
                using (Form dlg = new Form())
                {
                    dlg.Text = "Select UI mode";
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dlg.MinimizeBox = false;
                    dlg.MaximizeBox = false;
                    dlg.ShowInTaskbar = false;
                    dlg.ClientSize = new Size(820, 430);
                    // The dialog's own colours follow the stored mode, not the choice made inside
                    // it, so clicking a panel never recolours the dialog.
                    dlg.BackColor = selectedDark ? DarkBase : SystemColors.Control;
                    dlg.ForeColor = selectedDark ? DarkText : SystemColors.ControlText;
                    dlg.Font = this.Font;

                    Label title = new Label();
                    title.Text = "Select UI mode";
                    title.Font = new Font(this.Font.FontFamily, 12f, FontStyle.Bold);
                    title.AutoSize = false;
                    title.TextAlign = ContentAlignment.MiddleLeft;
                    title.SetBounds(18, 14, 500, 28);
                    dlg.Controls.Add(title);

                    Label info = new Label();
                    info.Text = "Choose Light or Dark mode. The selection is saved to settings.ini and the UI reloads.";
                    info.AutoSize = false;
                    info.TextAlign = ContentAlignment.MiddleLeft;
                    info.SetBounds(18, 42, 760, 24);
                    dlg.Controls.Add(info);

                    // Exactly one panel starts highlighted: the light panel when the stored value
                    // is false, the dark panel when it is true.
                    Panel lightPanel = CreateUiModeChoicePanel("Light Mode", false, !selectedDark);
                    Panel darkPanel = CreateUiModeChoicePanel("Dark Mode", true, selectedDark);
                    // The panels are 370 wide at x 24 and x 426, ending at 394 and 796, inside the
                    // 820-wide client area. Each one's 348-wide preview sits 10 pixels in from its
                    // edge.
                    lightPanel.SetBounds(24, 76, 370, 270);
                    darkPanel.SetBounds(426, 76, 370, 270);
                    dlg.Controls.Add(lightPanel);
                    dlg.Controls.Add(darkPanel);

                    // The bar stays hidden until the first progress step of the save routine makes
                    // it visible.
                    ProgressBar progress = new ProgressBar();
                    progress.Minimum = 0;
                    progress.Maximum = 100;
                    progress.Value = 0;
                    progress.Style = ProgressBarStyle.Continuous;
                    progress.Visible = false;
                    progress.SetBounds(24, 356, 520, 18);
                    dlg.Controls.Add(progress);

                    Label status = new Label();
                    status.AutoSize = false;
                    status.TextAlign = ContentAlignment.MiddleLeft;
                    status.Text = "Ready.";
                    status.SetBounds(24, 378, 520, 24);
                    dlg.Controls.Add(status);

                    Button save = new Button();
                    save.Text = "Save and Reload";
                    save.SetBounds(564, 354, 118, 34);
                    dlg.Controls.Add(save);

                    Button cancel = new Button();
                    cancel.Text = "Cancel";
                    cancel.SetBounds(692, 354, 90, 34);
                    // Cancel closes the dialog without writing anything. Because it is also the
                    // CancelButton, Escape does the same.
                    cancel.Click += delegate { dlg.DialogResult = DialogResult.Cancel; dlg.Close(); };
                    dlg.Controls.Add(cancel);
                    dlg.CancelButton = cancel;

                    // Keeps the flag, both highlights and the status text in step, so the
                    // highlighted panel is always the one Save will write.
                    Action<bool> selectMode = delegate(bool dark)
                    {
                        selectedDark = dark;
                        MarkUiModePanelSelected(lightPanel, !dark);
                        MarkUiModePanelSelected(darkPanel, dark);
                        status.Text = dark ? "Dark mode selected." : "Light mode selected.";
                    };

                    // The handler is attached to the panel and, recursively, to its picture and
                    // labels. Child controls take their own clicks, so without this a click on the
                    // preview would be ignored.
                    AttachUiModeClick(lightPanel, delegate { selectMode(false); });
                    AttachUiModeClick(darkPanel, delegate { selectMode(true); });

                    // The dialog is passed along so the routine can close it after queuing the
                    // restart.
                    save.Click += delegate
                    {
                        ApplyUiModeSelectionAndReload(selectedDark, progress, status, dlg);
                    };

                    // Sets the starting highlight from the stored value just before the dialog is
                    // shown.
                    MarkUiModePanelSelected(lightPanel, !selectedDark);
                    MarkUiModePanelSelected(darkPanel, selectedDark);

                    // Blocks until Cancel, the window's close box or the save routine closes the
                    // dialog.
                    dlg.ShowDialog(this);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds a bordered, hand-cursor panel holding a preview image, a bold caption and a small
        /// label showing the setting it represents. The darkPreview flag decides only the colours;
        /// the selected flag decides the highlight and the Tag.
        /// </summary>
        private Panel CreateUiModeChoicePanel(string caption, bool darkPreview, bool selected)
        {
            Panel panel = new Panel();
            panel.BorderStyle = BorderStyle.FixedSingle;
            // Selected panels use the blue highlight. Unselected ones use a dark grey for the dark
            // preview and WhiteSmoke for the light preview. MarkUiModePanelSelected repeats the
            // same choice.
            panel.BackColor = selected ? Color.FromArgb(64, 96, 144) : (darkPreview ? Color.FromArgb(32, 32, 36) : Color.WhiteSmoke);
            panel.Cursor = Cursors.Hand;
            panel.Tag = selected ? "selected" : string.Empty;

            PictureBox preview = new PictureBox();
            preview.SizeMode = PictureBoxSizeMode.Zoom;
            // This background doubles as a marker: MarkUiModePanelSelected reads it later to tell
            // which kind of preview a panel holds.
            preview.BackColor = darkPreview ? Color.FromArgb(32, 32, 36) : Color.White;
            // Always gets an image, either a copy of a file on disk or a generated placeholder.
            preview.Image = LoadUiModeThumbnail(darkPreview);
            preview.Disposed += delegate { if (preview.Image != null) preview.Image.Dispose(); };
            preview.SetBounds(10, 10, 348, 196);
            preview.Cursor = Cursors.Hand;
            panel.Controls.Add(preview);

            Label title = new Label();
            title.Text = caption;
            title.AutoSize = false;
            title.TextAlign = ContentAlignment.MiddleCenter;
            title.Font = new Font(this.Font.FontFamily, 10f, FontStyle.Bold);
            title.Disposed += delegate { title.Font.Dispose(); };
            title.ForeColor = darkPreview ? Color.WhiteSmoke : Color.Black;
            title.BackColor = Color.Transparent;
            title.SetBounds(10, 214, 348, 24);
            title.Cursor = Cursors.Hand;
            panel.Controls.Add(title);

            Label sub = new Label();
            // Shows the exact key and value that saving this choice writes.
            sub.Text = darkPreview ? "DarkMode=1" : "DarkMode=0";
            sub.AutoSize = false;
            sub.TextAlign = ContentAlignment.MiddleCenter;
            sub.ForeColor = darkPreview ? Color.Gainsboro : Color.DimGray;
            sub.BackColor = Color.Transparent;
            sub.SetBounds(10, 238, 348, 20);
            sub.Cursor = Cursors.Hand;
            panel.Controls.Add(sub);

            MarkUiModePanelSelected(panel, selected);
            return panel;
        }

        /// <summary>
        /// Re-highlights a panel. The panel stores no dark or light flag, so the method infers one
        /// from its PictureBox background before choosing the unselected colour.
        /// </summary>
        private void MarkUiModePanelSelected(Panel panel, bool selected)
        {
            if (panel == null) return;
            bool darkPreview = false;
            try
            {
                foreach (Control c in panel.Controls)
                {
                    PictureBox pb = c as PictureBox;
                    // The dark preview background (32, 32, 36) passes all three bounds. The light
                    // preview's White (255, 255, 255) fails them, so that panel falls back to
                    // WhiteSmoke when not selected.
                    if (pb != null && pb.BackColor.R < 80 && pb.BackColor.G < 80 && pb.BackColor.B < 90)
                        darkPreview = true;
                }
            }
            catch { }
            // Keeps the Tag consistent with the highlight: "selected" or an empty string.
            panel.Tag = selected ? "selected" : string.Empty;
            panel.BackColor = selected ? Color.FromArgb(64, 96, 144) : (darkPreview ? Color.FromArgb(32, 32, 36) : Color.WhiteSmoke);
        }

        /// <summary>
        /// Walks the control and all its descendants. Unsubscribing before subscribing means a
        /// repeat call with the same delegate instance leaves one subscription, not two.
        /// </summary>
        private void AttachUiModeClick(Control root, EventHandler handler)
        {
            if (root == null || handler == null) return;
            root.Click -= handler;
            root.Click += handler;
            foreach (Control c in root.Controls)
                AttachUiModeClick(c, handler);
        }

        /// <summary>
        /// Tries each candidate path in order and returns the first file that exists and loads. A
        /// file that fails to load is skipped in favour of the next path.
        /// </summary>
        private Image LoadUiModeThumbnail(bool darkPreview)
        {
            string file = darkPreview ? "ui-mode-dark.jpg" : "ui-mode-light.jpg";
            // The base directory and the startup path usually match for a desktop executable, so
            // the list mainly covers the Assets folder, the Branding folder and the folder itself.
            string[] candidates = {
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", file),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Branding", file),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file),
                Path.Combine(Application.StartupPath, "Assets", file),
                Path.Combine(Application.StartupPath, file)
            };

            foreach (string p in candidates)
            {
                try
                {
                    if (File.Exists(p))
                    {
                        // Image.FromFile keeps the file locked while the image lives. Copying into
                        // a new Bitmap and disposing the original releases the file at once.
                        using (Image img = Image.FromFile(p))
                        {
                            return new Bitmap(img);
                        }
                    }
                }
                catch { }
            }

            // 420 by 236 has about the same ratio as the 348 by 196 preview box (about 1.78), so
            // Zoom fills the box with almost no bars.
            Bitmap placeholder = new Bitmap(420, 236);
            using (Graphics g = Graphics.FromImage(placeholder))
            {
                g.Clear(darkPreview ? Color.FromArgb(32, 32, 36) : Color.WhiteSmoke);
                using (Brush b = new SolidBrush(darkPreview ? Color.WhiteSmoke : Color.Black))
                using (Font f = new Font(this.Font.FontFamily, 18f, FontStyle.Bold))
                {
                    string txt = darkPreview ? "Dark Mode" : "Light Mode";
                    SizeF sz = g.MeasureString(txt, f);
                    // Centres the text. For example, a measured width of 150 gives x = (420 - 150)
                    // / 2 = 135.
                    g.DrawString(txt, f, b, (placeholder.Width - sz.Width) / 2, (placeholder.Height - sz.Height) / 2);
                }
            }
            return placeholder;
        }

        /// <summary>
        /// Runs on the UI thread inside the Save click. It writes the new value to the
        /// authoritative settings file, strips the key from every other settings path, saves the
        /// other settings, logs the change, then queues a restart and closes the dialog. An
        /// exception at any point ends the sequence quietly.
        /// </summary>
        private void ApplyUiModeSelectionAndReload(bool dark, ProgressBar progress, Label status, Form owner)
        {
            try
            {
                // The work is synchronous on the UI thread. Each step repaints the bar, the label
                // and the dialog, then pumps messages so the change shows before the next file
                // operation. DoEvents also lets other queued input run in the meantime.
                Action<int, string> step = delegate(int value, string text)
                {
                    try
                    {
                        if (progress != null)
                        {
                            progress.Visible = true;
                            // Clamps the value into the bar's range: 120 becomes 100 and -5
                            // becomes 0, so an out-of-range value cannot throw.
                            progress.Value = Math.Max(progress.Minimum, Math.Min(progress.Maximum, value));
                            progress.Refresh();
                        }
                        if (status != null)
                        {
                            status.Text = text;
                            status.Refresh();
                        }
                        if (owner != null)
                        {
                            owner.Refresh();
                        }
                        Application.DoEvents();
                    }
                    catch { }
                };

                step(10, "Preparing settings.ini...");
                string authoritative = DarkModeAuthoritativeSettingsPath();

                step(35, "Saving " + (dark ? "DarkMode=1" : "DarkMode=0") + "...");
                // The new value goes to the authoritative file first, so it is already saved
                // before any other file is touched.
                WriteDarkModeToFile(authoritative, dark ? "1" : "0");

                step(55, "Cleaning old DarkMode entries...");
                // Leaves a single DarkMode entry, in the authoritative file. The paths are
                // compared as strings, ignoring case, so the same file spelled another way would
                // also be stripped.
                foreach (string p in DarkModeSettingsPaths())
                {
                    if (!string.Equals(p, authoritative, StringComparison.OrdinalIgnoreCase))
                        StripDarkModeFromFile(p);
                }

                step(72, "Saving current UI settings...");
                // A failure in SaveSettings is ignored so that it cannot stop the restart.
                try
                {
                    SaveSettings();
                }
                catch { }

                step(88, "Reloading UI mode...");
                try { AppendLog("UI mode selector: " + (dark ? "DarkMode=1" : "DarkMode=0") + " written to " + authoritative + ". Reloading UI."); } catch { }

                step(100, "Restarting...");
                // BeginInvoke queues the restart on the main form's message loop, so it runs only
                // after this handler returns and the dialog has closed. If Restart throws, the
                // main form is closed instead.
                this.BeginInvoke((MethodInvoker)(delegate
                {
                    try
                    {
                        Application.Restart();
                    }
                    catch
                    {
                        Close();
                    }
                }));

                // Closing the dialog ends ShowDialog in the selector, whose using block then
                // disposes the dialog before the queued restart runs.
                if (owner != null)
                    owner.Close();
            }
            catch { }
        }

        /// <summary>
        /// Copies the stored setting into both the instance flag and the static flag that Dm reads.
        /// It logs the source once, and only when the raw log exists, so a call made before the log
        /// exists still lets a later call log. Light mode returns without touching any colours.
        /// </summary>
        private void ApplyDarkModeFromSettings()
        {
            try
            {
                _darkModeEnabled = ReadDarkModeSetting();
                _darkModeActive = _darkModeEnabled;

                if (!_darkModeSourceLogged && _rawLog != null)
                {
                    _darkModeSourceLogged = true;
                    try
                    {
                        string authoritative = DarkModeAuthoritativeSettingsPath();
                        AppendLog("DarkMode source: " + authoritative + " = " + (_darkModeEnabled ? "1 (dark)" : "0/absent (light)"));
                    }
                    catch { }
                }

                // Nothing here restores light colours, so a switch from dark to light depends on
                // the restart the selector performs.
                if (!_darkModeEnabled) return;

                this.BackColor = DarkBase;
                this.ForeColor = DarkText;
                ApplyDarkTheme(this);
                RefreshDarkModeBrandText();
            }
            catch { }
        }

        /// <summary>
        /// Counts as a default light background: empty, fully transparent, White, one of the listed
        /// system colours, or any near-grey with channel spread at most 14 and average at least
        /// 200. For example, WhiteSmoke (245, 245, 245) passes, while (173, 216, 230) has a spread
        /// of 57 and fails.
        /// </summary>
        private static bool IsNeutralLightBack(Color c)
        {
            if (c.IsEmpty) return true;
            if (c.A == 0) return true;
            if (c.ToArgb() == Color.White.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.Control.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.Window.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.ControlLight.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.ControlLightLight.ToArgb()) return true;
            int chroma = Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
            int avg = (c.R + c.G + c.B) / 3;
            return chroma <= 14 && avg >= 200;
        }

        /// <summary>
        /// Counts as default dark text: empty, Black, a system text colour, or a near-grey
        /// averaging 110 or less. DimGray (105, 105, 105) passes; (128, 128, 128) averages 128 and
        /// fails; pure red has a spread of 255 and fails.
        /// </summary>
        private static bool IsNeutralDarkFore(Color c)
        {
            if (c.IsEmpty) return true;
            if (c.ToArgb() == Color.Black.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.ControlText.ToArgb()) return true;
            if (c.ToArgb() == SystemColors.WindowText.ToArgb()) return true;
            int chroma = Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
            int avg = (c.R + c.G + c.B) / 3;
            return chroma <= 14 && avg <= 110;
        }

        /// <summary>
        /// Themes the control itself, hooks ControlAdded so later children are themed, then
        /// recurses. The recursion runs even for types whose theming branch returns early, so the
        /// children of grids, tabs and group boxes are covered.
        /// </summary>
        private void ApplyDarkTheme(Control root)
        {
            if (root == null) return;

            try { ThemeControlDark(root); } catch { }

            try
            {
                // Unhooking first keeps one subscription per control when the theme is applied
                // more than once.
                root.ControlAdded -= DarkModeControlAdded;
                root.ControlAdded += DarkModeControlAdded;
            }
            catch { }

            foreach (Control child in root.Controls) ApplyDarkTheme(child);
        }

        /// <summary>
        /// Themes a newly added control and its subtree. The check on _darkModeEnabled stops this
        /// once the flag is false.
        /// </summary>
        private void DarkModeControlAdded(object sender, ControlEventArgs e)
        {
            if (!_darkModeEnabled || e == null || e.Control == null) return;
            try { ApplyDarkTheme(e.Control); } catch { }
        }

        /// <summary>
        /// The first matching type wins, so the order matters. LinkLabel comes before Label because
        /// it derives from Label. CheckBox and RadioButton derive from ButtonBase, not Button, so
        /// they reach their own branches. Anything unmatched gets the generic colours at the end.
        /// </summary>
        private void ThemeControlDark(Control c)
        {
            if (c == null) return;

            DataGridView g = c as DataGridView;
            if (g != null)
            {
                // Under visual styles, header colours are ignored while this is true, so turning
                // it off lets the header styles below take effect.
                g.EnableHeadersVisualStyles = false;
                g.BackgroundColor = DarkPanel;
                g.GridColor = DarkGridLine;
                g.BorderStyle = BorderStyle.FixedSingle;
                // Only neutral default cell colours are replaced, so colours set on purpose
                // survive. Selection colours are always overwritten.
                if (IsNeutralLightBack(g.DefaultCellStyle.BackColor)) g.DefaultCellStyle.BackColor = DarkInput;
                if (IsNeutralDarkFore(g.DefaultCellStyle.ForeColor)) g.DefaultCellStyle.ForeColor = DarkText;
                g.DefaultCellStyle.SelectionBackColor = DarkSelection;
                g.DefaultCellStyle.SelectionForeColor = Color.White;
                if (IsNeutralLightBack(g.AlternatingRowsDefaultCellStyle.BackColor))
                    g.AlternatingRowsDefaultCellStyle.BackColor = DarkPanel;
                if (IsNeutralDarkFore(g.AlternatingRowsDefaultCellStyle.ForeColor))
                    g.AlternatingRowsDefaultCellStyle.ForeColor = DarkText;
                g.ColumnHeadersDefaultCellStyle.BackColor = DarkHeader;
                g.ColumnHeadersDefaultCellStyle.ForeColor = DarkText;
                g.ColumnHeadersDefaultCellStyle.SelectionBackColor = DarkHeader;
                g.ColumnHeadersDefaultCellStyle.SelectionForeColor = DarkText;
                g.RowHeadersDefaultCellStyle.BackColor = DarkHeader;
                g.RowHeadersDefaultCellStyle.ForeColor = DarkText;
                g.RowHeadersDefaultCellStyle.SelectionBackColor = DarkSelection;
                ThemeGridDeepDark(g);
                return;
            }

            Button b = c as Button;
            if (b != null)
            {
                // These hooks are attached whatever the button's colours are, so even coloured
                // buttons get the disabled-state painting.
                b.Paint -= DarkDisabledButtonPaint;
                b.Paint += DarkDisabledButtonPaint;
                b.EnabledChanged -= DarkModeButtonEnabledChanged;
                b.EnabledChanged += DarkModeButtonEnabledChanged;

                // Button BackColor and hover colours are honoured in Flat style, so only neutral
                // buttons are flattened. Coloured buttons keep their style and colour.
                if (IsNeutralLightBack(b.BackColor))
                {
                    b.FlatStyle = FlatStyle.Flat;
                    b.FlatAppearance.BorderColor = DarkButtonBorder;
                    b.FlatAppearance.BorderSize = 1;
                    b.FlatAppearance.MouseOverBackColor = Color.FromArgb(70, 70, 78);
                    b.FlatAppearance.MouseDownBackColor = Color.FromArgb(84, 84, 94);
                    b.BackColor = DarkButton;
                }

                if (IsNeutralDarkFore(b.ForeColor)) b.ForeColor = DarkText;
                return;
            }

            LinkLabel ll = c as LinkLabel;
            if (ll != null)
            {
                // Link colours are replaced unconditionally; only the background is tested.
                if (IsNeutralLightBack(ll.BackColor)) ll.BackColor = Color.Transparent;
                ll.LinkColor = DarkLink;
                ll.ActiveLinkColor = Color.FromArgb(0xa0, 0xc8, 0xff);
                ll.VisitedLinkColor = DarkLink;
                return;
            }

            TextBoxBase tb = c as TextBoxBase;
            if (tb != null)
            {
                try
                {
                    // Swaps the 3D border for a single line. A failure here still lets the colours
                    // below be applied.
                    if (tb.BorderStyle == BorderStyle.Fixed3D)
                        tb.BorderStyle = BorderStyle.FixedSingle;
                }
                catch { }
                if (IsNeutralLightBack(tb.BackColor)) tb.BackColor = DarkInput;
                if (IsNeutralDarkFore(tb.ForeColor)) tb.ForeColor = DarkText;
                return;
            }

            ComboBox cb = c as ComboBox;
            if (cb != null)
            {
                cb.FlatStyle = FlatStyle.Flat;
                if (IsNeutralLightBack(cb.BackColor)) cb.BackColor = DarkInput;
                if (IsNeutralDarkFore(cb.ForeColor)) cb.ForeColor = DarkText;
                return;
            }

            ListBox lb = c as ListBox;
            if (lb != null)
            {
                if (IsNeutralLightBack(lb.BackColor)) lb.BackColor = DarkInput;
                if (IsNeutralDarkFore(lb.ForeColor)) lb.ForeColor = DarkText;
                return;
            }

            ListView lv = c as ListView;
            if (lv != null)
            {
                if (IsNeutralLightBack(lv.BackColor)) lv.BackColor = DarkInput;
                if (IsNeutralDarkFore(lv.ForeColor)) lv.ForeColor = DarkText;
                return;
            }

            TreeView tv = c as TreeView;
            if (tv != null)
            {
                if (IsNeutralLightBack(tv.BackColor)) tv.BackColor = DarkInput;
                if (IsNeutralDarkFore(tv.ForeColor)) tv.ForeColor = DarkText;
                tv.LineColor = DarkGridLine;
                return;
            }

            ToolStrip ts = c as ToolStrip;
            if (ts != null)
            {
                // The strip is painted through DarkModeColorTable, and every item, including
                // nested drop-down items, gets the neutral-colour pass.
                ts.RenderMode = ToolStripRenderMode.Professional;
                ts.Renderer = new ToolStripProfessionalRenderer(new DarkModeColorTable());
                ts.BackColor = DarkPanel;
                ts.ForeColor = DarkText;
                foreach (ToolStripItem it in ts.Items) ThemeToolStripItemDark(it);
                return;
            }

            TabControl tc = c as TabControl;
            if (tc != null)
            {
                foreach (TabPage tp in tc.TabPages)
                {
                    if (IsNeutralLightBack(tp.BackColor)) tp.BackColor = DarkBase;
                    if (IsNeutralDarkFore(tp.ForeColor)) tp.ForeColor = DarkText;
                }

                try
                {
                    // Owner drawing hands tab header painting to DarkTabDrawItem. Without it, the
                    // system would still draw light headers.
                    tc.DrawMode = TabDrawMode.OwnerDrawFixed;
                    tc.DrawItem -= DarkTabDrawItem;
                    tc.DrawItem += DarkTabDrawItem;
                    tc.Invalidate();
                }
                catch { }
                return;
            }

            GroupBox gb = c as GroupBox;
            if (gb != null)
            {
                if (IsNeutralLightBack(gb.BackColor)) gb.BackColor = DarkBase;
                // Text colour is forced, unlike most branches, and DarkGroupBoxPaint takes over
                // drawing the frame.
                gb.ForeColor = DarkText;
                gb.Paint -= DarkGroupBoxPaint;
                gb.Paint += DarkGroupBoxPaint;
                gb.Invalidate();
                return;
            }

            NumericUpDown nud = c as NumericUpDown;
            if (nud != null)
            {
                if (IsNeutralLightBack(nud.BackColor)) nud.BackColor = DarkInput;
                if (IsNeutralDarkFore(nud.ForeColor)) nud.ForeColor = DarkText;
                return;
            }

            CheckBox chk = c as CheckBox;
            if (chk != null)
            {
                // A transparent background lets the parent's dark colour show through instead of a
                // light block.
                if (IsNeutralLightBack(chk.BackColor)) chk.BackColor = Color.Transparent;
                if (IsNeutralDarkFore(chk.ForeColor)) chk.ForeColor = DarkText;
                return;
            }

            RadioButton rb = c as RadioButton;
            if (rb != null)
            {
                if (IsNeutralLightBack(rb.BackColor)) rb.BackColor = Color.Transparent;
                if (IsNeutralDarkFore(rb.ForeColor)) rb.ForeColor = DarkText;
                return;
            }

            Label lbl = c as Label;
            if (lbl != null)
            {
                if (IsNeutralLightBack(lbl.BackColor)) lbl.BackColor = Color.Transparent;
                if (IsNeutralDarkFore(lbl.ForeColor)) lbl.ForeColor = DarkText;
                return;
            }

            // Panels get DarkPanel. Forms and every other unmatched control get DarkBase.
            if (IsNeutralLightBack(c.BackColor))
                c.BackColor = c is Form ? DarkBase : (c is Panel ? DarkPanel : DarkBase);
            if (IsNeutralDarkFore(c.ForeColor)) c.ForeColor = DarkText;
        }

        /// <summary>
        /// Recurses through drop-down children so nested menu items are themed too.
        /// </summary>
        private static void ThemeToolStripItemDark(ToolStripItem item)
        {
            if (item == null) return;
            if (IsNeutralLightBack(item.BackColor)) item.BackColor = DarkPanel;
            if (IsNeutralDarkFore(item.ForeColor)) item.ForeColor = DarkText;

            ToolStripDropDownItem dd = item as ToolStripDropDownItem;
            if (dd != null)
            {
                foreach (ToolStripItem child in dd.DropDownItems)
                    ThemeToolStripItemDark(child);
            }
        }

        /// <summary>
        /// Forces a repaint so DarkDisabledButtonPaint can draw the new enabled state.
        /// </summary>
        private void DarkModeButtonEnabledChanged(object sender, EventArgs e)
        {
            if (!_darkModeEnabled) return;
            Button btn = sender as Button;
            if (btn != null)
            {
                try { btn.Invalidate(); } catch { }
            }
        }

        /// <summary>
        /// Picks one of two colours using the static flag set by ApplyDarkModeFromSettings, so
        /// results depend on that call having run.
        /// </summary>
        private static Color Dm(Color light, Color dark)
        {
            return _darkModeActive ? dark : light;
        }

        /// <summary>
        /// Uses the same near-grey test as IsNeutralLightBack, but empty or transparent colours and
        /// unlisted system colours do not count, so only colours actually set on a cell pass.
        /// </summary>
        private static bool IsExplicitNeutralLightCell(Color c)
        {
            if (c.IsEmpty || c.A == 0) return false;
            int chroma = Math.Max(c.R, Math.Max(c.G, c.B)) - Math.Min(c.R, Math.Min(c.G, c.B));
            int avg = (c.R + c.G + c.B) / 3;
            return chroma <= 14 && avg >= 200;
        }

        /// <summary>
        /// Splits light greys into two dark shades. Averages of 245 and above (WhiteSmoke, White)
        /// map to DarkInput; a grey averaging 230 maps to DarkZebra.
        /// </summary>
        private static Color MapNeutralLightCell(Color c)
        {
            int avg = (c.R + c.G + c.B) / 3;
            if (avg < 245) return DarkZebra;
            return DarkInput;
        }

        /// <summary>
        /// Exact ARGB match against three fixed opaque colours. Any other alpha or a slightly
        /// different shade does not match.
        /// </summary>
        private static bool IsLightSelectionBlue(Color c)
        {
            if (c.IsEmpty) return false;
            int v = c.ToArgb();
            return v == Color.FromArgb(0xcc, 0xe4, 0xf7).ToArgb() ||
                   v == Color.FromArgb(0xeb, 0xf4, 0xff).ToArgb() ||
                   v == Color.FromArgb(0xe6, 0xee, 0xf8).ToArgb();
        }

    }
}
