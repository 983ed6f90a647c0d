/*
 * Routes assistant requests and proposed commands. Requests go to the local engine (the only
 * answering path in this build: no online key exists); a refused prompt or a missing engine gives
 * Ok=false so the panel falls back. Proposed commands are evaluated by JalvalixAiCommands.Evaluate
 * and turned into route flags plus an evaluation comment. The status capture gathers the fixed
 * configuration, the local engine state and an optional short probe of the report backend.
 */
using System;
using System.Net;
using System.Text;

namespace ElvaVan
{
    /// <summary>
    /// Static and stateless: each call reads the configuration and the local engine state afresh,
    /// so calls from the panel and from its callbacks share nothing.
    /// </summary>
    internal static class JalvalixAiRouter
    {
        internal static JalvalixAiRouterResult RouteAsk(string userInput, string systemPrefix, bool reportMode, JalvalixAiRouteMode mode)
        {
            // The request kind follows reportMode alone: true gives "upload_report" and false
            // gives "ask". The mode argument is passed on unchanged.
            return Route(userInput, systemPrefix, reportMode, mode, reportMode ? "upload_report" : "ask");
        }

        internal static JalvalixAiRouterResult Route(string userInput, string systemPrefix, bool reportMode, JalvalixAiRouteMode mode, string requestKind)
        {
            try
            {
                // Only the operator's request is checked; the context part can hold logged writes.
                string request = userInput ?? string.Empty;
                // Ordinal IndexOf finds only the first marker. For "ctx ... USER REQUEST: read
                // codes", the safety check sees " read codes". Without a marker, the whole input
                // is checked. Any later marker stays inside the checked text.
                int marker = request.IndexOf("USER REQUEST:", StringComparison.Ordinal);
                if (marker >= 0) request = request.Substring(marker + "USER REQUEST:".Length);
                // A refusal returns before the engine is called, so no part of the prompt reaches
                // it.
                if (!JalvalixAiSafety.IsPromptAllowed(request))
                {
                    return new JalvalixAiRouterResult { Ok = false, Error = "Request refused by workshop safety policy." };
                }

                // The knowledge base knows fault codes only; parameters go to the uploader's
                // rule-based listing instead.
                if (string.Equals(requestKind, "explain_parameters", StringComparison.OrdinalIgnoreCase))
                {
                    return new JalvalixAiRouterResult { Ok = false, Error = "Parameter explanation is not covered by the local knowledge base." };
                }

                // The engine runs only when the config switch and IsAvailable are both true. If
                // either is false, control falls through to the missing-key result.
                if (JalvalixAiConfig.OfflineMasterEnabled && JalvalixOfflineAiMaster.IsAvailable())
                {
                    // The engine gets the full input, context included, not the cut request
                    // checked above; a null input becomes empty.
                    JalvalixOfflineAiResult r = JalvalixOfflineAiMaster.Analyze(userInput ?? string.Empty, systemPrefix, reportMode, requestKind);
                    // The output text always passes GuardAiOutput, even on failure. The error is
                    // sanitized and set only when Ok is false, so a successful result carries a
                    // null Error.
                    return new JalvalixAiRouterResult
                    {
                        Ok = r.Ok,
                        Text = JalvalixAiSafety.GuardAiOutput(r.Text),
                        Error = r.Ok ? null : JalvalixAiSanitize.ForUserDisplay(r.Error),
                        UsedOffline = true,
                        ResponseMs = r.ResponseMs,
                        Escalated = r.Escalate,
                        SourceLabel = r.SourceLabel
                    };
                }

                return new JalvalixAiRouterResult { Ok = false, Error = JalvalixAiOfflineFallback.MissingKeyMessage() };
            }
            catch (Exception ex)
            {
                // Any exception, whether from the safety check, the engine or a sanitizer, ends
                // here as Ok=false with a message built from the exception.
                return new JalvalixAiRouterResult { Ok = false, Error = JalvalixAiOfflineFallback.FromException(ex) };
            }
        }

