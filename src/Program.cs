/*
 * Builds the guided fault-finding content for one stored fault: an ordered list of check steps, a
 * grid of live readings that match the selected step, and a grid of actuator tests and cycles that
 * match the fault. Live-reading candidates come first from rows already on the main parameter
 * grid, limited to the current ECU, and then from the loaded definition's parameter list. Each
 * candidate must pass step-specific relevance rules and a keyword score before it is ranked,
 * deduplicated by name and capped. Keywords come from the step text and the fault text, except
 * that battery and supply steps use a fixed voltage vocabulary. Both grid loaders check the
 * catalogue connection first, rebuild columns only when the headers differ, put the candidate or
 * source object in each row's Tag, and turn any failure into a single error row plus a log entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the step list in a fixed frame: five generic checks come first, then the
        /// fault-specific guided steps that survive filtering, then the clear-and-re-read step, so
        /// power checks always lead and the confirmation step always comes last.
        /// </summary>
        private List<FaultFindingStep> BuildFaultFindingSteps(FaultDef fault)
        {
            List<FaultFindingStep> steps = new List<FaultFindingStep>();
            steps.Add(new FaultFindingStep { Title = "Check battery voltage", Action = "SHOW LIVE", Details = "Verify battery/support voltage before diagnosis. Use a stable power supply for any diagnostic work, coding, actuator testing, or clearing." });
            steps.Add(new FaultFindingStep { Title = "Check ECU supply and ground", Action = "SHOW LIVE", Details = "Verify ECU permanent supply, ignition supply and ground path. Compare live supply/voltage values when the ECU exposes them." });
            steps.Add(new FaultFindingStep { Title = "Check connector / pins / wiring", Action = "MANUAL CHECK", Details = BuildFaultFindingWiringHint(fault) });
            steps.Add(new FaultFindingStep { Title = "Check matching live parameter", Action = "SHOW LIVE", Details = "Open live parameters and compare the related sensor/value/status with the real vehicle condition." });
            steps.Add(new FaultFindingStep { Title = "Run matching actuator test if available", Action = "IMPORT ACTIONS", Details = "Import the matching actuator/cycle into this Fault Finding window. Run it here with the normal SDx safety confirmation, without changing the main page." });

            // Null entries from the guided-step source are skipped and are not counted as steps.
            foreach (FaultFindingStep guided in BuildFaultLanguageGuidedCheckSteps(fault))
            {
                if (guided == null)
                    continue;

                // Title and details are joined and normalised so that one substring test covers
                // both fields.
                string text = Normalize(guided.Title + " " + guided.Details);
                // Despite the variable name, this flags any step that mentions connector, pin,
                // terminal or wiring; the substring "pin" also matches longer words that contain
                // it.
                bool sensorOrSwitchStep = text.Contains("connector") || text.Contains("pin") || text.Contains("terminal") || text.Contains("wiring");
                // A wiring-only step is dropped because the fixed connector/pins/wiring step above
                // already covers it. It is kept when it also names something measurable, offers
                // choices, or asks to show live data. For example, "Check connector" alone is
                // dropped, while "Check sensor connector voltage" is kept.
                if (sensorOrSwitchStep && !(text.Contains("voltage") || text.Contains("resistance") || text.Contains("ohm") || text.Contains("sensor") || text.Contains("switch") || text.Contains("signal") || (guided.Choices != null && guided.Choices.Count > 0) || String.Equals(guided.Action, "SHOW LIVE", StringComparison.OrdinalIgnoreCase)))
                    continue;

                steps.Add(guided);
            }

            // Added after every guided step so that the technician confirms the repair only once
            // all the checks have been run.
            steps.Add(new FaultFindingStep { Title = "Clear fault and re-read ECU memory", Action = "CLEAR + RE-READ", Details = "After the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return." });
            return steps;
        }

        /// <summary>
        /// Rebuilds the columns only when the header count or any header text differs (ignoring
        /// case). Repeated reloads of the same grid therefore keep their existing columns and
        /// widths. A null grid, a null header array or an empty header array leaves the grid
        /// untouched.
        /// </summary>
        private static void ResetGridColumns(DataGridView grid, params string[] headers)
        {
            if (grid == null || headers == null || headers.Length == 0)
                return;

            // The grid counts as the same only if the column count matches and every header
            // matches in its position.
            bool same = grid.Columns.Count == headers.Length;
            if (same)
            {
                for (int i = 0; i < headers.Length; i++)
                {
                    if (!String.Equals(grid.Columns[i].HeaderText, headers[i], StringComparison.OrdinalIgnoreCase))
                    {
                        same = false;
                        break;
                    }
                }
            }
            if (same)
                return;

            // From here on, every column is recreated with the shared styling, so no earlier
            // per-column settings survive.
            grid.Columns.Clear();
            foreach (string header in headers)
            {
                // The column name is the header with its spaces removed; for example, "Live
                // parameter" gives the name "Liveparameter". A null header gives an empty name and
                // an empty header text.
                int index = grid.Columns.Add((header ?? String.Empty).Replace(" ", String.Empty), header ?? String.Empty);
                DataGridViewColumn col = grid.Columns[index];
                // Sorting is switched off so that rows stay in the ranked order the loaders add
                // them in.
                col.SortMode = DataGridViewColumnSortMode.NotSortable;
                // Each colour pair goes through Dm. Selection and header colours are set on every
                // column so that a rebuilt grid looks the same as before.
                col.DefaultCellStyle.SelectionBackColor = Dm(Color.FromArgb(204, 228, 247), DarkSelection);
                col.DefaultCellStyle.SelectionForeColor = Dm(Color.Black, Color.White);
                col.HeaderCell.Style.BackColor = Dm(Color.FromArgb(242, 242, 242), DarkHeader);
                col.HeaderCell.Style.ForeColor = Dm(Color.Black, DarkText);
                col.HeaderCell.Style.SelectionBackColor = Dm(Color.FromArgb(242, 242, 242), DarkHeader);
                col.HeaderCell.Style.SelectionForeColor = Dm(Color.Black, Color.White);
            }
        }

        /// <summary>
        /// Sets up the six-column live grid. Every column except the parameter name gets a fixed
        /// width, and the name column fills whatever space is left.
        /// </summary>
        private void ConfigureFaultFindingLiveGridColumns(DataGridView grid)
        {
            if (grid == null)
                return;

            // The index-based sizing below assumes exactly this six-column order.
            ResetGridColumns(grid, "Type", "Live parameter", "Live data", "View", "Graph", "Show");
            // Any failure while sizing is swallowed, so the grid keeps whatever widths it already
            // had.
            try
            {
                grid.Columns[0].Width = 85;
                grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[2].Width = 160;
                grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[3].Width = 108;
                grid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[4].Width = 108;
                grid.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[5].Width = 76;
                grid.Columns[5].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                MakeRunColumnButtonLike(grid);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns the View column into a real button and the Graph column into a button only for
        /// parameters that IsGraphableParameter accepts. Otherwise the Graph column gets an empty
        /// text cell, so no graph button appears. Rows with fewer than six cells are left alone.
        /// </summary>
        private void ApplyFaultFindingGraphCell(DataGridViewRow row, FaultFindingLiveParamCandidate p)
        {
            try
            {
                if (row == null || p == null || row.Cells.Count < 6)
                    return;

                // Rows.Add put plain values in these columns, so the cell objects themselves are
                // swapped out for button cells here.
                row.Cells[3] = new DataGridViewButtonCell { Value = TextViewParameterButton() };
                row.Cells[3].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

                if (IsGraphableParameter(p.Name, p.Unit, p.Value))
                {
                    row.Cells[4] = new DataGridViewButtonCell { Value = TextGraphButton() };
                    row.Cells[4].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                }
                else
                {
                    // The cell is replaced even when it is not graphable, which clears any graph
                    // text left over from Rows.Add.
                    row.Cells[4] = new DataGridViewTextBoxCell { Value = string.Empty };
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sets up the four-column action grid (Type, Name, License, Run). The name column fills
        /// the remaining width and the others have fixed widths.
        /// </summary>
        private void ConfigureFaultFindingActionGridColumns(DataGridView grid)
        {
            if (grid == null)
                return;
            ResetGridColumns(grid, "Type", "Name", "License", "Run");
            try
            {
                grid.Columns[0].Width = 85;
                grid.Columns[0].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[2].Width = 170;
                grid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[3].Width = 76;
                grid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                MakeRunColumnButtonLike(grid);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Clears and re-lays-out the target grid, requires a catalogue connection, refreshes the
        /// snapshot, and lists the ranked live candidates for this fault and step. Every early exit
        /// leaves a single Info row so that the grid is never blank.
        /// </summary>
        private void LoadFaultFindingLiveParametersGrid(FaultDef fault, FaultFindingStep step, DataGridView targetGrid)
        {
            if (targetGrid == null)
                return;

            targetGrid.Rows.Clear();
            ConfigureFaultFindingLiveGridColumns(targetGrid);
            try
            {
                // Without a connection there are no live values to compare, so only an instruction
                // row is shown.
                if (!EnsureCatalogueConnectedForMainDiagnostics("Fault Finding - Live Parameters"))
                {
                    targetGrid.Rows.Add("Info", "Connect ECU first before reading involved live parameters.", "", "", "");
                    return;
                }

                // Called before the candidates are built, because the candidates copy their values
                // from _paramGrid at that moment.
                ReadParameterSnapshot(false);
                List<FaultFindingLiveParamCandidate> candidates = BuildFaultFindingLiveParameterCandidates(fault, step);
                if (candidates.Count == 0)
                {
                    targetGrid.Rows.Add("Info", TranslateFaultFindingBlockForUi("No exact involved live parameter matched this specific fault/check step."), "", "", "");
                    return;
                }

                // The candidate list is already capped at five (two for power steps), so 18 is
                // only an outer bound.
                foreach (FaultFindingLiveParamCandidate p in candidates.Take(18))
                {
                    string value = string.IsNullOrWhiteSpace(p.Value) ? "--" : p.Value;
                    string unit = string.IsNullOrWhiteSpace(p.Unit) ? string.Empty : " " + p.Unit;
                    // Example: value "12.4", unit "V" and address "A1" give "12.4 V / A1". A blank
                    // value shows as "--" and a blank address adds nothing.
                    string live = value + unit + (string.IsNullOrWhiteSpace(p.Address) ? string.Empty : " / " + p.Address);
                    int ri = targetGrid.Rows.Add("Live", p.Name, live, TextViewParameterButton(), GraphButtonForParameter(p.Name, p.Unit, p.Value), "Show");
                    if (ri >= 0 && ri < targetGrid.Rows.Count)
                    {
                        DataGridViewRow row = targetGrid.Rows[ri];
                        // The Tag keeps the candidate, which is the type that
                        // OpenFaultFindingLiveParameterView and OpenFaultFindingLiveParameterGraph
                        // take.
                        row.Tag = p;
                        row.DefaultCellStyle.BackColor = Color.FromArgb(245, 252, 245);
                        // Must run after Rows.Add, because it replaces the cells that Rows.Add
                        // filled with plain values.
                        ApplyFaultFindingGraphCell(row, p);
                    }
                }
            }
            catch (Exception ex)
            {
                // Partial rows are removed so the grid holds only one error row, labelled in
                // Japanese when the UI language is Japanese; the message is also logged.
                targetGrid.Rows.Clear();
                targetGrid.Rows.Add(IsJapaneseUiLanguage() ? "エラー" : "Error", ex.Message, "", "", "");
                AppendLog("Fault Finding live parameter list error: " + ex.Message);
            }
        }

        /// <summary>
        /// Collects candidates in two passes, main-grid rows first and then definition parameters,
        /// and then ranks and trims them. Any exception during collection is swallowed, so whatever
        /// was gathered before it still goes through ranking.
        /// </summary>
        private List<FaultFindingLiveParamCandidate> BuildFaultFindingLiveParameterCandidates(FaultDef fault, FaultFindingStep step)
        {
            List<FaultFindingLiveParamCandidate> result = new List<FaultFindingLiveParamCandidate>();
            try
            {
                List<string> keywords = BuildFaultFindingLiveParameterKeywords(fault, step);
                // No keywords means nothing can be scored, so an empty list is returned straight
                // away.
                if (keywords.Count == 0)
                    return result;

                // Prefer the live rows already shown on the main parameter page.
                if (_paramGrid != null)
                {
                    foreach (DataGridViewRow row in _paramGrid.Rows)
                    {
                        // Skips the grid's new-row placeholder and rows that have no value column.
                        if (row == null || row.IsNewRow || row.Cells.Count < 2)
                            continue;

                        // Assumes the main grid's layout: column 0 is the name, 1 the value, 2 the
                        // unit and 5 the address.
                        string name = Convert.ToString(row.Cells[0].Value) ?? string.Empty;
                        if (String.IsNullOrWhiteSpace(name))
                            continue;

                        string unit = row.Cells.Count > 2 ? (Convert.ToString(row.Cells[2].Value) ?? string.Empty) : string.Empty;
                        string address = row.Cells.Count > 5 ? (Convert.ToString(row.Cells[5].Value) ?? string.Empty) : string.Empty;
                        // Rows named just "ecu", and the all-OBD2-targets row, are never offered
                        // as candidates.
                        if (Normalize(name) == "ecu" || Normalize(name).Contains("all obd2 ecu targets"))
                            continue;
                        // Rows that FaultFindingRowBelongsToCurrentEcu rejects as tied to another
                        // module are skipped, so one ECU's readings are not shown against another
                        // ECU's fault.
                        if (!FaultFindingRowBelongsToCurrentEcu(row))
                            continue;
                        if (!IsParameterRelevantForFaultStep(name, unit, address, fault, step, keywords))
                            continue;

                        // Only the name, unit and address are scored here. The result must reach 4
                        // for battery/supply/ground steps and 8 for all other steps.
                        int score = ScoreTextForFaultFinding(name + " " + unit + " " + address, keywords);
                        if (score < MinimumFaultFindingParameterScore(step))
                            continue;

                        // Within this pass, the same name at the same address is listed only once.
                        string dedupeKey = Normalize(name + "|" + address);
                        if (result.Any(x => Normalize(x.Name + "|" + x.Address) == dedupeKey))
                            continue;

                        // RowIndex keeps the main-grid row so the view and graph openers can jump
                        // straight to the live row.
                        result.Add(new FaultFindingLiveParamCandidate
                        {
                            Name = ReleaseUiText(name),
                            Value = ReleaseUiText(Convert.ToString(row.Cells[1].Value) ?? string.Empty),
                            Unit = ReleaseUiText(unit),
                            Address = ReleaseUiText(address),
                            RowIndex = row.Index,
                            Score = score
                        });
                    }
                }

                // Add parameter definitions that the parameter page did not already provide.
                if (_currentDefinition != null && _currentDefinition.parameters != null)
                {
                    // Seeded with the keys from the first pass so that a definition parameter
                    // already shown from the grid is not added again (case-insensitive).
                    HashSet<string> existing = new HashSet<string>(result.Select(x => Normalize(x.Name + "|" + x.Address)), StringComparer.OrdinalIgnoreCase);
                    foreach (ParameterDef p in ParametersForSelectedLanguage(_currentDefinition.parameters))
                    {
                        if (p == null || String.IsNullOrWhiteSpace(p.name))
                            continue;

                        string name = DisplayParameterName(p.name);
                        string unit = p.units ?? string.Empty;
                        // Uses the parameter's address and falls back to its id when there is no
                        // address.
                        string address = FormatValue(p.address ?? p.id);
                        string key = Normalize(name + "|" + address);
                        if (existing.Contains(key))
                            continue;

                        if (!IsParameterRelevantForFaultStep(name, unit, address, fault, step, keywords))
                            continue;

                        // Definition candidates also score their general and comment text, so they
                        // can reach the threshold with words that are not in the name.
                        int score = ScoreTextForFaultFinding(name + " " + (p.general ?? string.Empty) + " " + (p.comment ?? string.Empty) + " " + unit + " " + address, keywords);
                        if (score < MinimumFaultFindingParameterScore(step))
                            continue;

                        // Value "--" and RowIndex -1 mark a parameter with no live reading. Such a
                        // candidate ranks below real values at equal score, and its view or graph
                        // falls back to a text dialog.
                        result.Add(new FaultFindingLiveParamCandidate
                        {
                            Name = ReleaseUiText(name),
                            Value = "--",
                            Unit = ReleaseUiText(unit),
                            Address = ReleaseUiText(address),
                            RowIndex = -1,
                            Score = score
                        });
                        // Recording the key also stops duplicates that appear within the
                        // definition list itself.
                        existing.Add(key);
                    }
                }
            }
            catch
            {
            }

            // At most five candidates are returned, or two for battery, supply or ground steps.
            int limit = 5;
            string stepText = Normalize(step != null ? step.Title + " " + step.Details : string.Empty);
            if (stepText.Contains("battery") || stepText.Contains("support voltage") || stepText.Contains("supply") || stepText.Contains("ground"))
                limit = 2;

            // Highest score first. At equal score, candidates with a real reading come before "--"
            // ones, because true sorts above false in descending order. Name order breaks any
            // remaining ties.
            List<FaultFindingLiveParamCandidate> ranked = result
                .OrderByDescending(x => x.Score)
                .ThenByDescending(x => HasRealFaultFindingLiveValue(x))
                .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Deduplicates again on the name alone, so the best-ranked entry wins among same-named
            // parameters at different addresses. For example, two "Battery voltage" rows scoring
            // 10 and 6 keep only the first.
            List<FaultFindingLiveParamCandidate> deduped = new List<FaultFindingLiveParamCandidate>();
            HashSet<string> dedupedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FaultFindingLiveParamCandidate p in ranked)
            {
                if (p == null)
                    continue;
                string key = Normalize(p.Name);
                // A name that normalises to blank falls back to the name|address key, so blank
                // names are not all merged into one entry.
                if (String.IsNullOrWhiteSpace(key))
                    key = Normalize(p.Name + "|" + p.Address);
                if (!dedupedKeys.Add(key))
                    continue;
                deduped.Add(p);
                if (deduped.Count >= limit)
                    break;
            }

            return deduped;
        }

        /// <summary>
        /// Treats blank, "--" and "-" as "no reading", which matches the placeholders used when
        /// candidates are built.
        /// </summary>
        private static bool HasRealFaultFindingLiveValue(FaultFindingLiveParamCandidate c)
        {
            if (c == null)
                return false;
            string v = CleanText(c.Value);
            return !String.IsNullOrWhiteSpace(v) && v != "--" && v != "-";
        }

        /// <summary>
        /// Builds the scoring keywords for one step. Each word is normalised, must be at least
        /// three characters, must not be a stop word, and is kept only once, in first-seen order.
        /// Battery steps are checked before supply steps, so a step text that mentions both gets
        /// only the battery vocabulary.
        /// </summary>
        private List<string> BuildFaultFindingLiveParameterKeywords(FaultDef fault, FaultFindingStep step)
        {
            List<string> words = new List<string>();
            string stepText = Normalize(step != null ? step.Title + " " + step.Details : string.Empty);
            Action<string> add = delegate(string word) {
                string x = Normalize(word);
                if (x.Length < 3)
                    return;
                if (IsFaultFindingParameterStopWord(x))
                    return;
                if (!words.Contains(x))
                    words.Add(x);
            };

            bool battery = stepText.Contains("battery") || stepText.Contains("support voltage");
            bool supply = stepText.Contains("supply") || stepText.Contains("ground") || stepText.Contains("ignition");
            // The live flag only decides whether the keyword list is capped at the end.
            bool live = stepText.Contains("matching live") || stepText.Contains("sensor") || stepText.Contains("value") || stepText.Contains("status") || stepText.Contains("signal");

            // Example: "Check battery voltage" returns exactly battery, voltage, vbatt and volt,
            // and skips all fault text.
            if (battery)
            {
                add("battery");
                add("voltage");
                add("vbatt");
                add("volt");
                return words;
            }

            if (supply)
            {
                add("battery");
                add("voltage");
                add("supply");
                add("ground");
                add("ignition");
                add("volt");
                return words;
            }

            // Joins every descriptive fault field, the localised description and the step text.
            // Null fields are treated as empty strings, and a null fault contributes nothing.
            string textAll = (fault != null ? (fault.name ?? string.Empty) + " " + (fault.description ?? string.Empty) + " " + (fault.details ?? string.Empty) + " " + (fault.referenceDetails ?? string.Empty) + " " + (fault.guide ?? string.Empty) + " " + (fault.general ?? string.Empty) + " " + FaultDescriptionForLanguage(fault) : string.Empty) + " " + stepText;
            // Every run of three or more lowercase letters or digits becomes a candidate keyword,
            // subject to the checks inside add.
            foreach (Match m in System.Text.RegularExpressions.Regex.Matches(Normalize(textAll), "[a-z0-9]{3,}"))
                add(m.Value);

            string nText = Normalize(textAll);
            // Topic pairs add related words that may not appear in the text. For example, a fault
            // that mentions an alternator adds "charge" and "voltage". Words already present are
            // not added twice.
            if (nText.Contains("oil") && nText.Contains("pressure")) { add("oil"); add("pressure"); }
            if (nText.Contains("oil") && nText.Contains("temperature")) { add("oil"); add("temperature"); }
            if (nText.Contains("water") || nText.Contains("coolant"))
                if (nText.Contains("temperature")) { add("water"); add("coolant"); add("temperature"); }
            if (nText.Contains("fuel"))
                if (nText.Contains("level") || nText.Contains("sensor")) { add("fuel"); add("level"); }
            if (nText.Contains("alternator")) { add("alternator"); add("charge"); add("voltage"); }
            if (nText.Contains("wheel") || nText.Contains("tooth") || nText.Contains("abs")) { add("wheel"); add("speed"); add("sensor"); add("abs"); }
            if (nText.Contains("speed")) add("speed");
            if (nText.Contains("rpm") || nText.Contains("revol")) { add("rpm"); add("revol"); add("speed"); }

            // For steps that are not live or sensor steps, only the first ten words are kept,
            // which are the ones from the fault name and the earliest fields. Live steps keep them
            // all.
            if (!live && words.Count > 10)
                return words.Take(10).ToList();
            return words;
        }

        /// <summary>
        /// A row counts as belonging to the current ECU if its target tuple, taken from the Tag or
        /// else from _allObd2RowTargets, names the same catalogue ECU.
        /// </summary>
        private bool FaultFindingRowBelongsToCurrentEcu(DataGridViewRow row)
        {
            if (row == null)
                return false;
            Tuple<VehicleItem, EcuCatalogItem, string> target = row.Tag as Tuple<VehicleItem, EcuCatalogItem, string>;
            if (target == null && _allObd2RowTargets != null)
                _allObd2RowTargets.TryGetValue(row, out target);
            if (target != null)
            {
                // A target row can match only when both the current ECU and the row's ECU are
                // known.
                if (_currentCatalogEcu == null || target.Item2 == null)
                    return false;
                string wantedId = CleanText(Convert.ToString(target.Item2.id));
                string currentId = CleanText(Convert.ToString(_currentCatalogEcu.id));
                // Ids are compared when both are non-blank (ignoring case); otherwise the
                // comparison falls back to ECU names.
                if (!String.IsNullOrWhiteSpace(wantedId) && !String.IsNullOrWhiteSpace(currentId))
                    return String.Equals(wantedId, currentId, StringComparison.OrdinalIgnoreCase);
                return String.Equals(CleanText(target.Item2.name), CleanText(_currentCatalogEcu.name), StringComparison.OrdinalIgnoreCase);
            }
            // All-scan tables may hold other modules. Do not use them as a substitute!
            if (IsAllScanSelection())
                return false;
            // A row with no target is taken to be from the single connected ECU, as long as no
            // all-scan selection is active.
            return true;
        }

        /// <summary>
        /// Power steps use the lower threshold of 4. Every other step needs 8.
        /// </summary>
        private static int MinimumFaultFindingParameterScore(FaultFindingStep step)
        {
            string stepText = Normalize(step != null ? step.Title + " " + step.Details : string.Empty);
            if (stepText.Contains("battery") || stepText.Contains("support voltage") || stepText.Contains("supply") || stepText.Contains("ground"))
                return 4;
            return 8;
        }

        /// <summary>
        /// Decides whether a parameter fits the step. Power steps use only text matching. For other
        /// steps, the first fault topic that matches decides the result on its own, and only faults
        /// with no topic fall back to the keyword score. For example, an "oil pressure" fault
        /// accepts only parameters whose text has both "oil" and "pressure".
        /// </summary>
        private bool IsParameterRelevantForFaultStep(string name, string unit, string address, FaultDef fault, FaultFindingStep step, List<string> keywords)
        {
            string stepText = Normalize(step != null ? step.Title + " " + step.Details : string.Empty);
            string pText = Normalize((name ?? string.Empty) + " " + (unit ?? string.Empty) + " " + (address ?? string.Empty));
            // A parameter with no name, unit or address text is never relevant.
            if (String.IsNullOrWhiteSpace(pText))
                return false;

            bool battery = stepText.Contains("battery") || stepText.Contains("support voltage");
            bool supply = stepText.Contains("supply") || stepText.Contains("ground") || stepText.Contains("ignition");
            if (battery)
                return pText.Contains("battery") || pText.Contains("voltage") || pText.Contains("vbatt") || pText.Contains("volt");
            if (supply)
                return pText.Contains("battery") || pText.Contains("voltage") || pText.Contains("supply") || pText.Contains("ground") || pText.Contains("ignition") || pText.Contains("volt");

            string faultText = Normalize(fault != null ? fault.name + " " + fault.description + " " + FaultDescriptionForLanguage(fault) + " " + fault.details + " " + fault.referenceDetails : string.Empty);
            // The order matters: a fault that mentions both fuel level and speed is judged only by
            // the fuel-level rule.
            if (faultText.Contains("fuel") && faultText.Contains("level"))
                return pText.Contains("fuel") && pText.Contains("level");
            if (faultText.Contains("oil") && faultText.Contains("pressure"))
                return pText.Contains("oil") && pText.Contains("pressure");
            if (faultText.Contains("oil") && faultText.Contains("temperature"))
                return pText.Contains("oil") && pText.Contains("temperature");
            // A water or coolant fault without "temperature" does not return here and goes on to
            // the later rules.
            if ((faultText.Contains("water") || faultText.Contains("coolant")))
                if (faultText.Contains("temperature"))
                    return (pText.Contains("water") || pText.Contains("coolant")) && pText.Contains("temperature");
            if (faultText.Contains("alternator"))
                return pText.Contains("alternator") || pText.Contains("charge") || pText.Contains("voltage");
            if (faultText.Contains("wheel") || faultText.Contains("tooth") || faultText.Contains("abs"))
                return pText.Contains("wheel") || pText.Contains("speed") || pText.Contains("sensor");
            if (faultText.Contains("speed"))
                return pText.Contains("speed");
            if (faultText.Contains("rpm") || faultText.Contains("revol"))
                return pText.Contains("rpm") || pText.Contains("revol") || pText.Contains("speed");

            // Without keywords, a fault with no topic cannot match anything.
            if (keywords == null || keywords.Count == 0)
                return false;
            return ScoreTextForFaultFinding(pText, keywords) >= MinimumFaultFindingParameterScore(step);
        }

        /// <summary>
        /// Words in this list, or accepted by IsFaultFindingStopWord, never become keywords. The
        /// comparison ignores case through ToLowerInvariant.
        /// </summary>
        private static bool IsFaultFindingParameterStopWord(string w)
        {
            if (IsFaultFindingStopWord(w))
                return true;
            switch (w.ToLowerInvariant())
            {
                case "internal": case "workshop": case "mapped": case "engine": case "modena":
                case "faults": case "catalogue": case "reference": case "parameter":
                case "dashboard": case "guide": case "check": case "bosch": case "fault":
                case "error": case "compare": case "cluster": case "marelli": case "live":
                case "obd2": case "pin7": case "instrument":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// When the candidate still points to a valid main-grid row, that row's live view is
        /// opened. Definition-only candidates (RowIndex -1) and out-of-range indexes get a text
        /// dialog instead. Errors are swallowed.
        /// </summary>
        private void OpenFaultFindingLiveParameterView(FaultFindingLiveParamCandidate p)
        {
            try
            {
                if (p == null)
                    return;
                if (_paramGrid != null && p.RowIndex >= 0 && p.RowIndex < _paramGrid.Rows.Count)
                {
                    OpenLiveParameterViewForRow(p.RowIndex);
                    return;
                }
                ShowGuidedOkDialog(TextViewParameterButton(), FormatFaultFindingLiveCandidateResult(p));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses the same fallback as the view: candidates without a main-grid row show the text
        /// dialog, titled with the view-button text, rather than a graph.
        /// </summary>
        private void OpenFaultFindingLiveParameterGraph(FaultFindingLiveParamCandidate p)
        {
            try
            {
                if (p == null)
                    return;
                if (_paramGrid != null && p.RowIndex >= 0 && p.RowIndex < _paramGrid.Rows.Count)
                {
                    OpenLiveParameterGraphForRow(p.RowIndex);
                    return;
                }
                ShowGuidedOkDialog(TextViewParameterButton(), FormatFaultFindingLiveCandidateResult(p));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Example: "Live: Battery voltage = 12.4 V". A blank value shows as "--", and the prefix
        /// is in Japanese when the UI language is Japanese.
        /// </summary>
        private string FormatFaultFindingLiveCandidateResult(FaultFindingLiveParamCandidate p)
        {
            if (p == null)
                return string.Empty;
            string value = string.IsNullOrWhiteSpace(p.Value) ? "--" : p.Value;
            string unit = string.IsNullOrWhiteSpace(p.Unit) ? string.Empty : " " + p.Unit;
            return (IsJapaneseUiLanguage() ? "ライブ: " : "Live: ") + p.Name + " = " + value + unit;
        }

        /// <summary>
        /// Lists actuators and cycles that match the fault. It requires a connection, reloads the
        /// rows from the current definition, ranks the candidates and styles each row with its
        /// function plan.
        /// </summary>
        private void LoadFaultFindingImportedActionsGrid(FaultDef fault, DataGridView targetGrid)
        {
            if (targetGrid == null)
                return;

            targetGrid.Rows.Clear();
            ConfigureFaultFindingActionGridColumns(targetGrid);

            try
            {
                if (!EnsureCatalogueConnectedForMainDiagnostics("Fault Finding - Import Actions"))
                {
                    targetGrid.Rows.Add(IsJapaneseUiLanguage() ? "情報" : "Info", IsJapaneseUiLanguage() ? "アクション/サイクルを読み込む前にECUに接続してください。" : TranslateFaultFindingBlockForUi("Connect ECU first before importing actions/cycles."), "", "");
                    return;
                }

                // Refresh actuator/cycle rows from the current definition.
                LoadActuatorRowsFromDefinition();
                // Both row sets are reloaded before BuildFaultFindingActionCandidates runs, so the
                // candidates come from the current definition.
                LoadCycleRowsFromDefinition();

                List<FaultFindingActionCandidate> candidates = BuildFaultFindingActionCandidates(fault);
                if (candidates.Count == 0)
                {
                    targetGrid.Rows.Add(IsJapaneseUiLanguage() ? "情報" : "Info", IsJapaneseUiLanguage() ? "この故障に一致するアクチュエータ/サイクルコマンドはありません。ECUメニュー/参照ページは除外されています。" : TranslateFaultFindingBlockForUi("No matching actuator/cycle command for this fault. ECU menu/reference pages are filtered out."), "", "");
                    return;
                }

                // Highest score first, actuators before cycles at equal score, then by name. Rows
                // with a positive score are marked with a star.
                foreach (FaultFindingActionCandidate c in candidates.OrderByDescending(x => x.Score).ThenBy(x => x.Cycle ? 1 : 0).ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    string typeText = c.Cycle ? TextCyclesTitle() : TextActuatorsTitle();
                    string nameText = (c.Score > 0 ? "★ " : string.Empty) + (c.Name ?? string.Empty);
                    int ri = targetGrid.Rows.Add(typeText, nameText, (c.License ?? string.Empty), "Run");
                    if (ri >= 0 && ri < targetGrid.Rows.Count)
                    {
                        // The Tag holds the ActuatorDef or CycleDef source object, so the Run
                        // column can act on the actual definition.
                        targetGrid.Rows[ri].Tag = c.Source;
                        try
                        {
                            // Styling is tried for each row type, and a styling error is swallowed
                            // per row, so the row stays listed without its style.
                            ActuatorDef act = c.Source as ActuatorDef;
                            if (act != null)
                                ApplySafeFunctionRowStyle(targetGrid.Rows[ri], BuildSafeFunctionPlan(act));
                            CycleDef cyc = c.Source as CycleDef;
                            if (cyc != null)
                                ApplySafeFunctionRowStyle(targetGrid.Rows[ri], BuildSafeFunctionPlan(cyc));
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure, the partial list is replaced by a single error row and the
                // message is logged.
                targetGrid.Rows.Clear();
                targetGrid.Rows.Add(IsJapaneseUiLanguage() ? "エラー" : "Error", ex.Message, "", "", "");
                AppendLog("Fault Finding import actions error: " + ex.Message);
            }
        }
    }
}
