/*
 * Tests the guided-procedure logic of MainForm. It covers which step texts count as backup or
 * restore steps, which procedures are restore-only, how prompts are reworded per language, how
 * Next is held back by an unrun backup step, and how rows load from the shipped definition. Row
 * builds the private nested GuidedProcedureUiRow through reflection. Call, Get and Set reach
 * private members, with a null target for statics. Several tests write form fields directly to
 * stage the state that a user's clicks would otherwise build.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ElvaVan.Tests
{
    public class ProcedureTests
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Creates the nested row through its non-public constructor and fills Name, the fixed
        /// Category Test and the step list, which may be empty.
        /// </summary>
        private static object Row(string name, params string[] steps)
        {
            Type t = typeof(MainForm).GetNestedType("GuidedProcedureUiRow", BindingFlags.NonPublic);
            object row = Activator.CreateInstance(t, true);
            t.GetField("Name").SetValue(row, name);
            t.GetField("Category").SetValue(row, "Test");
            t.GetField("Steps").SetValue(row, steps.ToList());
            return row;
        }

        private static object Call(object target, string name, params object[] args)
        {
            // First method matching name and parameter count; statics ignore the target.
            MethodInfo m = typeof(MainForm).GetMethods(Any).First(x => x.Name == name && x.GetParameters().Length == args.Length);
            return m.Invoke(m.IsStatic ? null : target, args);
        }

        private static object Get(object form, string field) { return typeof(MainForm).GetField(field, Any).GetValue(form); }
        private static void Set(object form, string field, object value) { typeof(MainForm).GetField(field, Any).SetValue(form, value); }

        [Fact]
        public void BackupStepsAreCreateOrSaveStepsOnly()
        {
            // A step needs a backup only when it creates or saves one. Steps that confirm, verify
            // or select an existing backup do not, and a null procedure is accepted.
            object plan = Row("Service Interval Reset");
            Assert.True((bool)Call(null, "StepNeedsBackup", "Create/read backup where coding, calibration, reset, or replacement data is involved.", plan));
            Assert.True((bool)Call(null, "StepNeedsBackup", "Save full SCN/variant coding backup (.kdsdx) before any write.", null));
            Assert.False((bool)Call(null, "StepNeedsBackup", "Confirm the selected backup belongs to the selected model and ECU.", plan));
            Assert.False((bool)Call(null, "StepNeedsBackup", "Verify backup checksum and store before/after report entry.", plan));
            Assert.False((bool)Call(null, "StepNeedsBackup", "Select previous .kdsdx backup file for this vehicle and ECU.", plan));
        }

        [Fact]
        public void RestoreStepsSelectABackupOrRunARestoreProcedure()
        {
            object restore = Row("Restore previous backup");
            object combined = Row("Flash/Backup/Restore ECU Configuration DATA");
            // Selecting or loading a backup counts as a restore step in any procedure, but a
            // conditional "If restore selected" step does not.
            Assert.True((bool)Call(null, "StepNeedsRestore", "Select previous .kdsdx backup file for this vehicle and ECU.", combined));
            Assert.True((bool)Call(null, "StepNeedsRestore", "Load verified .kdsdx SCN backup matching current VIN/ECU.", null));
            Assert.False((bool)Call(null, "StepNeedsRestore", "If restore selected, load previous SCN backup and verify checksum/variant match.", combined));
            // The same live-communication step is a restore step inside a restore-only procedure,
            // but not inside the combined flash/backup/restore one.
            Assert.True((bool)Call(null, "StepNeedsRestore", "Run restore through live vehicle communication when Real VCI mode is active.", restore));
            Assert.False((bool)Call(null, "StepNeedsRestore", "Run restore through live vehicle communication when Real VCI mode is active.", combined));
        }

        [Fact]
        public void OnlyRestoreOnlyProceduresAreRestoreProcedures()
        {
            Assert.True((bool)Call(null, "IsRestoreProcedure", Row("Restore previous backup")));
            Assert.True((bool)Call(null, "IsRestoreProcedure", Row("SCN CODING RESTORE")));
            // Names that pair restore with save, backup or flash are not restore-only. new
            // object[] { null } passes one null row rather than a null argument array.
            Assert.False((bool)Call(null, "IsRestoreProcedure", Row("SCN CODING / SAVE / RESTORE")));
            Assert.False((bool)Call(null, "IsRestoreProcedure", Row("Flash/Backup/Restore ECU Configuration DATA")));
            Assert.False((bool)Call(null, "IsRestoreProcedure", new object[] { null }));
        }

        [Fact]
        public void KeyOnEngineOffPromptAsksForIgnitionOnInEnglishAndDanish()
        {
            using (MainForm form = new MainForm())
            {
                ProcedurePromptDef prompt = new ProcedurePromptDef { text = "Turn the key ON with the engine off" };
                // Each pair is a language for the combo and the prompt expected in it. A fresh
                // one-item combo replaces the form's combo to select that language.
                foreach (string[] lang in new[] { new[] { "Dansk", "Slå tændingen ON, men start ikke motoren." }, new[] { "English", "Switch the ignition ON, but do not start the engine." } })
                {
                    ComboBox languages = new ComboBox();
                    languages.Items.Add(lang[0]);
                    languages.SelectedIndex = 0;
                    Set(form, "_languageCombo", languages);
                    Assert.Equal(lang[1], Call(form, "MakeProcedurePromptBeginnerFriendly", prompt.text, prompt, null));
                }
                // With x as the text argument the result still follows the definition's key-off
                // text, and the language is English, the last one set in the loop.
                Assert.Equal("Switch the ignition OFF.", Call(form, "MakeProcedurePromptBeginnerFriendly", "x", new ProcedurePromptDef { text = "Turn the key off" }, null));
            }
        }

        [Fact]
        public void BackupStepBlocksNextUntilItHasRun()
        {
            using (MainForm form = new MainForm())
            {
                object plan = Row("Make ECU Backup",
                    "Confirm VCI connection and ECU communication.",
                    "Create .kdsdx backup of the current ECU configuration data.",
                    "Verify result and save before/after report.");
                // Stages a started procedure: the selected row, a copy of its steps, index 0 and
                // an emptied completed set.
                Set(form, "_selectedGuidedProcedure", plan);
                Set(form, "_activeProcedureSteps", new List<string>((List<string>)plan.GetType().GetField("Steps").GetValue(plan)));
                Set(form, "_activeProcedureStepIndex", 0);
                // This is the form's own set, so adding to it later changes what the form sees.
                var done = (HashSet<int>)Get(form, "_completedProcedureStepIndexes");
                done.Clear();

                Call(form, "MoveInlineProcedureStep", 1);            // plain step: Next allowed
                Assert.Equal(1, (int)Get(form, "_activeProcedureStepIndex"));
                Call(form, "MoveInlineProcedureStep", 1);            // backup step not run: blocked
                Assert.Equal(1, (int)Get(form, "_activeProcedureStepIndex"));
                // Index 1 is the backup step, and a jump to index 2 stays blocked until index 1 is
                // in the completed set.
                Assert.True((bool)Call(form, "IsProcedureStepJumpBlocked", 2));

                done.Add(1);
                Assert.False((bool)Call(form, "IsProcedureStepJumpBlocked", 2));
                Call(form, "MoveInlineProcedureStep", 1);
                Assert.Equal(2, (int)Get(form, "_activeProcedureStepIndex"));
            }
        }

        [Fact]
        public void ExecutingLastPlainStepMarksItDoneAndEnablesFinish()
        {
            using (MainForm form = new MainForm())
            {
                object plan = Row("Controller Reset", "Confirm VCI connection.", "Ignition ON.", "Verify result and save before/after report.");
                Set(form, "_activeProcedureLastStepExecuted", false);
                // The last two arguments are 3 and 3, and afterwards the completed set must hold
                // 2, one less, and the last-step flag must be set.
                Assert.True((bool)Call(form, "ExecuteGuidedProcedureStep", plan, "Verify result and save before/after report.", 3, 3));
                Assert.Contains(2, (HashSet<int>)Get(form, "_completedProcedureStepIndexes"));
                Assert.True((bool)Get(form, "_activeProcedureLastStepExecuted"));
            }
        }

        [Fact]
        public void LoadersFillRowsForShippedDefinition()
        {
            using (MainForm form = new MainForm())
            {
                var vehicles = (IEnumerable)Get(form, "_vehicles");
                VehicleItem vehicle = vehicles.Cast<VehicleItem>().First(v => v.name == "C-Class W202");
                EcuCatalogItem ecu = vehicle.ecus.First(e => e.name == "Engine Control");
                // The third and fourth parameters are out values that Invoke writes back into this
                // array, which is why they are read from args[2] and args[3].
                object[] args = { vehicle, ecu, null, null };
                Assert.True((bool)Call(form, "TryLoadDefinitionForTarget", args));
                Set(form, "_currentVehicle", vehicle);
                Set(form, "_currentCatalogEcu", ecu);
                Set(form, "_currentDefinition", args[2]);
                Set(form, "_currentDefinitionPath", args[3]);
                Set(form, "_ecuCombo", null);   // selection comes from the context fields

                Call(form, "LoadGuidedProcedureRowsFromDefinition");
                var procedures = (DataGridView)Get(form, "_procedureGrid");
                List<object> tags = procedures.Rows.Cast<DataGridViewRow>().Select(r => r.Tag).Where(t => t != null).ToList();
                // Only rows with a Tag are counted, and their number must equal the count of the
                // list the builder returns for the same ECU.
                Assert.NotEmpty(tags);
                Assert.Contains(tags, t => (string)t.GetType().GetField("Name").GetValue(t) == "Restore previous backup");
                Assert.Equal(tags.Count, ((IList)Call(form, "BuildGuidedProceduresForCurrentEcu")).Count);

                Call(form, "LoadProgrammingCodingRowsFromDefinition");
                var coding = (DataGridView)Get(form, "_programmingGrid");
                // The programming grid must hold at least one row tagged with the same nested
                // procedure row type.
                Assert.Contains(coding.Rows.Cast<DataGridViewRow>(), r => r.Tag != null && r.Tag.GetType().Name == "GuidedProcedureUiRow");
            }
        }
    }
}