        /// <summary>
        /// Never throws: the panel calls it outside any try and inside its completion callback.
        /// </summary>
        internal static JalvalixAiCommandRouteResult EvaluateCommand(string command, string context)
        {
            // A null or blank command skips evaluation and returns a fresh result with its default
            // values.
            if (string.IsNullOrWhiteSpace(command)) return new JalvalixAiCommandRouteResult();
            try
            {
                JalvalixAiEvaluationResult ev = JalvalixAiCommands.Evaluate(command, context ?? string.Empty);
                bool blocked = ev.Outcome == JalvalixAiEvaluationOutcome.Blocked;
                // Flag trace: Safe, read-only and no allow needed gives auto-execute.
                // RequiresAllow without a block gives the prompt. Blocked leaves both off. A
                // comment is built for every non-Safe outcome and for Safe ones whose tier asks
                // for it; otherwise it is an empty string, not null.
                return new JalvalixAiCommandRouteResult
                {
                    Evaluation = ev,
                    IsBlocked = blocked,
                    ShouldAutoExecute = !blocked && ev.Outcome == JalvalixAiEvaluationOutcome.Safe && ev.IsReadOnly && !ev.RequiresAllow,
                    ShouldPromptAllow = !blocked && ev.RequiresAllow,
                    Comment = (ev.Outcome != JalvalixAiEvaluationOutcome.Safe || JalvalixAiSafety.RequiresEvaluationComment(ev.RiskTier))
                        ? JalvalixAiEvaluationComment.Build(ev)
                        : string.Empty
                };
            }
            catch (Exception ex)
            {
                // A failed evaluation is reported as blocked, so it is never auto-executed. The
                // exception message is cleaned by ForEvaluationComment and framed like a normal
                // evaluation comment. Evaluation is left unset.
                return new JalvalixAiCommandRouteResult
                {
                    IsBlocked = true,
                    Comment = "--- AI evaluation ---" + Environment.NewLine + "Status: Blocked - the command could not be evaluated (" + JalvalixAiSanitize.ForEvaluationComment(ex.Message) + ")."
                };
            }
        }

        internal static string NeutralStatusLabel()
        {
            try
            {
                // Gives "AI ready" when an online key is configured, or when the local engine is
                // enabled and available. Any exception gives the unavailable label instead.
                return JalvalixAiClient.HasConfiguredKey() || (JalvalixAiConfig.OfflineMasterEnabled && JalvalixOfflineAiMaster.IsAvailable())
                    ? "AI ready"
                    : "AI not available";
            }
            catch
            {
                return "AI not available";
            }
        }
    }

    /// <summary>
    /// Holds the status text from Capture as one multi-line string; it starts empty, never null.
    /// </summary>
    internal sealed class JalvalixAiStatusSnapshot
    {
        public string Summary = string.Empty;
    }

    internal static class JalvalixAiStatus
    {
        /// <summary>
        /// Used for both the response timeout and the read/write timeout, so one probe can wait for
        /// each in turn.
        /// </summary>
        private const int ProbeTimeoutMs = 3000;

        /// <summary>
        /// Never throws; the probe is a short GET of the backend's health path.
        /// </summary>
        internal static JalvalixAiStatusSnapshot Capture(bool probeNetwork)
        {
            // The builder lives outside the try, so lines written before a failure are kept and
            // the failure line is appended after them.
            StringBuilder sb = new StringBuilder();
            try
            {
                bool local = JalvalixAiConfig.OfflineMasterEnabled && JalvalixOfflineAiMaster.IsAvailable();
                sb.AppendLine("AI status");
                sb.AppendLine("Mode=" + JalvalixAiConfig.Mode);
                sb.AppendLine("Model=" + JalvalixAiConfig.LockedModelFromSettings());
                sb.AppendLine("Key=" + JalvalixAiConfig.KeySourceLabel());
                sb.AppendLine("OnlineKeyConfigured=" + (JalvalixAiClient.HasConfiguredKey() ? "yes" : "no"));
                sb.AppendLine("LocalKnowledge=" + (local ? "available (" + JalvalixOfflineAiMaster.EngineLabel() + ")" : "not installed"));
                sb.AppendLine("ReportUpload=" + (JalvalixAiConfig.UploadReports ? "enabled (collect-only)" : "disabled"));
                // The probe runs only on request, because it does network I/O and can block for up
                // to the timeouts.
                if (probeNetwork) sb.AppendLine("ReportBackend=" + ProbeBackend());
                sb.AppendLine("Checked=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch (Exception ex)
            {
                sb.AppendLine("Status check failed: " + JalvalixAiSanitize.ForUserDisplay(ex.Message));
            }
            // TrimEnd drops the final line break that AppendLine added.
            return new JalvalixAiStatusSnapshot { Summary = sb.ToString().TrimEnd() };
        }

        private static string ProbeBackend()
        {
            // The placeholder endpoint is answered without any request.
            if (!JalvalixReportUploader.BackendConfigured()) return "not configured";
            try
            {
                // TrimEnd('/') stops a base ending in '/' from giving a doubled slash before
                // "health". An invalid address throws inside the try and reads as not reachable.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(JalvalixAiConfig.ApiBaseUrl().TrimEnd('/') + "/health");
                req.Method = "GET";
                req.Timeout = ProbeTimeoutMs;
                req.ReadWriteTimeout = ProbeTimeoutMs;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    // HttpWebRequest throws WebException for error statuses, so 4xx and 5xx
                    // replies end in the catch as plain "not reachable". The HTTP-code text covers
                    // other non-2xx replies that return without an exception.
                    int code = (int)resp.StatusCode;
                    return code >= 200 && code < 300 ? "reachable" : "not reachable (HTTP " + code + ")";
                }
            }
            catch
            {
                return "not reachable";
            }
        }
    }
}
