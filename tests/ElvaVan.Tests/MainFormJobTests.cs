/*
 * Drives the real MainForm end to end. Each test opens the window, pumps the message loop, picks
 * combo entries and clicks buttons, then reads private fields through reflection to check the
 * outcome. Get and Call find members by name at any visibility. Choose selects a combo item by its
 * displayed text and pumps events so the change handlers run before the next step. Most jobs use
 * the SIMULATION device with the C-Class W202 engine ECU, and tests that change settings on disk
 * set them back in finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// WinForms under Mono and the static Backend are not safe to drive from parallel test classes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElvaVan.Tests
{
    /// <summary>Jobs of the main window, driven through the real MainForm and its own handlers.</summary>
    public class MainFormJobTests
    {
        /// <summary>
        /// Covers instance and static members of any visibility, so one flag set fits fields,
        /// handlers and helpers.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// A misspelt field name gives a null FieldInfo and a NullReferenceException rather than an
        /// assertion failure.
        /// </summary>
        private static T Get<T>(MainForm form, string field) { return (T)typeof(MainForm).GetField(field, Any).GetValue(form); }
        private static object Call(MainForm form, string method, params object[] args)
        {
            // Takes the first method with that name and argument count, so overloads with equal
            // counts are not told apart. Statics are invoked with a null target, which is why
            // Call(null, ...) works for them.
            MethodInfo m = typeof(MainForm).GetMethods(Any).First(x => x.Name == method && x.GetParameters().Length == args.Length);
            return m.Invoke(m.IsStatic ? null : form, args);
        }

        private static MainForm Open()
        {
            // Show followed by DoEvents lets the load and shown handlers run before any control is
            // read.
            MainForm form = new MainForm();
            form.Show();
            Application.DoEvents();
            return form;
        }

        private static void Choose(ComboBox combo, Func<string, bool> match)
        {
            for (int i = 0; i < combo.Items.Count; i++)
            {
                // Matching uses GetItemText, the displayed text, so object items such as
                // VehicleItem match by their shown name.
                if (match(combo.GetItemText(combo.Items[i]))) { combo.SelectedIndex = i; Application.DoEvents(); return; }
            }
            // Lists every displayed item in the exception so a failed match shows what the combo
            // held.
            throw new InvalidOperationException("no item: " + string.Join(" | ", combo.Items.Cast<object>().Select(combo.GetItemText)));
        }

        private static void SelectSimulationEngine(MainForm form)
        {
            // Each Choose pumps events, so the handlers of the model choice have run before the
            // ECU combo is searched.
            Choose(Get<ComboBox>(form, "_deviceCombo"), t => t == "SIMULATION");
            Choose(Get<ComboBox>(form, "_modelCombo"), t => t.Contains("C-Class W202"));
            Choose(Get<ComboBox>(form, "_ecuCombo"), t => t.StartsWith("Engine Control"));
        }

        private static string[] Column(DataGridView grid, int col)
        {
            // Skips the grid's blank new-row placeholder and rows too short for the column, and
            // Convert.ToString turns null cells into empty strings.
            return grid.Rows.Cast<DataGridViewRow>().Where(r => !r.IsNewRow && r.Cells.Count > col)
                .Select(r => Convert.ToString(r.Cells[col].Value)).ToArray();
        }

        [Fact]
        public void StartListsShippedModelAndInterfaces()
        {
            using (MainForm form = Open())
            {
                Assert.Contains("SelsaNex", form.Text);
                // the anonymous start-up report is queued once per run, through this flag
                Assert.True(Get<bool>(form, "_demoStartupReportQueued"));
                ComboBox models = Get<ComboBox>(form, "_modelCombo");
                Assert.Contains(models.Items.Cast<object>(), o => o is VehicleItem v && v.name == "C-Class W202");
                string[] devices = Get<ComboBox>(form, "_deviceCombo").Items.Cast<object>().Select(Get<ComboBox>(form, "_deviceCombo").GetItemText).ToArray();
                Assert.Contains("SIMULATION", devices);
                // At least five interface entries must be listed, and the joined list serves as
                // the failure message.
                Assert.True(devices.Length >= 5, string.Join(" | ", devices));
            }
        }

        [Fact]
        public void ChoosingModelAndEcuLoadsDefinitionIntoEcuInfo()
        {
            using (MainForm form = Open())
            {
                SelectSimulationEngine(form);
                EcuDefinition def = Get<EcuDefinition>(form, "_currentDefinition");
                Assert.Equal("Engine Control", def.ecu);
                // The shipped engine definition holds three faults, the same three codes the
                // backend tests read.
                Assert.Equal(3, def.faults.Count);
                DataGridView info = Get<DataGridView>(form, "_infoGrid");
                // All info-grid cells are joined into one string so the check does not depend on
                // which row or column holds a value.
                string all = string.Join("|", info.Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>()).Select(c => Convert.ToString(c.Value)));
                Assert.Contains("Engine Control", all);
                Assert.Contains("C-Class W202", all);
            }
        }

        [Fact]
        public void SimulationConnectReadFaultsAndDisconnect()
        {
            using (MainForm form = Open())
            {
                SelectSimulationEngine(form);
                // The connect button toggles: this click connects and the later click disconnects.
                Get<Button>(form, "_connectEcuButton").PerformClick();
                Assert.True(Get<bool>(form, "_ecuConnected"));
                Get<Button>(form, "_readFaultsButton").PerformClick();
                // Column 1 of the result grid holds the fault code.
                string[] codes = Column(Get<DataGridView>(form, "_faultResultsGrid"), 1);
                Assert.Equal(new[] { "P0100", "P0115", "P0335" }, codes);
                Get<Button>(form, "_connectEcuButton").PerformClick();
                Assert.False(Get<bool>(form, "_ecuConnected"));
            }
        }

        [Fact]
        public void DisconnectStopsLivePollingAfterTheCatalogueLocked()
        {
            using (MainForm form = Open())
            {
                SelectSimulationEngine(form);
                Get<Button>(form, "_connectEcuButton").PerformClick();
                Timer live = Get<Timer>(form, "_liveTimer");
                // The timer is started by hand and the catalogue flag is cleared to stage the
                // locked state, and the disconnect click must still stop the timer.
                live.Start();
                typeof(MainForm).GetField("_catalogueUnlocked", Any).SetValue(form, false);
                Get<Button>(form, "_connectEcuButton").PerformClick();
                Assert.False(Get<bool>(form, "_ecuConnected"));
                Assert.False(live.Enabled);
            }
        }

        [Fact]
        public void CheckVciForTheSerialProfileIgnoresTheCommonFilesFolder()
        {
            // Creates Tools/Common Files under the test output folder so the VCI check has a
            // folder it must leave out of the serial profile's evidence.
            string commonFiles = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tools", "Common Files");
            Directory.CreateDirectory(commonFiles);
            try
            {
                using (MainForm form = Open())
                {
                    Choose(Get<ComboBox>(form, "_deviceCombo"), t => t == "SDC / SD2 (COM)");
                    Get<Button>(form, "_checkVciButton").PerformClick();
                    // The last result is read as object, and its Evidence list of strings is
                    // fetched by reflection.
                    object result = Get<object>(form, "_nativeProviderLastResult");
                    var evidence = (System.Collections.Generic.List<string>)result.GetType().GetField("Evidence").GetValue(result);
                    Assert.DoesNotContain(evidence, e => e.Contains("Common Files"));
                    Choose(Get<ComboBox>(form, "_deviceCombo"), t => t == "SIMULATION");
                }
            }
            finally
            {
                // Directory.Delete without recursion needs the folder to be empty again.
                Directory.Delete(commonFiles);
            }
        }

        [Fact]
        public void JapaneseFaultFindingTranslatesWholeSentencesBeforeTheirWords()
        {
            // The translator is static, so Call receives a null form.
            Func<string, string> ja = text => (string)Call(null, "TranslateJapaneseFaultFindingBlock", text);
            // Each case expects the whole sentence to be replaced as one unit, for example Not OK
            // inside the checklist sentence comes out as NG.
            Assert.Equal("ステップ5を選択するか、アクション読込をクリックして一致するアクチュエータ/サイクルをここに読み込んでください",
                ja("Select step 5 or click Import Actions to load matching actuators/cycles here"));
            Assert.Equal("現在の結果: ステップ 2", ja("Current result: STEP 2"));
            Assert.Equal("チェックリストに従ってOK確認 / NGを選択してください", ja("Follow the checklist and confirm OK / Not OK"));
            Assert.Equal("このステップで原因が見つかった場合はNGを選択してください。", ja("Choose Not OK when this step finds the likely cause."));
            Assert.Equal("故障ページを開きました", ja("Opening faults page complete"));
        }

        [Fact]
        public void ClearLogEmptiesTheLogWindow()
        {
            using (MainForm form = Open())
            {
                TextBox log = Get<TextBox>(form, "_rawLog");
                // The form writes to the raw log during start-up, so it is not empty before the
                // clear.
                Assert.NotEqual(string.Empty, log.Text);
                Get<Button>(form, "_clearLogButton").PerformClick();
                // Trim lets the clear leave whitespace or a trailing newline behind.
                Assert.Equal(string.Empty, log.Text.Trim());
            }
        }

        [Fact]
        public void MissingDefinitionFileIsReportedAndNothingLoads()
        {
            using (MainForm form = Open())
            {
                string emptyRoot = Path.Combine(Path.GetTempPath(), "elva-nodef-" + Guid.NewGuid().ToString("N"));
                // Points every definition index entry at a new folder that does not exist, so the
                // selection finds no file.
                foreach (EcuDefIndexItem item in Get<System.Collections.Generic.List<EcuDefIndexItem>>(form, "_definitions")) item.dataRoot = emptyRoot;
                SelectSimulationEngine(form);
                Assert.Null(Get<EcuDefinition>(form, "_currentDefinition"));
                Assert.Contains("Definition file missing", Get<TextBox>(form, "_rawLog").Text);
            }
        }

        [Fact]
        public void LanguageChangeRelabelsHeadersAndSurvivesRestart()
        {
            try
            {
                using (MainForm form = Open())
                {
                    // The assertion runs before the form closes, so choosing a language must write
                    // it to the brand settings file at once.
                    Choose(Get<ComboBox>(form, "_languageCombo"), t => t == "Deutsch");
                    Assert.Contains("Deutsch", File.ReadAllText(BrandContext.BrandSettingsPath()));
                    Assert.Equal("Deutsch", Call(form, "SelectedUiLanguage"));
                }
                // A second form must read the saved language back, then switches to English so
                // later tests start from the default.
                using (MainForm again = Open())
                {
                    Assert.Equal("Deutsch", Get<ComboBox>(again, "_languageCombo").SelectedItem);
                    Choose(Get<ComboBox>(again, "_languageCombo"), t => t == "English");
                }
            }
            finally
            {
                // Opens one more form to restore English even when an assertion above failed.
                using (MainForm reset = Open()) Choose(Get<ComboBox>(reset, "_languageCombo"), t => t == "English");
            }
        }

        [Fact]
        public void TypingVinShowsItInTheTitle()
        {
            using (MainForm form = Open())
            {
                Choose(Get<ComboBox>(form, "_modelCombo"), t => t.Contains("C-Class W202"));
                // Setting Text raises the change handler, and DoEvents lets the title update
                // before it is read.
                Get<TextBox>(form, "_vinTextBox").Text = "WDB2020181F123456";
                Application.DoEvents();
                Assert.Contains("WDB2020181F123456", form.Text);
            }
        }

        [Fact]
        public void AllObd2ScanInSimulationDetectsEveryEcuOfTheModel()
        {
            using (MainForm form = Open())
            {
                Choose(Get<ComboBox>(form, "_deviceCombo"), t => t == "SIMULATION");
                Choose(Get<ComboBox>(form, "_modelCombo"), t => t.Contains("C-Class W202"));
                // The ALL OBD2 entry scans the ECUs of the model once connect is clicked, and in
                // simulation no row may say No reply.
                Choose(Get<ComboBox>(form, "_ecuCombo"), t => t.StartsWith("ALL OBD2"));
                Get<Button>(form, "_connectEcuButton").PerformClick();
                DataGridView grid = Get<DataGridView>(form, "_faultResultsGrid");
                string all = string.Join("|", grid.Rows.Cast<DataGridViewRow>().SelectMany(r => r.Cells.Cast<DataGridViewCell>()).Select(c => Convert.ToString(c.Value)));
                Assert.Contains("Engine Control", all);
                Assert.Contains("ABS Brake Control", all);
                Assert.DoesNotContain("No reply", all);

                // Rescan of one ECU: the action column (3) of its scan row, as a grid click hands it on.
                DataGridViewRow scanRow = grid.Rows.Cast<DataGridViewRow>().First(r => r.Tag is Tuple<VehicleItem, EcuCatalogItem, string> t && t.Item2.name == "ABS Brake Control");
                // Passes the row index and column 3 as a grid click would. The handler must report
                // true, and the rescan must list that ECU's code C0035 in column 1.
                Assert.True((bool)Call(form, "HandleAllObd2FaultGridRescanClick", scanRow.Index, 3));
                Assert.Contains("C0035", Column(grid, 1));
            }
        }

        [Fact]
        public void CheckVciInSimulationReportsTheVciReady()
        {
            using (MainForm form = Open())
            {
                Choose(Get<ComboBox>(form, "_deviceCombo"), t => t == "SIMULATION");
                Get<Button>(form, "_checkVciButton").PerformClick();
                Assert.True(Get<bool>(form, "_vciConnected"));
            }
        }

        [Fact]
        public void DemoGateLetsOnlyConnectAndFaultReadingThrough()
        {
            using (MainForm form = Open())
            {
                // Captions are passed exactly as the buttons show them, and the last allowed case
                // shows a caption with an ECU name after Read Fault Codes.
                foreach (string blocked in new[] { "Start Live Data", "Read Parameters", "Clear Results", "Fault Finding", "Actions", "Coding", "SW Finder", "Procedure", "Print", "Save Report" })
                    Assert.False((bool)Call(form, "DemoAllowsAction", blocked), blocked);
                foreach (string allowed in new[] { "Read Faults", "Connect ECU", "Check VCI", "Read Fault Codes: Engine Control" })
                    Assert.True((bool)Call(form, "DemoAllowsAction", allowed), allowed);
            }
        }

        [Fact]
        public void ClosingTheWindowDisconnectsAndSavesTheSelection()
        {
            // No using block here, because the test calls Close itself and reads fields before
            // disposing.
            MainForm form = Open();
            SelectSimulationEngine(form);
            Get<Button>(form, "_connectEcuButton").PerformClick();
            Assert.True(Get<bool>(form, "_ecuConnected"));
            form.Close();
            // Closing must disconnect the ECU and write the chosen model to the brand settings
            // file.
            Assert.False(Get<bool>(form, "_ecuConnected"));
            Assert.Contains("C-Class W202", File.ReadAllText(BrandContext.BrandSettingsPath()));
            form.Dispose();
        }
    }
}
