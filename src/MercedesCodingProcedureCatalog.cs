/*
 * Builds, caches and queries a merged list of procedure entries read from two JSON files under a
 * data root. Load holds a lock and returns the cached list while the root is unchanged. Otherwise
 * LoadInternal reads a blocked-name set, then merges the safe list and then the enhanced list into
 * one dictionary keyed by the trimmed, upper-cased name. It then adds built-in defaults only for
 * names still absent, drops view-mode entries and sorts by name. BuildAiProcedureIndex renders the
 * list as plain text, and MatchesCurrentContext tests one entry against model and control-unit
 * text. A read or parse failure ends that file's loop without an error, so a bad file yields fewer
 * entries rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    /// <summary>Mercedes execution procedures from sanitized JSON.</summary>
    internal static class MercedesCodingProcedureCatalog
    {
        /// <summary>
        /// Guards _cached and _cachedRoot together, so a caller never gets a list paired with
        /// another root's path.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Every caller gets this same list instance, so a caller that changes it also changes what
        /// later Load calls return.
        /// </summary>
        private static List<MercedesCodingProcedureEntry> _cached;
        /// <summary>
        /// The root the cached list was built from; Load compares it ignoring case.
        /// </summary>
        private static string _cachedRoot;

        internal static List<MercedesCodingProcedureEntry> Load(string dataRoot)
        {
            // A blank root returns a fresh empty list and leaves the cache untouched.
            if (String.IsNullOrWhiteSpace(dataRoot))
                return new List<MercedesCodingProcedureEntry>();

            lock (Sync)
            {
                // A repeat call with the same path in different letter case counts as a hit. Load
                // never checks the files again, so a changed file is only reread after
                // InvalidateCache or a call with a different root.
                if (_cached != null && String.Equals(_cachedRoot, dataRoot, StringComparison.OrdinalIgnoreCase))
                    return _cached;
                _cachedRoot = dataRoot;
                // The rebuild runs inside the lock, so concurrent callers wait for one load
                // instead of each reading the files.
                _cached = LoadInternal(dataRoot);
                return _cached;
            }
        }

        /// <summary>
        /// Clearing both fields forces the next Load to reread the JSON files even when the root is
        /// the same.
        /// </summary>
        internal static void InvalidateCache()
        {
            lock (Sync)
            {
                _cached = null;
                _cachedRoot = null;
            }
        }

        internal static string BuildAiProcedureIndex(string dataRoot, int maxItems)
        {
            List<MercedesCodingProcedureEntry> items = Load(dataRoot);
            // Both a blank root and a root with no usable files end here, because Load returns an
            // empty list in either case.
            if (items.Count == 0)
                return "MercedesCodingProcedures=none";

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("MercedesCodingProcedures=execution_catalog");
            // The count is the full catalog size, not the number of lines written: 40 entries with
            // maxItems 25 gives a count of 40 and 25 item lines.
            sb.AppendLine("MercedesProcedureCount=" + items.Count);
            int n = 0;
            foreach (MercedesCodingProcedureEntry x in items.OrderBy(x => x.Name ?? String.Empty, StringComparer.OrdinalIgnoreCase))
            {
                // A maxItems of zero or less writes only the two header lines.
                if (n >= maxItems)
                    break;
                // A null mode prints as "execution"; null Id, Name or Category print as empty
                // fields between the separators.
                sb.AppendLine("- " + (x.Id ?? String.Empty) + " | " + (x.Name ?? String.Empty) + " | " + (x.Category ?? String.Empty) + " | mode=" + (x.ExposureMode ?? "execution"));
                n++;
            }
            // TrimEnd drops the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static List<MercedesCodingProcedureEntry> LoadInternal(string dataRoot)
        {
            // The blocked set is read first because both JSON loaders filter names against it
            // before building entries.
            HashSet<string> blocked = LoadBlockedTitles(dataRoot);
            Dictionary<string, MercedesCodingProcedureEntry> byKey = new Dictionary<string, MercedesCodingProcedureEntry>(StringComparer.OrdinalIgnoreCase);

            // The safe list loads first, so its entries are the ones kept when a name repeats. The
            // enhanced list then merges into them through Upsert, and built-in defaults go last so
            // file data always takes their place.
            LoadSafeJson(dataRoot, blocked, byKey);
            LoadEnhancedJson(dataRoot, blocked, byKey);
            EnsureRequiredProcedures(byKey);

            // Entries whose exposure mode is "view" (any case) are left out of the returned
            // catalog.
            List<MercedesCodingProcedureEntry> list = byKey.Values
                .Where(x => x != null && !String.Equals(x.ExposureMode, "view", StringComparison.OrdinalIgnoreCase))
                .ToList();
            // The result is ordered by name ignoring case, with null names sorting as empty.
            return list.OrderBy(x => x.Name ?? String.Empty, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Reads names to exclude from an object holding a "blocked_items" array, or an "items"
        /// array when that key is absent. Each object adds its "title" and its "name" as written,
        /// without trimming. A missing file, another shape or any exception returns whatever was
        /// collected so far.
        /// </summary>
        private static HashSet<string> LoadBlockedTitles(string dataRoot)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string p = Path.Combine(dataRoot, "brands", "mercedes", "coding-procedures", "mercedes_blocked_unsafe_or_regulated_items.json");
                if (!File.Exists(p))
                    return set;
                // MaxJsonLength is raised because the serializer's default limit would reject a
                // large file.
                JavaScriptSerializer ser = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                // DeserializeObject turns JSON objects into Dictionary<string, object> and arrays
                // into object[], which is what the casts below rely on.
                object root = ser.DeserializeObject(File.ReadAllText(p, Encoding.UTF8));
                Dictionary<string, object> dict = root as Dictionary<string, object>;
                if (dict == null)
                    return set;
                object arr;
                if (!dict.TryGetValue("blocked_items", out arr) && !dict.TryGetValue("items", out arr))
                    return set;
                object[] items = arr as object[];
                if (items == null)
                    return set;
                foreach (object o in items)
                {
                    Dictionary<string, object> d = o as Dictionary<string, object>;
                    if (d == null)
                        continue;
                    object t;
                    // An item can add two entries, one for its title and one for its name.
                    // Non-string values are converted to text.
                    if (d.TryGetValue("title", out t) && t != null)
                        set.Add(Convert.ToString(t));
                    if (d.TryGetValue("name", out t) && t != null)
                        set.Add(Convert.ToString(t));
                }
            }
            catch
            {
            }
            return set;
        }

        /// <summary>
        /// Expects a top-level JSON array of objects. Each object with a usable name becomes an
        /// entry whose Id is "SAFE-" plus the normalized name, so " Mirror fold " gives
        /// "SAFE-MIRROR FOLD". Models and EcuCandidates start empty, so MatchesCurrentContext
        /// matches these entries in any context unless enhanced data later supplies lists.
        /// </summary>
        private static void LoadSafeJson(string dataRoot, HashSet<string> blocked, Dictionary<string, MercedesCodingProcedureEntry> byKey)
        {
            try
            {
                string path = Path.Combine(dataRoot, "brands", "mercedes", "coding-procedures", "mercedes_coding_procedures_safe.json");
                if (!File.Exists(path))
                    return;
                JavaScriptSerializer ser = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                // A top-level object or any other shape throws here, and the catch leaves byKey as
                // it was.
                List<Dictionary<string, object>> list = ser.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(path, Encoding.UTF8));
                if (list == null)
                    return;
                foreach (Dictionary<string, object> d in list)
                {
                    string name = GetString(d, "name");
                    // Blank, blocked and archive-artifact names are dropped before any entry is
                    // built.
                    if (ShouldSkipName(name, blocked))
                        continue;
                    // License falls back to "PRO" only when the key is missing or null; an empty
                    // string in the file stays empty. OperationType is guessed from the name and
                    // category because this file carries no type field.
                    MercedesCodingProcedureEntry e = new MercedesCodingProcedureEntry
                    {
                        Id = "SAFE-" + NormalizeKey(name),
                        Name = name,
                        Category = GetString(d, "category"),
                        Detail = GetString(d, "notes_excerpt"),
                        Source = GetString(d, "source"),
                        ExposureMode = "execution",
                        License = GetString(d, "license", "PRO"),
                        OperationType = InferOperationType(name, GetString(d, "category")),
                        Steps = GetStringList(d, "steps"),
                        Models = new List<string>(),
                        EcuCandidates = new List<string>(),
                        SourceDocuments = new List<string> { GetString(d, "source") }
                    };
                    // Fills Detail with a fixed text when the file gives no notes excerpt.
                    if (String.IsNullOrWhiteSpace(e.Detail))
                        e.Detail = "Mercedes guided execution via CAESAR/J2534 backend. Backup first; Real mode only.";
                    // Upsert, not direct assignment, so a repeated name in the same file merges
                    // into the first entry instead of replacing it.
                    Upsert(byKey, e);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Expects a root object whose "procedures" key holds an array of objects. A row is skipped
        /// when its policy is review-only, its name is unusable or it is not an object. Unlike the
        /// safe list, it supplies its own Id, operation type, model list, control-unit list and
        /// source paths.
        /// </summary>
        private static void LoadEnhancedJson(string dataRoot, HashSet<string> blocked, Dictionary<string, MercedesCodingProcedureEntry> byKey)
        {
            try
            {
                string path = Path.Combine(dataRoot, "brands", "mercedes", "coding-procedures", "sdx_coding_procedures_enhanced.json");
                if (!File.Exists(path))
                    return;
                JavaScriptSerializer ser = new JavaScriptSerializer() { MaxJsonLength = int.MaxValue };
                // A thrown parse error ends the whole load; rows already merged before an
                // exception stay in byKey.
                Dictionary<string, object> root = ser.DeserializeObject(File.ReadAllText(path, Encoding.UTF8)) as Dictionary<string, object>;
                if (root == null)
                    return;
                object procedures;
                if (!root.TryGetValue("procedures", out procedures))
                    return;
                object[] arr = procedures as object[];
                if (arr == null)
                    return;
                foreach (object o in arr)
                {
                    Dictionary<string, object> row = o as Dictionary<string, object>;
                    if (row == null)
                        continue;
                    string policy = GetString(row, "app_policy");
                    // The policy check runs before the name check, so a review-only row is dropped
                    // even when its name is valid.
                    if (IsReviewOnlyPolicy(policy))
                        continue;
                    // "title" is preferred, and "name" is used only when the title is blank.
                    string name = GetString(row, "title");
                    if (String.IsNullOrWhiteSpace(name))
                        name = GetString(row, "name");
                    if (ShouldSkipName(name, blocked))
                        continue;

                    MercedesCodingProcedureEntry e = new MercedesCodingProcedureEntry
                    {
                        Id = GetString(row, "id"),
                        Name = name,
                        Category = GetString(row, "app_category"),
                        Detail = GetString(row, "description_sanitized"),
                        Source = GetString(row, "source_group"),
                        ExposureMode = "execution",
                        License = GetString(row, "license_gate", "PRO"),
                        OperationType = GetString(row, "operation_type"),
                        Steps = GetStringList(row, "guided_steps_sanitized"),
                        Models = GetStringList(row, "models_detected"),
                        EcuCandidates = GetStringList(row, "ecu_candidates_detected"),
                        SourceDocuments = GetSourceDocumentPaths(row)
                    };
                    // A row with no sanitized description gets a fixed Detail text.
                    if (String.IsNullOrWhiteSpace(e.Detail))
                        e.Detail = "Mercedes MBcoding execution catalog. Backup and ECU match required.";
                    // When the safe list already holds this name, Upsert keeps the safe entry's
                    // Id, Steps and Detail if set, but replaces its lists with this row's
                    // non-empty ones.
                    Upsert(byKey, e);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds five built-in entries, each only when no file entry already has the same normalized
        /// name. On a collision the whole built-in entry is dropped, with no field merging.
        /// </summary>
        private static void EnsureRequiredProcedures(Dictionary<string, MercedesCodingProcedureEntry> byKey)
        {
            AddIfMissing(byKey, new MercedesCodingProcedureEntry
            {
                Id = "MB-SDX-COD-ANDROID-AUTO",
                Name = "ANDROID AUTO ACTIVATION",
                Category = "Head Unit / Infotainment",
                Detail = "Activate Android Auto on supported NTG head units (W205/W213/W222 and compatible HU). Requires variant coding and/or flash where HU software blocks AA.",
                Source = "MBcoding + New Mercedes / Apple car play and mirorr link android",
                ExposureMode = "execution",
                License = "PRO",
                OperationType = "variant_coding",
                Models = new List<string> { "W205", "W213", "W222", "W238", "W257" },
                EcuCandidates = new List<string> { "HU5", "HU5S1", "HU6", "HU55", "HU55_ENTRY" },
                Steps = new List<string>
                {
                    "Read head-unit ECU identity and verify NTG generation / software version.",
                    "Save full HU coding and software backup (.kdsdx) before any change.",
                    "Confirm stable 13.8-14.4V power and ignition ON.",
                    "Enable Android Auto related variant coding flags where supported (Remote UI / smartphone integration).",
                    "If coding alone is insufficient, stage matched HU flash package through guarded Real-mode backend.",
                    "Hard-reset HU if required, then verify Android Auto pairing and projection.",
                    "Re-read coding/DTCs and save before/after report."
                },
                SourceDocuments = new List<string>
                {
                    "MBcoding/MERCEDES EXPERT Coding Programming Retrofix Tutorial Guide Pack/CODING MERCEDES/Apple car play and mirorr link android"
                }
            });

            // This combined entry and the separate read/save and restore entries below have
            // different names, so all three can appear together.
            AddIfMissing(byKey, new MercedesCodingProcedureEntry
            {
                Id = "MB-SDX-COD-SCN",
                Name = "SCN CODING / SAVE / RESTORE",
                Category = "Mercedes SCN Coding",
                Detail = "Mercedes-Benz SCN (calculated configuration) coding: read SCN-relevant variant data, save backup, restore previous SCN snapshot, and write SCN coding where ECU/backend route supports it.",
                Source = "Mercedes workshop SCN coding / variant backup-restore",
                ExposureMode = "execution",
                License = "PRO",
                OperationType = "scn_coding",
                Models = new List<string> { "W164", "W166", "W204", "W205", "W206", "W212", "W213", "W222", "W223", "W906", "W907", "X253", "C253", "V253" },
                EcuCandidates = new List<string> { "ECM", "CDI", "CGW", "IC", "HU", "HU5", "HU6", "ESP", "EPS", "SAM", "BCM" },
                Steps = new List<string>
                {
                    "Read ECU identity and confirm Mercedes SCN-capable control unit.",
                    "Save full SCN/variant coding backup (.kdsdx) before any write.",
                    "Confirm stable battery voltage (13.8-14.4V) and ignition ON.",
                    "Read current SCN-relevant coding snapshot (read-only until operator confirms write).",
                    "Apply SCN coding change through guarded Real-mode backend live-forward only.",
                    "If restore selected, load previous SCN backup and verify checksum/variant match.",
                    "Clear faults, cycle ignition, re-read SCN snapshot and save before/after report."
                },
                SourceDocuments = new List<string> { "Mercedes SCN coding workshop procedures" }
            });

            AddIfMissing(byKey, new MercedesCodingProcedureEntry
            {
                Id = "MB-SDX-COD-ADBLUE-RESET",
                Name = "ADBLUE RESET / SCR COUNTER RESET",
                Category = "Emissions / Service",
                Detail = "Reset AdBlue/SCR service counter and perform SCR system service reset on supported CDI/SCR ECUs after tank refill or component replacement.",
                Source = "Mercedes SIM/PKW service routines + workshop guided execution",
                ExposureMode = "execution",
                License = "PRO",
                OperationType = "calibration_service",
                Models = new List<string> { "W166", "W205", "W213", "W222", "W907", "W906", "X253", "C253" },
                EcuCandidates = new List<string> { "CDI", "SCR", "CGW", "IC", "ECM" },
                Steps = new List<string>
                {
                    "Read SCR/CDI ECU identity and confirm AdBlue/SCR DTC context.",
                    "Verify AdBlue tank level and quality; confirm no active leak faults.",
                    "Save ECU coding/adaptation backup before service reset.",
                    "Run SCR/AdBlue service reset routine (RoutineControl 0x31) via backend live-forward.",
                    "Reset AdBlue level/counter where ECU supports counter write after refill.",
                    "Clear faults, cycle ignition, and re-read SCR status counters.",
                    "Save TX/RX log and before/after service report."
                },
                SourceDocuments = new List<string> { "Sources/New Mercedes", "Mercedes exported-app-data SIM service jobs" }
            });

            // Read-only backup step that the restore entry below relies on for a saved file.
            AddIfMissing(byKey, new MercedesCodingProcedureEntry
            {
                Id = "MB-SDX-COD-SCN-READ-SAVE",
                Name = "SCN CODING READ / SAVE BACKUP",
                Category = "Mercedes SCN / Variant Coding",
                Detail = "Read current SCN/variant coding from ECU and save a restorable .kdsdx backup before any workshop change.",
                Source = "Mercedes SCN workshop execution",
                ExposureMode = "execution",
                License = "PRO",
                OperationType = "backup_restore",
                Models = new List<string> { "W204", "W205", "W212", "W213", "W222", "W166", "W164", "W251", "X253", "C253" },
                EcuCandidates = new List<string> { "ECM", "TCM", "IC", "HU", "HU5", "HU6", "CGW", "SAM", "EIS" },
                Steps = new List<string>
                {
                    "Connect ECU in Real mode and read ECU identity / software version.",
                    "Read current SCN/variant coding dataset via backend live-forward (ReadDataByIdentifier / coding read).",
                    "Save full SCN coding backup (.kdsdx) with VIN/model/ECU metadata.",
                    "Verify backup checksum and store before/after report entry.",
                    "Do not write until operator confirms target values."
                },
                SourceDocuments = new List<string> { "Mercedes SCN coding workshop procedures" }
            });

            AddIfMissing(byKey, new MercedesCodingProcedureEntry
            {
                Id = "MB-SDX-COD-SCN-RESTORE",
                Name = "SCN CODING RESTORE",
                Category = "Mercedes SCN / Variant Coding",
                Detail = "Restore previously saved SCN/variant coding backup to ECU after verification. Operator ALLOW required.",
                Source = "Mercedes SCN workshop execution",
                ExposureMode = "execution",
                License = "PRO",
                OperationType = "backup_restore",
                Models = new List<string> { "W204", "W205", "W212", "W213", "W222", "W166", "W164", "W251", "X253", "C253" },
                EcuCandidates = new List<string> { "ECM", "TCM", "IC", "HU", "HU5", "HU6", "CGW", "SAM", "EIS" },
                Steps = new List<string>
                {
                    "Confirm battery maintainer connected (13.8-14.4V) and ignition ON.",
                    "Load verified .kdsdx SCN backup matching current VIN/ECU.",
                    "Compare backup SCN dataset with live ECU read — abort if mismatch.",
                    "Restore SCN/variant coding via backend live-forward write path.",
                    "Clear faults, cycle ignition, re-read SCN dataset to verify restore.",
                    "Save TX/RX log and restoration report."
                },
                SourceDocuments = new List<string> { "Mercedes SCN coding workshop procedures" }
            });
        }

        /// <summary>
        /// An entry with no model and no control-unit list matches any context. Otherwise it
        /// matches when any listed model occurs in the model text or any listed unit occurs in the
        /// unit text, ignoring case. For example, an entry listing W205 matches model text
        /// "W205.042", and a unit text of "CDI" is enough even if no model matches.
        /// </summary>
        internal static bool MatchesCurrentContext(MercedesCodingProcedureEntry entry, string modelHaystack, string ecuHaystack)
        {
            if (entry == null)
                return false;
            bool hasModels = entry.Models != null && entry.Models.Count > 0;
            bool hasEcus = entry.EcuCandidates != null && entry.EcuCandidates.Count > 0;
            if (!hasModels && !hasEcus)
                return true;

            string model = (modelHaystack ?? String.Empty).Trim();
            string ecu = (ecuHaystack ?? String.Empty).Trim();
            // When both texts are blank, an entry that has any list never matches.
            if (String.IsNullOrWhiteSpace(model) && String.IsNullOrWhiteSpace(ecu))
                return false;

            if (hasModels)
            {
                foreach (string m in entry.Models)
                {
                    if (String.IsNullOrWhiteSpace(m))
                        continue;
                    // This is a substring test, so a short candidate such as "HU" also matches
                    // "HU6" or any text that contains those letters.
                    if (model.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }

            if (hasEcus)
            {
                foreach (string e in entry.EcuCandidates)
                {
                    if (String.IsNullOrWhiteSpace(e))
                        continue;
                    if (ecu.IndexOf(e, StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Never replaces an existing entry; nameless entries are ignored.
        /// </summary>
        private static void AddIfMissing(Dictionary<string, MercedesCodingProcedureEntry> byKey, MercedesCodingProcedureEntry entry)
        {
            if (entry == null || String.IsNullOrWhiteSpace(entry.Name))
                return;
            string key = NormalizeKey(entry.Name);
            if (!byKey.ContainsKey(key))
                byKey[key] = entry;
        }

        /// <summary>
        /// For a new name, the entry is stored as given. For an existing name, the first entry is
        /// updated in place: its Id, Steps and Detail are filled only when empty. Non-empty Models,
        /// EcuCandidates and SourceDocuments lists replace the old lists as a whole rather than
        /// adding to them, and the mode is forced to "execution".
        /// </summary>
        private static void Upsert(Dictionary<string, MercedesCodingProcedureEntry> byKey, MercedesCodingProcedureEntry entry)
        {
            if (entry == null || String.IsNullOrWhiteSpace(entry.Name))
                return;
            string key = NormalizeKey(entry.Name);
            MercedesCodingProcedureEntry existing;
            if (byKey.TryGetValue(key, out existing) && existing != null)
            {
                if (String.IsNullOrWhiteSpace(existing.Id) && !String.IsNullOrWhiteSpace(entry.Id))
                    existing.Id = entry.Id;
                if (existing.Steps == null || existing.Steps.Count == 0)
                {
                    if (entry.Steps != null && entry.Steps.Count > 0)
                        existing.Steps = entry.Steps;
                }
                if (String.IsNullOrWhiteSpace(existing.Detail))
                    existing.Detail = entry.Detail;
                // Later data wins for these lists: a safe entry with no models takes the enhanced
                // row's list, which lets it be matched against the current context.
                if (entry.Models != null && entry.Models.Count > 0)
                    existing.Models = entry.Models;
                if (entry.EcuCandidates != null && entry.EcuCandidates.Count > 0)
                    existing.EcuCandidates = entry.EcuCandidates;
                if (entry.SourceDocuments != null && entry.SourceDocuments.Count > 0)
                    existing.SourceDocuments = entry.SourceDocuments;
                // Forcing "execution" keeps a merged entry from being removed by the view-mode
                // filter in LoadInternal.
                existing.ExposureMode = "execution";
                return;
            }
            byKey[key] = entry;
        }

        /// <summary>
        /// Returns true for a blank name, a blocked name (trimmed, ignoring case), a name equal to
        /// "MACOSX", a name containing "__MACOSX" or one containing "video_reference".
        /// </summary>
        private static bool ShouldSkipName(string name, HashSet<string> blocked)
        {
            if (String.IsNullOrWhiteSpace(name))
                return true;
            string n = name.Trim();
            // The lookup uses the trimmed name against blocked entries stored as written, so a
            // blocked title with surrounding spaces in its file is not matched.
            if (blocked.Contains(n))
                return true;
            if (n.Equals("MACOSX", StringComparison.OrdinalIgnoreCase))
                return true;
            if (n.IndexOf("__MACOSX", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (n.IndexOf("video_reference", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// A blank policy is not review-only. Otherwise, either marker anywhere in the text marks
        /// it, ignoring case.
        /// </summary>
        private static bool IsReviewOnlyPolicy(string policy)
        {
            if (String.IsNullOrWhiteSpace(policy))
                return false;
            return policy.IndexOf("REVIEW_ONLY", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   policy.IndexOf("METADATA_NO_ONE_CLICK", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The checks run in order and the first hit wins. "SCN restore" returns scn_coding before
        /// the backup/restore test is reached, and "AdBlue flash" returns flash_programming. These
        /// are substring tests, so any word that contains "scr" also counts as calibration.
        /// </summary>
        private static string InferOperationType(string name, string category)
        {
            string h = ((name ?? String.Empty) + " " + (category ?? String.Empty)).ToLowerInvariant();
            if (h.Contains("flash") || h.Contains("carplay") || h.Contains("android auto"))
                return "flash_programming";
            if (h.Contains("adblue") || h.Contains("scr") || h.Contains("service reset") || h.Contains("calibr"))
                return "calibration_service";
            if (h.Contains("scn"))
                return "scn_coding";
            if (h.Contains("backup") || h.Contains("restore"))
                return "backup_restore";
            return "variant_coding";
        }

        /// <summary>
        /// Gives the dictionary key used for merging and built-in checks; null becomes an empty
        /// key.
        /// </summary>
        private static string NormalizeKey(string name)
        {
            return (name ?? String.Empty).Trim().ToUpperInvariant();
        }

        private static string GetString(Dictionary<string, object> row, string key)
        {
            return GetString(row, key, String.Empty);
        }

        /// <summary>
        /// Non-string values are converted to text, so a number 3 becomes "3". The fallback is used
        /// only for a missing key, a null value or a null or blank key name.
        /// </summary>
        private static string GetString(Dictionary<string, object> row, string key, string fallback)
        {
            if (row == null || String.IsNullOrWhiteSpace(key))
                return fallback;
            object v;
            if (!row.TryGetValue(key, out v) || v == null)
                return fallback;
            string text = Convert.ToString(v);
            return text ?? fallback;
        }

        /// <summary>
        /// Only a JSON array is read; a single string value gives an empty list. Items are trimmed,
        /// and blank ones are dropped.
        /// </summary>
        private static List<string> GetStringList(Dictionary<string, object> row, string key)
        {
            List<string> list = new List<string>();
            if (row == null || String.IsNullOrWhiteSpace(key))
                return list;
            object v;
            if (!row.TryGetValue(key, out v) || v == null)
                return list;
            object[] arr = v as object[] ?? (v as System.Collections.ArrayList)?.ToArray();
            if (arr == null)
                return list;
            foreach (object o in arr)
            {
                string s = Convert.ToString(o);
                if (!String.IsNullOrWhiteSpace(s))
                    list.Add(s.Trim());
            }
            return list;
        }

        /// <summary>
        /// Collects the "path" of each object in "source_documents", then each string in
        /// "source_paths_sample", without removing duplicates. Object paths are kept as written,
        /// while sample strings are trimmed.
        /// </summary>
        private static List<string> GetSourceDocumentPaths(Dictionary<string, object> row)
        {
            List<string> list = new List<string>();
            if (row == null)
                return list;
            object docs;
            if (row.TryGetValue("source_documents", out docs))
            {
                object[] arr = docs as object[];
                if (arr != null)
                {
                    foreach (object o in arr)
                    {
                        Dictionary<string, object> d = o as Dictionary<string, object>;
                        if (d == null)
                            continue;
                        string p = GetString(d, "path");
                        if (!String.IsNullOrWhiteSpace(p))
                            list.Add(p);
                    }
                }
            }
            object sample;
            if (row.TryGetValue("source_paths_sample", out sample))
            {
                object[] arr = sample as object[];
                if (arr != null)
                {
                    foreach (object o in arr)
                    {
                        string s = Convert.ToString(o);
                        if (!String.IsNullOrWhiteSpace(s))
                            list.Add(s.Trim());
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// A mutable record with public fields. Upsert changes cached instances in place, so
        /// changes made after loading show up for every later Load caller.
        /// </summary>
        internal sealed class MercedesCodingProcedureEntry
        {
            public string Id;
            public string Name;
            public string Category;
            public string Detail;
            public string Source;
            public string ExposureMode;
            public string License;
            public string OperationType;
            public List<string> Steps;
            public List<string> Models;
            public List<string> EcuCandidates;
            public List<string> SourceDocuments;
        }
    }
}
