/*
 * Per-brand licence, bound to this PC. The licence file is <brand settings folder>/license.lic, a
 * JSON object {"payload": base64 of the licence JSON, "signature": base64 RSA signature (PKCS#1,
 * SHA-256) over the payload bytes}. Only the owner's public key may verify it. This source holds
 * no such key, so every licence file is refused and the program runs unlicensed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    /// <summary>
    /// Outcome of one licence check; Message starts as an empty string, and Fail turns a null
    /// message into an empty one.
    /// </summary>
    public sealed class LicenseCheckResult
    {
        public bool Ok { get; set; }
        public string Message { get; set; } = string.Empty;

        internal static LicenseCheckResult Fail(string message)
        {
            return new LicenseCheckResult { Ok = false, Message = message ?? string.Empty };
        }
    }

    /// <summary>The licence payload, read with JavaScriptSerializer.</summary>
    public sealed class LicenseData
    {
        /// <summary>
        /// Read from the decoded payload; hwid and brand are compared trimmed and without case, and
        /// a null features or models array is treated as granting nothing.
        /// </summary>
        public string customer { get; set; }
        public string licenseId { get; set; }
        public string hwid { get; set; }
        public string brand { get; set; }
        public string[] features { get; set; }
        public string[] models { get; set; }
    }

    /// <summary>
    /// The signature is checked over the bytes decoded from payload, not over the base64 text
    /// itself.
    /// </summary>
    internal sealed class LicenseFileDto
    {
        public string payload { get; set; }
        public string signature { get; set; }
    }

    public static class LicenseManager
    {
        // The owner's RSA public key (XML form). Not in this source: no licence can be verified.
        private const string OwnerPublicKeyXml = "";
        public const string LicenseFileName = "license.lic";

        /// <summary>
        /// One entry per brand profile from the latest CheckAllBrandsAggregate run, in
        /// BrandContext.AllProfiles order.
        /// </summary>
        public sealed class AllModeBrandLicenseStatus
        {
            public string BrandKey { get; set; }
            public bool Ok { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Guards AllModeLicenses and the cached _hwid; CurrentLicense, LastAllModeStatuses and the
        /// aggregate flag are assigned without it.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Holds only the brands whose check passed in the latest aggregate run, keyed by brand key
        /// without case.
        /// </summary>
        private static readonly Dictionary<string, LicenseData> AllModeLicenses = new Dictionary<string, LicenseData>(StringComparer.OrdinalIgnoreCase);
        private static string _hwid;

        /// <summary>The verified licence of the current brand; null when none is valid.</summary>
        public static LicenseData CurrentLicense { get; private set; }

        /// <summary>Null until the first aggregate check.</summary>
        public static List<AllModeBrandLicenseStatus> LastAllModeStatuses { get; private set; }

        /// <summary>
        /// True only when there is at least one profile and every profile passed and grants
        /// ProFullAccess.
        /// </summary>
        public static bool AllModeAggregateProFullAccess { get; private set; }

        /// <summary>
        /// An unknown brand key falls back to the current brand's profile; the file sits in that
        /// profile's SettingsFolderName under the parent of BrandSettingsDir(). If neither lookup
        /// gives a profile, reading SettingsFolderName throws, which both callers catch.
        /// </summary>
        public static string LicenseFilePath(string brandKey)
        {
            BrandProfile profile = BrandContext.FindByKey(brandKey) ?? BrandContext.Current;
            string appDir = Path.GetDirectoryName(BrandContext.BrandSettingsDir());
            return Path.Combine(appDir, profile.SettingsFolderName, LicenseFileName);
        }

        /// <summary>
        /// Checks only the current brand and replaces CurrentLicense, so every HasFeature,
        /// HasVehicleAccess and HasModelAccess call reads the result of the latest call here; an
        /// exception clears it.
        /// </summary>
        public static LicenseCheckResult CheckAll()
        {
            try
            {
                string brandKey = BrandContext.Current.Key;
                LicenseData data;
                LicenseCheckResult result = CheckLicenseFile(LicenseFilePath(brandKey), brandKey, out data);
                CurrentLicense = result.Ok ? data : null;
                return result;
            }
            catch (Exception ex)
            {
                CurrentLicense = null;
                return LicenseCheckResult.Fail("License check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Leaves CurrentLicense alone; it only rebuilds the per-brand map, the status list and the
        /// aggregate flag.
        /// </summary>
        public static LicenseCheckResult CheckAllBrandsAggregate()
        {
            List<AllModeBrandLicenseStatus> statuses = new List<AllModeBrandLicenseStatus>();
            List<string> okBrands = new List<string>();
            bool allPro = true;
            // Cleared up front, so a brand that passed in an earlier run but fails now is no
            // longer found by AllModeProLicenseForBrand.
            lock (Sync) AllModeLicenses.Clear();
            foreach (BrandProfile profile in BrandContext.AllProfiles)
            {
                LicenseData data = null;
                LicenseCheckResult result;
                try { result = CheckLicenseFile(LicenseFilePath(profile.Key), profile.Key, out data); }
                catch (Exception ex) { result = LicenseCheckResult.Fail(ex.Message); }
                statuses.Add(new AllModeBrandLicenseStatus { BrandKey = profile.Key, Ok = result.Ok, Message = result.Message });
                if (result.Ok)
                {
                    okBrands.Add(profile.DisplayName);
                    lock (Sync) AllModeLicenses[profile.Key] = data;
                }
                // One failing or non-PRO brand turns the flag off. Example: three brands, two
                // passing with ProFullAccess and one failing, give a false flag but an Ok result
                // listing the two passing brands.
                if (!result.Ok || !HasFeature(data, "ProFullAccess")) allPro = false;
            }
            AllModeAggregateProFullAccess = allPro && statuses.Count > 0;
            LastAllModeStatuses = statuses;
            if (okBrands.Count == 0)
                return LicenseCheckResult.Fail("No valid brand license (0 of " + statuses.Count + " brands)");
            return new LicenseCheckResult { Ok = true, Message = "Licensed brands: " + string.Join(", ", okBrands.ToArray()) };
        }

        /// <summary>The verified licence of that brand when it grants PRO Full Access, else null.</summary>
        public static LicenseData AllModeProLicenseForBrand(string brandKey)
        {
            LicenseData data;
            lock (Sync)
            {
                // The key is trimmed before lookup; the map's comparer already ignores case.
                if (string.IsNullOrWhiteSpace(brandKey) || !AllModeLicenses.TryGetValue(brandKey.Trim(), out data)) return null;
            }
            return HasFeature(data, "ProFullAccess") ? data : null;
        }

        /// <summary>
        /// These read CurrentLicense from CheckAll, not the aggregate map.
        /// </summary>
        public static bool HasProFullAccess() { return HasFeature("ProFullAccess"); }
        public static bool HasAddOnActuators() { return HasFeature("AddOnActuators"); }
        public static bool HasAddOnCycles() { return HasFeature("AddOnCycles"); }
        public static bool HasAddOnHelp() { return HasFeature("AddOnHelp"); }

        public static bool HasFeature(string name)
        {
            return HasFeature(CurrentLicense, name);
        }

        // Feature names compare without case, spaces or punctuation ("PRO Full Access" = "ProFullAccess").
        private static bool HasFeature(LicenseData data, string name)
        {
            if (data == null || data.features == null) return false;
            // A name with no letters or digits reduces to an empty key and is never granted.
            string key = FeatureKey(name);
            if (key.Length == 0) return false;
            return data.features.Any(f => FeatureKey(f) == key);
        }

        private static string FeatureKey(string value)
        {
            // Keeps only letters and digits, then lowers case. Example: "Add-On Help" becomes
            // "addonhelp", equal to the key of "AddOnHelp".
            return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        }

        /// <summary>
        /// Order matters: a brand mismatch refuses first, ProFullAccess then grants everything, the
        /// ALL OBD2 scan entry is refused without it even under AddOnModels, and only then do
        /// AddOnModels or a listed name or id grant access. A vehicle with a blank brandKey skips
        /// the brand test.
        /// </summary>
        public static bool HasVehicleAccess(VehicleItem vehicle)
        {
            LicenseData data = CurrentLicense;
            if (vehicle == null || data == null) return false;
            if (!string.IsNullOrWhiteSpace(vehicle.brandKey) && !string.Equals(vehicle.brandKey.Trim(), data.brand ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                return false;
            if (HasProFullAccess()) return true;
            if (string.Equals(vehicle.id, "__ALL_OBD2_SCAN__", StringComparison.Ordinal)) return false;
            if (HasFeature("AddOnModels")) return true;
            return IsModelListed(data, vehicle.name) || IsModelListed(data, vehicle.id);
        }

        /// <summary>
        /// Unlike HasVehicleAccess, there is no brand test and no special case for the scan entry.
        /// </summary>
        public static bool HasModelAccess(string modelName)
        {
            LicenseData data = CurrentLicense;
            if (data == null || string.IsNullOrWhiteSpace(modelName)) return false;
            if (HasProFullAccess() || HasFeature("AddOnModels")) return true;
            return IsModelListed(data, modelName);
        }

        private static bool IsModelListed(LicenseData data, string model)
        {
            if (data == null || data.models == null || string.IsNullOrWhiteSpace(model)) return false;
            // Whole-entry match after trimming both sides, ignoring case; no partial or prefix
            // match.
            return data.models.Any(m => string.Equals((m ?? string.Empty).Trim(), model.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A new array of the non-blank model entries; empty when no licence is loaded or it lists
        /// no models.
        /// </summary>
        public static string[] LicensedModelFeatures()
        {
            LicenseData data = CurrentLicense;
            if (data == null || data.models == null) return new string[0];
            return data.models.Where(m => !string.IsNullOrWhiteSpace(m)).ToArray();
        }

        /// <summary>
        /// Reads and verifies one licence file for one brand. Every check must pass; the signature
        /// check comes last and refuses every file while no owner public key is present.
        /// </summary>
        internal static LicenseCheckResult CheckLicenseFile(string path, string brandKey, out LicenseData data)
        {
            // data is only assigned after every check passes, so callers receive null on each
            // failure path.
            data = null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                return LicenseCheckResult.Fail("No license file found: " + (path ?? string.Empty));
            string text;
            try { text = File.ReadAllText(path, Encoding.UTF8); }
            catch (Exception ex) { return LicenseCheckResult.Fail("License file could not be read: " + ex.Message); }

            LicenseFileDto file;
            byte[] payloadBytes;
            LicenseData payload;
            try
            {
                JavaScriptSerializer json = new JavaScriptSerializer();
                file = json.Deserialize<LicenseFileDto>(text);
                if (file == null || string.IsNullOrWhiteSpace(file.payload)) return LicenseCheckResult.Fail("Invalid license file");
                // Invalid base64 or JSON throws here and ends in the catch below as "Invalid
                // license file".
                payloadBytes = Convert.FromBase64String(file.payload.Trim());
                payload = json.Deserialize<LicenseData>(Encoding.UTF8.GetString(payloadBytes));
                if (payload == null) return LicenseCheckResult.Fail("Invalid license file");
            }
            catch
            {
                return LicenseCheckResult.Fail("Invalid license file");
            }

            // HWID, brand and signature checks run in this order, so the first failing one decides
            // the message.
            if (!string.Equals((payload.hwid ?? string.Empty).Trim(), CurrentHwid(), StringComparison.OrdinalIgnoreCase))
                return LicenseCheckResult.Fail("License is for another PC (HWID mismatch)");
            // A blank brandKey fails every file, whatever brand the payload names.
            if (string.IsNullOrWhiteSpace(brandKey) || !string.Equals((payload.brand ?? string.Empty).Trim(), brandKey.Trim(), StringComparison.OrdinalIgnoreCase))
                return LicenseCheckResult.Fail("License is for another brand");
            if (string.IsNullOrWhiteSpace(file.signature))
                return LicenseCheckResult.Fail("License signature missing");
            // The failure message depends on whether any public key text is present, so a missing
            // key reads differently from a bad signature.
            if (!VerifySignature(payloadBytes, file.signature))
                return LicenseCheckResult.Fail(string.IsNullOrWhiteSpace(OwnerPublicKeyXml)
                    ? "License not verified: no owner public key in this build"
                    : "Invalid license signature");

            data = payload;
            return new LicenseCheckResult { Ok = true, Message = "Valid license for " + (payload.customer ?? string.Empty) + " (" + (payload.licenseId ?? string.Empty) + ")" };
        }

        /// <summary>
        /// Returns false without key text; otherwise decodes the signature, imports the XML public
        /// key and verifies PKCS#1 SHA-256 over the payload bytes. Bad base64, a bad key or any
        /// other exception also gives false.
        /// </summary>
        private static bool VerifySignature(byte[] payload, string signatureBase64)
        {
            if (string.IsNullOrWhiteSpace(OwnerPublicKeyXml)) return false;
            try
            {
                byte[] signature = Convert.FromBase64String(signatureBase64.Trim());
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    // Keeps the imported key out of the machine's persistent key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(OwnerPublicKeyXml);
                    return rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Hardware ID of this PC: SHA-256 of the machine id (Windows MachineGuid, Linux
        /// machine-id) and the machine name, or of the sorted MAC addresses when no machine id is
        /// readable, as XXXX-XXXX-XXXX-XXXX. Computed once per run; never throws.
        /// </summary>
        public static string CurrentHwid()
        {
            // The lock makes concurrent first calls compute the value once; later calls return the
            // cached string for the rest of the run.
            lock (Sync)
            {
                if (_hwid == null) _hwid = ComputeHwid();
                return _hwid;
            }
        }

        private static string ComputeHwid()
        {
            try
            {
                string machineId = ReadMachineId();
                string name = string.Empty;
                try { name = Environment.MachineName ?? string.Empty; } catch { }
                string macs = string.Empty;
                // MACs are read only when no machine id was found, so with a machine id, adding or
                // removing network adapters does not change the HWID.
                if (machineId.Length == 0)
                {
                    try
                    {
                        // Loopback and addresses made only of zeros are dropped, and the rest are
                        // sorted ordinally so adapter enumeration order cannot change the hash.
                        macs = string.Join(",", NetworkInterface.GetAllNetworkInterfaces()
                            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                            .Select(n => n.GetPhysicalAddress().ToString())
                            .Where(m => !string.IsNullOrWhiteSpace(m) && m.Trim('0').Length > 0)
                            .OrderBy(m => m, StringComparer.Ordinal)
                            .ToArray());
                    }
                    catch { }
                }
                // Example: machine id "abc" and name "PC1" give "id=abc|name=PC1|mac=" as the
                // hashed text.
                string source = "id=" + machineId + "|name=" + name + "|mac=" + macs;
                // Nothing readable: a per-run value that matches no licence.
                if (machineId.Length == 0 && name.Length == 0 && macs.Length == 0) source += "|" + Guid.NewGuid().ToString("N");
                using (SHA256 sha = SHA256.Create())
                {
                    // BitConverter gives upper-case hex; only the first 16 hex characters of the
                    // hash are used, grouped as four blocks of four.
                    string hex = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source))).Replace("-", string.Empty);
                    return hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4);
                }
            }
            catch
            {
                // This value is random, but CurrentHwid caches it, so it stays the same for the
                // rest of the run.
                return "UNKNOWN-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            }
        }

        private static string ReadMachineId()
        {
            try
            {
                // Any failure here, such as a missing key or registry access error, falls through
                // to the machine-id files.
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    string guid = key == null ? null : Convert.ToString(key.GetValue("MachineGuid"));
                    if (!string.IsNullOrWhiteSpace(guid)) return guid.Trim();
                }
            }
            catch { }
            // The first existing, non-empty file wins; an empty string means none was readable.
            foreach (string path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
            {
                try
                {
                    if (File.Exists(path))
                    {
                        string id = File.ReadAllText(path).Trim();
                        if (id.Length > 0) return id;
                    }
                }
                catch { }
            }
            return string.Empty;
        }
    }
}
