/*
 * Small MainForm helpers: the display title of the current ECU, a file-name part cleaner and a
 * numeric clamp (net48 has no Math.Clamp).
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// The catalogue ECU first (loaders swap it per ALL-scan target), then the loaded
        /// definition's ECU name, then the ECU combo. Never null.
        /// </summary>
        private string CurrentEcuTitle()
        {
            if (_currentCatalogEcu != null) return DisplayEcuName(_currentCatalogEcu);
            if (_currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.ecu)) return CleanText(_currentDefinition.ecu);
            if (_ecuCombo != null)
            {
                EcuCatalogItem selected = _ecuCombo.SelectedItem as EcuCatalogItem;
                if (selected != null) return DisplayEcuName(selected);
                return CleanText(Convert.ToString(_ecuCombo.Text));
            }
            return string.Empty;
        }

        /// <summary>
        /// Blank gives ""; otherwise invalid file-name characters and whitespace become "_", runs
        /// of "_" collapse, "_" and "." are trimmed from both ends and the result is capped at 60.
        /// </summary>
        private static string SafeFilePart(string s)
        {
            string text = CleanText(s);
            if (text.Length == 0) return string.Empty;
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(text.Length);
            foreach (char c in text) sb.Append(char.IsWhiteSpace(c) || Array.IndexOf(invalid, c) >= 0 ? '_' : c);
            string name = sb.ToString();
            while (name.Contains("__")) name = name.Replace("__", "_");
            name = name.Trim('_', '.');
            if (name.Length > 60) name = name.Substring(0, 60).TrimEnd('_', '.');
            return name;
        }

        private static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
