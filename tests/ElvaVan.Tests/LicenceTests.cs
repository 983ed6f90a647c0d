/*
 * Verifies that LicenseManager refuses each licence it cannot accept, and that all feature, model
 * and brand checks stay off when no valid licence is present. WriteLicenceFile builds a file from
 * a Base64 JSON payload plus an optional signature. Check runs CheckLicenseFile, deletes the file
 * and asserts the refusal before each test compares the message. The hardware ID is checked for
 * shape and stability, and the all-brands aggregate for its empty state. The workshop pass test
 * drives private MainForm methods through reflection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Xunit;

namespace ElvaVan.Tests
{
    public class LicenceTests
    {
        // A licence file whose payload claims PRO for this PC and brand; its signature is never valid.
        private static string WriteLicenceFile(string hwid, string brand, string signature)
        {
            // The payload grants full features and the shipped W202 model, so each test varies
            // only the field it checks.
            var payload = new Dictionary<string, object>
            {
                { "customer", "Test Shop" }, { "licenseId", "T-1" }, { "hwid", hwid }, { "brand", brand },
                { "features", new[] { "ProFullAccess", "AddOnHelp", "ProCoding" } }, { "models", new[] { "C-Class W202" } }
            };
            JavaScriptSerializer json = new JavaScriptSerializer();
            // The payload is stored as Base64 of its UTF-8 JSON text, and the signature key is
            // written only when a value is given, which produces the missing-signature case.
            var file = new Dictionary<string, object> { { "payload", Convert.ToBase64String(Encoding.UTF8.GetBytes(json.Serialize(payload))) } };
            if (signature != null) file["signature"] = signature;
            string path = Path.Combine(Path.GetTempPath(), "lic-" + Guid.NewGuid().ToString("N") + ".lic");
            File.WriteAllText(path, json.Serialize(file));
            return path;
        }

        private static LicenseCheckResult Check(string path, string brand = "mercedes")
        {
            LicenseData data;
            LicenseCheckResult result = LicenseManager.CheckLicenseFile(path, brand, out data);
            // The file is removed before asserting so a failing test leaves no licence file in the
            // temp folder.
            if (File.Exists(path)) File.Delete(path);
            // A refusal must both report Ok false and leave the out data null.
            Assert.False(result.Ok);
            Assert.Null(data);
            return result;
        }

        [Fact]
        public void StartupCheckWithoutLicenceLeavesEveryFeatureOff()
        {
            // Relies on the test machine having no installed licence, and the message must still
            // give the user a non-empty reason.
            LicenseCheckResult result = LicenseManager.CheckAll();
            Assert.False(result.Ok);
            Assert.False(string.IsNullOrWhiteSpace(result.Message));
            Assert.Null(LicenseManager.CurrentLicense);
            Assert.False(LicenseManager.HasProFullAccess());
            Assert.False(LicenseManager.HasAddOnActuators() || LicenseManager.HasAddOnCycles() || LicenseManager.HasAddOnHelp());
            Assert.False(LicenseManager.HasFeature("ProgrammingCodingPro"));
            Assert.False(LicenseManager.HasVehicleAccess(new VehicleItem { id = "w202", name = "C-Class W202" }));
            Assert.False(LicenseManager.HasModelAccess("C-Class W202"));
            Assert.Empty(LicenseManager.LicensedModelFeatures());
        }

        [Fact]
        public void MissingFileIsRefused()
        {
            Assert.StartsWith("No license file found", Check(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lic")).Message);
        }

        [Fact]
        public void MalformedFileIsRefused()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".lic");
            File.WriteAllText(path, "{ not json");
            Assert.Equal("Invalid license file", Check(path).Message);
        }

        [Fact]
        public void MissingSignatureIsRefused()
        {
            Assert.Equal("License signature missing", Check(WriteLicenceFile(LicenseManager.CurrentHwid(), "mercedes", null)).Message);
        }

        [Fact]
        public void BadSignatureIsRefused()
        {
            // 256 zero bytes in Base64 and the non-Base64 text "%%%" must both end in a
            // not-verified message.
            string path = WriteLicenceFile(LicenseManager.CurrentHwid(), "mercedes", Convert.ToBase64String(new byte[256]));
            Assert.Contains("not verified", Check(path).Message);
            Assert.Contains("not verified", Check(WriteLicenceFile(LicenseManager.CurrentHwid(), "mercedes", "%%%")).Message);
        }

        [Fact]
        public void OtherPcIsRefused()
        {
            // The payload names a different hardware ID, and the refusal must name the HWID
            // mismatch.
            Assert.Contains("HWID mismatch", Check(WriteLicenceFile("0000-0000-0000-0000", "mercedes", "AAAA")).Message);
        }

        [Fact]
        public void OtherBrandIsRefused()
        {
            // The payload is for the ferrari brand while the check asks for mercedes.
            Assert.Contains("another brand", Check(WriteLicenceFile(LicenseManager.CurrentHwid(), "ferrari", "AAAA")).Message);
        }

        [Fact]
        public void HwidIsStablePrintableAndNotTheSharedDemoValue()
        {
            string hwid = LicenseManager.CurrentHwid();
            Assert.Equal(hwid, LicenseManager.CurrentHwid());
            // Four groups of four upper-case hex digits joined by hyphens, such as
            // 1A2B-3C4D-5E6F-7A8B, and two calls must agree.
            Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$"), hwid);
            Assert.NotEqual("DEMO-HWID-NOT-USED", hwid);
        }

        [Fact]
        public void AllBrandAggregateWithoutLicencesShowsNoBrand()
        {
            // With no licences for any brand, the aggregate fails but still publishes a status
            // list, and every status in it must be refused.
            LicenseCheckResult result = LicenseManager.CheckAllBrandsAggregate();
            Assert.False(result.Ok);
            Assert.NotNull(LicenseManager.LastAllModeStatuses);
            Assert.All(LicenseManager.LastAllModeStatuses, s => Assert.False(s.Ok));
            Assert.False(LicenseManager.AllModeAggregateProFullAccess);
            Assert.Null(LicenseManager.AllModeProLicenseForBrand("mercedes"));
        }

        [Fact]
        public void WorkshopPassRefusesWrongAndReusedResponses()
        {
            using (MainForm form = new MainForm())
            {
                Func<string, object[], object> call = (name, args) =>
                    typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);

                Assert.False((bool)call("HasHelpAccess", new object[0]));
                // An unknown response is refused. After the challenge is marked used, the same
                // pair and an empty response are refused too, so a reused challenge cannot pass.
                Assert.False((bool)call("VerifyRestrictedWorkshopResponse", new object[] { "RW-1234-5678-9ABC", "ABCDEF-123456", null }));
                call("MarkRestrictedWorkshopChallengeUsed", new object[] { "RW-1234-5678-9ABC" });
                Assert.False((bool)call("VerifyRestrictedWorkshopResponse", new object[] { "RW-1234-5678-9ABC", "ABCDEF-123456", null }));
                Assert.False((bool)call("VerifyRestrictedWorkshopResponse", new object[] { "RW-1234-5678-9ABC", string.Empty, null }));
            }
        }
    }
}
