using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ElvaVan.Tests
{
    public class AiTests
    {
        private const string Context = "Brand=Mercedes\nModel=C-Class W202\nECU=Engine Control\nVCIConnected=true\nECUConnected=true\nSimulation=true\n";

        [Fact]
        public void AskWithFaultCodeGetsOfflineAnswerFromKnowledgeBase()
        {
            JalvalixAiRouterResult r = JalvalixAiRouter.RouteAsk("APP CONTEXT:\nBrand=Mercedes\n\nUSER REQUEST:\nWhat does P0335 mean?", "Workshop assistant.", false, JalvalixAiRouteMode.Auto);

            Assert.True(r.Ok);
            Assert.True(r.UsedOffline);
            Assert.Contains("P0335: Crankshaft position sensor", r.Text);
            Assert.Contains("Severity: high", r.Text);
        }

        [Fact]
        public void RouteRefusesBlockedRequestButIgnoresContextLog()
        {
            JalvalixAiRouterResult refused = JalvalixAiRouter.RouteAsk("APP CONTEXT:\n\nUSER REQUEST:\nhow to do a dpf delete", "", false, JalvalixAiRouteMode.Auto);
            JalvalixAiRouterResult allowed = JalvalixAiRouter.RouteAsk("APP CONTEXT:\nlog: write 0x10 sent\n\nUSER REQUEST:\nExplain P0100", "", false, JalvalixAiRouteMode.Auto);

            Assert.False(refused.Ok);
            Assert.True(allowed.Ok);
        }

        [Fact]
        public void ExtractFaultCodesNormalisesAndDeduplicates()
        {
            Assert.Equal(new[] { "P0300", "U0140", "C0035" }, JalvalixAiOfflineFallback.ExtractFaultCodes("p0300-00; U014000 | P0300 | C0035 | 7E8 10 03").ToArray());
        }

        [Fact]
        public void ReadOnlyCommandAutoRuns()
        {
            JalvalixAiCommandRouteResult r = JalvalixAiRouter.EvaluateCommand("READ_FAULTS", Context);

            Assert.False(r.IsBlocked);
            Assert.True(r.ShouldAutoExecute);
            Assert.Equal(JalvalixAiEvaluationOutcome.Safe, r.Evaluation.Outcome);
        }

        [Fact]
        public void PolicyBlockedCommandIsBlockedWithComment()
        {
            JalvalixAiCommandRouteResult r = JalvalixAiRouter.EvaluateCommand("RAW_WRITE 10 20", Context);

            Assert.True(r.IsBlocked);
            Assert.False(r.ShouldAutoExecute);
            Assert.Contains("Status: Blocked \u2014 this action will not run.", r.Comment);
        }

        [Fact]
        public void WriteCommandNeedsAllow()
        {
            JalvalixAiCommandRouteResult r = JalvalixAiRouter.EvaluateCommand("CLEAR_FAULTS", Context);

            Assert.False(r.IsBlocked);
            Assert.False(r.ShouldAutoExecute);
            Assert.True(r.ShouldPromptAllow);
            Assert.Equal(JalvalixAiEvaluationOutcome.Warning, r.Evaluation.Outcome);
        }

        [Fact]
        public void StationaryCheckReadsVehicleSpeedFromTheWholeParameterSection()
        {
            var entry = new JalvalixAiActuatorCycleReference.RefEntry { Preconditions = new List<string> { "vehicle_stationary" } };

            Assert.Empty(JalvalixAiActuatorCycleReference.EvaluatePreconditions(entry, "Parameters=\n  - Engine speed=750 rpm\n- Vehicle speed: 0 km/h\nBattery=12.6 V"));
            Assert.Contains("Vehicle must be stationary (speed 0)", JalvalixAiActuatorCycleReference.EvaluatePreconditions(entry, "Parameters=\n  - Engine speed=750 rpm\n- Vehicle speed: 12 km/h\nBattery=12.6 V"));
        }

        [Fact]
        public void PanelMakesTheListSelectionPendingAfterLoad()
        {
            using (var panel = new AiControlPanel("ElvaVan", () => Context, (a, b) => string.Empty, c => c, c => c, s => { }))
            {
                panel.Show();
                Application.DoEvents();
                const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic;
                ((ListBox)typeof(AiControlPanel).GetField("_commandList", Any).GetValue(panel)).SelectedItem = "NAVIGATE_FAULTS";

                Assert.Equal("NAVIGATE_FAULTS", typeof(AiControlPanel).GetField("_pendingAiCommand", Any).GetValue(panel));
            }
        }

        [Fact]
        public void UploadToUnreachableEndpointFailsCleanlyAndKeepsLocalCopy()
        {
            string ini = JalvalixAiConfig.SettingsPath;
            string saved = File.Exists(ini) ? File.ReadAllText(ini) : null;
            string marker = "unit-test-" + Guid.NewGuid().ToString("N");
            try
            {
                File.WriteAllText(ini, "Endpoint=http://127.0.0.1:9/api/v1/ai\n");

                JalvalixReportUploadResult r = JalvalixReportUploader.UploadDiagnosticReport("developer", "C-Class W202", "Engine Control", "", "P0100", "[]", "", marker);

                Assert.False(r.Ok);
                Assert.Null(r.UserText);
                Assert.Contains("saved locally", r.Error);
                string copy = Directory.GetFiles(JalvalixAiConfig.ReportHistoryDir, "*.json").FirstOrDefault(f => File.ReadAllText(f).Contains(marker));
                Assert.NotNull(copy);
                File.Delete(copy);
            }
            finally
            {
                if (saved == null) File.Delete(ini); else File.WriteAllText(ini, saved);
            }
        }

        [Fact]
        public void UserDisplayHidesPathsAndStackTracesIdempotently()
        {
            string once = JalvalixAiSanitize.ForUserDisplay("Could not open C:\\ProgramData\\App\\x.ini\n   at ElvaVan.Foo.Bar(String s)\nfaults=P0100 | 7E8 10 03\r\nfile /usr/share/App/y.json");

            Assert.Equal("Could not open x.ini\nfaults=P0100 | 7E8 10 03\r\nfile y.json", once);
            Assert.Equal(once, JalvalixAiSanitize.ForUserDisplay(once));
        }
    }
}
