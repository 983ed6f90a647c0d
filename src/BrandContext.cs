/*
 * Brand profiles and the active brand. This build is fixed to the Mercedes brand: Current is that
 * profile from the start. Data lives in the Data folder beside the exe; settings are key=value
 * files under the machine-wide application data folder (see DarkModeSettingsPaths).
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ElvaVan
{
    /// <summary>
    /// Holds the per-brand names that settings folders, session-log subfolders, report file names
    /// and backend-forward lookups are built from. The three restricted members are read-only and
    /// return the value drawn once per process, so they are equal to each other within a run and
    /// differ from one run to the next.
    /// </summary>
    public sealed class BrandProfile
    {
        // Owner values of the workshop pass and VIP.SDx checks are not in this source. A value
        // drawn at random for each run keeps both checks refusing every response.
        private static readonly string OwnerValueNotInSource = Guid.NewGuid().ToString("N");

        public string Key { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string SettingsFolderName { get; set; } = string.Empty;
        public string SessionLogSubfolder { get; set; } = string.Empty;
        public string ReportFilePrefix { get; set; } = string.Empty;
        public string BackendForwardBrandName { get; set; } = string.Empty;
        public string DefaultModelFallbackName { get; set; } = string.Empty;
        public string DevModeEnvironmentVariable { get; set; } = string.Empty;
        public string VipOwnerOnlySuffix { get { return OwnerValueNotInSource; } }
        public string RestrictedWorkshopPayloadPrefix { get { return OwnerValueNotInSource; } }
        public string RestrictedWorkshopOwnerSuffix { get { return OwnerValueNotInSource; } }

        /// <summary>
        /// Every folder-like name comes from the single folder argument. For example,
        /// Create("ferrari", "Ferrari", "Ferrari") gives ReportFilePrefix "SelsaNex_Ferrari" and
        /// uses "Ferrari" for the settings folder, log subfolder, backend-forward name and model
        /// fallback. The dev-mode variable name is the same for every brand.
        /// </summary>
        internal static BrandProfile Create(string key, string displayName, string folder)
        {
            return new BrandProfile
            {
                Key = key,
                DisplayName = displayName,
                SettingsFolderName = folder,
                SessionLogSubfolder = folder,
                ReportFilePrefix = "SelsaNex_" + folder,
                BackendForwardBrandName = folder,
                DefaultModelFallbackName = folder,
                DevModeEnvironmentVariable = "SELSANEX_DEVMODE"
            };
        }
    }

    public static class BrandContext
    {
        private const string AppFolder = "SelsaNex";
        /// <summary>
        /// Order matters because Profiles[0] (Mercedes) is the initial Current. Key lookups match
        /// the first Create argument and display-name lookups match the second.
        /// </summary>
        private static readonly List<BrandProfile> Profiles = new List<BrandProfile>
        {
            BrandProfile.Create("mercedes", "Mercedes-Benz", "Mercedes"),
            BrandProfile.Create("ferrari", "Ferrari", "Ferrari"),
            BrandProfile.Create("maserati", "Maserati", "Maserati"),
            BrandProfile.Create("lamborghini", "Lamborghini", "Lamborghini"),
            BrandProfile.Create("astonmartin", "Aston Martin", "AstonMartin")
        };
        /// <summary>
        /// Kept out of Profiles, so FindByKey("all") returns null and AllProfiles never lists it.
        /// It becomes Current only through SetBrand with "ALL".
        /// </summary>
        private static readonly BrandProfile AllProfile = BrandProfile.Create("all", "ALL", "MultiBrand");

        /// <summary>
        /// Process-wide static state with no locking. Only SetBrand and SetRuntimeBrandForAllMode
        /// change it, and every path and prefix member reads it at call time.
        /// </summary>
        public static BrandProfile Current { get; private set; } = Profiles[0];
        public static IReadOnlyList<BrandProfile> AllProfiles { get { return Profiles; } }
        public static bool AllBrandsSelected { get; private set; }
        /// <summary>
        /// Set true only when SetRuntimeBrandForAllMode finds a profile, and cleared by any
        /// SetBrand call that changes state.
        /// </summary>
        private static bool _runtimeBrandSet;
        /// <summary>
        /// True when ALL was chosen and no concrete brand has been set since. Once a runtime brand
        /// is set it is false, while AllBrandsSelected stays true.
        /// </summary>
        public static bool AllModeWithoutRuntimeBrand { get { return AllBrandsSelected && !_runtimeBrandSet; } }

        public static string ProductTitle { get { return "Mercedes SDx J2534"; } }
        public static string ProFullAccessLabel { get { return "PRO Full Access"; } }
        /// <summary>
        /// Recomputed on each access, so it follows brand changes. In ALL mode with no runtime
        /// brand it gives "SelsaNex_MultiBrand_UpgradeRequest_".
        /// </summary>
        public static string UpgradeRequestPrefix { get { return Current.ReportFilePrefix + "_UpgradeRequest_"; } }
        public static string CustomerReportPrefix { get { return Current.ReportFilePrefix + "_CustomerReport_"; } }
        public static string DeveloperReportPrefix { get { return Current.ReportFilePrefix + "_DeveloperReport_"; } }

        public static BrandProfile FindByKey(string key)
        {
            // Null becomes empty, the key is trimmed and case is ignored. An unknown key returns
            // null, so callers must check.
            return Profiles.FirstOrDefault(p => string.Equals(p.Key, (key ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
        }

        public static BrandProfile FindByDisplayName(string displayName)
        {
            string text = (displayName ?? string.Empty).Trim();
            // Accepts either the display name or the key. "aston martin" matches by display name
            // and "AstonMartin" matches the key "astonmartin".
            return Profiles.FirstOrDefault(p => string.Equals(p.DisplayName, text, StringComparison.OrdinalIgnoreCase)
                || string.Equals(p.Key, text, StringComparison.OrdinalIgnoreCase));
        }

        public static bool IsAllBrandDisplayName(string text)
        {
            return string.Equals((text ?? string.Empty).Trim(), "ALL", StringComparison.OrdinalIgnoreCase);
        }

        public static void SetBrand(string key)
        {
            // This check must come before FindByKey because AllProfile is not in Profiles, so
            // "ALL" would otherwise be treated as unknown.
            if (IsAllBrandDisplayName(key))
            {
                AllBrandsSelected = true;
                _runtimeBrandSet = false;
                Current = AllProfile;
                return;
            }
            BrandProfile profile = FindByKey(key);
            // An unknown key leaves every flag and Current unchanged, including an active ALL
            // mode.
            if (profile == null) return;
            AllBrandsSelected = false;
            _runtimeBrandSet = false;
            Current = profile;
        }

        /// <summary>
        /// Does not check AllBrandsSelected and leaves it as it is. Current switches to the
        /// concrete brand, so settings paths, data root and report prefixes follow that brand while
        /// ALL mode stays selected.
        /// </summary>
        public static void SetRuntimeBrandForAllMode(string key)
        {
            BrandProfile profile = FindByKey(key);
            if (profile == null) return;
            Current = profile;
            _runtimeBrandSet = true;
        }

        public static string GlobalSettingsPath
        {
            // Shared by all brands and independent of Current; it is the only file
            // SaveLastBrandKey writes.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppFolder, "CylaFen", "settings.ini"); }
        }

        public static string BrandSettingsDir()
        {
            // Follows Current. In ALL mode without a runtime brand this is the "MultiBrand"
            // folder.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppFolder, Current.SettingsFolderName);
        }

        public static string BrandSettingsPath()
        {
            return Path.Combine(BrandSettingsDir(), "settings.ini");
        }

        public static string BrandLegacySettingsPath()
        {
            // Uses the per-user ApplicationData folder with CylaFen before the brand folder, a
            // different layout from BrandSettingsDir.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppFolder, "CylaFen", Current.SettingsFolderName, "settings.ini");
        }

        /// <summary>Writes one LastBrand line into the global settings file, keeping its other lines.</summary>
        public static void SaveLastBrandKey(string key)
        {
            // Any read, create or write failure is swallowed, so the key may silently not be
            // saved.
            try
            {
                string path = GlobalSettingsPath;
                List<string> lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
                // Removing every existing LastBrand line (any case, leading spaces allowed) before
                // appending leaves exactly one, now at the end of the file.
                lines.RemoveAll(l => l.TrimStart().StartsWith("LastBrand=", StringComparison.OrdinalIgnoreCase));
                lines.Add("LastBrand=" + (key ?? string.Empty).Trim());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines);
            }
            catch { }
        }

        public static string GetBrandDataRoot()
        {
            return GetBrandDataRoot(Current.Key);
        }

        /// <summary>The Data folder beside the exe (or up to three folders above it), never null.</summary>
        public static string GetBrandDataRoot(string brandKey)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string data = Path.Combine(baseDir, "Data");
            // Candidates are tried nearest first and the first existing one wins. If none exists,
            // data stays as the unresolved baseDir\Data path, which is why the result is never
            // null even when that folder is missing.
            foreach (string candidate in new[] { data, Path.Combine(baseDir, "..", "Data"), Path.Combine(baseDir, "..", "..", "Data"), Path.Combine(baseDir, "..", "..", "..", "Data") })
            {
                if (Directory.Exists(candidate)) { data = Path.GetFullPath(candidate); break; }
            }
            string brandRoot = Path.Combine(data, "brands", brandKey ?? string.Empty);
            // The brand subfolder is used only if it holds vehicles.json. For example,
            // Data\brands\ferrari without that file falls back to Data itself. With a null key the
            // combined path is Data\brands.
            return File.Exists(Path.Combine(brandRoot, "vehicles.json")) ? brandRoot : data;
        }

        /// <summary>The brand's header logo if one ships in Data/logos, else null (blank header).</summary>
        public static string ResolveHeaderLogoPath(bool allMode)
        {
            // Looks under whichever root GetBrandDataRoot chose for Current.Key, so an ALL-mode
            // lookup for all.png depends on the current brand's root.
            string path = Path.Combine(GetBrandDataRoot(), "logos", (allMode ? "all" : Current.Key) + ".png");
            return File.Exists(path) ? path : null;
        }

        public static void TryApplyFormIcon(Form form)
        {
            try
            {
                // A null form or a missing file leaves the icon unchanged, and an icon that fails
                // to load is ignored by the catch.
                string path = Path.Combine(GetBrandDataRoot(), "logos", Current.Key + ".ico");
                if (form != null && File.Exists(path)) form.Icon = new Icon(path);
            }
            catch { }
        }
    }
}
