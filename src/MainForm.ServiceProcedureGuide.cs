/*
 * Finds service procedures that fit the selected ECU, drops blocked or action-style texts, and
 * drives a step-by-step guide for the chosen one in a grid. Candidate rows come from two places:
 * term matching against a lowercased text built from the current vehicle, catalog ECU and
 * definition, or the definition's English menu, screen and tester strings. Every path runs the
 * same name block list and brand check and uses a case-insensitive duplicate set. Selecting a row
 * loads its cleaned steps into shared fields (step list, current index, completed indexes, warning
 * and last-step flags), which the grid refresh, navigation, run, cancel and finish methods all
 * read and update. Running a step checks licence, day pass and ECU connection, asks for
 * confirmation once at step one, executes the step and then advances by one.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm
    {
        // -------------------------------------------------------------------
        // Guided procedure auto-discovery - ECU related only
        // Rows are shown only when the selected ECU references/family
        // contains the tokens.
        // -------------------------------------------------------------------

        private void AddGuidedProcedure(
            System.Collections.Generic.List<GuidedProcedureUiRow> rows,
            System.Collections.Generic.HashSet<string> seen,
            string name,
            string category,
            string detail,
            string haystack,
            string[] terms)
        {
            // A null row list or seen set leaves nowhere to record the result, so the candidate is
            // dropped without an error.
            if (rows == null || seen == null) return;

            // The filters run in this order: name block list, brand rule, term count, ECU family.
            // A blocked name never reaches the match count.
            if (!IsSafeProfessionalProcedureName(name)) return;
            if (!IsBrandProcedureAllowed(name, detail, null)) return;

            // Each non-empty term found in the haystack counts once. For example, terms
            // {"battery", "reset"} against "battery reset bcm" give 2. A count of zero drops the
            // row.
            int matches = CountProcedureTermMatches(haystack, terms);
            if (matches <= 0) return;

            if (!ProcedureAppliesToCurrentEcu(name, haystack)) return;

            // The key is the Normalize form of the name. HashSet.Add returns false when that key
            // is already present, so the first row added for a name wins and later ones with other
            // categories or details are discarded.
            string key = Normalize(name);
            if (!seen.Add(key)) return;

            // The match count is kept both in the Source text and in DiscoveryMatches, so the grid
            // can show why the row appeared.
            string source = "Automatic Discovery match: " + matches.ToString();

            // License is always "PRO" here, and Steps is the generic standard list for the current
            // ECU title rather than text taken from ECU data.
            rows.Add(new GuidedProcedureUiRow
            {
                Name = name,
                Category = category,
                License = "PRO",
                Detail = detail,
                Source = source,
                DiscoveryMatches = matches,
                Steps = BuildStandardProcedureSteps(CurrentEcuTitle(), name)
            });
        }

        /// <summary>
        /// Adds a row with no term matching, as long as some ECU is selected. DiscoveryMatches is
        /// fixed at 1, and the caller's steps are kept when any survive cleaning.
        /// </summary>
        private void AddAlwaysEcuProcedure(
            System.Collections.Generic.List<GuidedProcedureUiRow> rows,
            System.Collections.Generic.HashSet<string> seen,
            string name,
            string category,
            string detail,
            string source,
            System.Collections.Generic.IEnumerable<string> steps)
        {
            if (rows == null || seen == null) return;

            if (!IsSafeProfessionalProcedureName(name)) return;
            if (!IsBrandProcedureAllowed(name, source, null)) return;

            // Needs a loaded definition or catalog ECU. With neither, the row is skipped even
            // after the name checks pass, and the name is not put into the seen set.
            if (_currentDefinition == null && _currentCatalogEcu == null) return;

            string key = Normalize(name);
            if (!seen.Add(key)) return;

            // Supplied steps go through CleanProcedureStepList. If none survive, the generic list
            // replaces them, so a row added here never has an empty guide.
            var cleanSteps = CleanProcedureStepList(steps).ToList();
            if (cleanSteps.Count == 0)
                cleanSteps = BuildStandardProcedureSteps(CurrentEcuTitle(), name);

            // A blank source is shown as "Selected ECU".
            rows.Add(new GuidedProcedureUiRow
            {
                Name = name,
                Category = category,
                License = "PRO",
                Detail = detail,
                Source = string.IsNullOrWhiteSpace(source) ? "Selected ECU" : source,
                DiscoveryMatches = 1,
                Steps = cleanSteps
            });
        }

        /// <summary>
        /// Collects at most 30 rows from the selected definition's English source-map strings.
        /// Returns an empty list when no definition or source map is loaded; the haystack argument
        /// is not read.
        /// </summary>
        private System.Collections.Generic.List<GuidedProcedureUiRow> BuildAutomaticDiscoveredProcedureRows(string haystack)
        {
            var rows = new System.Collections.Generic.List<GuidedProcedureUiRow>();
            // Duplicate keys are compared ignoring case, so "DPF Regeneration" and "dpf
            // regeneration" produce one row.
            var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // The lambda repeats the safety and brand checks on the DisplayFunctionName form,
            // because that form may differ from the raw text the outer loop already checked.
            System.Action<string, string, string, System.Collections.Generic.IEnumerable<string>> AddCandidate = (name, category, source, rawSteps) =>
            {
                name = DisplayFunctionName(name);
                if (string.IsNullOrWhiteSpace(name)) return;
                if (!IsSafeProfessionalProcedureName(name)) return;
                if (!IsBrandProcedureAllowed(name, source, null)) return;

                var nn = Normalize(name);
                // The name block list allows odometer zero setting, but this check keeps discovery
                // from ever offering it as a discovered row.
                if (nn.Contains("odometer zero setting")) return;

                // The candidate haystack joins name, source and steps. Null steps count as an
                // empty list, so the lambda never throws on them.
                string candidateHaystack = (name + " " + source + " " + string.Join(" ", rawSteps ?? new string[0])).ToLowerInvariant();
                // Action markers are checked before procedure words, so text containing both is
                // rejected. For example, "pump bleed" fails because "pump" is an action marker.
                if (LooksLikeActionOrCycleProcedureText(candidateHaystack)) return;
                if (!LooksLikeProfessionalProcedureText(candidateHaystack)) return;

                string key = Normalize(name);
                if (!seen.Add(key)) return;

                // Cleaned steps fall back to the generic list when empty. With a single-name step
                // from the loop below, the cleaned result decides which list is kept.
                var clean = CleanProcedureStepList(rawSteps).ToList();
                if (clean.Count == 0)
                    clean = BuildStandardProcedureSteps(CurrentEcuTitle(), name);

                // Name carries a "Discovered: " prefix, while the duplicate key above uses the
                // unprefixed display name.
                rows.Add(new GuidedProcedureUiRow
                {
                    Name = "Discovered: " + name,
                    Category = category,
                    License = "PRO",
                    Detail = "Automatic Procedure Discovery from selected ECU data",
                    Source = source,
                    DiscoveryMatches = 1,
                    Steps = clean
                });
            };

            // Show procedures extracted from the selected ECU definition/source map.
            if (_currentDefinition != null && _currentDefinition.sourceMap != null)
            {
                // Menus are added first, then screens, then tester strings. When the 30-row cap is
                // reached, menu entries therefore take priority.
                var all = new System.Collections.Generic.List<string>();
                if (_currentDefinition.sourceMap.menusEnglish != null) all.AddRange(_currentDefinition.sourceMap.menusEnglish);
                if (_currentDefinition.sourceMap.screensEnglish != null) all.AddRange(_currentDefinition.sourceMap.screensEnglish);
                if (_currentDefinition.sourceMap.testerStringsEnglish != null) all.AddRange(_currentDefinition.sourceMap.testerStringsEnglish);

                foreach (var raw in all)
                {
                    string name = CleanText(raw);
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // This is a pre-filter on the cleaned raw text. AddCandidate checks again on
                    // the display name plus the "ECU source text" source.
                    if (!LooksLikeProfessionalProcedureText(name)) continue;
                    if (LooksLikeActionOrCycleProcedureText(name)) continue;
                    // The name is passed as its own haystack. A name containing "battery",
                    // "service" or "maintenance" therefore always satisfies the family rule for
                    // that branch.
                    if (!ProcedureAppliesToCurrentEcu(name, name)) continue;

                    AddCandidate(name, "Discovered", "ECU source text", new[] { name });
                    // The count is checked after each candidate, and rows grow by at most one per
                    // pass, so the list stops at exactly 30 or fewer.
                    if (rows.Count >= 30) break;
                }
            }

            return rows;
        }

        /// <summary>
        /// Builds one lowercase, space-joined text from the ECU title, vehicle, catalog entry
        /// (name, id, files, dir), definition names and all English source-map strings. Null or
        /// blank parts are dropped, so no double spaces come from missing fields.
        /// </summary>
        private string BuildProcedureDiscoveryTextForCurrentEcu()
        {
            var parts = new System.Collections.Generic.List<string>();
            parts.Add(CurrentEcuTitle());

            if (_currentVehicle != null)
                parts.Add(_currentVehicle.name);

            if (_currentCatalogEcu != null)
            {
                parts.Add(_currentCatalogEcu.name);
                parts.Add(_currentCatalogEcu.id);
                parts.Add(_currentCatalogEcu.files);
                parts.Add(_currentCatalogEcu.dir);
            }

            if (_currentDefinition != null)
            {
                parts.Add(_currentDefinition.vehicle);
                parts.Add(_currentDefinition.ecu);

                if (_currentDefinition.sourceMap != null)
                {
                    if (_currentDefinition.sourceMap.menusEnglish != null)
                        parts.AddRange(_currentDefinition.sourceMap.menusEnglish);
                    if (_currentDefinition.sourceMap.screensEnglish != null)
                        parts.AddRange(_currentDefinition.sourceMap.screensEnglish);
                    if (_currentDefinition.sourceMap.testerStringsEnglish != null)
                        parts.AddRange(_currentDefinition.sourceMap.testerStringsEnglish);
                }
            }

            return string.Join(" ", parts.Where(x => !string.IsNullOrWhiteSpace(x))).ToLowerInvariant();
        }

        /// <summary>
        /// Counts distinct actions, cycles, coding entries and procedures for the selected ECU and
        /// reports them in the log, an info row and the status label. Any exception is logged and
        /// swallowed. In that case _lastFunctionDiscoverySummary keeps its previous value if the
        /// failure happens before it is assigned.
        /// </summary>
        private void RunAutomaticFunctionDiscoveryForCurrentEcu(string reason)
        {
            try
            {
                if (_currentDefinition == null && _currentCatalogEcu == null) return;

                // Discovery is informational only at this stage. Do not add/remove/sort
                // functions, procedures, or tabs here. The visible lists must remain
                // stable, complete, and direct.
                var actions = _currentDefinition != null && _currentDefinition.actuators != null && _currentDefinition.actuators.Count > 0
                    ? _currentDefinition.actuators
                    : _currentDefinition != null && _currentDefinition.activeDiagnoses != null
                        ? _currentDefinition.activeDiagnoses
                        : new System.Collections.Generic.List<ActuatorDef>();

                // actions is the definition's actuators list when it has entries, otherwise
                // activeDiagnoses, otherwise an empty list. Keys are compared ignoring case.
                var actionSet = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var act in actions)
                {
                    // Only non-coding entries count as actions. Step-only entries, programming or
                    // coding entries, and names the unsafe-function check rejects are skipped.
                    if (act == null || !IsRealActuatorCandidate(act) || act.procedureStepOnly || IsProgrammingCodingProcedure(act) || IsUnsafeUserVisibleServiceFunction(act.name)) continue;
                    string key = BuildFunctionDuplicateKey(act);
                    if (!string.IsNullOrWhiteSpace(key)) actionSet.Add(key);
                }

                var cycleSet = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (_currentDefinition != null && _currentDefinition.cycles != null)
                {
                    foreach (var cyc in _currentDefinition.cycles)
                    {
                        if (cyc == null || !IsRealCycleCandidate(cyc) || cyc.procedureStepOnly || IsProgrammingCodingProcedure(cyc) || IsUnsafeUserVisibleServiceFunction(cyc.name)) continue;
                        string key = BuildFunctionDuplicateKey(cyc);
                        // A cycle whose key is already an action is not counted. A function listed
                        // as both actuator and cycle adds 1 to Actions and 0 to Cycles.
                        if (!string.IsNullOrWhiteSpace(key) && !actionSet.Contains(key)) cycleSet.Add(key);
                    }
                }

                // Coding gathers programming/coding entries from both actions and cycles into one
                // set, so the same key in both lists counts once.
                var codingSet = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var act in actions)
                {
                    if (act == null || !IsRealActuatorCandidate(act) || act.procedureStepOnly || !IsProgrammingCodingProcedure(act) || IsUnsafeUserVisibleServiceFunction(act.name)) continue;
                    string key = BuildFunctionDuplicateKey(act);
                    if (!string.IsNullOrWhiteSpace(key)) codingSet.Add(key);
                }
                if (_currentDefinition != null && _currentDefinition.cycles != null)
                {
                    foreach (var cyc in _currentDefinition.cycles)
                    {
                        if (cyc == null || !IsRealCycleCandidate(cyc) || cyc.procedureStepOnly || !IsProgrammingCodingProcedure(cyc) || IsUnsafeUserVisibleServiceFunction(cyc.name)) continue;
                        string key = BuildFunctionDuplicateKey(cyc);
                        if (!string.IsNullOrWhiteSpace(key)) codingSet.Add(key);
                    }
                }

                // The procedure count comes from a full BuildGuidedProceduresForCurrentEcu pass,
                // and that list is thrown away after counting.
                int procedureCount = BuildGuidedProceduresForCurrentEcu().Count;
                // Example summary: "Actions=4 / Cycles=2 / Coding=1 / Procedures=6". The field
                // keeps it for later display.
                _lastFunctionDiscoverySummary = "Actions=" + actionSet.Count.ToString() +
                    " / Cycles=" + cycleSet.Count.ToString() +
                    " / Coding=" + codingSet.Count.ToString() +
                    " / Procedures=" + procedureCount.ToString();

                AppendLog("Function Discovery automatic: " + CurrentEcuTitle() + " / " + (reason ?? string.Empty));
                AppendLog("Function Discovery result: " + _lastFunctionDiscoverySummary + ".");
                AddInfoRow("function_discovery", DateTime.Now.ToString("HH:mm:ss") + "  " + _lastFunctionDiscoverySummary + " / " + CurrentEcuTitle());
                // Runs after AddInfoRow, so the reordering sees the newly added discovery row.
                EnsureCurrentConnectionInfoRowsOnTop();
                if (_faultStatusLabel != null) _faultStatusLabel.Text = "Function Discovery: " + _lastFunctionDiscoverySummary;
            }
            catch (Exception ex)
            {
                AppendLog("Function Discovery automatic error: " + ex.Message);
            }
        }

        /// <summary>
        /// Decides by procedure-name keywords whether a procedure fits the selected ECU family. The
        /// first matching keyword group decides, and names matching no group are accepted.
        /// </summary>
        private bool ProcedureAppliesToCurrentEcu(string procedureName, string haystack)
        {
            string name = (procedureName ?? string.Empty).ToLowerInvariant();
            string ecu = (CurrentEcuTitle() + " " + (_currentCatalogEcu != null ? _currentCatalogEcu.name : string.Empty) + " " + (_currentDefinition != null ? _currentDefinition.ecu : string.Empty)).ToLowerInvariant();
            string h = (haystack ?? string.Empty).ToLowerInvariant();

            // ECU replacement and restore procedures are accepted for any ECU.
            if (name.Contains("ecu replacement") || name.Contains("restore previous"))
                return true;

            // Keep hardware/system procedures relevant to the selected ECU family.
            if (name.Contains("battery") || name.Contains("service") || name.Contains("maintenance"))
                return ecu.Contains("instrument") || ecu.Contains("cluster") || ecu.Contains("cruscotto") || ecu.Contains("body") || ecu.Contains("node") || ecu.Contains("engine") || ecu.Contains("motronic") || h.Contains("service") || h.Contains("maintenance") || h.Contains("battery");

            // The battery/service group is checked first, so "clutch service" is decided there and
            // not here. The ECU tokens are substrings, so "f1" or "gear" anywhere in the ECU text
            // is enough.
            if (name.Contains("clutch") || name.Contains("gearbox"))
                return ecu.Contains("clutch") || ecu.Contains("gear") || ecu.Contains("gearbox") || ecu.Contains("cambio") || ecu.Contains("f1") || ecu.Contains("transmission");

            // For example, "steering angle calibration" is accepted for an ECU titled "abs/asr"
            // and rejected for "engine".
            if (name.Contains("steering"))
                return ecu.Contains("steering") || ecu.Contains("angle") || ecu.Contains("abs") || ecu.Contains("asr") || ecu.Contains("stability");

            // Only the ECU text is searched here; the haystack has no effect on suspension names.
            if (name.Contains("suspension"))
                return ecu.Contains("suspension") || ecu.Contains("sospension") || ecu.Contains("bilstein") || ecu.Contains("damper");

            // Brand filtering is done by callers.
            return true;
        }

        /// <summary>
        /// Returns the number of terms that occur in the haystack, ignoring case. A null term list
        /// gives 0. Blank terms are skipped, and a term listed twice counts twice.
        /// </summary>
        private static int CountProcedureTermMatches(string haystack, System.Collections.Generic.IEnumerable<string> terms)
        {
            int matches = 0;
            string h = (haystack ?? string.Empty).ToLowerInvariant();
            if (terms == null) return 0;

            foreach (var term in terms)
            {
                string t = (term ?? string.Empty).Trim().ToLowerInvariant();
                if (t.Length == 0) continue;
                if (h.Contains(t)) matches++;
            }
            return matches;
        }

        /// <summary>
        /// Exclusion phrases win over procedure words: "statistical reset" returns false although
        /// it contains "reset". Empty or null text is never a procedure.
        /// </summary>
        private static bool LooksLikeProfessionalProcedureText(string raw)
        {
            string s = (raw ?? string.Empty).ToLowerInvariant();
            if (s.Length == 0) return false;

            if (s.Contains("statistical") || s.Contains("parameter present") || s.Contains("no error present") || s.Contains("list of statistical") || s.Contains("dashboard configuration")) return false;
            return s.Contains("reset") || s.Contains("learning") || s.Contains("self-learning") || s.Contains("calibration") || s.Contains("calibrate") || s.Contains("adaptation") || s.Contains("bleed") || s.Contains("service") || s.Contains("replacement") || s.Contains("programming") || s.Contains("coding") || s.Contains("variant") || s.Contains("teach") || s.Contains("initialization") || s.Contains("re-initialization") || s.Contains("delete") || s.Contains("transfer");
        }

        /// <summary>
        /// Any marker found as a substring marks the text as an action or cycle, e.g. "displayed"
        /// matches "display". Empty or null text returns false.
        /// </summary>
        private static bool LooksLikeActionOrCycleProcedureText(string raw)
        {
            string s = (raw ?? string.Empty).ToLowerInvariant();
            if (s.Length == 0) return false;
            string[] actionMarkers = new[]
            {
                "cycle", "actuator", "activation", "activate", "actuate", "pump", "valve", "solenoid",
                "warning light", "warning lamp", "gauges", "gauge", "tachometer", "dashboard diagnosis",
                "automatic dashboard diagnosis", "iso code check", "error check", "sensor check", "display", "lamp"
            };
            foreach (var m in actionMarkers)
                if (s.Contains(m)) return true;
            return false;
        }

        /// <summary>
        /// The two allowed odometer phrases are checked before the block list, so they pass even
        /// though they contain "odometer". After that, any blocked phrase rejects the name. For
        /// example, "odometer reset" returns false while "odometer zero calibration" returns true.
        /// Empty or null names are rejected.
        /// </summary>
        private static bool IsSafeProfessionalProcedureName(string raw)
        {
            string s = (raw ?? string.Empty).ToLowerInvariant();
            if (s.Length == 0) return false;

            // Odometer zero setting and odometer reset service are allowed explicitly.
            if (s.Contains("odometer zero setting") || s.Contains("odometer reset service")) return true;

            string[] blocked = new[] { "secret unlock", "immobilizer bypass", "mileage correction", "manual mileage", "manual odometer", "odometer correction", "emissions delete", "emission delete", "vin change", "key bypass", "security defeat", "bypass", "delete emissions", "disable immobilizer" };
            foreach (var b in blocked)
                if (s.Contains(b)) return false;
            if (s.Contains("odometer") && !s.Contains("zero")) return false;
            return true;
        }

        /// <summary>
        /// Returns five restore steps for names containing "restore previous" and six generic steps
        /// otherwise, so the result always has at least three entries.
        /// </summary>
        private System.Collections.Generic.List<string> BuildStandardProcedureSteps(string ecu, string procedureName)
        {
            var steps = new System.Collections.Generic.List<string>();
            string nameLower = (procedureName ?? string.Empty).ToLowerInvariant();

            if (nameLower.Contains("restore previous"))
            {
                steps.Add("Select previous .kdsdx backup file for this vehicle and ECU.");
                steps.Add("Confirm the selected backup belongs to the selected model and ECU.");
                steps.Add("Ignition ON, engine OFF unless the guide says otherwise.");
                steps.Add("Run restore through live vehicle communication when Real VCI mode is active.");
                steps.Add("Verify restored value and report the result.");
                return steps;
            }

            steps.Add("Connect stable workshop power supply 13.8-14.4V.");
            steps.Add("Ignition ON, engine OFF unless the guide says otherwise.");
            steps.Add("Confirm VCI connection and ECU communication.");
            steps.Add("Create/read backup where coding, calibration, reset, or replacement data is involved.");
            steps.Add("Run the selected ECU-specific procedure step from this guide.");
            steps.Add("Verify result and save before/after report.");
            return steps;
        }

        /// <summary>
        /// Builds the fixed multi-line warning with the live battery voltage line. A blank voltage
        /// line is replaced by a "not available" text so the line is never empty.
        /// </summary>
        private string BuildProcedureInlineWarningText()
        {
            string v = BatteryVoltageLine();
            if (string.IsNullOrWhiteSpace(v)) v = "Battery voltage (live): not available";

            return "Stable workshop power supply is required: 13.8-14.4V." + Environment.NewLine +
                   v + Environment.NewLine +
                   "Ignition must stay ON unless the guide says otherwise." + Environment.NewLine +
                   "Do not disconnect VCI, battery charger, or ignition during the procedure." + Environment.NewLine +
                   "Create/read backup before coding, replacement, calibration, or reset operations." + Environment.NewLine +
                   "Continue at own responsibility.";
        }

        /// <summary>
        /// Loads a plan into the guide and resets its progress state: index 0, no completed steps,
        /// warning not accepted, last step not executed. The restore path is left as it is;
        /// SelectGuidedProcedureRow clears it for non-restore plans before calling this.
        /// </summary>
        private void LoadInlineGuidedProcedure(GuidedProcedureUiRow plan)
        {
            if (plan == null) return;

            _selectedGuidedProcedure = plan;
            _activeProcedureSteps = BuildInlineGuidedProcedureSteps(plan);
            _activeProcedureStepIndex = 0;
            _completedProcedureStepIndexes.Clear();
            _activeProcedureWarningAccepted = false;
            _activeProcedureLastStepExecuted = false;

            if (_procedureGuideTitleLabel != null)
                _procedureGuideTitleLabel.Text = "Selected procedure: " + plan.Name;

            // Intentionally empty: the large procedure note is not used here.
            if (_procedureGuideContextLabel != null)
                _procedureGuideContextLabel.Text = string.Empty;

            RefreshProcedureStepsGrid();
            RefreshProcedureGuideControls();
            // Math.Max keeps the shown total at 1 or more. BuildInlineGuidedProcedureSteps always
            // returns at least three steps.
            AppendLog("Live guided procedure ready: " + plan.Name + " (Step 1 of " + Math.Max(1, _activeProcedureSteps.Count).ToString() + ").");
        }

        /// <summary>
        /// Cleans plan steps into the visible list and drops blanks, header lines and action/cycle
        /// texts.
        /// </summary>
        private System.Collections.Generic.List<string> BuildInlineGuidedProcedureSteps(GuidedProcedureUiRow plan)
        {
            var steps = new System.Collections.Generic.List<string>();

            // Only show real, direct procedure steps; action/cycle texts and
            // ECU/Procedure header lines are not shown in the visible list.
            if (plan != null && plan.Steps != null)
            {
                foreach (var raw in plan.Steps)
                {
                    string clean = CleanText(raw);
                    if (string.IsNullOrWhiteSpace(clean)) continue;
                    // Removes leading numbering such as "3) Turn ignition ON" giving "Turn
                    // ignition ON", or "12 - Start" giving "Start". A step that was only a number
                    // is then skipped.
                    clean = System.Text.RegularExpressions.Regex.Replace(clean, @"^\s*\d+\s*[\.\)\-:]\s*", string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(clean)) continue;
                    if (clean.StartsWith("ECU:", StringComparison.OrdinalIgnoreCase)) continue;
                    if (clean.StartsWith("Procedure:", StringComparison.OrdinalIgnoreCase)) continue;
                    if (LooksLikeActionOrCycleProcedureText(clean)) continue;
                    steps.Add(clean);
                }
            }

            // With fewer than three surviving steps, the whole list is replaced rather than
            // merged. A plan with two usable steps ends up with the six generic ones, or five for
            // a restore name.
            if (steps.Count < 3)
            {
                steps = BuildStandardProcedureSteps(CurrentEcuTitle(), plan != null ? plan.Name : "Procedure");
            }

            return steps;
        }

        /// <summary>
        /// Rebuilds the step grid from the shared step list, marking the current step, completed
        /// steps and the selection.
        /// </summary>
        private void RefreshProcedureStepsGrid()
        {
            if (_procedureStepsGrid == null) return;

            _procedureStepsGrid.Rows.Clear();

            if (_activeProcedureSteps == null)
                _activeProcedureSteps = new System.Collections.Generic.List<string>();

            for (int i = 0; i < _activeProcedureSteps.Count; i++)
            {
                bool done = _completedProcedureStepIndexes.Contains(i);
                // The current marker takes precedence over the done marker. A completed step 2
                // that is current shows "▶ 2.".
                string idx = (i == _activeProcedureStepIndex ? "▶ " : (done ? "✓ " : "  ")) + (i + 1).ToString() + ".";
                int row = _procedureStepsGrid.Rows.Add(idx, _activeProcedureSteps[i]);
                if (row >= 0 && row < _procedureStepsGrid.Rows.Count)
                {
                    // Tag keeps the step's list index, so row clicks can map back to
                    // _activeProcedureSteps.
                    _procedureStepsGrid.Rows[row].Tag = i;
                    if (done) _procedureStepsGrid.Rows[row].DefaultCellStyle.ForeColor = Color.ForestGreen;
                    if (i == _activeProcedureStepIndex) _procedureStepsGrid.Rows[row].DefaultCellStyle.Font = new Font(_procedureStepsGrid.Font, FontStyle.Bold);
                }
            }

            // The index is clamped after the rows are painted, so selection always targets an
            // existing row. Selection failures are ignored.
            if (_activeProcedureSteps.Count > 0)
            {
                if (_activeProcedureStepIndex < 0) _activeProcedureStepIndex = 0;
                if (_activeProcedureStepIndex >= _activeProcedureSteps.Count) _activeProcedureStepIndex = _activeProcedureSteps.Count - 1;
                try
                {
                    _procedureStepsGrid.ClearSelection();
                    _procedureStepsGrid.Rows[_activeProcedureStepIndex].Selected = true;
                    _procedureStepsGrid.CurrentCell = _procedureStepsGrid.Rows[_activeProcedureStepIndex].Cells[1];
                }
                catch { }
            }
        }

        /// <summary>
        /// Sets button states from the shared guide state. Before the last step has run: Back, Next
        /// and Run follow the index, and Finish is off. After it has run: only Finish and Cancel
        /// are enabled.
        /// </summary>
        private void RefreshProcedureGuideControls()
        {
            bool selected = _selectedGuidedProcedure != null && _activeProcedureSteps != null && _activeProcedureSteps.Count > 0;
            if (_activeProcedureSteps == null) _activeProcedureSteps = new System.Collections.Generic.List<string>();
            if (_activeProcedureStepIndex < 0) _activeProcedureStepIndex = 0;
            if (_activeProcedureStepIndex >= _activeProcedureSteps.Count && _activeProcedureSteps.Count > 0) _activeProcedureStepIndex = _activeProcedureSteps.Count - 1;
            bool canAdvance = selected && _activeProcedureLastStepExecuted;

            if (_procedureBackButton != null) _procedureBackButton.Enabled = selected && !canAdvance && _activeProcedureStepIndex > 0;
            // On a 6-step guide at index 5, Next is disabled while Run stays enabled.
            if (_procedureNextButton != null) _procedureNextButton.Enabled = selected && !canAdvance && _activeProcedureStepIndex < _activeProcedureSteps.Count - 1;
            if (_procedureRunStepButton != null) _procedureRunStepButton.Enabled = selected && !canAdvance;
            if (_procedureFinishButton != null) _procedureFinishButton.Enabled = selected && canAdvance;
            if (_procedureCancelButton != null) _procedureCancelButton.Enabled = selected;

            RefreshProcedureStepsGrid();
        }

        /// <summary>
        /// Moves the current step by delta, limited to the list bounds. Nothing moves once the last
        /// step has been executed.
        /// </summary>
        private void MoveInlineProcedureStep(int delta)
        {
            if (_selectedGuidedProcedure == null || _activeProcedureSteps == null || _activeProcedureSteps.Count == 0)
            {
                SetStatus("Select an ECU-specific procedure first.");
                return;
            }
            if (_activeProcedureLastStepExecuted)
            {
                SetStatus("Guided procedure completed. Press Finish or Cancel.");
                return;
            }

            // Prevent skipping backup/restore steps that have not been executed.
            if (delta > 0 &&
                _activeProcedureStepIndex >= 0 &&
                _activeProcedureStepIndex < _activeProcedureSteps.Count &&
                !_completedProcedureStepIndexes.Contains(_activeProcedureStepIndex))
            {
                // Moving forward off a backup or restore step needs that index in
                // _completedProcedureStepIndexes. Moving back is never blocked by this check.
                string currentStep = _activeProcedureSteps[_activeProcedureStepIndex];
                if (StepNeedsRestore(currentStep, _selectedGuidedProcedure) || StepNeedsBackup(currentStep, _selectedGuidedProcedure))
                {
                    SetStatus("Press Run Step first for backup/restore file handling.");
                    AppendLog("Guided procedure waiting for Run Step before moving next: " + _selectedGuidedProcedure.Name);
                    return;
                }
            }

            // At either end the clamped target equals the current index, and the method returns
            // without logging.
            int next = _activeProcedureStepIndex + delta;
            if (next < 0) next = 0;
            if (next >= _activeProcedureSteps.Count) next = _activeProcedureSteps.Count - 1;
            if (next == _activeProcedureStepIndex) return;

            _activeProcedureStepIndex = next;
            AppendLog("Guided procedure step selected " + (_activeProcedureStepIndex + 1).ToString() + "/" + _activeProcedureSteps.Count.ToString() + ": " + _selectedGuidedProcedure.Name);
            SetStatus("Procedure guide step " + (_activeProcedureStepIndex + 1).ToString() + " of " + _activeProcedureSteps.Count.ToString() + ".");
            RefreshProcedureGuideControls();
        }

        /// <summary>
        /// Resets progress but keeps the selected plan and its steps. The guide restarts at step 1,
        /// and the first-step confirmation will show again.
        /// </summary>
        private void CancelInlineGuidedProcedure()
        {
            if (_selectedGuidedProcedure != null) AppendLog("Procedure guide cancelled: " + _selectedGuidedProcedure.Name);
            SetStatus("Procedure guide cancelled.");
            _activeProcedureStepIndex = 0;
            _activeProcedureWarningAccepted = false;
            _activeProcedureLastStepExecuted = false;
            _selectedProcedureRestorePath = string.Empty;
            _completedProcedureStepIndexes.Clear();
            RefreshProcedureGuideControls();
        }

        private void FinishInlineGuidedProcedure()
        {
            if (_selectedGuidedProcedure == null)
            {
                SetStatus("Select an ECU-specific procedure first.");
                return;
            }

            // A restore plan cannot finish without a chosen backup path. The path is expected from
            // running the backup selection step.
            if (IsRestoreProcedure(_selectedGuidedProcedure) && string.IsNullOrWhiteSpace(_selectedProcedureRestorePath))
            {
                SetStatus("Select restore backup first. Press Run Step on the backup selection step.");
                AppendLog("Restore finish blocked - no backup file selected: " + _selectedGuidedProcedure.Name);
                return;
            }

            AppendLog("Guided procedure finished: " + _selectedGuidedProcedure.Name + " / " + CurrentEcuTitle());
            AddInfoRow("guided_procedure", DateTime.Now.ToString("HH:mm:ss") + "  finished: " + _selectedGuidedProcedure.Name + " / " + CurrentEcuTitle());
            SetStatus("Guided procedure finished. Save report for before/after record.");
            // The index moves to the last step, but the completion flags are not cleared, so the
            // button states stay as they were.
            if (_activeProcedureSteps != null && _activeProcedureSteps.Count > 0) _activeProcedureStepIndex = _activeProcedureSteps.Count - 1;
            RefreshProcedureGuideControls();
        }

        /// <summary>
        /// Loads the plan stored in a procedure grid row's Tag. Out-of-range rows are ignored, and
        /// exceptions are logged.
        /// </summary>
        private void SelectGuidedProcedureRow(int rowIndex)
        {
            try
            {
                if (_procedureGrid == null || rowIndex < 0 || rowIndex >= _procedureGrid.Rows.Count) return;
                var row = _procedureGrid.Rows[rowIndex];
                // Runs for every valid row, including rows whose Tag is not a procedure.
                ApplyAllObd2RowContext(row);
                var plan = row.Tag as GuidedProcedureUiRow;
                if (plan == null) return;
                // Switching to a non-restore plan drops any earlier restore path, so it cannot
                // count for a different procedure.
                if (!IsRestoreProcedure(plan)) _selectedProcedureRestorePath = string.Empty;
                _selectedGuidedProcedure = plan;
                LoadInlineGuidedProcedure(plan);
                _faultStatusLabel.Text = "Selected procedure: " + plan.Name;
            }
            catch (Exception ex)
            {
                AppendLog("Guided procedure select error: " + ex.Message);
            }
        }

        private void StartSelectedGuidedProcedure()
        {
            var plan = _selectedGuidedProcedure;
            if (plan == null)
            {
                SetStatus("Select an ECU-specific procedure first.");
                return;
            }

            RunGuidedProcedurePlan(plan);
        }

        /// <summary>
        /// Runs the current step of a plan in a fixed order of gates: duplicate click, licence, ECU
        /// connection, workshop pass, completion, first-step confirmation. Then it executes the
        /// step and advances.
        /// </summary>
        private void RunGuidedProcedurePlan(GuidedProcedureUiRow plan)
        {
            try
            {
                if (plan == null) return;
                // Steps are loaded only when none are active, so an already loaded guide keeps its
                // current index.
                if (_activeProcedureSteps == null || _activeProcedureSteps.Count == 0)
                    LoadInlineGuidedProcedure(plan);

                // The click key includes the step index, so repeats are suppressed per step, not
                // per procedure.
                if (SuppressDuplicateFunctionClick("GP:" + (plan.Name ?? string.Empty) + ":" + _activeProcedureStepIndex.ToString())) return;

                bool proLicense = IsProLicense();
                bool restricted = IsRestrictedWorkshopProcedure(plan) || IsWorkshopLockedFlashGuide(plan);
                // A PRO licence can run everything. Without it, only restricted workshop or locked
                // flash procedures continue, through the day pass below; all others are refused.
                if (!proLicense && !restricted)
                {
                    ShowProcedureUnlockRequest(plan.Name);
                    SetStatus("Procedure locked. PRO Full Access required for: " + plan.Name);
                    AppendLog("Procedure blocked - PRO Full Access required: " + plan.Name);
                    return;
                }

                if (RealVciFunctionRequiresEcuConnection())
                {
                    string msg = "Connect ECU first. Procedure cannot start until ECU initialization is confirmed.";
                    SetStatus(msg);
                    MessageBox.Show(this, msg, "Procedure", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    AppendLog("Procedure blocked - ECU not connected: " + plan.Name);
                    return;
                }

                // The first matching case sets the label. Odometer zero and manual odometer edit
                // keep the base label but ask for reset before write. For example, a cluster
                // replacement gets the "Cluster" label even if it is also restricted.
                if (restricted && !proLicense)
                {
                    bool resetBeforeWrite = false;
                    string label = "24-Hour Workshop Pass";
                    if (IsInstrumentClusterReplacementProcedure(plan)) label = "24-Hour Workshop Pass - Cluster";
                    else if (IsWorkshopLockedFlashGuide(plan)) label = "24-Hour Workshop Pass - Flash ECU";
                    else if (IsOdometerZeroRestrictedWorkshopProcedure(plan)) resetBeforeWrite = true;
                    else if (IsManualOdometerEditRestrictedWorkshopProcedure(plan)) resetBeforeWrite = true;
                    else if (IsRestrictedWorkshopProcedure(plan)) label = "24-Hour Workshop Pass - Sensitive Write";

                    if (!EnsureRestrictedWorkshopUnlock(plan, resetBeforeWrite, label))
                    {
                        SetStatus("24-Hour Workshop Pass cancelled.");
                        AppendLog("24-Hour Workshop Pass cancelled: " + plan.Name);
                        return;
                    }
                }

                if (_activeProcedureLastStepExecuted)
                {
                    SetStatus("Guided procedure completed. Press Finish or Cancel.");
                    RefreshProcedureGuideControls();
                    return;
                }
                // Falls back to the plan name when the index is outside the step list.
                string currentStep = _activeProcedureSteps.Count > 0 && _activeProcedureStepIndex >= 0 && _activeProcedureStepIndex < _activeProcedureSteps.Count
                    ? _activeProcedureSteps[_activeProcedureStepIndex]
                    : plan.Name;

                // The confirmation appears only at step 1, once per loaded guide. Cancelling it
                // stops before anything is executed.
                if (_activeProcedureStepIndex == 0 && !_activeProcedureWarningAccepted)
                {
                    if (!ShowGuidedProcedureStepConfirmation(plan, currentStep, _activeProcedureStepIndex + 1, Math.Max(1, _activeProcedureSteps.Count)))
                    {
                        SetStatus("Procedure step cancelled.");
                        AppendLog("Guided procedure step cancelled " + (_activeProcedureStepIndex + 1).ToString() + "/" + Math.Max(1, _activeProcedureSteps.Count).ToString() + ": " + plan.Name);
                        return;
                    }
                    _activeProcedureWarningAccepted = true;
                }

                // Step numbers passed on are 1-based.
                ExecuteGuidedProcedureStep(plan, currentStep, _activeProcedureStepIndex + 1, Math.Max(1, _activeProcedureSteps.Count));

                // On the last step there is no advance; only the controls are refreshed.
                if (_activeProcedureStepIndex < _activeProcedureSteps.Count - 1)
                {
                    MoveInlineProcedureStep(1);
                }
                else
                {
                    RefreshProcedureGuideControls();
                }
            }
            catch (Exception ex)
            {
                AppendLog("Guided procedure run error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true when any non-blank needle occurs in the haystack. The match is ordinal and
        /// case-sensitive, so needles must be lowercase to match WorkshopProcedureHaystack text.
        /// </summary>
        private static bool ContainsWorkshopKeyword(string haystack, params string[] needles)
        {
            string h = haystack ?? string.Empty;
            for (int i = 0; i < needles.Length; i++)
            {
                string n = needles[i];
                if (!string.IsNullOrWhiteSpace(n) && h.Contains(n)) return true;
            }
            return false;
        }

        /// <summary>
        /// Joins name, category, detail and source in lowercase, with null fields treated as empty.
        /// A null plan gives an empty string.
        /// </summary>
        private static string WorkshopProcedureHaystack(GuidedProcedureUiRow plan)
        {
            if (plan == null) return string.Empty;
            return ((plan.Name ?? string.Empty) + " " + (plan.Category ?? string.Empty) + " " + (plan.Detail ?? string.Empty) + " " + (plan.Source ?? string.Empty)).ToLowerInvariant();
        }

        /// <summary>
        /// Only the plan name is checked, ignoring case. Category, detail and source are not
        /// searched.
        /// </summary>
        private static bool IsOdometerZeroRestrictedWorkshopProcedure(GuidedProcedureUiRow plan)
        {
            return (plan != null ? (plan.Name ?? string.Empty) : string.Empty).ToLowerInvariant().Contains("odometer zero setting");
        }
    }
}
