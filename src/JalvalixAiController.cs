/*
 * Supplies a fixed assistant configuration in which every setting is a constant or a derived path.
 * Key lookups return no key, and the escalation and fetch switches are off. Settings, reports and
 * history live in folders under the machine-wide application data directory, and reading any of
 * those paths creates the folder. It also finds a local model folder beside the executable and
 * defines the result record that local analysis fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    internal static class JalvalixEmbeddedAiKey
    {
        internal static string ResolveEmbeddedKey()
        {
            return String.Empty;
        }
    }

    internal static class JalvalixAiConfig
    {
        internal const string ModeDirectOpenAi = "DirectOpenAI";
        internal const string ModeCombined = "Combined";
        internal const string ModeBackendProxy = "BackendProxy";
        internal const string OnlineModel = "COLLECT-ONLY-DEMO";
        internal const string DefaultModel = "COLLECT-ONLY-DEMO";
        internal const string DefaultEndpoint = "https://api.vendor.example/api/v1/ai";
        internal const int DefaultMaxOutputTokens = 900;

        /// <summary>
        /// The getters below return fixed values, so nothing written to the settings file changes
        /// what callers see here, except an Endpoint= line, which points the report backend
        /// elsewhere (for example at a local stand-in).
        /// </summary>
        internal static bool Enabled { get { return true; } }
        internal static string Provider { get { return "CollectOnlyDemo"; } }
        internal static string Mode { get { return ModeCombined; } }
        internal static string Model { get { return "K-Diagnostics Collect-Only DEMO"; } }
        internal static string Endpoint { get { return EndpointFromSettings() ?? DefaultEndpoint; } }
        internal static bool OpenAIKeyInApp { get { return false; } }
        internal static bool UploadReports { get { return true; } }
        internal static bool AllowCustomerReport { get { return true; } }
        internal static bool AllowWorkshopReport { get { return true; } }
        internal static bool AllowChatGptFetch { get { return false; } }
        internal static bool OfflineFallback { get { return true; } }
        internal static bool OfflineMasterEnabled { get { return true; } }
        internal static string OfflineModelPath { get { return "AI"; } }
        internal static bool OpenAiEscalationEnabled { get { return false; } }
        internal static bool AutomaticRouting { get { return true; } }
        internal static bool SilentEscalation { get { return false; } }
        internal static bool SecondOpinionEnabled { get { return false; } }
        internal static string Language { get { return "auto"; } }
        internal static string UploadToken { get { return String.Empty; } }
        internal static string Hwid { get { return "DEMO-HWID-NOT-USED"; } }
        internal static bool IsDirectOpenAi { get { return false; } }
        internal static bool IsCombinedMode { get { return true; } }
        internal static bool IsBackendProxy { get { return true; } }
        internal static bool EmbeddedKeyEnabled { get { return false; } }
        /// <summary>
        /// Reading this path also creates SettingsDirectory as a side effect.
        /// </summary>
        internal static string DpapiSecretPath { get { return Path.Combine(SettingsDirectory, "ai_secret_DISABLED.dpapi"); } }

        internal static string GetApiKey()
        {
            return String.Empty;
        }

        internal static bool HasApiKey()
        {
            return false;
        }

        internal static string KeySourceLabel()
        {
            return "online collect-only demo - no API key in app";
        }

        internal static double OfflineEscalateConfidenceThreshold()
        {
            return 0.0;
        }

        internal static string LockedModelFromSettings()
        {
            return "DEMO READ-FAULTS-ONLY COLLECT-ONLY";
        }

        internal static string ApiBaseUrl()
        {
            return Endpoint;
        }

        private static string EndpointFromSettings()
        {
            try
            {
                if (!File.Exists(SettingsPath)) return null;
                foreach (string line in File.ReadAllLines(SettingsPath))
                {
                    string t = line.Trim();
                    if (t.StartsWith("Endpoint=", StringComparison.OrdinalIgnoreCase) && t.Length > "Endpoint=".Length)
                        return t.Substring("Endpoint=".Length).Trim();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Every read tries to create the folder and ignores failures, so the path is returned even
        /// if the folder could not be made. CommonApplicationData is shared by all users of the
        /// machine.
        /// </summary>
        internal static string SettingsDirectory
        {
            get
            {
                string dir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "K-Diagnostics",
                    "DEMO-CollectOnly-AI");
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        internal static string SettingsPath
        {
            get { return Path.Combine(SettingsDirectory, "ai_settings_demo_collect_only.ini"); }
        }

        internal static string LocalReportsDir
        {
            get
            {
                // Reading this property first creates SettingsDirectory through its getter, then
                // the Reports folder under it.
                string dir = Path.Combine(SettingsDirectory, "Reports");
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        internal static string ReportHistoryDir
        {
            get
            {
                string dir = Path.Combine(SettingsDirectory, "History");
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        /// <summary>
        /// Each creation is attempted on its own, so a failure on one folder does not stop the
        /// others.
        /// </summary>
        internal static void EnsureDirectories()
        {
            try { Directory.CreateDirectory(SettingsDirectory); } catch { }
            try { Directory.CreateDirectory(LocalReportsDir); } catch { }
            try { Directory.CreateDirectory(ReportHistoryDir); } catch { }
        }

        /// <summary>
        /// Tries four folder locations in order and returns the first that exists as a full path.
        /// If the executable sits in a build output folder and Data\AI is one level above it, the
        /// third candidate wins. Returns empty when none exist or path resolution throws.
        /// </summary>
        internal static string OfflineModelPathResolved()
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
                string[] candidates =
                {
                        Path.Combine(baseDir, "Data", "AI"),
                        Path.Combine(baseDir, "AI"),
                        Path.Combine(baseDir, "..", "Data", "AI"),
                        Path.Combine(baseDir, "..", "AI")
                };
                foreach (string raw in candidates)
                {
                    // GetFullPath collapses the ".." parts, so the returned path has no relative
                    // segments.
                    string resolved = Path.GetFullPath(raw);
                    if (Directory.Exists(resolved))
                        return resolved;
                }
            }
            catch { }
            return String.Empty;
        }
    }

    /// <summary>
    /// The list fields start empty rather than null, so callers can add causes, checks and
    /// parameters without null checks. The label defaults to "Local AI" unless a caller sets it.
    /// </summary>
    internal sealed class JalvalixOfflineAiResult
    {
        public bool Ok;
        public String Text;
        public String Error;
        public double Confidence;
        public bool Escalate;
        public String Severity;
        public String FaultSummary;
        public String CustomerReport;
        public int ResponseMs;
        public List<string> LikelyCauses = new List<String>();
        public List<string> Checks = new List<String>();
        public List<string> RelatedParameters = new List<String>();
        public string SourceLabel = "Local AI";
    }
}
