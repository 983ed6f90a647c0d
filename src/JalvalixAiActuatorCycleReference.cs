/*
 * Checks a requested actuator or cycle command against a JSON catalogue and reports whether it may
 * proceed. CompareActivation reads Brand, Model, ECU and the selected row from the context and
 * resolves a target name. FindEntry then looks that name up among the brand's entries, first by id
 * and then by name, with each entry built by ParseEntry from the deserialized JSON. A found entry
 * is checked for brand and ECU/model fit, and its preconditions are evaluated against the
 * context's parameters, battery and fault text. The parsed index is shared static state, reloaded
 * under a lock at most every five minutes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    /// <summary>
    /// Reads Data/AI/source_reference_index.json (actuator and cycle reference catalog).
    /// </summary>
    internal static class JalvalixAiActuatorCycleReference
    {
        /// <summary>
        /// Guards _index and _indexLoaded, so only one thread reloads the catalogue at a time.
        /// </summary>
        private static readonly object Sync = new object();
        private static Dictionary<string, object> _index;
        private static DateTime _indexLoaded = DateTime.MinValue;

        /// <summary>
        /// One catalogue row. Empty Ecus or Models lists mean no restriction, and Risk falls back
        /// to "medium" when the JSON omits it.
        /// </summary>
        internal sealed class RefEntry
        {
            public string Id = string.Empty;
            public string Brand = string.Empty;
            public List<string> Names = new List<string>();
            public List<string> Ecus = new List<string>();
            public List<string> Models = new List<string>();
            public List<string> Preconditions = new List<string>();
            public string Risk = "medium";
            public List<string> SafetyFlags = new List<string>();
            public List<string> Steps = new List<string>();
            public string Notes = string.Empty;
            public int MaxDurationMs;
        }

        internal sealed class CompareResult
        {
            public RefEntry Entry;
            /// <summary>
            /// Starts as true; each failing check sets it to false explicitly.
            /// </summary>
            public bool Matched = true;
            public string Summary = string.Empty;
            public string MismatchDetail = string.Empty;
            public List<string> FailedPreconditions = new List<string>();
            public string PreconditionSummary = string.Empty;
        }

        internal static RefEntry GetActuatorReference(string brand, string model, string ecu, string actuatorIdOrName)
        {
            return FindEntry("actuators", brand, model, ecu, actuatorIdOrName);
        }

        internal static RefEntry GetCycleReference(string brand, string model, string ecu, string cycleIdOrName)
        {
            return FindEntry("cycles", brand, model, ecu, cycleIdOrName);
        }

        internal static CompareResult CompareActuatorActivation(string command, string context)
        {
            return CompareActivation(command, context, actuator: true);
        }

        internal static CompareResult CompareCycleStart(string command, string context)
        {
            return CompareActivation(command, context, actuator: false);
        }

        /// <summary>
        /// Emits one line per applicable entry, for example "- actuator:fuel_pump | fuel pump |
        /// risk=medium". Actuators and cycles each have their own cap of maxEntries.
        /// </summary>
        internal static string BuildAiContextSnippet(string brand, string model, string ecu, int maxEntries)
        {
            StringBuilder sb = new StringBuilder();
            string key = NormalizeBrandKey(brand);
            if (string.IsNullOrWhiteSpace(key))
                return string.Empty;

            int n = 0;
            foreach (RefEntry e in ListBrandEntries("actuators", key))
            {
                if (!EntryAppliesToSession(e, model, ecu))
                    continue;
                sb.AppendLine("- actuator:" + e.Id + " | " + SafeName(e) + " | risk=" + e.Risk);
                // The count is checked after the line is appended, so a maxEntries of zero or less
                // still emits one line per kind when any entry applies.
                if (++n >= maxEntries)
                    break;
            }

            n = 0;
            foreach (RefEntry e in ListBrandEntries("cycles", key))
            {
                if (!EntryAppliesToSession(e, model, ecu))
                    continue;
                sb.AppendLine("- cycle:" + e.Id + " | " + SafeName(e) + " | risk=" + e.Risk);
                if (++n >= maxEntries)
                    break;
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Returns one of three texts: no preconditions, all preconditions passed, or the full
        /// precondition list followed by the failures joined with semicolons.
        /// </summary>
        internal static string DescribePreconditions(RefEntry entry, string context)
        {
            if (entry == null || entry.Preconditions == null || entry.Preconditions.Count == 0)
                return "No special preconditions in reference index.";

            List<string> failed = EvaluatePreconditions(entry, context);
            if (failed.Count == 0)
                return "Preconditions checked: " + string.Join(", ", entry.Preconditions.ToArray()) + " — OK.";

            return "Preconditions: " + string.Join(", ", entry.Preconditions.ToArray())
                + ". Issues: " + string.Join("; ", failed.ToArray());
        }

        /// <summary>
        /// Each precondition name is trimmed and lower-cased before it is compared. Names that
        /// match no branch, and blank names, are ignored. A null entry gives an empty list, which
        /// callers read as all preconditions passed.
        /// </summary>
        internal static List<string> EvaluatePreconditions(RefEntry entry, string context)
        {
            List<string> failed = new List<string>();
            if (entry == null || entry.Preconditions == null)
                return failed;

            // A simulated session waives both the connection and the ignition checks.
            bool connected = JalvalixAiContextFields.GetBool(context, "ECUConnected");
            bool simulation = JalvalixAiContextFields.GetBool(context, "Simulation");
            // The multi-line section is tried first, and the single-line value is the fallback.
            string parameters = JalvalixAiContextFields.GetMultilineSection(context, "Parameters");
            if (string.IsNullOrWhiteSpace(parameters))
                parameters = JalvalixAiContextFields.Get(context, "Parameters");

            string battery = JalvalixAiContextFields.Get(context, "Battery");

            foreach (string raw in entry.Preconditions)
            {
                string p = (raw ?? string.Empty).Trim().ToLowerInvariant();
                if (p.Length == 0)
                    continue;

                // The checks form an else-if chain, so each precondition adds at most one failure.
                if (p == "ecu_connected" && !connected && !simulation)
                    failed.Add("ECU must be connected");
                else if (p == "ignition_on" && !connected && !simulation
                         && !ContextSuggestsIgnitionOn(parameters))
                    failed.Add("Ignition ON required");
                else if (p == "engine_off" && ContextSuggestsEngineRunning(parameters))
                    failed.Add("Engine must be OFF");
                else if (p == "vehicle_stationary" || p == "speed_zero")
                {
                    if (ContextSuggestsVehicleMoving(parameters))
                        failed.Add("Vehicle must be stationary (speed 0)");
                }
                else if (p == "voltage_ok" && !ContextSuggestsVoltageOk(battery))
                    failed.Add("Battery voltage should be 12.5V+ with stable supply");
                else if (p == "no_blocking_dtcs" && ContextHasBlockingDtcs(context))
                    failed.Add("Blocking DTCs present — clear or resolve before cycle");
            }

            return failed;
        }

        /// <summary>
        /// A null entry counts as high risk, so callers that gate on risk treat an unknown entry as
        /// the strictest case.
        /// </summary>
        internal static bool IsHighRiskEntry(RefEntry entry)
        {
            if (entry == null)
                return true;
            string risk = (entry.Risk ?? string.Empty).Trim().ToLowerInvariant();
            return risk == "high" || risk == "blocked";
        }

        /// <summary>
        /// Matches "medium" and "high", and a null entry also returns true.
        /// </summary>
        internal static bool IsMediumRiskEntry(RefEntry entry)
        {
            if (entry == null)
                return true;
            string risk = (entry.Risk ?? string.Empty).Trim().ToLowerInvariant();
            return risk == "medium" || risk == "high";
        }

        /// <summary>
        /// Builds the verdict in a fixed order. An unresolved target is reported first. A target
        /// missing from the catalogue falls back to matching the grid row. Next come the
        /// cross-brand and ECU/model checks, and last the preconditions. Each early return leaves
        /// Entry null.
        /// </summary>
        private static CompareResult CompareActivation(string command, string context, bool actuator)
        {
            CompareResult result = new CompareResult();
            string token = JalvalixAiCommands.BaseToken(command);
            string arg = JalvalixAiCommands.Argument(command);
            string brand = JalvalixAiContextFields.Get(context, "Brand");
            string model = JalvalixAiContextFields.Get(context, "Model");
            string ecu = JalvalixAiContextFields.Get(context, "ECU");
            string brandKey = NormalizeBrandKey(brand);
            // The command argument takes priority, and the selected grid row is used only when the
            // argument is blank.
            string targetName = ResolveTargetName(token, arg, context, actuator);

            RefEntry entry = actuator
                ? GetActuatorReference(brand, model, ecu, targetName)
                : GetCycleReference(brand, model, ecu, targetName);

            if (entry == null)
            {
                if (string.IsNullOrWhiteSpace(targetName))
                {
                    result.Matched = false;
                    result.Summary = actuator ? "No actuator selected" : "No cycle selected";
                    result.MismatchDetail = actuator
                        ? "Select an actuator row or specify ACTUATOR_* with the actuator name."
                        : "Select a cycle row or specify CYCLE_* with the cycle name.";
                    return result;
                }

                // Here Matched depends only on whether the selected grid row agrees with the
                // requested name.
                result.Summary = (actuator ? "Actuator" : "Cycle")
                                 + " not in reference index — using grid/catalog context only.";
                result.MismatchDetail = "Reference index has no entry for \"" + SafeLabel(targetName) + "\" on "
                                         + SafeLabel(brand) + " / " + SafeLabel(ecu) + ".";
                result.Matched = ContextRowMatches(context, actuator, targetName);
                if (!result.Matched)
                    result.MismatchDetail += " Selected grid row does not match the requested name.";
                return result;
            }

            // ParseEntry defaults Brand to the brand key the entry was listed under. A mismatch
            // can therefore only arise when the catalogue's brand_only names a different brand.
            if (!string.IsNullOrWhiteSpace(entry.Brand)
                && !string.Equals(NormalizeBrandKey(entry.Brand), brandKey, StringComparison.OrdinalIgnoreCase))
            {
                result.Matched = false;
                result.Summary = "Cross-brand " + (actuator ? "actuator" : "cycle") + " blocked";
                result.MismatchDetail = SafeName(entry) + " is defined for " + entry.Brand + " only — current brand is "
                                         + SafeLabel(brand) + ".";
                return result;
            }

            if (!EntryAppliesToSession(entry, model, ecu))
            {
                result.Matched = false;
                result.Summary = (actuator ? "Actuator" : "Cycle") + " not valid for this ECU/model";
                result.MismatchDetail = SafeName(entry) + " is not catalogued for ECU " + SafeLabel(ecu) + ".";
                return result;
            }

            result.Entry = entry;
            result.Summary = "Reference match: " + SafeName(entry) + " (" + entry.Id + ") for " + SafeLabel(ecu) + ".";
            // Preconditions are always evaluated for a matched entry. They flip Matched only for
            // the write tokens accepted by IsWriteToken, so other commands still report the
            // failures and pass.
            result.FailedPreconditions = EvaluatePreconditions(entry, context);
            result.PreconditionSummary = DescribePreconditions(entry, context);

            if (result.FailedPreconditions.Count > 0 && IsWriteToken(token))
            {
                result.Matched = false;
                result.MismatchDetail = string.Join("; ", result.FailedPreconditions.ToArray());
            }

            return result;
        }

        private static bool IsWriteToken(string token)
        {
            switch (token)
            {
                case "ACTUATOR_ACTIVATE":
                case "ACTIVATE_OUTPUT":
                case "RUN_SELECTED_ACTUATOR":
                case "CYCLE_START":
                case "ROUTINE_RUN":
                case "CYCLE_STEP":
                case "RUN_SELECTED_CYCLE":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Example: a selected row "Fuel pump | relay" gives "Fuel pump". A row that begins with
        /// '|' has its separator at index 0, so the whole row is kept.
        /// </summary>
        private static string ResolveTargetName(string token, string arg, string context, bool actuator)
        {
            if (!string.IsNullOrWhiteSpace(arg))
                return arg.Trim();

            string grid = actuator ? "SelectedActuator" : "SelectedCycle";
            string row = JalvalixAiContextFields.Get(context, grid);
            if (string.IsNullOrWhiteSpace(row))
                return string.Empty;

            int paren = row.IndexOf('|');
            string head = paren > 0 ? row.Substring(0, paren) : row;
            return head.Trim();
        }

        /// <summary>
        /// The match works in both directions: the row may contain the target name, or the target
        /// name may contain the row's first cell. Either way the comparison ignores case.
        /// </summary>
        private static bool ContextRowMatches(string context, bool actuator, string targetName)
        {
            if (string.IsNullOrWhiteSpace(targetName))
                return false;
            string grid = actuator ? "SelectedActuator" : "SelectedCycle";
            string row = JalvalixAiContextFields.Get(context, grid);
            if (string.IsNullOrWhiteSpace(row))
                return false;
            return row.IndexOf(targetName, StringComparison.OrdinalIgnoreCase) >= 0
                   || targetName.IndexOf(row.Split('|')[0].Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An exact id match, ignoring case, wins first, but only if it fits the session's ECU and
        /// model. Otherwise the first fitting entry whose names or SafeName contain the needle is
        /// returned, so the JSON order decides ties.
        /// </summary>
        private static RefEntry FindEntry(string kind, string brand, string model, string ecu, string idOrName)
        {
            string brandKey = NormalizeBrandKey(brand);
            if (string.IsNullOrWhiteSpace(brandKey) || string.IsNullOrWhiteSpace(idOrName))
                return null;

            string needle = idOrName.Trim();
            RefEntry byId = ListBrandEntries(kind, brandKey)
                .FirstOrDefault(e => e != null && string.Equals(e.Id, needle, StringComparison.OrdinalIgnoreCase));
            if (byId != null && EntryAppliesToSession(byId, model, ecu))
                return byId;

            foreach (RefEntry e in ListBrandEntries(kind, brandKey))
            {
                if (e == null || !EntryAppliesToSession(e, model, ecu))
                    continue;
                if (e.Names != null && e.Names.Any(n => ContainsToken(n, needle)))
                    return e;
                if (ContainsToken(SafeName(e), needle))
                    return e;
            }

            return null;
        }

        /// <summary>
        /// Expects the JSON shape kind → brand key → list of entry objects. Any missing or mistyped
        /// level yields nothing. Because this is an iterator, the index is checked or reloaded when
        /// enumeration starts, and entries are parsed again on every pass.
        /// </summary>
        private static IEnumerable<RefEntry> ListBrandEntries(string kind, string brandKey)
        {
            EnsureIndexLoaded();
            if (_index == null)
                yield break;

            object root;
            if (!_index.TryGetValue(kind, out root) || root == null)
                yield break;

            Dictionary<string, object> byBrand = root as Dictionary<string, object>;
            if (byBrand == null)
                yield break;

            object brandObj;
            if (!byBrand.TryGetValue(brandKey, out brandObj) || brandObj == null)
                yield break;

            foreach (object row in EnumerateJsonList(brandObj))
            {
                RefEntry e = ParseEntry(row, brandKey);
                if (e != null)
                    yield return e;
            }
        }

        /// <summary>
        /// Accepts the list either as an ArrayList or as an object array. Any other value yields no
        /// rows.
        /// </summary>
        private static IEnumerable<object> EnumerateJsonList(object brandObj)
        {
            ArrayList list = brandObj as ArrayList;
            if (list != null)
            {
                foreach (object o in list)
                    yield return o;
                yield break;
            }

            object[] arr = brandObj as object[];
            if (arr != null)
            {
                foreach (object o in arr)
                    yield return o;
            }
        }

        /// <summary>
        /// Non-object rows return null and ListBrandEntries skips them.
        /// </summary>
        private static RefEntry ParseEntry(object item, string brandKey)
        {
            Dictionary<string, object> map = item as Dictionary<string, object>;
            if (map == null)
                return null;

            RefEntry e = new RefEntry
            {
                Id = GetString(map, "id"),
                Brand = GetString(map, "brand_only", brandKey),
                Risk = GetString(map, "risk", "medium"),
                MaxDurationMs = GetInt(map, "max_duration_ms"),
                Notes = GetString(map, "notes")
            };
            e.Names = GetStringList(map, "names");
            e.Ecus = GetStringList(map, "ecus");
            e.Models = GetStringList(map, "models");
            e.Preconditions = GetStringList(map, "preconditions");
            e.SafetyFlags = GetStringList(map, "safety_flags");
            e.Steps = GetStringList(map, "steps");

            // Without names, the id becomes the display name with underscores replaced by spaces,
            // so "fuel_pump" gives "fuel pump".
            if (e.Names.Count == 0 && !string.IsNullOrWhiteSpace(e.Id))
                e.Names.Add(e.Id.Replace('_', ' '));
            return e;
        }

        private static bool EntryAppliesToSession(RefEntry e, string model, string ecu)
        {
            if (e == null)
                return false;
            if (e.Ecus != null && e.Ecus.Count > 0
                && !e.Ecus.Any(x => WildcardMatch(ecu, x)))
                return false;
            if (e.Models != null && e.Models.Count > 0
                && !e.Models.Any(x => WildcardMatch(model, x)))
                return false;
            return true;
        }

        /// <summary>
        /// Matching is a substring test in either direction, ignoring case. Pattern "ME9" matches
        /// ECU "ME9.7", and ECU "ME" also matches pattern "ME9.7". A blank or "*" pattern matches
        /// anything, while a blank ECU or model matches nothing else.
        /// </summary>
        private static bool WildcardMatch(string haystack, string pattern)
        {
            if (string.IsNullOrWhiteSpace(pattern) || pattern == "*")
                return true;
            if (string.IsNullOrWhiteSpace(haystack))
                return false;
            return haystack.IndexOf(pattern.Trim(), StringComparison.OrdinalIgnoreCase) >= 0
                   || pattern.IndexOf(haystack.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void EnsureIndexLoaded()
        {
            lock (Sync)
            {
                // The cache lasts five minutes from the last load. A failed load caches an empty
                // dictionary, so the file is retried only after that interval.
                if (_index != null && (DateTime.UtcNow - _indexLoaded).TotalMinutes < 5)
                    return;
                _index = LoadIndex();
                _indexLoaded = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// The first candidate file that exists and parses to a JSON object wins. Read and parse
        /// errors are swallowed so the next path is tried, and an empty dictionary means no
        /// catalogue.
        /// </summary>
        private static Dictionary<string, object> LoadIndex()
        {
            foreach (string path in ResolveIndexPaths())
            {
                try
                {
                    if (!File.Exists(path))
                        continue;
                    string json = File.ReadAllText(path, Encoding.UTF8);
                    // The length limit is raised to its maximum, so a large catalogue is not
                    // rejected by the serializer's default limit.
                    JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                    object root = ser.DeserializeObject(json);
                    Dictionary<string, object> map = root as Dictionary<string, object>;
                    if (map != null)
                        return map;
                }
                catch
                {
                }
            }

            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Candidates are tried in order. The last one climbs four directory levels above the base
        /// directory and is normalized with GetFullPath.
        /// </summary>
        private static IEnumerable<string> ResolveIndexPaths()
        {
            string exeDir = AppDomain.CurrentDomain.BaseDirectory ?? string.Empty;
            yield return Path.Combine(exeDir, "Data", "AI", "source_reference_index.json");
            yield return Path.Combine(exeDir, "..", "Data", "AI", "source_reference_index.json");
            yield return Path.Combine(exeDir, "SCR", "Data", "AI", "source_reference_index.json");

            string repoGuess = Path.GetFullPath(Path.Combine(
                exeDir, "..", "..", "..", "..", "Data", "AI", "source_reference_index.json"));
            yield return repoGuess;
        }

        /// <summary>
        /// Known brands map to fixed keys by substring. "MB " needs text after it once trimmed, so
        /// "MB AMG" maps to mercedes but a bare "MB" does not. Other brands are lower-cased with
        /// spaces and hyphens removed, so "Rolls-Royce" gives "rollsroyce".
        /// </summary>
        private static string NormalizeBrandKey(string brand)
        {
            if (string.IsNullOrWhiteSpace(brand))
                return string.Empty;

            string t = brand.Trim().ToLowerInvariant();
            if (t.Contains("mercedes") || t.Contains("mb "))
                return "mercedes";
            if (t.Contains("ferrari"))
                return "ferrari";
            if (t.Contains("lamborghini") || t.Contains("lambo"))
                return "lamborghini";
            if (t.Contains("maserati"))
                return "maserati";
            if (t.Contains("aston"))
                return "astonmartin";
            if (t.Contains("porsche"))
                return "porsche";

            return t.Replace(" ", string.Empty).Replace("-", string.Empty);
        }

        /// <summary>
        /// Returns the first name, or the id when there are no names, and never null for a non-null
        /// entry.
        /// </summary>
        private static string SafeName(RefEntry e)
        {
            if (e == null)
                return string.Empty;
            if (e.Names != null && e.Names.Count > 0)
                return e.Names[0];
            return e.Id ?? string.Empty;
        }

        private static bool ContainsToken(string haystack, string needle)
        {
            if (string.IsNullOrWhiteSpace(haystack) || string.IsNullOrWhiteSpace(needle))
                return false;
            return haystack.IndexOf(needle.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// A blank value becomes "(not set)". Any other value is trimmed and passed through
        /// JalvalixAiSanitize.ForEvaluationComment before it is put into result text.
        /// </summary>
        private static string SafeLabel(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "(not set)";
            return JalvalixAiSanitize.ForEvaluationComment(value.Trim());
        }

        private static string GetString(Dictionary<string, object> map, string key)
        {
            return GetString(map, key, string.Empty);
        }

        private static string GetString(Dictionary<string, object> map, string key, string fallback)
        {
            if (map == null || !map.ContainsKey(key) || map[key] == null)
                return fallback;
            return Convert.ToString(map[key]).Trim();
        }

        /// <summary>
        /// A value that is not an integer, such as "1500.5" or "abc", gives 0, as does a missing
        /// key.
        /// </summary>
        private static int GetInt(Dictionary<string, object> map, string key)
        {
            if (map == null || !map.ContainsKey(key) || map[key] == null)
                return 0;
            int v;
            if (!int.TryParse(Convert.ToString(map[key]), out v))
                return 0;
            return v;
        }

        private static List<string> GetStringList(Dictionary<string, object> map, string key)
        {
            List<string> list = new List<string>();
            if (map == null || !map.ContainsKey(key) || map[key] == null)
                return list;

            // For an ArrayList, every element is converted to text, and blank elements are
            // dropped.
            ArrayList arr = map[key] as ArrayList;
            if (arr != null)
            {
                foreach (object o in arr)
                {
                    string s = Convert.ToString(o);
                    if (!string.IsNullOrWhiteSpace(s))
                        list.Add(s.Trim());
                }
                return list;
            }

            // Any non-list value is kept as a one-element list.
            string single = Convert.ToString(map[key]);
            if (!string.IsNullOrWhiteSpace(single))
                list.Add(single.Trim());
            return list;
        }

        private static bool ContextSuggestsEngineRunning(string parameters)
        {
            if (string.IsNullOrWhiteSpace(parameters))
                return false;
            string p = parameters.ToLowerInvariant();
            // A plain "engine running" mention counts unless it is written as ": no" or "=no".
            if (p.Contains("engine running") && !p.Contains("engine running: no") && !p.Contains("engine running=no"))
                return true;
            if (p.Contains("rpm") || p.Contains("engine speed"))
            {
                foreach (string raw in parameters.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = raw.ToLowerInvariant();
                    if (!line.Contains("rpm") && !line.Contains("engine speed"))
                        continue;
                    // Only lines that mention rpm or engine speed are examined. "RPM: 750" gives
                    // 750, which is above 400 and so counts as running, while "RPM: 0" does not.
                    double rpm = ExtractLeadingNumber(raw);
                    if (rpm > 400)
                        return true;
                }
            }
            return false;
        }

        private static bool ContextSuggestsVehicleMoving(string parameters)
        {
            if (string.IsNullOrWhiteSpace(parameters))
                return false;
            foreach (string raw in parameters.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = raw.ToLowerInvariant();
                if (!line.Contains("speed") && !line.Contains("velocity") && !line.Contains("km/h"))
                    continue;
                if (line.Contains("engine speed") || line.Contains("rpm"))
                    continue;
                double spd = ExtractLeadingNumber(raw);
                // The first number on a line that mentions speed, velocity or km/h must exceed 3.
                // "Vehicle speed 2 km/h" counts as stationary and "12 km/h" as moving.
                if (spd > 3)
                    return true;
            }
            return false;
        }

        private static bool ContextSuggestsIgnitionOn(string parameters)
        {
            if (string.IsNullOrWhiteSpace(parameters))
                return false;
            string p = parameters.ToLowerInvariant();
            return p.Contains("ignition on") || p.Contains("ignition: on") || p.Contains("terminal 15 on");
        }

        private static bool ContextSuggestsVoltageOk(string battery)
        {
            if (string.IsNullOrWhiteSpace(battery) || battery.IndexOf("not available", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            double v = ExtractLeadingNumber(battery);
            // A reading of zero or below passes, and this covers text with no number. For example,
            // 11.8 fails while 12.0 passes.
            return v <= 0 || v >= 12.0;
        }

        /// <summary>
        /// Reads only the single-line Faults value and needs both substrings, "U0" and
        /// "communication", ignoring case. A list with only one of them does not block.
        /// </summary>
        private static bool ContextHasBlockingDtcs(string context)
        {
            string faults = JalvalixAiContextFields.Get(context, "Faults");
            if (string.IsNullOrWhiteSpace(faults))
                return false;
            return faults.IndexOf("U0", StringComparison.OrdinalIgnoreCase) >= 0
                   && faults.IndexOf("communication", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Collects the first run of digits and dots and parses it with the invariant culture.
        /// "Battery: 12.4 V" gives 12.4, while a run such as "1.2.3" fails to parse and gives 0.
        /// </summary>
        private static double ExtractLeadingNumber(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return 0;
            StringBuilder digits = new StringBuilder();
            bool sawDigit = false;
            foreach (char ch in line)
            {
                if (char.IsDigit(ch) || ch == '.')
                {
                    digits.Append(ch);
                    sawDigit = true;
                }
                else if (sawDigit)
                    break;
            }

            double d;
            if (!double.TryParse(digits.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return 0;
            return d;
        }
    }
}
