/*
 * Coding and Procedure page loaders for the selected ECU, the guided-procedure step rules and the
 * local .kdsdx backup/restore file handling. Rows are composed from the existing builders
 * (AddGuidedProcedure, AddAlwaysEcuProcedure, BuildAutomaticDiscoveredProcedureRows and the
 * Mercedes catalog); ALL-scan selections go to the ALL OBD2 loaders. Backup files are local
 * snapshots of the selected context; nothing here sends a command to the vehicle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Fills the coding grid: programming/coding actuators and cycles of the definition, then
        /// Mercedes catalog coding rows, else the generated coding assistant rows. No dialogs: it
        /// also runs unseen on ECU connect and language change.
        /// </summary>
        private void LoadProgrammingCodingRowsFromDefinition()
        {
            // Returns without touching anything when the grid is not built yet. Otherwise the grid
            // is emptied first, so a reload on connect or on a language change never stacks rows
            // from the previous ECU.
            if (_programmingGrid == null) return;
            _programmingGrid.Rows.Clear();

            // ALL-scan selections go entirely to the ALL OBD2 loader, and none of the per-ECU
            // steps below run for them.
            if (IsAllScanSelection())
            {
                LoadAllObd2ProgrammingRows();
                return;
            }

            // Counts only rows that were actually placed from the definition or the catalog. If it
            // stays 0, the generated assistant rows are loaded instead.
            int added = 0;
            var candidates = new List<object>();
            if (_currentDefinition != null)
            {
                // The actuators list is used whenever it has at least one entry. Only an empty or
                // null list falls back to activeDiagnoses, and a null activeDiagnoses becomes an
                // empty list, so the Where below never sees null.
                List<ActuatorDef> actuators = _currentDefinition.actuators != null && _currentDefinition.actuators.Count > 0
                    ? _currentDefinition.actuators
                    : _currentDefinition.activeDiagnoses ?? new List<ActuatorDef>();
                // Actuators and then cycles are gathered into one object list, so a single
                // duplicate check covers both kinds. Step-only entries and names flagged by
                // IsUnsafeUserVisibleServiceFunction are left out.
                candidates.AddRange(actuators.Where(a => a != null && IsRealActuatorCandidate(a) && !a.procedureStepOnly && IsProgrammingCodingProcedure(a) && !IsUnsafeUserVisibleServiceFunction(a.name)).Cast<object>());
                candidates.AddRange((_currentDefinition.cycles ?? new List<CycleDef>()).Where(c => c != null && IsRealCycleCandidate(c) && !c.procedureStepOnly && IsProgrammingCodingProcedure(c) && !IsUnsafeUserVisibleServiceFunction(c.name)).Cast<object>());
            }

            // Keys compare ignoring case. Two entries whose keys differ only in case give one row,
            // and the first in candidate order (actuators before cycles) is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object candidate in candidates)
            {
                // Each candidate is one of the two types, so exactly one of these casts is
                // non-null, and the other branch reads the cycle.
                ActuatorDef actuator = candidate as ActuatorDef;
                CycleDef cycle = candidate as CycleDef;
                string displayName = DisplayFunctionName(actuator != null ? actuator.name : cycle.name);
                string key = actuator != null ? BuildFunctionDuplicateKey(actuator) : BuildFunctionDuplicateKey(cycle);
                // A blank key is never recorded, so entries without a key are all added. A key
                // that was already seen skips the candidate.
                if (!string.IsNullOrWhiteSpace(key) && !seen.Add(key)) continue;

                object tag;
                SafeFunctionPlan plan;
                if (actuator != null)
                {
                    // The coding mark and the plan are applied to the object returned by
                    // DisplayActuatorCopy, and that object becomes the row Tag.
                    ActuatorDef display = DisplayActuatorCopy(actuator, displayName);
                    MarkProgrammingCodingProcedure(display);
                    plan = BuildSafeFunctionPlan(display);
                    tag = display;
                }
                else
                {
                    CycleDef display = DisplayCycleCopy(cycle, displayName);
                    MarkProgrammingCodingProcedure(display);
                    plan = BuildSafeFunctionPlan(display);
                    tag = display;
                }

                // The columns are the display name, the family derived from that name, the plan's
                // status label and its guided label.
                int rowIndex = _programmingGrid.Rows.Add(displayName, TextProgrammingCodingProcedureFamily(displayName), SafeFunctionStatusLabel(plan), TextProgrammingCodingGuidedLabel(plan));
                // Rows.Add returns the new index. The range check guards the Tag and style writes,
                // and only a row that passes it is counted.
                if (rowIndex >= 0 && rowIndex < _programmingGrid.Rows.Count)
                {
                    _programmingGrid.Rows[rowIndex].Tag = tag;
                    ApplySafeFunctionRowStyle(_programmingGrid.Rows[rowIndex], plan);
                    added++;
                }
            }

            // Catalog names stay raw in column 0: the AI SCN command searches them there.
            var guides = new List<GuidedProcedureUiRow>();
            // Catalog guides are collected first and then added one by one. Each placed row raises
            // added, so catalog rows alone also keep the generated assistant rows out.
            AddMercedesCatalogCodingRows(guides);
            foreach (GuidedProcedureUiRow guide in guides)
            {
                if (AddCodingGuideRow(guide, guide.Name)) added++;
            }

            // This fallback runs only when neither the definition nor the catalog produced a row.
            // For example, an ECU with no coding actuators, cycles or catalog entries gets the
            // generated assistant list.
            if (added == 0)
                LoadGeneratedCodingAssistantRows();

            // The grid can still be empty when brand rules filtered out every generated row. A
            // single placeholder row with the blocked label is then shown, and it has no Tag.
            if (_programmingGrid.Rows.Count == 0)
                _programmingGrid.Rows.Add(TextNoProgrammingCodingMapped(), string.Empty, TextFunctionBlocked(), string.Empty);
        }

        /// <summary>
        /// Adds one coding grid row for a guide: name, category, licence state and step count.
        /// </summary>
        private bool AddCodingGuideRow(GuidedProcedureUiRow guide, string displayName)
        {
            // Returns false without adding a row when either the guide or the grid is null. The
            // return value is what the coding loader counts.
            if (guide == null || _programmingGrid == null) return false;
            // A null step list shows as zero steps. A guide with 5 steps ends its fourth column
            // with "steps: 5".
            int steps = guide.Steps != null ? guide.Steps.Count : 0;
            // The licence text comes from one PRO access check and does not depend on the guide.
            // Every guide row of one load therefore shows the same unlocked or locked label.
            int rowIndex = _programmingGrid.Rows.Add(displayName, guide.Category, HasProgrammingCodingProAccess() ? TextUnlockedShort() : TextLockedShort(), "PRO guided /  steps: " + steps.ToString());
            if (rowIndex < 0 || rowIndex >= _programmingGrid.Rows.Count) return false;
            // The whole guide object is stored as the Tag, so the row carries its steps, source
            // and detail, not only the displayed name.
            _programmingGrid.Rows[rowIndex].Tag = guide;
            return true;
        }

        /// <summary>
        /// Adds the generated coding assistant rows. Each name hits one branch of
        /// RunCodingAssistantAction; the TCU row is offered for gearbox ECUs only.
        /// </summary>
        private void LoadGeneratedCodingAssistantRows()
        {
            if (_programmingGrid == null) return;

            // Each entry is name, category and detail. The raw name becomes the guide name and the
            // key for the standard step list, and only the shown text goes through
            // DisplayFunctionName.
            var items = new List<string[]>
            {
                new[] { "Coding Assistant - Market Type", "Coding Assistant", "Backup or restore the market/country coding of the selected ECU." },
                new[] { "Raw Coding / Variant Data", "Read-only", "Read-only decode of the current coding and variant data." },
                new[] { "Make ECU Backup", "Backup / Restore", "Save a .kdsdx backup of the selected ECU configuration data." },
                new[] { "Restore previous backup", "Backup / Restore", "Select a previous .kdsdx backup of the selected ECU." },
                new[] { "Coding Vault", "Backup / Restore", "Stored .kdsdx coding backups of the selected ECU." },
                new[] { "Flash ECU - Software Backup/Restore", "Flash ECU", "ECU software backup or restore through a wired VCI." },
                new[] { "Flash ECU - Configuration DATA Backup/Restore", "Flash ECU", "ECU configuration data backup or restore through a wired VCI." }
            };
            // The gearbox family rule of ProcedureAppliesToCurrentEcu decides the TCU row.
            if (ProcedureAppliesToCurrentEcu("gearbox", BuildProcedureDiscoveryTextForCurrentEcu()))
                items.Add(new[] { "TCU Settings/Data Manager", "Gearbox", "Backup or restore of the TCU settings and adaptation data." });

            foreach (string[] item in items)
            {
                const string source = "Generated Coding Assistant";
                // Brand rules can drop any entry, so this loop may add fewer rows than the list
                // holds, or none at all.
                if (!IsBrandProcedureAllowed(item[0], source, null)) continue;
                // Every generated row gets License PRO, DiscoveryMatches 1 and the standard steps
                // built from the current ECU title and the raw name.
                var guide = new GuidedProcedureUiRow
                {
                    Name = item[0],
                    Category = item[1],
                    License = "PRO",
                    Detail = item[2],
                    Source = source,
                    DiscoveryMatches = 1,
                    Steps = BuildStandardProcedureSteps(CurrentEcuTitle(), item[0])
                };
                // The result is ignored here; the coding loader checks the grid's row count
                // afterwards instead.
                AddCodingGuideRow(guide, DisplayFunctionName(guide.Name));
            }
        }

        /// <summary>
        /// Fills the procedure grid for the selected ECU and resets the guide, as the ALL OBD2
        /// loader does.
        /// </summary>
        private void LoadGuidedProcedureRowsFromDefinition()
        {
            // The grid is cleared only on the per-ECU path. The ALL-scan branch leaves the grid
            // and the guide state to the ALL OBD2 loader.
            if (_procedureGrid == null) return;
            if (IsAllScanSelection())
            {
                LoadAllObd2ProcedureRows();
                return;
            }

            _procedureGrid.Rows.Clear();
            int count = 0;
            // The Tag keeps the raw English name, which the restore and workshop rules read.
            foreach (GuidedProcedureUiRow procedure in BuildGuidedProceduresForCurrentEcu()
                .Where(x => x != null)
                .OrderBy(x => x.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Take(100))
            {
                // Null entries are dropped, and the rest are sorted by name ignoring case, with a
                // null name sorting as empty. The list is capped at 100, so a list of 120
                // procedures shows only the first 100 alphabetically.
                int rowIndex = _procedureGrid.Rows.Add(DisplayFunctionName(procedure.Name ?? string.Empty), procedure.Category);
                // An invalid index skips the row without counting it, so count matches the rows
                // that carry a procedure Tag.
                if (rowIndex < 0 || rowIndex >= _procedureGrid.Rows.Count) continue;
                DataGridViewRow row = _procedureGrid.Rows[rowIndex];
                row.Tag = procedure;
                // Dm chooses between the light and the dark theme colour. Only column 0 gets this
                // style.
                row.Cells[0].Style.ForeColor = Dm(Color.Black, DarkText);
                row.Cells[0].Style.BackColor = Dm(Color.FromArgb(248, 248, 248), DarkBtnCell);
                count++;
            }

            // The placeholder row has no Tag, and count stays 0 for the status line.
            if (count == 0)
                _procedureGrid.Rows.Add(TranslateUiRuntimeText("No ECU-specific procedures found"), string.Empty);

            // Every reload drops the selected guide and all of its run state: steps, current
            // index, completed steps, warning acceptance and last-step flag. This keeps a half-run
            // procedure from carrying over into the new list.
            _selectedGuidedProcedure = null;
            if (_procedureGuideTitleLabel != null)
                _procedureGuideTitleLabel.Text = TranslateUiRuntimeText("Select an ECU-specific procedure");
            if (_procedureGuideContextLabel != null)
                _procedureGuideContextLabel.Text = string.Empty;
            _activeProcedureSteps.Clear();
            _activeProcedureStepIndex = 0;
            _completedProcedureStepIndexes.Clear();
            _activeProcedureWarningAccepted = false;
            _activeProcedureLastStepExecuted = false;
            // Clearing the path matters because ExecuteGuidedProcedureStep reuses a stored path
            // for a "run restore" step. Without it, a backup picked for the previous ECU could be
            // applied to the new one.
            _selectedProcedureRestorePath = string.Empty;
            // The grids are refreshed after the reset, so they show the empty guide state.
            RefreshProcedureStepsGrid();
            RefreshProcedureGuideControls();

            // For example, 12 rows give "Procedures: 12 / " followed by the ECU title. With only
            // the placeholder row it reads 0.
            if (_faultStatusLabel != null)
                _faultStatusLabel.Text = "Procedures: " + count.ToString() + " / " + CurrentEcuTitle();
        }

        /// <summary>
        /// Builds the guided procedures for the current context fields only (no UI, no ALL-scan
        /// check: the ALL OBD2 loader calls this per target).
        /// </summary>
        private List<GuidedProcedureUiRow> BuildGuidedProceduresForCurrentEcu()
        {
            var rows = new List<GuidedProcedureUiRow>();
            // Returns an empty list only when neither a definition nor a catalog ECU is selected;
            // either one is enough to build rows.
            if (_currentDefinition == null && _currentCatalogEcu == null) return rows;

            // The same set is handed to every builder below, in this order. Discovered rows whose
            // normalized bare name is already in it are dropped.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The discovery text is built once and shared by the keyword rows and by the
            // discovered-row builder.
            string haystack = BuildProcedureDiscoveryTextForCurrentEcu();

            // Service procedures the code names; each needs a term match and its ECU family.
            AddGuidedProcedure(rows, seen, "Instrument Cluster Replacement", "Replacement", "Instrument cluster replacement with data backup.", haystack, new[] { "instrument", "cluster", "cruscotto", "dashboard" });
            AddGuidedProcedure(rows, seen, "Odometer Zero Setting", "Instrument Cluster", "Odometer zero setting on a new instrument cluster.", haystack, new[] { "odometer" });
            AddGuidedProcedure(rows, seen, "Service Interval Reset", "Service", "Service/maintenance interval reset.", haystack, new[] { "service", "maintenance", "interval" });
            AddGuidedProcedure(rows, seen, "Battery Replacement Reset", "Battery", "Battery replacement registration and reset.", haystack, new[] { "battery" });
            AddGuidedProcedure(rows, seen, "Controller Reset", "Reset", "Controller reset of the selected ECU.", haystack, new[] { "controller reset", "reset" });
            AddGuidedProcedure(rows, seen, "Self-Learning", "Adaptation", "Self-learning / adaptation of the selected ECU.", haystack, new[] { "self-learning", "self learning", "learning", "adaptation" });
            AddGuidedProcedure(rows, seen, "Clutch Configuration", "Clutch / Gearbox", "Clutch configuration and self-learning.", haystack, new[] { "clutch", "gearbox", "transmission", "cambio" });
            AddGuidedProcedure(rows, seen, "Steering Angle Calibration", "Chassis", "Steering angle sensor calibration.", haystack, new[] { "steering", "angle", "abs", "asr", "stability" });
            AddGuidedProcedure(rows, seen, "Suspension Calibration", "Chassis", "Suspension / damper calibration.", haystack, new[] { "suspension", "sospension", "damper", "bilstein" });

            // Always present for a selected ECU.
            AddAlwaysEcuProcedure(rows, seen, "Restore previous backup", "Backup / Restore", "Restore a previously saved .kdsdx backup of the selected ECU.", "Selected ECU", BuildStandardProcedureSteps(CurrentEcuTitle(), "Restore previous backup"));
            // Traced through the step rules: step 1 and step 4 have no backup word and are plain
            // confirmations, and step 2 is a backup step ("create" at 0, ".kdsdx" at 7). Step 3
            // starts with "if " and mentions restore and .kdsdx, so it is an optional restore. The
            // name holds backup and flash, so this is not a restore procedure.
            AddAlwaysEcuProcedure(rows, seen, "Flash/Backup/Restore ECU Configuration DATA", "Backup / Restore", "Backup or restore of the ECU configuration data (.kdsdx).", "Selected ECU", new[]
            {
                "Confirm VCI connection and ECU communication.",
                "Create .kdsdx backup of the current ECU configuration data.",
                "If restore is required, select previous .kdsdx backup file for this vehicle and ECU.",
                "Verify result and save before/after report."
            });
            AddAlwaysEcuProcedure(rows, seen, "ECU replacement preparation", "Replacement", "Preparation of the selected ECU for replacement.", "Selected ECU", null);

            // Discovered rows carry a "Discovered: " prefix; the shared key is the bare name.
            foreach (GuidedProcedureUiRow discovered in BuildAutomaticDiscoveredProcedureRows(haystack))
            {
                // For example, "Discovered: Odometer Zero Setting" gives "Odometer Zero Setting",
                // which is normalized before the check. A name without the prefix is used as it
                // is.
                string bare = (discovered.Name ?? string.Empty).StartsWith("Discovered: ", StringComparison.Ordinal)
                    ? discovered.Name.Substring("Discovered: ".Length)
                    : discovered.Name;
                // Only the first discovered row with a given normalized name is added.
                if (seen.Add(Normalize(bare))) rows.Add(discovered);
            }

            AddMercedesCatalogProcedureRows(rows, seen);
            return rows;
        }

        /// <summary>
        /// Runs one guide step. Backup steps save a .kdsdx file, restore steps select one; a
        /// cancelled file step stays not done, which keeps Next blocked. Other steps are
        /// operator-confirmed local steps. No backend command exists for procedure steps.
        /// </summary>
        private bool ExecuteGuidedProcedureStep(GuidedProcedureUiRow plan, string step, int stepNumber, int total)
        {
            // A null plan fails the step, so it is never marked done.
            if (plan == null) return false;
            string title = string.IsNullOrWhiteSpace(plan.Name) ? "Procedure" : plan.Name;
            // For example, step 2 of 4 gives "2/4" for the status, the log and the report.
            string progress = stepNumber.ToString() + "/" + total.ToString();
            string detail = step ?? string.Empty;

            // Restore is tested before backup, and StepNeedsBackup also rejects restore steps
            // itself, so a step is never handled as both.
            if (StepNeedsRestore(step, plan))
            {
                // A restore path chosen earlier through SelectGuidedProcedureRestoreFileChecked is
                // reused for a "run restore" step. The file dialog is shown again only when the
                // step itself asks to select a file or no path is stored yet.
                string path = _selectedProcedureRestorePath;
                if (StepSelectsBackupFile(step) || string.IsNullOrWhiteSpace(path))
                {
                    path = SelectGuidedProcedureRestoreFileChecked(plan, title);
                    // An empty path means the dialog was cancelled or a flash gate refused the
                    // file. The step returns false and is not recorded as complete, which keeps
                    // Next blocked.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        SetStatus("Restore backup not selected. Step " + progress + " is not completed.");
                        AppendLog("Guided procedure restore step not completed " + progress + ": " + title);
                        return false;
                    }
                }
                AppendLog(title + " restore selected: " + path);
                // The chosen path is appended to the detail, so the log and the report show which
                // file the step used.
                detail = detail + " | " + path;
            }
            else if (StepNeedsBackup(step, plan))
            {
                // An empty path means the save dialog was cancelled or the write failed. Either
                // way the step stays not done.
                string path = SaveGuidedProcedureBackupFile(plan, title + " backup.");
                if (string.IsNullOrWhiteSpace(path))
                {
                    SetStatus("Backup not saved. Step " + progress + " is not completed.");
                    AppendLog("Guided procedure backup step not completed " + progress + ": " + title);
                    return false;
                }
                AppendLog(title + " backup saved: " + path);
                detail = detail + " | " + path;
            }
            else if (StepOffersOptionalRestore(step))
            {
                // "If restore is required, ..." steps: selecting a file is optional.
                if (ShowContinueCancelDialog(title, "Step " + progress + ": " + step + Environment.NewLine + Environment.NewLine + "Continue selects a previous .kdsdx backup to restore. Cancel skips the restore."))
                {
                    // In this optional branch the step still completes when the operator cancels
                    // the file dialog or a gate refuses the file, unlike the required restore
                    // above.
                    string path = SelectGuidedProcedureRestoreFileChecked(plan, title);
                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        AppendLog(title + " restore selected: " + path);
                        detail = detail + " | " + path;
                    }
                }
            }

            // Every step that did not return false reaches this point, including plain
            // operator-confirmed steps. The simulation line is only written to the log.
            AppendLog("Guided procedure step executed " + progress + ": " + detail);
            if (IsSimulationMode()) AppendLog("Result: Command Accepted");
            // The step is recorded as a successful local report event, with the detail that
            // includes any file path.
            RecordLocalExecutionReportEvent("Procedure", title + " step " + progress, detail, true);

            // Step numbers start at 1 and stored indexes start at 0, so step 3 marks index 2. A
            // stepNumber of 0 or less records nothing.
            if (stepNumber >= 1) _completedProcedureStepIndexes.Add(stepNumber - 1);
            // A stepNumber at or above total sets the last-step flag. Step 4 of 4 asks for Finish,
            // while step 3 of 4 only reports progress.
            if (stepNumber >= total)
            {
                _activeProcedureLastStepExecuted = true;
                SetStatus("Guided procedure steps completed: " + title + ". Press Finish.");
            }
            else
            {
                SetStatus("Procedure step " + progress + " executed: " + title);
            }
            return true;
        }

        /// <summary>
        /// Step-row clicks may not jump over a backup/restore step that has not run, the same
        /// rule MoveInlineProcedureStep applies to Next.
        /// </summary>
        private bool IsProcedureStepJumpBlocked(int targetIndex)
        {
            // With no guide or step list selected, no jump is ever blocked.
            if (_selectedGuidedProcedure == null || _activeProcedureSteps == null) return false;
            // Only steps before the target are checked, up to the step count. With target 3,
            // indexes 0 to 2 are checked, and an uncompleted backup step at index 1 blocks the
            // jump. Target 0 checks nothing.
            for (int i = 0; i < targetIndex && i < _activeProcedureSteps.Count; i++)
            {
                if (_completedProcedureStepIndexes.Contains(i)) continue;
                if (StepNeedsRestore(_activeProcedureSteps[i], _selectedGuidedProcedure) || StepNeedsBackup(_activeProcedureSteps[i], _selectedGuidedProcedure))
                {
                    // The refusal is shown in the status line, and the guide controls are
                    // refreshed to match.
                    SetStatus("Press Run Step first for backup/restore file handling.");
                    RefreshProcedureGuideControls();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Selects a restore file; flash-type guides also need the wired connection and a file
        /// that passes the flash safety gate. The accepted path is stored for Finish.
        /// </summary>
        private string SelectGuidedProcedureRestoreFileChecked(GuidedProcedureUiRow plan, string title)
        {
            // A cancelled dialog returns empty before any gate runs.
            string path = SelectGuidedProcedureRestoreFile(plan, title + " restore previous backup.");
            if (string.IsNullOrWhiteSpace(path)) return string.Empty;
            // Only workshop-locked flash guides get the wired-connection and file checks. A
            // failing gate returns empty and leaves any earlier stored path unchanged.
            if (IsWorkshopLockedFlashGuide(plan))
            {
                if (!EnsureFlashWiredConnection(title)) return string.Empty;
                // Whether the path comes from the software finder is worked out from the path and
                // passed on to the flash validation.
                if (!ValidateFlashFileForRestore(path, plan, title, IsSwFinderFlashPath(path), true)) return string.Empty;
            }
            // The path is stored only after all gates pass, and later "run restore" steps reuse
            // it.
            _selectedProcedureRestorePath = path;
            return path;
        }

        /// <summary>
        /// True for a step that asks to select or load a previous backup, and, for restore
        /// procedures, for the step that runs the restore itself. Conditional text ("If ...") and
        /// steps that only mention a backup are not restore steps.
        /// </summary>
        private static bool StepNeedsRestore(string step, GuidedProcedureUiRow plan)
        {
            // The text is trimmed and lower-cased, so "If" in any case and with leading spaces is
            // caught. Empty or conditional steps are never restore steps.
            string s = (step ?? string.Empty).Trim().ToLowerInvariant();
            if (s.Length == 0 || s.StartsWith("if ")) return false;
            // The raw step is passed on, and StepSelectsBackupFile normalizes it itself.
            if (StepSelectsBackupFile(step)) return true;
            // The step must start with "restore", or with "run" and "restore", as a whole word. In
            // a restore procedure "Restore ECU data" and "Run restore" match, while "Verify
            // restore" does not.
            return IsRestoreProcedure(plan) && Regex.IsMatch(s, @"^(run\s+)?restore\b");
        }

        /// <summary>
        /// True for a step that asks to create, save or read a backup: the verb comes before the
        /// backup word, with no verify/compare/confirm/check in front of it. Restore steps are not
        /// backup steps.
        /// </summary>
        private static bool StepNeedsBackup(string step, GuidedProcedureUiRow plan)
        {
            string s = (step ?? string.Empty).Trim().ToLowerInvariant();
            if (s.Length == 0 || s.StartsWith("if ")) return false;
            // Restore wins over backup, so a select-backup step is never also a save step.
            if (StepNeedsRestore(step, plan)) return false;
            int backupAt = BackupWordIndex(s);
            if (backupAt < 0) return false;
            // This takes the first whole-word verb. In "check backup and save report" the backup
            // word is at 6 and "save" at 17, so the verb comes after it and the step is not a
            // backup step.
            Match verb = Regex.Match(s, @"\b(create|save|read|make|take|store)\b");
            if (!verb.Success || verb.Index > backupAt) return false;
            // Only the text before the verb is checked. "verify and save backup" is refused, while
            // "save backup and verify" is a backup step.
            return !Regex.IsMatch(s.Substring(0, verb.Index), @"\b(verify|compare|confirm|check)\b");
        }

        /// <summary>
        /// A select/load/open/choose verb together with a backup or .kdsdx file.
        /// </summary>
        private static bool StepSelectsBackupFile(string step)
        {
            string s = (step ?? string.Empty).Trim().ToLowerInvariant();
            if (s.StartsWith("if ")) return false;
            // Word order is not checked here, so "open the .kdsdx backup" and "backup, then
            // select" both qualify. Empty or conditional text does not.
            return BackupWordIndex(s) >= 0 && Regex.IsMatch(s, @"\b(select|load|open|choose)\b");
        }

        private static bool StepOffersOptionalRestore(string step)
        {
            string s = (step ?? string.Empty).Trim().ToLowerInvariant();
            // Only conditional steps that mention restore and a backup or .kdsdx qualify. "If
            // restore is required, select previous .kdsdx backup file" does, and "If needed,
            // restore ECU" does not, because it has no backup word.
            return s.StartsWith("if ") && s.Contains("restore") && BackupWordIndex(s) >= 0;
        }

        private static int BackupWordIndex(string lower)
        {
            // Returns the earlier position of the two terms, or -1 when neither occurs. The caller
            // passes text that is already lower-cased, and "create .kdsdx backup" gives 7, not 14.
            int a = lower.IndexOf("backup", StringComparison.Ordinal);
            int b = lower.IndexOf(".kdsdx", StringComparison.Ordinal);
            if (a < 0) return b;
            if (b < 0) return a;
            return Math.Min(a, b);
        }

        /// <summary>
        /// Restore-only procedures: "restore previous ..." or a name with "restore" but no backup,
        /// save or flash. Combined entries are not, so a backup-only run can still finish.
        /// </summary>
        private static bool IsRestoreProcedure(GuidedProcedureUiRow plan)
        {
            if (plan == null) return false;
            // "Restore previous backup" is true through the first check, and "Restore coding"
            // through the second. "Flash/Backup/Restore ECU Configuration DATA" is false.
            string n = (plan.Name ?? string.Empty).ToLowerInvariant();
            if (n.Contains("restore previous")) return true;
            return n.Contains("restore") && !n.Contains("backup") && !n.Contains("save") && !n.Contains("flash");
        }

        private static bool IsSoftwareFlashBackupRestoreGuide(GuidedProcedureUiRow guide)
        {
            if (guide == null) return false;
            // Any listed phrase in the workshop haystack matches, or "software" together with
            // "flash" or "backup" anywhere in it.
            string h = WorkshopProcedureHaystack(guide);
            return ContainsWorkshopKeyword(h, "ecu software", "software flash", "sw flash", "flash software")
                || (h.Contains("software") && (h.Contains("flash") || h.Contains("backup")));
        }

        private static bool IsConfigurationDataFlashBackupRestoreGuide(GuidedProcedureUiRow guide)
        {
            if (guide == null) return false;
            // Any one of these phrases in the workshop haystack is enough.
            return ContainsWorkshopKeyword(WorkshopProcedureHaystack(guide),
                "configuration data", "ecu configuration", "coding data", "variant data", "coding vault",
                "backup current variant", "make ecu backup", "restore previous backup");
        }

        private static bool IsUnifiedFlashBackupRestoreGuide(GuidedProcedureUiRow guide)
        {
            if (guide == null) return false;
            // The categories exclude each other. A guide whose haystack counts as software or
            // configuration data is never unified, even if it also contains "flash ecu".
            if (IsSoftwareFlashBackupRestoreGuide(guide) || IsConfigurationDataFlashBackupRestoreGuide(guide)) return false;
            return ContainsWorkshopKeyword(WorkshopProcedureHaystack(guide), "flash/backup/restore", "flash backup/restore", "flash manager", "flash ecu");
        }

        /// <summary>
        /// Saves a local .kdsdx snapshot (UTF-8 key=value text with the model/VIN/ECU context) and
        /// returns its path, or "" when cancelled or failed.
        /// </summary>
        private string SaveGuidedProcedureBackupFile(GuidedProcedureUiRow guide, string title)
        {
            try
            {
                // The Backups folder under the settings directory is created when missing, so the
                // dialog opens in an existing folder. An IO failure here lands in the catch and
                // returns empty.
                string dir = Path.Combine(_settingsDir, "Backups");
                Directory.CreateDirectory(dir);
                // The model name comes from the loaded vehicle, or from the combo text when no
                // vehicle object is set.
                string model = _currentVehicle != null ? _currentVehicle.name : (_modelCombo != null ? _modelCombo.Text : string.Empty);
                // Blank parts are dropped, and the rest are cleaned and sanitized before being
                // joined with "_". Timestamp, model, ECU title and guide name give a name of the
                // form timestamp_model_ECU_guide.kdsdx.
                string fileName = string.Join("_", new[] { DateTime.Now.ToString("yyyy-MM-dd_HHmmss"), model, CurrentEcuTitle(), guide != null ? guide.Name : string.Empty }
                    .Where(x => !string.IsNullOrWhiteSpace(x))
                    .Select(x => SanitizeFileName(CleanText(x)))
                    .ToArray()) + ".kdsdx";

                string path;
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    dialog.Title = string.IsNullOrWhiteSpace(title) ? "Save backup" : title;
                    dialog.Filter = "Backup (*.kdsdx)|*.kdsdx|All files (*.*)|*.*";
                    dialog.DefaultExt = "kdsdx";
                    dialog.AddExtension = true;
                    dialog.OverwritePrompt = true;
                    dialog.InitialDirectory = dir;
                    dialog.FileName = fileName;
                    // A cancelled dialog or a blank name returns empty, and no file is written.
                    if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.FileName))
                    {
                        SetStatus("Backup cancelled.");
                        return string.Empty;
                    }
                    path = dialog.FileName;
                }

                // The file is written as UTF-8 without a BOM. Overwriting was already confirmed
                // through the dialog's prompt, and a write error falls to the catch, which returns
                // empty.
                File.WriteAllText(path, BuildGuidedProcedureBackupText(guide), new UTF8Encoding(false));
                return path;
            }
            catch (Exception ex)
            {
                AppendLog("Backup save failed: " + ex.Message);
                SetStatus("Backup save failed: " + ex.Message);
                return string.Empty;
            }
        }

        private string BuildGuidedProcedureBackupText(GuidedProcedureUiRow guide)
        {
            // The device is the combo's selected item when it is a JDeviceInfo; otherwise the
            // Device line is left empty.
            JDeviceInfo device = _deviceCombo != null ? _deviceCombo.SelectedItem as JDeviceInfo : null;
            // The file has a fixed key order, one key=value per line. Null guide fields or an
            // unset context give an empty value after "=".
            var lines = new List<string>
            {
                "Format=KDSDX-BACKUP-1",
                "Created=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                "Procedure=" + (guide != null ? guide.Name : string.Empty),
                "ProcedureId=" + (guide != null ? guide.MercedesProcedureId : string.Empty),
                "OperationType=" + (guide != null ? guide.OperationType : string.Empty),
                "Model=" + (_currentVehicle != null ? _currentVehicle.name : string.Empty),
                "VIN=" + CurrentVinOrEmpty(),
                "ECU=" + CurrentEcuTitle(),
                "EcuId=" + (_currentCatalogEcu != null ? _currentCatalogEcu.id : string.Empty),
                "Definition=" + (_currentDefinitionPath ?? string.Empty),
                "Mode=" + (IsSimulationMode() ? "Simulation" : "Real"),
                "Device=" + (device != null ? device.name : string.Empty)
            };
            // A line break is also added after the last line.
            return string.Join(Environment.NewLine, lines.ToArray()) + Environment.NewLine;
        }

        /// <summary>
        /// Lets the operator pick a .kdsdx backup (or a flash file) and returns its path, or ""
        /// on cancel.
        /// </summary>
        private string SelectGuidedProcedureRestoreFile(GuidedProcedureUiRow guide, string title)
        {
            try
            {
                // Unlike the save path, the folder is not created here. It is used as the start
                // folder only if it already exists.
                string dir = Path.Combine(_settingsDir, "Backups");
                using (OpenFileDialog dialog = new OpenFileDialog())
                {
                    dialog.Title = string.IsNullOrWhiteSpace(title) ? "Select backup" : title;
                    // Three filter entries: .kdsdx backups are preselected, then the listed flash
                    // extensions, then all files.
                    dialog.Filter = "Backup (*.kdsdx)|*.kdsdx|Flash files (*.cff;*.aed;*.bin;*.ori;*.ecu;*.fls;*.hex;*.s19;*.mot;*.cal;*.eep;*.flash;*.srec;*.eeprom)|*.cff;*.aed;*.bin;*.ori;*.ecu;*.fls;*.hex;*.s19;*.mot;*.cal;*.eep;*.flash;*.srec;*.eeprom|All files (*.*)|*.*";
                    dialog.CheckFileExists = true;
                    dialog.Multiselect = false;
                    if (Directory.Exists(dir)) dialog.InitialDirectory = dir;
                    // Cancel returns empty, and callers treat that as no file selected.
                    if (dialog.ShowDialog(this) != DialogResult.OK) return string.Empty;
                    return dialog.FileName ?? string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and end as an empty path, the same as a cancel.
                AppendLog("Restore file selection failed: " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Body text of the Continue window of a coding-assistant or procedure row.
        /// </summary>
        private string BuildGuidedProcedurePreviewText(GuidedProcedureUiRow plan)
        {
            // A null plan gives an empty body.
            if (plan == null) return string.Empty;
            var lines = new List<string>();
            lines.Add("Procedure: " + plan.Name);
            lines.Add("ECU: " + CurrentEcuTitle());
            if (!string.IsNullOrWhiteSpace(plan.Category)) lines.Add("Category: " + plan.Category);
            // A blank licence is shown as PRO.
            lines.Add("License: " + (string.IsNullOrWhiteSpace(plan.License) ? "PRO" : plan.License));
            if (!string.IsNullOrWhiteSpace(plan.Source)) lines.Add("Source: " + plan.Source);
            if (!string.IsNullOrWhiteSpace(plan.Detail)) lines.Add(plan.Detail);

            // A guide with no steps shows the standard steps for the current ECU and its name.
            List<string> steps = plan.Steps != null && plan.Steps.Count > 0 ? plan.Steps : BuildStandardProcedureSteps(CurrentEcuTitle(), plan.Name);
            lines.Add(string.Empty);
            // At most 8 steps are listed. An 11-step guide shows steps 1 to 8 followed by "... 3
            // more step(s)".
            for (int i = 0; i < steps.Count && i < 8; i++)
                lines.Add((i + 1).ToString() + ". " + steps[i]);
            if (steps.Count > 8) lines.Add("... " + (steps.Count - 8).ToString() + " more step(s)");

            lines.Add(string.Empty);
            // The inline warning text always closes the body, after a blank line.
            lines.Add(BuildProcedureInlineWarningText());
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Continue/Cancel window; Continue runs the action, Cancel only reports it.
        /// </summary>
        private void OpenFunctionContinueWindow(string title, string body, Action onContinue)
        {
            string t = string.IsNullOrWhiteSpace(title) ? "Function" : title;
            // On Cancel the status and the log report the cancel, and the action is never run.
            if (!ShowContinueCancelDialog(t, body ?? string.Empty))
            {
                SetStatus(t + " cancelled.");
                AppendLog("Function cancelled by operator: " + t);
                return;
            }
            // With a null action, Continue just closes the window.
            if (onContinue == null) return;
            // Exceptions from the action are logged and shown in the status line, not rethrown.
            try
            {
                onContinue();
            }
            catch (Exception ex)
            {
                AppendLog(t + " error: " + ex.Message);
                SetStatus(t + " failed: " + ex.Message);
            }
        }
    }
}
