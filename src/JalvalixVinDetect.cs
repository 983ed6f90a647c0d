/*
 * "Detect (VIN)" in the model list: the placeholder entry, the VIN format check, and the match of
 * a VIN to a catalogue model by the ECUs' own vinPrefix / vinPrefixes (longest prefix wins).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using ElvaVan.Forms;

namespace ElvaVan
{
    internal static class JalvalixVinDetect
    {
        private const string DetectOptionId = "__VIN_DETECT__";

        /// <summary>True when the brand's vehicles.json carries VIN prefixes to match against.</summary>
        public static bool BrandSupportsVinDetect(string brandKey, string dataDir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dataDir)) return false;
                string path = Path.Combine(dataDir, "vehicles.json");
                return File.Exists(path) && File.ReadAllText(path).IndexOf("\"vinPrefix", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        public static VehicleItem CreateDetectOption()
        {
            return new VehicleItem { id = DetectOptionId, name = "Detect (VIN)", ecus = new List<EcuCatalogItem>() };
        }

        public static bool IsDetectOption(VehicleItem v)
        {
            return v != null && string.Equals(v.id, DetectOptionId, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Exactly 17 characters of A-H, J-N, P, R-Z and 0-9 (case and outer spaces ignored).</summary>
        public static bool IsPlausibleVin(string vin)
        {
            return !string.IsNullOrWhiteSpace(vin) && Regex.IsMatch(vin.Trim().ToUpperInvariant(), "^[A-HJ-NPR-Z0-9]{17}$");
        }

        /// <summary>
        /// The model with the longest ECU VIN prefix that starts the VIN; the first such model wins a
        /// tie. Vehicles of another brand (when both keys are set) and the detect entry are skipped.
        /// </summary>
        public static JalvalixVinMatchResult MatchVehicle(string brandKey, string dataDir, List<VehicleItem> vehicles, string vin)
        {
            string v = (vin ?? string.Empty).Trim().ToUpperInvariant();
            if (!IsPlausibleVin(v))
                return new JalvalixVinMatchResult { Message = "Invalid VIN: " + v };

            VehicleItem best = null;
            string bestPrefix = string.Empty;
            foreach (VehicleItem vehicle in vehicles ?? new List<VehicleItem>())
            {
                if (vehicle == null || vehicle.ecus == null || IsDetectOption(vehicle)) continue;
                if (!string.IsNullOrWhiteSpace(brandKey) && !string.IsNullOrWhiteSpace(vehicle.brandKey) &&
                    !string.Equals(brandKey.Trim(), vehicle.brandKey.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                foreach (EcuCatalogItem ecu in vehicle.ecus)
                {
                    if (ecu == null) continue;
                    List<string> prefixes = new List<string>();
                    if (ecu.vinPrefix != null) prefixes.Add(ecu.vinPrefix);
                    if (ecu.vinPrefixes != null) prefixes.AddRange(ecu.vinPrefixes);
                    foreach (string raw in prefixes)
                    {
                        string p = (raw ?? string.Empty).Trim().ToUpperInvariant();
                        if (p.Length == 0 || p.Length <= bestPrefix.Length || !v.StartsWith(p, StringComparison.Ordinal)) continue;
                        best = vehicle;
                        bestPrefix = p;
                    }
                }
            }

            if (best == null)
                return new JalvalixVinMatchResult { Message = "No model matched VIN " + v + "." };
            return new JalvalixVinMatchResult
            {
                Success = true,
                MatchedModelId = best.id,
                MatchedModelName = best.name,
                Message = "VIN " + v + " matched " + best.name + " (prefix " + bestPrefix + ")."
            };
        }
    }
}

namespace ElvaVan.Forms
{
    public sealed class JalvalixVinMatchResult
    {
        public bool Success { get; set; }
        public string MatchedModelId { get; set; }
        public string MatchedModelName { get; set; }
        public string Message { get; set; }
    }
}
