/*
 * Sends collect-only diagnostic reports to the report backend (JalvalixAiConfig.ApiBaseUrl()) and
 * answers the explain and customer-report fallbacks locally. Every upload is first kept as a local
 * copy in JalvalixAiConfig.ReportHistoryDir, so a failed upload can be retried later. Wire format:
 * POST <base>/reports with a JSON body; the reply is {"ok":..,"report_id":..,"text":..,"error":..}.
 * Nothing here throws or returns null, and no reply text ever carries a command line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    /// <summary>
    /// Ok with UserText marks success; Ok=false usually comes with Error. ReportId is set only by a
    /// successful upload. ExplainFaults returns Ok=false with every other field null.
    /// </summary>
    internal sealed class JalvalixReportUploadResult
    {
        public bool Ok;
        public string ReportId;
        public string UserText;
        public string Error;
    }

    /// <summary>
    /// Holds no state of its own; the backend address and the settings switches are read from
    /// JalvalixAiConfig on each call.
    /// </summary>
    internal static class JalvalixReportUploader
    {
        /// <summary>
        /// Post uses this for both the response timeout and the read/write timeout.
        /// </summary>
        private const int UploadTimeoutMs = 20000;
        /// <summary>
        /// Shown instead of the detailed error whenever the local copy was written, since that copy
        /// can be sent again later.
        /// </summary>
        private const string SavedLocallyText = "Upload failed. Report saved locally; retry when backend is available.";

        internal static JalvalixReportUploadResult UploadDiagnosticReport(string kind, string model, string ecu, string vin, string faults, string parameters, string txrx, string context)
        {
            // Declared before the try so the catch can tell whether a local copy exists.
            bool saved = false;
            try
            {
                // Checked before anything is built, so a disabled upload writes no local copy and
                // sends no request.
                if (!JalvalixAiConfig.UploadReports)
                    return new JalvalixReportUploadResult { Ok = false, Error = "Report upload is disabled in AI settings." };

                // Kind, model, ecu, vin, faults and parameters go in whole, with null becoming "".
                // Txrx and context are scrubbed and cut to 12000 and 24000 characters, marker
                // included. created_utc is UTC with a Z suffix.
                Dictionary<string, object> body = new Dictionary<string, object>
                {
                    { "kind", kind ?? string.Empty },
                    { "model", model ?? string.Empty },
                    { "ecu", ecu ?? string.Empty },
                    { "vin", vin ?? string.Empty },
                    { "faults", faults ?? string.Empty },
                    { "parameters", parameters ?? string.Empty },
                    { "txrx", JalvalixAiSanitize.ForAiContext(txrx, 12000) },
                    { "context", JalvalixAiSanitize.ForAiContext(context, 24000) },
                    { "client", new Dictionary<string, object>
                        {
                            { "product", JalvalixAiConfig.Model },
                            { "mode", JalvalixAiConfig.OnlineModel },
                            { "hwid", JalvalixAiConfig.Hwid },
                            { "created_utc", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") }
                        }
                    }
                };
                // Faults and parameters are not cut, so the length limit is raised to int.MaxValue
                // to keep Serialize from refusing a long body.
                JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                string json = serializer.Serialize(body);
                // The copy is written before posting, so it exists even when the post fails or
                // throws.
                saved = SaveLocalCopy(json);

                Dictionary<string, object> reply;
                string error;
                // False covers several cases: no configured backend, a network failure, a non-2xx
                // reply, or a reply whose "ok" is false.
                if (!Post("/reports", json, out reply, out error))
                {
                    return new JalvalixReportUploadResult
                    {
                        Ok = false,
                        Error = saved ? SavedLocallyText : "Upload failed: " + (error ?? "backend not reachable") + "."
                    };
                }

                // The reply is null when the body was empty or unreadable. ReadString then gives
                // null for both fields, and the success text falls back to the plain upload
                // message.
                string id = ReadString(reply, "report_id");
                // Command lines are removed here so a backend reply can never hand one to the
                // panel.
                string text = StripCommandLines(ReadString(reply, "text"));
                return new JalvalixReportUploadResult
                {
                    Ok = true,
                    ReportId = id,
                    UserText = !string.IsNullOrWhiteSpace(text) ? text : "Diagnostic report uploaded." + (string.IsNullOrWhiteSpace(id) ? string.Empty : " Reference: " + id)
                };
            }
            catch (Exception ex)
            {
                // Catches exceptions from outside Post's own handling, such as serialization, an
                // invalid address in WebRequest.Create, or a non-web stream error.
                return new JalvalixReportUploadResult { Ok = false, Error = saved ? SavedLocallyText : "Upload failed: " + JalvalixAiSanitize.ForUserDisplay(ex.Message) };
            }
        }

        /// <summary>
        /// Collect-only build: no online explanation. The empty result lets the panel use the
        /// local fault explanation.
        /// </summary>
        internal static JalvalixReportUploadResult ExplainFaults(string model, string ecu, string vin, string faults)
        {
            return new JalvalixReportUploadResult { Ok = false };
        }

        /// <summary>
        /// Rule-based listing of the parameter lines; the local knowledge base covers fault codes
        /// only.
        /// </summary>
        internal static JalvalixReportUploadResult ExplainParameters(string model, string ecu, string parameters)
        {
            try
            {
                List<string> lines = new List<string>();
                // Splitting on CR, LF and ';' turns "- RPM=800; Temp=90" into "RPM=800" and
                // "Temp=90"; empty pieces are dropped.
                foreach (string line in (parameters ?? string.Empty).Split(new[] { '\r', '\n', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    // Trim, strip leading dashes, then trim again, so "  -- Boost=1.2" becomes
                    // "Boost=1.2". Pieces left empty, or equal to "[]", are skipped.
                    string t = line.Trim().TrimStart('-').Trim();
                    if (t.Length > 0 && t != "[]") lines.Add(t);
                }
                if (lines.Count == 0)
                    return new JalvalixReportUploadResult { Ok = false, Error = "No parameter data available. Read parameters or start live data first." };

                StringBuilder sb = new StringBuilder();
                sb.AppendLine("Parameter overview" + Label(model, ecu) + ":");
                foreach (string t in lines) sb.AppendLine("- " + t);
                sb.AppendLine();
                sb.AppendLine("Compare each value with the workshop specification for this ECU; a value outside its Min/Max range, or one that does not change with engine state, points to the sensor, its wiring or its supply.");
                // The whole listing passes ForUserDisplay, so paths and key-like values inside the
                // parameter text are scrubbed. Trim drops the final line break.
                return new JalvalixReportUploadResult { Ok = true, UserText = JalvalixAiSanitize.ForUserDisplay(sb.ToString().Trim()) };
            }
            catch (Exception ex)
            {
                return new JalvalixReportUploadResult { Ok = false, Error = JalvalixAiOfflineFallback.FromException(ex) };
            }
        }

        internal static JalvalixReportUploadResult BuildCustomerReport(string model, string ecu, string vin, string faults, string parameters)
        {
            try
            {
                if (!JalvalixAiConfig.AllowCustomerReport)
                    return new JalvalixReportUploadResult { Ok = false, Error = "Customer reports are disabled in AI settings." };
                // A null argument concatenates as empty, so for example "vin=" still appears as a
                // line with no value.
                string fields = "model=" + model + Environment.NewLine + "ecu=" + ecu + Environment.NewLine + "vin=" + vin + Environment.NewLine + "faults=" + faults + Environment.NewLine + "parameters=" + parameters;
                // The engine path runs in report mode with kind "customer_report" and the default
                // system prefix, and only its Text is taken. Without the engine, the rule-based
                // guidance builds the report from the same field lines.
                string text = JalvalixOfflineAiMaster.IsAvailable()
                    ? JalvalixOfflineAiMaster.Analyze(fields, JalvalixAiClient.DefaultSystemPrefix(), true, "customer_report").Text
                    : JalvalixAiOfflineFallback.BuildGuidance(fields, "customer_report");
                return new JalvalixReportUploadResult { Ok = true, UserText = text };
            }
            catch (Exception ex)
            {
                return new JalvalixReportUploadResult { Ok = false, Error = JalvalixAiOfflineFallback.FromException(ex) };
            }
        }

        private static string Label(string model, string ecu)
        {
            // Blank parts are dropped. Model "M" with ecu "E" gives " (M / E)", only ecu gives "
            // (E)", and neither gives "".
            string s = string.Join(" / ", new[] { model, ecu }.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray());
            return s.Length > 0 ? " (" + s + ")" : string.Empty;
        }

        private static bool SaveLocalCopy(string json)
        {
            try
            {
                // The name joins a local timestamp to the millisecond with the first six hex
                // digits of a new GUID, so two uploads in the same millisecond still get separate
                // files.
                string path = Path.Combine(JalvalixAiConfig.ReportHistoryDir, "JALVALIX_AI_Upload_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".json");
                // Written as UTF-8 without a byte-order mark, the same encoding Post uses for the
                // body.
                File.WriteAllText(path, json, new UTF8Encoding(false));
                return true;
            }
            catch
            {
                // Any write failure returns false, and the caller then shows the detailed upload
                // error instead of the saved-locally text.
                return false;
            }
        }

        /// <summary>
        /// True for a 2xx reply whose "ok" is not false. An error reply's "error" text, when
        /// present, becomes the error.
        /// </summary>
        private static bool Post(string path, string json, out Dictionary<string, object> reply, out string error)
        {
            // Both outputs are set first, so every return path leaves them defined.
            reply = null;
            error = null;
            if (!BackendConfigured())
            {
                error = "report backend not configured";
                return false;
            }
            // Create sits outside the try, so an invalid address throws to the caller's catch
            // rather than reaching the WebException handler.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(JalvalixAiConfig.ApiBaseUrl().TrimEnd('/') + path);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Accept = "application/json";
            req.Timeout = UploadTimeoutMs;
            req.ReadWriteTimeout = UploadTimeoutMs;
            byte[] data = Encoding.UTF8.GetBytes(json);
            // The length is the UTF-8 byte count, not the character count, because non-ASCII
            // characters take more than one byte.
            req.ContentLength = data.Length;
            try
            {
                using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    reply = ReadReply(resp);
                    object ok;
                    // Only a real boolean false fails. A missing "ok", a null reply, or "ok" given
                    // as the string "false" all count as success.
                    if (reply != null && reply.TryGetValue("ok", out ok) && ok is bool && !(bool)ok)
                    {
                        error = JalvalixAiSanitize.ForUserDisplay(ReadString(reply, "error"));
                        return false;
                    }
                    return true;
                }
            }
            catch (WebException ex)
            {
                // Error statuses throw a WebException that carries the response. Its "error" field
                // is used, or else text such as "HTTP 503". Without a response, as on a timeout or
                // a refused connection, the exception message is used.
                HttpWebResponse resp = ex.Response as HttpWebResponse;
                if (resp != null)
                {
                    // The error response is disposed once its body has been read.
                    using (resp) reply = ReadReply(resp);
                    error = JalvalixAiSanitize.ForUserDisplay(ReadString(reply, "error") ?? ("HTTP " + (int)resp.StatusCode));
                }
                else
                {
                    error = JalvalixAiSanitize.ForUserDisplay(ex.Message);
                }
                return false;
            }
        }

        /// <summary>
        /// The built-in endpoint is a placeholder host; only an Endpoint= setting names a real
        /// backend, so the placeholder is never contacted.
        /// </summary>
        internal static bool BackendConfigured()
        {
            // A case-insensitive exact comparison: any address other than the default endpoint
            // counts as configured.
            return !string.Equals(JalvalixAiConfig.ApiBaseUrl(), JalvalixAiConfig.DefaultEndpoint, StringComparison.OrdinalIgnoreCase);
        }

        private static Dictionary<string, object> ReadReply(HttpWebResponse resp)
        {
            try
            {
                using (StreamReader r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string text = r.ReadToEnd();
                    // An empty body gives null. Invalid JSON, or a top level that is not an
                    // object, makes Deserialize throw, and the catch turns that into null as well.
                    return string.IsNullOrWhiteSpace(text) ? null : new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
                }
            }
            catch
            {
                return null;
            }
        }

        private static string ReadString(Dictionary<string, object> map, string key)
        {
            object v;
            // A null map, a missing key and a JSON null all give null.
            if (map == null || !map.TryGetValue(key, out v) || v == null) return null;
            // Values that are not strings come back as text; for example, report_id 42 becomes
            // "42".
            return Convert.ToString(v);
        }

        private static string StripCommandLines(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            StringBuilder sb = new StringBuilder();
            foreach (string line in text.Split('\n'))
            {
                // Lines whose trimmed text starts with the prefix, in any letter case, are
                // dropped, including indented ones. Other lines are kept with any trailing CR.
                if (line.Trim().StartsWith("JALVALIX_COMMAND:", StringComparison.OrdinalIgnoreCase)) continue;
                sb.Append(line).Append('\n');
            }
            // TrimEnd removes the newline added after the last line, as well as any trailing blank
            // lines.
            return sb.ToString().TrimEnd();
        }
    }
}
