/*
 * Runs a modal step-by-step procedure dialog, writes licence upgrade requests to text files, and
 * fills the cycle and actuator grids for the selected control unit. Both grid loaders read the
 * shared _currentDefinition and drop null, non-real, step-only, programming/coding and unsafe
 * rows. They fall back to the safe catalogue when nothing is left, prefer rows in the preferred
 * language, and sort by language score and then display name. Duplicates are removed with a key
 * that folds accents and maps wording in several languages to one canonical name, falling back to
 * command bytes. The cycle grid also skips any function whose key is already on the actuator grid.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns true only when the user confirms the last step with Finish. A null plan returns
        /// false at once, and Cancel or closing the window logs the cancellation and returns false.
        /// </summary>
        private bool ShowGuidedProcedureWizard(GuidedProcedureUiRow plan)
        {
            if (plan == null) return false;

            // The plan's steps are copied into a new list, so the dialog never changes the plan.
            // When the plan has no steps, a standard list is built from the current ECU title and
            // the plan name.
            var steps = plan.Steps != null && plan.Steps.Count > 0
                ? new List<string>(plan.Steps)
                : BuildStandardProcedureSteps(CurrentEcuTitle(), plan.Name);

            if (steps.Count == 0) steps = BuildStandardProcedureSteps(CurrentEcuTitle(), plan.Name);

            // The using block disposes the dialog and all its child controls once ShowDialog
            // returns, on both the OK and the cancel path.
            using (Form dialog = new Form())
            {
                dialog.Text = "Guided Procedure - " + plan.Name;
                dialog.StartPosition = FormStartPosition.CenterScreen;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = true;
                // Any failure while copying the main window icon is ignored, and the dialog keeps
                // its default icon.
                try { dialog.Icon = this.Icon; } catch { }
                dialog.Size = new Size(720, 440);
                dialog.Font = new Font("Segoe UI", 9f);

                // The layout has four rows: a 34 px title, a 44 px step counter, the step text
                // filling the remaining height, and a 52 px button bar.
                TableLayoutPanel root = new TableLayoutPanel();
                root.Dock = DockStyle.Fill;
                root.RowCount = 4;
                root.ColumnCount = 1;
                root.Padding = new Padding(14);
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
                root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
                root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
                dialog.Controls.Add(root);

                Label title = new Label();
                title.Text = plan.Name;
                title.Dock = DockStyle.Fill;
                title.TextAlign = ContentAlignment.MiddleLeft;
                title.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
                root.Controls.Add(title, 0, 0);

                Label stepLabel = new Label();
                stepLabel.Dock = DockStyle.Fill;
                stepLabel.TextAlign = ContentAlignment.MiddleLeft;
                stepLabel.ForeColor = Color.DimGray;
                root.Controls.Add(stepLabel, 0, 1);

                TextBox body = new TextBox();
                body.Dock = DockStyle.Fill;
                body.Multiline = true;
                body.ReadOnly = true;
                body.ScrollBars = ScrollBars.Vertical;
                body.WordWrap = true;
                body.BorderStyle = BorderStyle.FixedSingle;
                body.BackColor = Dm(Color.White, DarkInput);
                body.Font = new Font("Segoe UI", 10f);
                root.Controls.Add(body, 0, 2);

                FlowLayoutPanel buttons = new FlowLayoutPanel();
                buttons.Dock = DockStyle.Fill;
                // With right-to-left flow the first control added sits at the right edge, so
                // adding Cancel, Next and Back shows them as Back, Next, Cancel from left to
                // right.
                buttons.FlowDirection = FlowDirection.RightToLeft;
                buttons.WrapContents = false;
                buttons.Padding = new Padding(0, 9, 0, 0);

                Button cancel = MakeActionButton("Cancel", 110);
                Button next = MakeActionButton("Next", 110);
                Button back = MakeActionButton("Back", 110);
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(next);
                buttons.Controls.Add(back);
                root.Controls.Add(buttons, 0, 3);

                // This is the current zero-based step. The lambdas below capture it, and only Back
                // and Next change it.
                int index = 0;
                // Clamps index into 0..Count-1 and then redraws the counter, the body, the Back
                // state and the Next caption. For example, with 3 steps and index 2 the label
                // reads "Step 3 of 3" and Next turns into Finish.
                Action refresh = () =>
                {
                    if (index < 0) index = 0;
                    if (index >= steps.Count) index = steps.Count - 1;
                    stepLabel.Text = "Step " + (index + 1).ToString() + " of " + steps.Count.ToString() + "   |   ECU: " + CurrentEcuTitle();
                    body.Text = BuildGuidedProcedureStepBody(plan, steps[index], index + 1, steps.Count);
                    back.Enabled = index > 0;
                    next.Text = index >= steps.Count - 1 ? "Finish" : "Next";
                };

                // Back does nothing on the first step. The button is disabled there as well, so
                // the guard only matters if Click is raised another way.
                back.Click += (a, b) =>
                {
                    if (index > 0)
                    {
                        index--;
                        refresh();
                    }
                };

                // Each press logs the step being confirmed before moving on, so going back and
                // pressing Next again logs that step a second time. On the last step the dialog
                // closes with OK instead of advancing.
                next.Click += (a, b) =>
                {
                    AppendLog("Procedure step confirmed " + (index + 1).ToString() + "/" + steps.Count.ToString() + ": " + steps[index]);
                    if (index >= steps.Count - 1)
                    {
                        dialog.DialogResult = DialogResult.OK;
                        dialog.Close();
                    }
                    else
                    {
                        index++;
                        refresh();
                    }
                };

                cancel.Click += (a, b) =>
                {
                    dialog.DialogResult = DialogResult.Cancel;
                    dialog.Close();
                };

                // The first draw must happen before ShowDialog, or the dialog would open with an
                // empty counter and body.
                refresh();
                // Any result other than OK counts as a cancellation. That covers the Cancel button
                // and also closing the modal window with its title-bar button, which makes
                // ShowDialog return Cancel.
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    AppendLog("Procedure cancelled by user: " + plan.Name);
                    SetStatus("Procedure cancelled by user.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The index argument here is one-based, because the caller passes index + 1. A null plan
        /// gives an empty procedure name and a null step gives an empty line.
        /// </summary>
        private string BuildGuidedProcedureStepBody(GuidedProcedureUiRow plan, string step, int index, int total)
        {
            var lines = new List<string>();
            lines.Add("Procedure: " + (plan != null ? plan.Name : string.Empty));
            lines.Add("ECU: " + CurrentEcuTitle());
            lines.Add("Reference: ECU-specific guided procedure");
            lines.Add(string.Empty);
            lines.Add("Step " + index.ToString() + " / " + total.ToString());
            lines.Add(step ?? string.Empty);
            lines.Add(string.Empty);
            lines.Add("Use Back / Next / Run Step / Finish / Cancel. The Procedure guide stays inside this app window.");
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// This returns exactly the preview text, so any change to the preview builder also changes
        /// this dialog text.
        /// </summary>
        private string BuildGuidedProcedureDialogText(GuidedProcedureUiRow plan)
        {
            return BuildGuidedProcedurePreviewText(plan);
        }

        /// <summary>
        /// Shows the licence popup and writes a file only if the user answers Yes. Any other answer
        /// returns without touching the disk.
        /// </summary>
        private void ShowProcedureUnlockRequest(string functionName)
        {
            string license = "This procedure is available with:\r\n\r\n"
                + BrandContext.ProFullAccessLabel + "\r\n"
                + "(everything in the software, no extra 24-hour passes)\r\n\r\n"
                + "Your current license:\r\n"
                + CurrentLicenseSummaryForPopup()
                + "\r\n\r\nCreate upgrade request and save it for SelsaNex?";

            if (MessageBox.Show(this, license, "PRO Full Access Required", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes)
                return;

            try
            {
                // CreateDirectory does nothing when the folder already exists, so it is safe to
                // call on every request.
                string dir = Path.Combine(_settingsDir, "UpgradeRequests");
                Directory.CreateDirectory(dir);
                // The file name holds the local time to the second, so two requests saved within
                // the same second get the same name and WriteAllLines replaces the earlier file.
                string path = Path.Combine(dir, BrandContext.UpgradeRequestPrefix + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
                List<string> lines = new List<string>();
                lines.Add("SelsaNex " + BrandContext.ProductTitle + " - Upgrade Request");
                lines.Add("Date: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                lines.Add("Requested feature: " + BrandContext.ProFullAccessLabel);
                lines.Add("Function: " + functionName);
                // The model falls back from the loaded vehicle name to the model combo text, and
                // then to an empty string when neither exists.
                lines.Add("Model: " + (_currentVehicle != null ? _currentVehicle.name : (_modelCombo != null ? _modelCombo.Text : string.Empty)));
                lines.Add("ECU: " + CurrentEcuTitle());
                lines.Add("Current license: " + CurrentLicenseSummaryForPopup());
                // The customer, licence ID and hardware ID lines are written only when a licence
                // object is loaded. Otherwise the file ends with the summary line.
                if (LicenseManager.CurrentLicense != null)
                {
                    lines.Add("Customer: " + LicenseManager.CurrentLicense.customer);
                    lines.Add("License ID: " + LicenseManager.CurrentLicense.licenseId);
                    lines.Add("HWID: " + LicenseManager.CurrentLicense.hwid);
                }
                File.WriteAllLines(path, lines.ToArray());
                AppendLog("Upgrade request saved: " + path);
                SetStatus("Upgrade request saved: " + path);
                MessageBox.Show(this, "Upgrade request saved:\r\n" + path, "Upgrade Request", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Any failure while creating the folder or writing the file is shown in a message
                // box. Nothing is logged and the status bar is not changed.
                MessageBox.Show(this, ex.Message, "Upgrade request failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Checks in this order: no licence, full PRO access, then the licence's feature list
        /// joined with commas. For example, features A and B give "A, B". A null or empty list
        /// falls back to the model-specific label, because joining an empty array yields a blank
        /// string.
        /// </summary>
        private string CurrentLicenseSummaryForPopup()
        {
            if (LicenseManager.CurrentLicense == null) return "No valid license loaded";
            if (LicenseManager.HasProFullAccess()) return "PRO License / Full Access";
            string features = LicenseManager.CurrentLicense.features != null ? string.Join(", ", LicenseManager.CurrentLicense.features) : "Model Specific License";
            if (string.IsNullOrWhiteSpace(features)) features = "Model Specific License";
            return features;
        }

        /// <summary>
        /// Substring checks on the Normalize result decide whether a function is hidden from the
        /// grids. Null or blank input returns false, so a nameless row is not hidden here.
        /// </summary>
        private static bool IsUnsafeUserVisibleServiceFunction(string raw)
        {
            string n = Normalize(raw ?? string.Empty);
            if (string.IsNullOrWhiteSpace(n)) return false;

            // Odometer/tachometer and security/key functions are intentionally
            // hidden from the normal user UI: never expose odometer zero,
            // mileage correction, immobilizer bypass or emission-delete style
            // functions through the public function list.
            if (n.Contains("odometer") || n.Contains("odometre") || n.Contains("odometro") ||
                n.Contains("tachometer zero") || n.Contains("mileage") ||
                n.Contains("kilometer correction") || n.Contains("km correction"))
                return true;

            // Explicit bypass or defeat wording is always hidden, whatever else the name contains.
            if (n.Contains("immobilizer bypass") || n.Contains("immobiliser bypass") ||
                n.Contains("key bypass") || n.Contains("security defeat"))
                return true;

            // Any immobilizer name that also contains a switching word is hidden. "immobilizer
            // status" stays visible, while "immobilizer disable" is hidden. Because " on" is
            // matched as a substring, any word starting with "on" after a space also triggers
            // this.
            if (n.Contains("immobilizer") || n.Contains("immobiliser"))
            {
                if (n.Contains(" off") || n.Contains(" on") || n.Contains("disable") || n.Contains("enable") ||
                    n.Contains("deactivate") || n.Contains("activate") || n.Contains("bypass"))
                    return true;
            }

            if (n.Contains("emissions delete") || n.Contains("emission delete") || n.Contains("vin change"))
                return true;

            return false;
        }

        

        /// <summary>
        /// Rebuilds the cycle grid from scratch. Every exit path leaves at least one row, either
        /// real functions or a placeholder.
        /// </summary>
        private void LoadCycleRowsFromDefinition()
        {
            if (_cycleGrid == null) return;
            _cycleGrid.Rows.Clear();

            // An all-scan selection uses the separate OBD2 loader and skips the definition path
            // completely.
            if (IsAllScanSelection())
            {
                LoadAllObd2CycleRows();
                return;
            }

            // This filter matches the one in BuildCurrentActuatorDuplicateKeys. Both must stay in
            // step, or the cross-grid suppression compares different sets.
            List<CycleDef> rows = _currentDefinition != null && _currentDefinition.cycles != null
                ? _currentDefinition.cycles.Where(c => c != null && IsRealCycleCandidate(c) && !c.procedureStepOnly && !IsProgrammingCodingProcedure(c) && !IsUnsafeUserVisibleServiceFunction(c.name)).ToList()
                : new List<CycleDef>();

            // The catalogue fallback is requested with true here, while the actuator paths pass
            // false. These rows skip the unsafe-name filter above and are checked by name inside
            // the loop instead.
            if (rows.Count == 0)
            {
                rows = SafeCatalogueRowsForCurrentEcu(true)
                    .Select(CycleFromSafeCatalogue)
                    .Where(c => c != null)
                    .ToList();
            }

            // The four cells follow the grid's column order: name, comment, status, action.
            if (rows.Count == 0)
            {
                _cycleGrid.Rows.Add(TextNoCyclesMapped(), TextOnlyRealCycleMetadata(), TextFunctionBlocked(), "Run");
                return;
            }

            // When any row is in the preferred language, every other row is dropped. When none is,
            // all rows stay.
            var languageOnly = rows.Where(c => c != null && IsPreferredLanguageRow(c.name)).ToList();
            if (languageOnly.Count > 0) rows = languageOnly;

            // These keys let the cycle list leave out functions that the actuator grid already
            // shows, so the actuator grid owns shared entries.
            var actuatorKeys = BuildCurrentActuatorDuplicateKeys();
            var seenCycleKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int added = 0;

            // Rows are sorted by language score and then by display name, so the first row of each
            // duplicate key has the lowest score and is the one kept. Take(500) caps the rows
            // before duplicate filtering, so fewer than 500 may be shown.
            foreach (CycleDef sourceCycle in rows
                .OrderBy(x => LanguagePreferenceScore(x != null ? x.name : string.Empty))
                .ThenBy(x => DisplayFunctionName(x != null ? x.name : string.Empty), StringComparer.OrdinalIgnoreCase)
                .Take(500))
            {
                string cycleName = DisplayFunctionName(sourceCycle.name);
                // The check is repeated on the display name, because that name can differ from the
                // raw name tested in the filter, and catalogue rows were not tested at all.
                if (IsUnsafeUserVisibleServiceFunction(cycleName)) continue;

                // A blank key never takes part in duplicate filtering, so such rows are always
                // added.
                string dupKey = BuildFunctionDuplicateKey(sourceCycle);
                if (!string.IsNullOrWhiteSpace(dupKey))
                {
                    // HashSet.Add returns false on a repeat. For example, "Warning lights 3" and
                    // "Témoins 3" both give "name:warning lights 3", so only the first one in sort
                    // order is kept.
                    if (actuatorKeys.Contains(dupKey) || !seenCycleKeys.Add(dupKey))
                        continue;
                }

                // The Tag holds a copy that carries the display name, so later code that reads the
                // row gets that name and not the source object.
                CycleDef displayCycle = DisplayCycleCopy(sourceCycle, cycleName);
                SafeFunctionPlan plan = BuildSafeFunctionPlan(displayCycle);
                int row = _cycleGrid.Rows.Add(cycleName, BuildFunctionCommentWithMapState(BuildCycleComment(displayCycle), plan), SafeFunctionStatusLabel(plan), "Run");
                // Tag, styling and the added count are applied only when Add returned an index
                // inside the grid.
                if (row >= 0 && row < _cycleGrid.Rows.Count)
                {
                    _cycleGrid.Rows[row].Tag = displayCycle;
                    ApplySafeFunctionRowStyle(_cycleGrid.Rows[row], plan);
                    added++;
                }
            }

            // The added count separates "everything was removed as a duplicate or unsafe" from the
            // earlier "nothing was mapped" case, and each gets its own placeholder text.
            if (added == 0)
                _cycleGrid.Rows.Add(TextNoCyclesMapped(), "No unique cycle rows after duplicate filtering", TextFunctionBlocked(), "Run");
        }

        /// <summary>
        /// Repeats the actuator loader's source choice and filter, without the language preference,
        /// and returns only the keys. Any exception returns the keys collected so far, which may be
        /// none, and then no cycle rows are suppressed.
        /// </summary>
        private HashSet<string> BuildCurrentActuatorDuplicateKeys()
        {
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                List<ActuatorDef> actuatorRows = (_currentDefinition != null && _currentDefinition.actuators != null && _currentDefinition.actuators.Count > 0
                    ? _currentDefinition.actuators
                    : (_currentDefinition != null && _currentDefinition.activeDiagnoses != null ? _currentDefinition.activeDiagnoses : new List<ActuatorDef>()))
                    .Where(a => a != null && IsRealActuatorCandidate(a) && !a.procedureStepOnly && !IsProgrammingCodingProcedure(a) && !IsUnsafeUserVisibleServiceFunction(a.name)).ToList();

                if (actuatorRows.Count == 0)
                {
                    actuatorRows = SafeCatalogueRowsForCurrentEcu(false)
                        .Select(ActuatorFromSafeCatalogue)
                        .Where(a => a != null)
                        .ToList();
                }

                foreach (ActuatorDef actuator in actuatorRows)
                {
                    string key = BuildFunctionDuplicateKey(actuator);
                    if (!string.IsNullOrWhiteSpace(key)) keys.Add(key);
                }
            }
            catch { }
            return keys;
        }

        /// <summary>
        /// Both overloads pass the display name and the same command fields, so an actuator and a
        /// cycle for the same function produce the same key.
        /// </summary>
        private string BuildFunctionDuplicateKey(ActuatorDef a)
        {
            if (a == null) return string.Empty;
            return BuildFunctionDuplicateKey(DisplayFunctionName(a.name), a.selector, a.item_index, a.type_byte, a.entry_format, a.execution);
        }

        private string BuildFunctionDuplicateKey(CycleDef c)
        {
            if (c == null) return string.Empty;
            return BuildFunctionDuplicateKey(DisplayFunctionName(c.name), c.selector, c.item_index, c.type_byte, c.entry_format, c.execution);
        }

        /// <summary>
        /// The name key wins whenever the name folds to something. The command key is used only
        /// when it does not, and the "name:" and "cmd:" prefixes keep the two kinds of key from
        /// matching each other.
        /// </summary>
        private static string BuildFunctionDuplicateKey(string displayName, string selector, string itemIndex, string typeByte, string entryFormat, ExecutionDef exec)
        {
            string start = exec != null ? CleanText(exec.startHex) : string.Empty;
            string payload = exec != null ? CleanText(exec.payloadHex) : string.Empty;
            string commandType = exec != null ? CleanText(exec.commandType) : string.Empty;
            string sequence = exec != null ? CleanText(exec.sequence) : string.Empty;
            string sel = CleanText(selector);
            string item = CleanText(itemIndex);
            string typ = CleanText(typeByte);
            string entry = CleanText(entryFormat);

            // NormalizeFunctionDuplicateKey returns text for any name with a Latin letter or
            // digit, so the command path mainly covers names that fold to nothing.
            string duplicateNameKey = NormalizeFunctionDuplicateKey(displayName);
            if (!string.IsNullOrWhiteSpace(duplicateNameKey))
                return "name:" + duplicateNameKey;

            // Blank fields are left out and the rest are joined with "|" and lowercased. For
            // example, selector 21, item 3 and command type IO give "cmd:21|3|io".
            string cmd = string.Join("|", new[] { sel, item, typ, entry, commandType, payload, start, sequence }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
            if (!string.IsNullOrWhiteSpace(cmd)) return "cmd:" + cmd.ToLowerInvariant();
            return string.Empty;
        }

        /// <summary>
        /// Recognises the canonical keys that the normalizer produces. Warning lights are matched
        /// by prefix because that key carries relay or light numbers after the fixed words.
        /// </summary>
        private static bool IsStrongDuplicateNameKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return false;
            string k = key.ToLowerInvariant();
            return k.StartsWith("warning lights") ||
                   k == "automatic dashboard diagnosis" ||
                   k == "multi function display" ||
                   k == "pointers" ||
                   k == "fuel display buzzer" ||
                   k == "configuration market dashboard" ||
                   k == "car historical records" ||
                   k == "car service interventions" ||
                   k == "statistical data transfer" ||
                   k == "iso code check" ||
                   k == "error check" ||
                   k == "gauge" || k == "gauges" ||
                   k == "odometer zero setting";
        }

        /// <summary>
        /// Folds the text, then returns the canonical key of the first wording group that matches,
        /// so group order decides the result. A name that contains both "gauge" and "odometer"
        /// becomes "gauges", because that group is tested first.
        /// </summary>
        private static string NormalizeFunctionDuplicateKey(string value)
        {
            string x = FoldDuplicateKeyText(value);
            if (string.IsNullOrWhiteSpace(x)) return string.Empty;

            string joined = x;
            // has() matches substrings, not whole words, so "pointer" also matches inside
            // "pointers" and longer words.
            Func<string, bool> has = s => joined.Contains(s);
            // Every run of digits is collected in order and joined with spaces. For example,
            // "temoins 12 3" gives "12 3".
            string numbers = string.Join(" ", Regex.Matches(joined, @"\d+").Cast<Match>().Select(m => m.Value).ToArray());

            // Warning lights: German / French / Italian / Spanish /
            // Portuguese / Turkish / English wording must map to the same
            // key. Keep any relay/light number, ignore display text.
            if (has("warning lights") ||
                has("warning lignts") ||
                has("warning lamp") ||
                has("temoins") ||
                has("spie") ||
                has("testigos") ||
                has("kontrollleuchten"))
            {
                // Trim makes a name with no digits give just "warning lights". "Témoins 12/3"
                // gives "warning lights 12 3".
                return ("warning lights " + numbers).Trim();
            }
            if (has("automatic dashboard diagnosis") ||
                has("diagnostic automatique tableau de bord") ||
                has("diagnosi automatica cruscotto") ||
                has("diagnostico automatico salpicadero"))
                return "automatic dashboard diagnosis";
            if (has("multi function display") ||
                has("multifunction display") ||
                has("afficheur") ||
                has("multispia") ||
                has("multitestigos"))
                return "multi function display";
            if (has("pointers") ||
                has("pointer") ||
                has("aiguilles") ||
                has("lancette") ||
                has("agujas") ||
                has("anzeiger"))
                return "pointers";
            if (has("gauges") ||
                has("gauge") ||
                has("manometres") ||
                has("strumenti") ||
                has("instrumentos") ||
                has("anzeigen"))
                return "gauges";
            if (has("odometer zero setting") ||
                has("remise a zero odometre") ||
                has("azzeramento odometro") ||
                has("aceramiento odometro") ||
                has("nulleinstellung") ||
                has("hodometer") ||
                has("odometro") ||
                has("odometre") ||
                has("odometer zero"))
                return "odometer zero setting";
            if (has("fuel led") ||
                has("led kraftstof") ||
                has("led carburant") ||
                has("del carburant") ||
                has("led carburante") ||
                has("led combustible") ||
                has("buzzer") ||
                has("cicalino") ||
                has("avertisseur sonore"))
                return "fuel display buzzer";
            if (has("ecu configuration") ||
                has("market type") ||
                has("dashboard configuration") ||
                has("configuration tableau") ||
                has("configurazione cruscotto") ||
                has("configuracion salpicadero") ||
                has("type marche") ||
                has("tipo mercato") ||
                has("tipo mercado"))
                return "configuration market dashboard";
            if (has("historical records") ||
                has("donnees historiques") ||
                has("dati storici") ||
                has("datos historicos"))
                return "car historical records";
            if (has("service interventions") ||
                has("interventions sur voiture") ||
                has("interventi vettura") ||
                has("intervenciones vehiculo"))
                return "car service interventions";
            if (has("statistical data transfer") ||
                has("transfert donnees statistiques") ||
                has("trasferimento dati statistici") ||
                has("transferencia datos estadisticos"))
                return "statistical data transfer";
            if (has("iso code check") ||
                has("controle code iso") ||
                has("controllo codice iso") ||
                has("control codigo iso"))
                return "iso code check";
            if (has("error check") ||
                has("controle erreurs") ||
                has("controllo errori") ||
                has("control errores"))
                return "error check";
            if (has("child safety") ||
                has("sicurezzabambini") ||
                has("sicurezza bambini"))
                return "child safety";
            // Every name containing "input", or "present" below, collapses to a single key, so
            // only the first such row in sort order survives.
            if (has("input")) return "input";
            if (has("present")) return "present";
            // Replacing "motronic" with "engine" makes both wordings of the same function produce
            // one key.
            if (has("engine") || has("motronic")) x = x.Replace("motronic", "engine");

            // Generic words are removed only as whole words. For example, "fan actuator test"
            // becomes "fan", and after collapsing the spaces "Fan Test" gives the same key.
            x = Regex.Replace(x, @"\b(actuator|actuators|cycle|cycles|procedure|procedures|test|check|control|controle|controllo|prueba|pruefung)\b", " ");
            x = Regex.Replace(x, @"\s+", " ").Trim();
            return x;
        }

        /// <summary>
        /// Decomposes the text, drops the accent marks, recomposes and lowercases it, then turns
        /// every run of characters outside a-z and 0-9 into one space. "Contrôle-Erreurs" becomes
        /// "controle erreurs". A name written only in a non-Latin script folds to an empty string.
        /// </summary>
        private static string FoldDuplicateKeyText(string value)
        {
            string formD = (value ?? string.Empty).Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(formD.Length);
            foreach (char ch in formD)
            {
                UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(ch);
                if (cat != UnicodeCategory.NonSpacingMark) sb.Append(ch);
            }
            string cleaned = sb.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();
            cleaned = cleaned.Replace(".", " ").Replace("/", " ").Replace("-", " ").Replace("_", " ");
            cleaned = Regex.Replace(cleaned, @"[^a-z0-9]+", " ");
            cleaned = Regex.Replace(cleaned, @"\s+", " ").Trim();
            return cleaned;
        }

        /// <summary>
        /// Uses the same pipeline as the cycle loader, except that it has no 500-row cap, no
        /// cross-grid suppression and no placeholder when every row is removed as a duplicate,
        /// which can leave the grid empty.
        /// </summary>
        private void LoadActuatorRowsFromDefinition()
        {
            if (_actuatorGrid == null) return;
            _actuatorGrid.Rows.Clear();

            if (IsAllScanSelection())
            {
                LoadAllObd2ActuatorRows();
                return;
            }

            // The actuator list is used when it has entries. Otherwise activeDiagnoses is used,
            // and when both are missing the list is empty.
            List<ActuatorDef> rows = (_currentDefinition != null && _currentDefinition.actuators != null && _currentDefinition.actuators.Count > 0
                ? _currentDefinition.actuators
                : (_currentDefinition != null && _currentDefinition.activeDiagnoses != null ? _currentDefinition.activeDiagnoses : new List<ActuatorDef>()))
                .Where(a => a != null && IsRealActuatorCandidate(a) && !a.procedureStepOnly && !IsProgrammingCodingProcedure(a) && !IsUnsafeUserVisibleServiceFunction(a.name)).ToList();

            if (rows.Count == 0)
            {
                rows = SafeCatalogueRowsForCurrentEcu(false)
                    .Select(ActuatorFromSafeCatalogue)
                    .Where(a => a != null)
                    .ToList();
            }

            if (rows.Count == 0)
            {
                _actuatorGrid.Rows.Add(TextNoActuatorsMapped(), TextOnlyRealDiagnosisMetadata(), TextFunctionBlocked(), "Run");
                return;
            }

            // Rows are narrowed to the preferred language only when at least one such row exists,
            // the same rule as for cycles.
            var languageOnlyActuators = rows.Where(a => a != null && IsPreferredLanguageRow(a.name)).ToList();
            if (languageOnlyActuators.Count > 0) rows = languageOnlyActuators;
            var seenActuatorKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (ActuatorDef sourceActuator in rows
                .OrderBy(x => LanguagePreferenceScore(x != null ? x.name : string.Empty))
                .ThenBy(x => DisplayFunctionName(x != null ? x.name : string.Empty), StringComparer.OrdinalIgnoreCase))
            {
                string actuatorName = DisplayFunctionName(sourceActuator.name);
                if (IsUnsafeUserVisibleServiceFunction(actuatorName)) continue;

                // This set is separate from the cycle keys. Actuators are compared only against
                // each other, and the first row in sort order wins.
                string dupKey = BuildFunctionDuplicateKey(sourceActuator);
                if (!string.IsNullOrWhiteSpace(dupKey) && !seenActuatorKeys.Add(dupKey))
                    continue;

                // The copy carries the display name and is stored in the row Tag, so the source
                // definition is never changed by the grid.
                ActuatorDef displayActuator = DisplayActuatorCopy(sourceActuator, actuatorName);
                SafeFunctionPlan plan = BuildSafeFunctionPlan(displayActuator);
                int row = _actuatorGrid.Rows.Add(actuatorName, BuildFunctionCommentWithMapState(BuildActuatorComment(displayActuator), plan), SafeFunctionStatusLabel(plan), "Run");
                if (row >= 0 && row < _actuatorGrid.Rows.Count)
                {
                    _actuatorGrid.Rows[row].Tag = displayActuator;
                    ApplySafeFunctionRowStyle(_actuatorGrid.Rows[row], plan);
                }
            }
        }


        private static bool IsRealProFeatureActive()
        {
            return LicenseManager.HasProFullAccess();
        }

        /// <summary>
        /// Full PRO access is enough. Any one of the five named features also grants programming
        /// and coding access.
        /// </summary>
        private static bool HasProgrammingCodingProAccess()
        {
            return IsRealProFeatureActive()
                || LicenseManager.HasFeature("ProProgramming")
                || LicenseManager.HasFeature("ProgrammingPro")
                || LicenseManager.HasFeature("ProCoding")
                || LicenseManager.HasFeature("CodingPro")
                || LicenseManager.HasFeature("ProgrammingCodingPro");
        }

        /// <summary>
        /// Joins every non-blank descriptive field into one string, so the programming/coding check
        /// can match wording in any of them. A null row gives an empty string.
        /// </summary>
        private static string ProgrammingCodingSearchText(ActuatorDef a)
        {
            if (a == null) return string.Empty;
            var fields = new[]
            {
                a.name, a.section, a.type, a.funz, a.general, a.source, a.status, a.comment,
                a.tier, a.safety, a.grid_status, a.procedureMethod, a.procedureGroup
            };
            return CleanText(string.Join(" ", fields.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()));
        }

        /// <summary>
        /// Uses the same field list as the actuator overload. Keep the two lists in step so cycles
        /// and actuators are classified alike.
        /// </summary>
        private static string ProgrammingCodingSearchText(CycleDef c)
        {
            if (c == null) return string.Empty;
            var fields = new[]
            {
                c.name, c.section, c.type, c.funz, c.general, c.source, c.status, c.comment,
                c.tier, c.safety, c.grid_status, c.procedureMethod, c.procedureGroup
            };
            return CleanText(string.Join(" ", fields.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray()));
        }

        /// <summary>
        /// Both overloads send the joined text to one classifier, so the rule for what counts as
        /// programming or coding lives in one place.
        /// </summary>
        private static bool IsProgrammingCodingProcedure(ActuatorDef a)
        {
            return IsProgrammingCodingProcedureText(ProgrammingCodingSearchText(a));
        }

        private static bool IsProgrammingCodingProcedure(CycleDef c)
        {
            return IsProgrammingCodingProcedureText(ProgrammingCodingSearchText(c));
        }

    }
}
