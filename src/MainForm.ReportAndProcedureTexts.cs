/*
 * Supplies the localized texts for the report-saving and guided-procedure screens, builds several
 * modal dialogs in code, and prints a one-page result sheet. Every text method reads the selected
 * language again on each call. The report texts use a language code, while the procedure texts use
 * a display name, so both sources must be kept in step when adding a language. The dialogs size
 * themselves from CountTextLines. A result dialog's Print button leads to PrintGuidedResult, which
 * reads the current model, ECU and device fields while the page renders and lays out the body with
 * DrawWrappedPrintText.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The language code is compared ordinal and case-insensitive, and the first matching
        /// branch wins. Any code without a branch, or an empty one, falls through to the English
        /// title.
        /// </summary>
        private string TextSaveReportWindowTitle()
        {
            string language = SelectedDisplayLanguageCode();
            if (string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase)) return "レポート保存";
            if (string.Equals(language, "da", StringComparison.OrdinalIgnoreCase)) return "Gem rapport";
            if (string.Equals(language, "it", StringComparison.OrdinalIgnoreCase)) return "Salva rapporto";
            if (string.Equals(language, "fr", StringComparison.OrdinalIgnoreCase)) return "Enregistrer le rapport";
            if (string.Equals(language, "es", StringComparison.OrdinalIgnoreCase)) return "Guardar informe";
            if (string.Equals(language, "de", StringComparison.OrdinalIgnoreCase)) return "Bericht speichern";
            return "Save Report";
        }

        /// <summary>
        /// Returns three paragraphs separated by blank lines (two NewLines each): the prompt, the
        /// customer-report description and the support-report description. It uses the same code
        /// comparison and English fallback as the title.
        /// </summary>
        private string TextSaveReportWindowBody()
        {
            string language = SelectedDisplayLanguageCode();
            if (string.Equals(language, "ja", StringComparison.OrdinalIgnoreCase))
                return "保存するレポートを選択してください。" + Environment.NewLine + Environment.NewLine + "顧客レポート: ECU情報、故障、ライブ値、実行済み機能を含む見やすいレポートです。" + Environment.NewLine + Environment.NewLine + "サポートレポート: K-Diagnosticsサポートに送付するためのログ、ECU情報、診断データを含むZIPです。";
            if (string.Equals(language, "da", StringComparison.OrdinalIgnoreCase))
                return "Vælg hvilken rapport der skal gemmes." + Environment.NewLine + Environment.NewLine + "Kunderapport: pæn rapport til kunden med ECU-info, fejl, live værdier og udførte funktioner." + Environment.NewLine + Environment.NewLine + "Supportrapport: ZIP med kunderapport, logs, ECU-info og diagnosedata til K-Diagnostics support.";
            if (string.Equals(language, "it", StringComparison.OrdinalIgnoreCase))
                return "Scegli quale rapporto salvare." + Environment.NewLine + Environment.NewLine + "Rapporto cliente: rapporto pulito con informazioni ECU, guasti, parametri live e funzioni eseguite." + Environment.NewLine + Environment.NewLine + "Rapporto supporto: ZIP con rapporto cliente, log, informazioni ECU e dati diagnostici per il supporto K-Diagnostics.";
            if (string.Equals(language, "fr", StringComparison.OrdinalIgnoreCase))
                return "Choisissez le rapport à enregistrer." + Environment.NewLine + Environment.NewLine + "Rapport client : rapport propre avec infos ECU, défauts, valeurs live et fonctions exécutées." + Environment.NewLine + Environment.NewLine + "Rapport support : ZIP avec rapport client, journaux, informations ECU et données de diagnostic pour le support K-Diagnostics.";
            if (string.Equals(language, "es", StringComparison.OrdinalIgnoreCase))
                return "Elija qué informe guardar." + Environment.NewLine + Environment.NewLine + "Informe de cliente: informe limpio con información ECU, fallos, valores en vivo y funciones ejecutadas." + Environment.NewLine + Environment.NewLine + "Informe de soporte: ZIP con informe de cliente, registros, información ECU y datos de diagnóstico para soporte K-Diagnostics.";
            if (string.Equals(language, "de", StringComparison.OrdinalIgnoreCase))
                return "Wählen Sie, welcher Bericht gespeichert werden soll." + Environment.NewLine + Environment.NewLine + "Kundenbericht: sauberer Bericht mit ECU-Info, Fehlern, Live-Werten und ausgeführten Funktionen." + Environment.NewLine + Environment.NewLine + "Supportbericht: ZIP mit Kundenbericht, Logs, ECU-Informationen und Diagnosedaten für den K-Diagnostics Support.";
            return "Choose which report to save." + Environment.NewLine + Environment.NewLine + "Customer Report: clean report for the customer with ECU info, faults, live values and executed functions." + Environment.NewLine + Environment.NewLine + "Support Report: ZIP with customer report, logs, ECU information and diagnostic data needed by K-Diagnostics support.";
        }
        /// <summary>
        /// Codes without a branch here, "ja" included, get the English caption. The developer
        /// caption below follows the same set of languages.
        /// </summary>
        private string TextCustomerReportButton()
        {
            string language = SelectedDisplayLanguageCode();
            if (string.Equals(language, "da", StringComparison.OrdinalIgnoreCase)) return "Kunderapport";
            if (string.Equals(language, "it", StringComparison.OrdinalIgnoreCase)) return "Rapporto cliente";
            if (string.Equals(language, "fr", StringComparison.OrdinalIgnoreCase)) return "Rapport client";
            if (string.Equals(language, "es", StringComparison.OrdinalIgnoreCase)) return "Informe cliente";
            if (string.Equals(language, "de", StringComparison.OrdinalIgnoreCase)) return "Kundenbericht";
            return "Customer Report";
        }
        private string TextDeveloperReportButton()
        {
            string language = SelectedDisplayLanguageCode();
            if (string.Equals(language, "da", StringComparison.OrdinalIgnoreCase)) return "Udviklerrapport";
            if (string.Equals(language, "it", StringComparison.OrdinalIgnoreCase)) return "Rapporto sviluppatore";
            if (string.Equals(language, "fr", StringComparison.OrdinalIgnoreCase)) return "Rapport développeur";
            if (string.Equals(language, "es", StringComparison.OrdinalIgnoreCase)) return "Informe desarrollador";
            if (string.Equals(language, "de", StringComparison.OrdinalIgnoreCase)) return "Entwicklerbericht";
            return "Developer Report";
        }
        /// <summary>
        /// The save titles reuse the button captions, so editing a caption also changes the
        /// matching save dialog title.
        /// </summary>
        private string TextCustomerReportSaveTitle() { return TextCustomerReportButton(); }
        private string TextDeveloperReportSaveTitle() { return TextDeveloperReportButton(); }
        /// <summary>
        /// Built from the localized caption plus a fixed suffix, so they follow the caption's
        /// language fallback.
        /// </summary>
        private string TextCustomerReportSavedTitle() { return TextCustomerReportButton() + " saved"; }
        private string TextDeveloperReportSavedTitle() { return TextDeveloperReportButton() + " saved"; }

        /// <summary>
        /// Layout is a header line, the path on its own line, a blank line, then the advice line.
        /// The path is inserted as given; in C# a null path concatenates as empty text.
        /// </summary>
        private string TextCustomerReportSavedMessage(string path)
        {
            string language = SelectedDisplayLanguageCode();
            if (string.Equals(language, "da", StringComparison.OrdinalIgnoreCase)) return "Kunderapport gemt:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Gem den sammen med bilens arbejdssag. Ved support skal den sendes til: support@diagvendor.example";
            if (string.Equals(language, "it", StringComparison.OrdinalIgnoreCase)) return "Rapporto cliente salvato:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Conservarlo con il lavoro del veicolo. Per supporto inviarlo a: support@diagvendor.example";
            if (string.Equals(language, "fr", StringComparison.OrdinalIgnoreCase)) return "Rapport client enregistré:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Conservez-le avec le dossier du véhicule. Pour le support, envoyez-le à : support@diagvendor.example";
            if (string.Equals(language, "es", StringComparison.OrdinalIgnoreCase)) return "Informe de cliente guardado:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Guárdelo con el trabajo del vehículo. Para soporte, envíelo a: support@diagvendor.example";
            if (string.Equals(language, "de", StringComparison.OrdinalIgnoreCase)) return "Kundenbericht gespeichert:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Mit dem Fahrzeugauftrag aufbewahren. Für Support senden an: support@diagvendor.example";
            return "Customer report saved:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Keep it with the vehicle job file. For support, send it to: support@diagvendor.example";
        }

        /// <summary>
        /// Same layout as the customer message, except the contact line is placed on its own final
        /// line after the instruction.
        /// </summary>
        private string TextDeveloperReportSavedMessage(string path)
        {
            string language = SelectedDisplayLanguageCode();
            if (string.Equals(language, "da", StringComparison.OrdinalIgnoreCase)) return "Udviklerrapport gemt:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Send denne ZIP til K-Diagnostics support:" + Environment.NewLine + "support@diagvendor.example";
            if (string.Equals(language, "it", StringComparison.OrdinalIgnoreCase)) return "Rapporto sviluppatore salvato:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Inviare questo ZIP al supporto K-Diagnostics:" + Environment.NewLine + "support@diagvendor.example";
            if (string.Equals(language, "fr", StringComparison.OrdinalIgnoreCase)) return "Rapport développeur enregistré:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Envoyez ce ZIP au support K-Diagnostics :" + Environment.NewLine + "support@diagvendor.example";
            if (string.Equals(language, "es", StringComparison.OrdinalIgnoreCase)) return "Informe de desarrollador guardado:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Envíe este ZIP al soporte de K-Diagnostics:" + Environment.NewLine + "support@diagvendor.example";
            if (string.Equals(language, "de", StringComparison.OrdinalIgnoreCase)) return "Entwicklerbericht gespeichert:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Diese ZIP an den K-Diagnostics Support senden:" + Environment.NewLine + "support@diagvendor.example";
            return "Developer report saved:" + Environment.NewLine + path + Environment.NewLine + Environment.NewLine + "Send this ZIP to K-Diagnostics support:" + Environment.NewLine + "support@diagvendor.example";
        }

        /// <summary>
        /// Always English, whatever language is selected. Only the product title comes from
        /// BrandContext, and every line ends with a NewLine, including the last.
        /// </summary>
        private string TextDeveloperReportReadme()
        {
            return "K-Diagnostics " + BrandContext.ProductTitle + " Developer Report" + Environment.NewLine +
                   "Send this ZIP to: support@diagvendor.example" + Environment.NewLine + Environment.NewLine +
                   "Please include vehicle model/year, ECU, VCI/interface, adapter/cable used, battery voltage/power supply, and what function failed or succeeded." + Environment.NewLine +
                   "This ZIP contains customer report, visible UI log, session state, ECU definition, vehicle communication status, executed-function CSV, grid exports and recent logs." + Environment.NewLine;
        }

        /// <summary>
        /// Returns "backup", "restore" or "findsw" for the clicked choice, and an empty string for
        /// Cancel, Escape or closing the window. Callers compare against these exact literals. The
        /// "findsw" value can only come back when offerSwFinder is true.
        /// </summary>
        private string ShowBackupRestoreChoiceDialog(string title, string message, bool offerSwFinder)
        {
                using (Form dlg = new Form())
                using (Label lblHeader = new Label())
                using (Label lbl = new Label())
                using (Button btnBackup = new Button())
                using (Button btnRestore = new Button())
                using (Button btnFindSw = new Button())
                using (Button btnCancel = new Button())
                {
                    // The layout is wider and taller when the third choice is offered, because a
                    // fourth button has to share the bottom row.
                    int dialogWidth = offerSwFinder ? 700 : 620;
                    int dialogHeight = offerSwFinder ? 300 : 270;
                    dlg.Text = title;
                    dlg.StartPosition = FormStartPosition.CenterScreen;
                    dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                    dlg.MinimizeBox = false;
                    dlg.MaximizeBox = false;
                    dlg.ShowInTaskbar = true;
                    // Copying the owner's icon is wrapped so that any failure leaves the default
                    // icon instead of aborting the dialog.
                    try { dlg.Icon = this.Icon; } catch { }
                    dlg.ClientSize = new Size(dialogWidth, dialogHeight);
                    dlg.BackColor = Dm(Color.White, DarkBase);
                    // The theme is applied only in dark mode, and any failure is swallowed so the
                    // dialog still opens.
                    if (_darkModeEnabled) { try { ApplyDarkTheme(dlg); } catch { } }

                    // The header is a full-width strip, 58 px tall with 24 px left padding, and
                    // always uses the fixed brand colors with black text.
                    lblHeader.Text = title;
                    lblHeader.AutoSize = false;
                    lblHeader.Left = 0;
                    lblHeader.Top = 0;
                    lblHeader.Width = dialogWidth;
                    lblHeader.Height = 58;
                    lblHeader.Padding = new Padding(24, 0, 0, 0);
                    lblHeader.BackColor = BrandLogoYellow();
                    lblHeader.ForeColor = Color.Black;
                    lblHeader.Font = GuidedHeaderFont();
                    lblHeader.TextAlign = ContentAlignment.MiddleLeft;

                    // A fixed English explanation, chosen by offerSwFinder, is appended after the
                    // caller's message with a blank line between them.
                    lbl.Text = message + Environment.NewLine + Environment.NewLine + (offerSwFinder
                        ? "Backup creates a .kdsdx file. Restore opens an existing file. Find SW (CFF) searches Mercedes software and downloads after wired connection is confirmed."
                        : "Backup creates a .kdsdx file. Restore opens an existing .kdsdx file and prepares the restore workflow.");
                    lbl.AutoSize = false;
                    lbl.Left = 26;
                    lbl.Top = 82;
                    // This leaves a 26 px margin on both sides.
                    lbl.Width = dialogWidth - 52;
                    lbl.Height = 100;
                    lbl.Font = GuidedBodyFont();
                    lbl.TextAlign = ContentAlignment.TopLeft;

                    // All buttons sit on one row 52 px above the bottom edge and are placed by
                    // offsets from the right edge. At width 620, Backup starts at x 220, Restore
                    // at 350 and Cancel at 480.
                    btnBackup.Text = "Backup";
                    btnBackup.Width = 120;
                    btnBackup.Height = 34;
                    btnBackup.Left = dialogWidth - 400;
                    btnBackup.Top = dialogHeight - 52;
                    // The choice is stored in Tag before closing, because ShowDialog only reports
                    // OK; the return statement reads Tag back after the form has closed.
                    btnBackup.Click += (a, b) => { dlg.Tag = "backup"; dlg.DialogResult = DialogResult.OK; dlg.Close(); };

                    btnRestore.Text = "Restore";
                    btnRestore.Width = 120;
                    btnRestore.Height = 34;
                    btnRestore.Left = dialogWidth - 270;
                    btnRestore.Top = dialogHeight - 52;
                    btnRestore.Click += (a, b) => { dlg.Tag = "restore"; dlg.DialogResult = DialogResult.OK; dlg.Close(); };

                    // Find SW is set up and added only when offered. Otherwise it is still created
                    // and disposed, but never shown.
                    if (offerSwFinder)
                    {
                        btnFindSw.Text = "Find SW (CFF)";
                        btnFindSw.Width = 140;
                        btnFindSw.Height = 34;
                        btnFindSw.Left = dialogWidth - 550;
                        btnFindSw.Top = dialogHeight - 52;
                        btnFindSw.Click += (a, b) => { dlg.Tag = "findsw"; dlg.DialogResult = DialogResult.OK; dlg.Close(); };
                    }

                    // Cancel has no click handler. Its DialogResult closes the dialog, and as
                    // CancelButton it also handles Escape, so every non-OK exit yields the empty
                    // string.
                    btnCancel.Text = TextOperatorCancelProcedure();
                    btnCancel.Width = 120;
                    btnCancel.Height = 34;
                    btnCancel.Left = dialogWidth - 140;
                    btnCancel.Top = dialogHeight - 52;
                    btnCancel.DialogResult = DialogResult.Cancel;

                    dlg.Controls.Add(lblHeader);
                    dlg.Controls.Add(lbl);
                    dlg.Controls.Add(btnBackup);
                    dlg.Controls.Add(btnRestore);
                    if (offerSwFinder) dlg.Controls.Add(btnFindSw);
                    dlg.Controls.Add(btnCancel);
                    dlg.CancelButton = btnCancel;

                    // Convert.ToString turns the Tag object back into the choice string; any
                    // non-OK result skips Tag entirely.
                    return dlg.ShowDialog() == DialogResult.OK ? Convert.ToString(dlg.Tag) : string.Empty;
                }
        }

        /// <summary>
        /// Returns true only for an OK result. Height is 250 + 18 per estimated line, clamped to
        /// 360..520. For example, 4 lines give 322, so 360; 10 lines give 430; 20 lines give 610,
        /// so 520.
        /// </summary>
        private bool ShowContinueCancelDialog(string title, string message)
        {
            using (Form form = new Form())
            using (Label lblHeader = new Label())
            using (Label lblMessage = new Label())
            using (Button btnContinue = new Button())
            using (Button btnCancel = new Button())
            {
                int height = Math.Max(360, Math.Min(520, 250 + (CountTextLines(message) * 18)));
                // Layout, fonts and the button roles come from PrepareGuidedProcedureDialog. The
                // message text is assigned afterwards, so it is not overwritten by that setup.
                PrepareGuidedProcedureDialog(form, title, lblHeader, lblMessage, btnContinue, btnCancel, 720, height);
                lblMessage.Text = message;
                form.Controls.Add(lblHeader);
                form.Controls.Add(lblMessage);
                form.Controls.Add(btnContinue);
                form.Controls.Add(btnCancel);
                return form.ShowDialog() == DialogResult.OK;
            }
        }

        /// <summary>
        /// Shows an OK-only dialog and ignores the result; it simply blocks until closed.
        /// </summary>
        private void ShowGuidedOkDialog(string title, string message)
        {
            using (Form form = new Form())
            using (Label lblHeader = new Label())
            using (Label lblMessage = new Label())
            using (Button btnOk = new Button())
            {
                // Height is 230 + 18 per estimated line, clamped to 340..560. For example, 8 lines
                // give 374.
                int height = Math.Max(340, Math.Min(560, 230 + (CountTextLines(message) * 18)));
                PrepareGuidedOkDialog(form, title, lblHeader, lblMessage, btnOk, 720, height);
                lblMessage.Text = message;
                form.Controls.Add(lblHeader);
                form.Controls.Add(lblMessage);
                form.Controls.Add(btnOk);
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Shows a result dialog with a Print button that leaves the dialog open and an OK button
        /// that closes it.
        /// </summary>
        private void ShowGuidedResultDialog(string title, string message)
        {
            using (Form form = new Form())
            using (Label lblHeader = new Label())
            using (Label lblMessage = new Label())
            using (Button btnPrint = new Button())
            using (Button btnOk = new Button())
            {
                int width = 820;
                // Height is 205 + 18 per estimated line, clamped to 340..620. For example, 12
                // lines give 421.
                int height = Math.Max(340, Math.Min(620, 205 + (CountTextLines(message) * 18)));
                // PrepareGuidedProcedureDialog takes a second button. This temporary one fills
                // that argument, is disposed right after setup, and is never added to the form.
                using (Button layoutCancel = new Button())
                {
                    PrepareGuidedProcedureDialog(form, title, lblHeader, lblMessage, btnOk, layoutCancel, width, height);
                }
                lblMessage.Text = message;
                // The label gets the height minus 155, leaving room for the header and the button
                // row. For example, height 340 gives a 185 px message area.
                lblMessage.Height = height - 155;

                btnPrint.Text = TextPrintResultsButton();
                btnPrint.Width = 126;
                btnPrint.Height = 34;
                btnPrint.Left = 26;
                btnPrint.Top = height - 52;
                // DialogResult.None keeps the dialog open after printing. The handler passes an
                // empty confirmation, so the printed sheet has no operator line.
                btnPrint.DialogResult = DialogResult.None;
                btnPrint.Click += (a, b) => PrintGuidedResult(title, message, string.Empty);

                // The OK text and geometry set here override whatever PrepareGuidedProcedureDialog
                // gave the button. At width 820 it starts at x 666.
                btnOk.Text = TextOperatorOk();
                btnOk.Width = 130;
                btnOk.Height = 34;
                btnOk.Left = width - 154;
                btnOk.Top = height - 52;
                btnOk.DialogResult = DialogResult.OK;

                // Both Enter and Escape trigger OK, so every keyboard exit closes the dialog with
                // the same result.
                form.AcceptButton = btnOk;
                form.CancelButton = btnOk;
                form.Controls.Add(lblHeader);
                form.Controls.Add(lblMessage);
                form.Controls.Add(btnPrint);
                form.Controls.Add(btnOk);
                form.ShowDialog();
            }
        }

        /// <summary>
        /// Prints one page: app title, procedure title and timestamp, model, ECU and VCI, the
        /// message body, an optional operator line and a footer. Any exception from building the
        /// document, the print dialog or printing is caught and reported through a message box, the
        /// log and the status text.
        /// </summary>
        private void PrintGuidedResult(string title, string message, string operatorConfirmation)
        {
            try
            {
                using (var doc = new PrintDocument())
                {
                    doc.DocumentName = "K-Diagnostics Mercedes SDx J2534 DEMO Result";
                    // This handler runs while doc.Print renders the page, so model, ECU and device
                    // are read at print time, not when the result dialog opened.
                    doc.PrintPage += delegate(object sender, PrintPageEventArgs e)
                    {
                        // Everything is placed inside the margins. y advances in fixed steps: 32
                        // after the app title, 26 after the title row, 18 per context line, and 22
                        // before the first rule.
                        Rectangle bounds = e.MarginBounds;
                        int y = bounds.Top;
                        using (var titleFont = new Font("Segoe UI", 15, FontStyle.Bold))
                        using (var headerFont = new Font("Segoe UI", 10, FontStyle.Bold))
                        using (var bodyFont = new Font("Segoe UI", 9, FontStyle.Regular))
                        using (var smallFont = new Font("Segoe UI", 8, FontStyle.Regular))
                        using (var pen = new Pen(Color.Black))
                        {
                            e.Graphics.DrawString(AppTitle, titleFont, Brushes.Black, bounds.Left, y); y += 32;
                            e.Graphics.DrawString(title, headerFont, Brushes.Black, bounds.Left, y);
                            // The local timestamp is printed on the same row as the title,
                            // starting 170 units left of the right margin.
                            e.Graphics.DrawString(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), bodyFont, Brushes.Black, bounds.Right - 170, y); y += 26;

                            // Model prefers the loaded vehicle's name, then the combo text, then
                            // an empty string when neither exists. ECU follows the same pattern
                            // through DisplayEcuName.
                            string model = _currentVehicle != null ? _currentVehicle.name : Convert.ToString(_modelCombo != null ? _modelCombo.Text : string.Empty);
                            string ecu = _currentCatalogEcu != null ? DisplayEcuName(_currentCatalogEcu) : Convert.ToString(_ecuCombo != null ? _ecuCombo.Text : string.Empty);
                            // VCI prints empty when no device is selected.
                            string device = _deviceCombo != null && _deviceCombo.SelectedItem != null ? _deviceCombo.SelectedItem.ToString() : string.Empty;
                            e.Graphics.DrawString("Model: " + model, bodyFont, Brushes.Black, bounds.Left, y); y += 18;
                            e.Graphics.DrawString("ECU: " + ecu, bodyFont, Brushes.Black, bounds.Left, y); y += 18;
                            e.Graphics.DrawString("VCI: " + device, bodyFont, Brushes.Black, bounds.Left, y); y += 22;
                            e.Graphics.DrawLine(pen, bounds.Left, y, bounds.Right, y); y += 12;

                            // The body is limited to the space down to 70 units above the bottom
                            // margin, leaving room for the rule and the operator line. Longer text
                            // is cut off, not continued on another page.
                            y = DrawWrappedPrintText(e.Graphics, message, bodyFont, Brushes.Black, bounds.Left, y, bounds.Width, bounds.Bottom - y - 70);
                            y += 18;
                            e.Graphics.DrawLine(pen, bounds.Left, y, bounds.Right, y); y += 12;

                            // The operator line appears only when the caller passes non-blank
                            // text; the result dialog's Print button never does.
                            if (!string.IsNullOrWhiteSpace(operatorConfirmation))
                            {
                                e.Graphics.DrawString(TextOperatorConfirmationLabel() + " " + operatorConfirmation, headerFont, Brushes.Black, bounds.Left, y); y += 24;
                            }
                            // The footer is drawn 18 units below the bottom margin, so it lands
                            // inside the page's bottom margin area.
                            e.Graphics.DrawString("Generated by K-Diagnostics Mercedes SDx J2534 DEMO", smallFont, Brushes.DimGray, bounds.Left, bounds.Bottom + 18);
                        }
                        // Always a single page, whatever the body length.
                        e.HasMorePages = false;
                    };

                    using (var dlg = new PrintDialog())
                    {
                        dlg.Document = doc;
                        // Uses the extended print dialog style.
                        dlg.UseEXDialog = true;
                        // Nothing is printed, logged or shown in the status when the print dialog
                        // is cancelled.
                        if (dlg.ShowDialog() == DialogResult.OK)
                        {
                            doc.Print();
                            // The log entry is written after Print returns and includes the
                            // confirmation text even when it is empty.
                            AppendLog("Print Results sent: " + title + " / " + operatorConfirmation);
                            SetStatus(TextPrintResultsSent());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, TextPrintResultsFailed(), MessageBoxButtons.OK, MessageBoxIcon.Error);
                AppendLog("Print Results failed: " + ex.Message);
                SetStatus(TextPrintResultsFailed());
            }
        }

        /// <summary>
        /// Draws text wrapped to the given width and returns the y for the next element. For
        /// example, with y 200, a measured height of 123.4 and maxHeight 500, it returns 200 + 124
        /// + 4 = 328. With a measured height of 900, the cap gives 200 + 500 + 4 = 704.
        /// </summary>
        private int DrawWrappedPrintText(Graphics g, string text, Font font, Brush brush, int x, int y, int width, int maxHeight)
        {
            // Null or blank text draws nothing and leaves y unchanged, with no 4-unit gap.
            if (string.IsNullOrWhiteSpace(text)) return y;
            RectangleF rect = new RectangleF(x, y, width, maxHeight);
            using (StringFormat format = new StringFormat())
            {
                // With word trimming, text that overflows the box is cut at a word boundary; the
                // box height is maxHeight.
                format.Trimming = StringTrimming.Word;
                format.FormatFlags = 0;
                g.DrawString(text, font, brush, rect, format);
                // Measuring with the same width and format makes the advance match the drawn line
                // wrapping. Math.Min stops the returned y from going past the clipped box.
                SizeF measured = g.MeasureString(text, font, width, format);
                return y + (int)Math.Min(maxHeight, Math.Ceiling(measured.Height)) + 4;
            }
        }

        /// <summary>
        /// These procedure texts compare the display name returned by SelectedUiLanguage with
        /// exact, case-sensitive equality. Japanese is detected through IsJapaneseLanguageName, and
        /// any other name falls back to English.
        /// </summary>
        private string TextPrintResultsButton()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Print resultat";
            if (lang == "Italiano") return "Stampa risultati";
            if (lang == "Français") return "Imprimer résultats";
            if (lang == "Español") return "Imprimir resultados";
            if (lang == "Deutsch") return "Ergebnisse drucken";
            if (IsJapaneseLanguageName(lang)) return "結果を印刷";
            return "Print Results";
        }

        /// <summary>
        /// Caption for the button that records a procedure as complete and correct.
        /// </summary>
        private string TextConfirmCompleteCorrectButton()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Bekræft OK / korrekt";
            if (lang == "Italiano") return "Conferma OK / corretto";
            if (lang == "Français") return "Confirmer OK / correct";
            if (lang == "Español") return "Confirmar OK / correcto";
            if (lang == "Deutsch") return "OK / korrekt bestätigen";
            if (IsJapaneseLanguageName(lang)) return "完了/正常を確認";
            return "Confirm Complete / Correct";
        }

        /// <summary>
        /// Caption for the button that records a procedure as failed.
        /// </summary>
        private string TextMarkFailedButton()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Marker fejlet";
            if (lang == "Italiano") return "Segna fallito";
            if (lang == "Français") return "Marquer échec";
            if (lang == "Español") return "Marcar fallido";
            if (lang == "Deutsch") return "Als Fehler markieren";
            if (IsJapaneseLanguageName(lang)) return "失敗としてマーク";
            return "Mark Failed";
        }

        private string TextCommandSendButton()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Send kommando";
            if (lang == "Italiano") return "Invia comando";
            if (lang == "Français") return "Envoyer commande";
            if (lang == "Español") return "Enviar comando";
            if (lang == "Deutsch") return "Befehl senden";
            if (IsJapaneseLanguageName(lang)) return "コマンド送信";
            return "Send Command";
        }

        /// <summary>
        /// Shorter forms of the confirm and fail captions, for places where the full caption does
        /// not fit.
        /// </summary>
        private string TextConfirmedButtonShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Bekræftet OK";
            if (lang == "Italiano") return "Confermato OK";
            if (lang == "Français") return "Confirmé OK";
            if (lang == "Español") return "Confirmado OK";
            if (lang == "Deutsch") return "Bestätigt OK";
            if (IsJapaneseLanguageName(lang)) return "確認OK";
            return "Confirmed OK";
        }

        private string TextFailedButtonShort()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Fejlet";
            if (lang == "Italiano") return "Fallito";
            if (lang == "Français") return "Échec";
            if (lang == "Español") return "Fallido";
            if (lang == "Deutsch") return "Fehlgeschlagen";
            if (IsJapaneseLanguageName(lang)) return "失敗";
            return "Failed";
        }

        /// <summary>
        /// Printed just before the operator confirmation text on the result sheet, joined to it by
        /// a single space.
        /// </summary>
        private string TextOperatorConfirmationLabel()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Operatørbekræftelse:";
            if (lang == "Italiano") return "Conferma operatore:";
            if (lang == "Français") return "Confirmation opérateur :";
            if (lang == "Español") return "Confirmación del operador:";
            if (lang == "Deutsch") return "Bedienerbestätigung:";
            if (IsJapaneseLanguageName(lang)) return "オペレーター確認:";
            return "Operator confirmation:";
        }

        /// <summary>
        /// Placeholder shown while no operator confirmation has been chosen.
        /// </summary>
        private string TextOperatorConfirmationNotSelected()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Ikke valgt endnu";
            if (lang == "Italiano") return "Non selezionato";
            if (lang == "Français") return "Non sélectionné";
            if (lang == "Español") return "No seleccionado";
            if (lang == "Deutsch") return "Noch nicht ausgewählt";
            if (IsJapaneseLanguageName(lang)) return "未選択";
            return "Not selected yet";
        }

        /// <summary>
        /// Confirmation wording for a success; it pairs with the failure wording below.
        /// </summary>
        private string TextConfirmedCompleteCorrect()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Bekræftet fuldført og korrekt";
            if (lang == "Italiano") return "Confermato completato e corretto";
            if (lang == "Français") return "Confirmé terminé et correct";
            if (lang == "Español") return "Confirmado completo y correcto";
            if (lang == "Deutsch") return "Bestätigt vollständig und korrekt";
            if (IsJapaneseLanguageName(lang)) return "完了・正常を確認";
            return "Confirmed complete and correct";
        }

        private string TextFailedOrNotCorrect()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Fejlet / ikke korrekt";
            if (lang == "Italiano") return "Fallito / non corretto";
            if (lang == "Français") return "Échec / incorrect";
            if (lang == "Español") return "Fallido / incorrecto";
            if (lang == "Deutsch") return "Fehlgeschlagen / nicht korrekt";
            if (IsJapaneseLanguageName(lang)) return "失敗/正常でない";
            return "Failed / not correct";
        }

        /// <summary>
        /// Status text set after the job is handed to Print.
        /// </summary>
        private string TextPrintResultsSent()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Print Results sendt.";
            if (lang == "Italiano") return "Stampa risultati inviata.";
            if (lang == "Français") return "Impression des résultats envoyée.";
            if (lang == "Español") return "Impresión de resultados enviada.";
            if (lang == "Deutsch") return "Ergebnisdruck gesendet.";
            if (IsJapaneseLanguageName(lang)) return "結果の印刷を送信しました。";
            return "Print Results sent.";
        }

        /// <summary>
        /// Used both as the error box caption and as the status text when printing throws.
        /// </summary>
        private string TextPrintResultsFailed()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Print Results mislykkedes";
            if (lang == "Italiano") return "Stampa risultati non riuscita";
            if (lang == "Français") return "Échec impression résultats";
            if (lang == "Español") return "Error al imprimir resultados";
            if (lang == "Deutsch") return "Ergebnisdruck fehlgeschlagen";
            if (IsJapaneseLanguageName(lang)) return "結果の印刷に失敗しました";
            return "Print Results failed";
        }

        /// <summary>
        /// Estimates display lines for sizing dialogs. It counts one line per NewLine-separated
        /// segment, plus one extra line per full 88 characters in that segment. For example, "abc"
        /// + NewLine + a 200-character line gives 2 + 0 + 2 = 4. Null or empty text counts as 1.
        /// </summary>
        private static int CountTextLines(string message)
        {
            if (string.IsNullOrEmpty(message)) return 1;
            // Only the full Environment.NewLine sequence splits the text. On Windows that is CR
            // LF, so text joined by a bare LF counts as one long segment.
            int lines = message.Split(new[] { Environment.NewLine }, StringSplitOptions.None).Length;
            foreach (string part in message.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
            {
                int len = part == null ? 0 : part.Length;
                // Integer division means 87 characters add nothing, while 88 to 175 characters add
                // one line.
                lines += Math.Max(0, len / 88);
            }
            return lines;
        }
    }
}
