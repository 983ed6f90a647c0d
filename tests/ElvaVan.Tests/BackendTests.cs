/*
 * Exercises the static Backend through its JSON string API in three states: simulation, a native
 * library loaded from a stub build, and no device at all. Each Backend call returns JSON text. The
 * tests either deserialize it into FaultReadResult or LiveReadResult, or probe a single boolean
 * key through Flag. Backend state is process-wide, so each test first resets it with Close or
 * SetSimulation and restores it in a finally block. The assembly attribute in MainFormJobTests
 * turns off parallel runs so these resets do not overlap.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace ElvaVan.Tests
{
    public class BackendTests
    {
        /// <summary>
        /// One shared serializer serves both the typed reads and the loose dictionary parsing in
        /// Flag.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        // Walks up from the test output folder to the repository root.
        private static string RepoPath(string relative)
        {
            // Starts at the AppDomain base directory and climbs parent by parent until a folder
            // holding ElvaVan.csproj appears. If the root is passed without a match, dir becomes
            // null and the assertion fails the test instead of returning a wrong path.
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "ElvaVan.csproj"))) dir = dir.Parent;
            Assert.NotNull(dir);
            return Path.Combine(dir.FullName, relative);
        }

        /// <summary>
        /// True only when the text parses to a JSON object that has the key and the value is the
        /// boolean true. A missing key, a string "true" or a top-level array all give false, so
        /// Assert.False(Flag(...)) also passes when the key is absent.
        /// </summary>
        private static bool Flag(string json, string key)
        {
            object value;
            return Json.DeserializeObject(json) is System.Collections.Generic.Dictionary<string, object> d && d.TryGetValue(key, out value) && value is bool b && b;
        }

        [Fact]
        public void SimulationAnswersFromTheDefinition()
        {
            // Close before enabling simulation drops any library left loaded by an earlier test.
            Backend.Close();
            Backend.SetSimulation(true);
            try
            {
                string engine = RepoPath("Data/ecus/w202_engine.json");
                // The order P0100, P0115, P0335 and the "ted" translation of the first fault are
                // expected exactly as read from the engine definition.
                FaultReadResult faults = Json.Deserialize<FaultReadResult>(Backend.ReadFaults(engine));
                Assert.True(faults.ok);
                Assert.Equal(new[] { "P0100", "P0115", "P0335" }, faults.faults.Select(f => f.code).ToArray());
                Assert.Equal("Luftmassenmesser Signal unplausibel", faults.faults[0].translations["ted"]);

                string liveJson = Backend.ReadLiveData(engine);
                // The live reply must carry both the simulation and the noTx markers set to true.
                Assert.True(Flag(liveJson, "simulation") && Flag(liveJson, "noTx"));
                LiveReadResult live = Json.Deserialize<LiveReadResult>(liveJson);
                // 1-byte raw 0x80 * lsb 1 + offset -40
                Assert.Equal("88", live.values.Single(v => v.name == "Coolant temperature").value);
                Assert.Equal("WDB2020181F123456", live.values.Single(v => v.name == "Vehicle identification number").value);

                // Clearing in simulation must report ok, while commandSent must be false or
                // absent, since Flag treats a missing key as false.
                string clear = Backend.ClearFaultMemory("{\"action\":\"clear-fault-memory\"}");
                Assert.True(Flag(clear, "ok") && Flag(clear, "simulation") && Flag(clear, "noTx"));
                Assert.False(Flag(clear, "commandSent"));
            }
            finally { Backend.SetSimulation(false); }
        }

        [Fact]
        public void StandInDeviceConnectsInitsAndReadsFaults()
        {
            // The stub library is expected at a fixed path under the repository, and the assertion
            // message names the gcc build when it is not there.
            string so = RepoPath("stubs/j2534/libstubj2534.so");
            Assert.True(File.Exists(so), "the test project builds " + so + " with gcc");
            // Simulation is off so every call below goes through the loaded library.
            Backend.SetSimulation(false);
            try
            {
                Assert.True(Flag(Backend.OpenDll(so), "ok"));
                Assert.True(Backend.NativeAvailable);
                Assert.True(Flag(Backend.TestIso9141(10400), "ok"));

                // Address 0x55 gets no answer from the stub, giving not ok plus a warning, whereas
                // 0x10 completes the init and returns the two key bytes E9 8F.
                string silent = Backend.TryFiveBaud(0x55);
                Assert.False(Flag(silent, "ok"));
                Assert.True(Flag(silent, "warning"));

                string init = Backend.TryFiveBaud(0x10);
                Assert.True(Flag(init, "initOk"));
                Assert.Contains("\"keyBytes\":\"E9 8F\"", init);

                // The same definition file as in the simulation test is passed, and the three
                // codes must come back in the same order.
                FaultReadResult faults = Json.Deserialize<FaultReadResult>(Backend.ReadFaults(RepoPath("Data/ecus/w202_engine.json")));
                Assert.True(faults.ok);
                Assert.Equal(new[] { "P0100", "P0115", "P0335" }, faults.faults.Select(f => f.code).ToArray());
                Assert.Equal("Crankshaft position sensor no signal", faults.faults[2].description);
                // status 0x60 is present at the request, 0x20 stored only
                Assert.Equal(new[] { "Stored", "Current", "Stored" }, faults.faults.Select(f => f.status).ToArray());
                // current must be true only for the entry whose status is Current.
                Assert.Equal(new[] { false, true, false }, faults.faults.Select(f => f.current).ToArray());

                LiveReadResult live = Json.Deserialize<LiveReadResult>(Backend.ReadLiveData(RepoPath("Data/ecus/w202_engine.json")));
                Assert.Equal("800", live.values.Single(v => v.name == "Engine speed").value);
                Assert.Contains("\"volts\":12.6", Backend.ReadBatteryVoltage());
            }
            finally { Backend.Close(); }
            // Close runs in finally so a failed assertion still unloads the library, and
            // NativeAvailable must read false afterwards.
            Assert.False(Backend.NativeAvailable);
        }

        [Fact]
        public void NoDeviceGivesOkFalseWithMessage()
        {
            // Close with simulation off leaves Backend with no library loaded, which every call
            // below depends on.
            Backend.Close();
            Backend.SetSimulation(false);
            // A file name under the temp folder that is not expected to exist, so OpenDll fails
            // and its reply must carry a message.
            string open = Backend.OpenDll(Path.Combine(Path.GetTempPath(), "no-such-passthru.so"));
            Assert.False(Flag(open, "ok"));
            Assert.Contains("message", open);
            FaultReadResult faults = Json.Deserialize<FaultReadResult>(Backend.ReadFaults(RepoPath("Data/ecus/w202_engine.json")));
            Assert.False(faults.ok);
            Assert.Contains("Connect ECU first", faults.message);
            string init = Backend.TryFiveBaud(0x10);
            // Neither ok nor initOk may be true without an open device.
            Assert.False(Flag(init, "ok") || Flag(init, "initOk"));
            Assert.False(Flag(Backend.ReadBatteryVoltage(), "ok"));
            // A safe-function request must not report a sent command when no device is open.
            Assert.False(Flag(Backend.RunSafeFunction("{\"startHex\":\"3E\"}"), "commandSent"));
        }
    }
}
