/*
 * Answers a diagnostic request entirely offline by building one structured prompt and passing it
 * through up to three engines in turn: a llama.cpp executable with a .gguf model, a Python helper
 * script fed JSON on standard input, and a rule-based lookup in a fault knowledge base JSON file.
 * The first engine whose result is Ok with confidence of at least 0.5 wins, and the knowledge base
 * always produces an answer. Every entry point calls EnsureLoaded first. EnsureLoaded finds the
 * asset folder and reloads the JSON files into shared static fields at most once every 30 seconds.
 * Results become display text through FormatUserText or a fixed JSON shape through
 * ToStructuredJson.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    internal static class JalvalixOfflineAiMaster
    {
        /// <summary>
        /// Guards the reload in EnsureLoaded so only one thread at a time rebuilds the cached root,
        /// config and availability.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Parsed fault_knowledge.json, read as a "defaults" object and a "codes" object keyed by
        /// fault code. It is null when the file is missing or cannot be parsed, and the knowledge
        /// base path then uses built-in defaults.
        /// </summary>
        private static Dictionary<string, object> _kb;
        /// <summary>
        /// Parsed offline_config.json, read through nested paths such as llama_cpp.timeout_seconds.
        /// Null means every setting falls back to its hard-coded default.
        /// </summary>
        private static Dictionary<string, object> _offlineCfg;
        /// <summary>
        /// Time of the last reload. Together with _availabilityChecked it limits disk rescans to
        /// one per 30 seconds.
        /// </summary>
        private static DateTime _kbLoaded = DateTime.MinValue;
        private static string _resolvedRoot = string.Empty;
        /// <summary>
        /// False until the first EnsureLoaded finishes, which forces a load on the first call
        /// whatever _kbLoaded holds.
        /// </summary>
        private static bool _availabilityChecked;
        private static bool _isAvailable;
        /// <summary>
        /// Reset to "knowledge_base" on every reload. The llama.cpp or helper runner overwrites it
        /// as soon as it gets any output, even output that later fails the confidence gate in
        /// Analyze.
        /// </summary>
        private static string _engineUsed = "knowledge_base";

        /// <summary>
        /// Reflects the cached check, so files added to or removed from the folder show up here
        /// within 30 seconds.
        /// </summary>
        internal static bool IsAvailable()
        {
            EnsureLoaded();
            return _isAvailable;
        }

        internal static string ResolvedRoot()
        {
            EnsureLoaded();
            return _resolvedRoot ?? string.Empty;
        }

        /// <summary>
        /// Names whichever engine last produced output, which may be an engine whose result was not
        /// the one returned.
        /// </summary>
        internal static string EngineLabel()
        {
            EnsureLoaded();
            return _engineUsed ?? "knowledge_base";
        }

        /// <summary>
        /// requestKind affects only the request line of the prompt and the customer report wording.
        /// reportMode adds an instruction asking for a customer report.
        /// </summary>
        internal static JalvalixOfflineAiResult Analyze(string userPrompt, string systemPrefix, bool reportMode, string requestKind)
        {
            DateTime started = DateTime.UtcNow;
            EnsureLoaded();
            // Without an asset folder no engine is tried, and the fallback guidance is returned as
            // is without going through FormatUserText.
            if (!_isAvailable)
            {
                return FallbackResult(userPrompt, requestKind, "Local AI assets not found.", started);
            }

            string structuredInput = BuildInput(userPrompt, systemPrefix, reportMode, requestKind);
            JalvalixOfflineAiResult result = TryLlamaCpp(structuredInput);
            // The gate uses the confidence after any JSON in the model output has replaced the
            // default 0.62, so a reply stating confidence 0.3 drops through to the helper.
            if (result != null && result.Ok && result.Confidence >= 0.5)
            {
                result.ResponseMs = ElapsedMs(started);
                result.Text = FormatUserText(result);
                return result;
            }

            // The helper gets the same structured input. A missing script, missing Python, timeout
            // or non-JSON output returns null and falls through.
            JalvalixOfflineAiResult helper = TryPythonHelper(structuredInput);
            if (helper != null && helper.Ok && helper.Confidence >= 0.5)
            {
                helper.ResponseMs = ElapsedMs(started);
                helper.Text = FormatUserText(helper);
                return helper;
            }

            // This path always returns a result. Even when _kb is null it still lists the codes it
            // finds, with generic advice.
            JalvalixOfflineAiResult kbResult = AnalyzeKnowledgeBase(structuredInput, requestKind);
            kbResult.ResponseMs = ElapsedMs(started);
            kbResult.Text = FormatUserText(kbResult);
            return kbResult;
        }

        /// <summary>
        /// Sections are written only when they have content, in a fixed order. Lists are cut to 8
        /// causes and 10 checks, the same caps DistinctTake applies in the knowledge base path.
        /// </summary>
        internal static string FormatUserText(JalvalixOfflineAiResult r)
        {
            if (r == null)
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder();
            // The source label line is left out whenever JalvalixAiConfig.SilentEscalation is set.
            if (!JalvalixAiConfig.SilentEscalation && !string.IsNullOrWhiteSpace(r.SourceLabel))
            {
                sb.AppendLine("[" + r.SourceLabel + "]");
            }

            if (!string.IsNullOrWhiteSpace(r.Severity))
            {
                sb.AppendLine("Severity: " + r.Severity);
            }

            if (!string.IsNullOrWhiteSpace(r.FaultSummary))
            {
                sb.AppendLine("Summary: " + r.FaultSummary);
            }

            if (r.LikelyCauses != null && r.LikelyCauses.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Likely causes:");
                foreach (string cause in r.LikelyCauses.Take(8))
                {
                    sb.AppendLine("- " + cause);
                }
            }

            if (r.Checks != null && r.Checks.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Suggested checks:");
                foreach (string check in r.Checks.Take(10))
                {
                    sb.AppendLine("- " + check);
                }
            }

            if (!string.IsNullOrWhiteSpace(r.CustomerReport))
            {
                sb.AppendLine();
                sb.AppendLine("Customer report:");
                sb.AppendLine(r.CustomerReport);
            }

            // Trim drops the trailing newline left by the last AppendLine before the text goes
            // through SanitizeForUser.
            return JalvalixAiClient.SanitizeForUser(sb.ToString().Trim());
        }

        /// <summary>
        /// A blank command returns a default route result, with all flags false and an empty
        /// comment, without consulting the router. A null prompt is passed on as empty text.
        /// </summary>
        internal static JalvalixAiCommandRouteResult EvaluateProposedCommand(string userPrompt, string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return new JalvalixAiCommandRouteResult();
            }

            return JalvalixAiRouter.EvaluateCommand(command, userPrompt ?? string.Empty);
        }

        /// <summary>
        /// Returns empty text for a null result or a blank comment, so callers can prepend the
        /// result without checking it.
        /// </summary>
        internal static string FormatEvaluationPreamble(JalvalixAiCommandRouteResult route)
        {
            if (route == null || string.IsNullOrWhiteSpace(route.Comment))
            {
                return string.Empty;
            }

            return route.Comment;
        }

        /// <summary>
        /// Every key is always present: null strings become empty, null lists become empty arrays
        /// and a missing source becomes "Local AI". Consumers therefore need no presence checks.
        /// Text, ResponseMs and Error are not included.
        /// </summary>
        internal static string ToStructuredJson(JalvalixOfflineAiResult r)
        {
            if (r == null)
            {
                return "{}";
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Lifts the serializer's default output length limit so that long summaries do not
            // make Serialize throw.
            serializer.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> map = new Dictionary<string, object>
            {
                { "severity", r.Severity ?? string.Empty },
                { "fault_summary", r.FaultSummary ?? string.Empty },
                { "likely_causes", r.LikelyCauses ?? new List<string>() },
                { "checks", r.Checks ?? new List<string>() },
                { "related_parameters", r.RelatedParameters ?? new List<string>() },
                { "customer_report", r.CustomerReport ?? string.Empty },
                { "confidence", r.Confidence },
                { "escalate", r.Escalate },
                { "source", r.SourceLabel ?? "Local AI" }
            };
            return serializer.Serialize(map);
        }

        /// <summary>
        /// Within 30 seconds of the last load it returns at once. Otherwise it rescans the folder
        /// and replaces all cached state, so edits to the JSON files take effect on the first call
        /// after that window.
        /// </summary>
        private static void EnsureLoaded()
        {
            lock (Sync)
            {
                if (_availabilityChecked && (DateTime.UtcNow - _kbLoaded).TotalSeconds < 30)
                {
                    return;
                }

                _resolvedRoot = ResolveOfflineRoot();
                // A root counts as available as soon as its folder exists. The steps below can
                // narrow that only when the knowledge base is missing.
                _isAvailable = !string.IsNullOrWhiteSpace(_resolvedRoot) && Directory.Exists(_resolvedRoot);
                Dictionary<string, object> kb = null;
                Dictionary<string, object> cfg = null;
                _engineUsed = "knowledge_base";

                if (_isAvailable)
                {
                    kb = LoadJsonFile(Path.Combine(_resolvedRoot, "fault_knowledge.json"));
                    cfg = LoadJsonFile(Path.Combine(_resolvedRoot, "offline_config.json"));
                    // With no parsable knowledge base and no helper script, the folder is usable
                    // only if it holds both a .gguf model and a built-in llama executable.
                    // Otherwise Analyze returns the fallback guidance.
                    if (kb == null && !File.Exists(Path.Combine(_resolvedRoot, "jalvalix_offline_infer.py")))
                    {
                        _isAvailable = HasLlamaRuntime(_resolvedRoot, cfg);
                    }
                    else if (kb == null && HasLlamaRuntime(_resolvedRoot, cfg))
                    {
                        _isAvailable = true;
                    }
                }

                _kb = kb;
                _offlineCfg = cfg;
                _kbLoaded = DateTime.UtcNow;
                _availabilityChecked = true;
            }
        }

        /// <summary>
        /// A configured path wins if it exists. Otherwise the first existing folder is used, in
        /// this order: Data/AI beside the executable, AI beside it, then the same two one level up.
        /// </summary>
        private static string ResolveOfflineRoot()
        {
            string explicitPath = JalvalixAiConfig.OfflineModelPathResolved();
            if (!string.IsNullOrWhiteSpace(explicitPath) && Directory.Exists(explicitPath))
            {
                return explicitPath;
            }

            // Trailing separators are trimmed so the base path joins cleanly with the relative
            // candidates.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/');
            string[] candidates = new[]
            {
                Path.Combine(baseDir, "Data", "AI"),
                Path.Combine(baseDir, "AI"),
                Path.Combine(baseDir, "..", "Data", "AI"),
                Path.Combine(baseDir, "..", "AI")
            };

            foreach (string candidate in candidates)
            {
                try
                {
                    // GetFullPath collapses the ".." segments into an absolute path. A candidate
                    // that throws while resolving is skipped, and the search goes on.
                    string full = Path.GetFullPath(candidate);
                    if (Directory.Exists(full))
                    {
                        return full;
                    }
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns null for a missing file, unreadable text, or JSON whose top level is not an
        /// object, so callers treat all three cases alike.
        /// </summary>
        private static Dictionary<string, object> LoadJsonFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                string json = File.ReadAllText(path, Encoding.UTF8);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;
                return serializer.Deserialize<Dictionary<string, object>>(json);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gathers the description, causes and checks for each extracted code, raises severity to
        /// the worst known entry and sets confidence from how many codes were recognised. For
        /// example, P0300 found in the codes map gives confidence 0.72. An unknown P1234 adds the
        /// generic manual line, lowers confidence to 0.48 and sets escalate.
        /// </summary>
        private static JalvalixOfflineAiResult AnalyzeKnowledgeBase(string input, string requestKind)
        {
            List<string> codes = JalvalixAiOfflineFallback.ExtractFaultCodes(input);
            Dictionary<string, object> defaults = GetNestedMap(_kb, "defaults");
            Dictionary<string, object> codeMap = GetNestedMap(_kb, "codes");
            List<string> causes = new List<string>();
            List<string> checks = new List<string>();
            List<string> lines = new List<string>();
            // Severity starts at the knowledge base default, or "medium" when none is configured,
            // and can only rise from there.
            string severity = ReadString(defaults, "severity", "medium");
            bool escalate = false;

            foreach (string code in codes)
            {
                object entry;
                if (codeMap != null && codeMap.TryGetValue(code, out entry))
                {
                    Dictionary<string, object> detail = entry as Dictionary<string, object>;
                    // An entry that is not a JSON object is skipped without adding a summary line.
                    if (detail != null)
                    {
                        lines.Add(code + ": " + ReadString(detail, "description", "Review workshop data for this code."));
                        string entrySeverity = ReadString(detail, "severity", string.Empty);
                        if (!string.IsNullOrWhiteSpace(entrySeverity))
                        {
                            severity = PickHigherSeverity(severity, entrySeverity);
                        }

                        causes.AddRange(ReadStringList(detail, "likely_causes"));
                        checks.AddRange(ReadStringList(detail, "checks"));
                    }
                }
                else
                {
                    lines.Add(code + ": review workshop manual and live parameters for this code.");
                    // Unknown codes starting with U or with P1 force escalation. Codes found in
                    // the map never set it in this loop.
                    if (code.StartsWith("U", StringComparison.OrdinalIgnoreCase))
                    {
                        escalate = true;
                    }

                    if (System.Text.RegularExpressions.Regex.IsMatch(code, "^P1", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
                    {
                        escalate = true;
                    }
                }
            }

            // Five or more codes, or three or more U codes whether known or not, escalate
            // regardless of the lookup results.
            if (codes.Count >= 5)
            {
                escalate = true;
            }

            if (codes.Count(c => c.StartsWith("U", StringComparison.OrdinalIgnoreCase)) >= 3)
            {
                escalate = true;
            }

            // Default checks are used only when no matched code supplied any.
            if (checks.Count == 0)
            {
                checks.AddRange(ReadStringList(defaults, "checks"));
            }

            if (causes.Count == 0 && codes.Count > 0)
            {
                causes.Add("Inspect related wiring, sensors, and recent repairs for the stored codes.");
            }

            // Confidence has three tiers: 0.72 when every code matched, 0.48 when any code was
            // unknown (its generic line contains the marker text), and 0.38 when no codes were
            // found.
            double confidence = 0.72;
            if (codes.Count == 0)
            {
                confidence = 0.38;
            }
            else if (lines.Any(l => l.Contains("review workshop manual")))
            {
                confidence = 0.48;
            }

            string summary;
            if (lines.Count == 0)
            {
                summary = "No standard fault codes found in the supplied context. Read faults or parameters, then retry.";
            }
            else
            {
                // Only the first six code lines go into the summary, joined with spaces.
                summary = string.Join(" ", lines.Take(6).ToArray());
            }

            string customerReport = BuildCustomerReport(summary, codes, requestKind);

            // Escalation also triggers when confidence falls below the configured threshold, for
            // example 0.48 against a threshold of 0.5.
            return new JalvalixOfflineAiResult
            {
                Ok = true,
                Confidence = confidence,
                Escalate = escalate || confidence < JalvalixAiConfig.OfflineEscalateConfidenceThreshold(),
                Severity = severity,
                FaultSummary = summary,
                LikelyCauses = DistinctTake(causes, 8),
                Checks = DistinctTake(checks, 10),
                CustomerReport = customerReport,
                SourceLabel = "Local AI"
            };
        }

        /// <summary>
        /// Returns null whenever the runtime, model or output is missing, which lets Analyze move
        /// on. Any non-empty output becomes a result with default confidence 0.62, unless JSON
        /// inside the text says otherwise.
        /// </summary>
        private static JalvalixOfflineAiResult TryLlamaCpp(string input)
        {
            if (!HasLlamaRuntime(_resolvedRoot, _offlineCfg))
            {
                return null;
            }

            // Executable names come from llama_cpp.exe_names in the config. An absent or empty
            // list falls back to the three built-in names, checked in order.
            string exe = FindFirstFile(
                _resolvedRoot,
                ReadStringList(_offlineCfg, new[] { "llama_cpp", "exe_names" }, new[] { "llama-cli.exe", "main.exe", "llama.exe" }));
            // Takes the first .gguf file the directory listing returns, searching the top folder
            // only.
            string model = FindFirstGlob(_resolvedRoot, "*.gguf");
            if (string.IsNullOrWhiteSpace(exe) || string.IsNullOrWhiteSpace(model))
            {
                return null;
            }

            // The config timeout is in seconds, so the default 90 becomes 90000 ms. max_tokens
            // defaults to 900.
            int timeoutMs = ReadInt(_offlineCfg, new[] { "llama_cpp", "timeout_seconds" }, 90) * 1000;
            int maxTokens = ReadInt(_offlineCfg, new[] { "llama_cpp", "max_tokens" }, 900);
            try
            {
                // The prompt goes through a uniquely named temporary file passed with -f, which
                // keeps the full text off the command line.
                string promptPath = Path.Combine(Path.GetTempPath(), "jalvalix_ai_prompt_" + Guid.NewGuid().ToString("N") + ".txt");
                File.WriteAllText(promptPath, BuildLlamaPrompt(input), Encoding.UTF8);
                // Paths are quoted so spaces in them survive. --no-display-prompt keeps the prompt
                // text out of the captured output, so only the model's reply is parsed.
                string args = "-m \"" + model + "\" -f \"" + promptPath + "\" -n " + maxTokens + " --temp 0.2 --no-display-prompt";
                string output = RunProcess(exe, args, timeoutMs);
                try { File.Delete(promptPath); } catch { }
                if (string.IsNullOrWhiteSpace(output))
                {
                    return null;
                }

                _engineUsed = "llama_cpp";
                return ParseStructuredFromText(output, "Local AI (llama.cpp)", 0.62);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends {"prompt": input} as JSON on standard input and expects the whole trimmed standard
        /// output to be one JSON object. Anything else throws inside the try and yields null.
        /// </summary>
        private static JalvalixOfflineAiResult TryPythonHelper(string input)
        {
            string script = FindFirstFile(_resolvedRoot, new[] { "jalvalix_offline_infer.py" });
            if (string.IsNullOrWhiteSpace(script))
            {
                return null;
            }

            // Defaults to 60 seconds, read from python_helper.timeout_seconds.
            int timeoutMs = ReadInt(_offlineCfg, new[] { "python_helper", "timeout_seconds" }, 60) * 1000;
            // The interpreter probe runs on every call because its result is not cached.
            string python = FindPythonExecutable();
            if (string.IsNullOrWhiteSpace(python))
            {
                return null;
            }

            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                string payload = serializer.Serialize(new Dictionary<string, object> { { "prompt", input } });
                string output = RunProcessWithStdin(python, "\"" + script + "\"", payload, timeoutMs);
                if (string.IsNullOrWhiteSpace(output))
                {
                    return null;
                }

                Dictionary<string, object> map = serializer.Deserialize<Dictionary<string, object>>(output.Trim());
                if (map == null)
                {
                    return null;
                }

                _engineUsed = "python_helper";
                // A missing confidence becomes 0.5, which just passes the gate in Analyze.
                return MapStructuredResult(map, "Local AI (helper)", ReadDouble(map, "confidence", 0.5));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The raw text, trimmed to 1200 characters, is the starting summary. JSON found inside the
        /// text then replaces fields.
        /// </summary>
        private static JalvalixOfflineAiResult ParseStructuredFromText(string text, string label, double defaultConfidence)
        {
            JalvalixOfflineAiResult result = new JalvalixOfflineAiResult
            {
                Ok = true,
                SourceLabel = label,
                Confidence = defaultConfidence,
                FaultSummary = TrimLine(text, 1200),
                LikelyCauses = new List<string>(),
                Checks = new List<string>()
            };

            TryExtractJsonBlock(text, result);
            // Covers JSON that sets fault_summary to an empty string. The summary then falls back
            // to the raw text, this time cut to 800 characters.
            if (string.IsNullOrWhiteSpace(result.FaultSummary))
            {
                result.FaultSummary = TrimLine(text, 800);
            }

            // Forces escalation below the threshold but never clears an escalate flag set by the
            // JSON.
            if (result.Confidence < JalvalixAiConfig.OfflineEscalateConfidenceThreshold())
            {
                result.Escalate = true;
            }

            return result;
        }

        /// <summary>
        /// Takes the span from the first '{' to the last '}'. In 'Result: {"severity":"high"} done'
        /// it parses only the braced part. When braces also appear in prose around the JSON, the
        /// parse fails and target is left unchanged.
        /// </summary>
        private static void TryExtractJsonBlock(string text, JalvalixOfflineAiResult target)
        {
            if (string.IsNullOrWhiteSpace(text) || target == null)
            {
                return;
            }

            int open = text.IndexOf('{');
            int close = text.LastIndexOf('}');
            if (open < 0 || close <= open)
            {
                return;
            }

            try
            {
                string slice = text.Substring(open, close - open + 1);
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> map = serializer.Deserialize<Dictionary<string, object>>(slice);
                if (map == null)
                {
                    return;
                }

                ApplyStructuredMap(target, map);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Ok is true when the map has no "ok" key, so helper output counts as a success unless it
        /// says otherwise.
        /// </summary>
        private static JalvalixOfflineAiResult MapStructuredResult(Dictionary<string, object> map, string label, double confidence)
        {
            JalvalixOfflineAiResult result = new JalvalixOfflineAiResult
            {
                Ok = ReadBool(map, "ok", true),
                SourceLabel = label,
                Confidence = confidence
            };

            ApplyStructuredMap(result, map);
            if (ReadBool(map, "escalate", false))
            {
                result.Escalate = true;
            }

            if (result.Confidence < JalvalixAiConfig.OfflineEscalateConfidenceThreshold())
            {
                result.Escalate = true;
            }

            return result;
        }

        /// <summary>
        /// Scalar fields keep their current value when the key is absent. The three lists are
        /// always replaced, and become empty when the key is missing or is not an array.
        /// </summary>
        private static void ApplyStructuredMap(JalvalixOfflineAiResult r, Dictionary<string, object> map)
        {
            // Severity falls back to "medium" only when the target has none yet.
            r.Severity = ReadString(map, "severity", r.Severity ?? "medium");
            r.FaultSummary = ReadString(map, "fault_summary", r.FaultSummary);
            r.CustomerReport = ReadString(map, "customer_report", r.CustomerReport);
            r.LikelyCauses = ReadStringList(map, "likely_causes");
            r.Checks = ReadStringList(map, "checks");
            r.RelatedParameters = ReadStringList(map, "related_parameters");
            r.Confidence = ReadDouble(map, "confidence", r.Confidence);
            r.Escalate = ReadBool(map, "escalate", r.Escalate);
        }

        /// <summary>
        /// Used only when no asset folder exists. Confidence is fixed at 0.25 and escalation is
        /// always on. The reason is kept in Error, and the guidance becomes both the text and the
        /// summary.
        /// </summary>
        private static JalvalixOfflineAiResult FallbackResult(string input, string requestKind, string reason, DateTime started)
        {
            string guidance = JalvalixAiOfflineFallback.BuildGuidance(input, requestKind);
            return new JalvalixOfflineAiResult
            {
                Ok = true,
                Text = guidance,
                FaultSummary = guidance,
                Confidence = 0.25,
                Escalate = true,
                Severity = "unknown",
                SourceLabel = "Local AI",
                ResponseMs = ElapsedMs(started),
                Error = reason
            };
        }

        /// <summary>
        /// Builds the shared prompt in a fixed order: the optional system prefix, the JSON field
        /// instruction, the request kind ("general" when null), an optional customer report line,
        /// any source context derived from the prompt, then the sanitised prompt.
        /// </summary>
        private static string BuildInput(string userPrompt, string systemPrefix, bool reportMode, string requestKind)
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(systemPrefix))
            {
                sb.AppendLine(systemPrefix.Trim());
                sb.AppendLine();
            }

            sb.AppendLine("Return JSON with severity, fault_summary, likely_causes, checks, related_parameters, customer_report, confidence (0-1), escalate (true/false).");
            sb.AppendLine("Request kind: " + (requestKind ?? "general"));
            if (reportMode)
            {
                sb.AppendLine("Include customer_report suitable for vehicle owner.");
            }

            sb.AppendLine();
            // The source context is built from the raw prompt. Only the final copy of the prompt
            // passes through SanitizeForAiContext.
            string sourcePack = JalvalixAiSourceReference.BuildPromptContextFromUserPrompt(userPrompt ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(sourcePack))
            {
                sb.AppendLine(sourcePack);
                sb.AppendLine();
            }

            sb.AppendLine(JalvalixAiClient.SanitizeForAiContext(userPrompt ?? string.Empty));
            return sb.ToString();
        }

        /// <summary>
        /// Only the llama.cpp path adds this role line. The helper receives the input unchanged.
        /// </summary>
        private static string BuildLlamaPrompt(string input)
        {
            return "You are a workshop diagnostic assistant. Respond with JSON fields: severity, fault_summary, likely_causes, checks, related_parameters, customer_report, confidence, escalate.\n\n" + input;
        }

        /// <summary>
        /// Produces text only for the customer_report and upload_report kinds, compared
        /// case-insensitively. Other kinds get an empty string, which FormatUserText then leaves
        /// out. For codes P0300 and U0100 the sentence lists "P0300, U0100".
        /// </summary>
        private static string BuildCustomerReport(string summary, List<string> codes, string requestKind)
        {
            if (string.Equals(requestKind, "customer_report", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(requestKind, "upload_report", StringComparison.OrdinalIgnoreCase))
            {
                if (codes.Count == 0)
                {
                    return "Our diagnostic check did not find stored fault codes in the data reviewed. If warning lights are present, further inspection is recommended.";
                }

                return "Our diagnostic check found the following fault code(s): " + string.Join(", ", codes.ToArray()) +
                       ". These indicate areas that should be inspected by a qualified workshop before clearing warnings.";
            }

            return string.Empty;
        }

        /// <summary>
        /// Needs both a .gguf file and one of the configured executable names (or, without any,
        /// the three built-in ones) directly in the folder. Subfolders are not searched.
        /// </summary>
        private static bool HasLlamaRuntime(string root, Dictionary<string, object> cfg)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return false;
            }

            return FindFirstGlob(root, "*.gguf") != null && FindFirstFile(root, ReadStringList(cfg, new[] { "llama_cpp", "exe_names" }, new[] { "llama-cli.exe", "main.exe", "llama.exe" })) != null;
        }

        /// <summary>
        /// Returns null when nothing matches or when the listing throws, for example on a missing
        /// folder.
        /// </summary>
        private static string FindFirstGlob(string root, string pattern)
        {
            try
            {
                string[] files = Directory.GetFiles(root, pattern, SearchOption.TopDirectoryOnly);
                return files.Length > 0 ? files[0] : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Checks the names in the given order and returns the first full path that exists, so
        /// earlier names take priority.
        /// </summary>
        private static string FindFirstFile(string root, IEnumerable<string> names)
        {
            if (string.IsNullOrWhiteSpace(root) || names == null)
            {
                return null;
            }

            foreach (string name in names)
            {
                string candidate = Path.Combine(root, name);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// Launches each candidate with --version and accepts the first that exits with code 0. A
        /// name that cannot be started throws, and the next one is tried.
        /// </summary>
        private static string FindPythonExecutable()
        {
            string[] candidates = new[] { "python", "python3", "py" };
            foreach (string candidate in candidates)
            {
                try
                {
                    ProcessStartInfo psi = new ProcessStartInfo(candidate, "--version");
                    psi.CreateNoWindow = true;
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    psi.RedirectStandardError = true;
                    using (Process p = Process.Start(psi))
                    {
                        if (p == null)
                        {
                            continue;
                        }

                        // If the probe has not exited within four seconds, reading ExitCode
                        // throws, and the catch moves on to the next name.
                        p.WaitForExit(4000);
                        if (p.ExitCode == 0)
                        {
                            return candidate;
                        }
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Returns standard output only after the process exits. On timeout it kills the process
        /// and returns an empty string, which callers treat as no answer.
        /// </summary>
        private static string RunProcess(string exe, string args, int timeoutMs)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                if (p == null)
                {
                    return string.Empty;
                }

                StringBuilder stdout = new StringBuilder();
                p.OutputDataReceived += (s, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    return string.Empty;
                }

                p.WaitForExit();
                return stdout.ToString();
            }
        }

        private static string RunProcessWithStdin(string exe, string args, string stdin, int timeoutMs)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            psi.RedirectStandardInput = true;
            psi.StandardOutputEncoding = Encoding.UTF8;
            psi.StandardErrorEncoding = Encoding.UTF8;
            using (Process p = Process.Start(psi))
            {
                if (p == null)
                {
                    return string.Empty;
                }

                StringBuilder stdout = new StringBuilder();
                p.OutputDataReceived += (s, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
                p.ErrorDataReceived += (s, e) => { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.StandardInput.Write(stdin ?? string.Empty);
                // Closing standard input signals end of input, so a script that reads all of stdin
                // before answering can go on.
                p.StandardInput.Close();
                if (!p.WaitForExit(timeoutMs))
                {
                    try { p.Kill(); } catch { }
                    return string.Empty;
                }

                p.WaitForExit();
                return stdout.ToString();
            }
        }

        /// <summary>
        /// Returns null for a null root, a missing key, or a value that is not a JSON object, so
        /// callers can chain lookups and test once.
        /// </summary>
        private static Dictionary<string, object> GetNestedMap(Dictionary<string, object> root, string key)
        {
            if (root == null || string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            object node;
            if (!root.TryGetValue(key, out node))
            {
                return null;
            }

            return node as Dictionary<string, object>;
        }

        /// <summary>
        /// Only JSON arrays are accepted, so a single string value yields an empty list. Items are
        /// converted with Convert.ToString and blank ones dropped: ["a", "", 3] gives a and 3.
        /// </summary>
        private static List<string> ReadStringList(Dictionary<string, object> map, string key)
        {
            if (map == null)
            {
                return new List<string>();
            }

            object node;
            if (!map.TryGetValue(key, out node) || node == null)
            {
                return new List<string>();
            }

            // Mono's serializer returns an ArrayList for a JSON array, .NET Framework an object[].
            object[] array = node as object[] ?? (node is System.Collections.ArrayList ? ((System.Collections.ArrayList)node).ToArray() : null);
            if (array == null)
            {
                return new List<string>();
            }

            return array.Select(o => Convert.ToString(o)).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        }

        /// <summary>
        /// Treats every key but the last as a nested object. A missing level or an empty leaf list
        /// returns a copy of fallback. For example, path llama_cpp, exe_names with config
        /// {"llama_cpp":{"exe_names":[]}} returns the built-in names.
        /// </summary>
        private static List<string> ReadStringList(Dictionary<string, object> root, string[] path, string[] fallback)
        {
            Dictionary<string, object> node = root;
            if (path != null)
            {
                for (int i = 0; i < path.Length - 1; i++)
                {
                    node = GetNestedMap(node, path[i]);
                    if (node == null)
                    {
                        return fallback == null ? new List<string>() : fallback.ToList();
                    }
                }

                if (node != null)
                {
                    List<string> list = ReadStringList(node, path[path.Length - 1]);
                    if (list.Count > 0)
                    {
                        return list;
                    }
                }
            }

            return fallback == null ? new List<string>() : fallback.ToList();
        }

        /// <summary>
        /// Non-string values are converted to text. Only a missing key or a JSON null gives the
        /// fallback, so an empty string is returned as it is.
        /// </summary>
        private static string ReadString(Dictionary<string, object> map, string key, string fallback)
        {
            if (map == null)
            {
                return fallback;
            }

            object node;
            if (map.TryGetValue(key, out node) && node != null)
            {
                return Convert.ToString(node);
            }

            return fallback;
        }

        /// <summary>
        /// Accepts a JSON boolean, or the text "1" or "true" in any case. Any other value that is
        /// present, such as "yes", reads as false rather than as the fallback.
        /// </summary>
        private static bool ReadBool(Dictionary<string, object> map, string key, bool fallback)
        {
            if (map == null)
            {
                return fallback;
            }

            object node;
            if (!map.TryGetValue(key, out node) || node == null)
            {
                return fallback;
            }

            if (node is bool)
            {
                return (bool)node;
            }

            string text = Convert.ToString(node);
            return string.Equals(text, "1", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Parses the value's text form, so both JSON numbers and numeric strings work. Text that
        /// does not parse gives the fallback.
        /// </summary>
        private static double ReadDouble(Dictionary<string, object> map, string key, double fallback)
        {
            if (map == null)
            {
                return fallback;
            }

            object node;
            if (!map.TryGetValue(key, out node) || node == null)
            {
                return fallback;
            }

            double parsed;
            if (double.TryParse(Convert.ToString(node), out parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Walks the path like the list reader. An empty path, a missing level or a non-integer
        /// leaf such as 90.5 gives the fallback.
        /// </summary>
        private static int ReadInt(Dictionary<string, object> root, string[] path, int fallback)
        {
            Dictionary<string, object> node = root;
            if (path == null || path.Length == 0)
            {
                return fallback;
            }

            for (int i = 0; i < path.Length - 1; i++)
            {
                node = GetNestedMap(node, path[i]);
                if (node == null)
                {
                    return fallback;
                }
            }

            object raw;
            int parsed;
            if (node != null && node.TryGetValue(path[path.Length - 1], out raw) && int.TryParse(Convert.ToString(raw), out parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Trims items, drops blanks and skips case-insensitive duplicates while keeping the first
        /// spelling, stopping at max. For example, "Wiring", "wiring ", "Sensor" with max 8 gives
        /// Wiring and Sensor.
        /// </summary>
        private static List<string> DistinctTake(IEnumerable<string> items, int max)
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> output = new List<string>();
            foreach (string item in items ?? Enumerable.Empty<string>())
            {
                string t = (item ?? string.Empty).Trim();
                if (t.Length == 0 || !seen.Add(t))
                {
                    continue;
                }

                output.Add(t);
                if (output.Count >= max)
                {
                    break;
                }
            }

            return output;
        }

        /// <summary>
        /// Ties keep the current value, so the first entry seen at a given rank wins.
        /// </summary>
        private static string PickHigherSeverity(string current, string candidate)
        {
            int currentRank = SeverityRank(current);
            int candidateRank = SeverityRank(candidate);
            return candidateRank > currentRank ? candidate : current;
        }

        /// <summary>
        /// high and critical share rank 3, medium and moderate rank 2, and low is 1. Anything else
        /// ranks 0 and can never replace a known severity.
        /// </summary>
        private static int SeverityRank(string severity)
        {
            string s = (severity ?? string.Empty).Trim().ToLowerInvariant();
            if (s == "high" || s == "critical") return 3;
            if (s == "medium" || s == "moderate") return 2;
            if (s == "low") return 1;
            return 0;
        }

        /// <summary>
        /// Trims whitespace, cuts to max characters and then appends "...", so a cut result is max
        /// plus three characters long.
        /// </summary>
        private static string TrimLine(string text, int max)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string t = text.Trim();
            if (t.Length <= max)
            {
                return t;
            }

            return t.Substring(0, max) + "...";
        }

        /// <summary>
        /// Clamps to zero in case the system clock moved backwards during the call.
        /// </summary>
        private static int ElapsedMs(DateTime started)
        {
            return (int)Math.Max(0, (DateTime.UtcNow - started).TotalMilliseconds);
        }
    }

    /// <summary>
    /// Holds an answer's text and error, its timing in milliseconds, flags for the offline, cloud
    /// and escalated paths, and a report id. SourceLabel starts as "AI" so a label exists even when
    /// none is set.
    /// </summary>
    internal sealed class JalvalixAiRouterResult
    {
        public bool Ok;
        public string Text;
        public string Error;
        public int ResponseMs;
        public bool UsedOffline;
        public bool UsedCloud;
        public bool Escalated;
        public string ReportId;
        public string SourceLabel = "AI";
    }

    /// <summary>
    /// Returned by EvaluateProposedCommand. A fresh instance has no Evaluation, all three flags
    /// false and an empty Comment, which FormatEvaluationPreamble turns into empty text.
    /// </summary>
    internal sealed class JalvalixAiCommandRouteResult
    {
        public JalvalixAiEvaluationResult Evaluation;
        public bool ShouldAutoExecute;
        public bool ShouldPromptAllow;
        public bool IsBlocked;
        public string Comment = string.Empty;
    }
}
