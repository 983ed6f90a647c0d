/*
 * Checks the connection rules that decide whether flashing or real transmission is allowed. These
 * are the flash policy for wired interfaces, the backend-forward overlay and policy files, and the
 * connect plan built from a definition's sdxNetInit block. It also covers the static helpers
 * MainForm uses to tidy bridge host log lines. Each test builds its input in memory or under a
 * fresh temp folder. It calls the production type directly, or reaches private MainForm statics
 * through reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;
using ElvaVan.App;
using Xunit;

namespace ElvaVan.Tests
{
    public class ConnectionTests
    {
        /// <summary>
        /// Builds a snapshot of a registry-listed J2534 device with a DLL and a connected VCI, so
        /// the cases below differ only by name. For example, UsbCable is accepted while VCI_WiFi
        /// and Bluetooth Adapter are refused.
        /// </summary>
        private static JalvalixConnectionPolicy.ConnectionSnapshot Wired(string name)
        {
            return new JalvalixConnectionPolicy.ConnectionSnapshot { DeviceName = name, DeviceKey = "J2534:" + name, DeviceSource = "registry", DeviceDll = @"C:\vci\" + name + ".dll", VciConnected = true };
        }

        [Fact]
        public void FlashPolicyNeedsWiredConnectedVciButSimulationPasses()
        {
            // A null snapshot is refused, while simulation mode alone is enough to pass.
            Assert.False(JalvalixConnectionPolicy.IsFlashAllowedByConnection(null));
            Assert.True(JalvalixConnectionPolicy.IsFlashAllowedByConnection(new JalvalixConnectionPolicy.ConnectionSnapshot { SimulationMode = true }));
            Assert.True(JalvalixConnectionPolicy.IsFlashAllowedByConnection(Wired("UsbCable")));
            // Native provider mode with a connected VCI passes without any device name or DLL.
            Assert.True(JalvalixConnectionPolicy.IsFlashAllowedByConnection(new JalvalixConnectionPolicy.ConnectionSnapshot { NativeProviderMode = true, VciConnected = true }));

            var notConnected = Wired("UsbCable"); notConnected.VciConnected = false;
            Assert.False(JalvalixConnectionPolicy.IsFlashAllowedByConnection(notConnected));
            Assert.False(JalvalixConnectionPolicy.IsFlashAllowedByConnection(Wired("VCI_WiFi")));
            Assert.False(JalvalixConnectionPolicy.IsFlashAllowedByConnection(Wired("Bluetooth Adapter")));
            // A connected VCI with no device name, key or DLL and without native provider mode is
            // refused.
            Assert.False(JalvalixConnectionPolicy.IsFlashAllowedByConnection(new JalvalixConnectionPolicy.ConnectionSnapshot { VciConnected = true }));
            Assert.Contains("wired", JalvalixConnectionPolicy.FlashWiredRequiredUserMessage());
        }

        [Fact]
        public void ForwardRowWithoutSdxEcuMarksOnlyItsOwnTargetAndBadPolicyDisablesTx()
        {
            // A unique temp root keeps runs apart, and the provider reads its files from
            // backend-forward/source beneath it.
            string root = Path.Combine(Path.GetTempPath(), "fwd-" + Guid.NewGuid().ToString("N"));
            string dir = Path.Combine(root, "backend-forward", "source");
            Directory.CreateDirectory(dir);
            try
            {
                // The overlay lists only F430 with ECU stem NCA. F12 therefore gets no live
                // forward target, while F430/NCA is allowed real TX as long as no policy file
                // exists yet.
                File.WriteAllText(Path.Combine(dir, "backend_forward_overlay.json"), "{\"missingEcuCandidates\":[{\"sourceModel\":\"F430\",\"sourceEcuStem\":\"NCA\"}]}");
                var provider = new RuntimeBackendForwardProvider("ferrari", root);
                Assert.False(provider.Classify("F12", string.Empty, "Bleed").AllowLiveForwardTarget);
                Assert.True(provider.Classify("F430", "NCA", string.Empty).RealTxAllowed);

                // The policy text ends mid-literal and is not valid JSON. A new provider reading
                // it still marks F430/NCA as a live forward target but must not allow real TX.
                File.WriteAllText(Path.Combine(dir, "backend_forward_policy.json"), "{\"liveForwardDirectTxRx\": tru");
                BackendForwardDecision locked = new RuntimeBackendForwardProvider("ferrari", root).Classify("F430", "NCA", string.Empty);
                Assert.True(locked.AllowLiveForwardTarget);
                Assert.False(locked.RealTxAllowed);
            }
            finally
            {
                // Recursive delete removes the files and the folder tree even when an assertion
                // failed above.
                Directory.Delete(root, true);
            }
        }

        /// <summary>
        /// Deserializes a minimal definition with vehicle V and ECU E. Null leaves out sdxNetInit
        /// entirely, while any other string is spliced in as raw JSON.
        /// </summary>
        private static EcuDefinition Def(string sdxNetInit)
        {
            return new JavaScriptSerializer().Deserialize<EcuDefinition>("{\"vehicle\":\"V\",\"ecu\":\"E\"" + (sdxNetInit == null ? "" : ",\"sdxNetInit\":" + sdxNetInit) + "}");
        }

        [Fact]
        public void ConnectPlanCopiesStoredInitAndAllowsTxOnlyForRealConnect()
        {
            // addressword 307 is 0x133, so the low-byte assertion below expects 0x33. Baudrate,
            // keyport, testerAdr, protocol and session text are expected to be copied unchanged.
            EcuDefinition def = Def("{\"protocol\":\"KWP2000\",\"baudrate\":4800,\"addressword\":307,\"keyport\":2,\"testerAdr\":241,\"startDiagnosticSession\":\"10 89\"}");
            Assert.True(SdxNetConnectHandler.IsSdxNet(def));
            Assert.False(SdxNetConnectHandler.IsSdxNet(Def(null)));

            // A real connect, with false as the last argument and the device name Car, may
            // transmit and mentions that name in its log.
            SdxNetConnectPlan real = SdxNetConnectHandler.BuildPlan(def, "Car", null, false);
            Assert.Equal(SdxNetConnectResult.MappedInitTxRxAllowed, real.Result);
            Assert.True(real.TxAllowed);
            Assert.Equal(4800, real.Baudrate);
            Assert.Equal(0x33, real.Addressword & 0xFF);
            Assert.Equal(241, real.TesterAdr);
            Assert.Equal(2, real.Keyport);
            Assert.Equal("KWP2000", real.ProtocolText);
            Assert.Equal("10 89", real.StartDiagnosticSession);
            Assert.Contains("Car", real.Log);

            // The same definition in simulation maps to the same result, but TxAllowed stays
            // false.
            SdxNetConnectPlan sim = SdxNetConnectHandler.BuildPlan(def, null, null, true);
            Assert.Equal(SdxNetConnectResult.MappedInitTxRxAllowed, sim.Result);
            Assert.False(sim.TxAllowed);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("{\"protocol\":\"KWP2000\",\"baudrate\":0,\"addressword\":16}")]
        [InlineData("{\"protocol\":\"KWP2000\",\"baudrate\":10400,\"addressword\":0}")]
        [InlineData("{\"protocol\":\" \",\"baudrate\":10400,\"addressword\":16}")]
        public void ConnectPlanBlocksInvalidInit(string init)
        {
            // Each case breaks one field: no init block, baudrate 0, addressword 0, or a
            // whitespace-only protocol. All of them must yield BlockedInvalidInit with TX off.
            SdxNetConnectPlan plan = SdxNetConnectHandler.BuildPlan(Def(init), null, null, false);
            Assert.Equal(SdxNetConnectResult.BlockedInvalidInit, plan.Result);
            Assert.False(plan.TxAllowed);
        }

        [Fact]
        public void ConnectPlanBlocksRealTxForEvidenceOnlyBaud()
        {
            // A baudrate flagged baudRateEvidenceOnly blocks a real connect even though protocol,
            // baudrate and addressword are otherwise valid.
            EcuDefinition def = Def("{\"protocol\":\"KWP2000\",\"baudrate\":9600,\"addressword\":16,\"baudRateEvidenceOnly\":true}");
            SdxNetConnectPlan plan = SdxNetConnectHandler.BuildPlan(def, null, null, false);
            Assert.Equal(SdxNetConnectResult.BlockedEvidenceOnly, plan.Result);
            Assert.False(plan.TxAllowed);
        }

        private static object CallMainFormStatic(string name, params object[] args)
        {
            // Looks the private static up by name only, so a second overload with the same name
            // would make GetMethod throw AmbiguousMatchException.
            return typeof(MainForm).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Theory]
        [InlineData("[12:00:01] K-SDxHost: connected = 1", "Connected=1", true)]
        [InlineData("  [host] Simulation RX cycle hex=5A 90 ", "Simulation RX cycle hex=5A 90", true)]
        [InlineData("[12:00:01] HEARTBEAT", "HEARTBEAT", false)]
        [InlineData("   ", "", false)]
        public void BridgeHostLinesAreNormalizedAndNoiseDropped(string raw, string normalized, bool shown)
        {
            // Leading spaces and bracketed prefixes are stripped, so "[12:00:01] K-SDxHost:
            // connected = 1" becomes "Connected=1". HEARTBEAT and blank lines are not shown.
            Assert.Equal(normalized, CallMainFormStatic("NormalizeBridgeLogLineForUi", raw));
            Assert.Equal(shown, CallMainFormStatic("IsBridgeUiLine", raw));
            Assert.Equal("5A 90", CallMainFormStatic("RegexValue", "Simulation RX cycle hex=5A 90", "hex=([0-9A-Fa-f ]*)"));
            // RegexValue yields the captured group, or an empty string when the pattern does not
            // match, as with Connected=1.
            Assert.Equal("", CallMainFormStatic("RegexValue", "Connected=1", "hex=([0-9A-Fa-f ]+)"));
        }
    }
}
