/*
 * Modal window shown when the licence check of an explicitly chosen brand fails: the brand, the
 * check's message and this PC's hardware ID (with Copy), and Close. It changes no licence state.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed class LicenseDialog : Form
    {
        /// <summary>
        /// The HWID is read once here and the same string feeds both the text box and the Copy
        /// handler; result may be null, in which case the message label shows the fixed fallback
        /// text.
        /// </summary>
        public LicenseDialog(LicenseCheckResult result)
        {
            string hwid = LicenseManager.CurrentHwid();

            Text = "License";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 210);
            Font = new Font("Segoe UI", 9f);

            Label brand = new Label();
            brand.AutoSize = false;
            brand.SetBounds(16, 14, 528, 24);
            brand.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            // The brand name comes from BrandContext.Current at the moment the dialog is built,
            // not from result, and is blank when no brand is current.
            brand.Text = "Brand: " + (BrandContext.Current != null ? BrandContext.Current.DisplayName : string.Empty);

            Label message = new Label();
            message.AutoSize = false;
            message.SetBounds(16, 44, 528, 60);
            message.Text = result != null && !string.IsNullOrWhiteSpace(result.Message) ? result.Message : "No valid license loaded";

            Label hwidLabel = new Label();
            hwidLabel.AutoSize = false;
            hwidLabel.SetBounds(16, 114, 60, 24);
            hwidLabel.TextAlign = ContentAlignment.MiddleLeft;
            hwidLabel.Text = "HWID:";

            TextBox hwidBox = new TextBox();
            hwidBox.SetBounds(80, 114, 340, 24);
            hwidBox.ReadOnly = true;
            hwidBox.Text = hwid;

            Button copy = new Button();
            copy.SetBounds(430, 112, 114, 28);
            copy.Text = "Copy HWID";
            // Clipboard errors are swallowed, so a failed copy changes nothing on screen; the
            // read-only box still lets the user select and copy the HWID by hand.
            copy.Click += (s, e) =>
            {
                try { Clipboard.SetText(hwid); }
                catch { }
            };

            Button close = new Button();
            close.SetBounds(430, 166, 114, 30);
            close.Text = "Close";
            // Close is both AcceptButton and CancelButton, so Enter, Esc and a click on it all end
            // ShowDialog with DialogResult.OK.
            close.DialogResult = DialogResult.OK;
            AcceptButton = close;
            CancelButton = close;

            Controls.Add(brand);
            Controls.Add(message);
            Controls.Add(hwidLabel);
            Controls.Add(hwidBox);
            Controls.Add(copy);
            Controls.Add(close);
        }
    }
}
