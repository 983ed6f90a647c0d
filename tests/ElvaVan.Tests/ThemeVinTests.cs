/*
 * Exercises the dark-mode settings helpers on MainForm against throwaway settings.ini files, and
 * VIN plausibility and model matching against both the shipped Mercedes vehicles.json and
 * hand-built vehicle lists. Each test instance gets its own temp folder, which Dispose removes.
 * Writing updates the single authoritative copy, while stripping removes the key from other
 * copies. VIN matching works on catalogs with a detect placeholder inserted first and picks the
 * model whose ECU prefix matches the VIN most specifically.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using ElvaVan.Forms;
using Xunit;

namespace ElvaVan.Tests
{
    public class ThemeVinTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "h7a_theme_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // Cleanup errors are swallowed so a locked or already removed folder cannot fail a
            // test.
            try { Directory.Delete(_dir, true); } catch { }
        }

        private string TempFile(string name, params string[] lines)
        {
            // The folder and file are created only when lines are given, so a call without lines
            // yields a path that does not exist yet.
            string path = Path.Combine(_dir, name, "settings.ini");
            if (lines.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines);
            }
            return path;
        }

        [Fact]
        public void ToggleWritesAuthoritativeCopyAndStripsTheOthers()
        {
            // The lowercase, space-padded "darkmode = 0" must be recognised as the same key and
            // replaced, leaving a single "DarkMode=1".
            string primary = TempFile("global", "LastBrand=mercedes", "darkmode = 0");
            string brand = TempFile("brand", "Language=English", "DarkMode=1", "DarkModeX=1");
            string absent = TempFile("absent");

            MainForm.WriteDarkModeToFile(primary, "1");
            foreach (string p in new[] { brand, absent }) MainForm.StripDarkModeFromFile(p);

            Assert.Equal(new[] { "LastBrand=mercedes", "DarkMode=1" }, File.ReadAllLines(primary));
            // Only the exact DarkMode key is removed; "DarkModeX" has a different name and stays.
            Assert.Equal(new[] { "Language=English", "DarkModeX=1" }, File.ReadAllLines(brand));
            Assert.False(File.Exists(absent));
            // The first byte is checked to be something other than 0xEF, the first byte of a UTF-8
            // byte order mark.
            Assert.NotEqual(0xEF, File.ReadAllBytes(primary)[0]);
        }

        [Fact]
        public void WriteCreatesFolderAndBlankValueOnlyRemovesTheKey()
        {
            string fresh = TempFile("new");
            // A blank value only removes the key, so for a file that does not exist nothing is
            // created.
            MainForm.WriteDarkModeToFile(fresh, "");
            Assert.False(File.Exists(fresh));
            // The value is trimmed to "0", and the missing "new" folder is created for it.
            MainForm.WriteDarkModeToFile(fresh, " 0 ");
            Assert.Equal(new[] { "DarkMode=0" }, File.ReadAllLines(fresh));

            string kept = TempFile("kept", "Language=Dansk", "DarkMode=1");
            MainForm.WriteDarkModeToFile(kept, null);
            Assert.Equal(new[] { "Language=Dansk" }, File.ReadAllLines(kept));
        }

        [Fact]
        public void StripRewritesOnlyWhenTheKeyIsPresentAndNeverThrows()
        {
            string path = TempFile("untouched", "x");
            // The file starts with a UTF-8 BOM and has no DarkMode key, so stripping must leave
            // every byte unchanged.
            byte[] withBom = new byte[] { 0xEF, 0xBB, 0xBF }.Concat(System.Text.Encoding.UTF8.GetBytes("Language=English\r\n")).ToArray();
            File.WriteAllBytes(path, withBom);
            MainForm.StripDarkModeFromFile(path);
            Assert.Equal(withBom, File.ReadAllBytes(path));

            // Null, a path inside a missing folder, and a folder path are each expected to return
            // without throwing.
            MainForm.StripDarkModeFromFile(null);
            MainForm.StripDarkModeFromFile(Path.Combine(_dir, "missing", "settings.ini"));
            MainForm.StripDarkModeFromFile(_dir);
        }

        [Fact]
        public void AuthoritativePathIsTheNormalisedGlobalFile()
        {
            string path = MainForm.DarkModeAuthoritativeSettingsPath();
            Assert.Equal(Path.GetFullPath(BrandContext.GlobalSettingsPath), path);
            // Running GetFullPath again must give the same string, showing the returned path is
            // already fully normalised.
            Assert.Equal(Path.GetFullPath(path), path);
        }

        private static List<VehicleItem> ShippedVehicles(out string dataDir)
        {
            // This reads the real catalog from the Mercedes data root, so these tests depend on
            // the shipped data files being present.
            dataDir = BrandContext.GetBrandDataRoot("mercedes");
            string json = File.ReadAllText(Path.Combine(dataDir, "vehicles.json"));
            return new JavaScriptSerializer().Deserialize<VehicleCatalog>(json).vehicles;
        }

        [Fact]
        public void VinOfTheShippedModelSelectsIt()
        {
            string dataDir;
            List<VehicleItem> vehicles = ShippedVehicles(out dataDir);
            // The detect placeholder goes in at index 0, the way a model list would begin with it,
            // and matching must still find a real model.
            vehicles.Insert(0, JalvalixVinDetect.CreateDetectOption());

            Assert.True(JalvalixVinDetect.BrandSupportsVinDetect("mercedes", dataDir));
            Assert.True(JalvalixVinDetect.IsDetectOption(vehicles[0]));
            // The VIN is given in lowercase, yet it must select the W202 model.
            JalvalixVinMatchResult r = JalvalixVinDetect.MatchVehicle("mercedes", dataDir, vehicles, "wdb2020181f123456");

            Assert.True(r.Success);
            Assert.Equal("w202", r.MatchedModelId);
            Assert.Equal("C-Class W202", r.MatchedModelName);
        }

        [Fact]
        public void UnknownVinIsRefusedWithAMessage()
        {
            string dataDir;
            // No data folder is passed here, and the catalog has no model for this VIN, so the
            // result must fail with an empty model id and repeat the VIN in its message.
            JalvalixVinMatchResult r = JalvalixVinDetect.MatchVehicle("mercedes", null, ShippedVehicles(out dataDir), "WDD2050421F123456");

            Assert.False(r.Success);
            Assert.True(string.IsNullOrEmpty(r.MatchedModelId));
            Assert.Contains("WDD2050421F123456", r.Message);
        }

        [Fact]
        public void ImplausibleVinsAreRejected()
        {
            // Sixteen and eighteen characters fail the 17-character length, and the letter O is
            // not a valid VIN character; the padded 17-character VIN on the later line passes
            // after trimming.
            Assert.False(JalvalixVinDetect.IsPlausibleVin("WDB2020181F12345"));
            Assert.False(JalvalixVinDetect.IsPlausibleVin("WDB2020181F1234567"));
            Assert.False(JalvalixVinDetect.IsPlausibleVin("WDB2020181O123456"));
            Assert.False(JalvalixVinDetect.IsPlausibleVin(null));
            Assert.True(JalvalixVinDetect.IsPlausibleVin(" WDB2020181F123456 "));
            Assert.False(JalvalixVinDetect.MatchVehicle("mercedes", null, new List<VehicleItem>(), "WDB202").Success);
        }

        [Fact]
        public void LongestPrefixWinsAndOtherBrandsAreSkipped()
        {
            // Builds a vehicle whose one ECU lists an empty prefix plus the given prefix.
            Func<string, string, string, VehicleItem> make = (id, brand, prefix) => new VehicleItem
            {
                id = id, name = id, brandKey = brand,
                ecus = new List<EcuCatalogItem> { new EcuCatalogItem { id = "1", vinPrefixes = new List<string> { "", prefix } } }
            };
            var vehicles = new List<VehicleItem> { make("generic", "mercedes", "WDB"), make("other", "ferrari", "WDB2020"), make("w202", "mercedes", "WDB202") };

            // For "WDB2020…", both "WDB" and "WDB202" match among the Mercedes vehicles, and the
            // longer "WDB202" wins; the longer "WDB2020" belongs to another brand and is ignored.
            Assert.Equal("w202", JalvalixVinDetect.MatchVehicle("mercedes", null, vehicles, "WDB2020181F123456").MatchedModelId);
            // "WDB124…" matches only "WDB", so the generic vehicle is chosen.
            Assert.Equal("generic", JalvalixVinDetect.MatchVehicle("mercedes", null, vehicles, "WDB1240181F123456").MatchedModelId);
        }
    }
}
