/*
 * Decides whether a vehicle model, control-unit stem or function name may be treated as a live
 * communication target, and whether transmitting is allowed, using per-brand overlay and policy
 * files. The rest of the file holds plain definition and result classes with no logic.
 * RuntimeBackendForwardProvider loads everything in its constructor: it reads the brand policy
 * into one transmit flag, then fills four case-insensitive key sets from the brand's overlay
 * files. Classify looks up built keys in those sets, and its calls only read that state.
 * BackendForwardOrchestrator wraps one provider and turns a context object into the five-argument
 * call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace ElvaVan
{
    /// <summary>
    /// Holds one procedure's descriptive fields with no behaviour; workshopGated stays false and
    /// every string stays null unless something sets them.
    /// </summary>
    public sealed class BackendProcedureDef
    {
        public string name { get; set; }
        public string id { get; set; }
        public string category { get; set; }
        public string type { get; set; }
        public string source { get; set; }
        public string comment { get; set; }
        public string backendRoute { get; set; }
        public bool workshopGated { get; set; }
    }

    /// <summary>
    /// Holds a network init description as settable values; the int fields stay zero when never
    /// set, so zero cannot be told apart from an absent value.
    /// </summary>
    public sealed class SdxNetInit
    {
        public string source { get; set; }
        public string protocol { get; set; }
        public int baudrate { get; set; }
        public int addressword { get; set; }
        public int keyport { get; set; }
        public int testerAdr { get; set; }
        public string startDiagnosticSession { get; set; }
        public string startDiagnosticSession2 { get; set; }
        public string moduleFunction { get; set; }
        public string evidence { get; set; }
        /// <summary>
        /// Nullable so that "not stated" (null) stays distinct from an explicit true or false;
        /// callers must test HasValue before reading Value.
        /// </summary>
        public bool? baudRateEvidenceOnly { get; set; }
    }

    public sealed class SdxNetVerifiedInit
    {
        public bool verified { get; set; }
        public string source { get; set; }
        public string captureId { get; set; }
        public string protocol { get; set; }
        public string initType { get; set; }
        public bool txAllowed { get; set; }
        public string notes { get; set; }
    }

    /// <summary>
    /// Every list and dictionary here starts null and is never created by this class, so readers
    /// must null-check before enumerating or indexing.
    /// </summary>
    public sealed class SourceMap
    {
        public string folder { get; set; }
        public string sourceRawStem { get; set; }
        public string backendRawStem { get; set; }
        public string leoRawStem { get; set; }
        public string amdsRawStem { get; set; }
        public string rawStem { get; set; }
        public string note { get; set; }
        public List<string> files { get; set; }
        public bool hasEcuBinary { get; set; }
        public bool hasPcExe { get; set; }
        public OriginalStringFiles stringFiles { get; set; }
        public Dictionary<string, OriginalLangData> originalLanguages { get; set; }
        public List<string> menusEnglish { get; set; }
        public List<string> screensEnglish { get; set; }
        public List<string> testerStringsEnglish { get; set; }
    }

    public sealed class OriginalStringFiles
    {
        public List<string> pc { get; set; }
        public List<string> tester { get; set; }
        public List<string> errors { get; set; }
    }

    public sealed class OriginalLangData
    {
        public List<string> menus { get; set; }
        public List<string> screens { get; set; }
        public List<string> tester { get; set; }
        public List<string> errors { get; set; }
    }

    public sealed class OriginalLanguageSupport
    {
        public List<string> available { get; set; }
        public Dictionary<string, string> names { get; set; }
    }

    public sealed class ProtocolDef
    {
        public string family { get; set; }
        public string variant { get; set; }
        public int baud { get; set; }
        /// <summary>
        /// Typed as object, so the held value may be any runtime type; callers must test its type
        /// before converting it.
        /// </summary>
        public object address { get; set; }
    }

    /// <summary>
    /// The two timeouts stay 0 and safeModeDefault stays false when never set, so code reading this
    /// must decide what a zero timeout means.
    /// </summary>
    public sealed class J2534Def
    {
        public string transport { get; set; }
        public string protocolId { get; set; }
        public int baud { get; set; }
        public string initType { get; set; }
        public object slowInitAddress { get; set; }
        public int readTimeoutMs { get; set; }
        public int writeTimeoutMs { get; set; }
        public bool safeModeDefault { get; set; }
    }

    public sealed class ParameterDef
    {
        public string name { get; set; }
        public string section { get; set; }
        public string type { get; set; }
        public string general { get; set; }
        public string source { get; set; }
        public int decimals { get; set; }
        /// <summary>
        /// address, id and mask are typed as object, so each may hold a number, a string or null;
        /// decimals, numbytes, lsb and offset fall back to zero when unset.
        /// </summary>
        public object address { get; set; }
        public object id { get; set; }
        public int numbytes { get; set; }
        public double lsb { get; set; }
        public double offset { get; set; }
        public string units { get; set; }
        public string comment { get; set; }
        public Dictionary<string, string> translations { get; set; }
        public object mask { get; set; }
    }

    public sealed class FaultDef
    {
        public string name { get; set; }
        public string description { get; set; }
        public Dictionary<string, string> translations { get; set; }
        public string details { get; set; }
        public string referenceDetails { get; set; }
        public string guide { get; set; }
        public Dictionary<string, string> guideTranslations { get; set; }
        public string guideCategory { get; set; }
        public string status { get; set; }
        public bool current { get; set; }
        public string section { get; set; }
        public object code { get; set; }
        public object id { get; set; }
        public object address { get; set; }
        public string general { get; set; }
        public string help { get; set; }
        public string source { get; set; }
        public string comment { get; set; }
    }

    /// <summary>
    /// Has the same property set as CycleDef, except that CycleDef adds code; a change to one shape
    /// usually needs the same change in the other to keep them aligned.
    /// </summary>
    public sealed class ActuatorDef
    {
        public string name { get; set; }
        public object id { get; set; }
        public string section { get; set; }
        public string type { get; set; }
        public string funz { get; set; }
        public string general { get; set; }
        public string source { get; set; }
        public bool locked { get; set; }
        public string status { get; set; }
        public string comment { get; set; }
        public Dictionary<string, string> translations { get; set; }
        public List<string> outcomes { get; set; }
        public string tier { get; set; }
        public string safety { get; set; }
        public string grid_status { get; set; }
        public string module_class { get; set; }
        public string selector { get; set; }
        public string item_index { get; set; }
        public string type_byte { get; set; }
        public string entry_format { get; set; }
        public ExecutionDef execution { get; set; }
        public List<string> procedureSteps { get; set; }
        public List<ProcedurePromptDef> procedurePrompts { get; set; }
        public string procedureMethod { get; set; }
        public string procedureMethodSource { get; set; }
        public string procedureGroup { get; set; }
        public bool procedureStepOnly { get; set; }
    }

    public sealed class CycleDef
    {
        public string name { get; set; }
        public object id { get; set; }
        public object code { get; set; }
        public string section { get; set; }
        public string type { get; set; }
        public string funz { get; set; }
        public string general { get; set; }
        public string source { get; set; }
        public bool locked { get; set; }
        public string status { get; set; }
        public string comment { get; set; }
        public Dictionary<string, string> translations { get; set; }
        public List<string> outcomes { get; set; }
        public string tier { get; set; }
        public string safety { get; set; }
        public string grid_status { get; set; }
        public string module_class { get; set; }
        public string selector { get; set; }
        public string item_index { get; set; }
        public string type_byte { get; set; }
        public string entry_format { get; set; }
        public ExecutionDef execution { get; set; }
        public List<string> procedureSteps { get; set; }
        public List<ProcedurePromptDef> procedurePrompts { get; set; }
        public string procedureMethod { get; set; }
        public string procedureMethodSource { get; set; }
        public string procedureGroup { get; set; }
        public bool procedureStepOnly { get; set; }
    }

    /// <summary>
    /// The three flags are independent and all start false, so a prompt that needs neither
    /// confirmation nor an answer leaves them untouched.
    /// </summary>
    public sealed class ProcedurePromptDef
    {
        public string text { get; set; }
        public string kind { get; set; }
        public string source { get; set; }
        public string method { get; set; }
        public string action { get; set; }
        public string section { get; set; }
        public string selector { get; set; }
        public string item_index { get; set; }
        public string type_byte { get; set; }
        public string entry_format { get; set; }
        public bool requiresConfirmation { get; set; }
        public bool requiresAnswer { get; set; }
        public bool resultOnly { get; set; }
        public List<string> choices { get; set; }
        public string comment { get; set; }
    }

    /// <summary>
    /// Holds command text as strings and limits as ints; maxRunMs and timeoutMs are 0 when unset,
    /// and enabled, safe, abort_verified and vehicle_validated all start false.
    /// </summary>
    public sealed class ExecutionDef
    {
        public bool enabled { get; set; }
        public bool safe { get; set; }
        public string mode { get; set; }
        public string startHex { get; set; }
        public string stopHex { get; set; }
        public int maxRunMs { get; set; }
        public int timeoutMs { get; set; }
        public string expectedPositive { get; set; }
        public string expectedNegative { get; set; }
        public string risk { get; set; }
        public string notes { get; set; }
        public string mapStatus { get; set; }
        public string evidenceStatus { get; set; }
        public string evidenceSource { get; set; }
        public string commandSource { get; set; }
        public string commandKind { get; set; }
        public string commandProtocol { get; set; }
        public string commandType { get; set; }
        public string commandPayload { get; set; }
        public string commandTemplate { get; set; }
        public string payloadHex { get; set; }
        public string trailerHex { get; set; }
        public string sequence { get; set; }
        public string captureSource { get; set; }
        public string captureRunId { get; set; }
        public string promotionStatus { get; set; }
        public string candidateStartHex { get; set; }
        public string candidateSource { get; set; }
        public int command_source_count { get; set; }
        public bool abort_verified { get; set; }
        public bool vehicle_validated { get; set; }
        public string promotedBy { get; set; }
        public string promotedUtc { get; set; }
    }

    /// <summary>
    /// Carries start and stop commands, expected replies and limits both as flat fields and inside
    /// a nested execution object; nothing here keeps the two copies in step.
    /// </summary>
    public sealed class SafeFunctionCatalogueEntry
    {
        public string module { get; set; }
        public string module_class { get; set; }
        public string model { get; set; }
        public string ecu_id { get; set; }
        public string ecu_desc { get; set; }
        public string kwp_init_keyword { get; set; }
        public string selector { get; set; }
        public string item_index { get; set; }
        public string type_byte { get; set; }
        public string entry_format { get; set; }
        public string function_name { get; set; }
        public string function_type { get; set; }
        public string tier { get; set; }
        public string safety { get; set; }
        public string grid_status { get; set; }
        public string startHex { get; set; }
        public string stopHex { get; set; }
        public string expectedPositive { get; set; }
        public string expectedNegative { get; set; }
        public int maxRunMs { get; set; }
        public int timeoutMs { get; set; }
        public bool verified { get; set; }
        public string command_source { get; set; }
        public ExecutionDef execution { get; set; }
    }

    /// <summary>
    /// ok carries success and message the text; faults starts null and is not filled by this class,
    /// even when ok is true.
    /// </summary>
    public sealed class FaultReadResult
    {
        public bool ok { get; set; }
        public string mode { get; set; }
        public string message { get; set; }
        public List<FaultResultItem> faults { get; set; }
    }

    public sealed class FaultResultItem
    {
        public string status { get; set; }
        public bool current { get; set; }
        public string code { get; set; }
        public string description { get; set; }
        public Dictionary<string, string> translations { get; set; }
        public string details { get; set; }
    }

    /// <summary>
    /// Same pattern as the fault result: values may be null, so readers must check it before
    /// enumerating.
    /// </summary>
    public sealed class LiveReadResult
    {
        public bool ok { get; set; }
        public string mode { get; set; }
        public string message { get; set; }
        public List<LiveValueItem> values { get; set; }
    }

    public sealed class LiveValueItem
    {
        public string name { get; set; }
        public string value { get; set; }
        public string unit { get; set; }
        public string address { get; set; }
    }

    public sealed class JDeviceList
    {
        public bool ok { get; set; }
        public List<JDeviceInfo> devices { get; set; }
    }

    public sealed class JDeviceInfo
    {
        public string key { get; set; }
        public string name { get; set; }
        public string dll { get; set; }
        public string source { get; set; }
        /// <summary>
        /// Shows name when it has text, otherwise dll; if both are null or empty the result is
        /// whatever dll holds, which may be null.
        /// </summary>
        public override string ToString() { return !string.IsNullOrEmpty(name) ? name : dll; }
    }

    /// <summary>
    /// Bundles references for one tree node; it has no behaviour and checks none of its four
    /// values.
    /// </summary>
    sealed class TreeEcuTag
    {
        public VehicleItem Vehicle { get; set; }
        public EcuCatalogItem CatalogEcu { get; set; }
        public EcuDefIndexItem Definition { get; set; }
        public string DefinitionPath { get; set; }
    }

    /// <summary>
    /// Built once per brand; after the constructor its state never changes, and Classify only reads
    /// it.
    /// </summary>
    sealed class RuntimeBackendForwardProvider : IBackendForwardProvider
    {
        /// <summary>
        /// These sets store joined, upper-cased keys produced by Key, and they also compare
        /// case-insensitively, so overlay rows that differ only in case or outer spaces collapse
        /// into one entry.
        /// </summary>
        private readonly HashSet<string> _missingModels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _missingEcus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _missingFunctions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled from the mapped model plus its ecu name and from the source model plus that same
        /// ecu name, so a lookup can match through either model name.
        /// </summary>
        private readonly HashSet<string> _missingSdxEcus = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Decided once by the policy file; copied into both transmit flags of every live-target
        /// decision.
        /// </summary>
        private readonly bool _directTxRxEnabled;
        private readonly string _logDir;
        private readonly string _brandKey;

        /// <summary>
        /// _brandKey must be set first, because the log path, the policy lookup and the overlay
        /// choice all read it; the policy is read before the overlays, but the two steps do not
        /// depend on each other.
        /// </summary>
        public RuntimeBackendForwardProvider(string brandKey, string brandDataRoot)
        {
            // A blank key becomes a fixed default that both brand switches recognise. Otherwise
            // the key is only trimmed, so its case is kept in the log path, and each switch lowers
            // it before matching.
            _brandKey = string.IsNullOrWhiteSpace(brandKey) ? "ferrari" : brandKey.Trim();
            var root = string.IsNullOrWhiteSpace(brandDataRoot) ? string.Empty : brandDataRoot;
            _logDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "BackendForward", _brandKey);
            // Creates the folder and any missing parents under the application's base directory;
            // an existing folder is left as it is.
            Directory.CreateDirectory(_logDir);
            // A missing, blank or absent root still reaches this call, which then resolves no
            // policy path and returns true.
            _directTxRxEnabled = LoadDirectTxRxPolicy(root);
            LoadBrandOverlays(root);
        }

        public BackendForwardSource Source { get { return BackendForwardSource.BackendForwardRuntime; } }
        public string DisplayName { get { return "SDx"; } }

        /// <summary>
        /// Chooses overlay files by brand and a key style that tells the readers which row fields
        /// to prefer. An unknown brand or a missing root loads nothing, so every key set stays
        /// empty.
        /// </summary>
        private void LoadBrandOverlays(string brandDataRoot)
        {
            if (string.IsNullOrWhiteSpace(brandDataRoot) || !Directory.Exists(brandDataRoot))
                return;

            switch ((_brandKey ?? string.Empty).ToLowerInvariant())
            {
                case "ferrari":
                    LoadOverlay(Path.Combine(brandDataRoot, "backend-forward", "source", "backend_forward_overlay.json"), OverlayKeyStyle.Source);
                    break;
                case "maserati":
                    LoadOverlay(Path.Combine(brandDataRoot, "backend-forward", "maserati", "backend_live_forward_missing_only_overlay.json"), OverlayKeyStyle.Source);
                    break;
                case "lamborghini":
                    LoadOverlay(Path.Combine(brandDataRoot, "backend-forward", "leo", "leo_live_forward_missing_only_overlay.json"), OverlayKeyStyle.Leo);
                    break;
                // This brand loads two overlays into the same sets, so the result is their union;
                // the second file only adds keys.
                case "astonmartin":
                    LoadOverlay(Path.Combine(brandDataRoot, "backend-forward", "leo", "leo_live_forward_missing_only_overlay.json"), OverlayKeyStyle.Leo);
                    LoadOverlay(Path.Combine(brandDataRoot, "backend-forward", "amds", "amds_live_forward_missing_only_overlay.json"), OverlayKeyStyle.Amds);
                    break;
            }
        }

        /// <summary>
        /// Reduces the policy file to one flag. A missing file or JSON that is not an object gives
        /// true; any exception while reading or parsing gives false. An explicit liveForwardDirectTxRx boolean
        /// wins; otherwise evidenceRequired is inverted, so {"evidenceRequired": true} gives false.
        /// Values that are not booleans, such as the string "false", are ignored and lead to the
        /// default.
        /// </summary>
        private bool LoadDirectTxRxPolicy(string brandDataRoot)
        {
            try
            {
                var path = ResolvePolicyPath(brandDataRoot);
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return true;
                // JavaScriptSerializer returns a JSON object as a string-keyed dictionary, so a
                // top-level array or scalar fails the cast and gives null here.
                var root = new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path)) as IDictionary<string, object>;
                if (root == null) return true;
                object value;
                if (root.TryGetValue("liveForwardDirectTxRx", out value) && value is bool)
                    return (bool)value;
                if (root.TryGetValue("evidenceRequired", out value) && value is bool)
                    return !(bool)value;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Maps the lowered brand key to one policy path; a blank root or an unknown brand gives an
        /// empty string, which the caller treats as no policy.
        /// </summary>
        private string ResolvePolicyPath(string brandDataRoot)
        {
            if (string.IsNullOrWhiteSpace(brandDataRoot)) return string.Empty;
            switch ((_brandKey ?? string.Empty).ToLowerInvariant())
            {
                case "ferrari":
                    return Path.Combine(brandDataRoot, "backend-forward", "source", "backend_forward_policy.json");
                case "maserati":
                    return Path.Combine(brandDataRoot, "backend-forward", "maserati", "backend_forward_policy.json");
                case "lamborghini":
                    return Path.Combine(brandDataRoot, "backend-forward", "leo", "leo_backend_forward_policy.json");
                case "astonmartin":
                    // Prefers the first policy file when it exists; otherwise it returns the
                    // second path without checking it, and the caller's File.Exists test covers
                    // the case where neither exists.
                    var leoPolicy = Path.Combine(brandDataRoot, "backend-forward", "leo", "leo_backend_forward_policy.json");
                    if (File.Exists(leoPolicy)) return leoPolicy;
                    return Path.Combine(brandDataRoot, "backend-forward", "amds", "amds_backend_forward_policy.json");
                default:
                    return string.Empty;
            }
        }

        private enum OverlayKeyStyle { Source, Leo, Amds }

        /// <summary>
        /// Builds lookup keys by joining parts with a pipe, trimming only the ends of the whole
        /// string and upper-casing it. For example, Key(" m1", "e2") gives "M1|E2", and a null part
        /// counts as empty, so Key("m", null) gives "M|".
        /// </summary>
        private static string Key(params string[] parts) { return string.Join("|", parts ?? new string[0]).Trim().ToUpperInvariant(); }
        /// <summary>
        /// Turns any value into text and null into an empty string; numbers from the parser are
        /// turned into text with Convert.ToString.
        /// </summary>
        private static string S(object value) { return value == null ? string.Empty : Convert.ToString(value); }
        private static IDictionary<string, object> Obj(object value) { return value as IDictionary<string, object>; }
        /// <summary>
        /// Gives an empty sequence when the object is null or the key is missing or null, and also
        /// when the value cannot be enumerated. That way the overlay loops never need their own
        /// null checks.
        /// </summary>
        private static IEnumerable Arr(IDictionary<string, object> obj, string key) { return obj != null && obj.ContainsKey(key) && obj[key] != null ? (obj[key] as IEnumerable ?? new object[0]) : new object[0]; }
        /// <summary>
        /// Picks the model field by priority. The Leo and Amds styles read leoModel, then
        /// amdsModel, then sourceModel; the Source style reads sourceModel, then leoModel. A key
        /// that is present with a null value stops the search and gives an empty string.
        /// </summary>
        private static string ReadModelKey(IDictionary<string, object> row, OverlayKeyStyle style)
        {
            if (row == null) return string.Empty;
            if (style == OverlayKeyStyle.Leo || style == OverlayKeyStyle.Amds)
                return S(row.ContainsKey("leoModel") ? row["leoModel"] : (row.ContainsKey("amdsModel") ? row["amdsModel"] : (row.ContainsKey("sourceModel") ? row["sourceModel"] : null)));
            return S(row.ContainsKey("sourceModel") ? row["sourceModel"] : (row.ContainsKey("leoModel") ? row["leoModel"] : null));
        }

        /// <summary>
        /// Same priority pattern for the control-unit stem. Leo reads leoEcuStem, then
        /// sourceEcuStem; Amds puts amdsEcuStem first; Source reads sourceEcuStem, then leoEcuStem,
        /// then rawStem.
        /// </summary>
        private static string ReadEcuStemKey(IDictionary<string, object> row, OverlayKeyStyle style)
        {
            if (row == null) return string.Empty;
            if (style == OverlayKeyStyle.Leo)
                return S(row.ContainsKey("leoEcuStem") ? row["leoEcuStem"] : (row.ContainsKey("sourceEcuStem") ? row["sourceEcuStem"] : null));
            if (style == OverlayKeyStyle.Amds)
                return S(row.ContainsKey("amdsEcuStem") ? row["amdsEcuStem"] : (row.ContainsKey("leoEcuStem") ? row["leoEcuStem"] : (row.ContainsKey("sourceEcuStem") ? row["sourceEcuStem"] : null)));
            return S(row.ContainsKey("sourceEcuStem") ? row["sourceEcuStem"] : (row.ContainsKey("leoEcuStem") ? row["leoEcuStem"] : (row.ContainsKey("rawStem") ? row["rawStem"] : null)));
        }

        private static string ReadFunctionModelKey(IDictionary<string, object> row, OverlayKeyStyle style)
        {
            return ReadModelKey(row, style);
        }

        /// <summary>
        /// Adds one overlay file's rows to the shared sets. A missing file is skipped silently, but
        /// unreadable or malformed JSON throws out of the constructor, because nothing here catches
        /// it.
        /// </summary>
        private void LoadOverlay(string overlayPath, OverlayKeyStyle style)
        {
            if (!File.Exists(overlayPath)) return;
            // The default JSON length limit of JavaScriptSerializer is small, so raising it lets
            // large overlay files load; deeper nesting than 100 levels still throws.
            var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 100 };
            var root = Obj(serializer.DeserializeObject(File.ReadAllText(overlayPath)));
            // Row items that are not JSON objects give null from Obj and are skipped in all three
            // loops.
            foreach (var item in Arr(root, "missingModels"))
            {
                var row = Obj(item);
                if (row != null) _missingModels.Add(Key(ReadModelKey(row, style)));
            }
            foreach (var item in Arr(root, "missingEcuCandidates"))
            {
                var row = Obj(item);
                if (row == null) continue;
                var sourceModel = ReadModelKey(row, style);
                var ecuStem = ReadEcuStemKey(row, style);
                var mapped = S(row.ContainsKey("mappedSdxModel") ? row["mappedSdxModel"] : null);
                var sdxEcu = S(row.ContainsKey("sdxEcu") ? row["sdxEcu"] : null);
                // Each candidate row adds up to three keys. Model "a", stem "s", mapped "m" and ecu "x"
                // give "A|S" to the ecu set, and "M|X" and "A|X" to the sdx-ecu set; the sdx-ecu
                // keys are added only when the row names an sdx ecu.
                _missingEcus.Add(Key(sourceModel, ecuStem));
                if (!string.IsNullOrWhiteSpace(sdxEcu))
                {
                    _missingSdxEcus.Add(Key(mapped, sdxEcu));
                    _missingSdxEcus.Add(Key(sourceModel, sdxEcu));
                }
            }
            foreach (var item in Arr(root, "missingFunctionCandidates"))
            {
                var row = Obj(item);
                if (row == null) continue;
                var sourceModel = ReadFunctionModelKey(row, style);
                var func = S(row.ContainsKey("candidateName") ? row["candidateName"] : null);
                // Function keys pair the model with candidateName; a row with no candidateName
                // stores the model followed by a bare pipe.
                _missingFunctions.Add(Key(sourceModel, func));
            }
        }

        /// <summary>
        /// Passes empty sdx model and ecu, so only the model, stem and function lookups and a
        /// non-blank stem can make the result a live target.
        /// </summary>
        public BackendForwardDecision Classify(string sourceModel, string sourceEcuStem, string functionName)
        {
            return Classify(sourceModel, sourceEcuStem, functionName, string.Empty, string.Empty);
        }

        /// <summary>
        /// Every input is normalised through Key in the same way as the stored keys, so case and
        /// outer spaces in the arguments do not matter. The four tests are independent; if any is
        /// true the result is a live target, and otherwise it is comparison-only.
        /// </summary>
        public BackendForwardDecision Classify(string sourceModel, string sourceEcuStem, string functionName, string sdxModel, string sdxEcu)
        {
            bool missingModel = _missingModels.Contains(Key(sourceModel));
            // Matches the model-and-stem pair against the ecu set, then tries the sdx-ecu set
            // twice, so a row whose ecu name was stored under the mapped model still matches when
            // the caller passes the source model instead.
            bool missingEcu = _missingEcus.Contains(Key(sourceModel, sourceEcuStem)) ||
                              _missingSdxEcus.Contains(Key(sdxModel, sdxEcu)) ||
                              _missingSdxEcus.Contains(Key(sourceModel, sdxEcu));
            bool missingFunction = _missingFunctions.Contains(Key(sourceModel, functionName));
            // Unlike the three set lookups, this test reads neither the overlays nor the model, so
            // it depends only on the stem and the sdx ecu name.
            bool sdxSourceAugmented = IsBackendForwardEcuName(sourceEcuStem, sdxEcu);
            if (missingModel || missingEcu || missingFunction || sdxSourceAugmented)
            {
                bool allowTx = _directTxRxEnabled;
                // Receiving is always allowed for a live target, while both transmit flags follow
                // the policy. The label uses the first matching reason, in the order model, ecu,
                // function; for example, a call that matches both a missing model and a missing
                // function is labelled as a missing model.
                return new BackendForwardDecision
                {
                    AllowLiveForwardTarget = true,
                    ComparisonOnly = false,
                    RealTxAllowed = allowTx,
                    FunctionTxAllowed = allowTx,
                    RxAllowed = true,
                    Classification = missingModel ? "MISSING_MODEL_TARGET" :
                        missingEcu ? "MISSING_ECU_CANDIDATE" :
                        missingFunction ? "MISSING_FUNCTION_CANDIDATE" : "SOURCE_LIVE_FORWARD_ECU",
                    Reason = allowTx ? "Full live vehicle communication armed. SDx runtime is command author and records communication." : "Live vehicle communication target classified but direct communication disabled by policy.",
                    UiStateLabel = allowTx ? "live vehicle communication" : "RX capture"
                };
            }
            // Every flag is off here, whatever the policy says, so a disabled policy and a
            // non-target give different results only on the live-target branch.
            return new BackendForwardDecision
            {
                AllowLiveForwardTarget = false,
                ComparisonOnly = true,
                RealTxAllowed = false,
                FunctionTxAllowed = false,
                RxAllowed = false,
                Classification = "COMPARISON_ONLY_EXISTING_SDX_COVERAGE",
                Reason = "Comparison-only row; not a live vehicle communication target.",
                UiStateLabel = "Reference only"
            };
        }

        /// <summary>
        /// A non-blank source stem alone returns true, whatever the sdx ecu name is. Without one,
        /// the sdx ecu name must contain one of several fixed markers, compared case-insensitively;
        /// a null name is treated as empty and returns false.
        /// </summary>
        private static bool IsBackendForwardEcuName(string sourceEcuStem, string sdxEcu)
        {
            if (!string.IsNullOrWhiteSpace(sourceEcuStem)) return true;
            var e = sdxEcu ?? string.Empty;
            return e.IndexOf("SDx —", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   e.IndexOf("SDx -", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   e.IndexOf("BACKEND_FORWARD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   e.IndexOf("LEO_BACKEND_FORWARD", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   e.IndexOf("AMDS_BACKEND_FORWARD", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public void RecordObservedFrame(BackendForwardFrame frame)
        {
        }
    }

    /// <summary>
    /// Describes one observed exchange as hex text with its model, ecu, function and UTC time; it
    /// has no behaviour.
    /// </summary>
    sealed class BackendForwardFrame
    {
        public BackendForwardSource Source { get; set; }
        public string Model { get; set; }
        public string Ecu { get; set; }
        public string FunctionName { get; set; }
        public string TxHex { get; set; }
        public string RxHex { get; set; }
        public string EvidenceId { get; set; }
        public DateTime TimestampUtc { get; set; }
    }

    /// <summary>
    /// Holds the classifier's output. Classify fills every field except ApprovedCapture and
    /// EvidenceId, which keep false and null.
    /// </summary>
    sealed class BackendForwardDecision
    {
        public bool AllowLiveForwardTarget { get; set; }
        public bool ComparisonOnly { get; set; }
        public bool RealTxAllowed { get; set; }
        public bool FunctionTxAllowed { get; set; }
        public bool RxAllowed { get; set; }
        public bool ApprovedCapture { get; set; }
        public string Classification { get; set; }
        public string Reason { get; set; }
        public string EvidenceId { get; set; }
        public string UiStateLabel { get; set; }
    }

    /// <summary>
    /// Groups the classification inputs so callers can pass sdx names together with the source
    /// names.
    /// </summary>
    sealed class BackendForwardContext
    {
        public string Brand { get; set; }
        public string SdxModel { get; set; }
        public string MappedSdxModel { get; set; }
        public string SourceModel { get; set; }
        public string SourceEcuStem { get; set; }
        public string SdxEcu { get; set; }
        public string FunctionName { get; set; }
    }

    /// <summary>
    /// Delegates every call to one provider created in the constructor, so the policy and overlays
    /// load when this object is built, and any overlay parse error surfaces there.
    /// </summary>
    sealed class BackendForwardOrchestrator : IBackendForwardProvider
    {
        private readonly RuntimeBackendForwardProvider _source;

        public BackendForwardOrchestrator(string brandKey, string brandDataRoot)
        {
            _source = new RuntimeBackendForwardProvider(brandKey, brandDataRoot);
        }

        public BackendForwardSource Source { get { return BackendForwardSource.BackendForwardRuntime; } }
        public string DisplayName { get { return "Vehicle Communication Direct"; } }

        public BackendForwardDecision Classify(BackendForwardContext context)
        {
            // A null context is classified with empty strings through the three-argument overload,
            // so the sdx ecu name is empty and the marker test cannot match.
            if (context == null)
                return _source.Classify(string.Empty, string.Empty, string.Empty);
            return _source.Classify(context.SourceModel, context.SourceEcuStem, context.FunctionName, context.SdxModel, context.SdxEcu);
        }

        /// <summary>
        /// Wraps the arguments in a context whose sdx fields stay null; Key treats null parts as
        /// empty, so this matches the provider's own three-argument path. The brand name is taken
        /// from the current brand context when there is one, with a fixed fallback.
        /// </summary>
        public BackendForwardDecision Classify(string sourceModel, string sourceEcuStem, string functionName)
        {
            return Classify(new BackendForwardContext
            {
                Brand = BrandContext.Current != null ? BrandContext.Current.BackendForwardBrandName : "Ferrari",
                SourceModel = sourceModel,
                SourceEcuStem = sourceEcuStem,
                FunctionName = functionName
            });
        }

        public void RecordObservedFrame(BackendForwardFrame frame)
        {
            _source.RecordObservedFrame(frame);
        }
    }
}
