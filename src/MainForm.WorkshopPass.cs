/*
 * Decides which guided workshop procedures are restricted and gates them behind a time-limited
 * pass that is bound to the currently selected model and ECU scope. Keyword checks on a text
 * haystack from each procedure classify it as restricted or as a locked flash guide.
 * EnsureRestrictedWorkshopUnlock then tries, in order, a PRO license bypass, an existing unexpired
 * scope unlock, a signed VIP.SDx file in the application folder, and finally a challenge dialog
 * whose response must equal a SHA-256 value derived from the challenge, HWID, scope and function
 * label. The session flag, expiry time, unlocked scope, last challenge and VIP fields are shared
 * form state, and accepted challenges are appended to a text file in the settings folder so a
 * response cannot be replayed. Separate helpers build and save request files, read owner responses
 * from files or the clipboard, and build the step confirmation prompt for guided procedures.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        #region 24-Hour Workshop Pass / VIP SDx

        /// <summary>
        /// Returns true for procedures that require the 24-Hour Workshop Pass.
        /// </summary>
        private static bool IsRestrictedWorkshopProcedure(GuidedProcedureUiRow plan)
        {
            // A null plan is never treated as restricted, so callers may pass an unselected row
            // without checks.
            if (plan == null) return false;
            // All keyword tests below run against this single combined text from
            // WorkshopProcedureHaystack, so a keyword in any of the fields it includes marks the
            // procedure.
            string haystack = WorkshopProcedureHaystack(plan);

            // Odometer zeroing and instrument cluster work form the first restricted group, as the
            // checks return true as soon as any group matches.
            if (ContainsWorkshopKeyword(haystack, "odometer zero setting", "instrument cluster service", "instrument cluster replacement", "cluster replacement"))
                return true;
            if (haystack.Contains("instrument cluster service")) return true;
            // VIN programming in any of its phrasings is restricted.
            if (ContainsWorkshopKeyword(haystack, "write vin", "vin write", "program vin", "vin programming")) return true;
            // CCP activation, deactivation and control procedures are restricted.
            if (ContainsWorkshopKeyword(haystack, "ccp activ", "ccp deactiv", "ccp control", "ccp enable", "ccp disable")) return true;
            // Writing a car configuration back to the vehicle is restricted; only save-to-car
            // wording is listed, not reading the configuration.
            if (ContainsWorkshopKeyword(haystack, "carconfig", "car config", "save to car", "save-to-car", "ccfg save", "save configuration to car")) return true;
            // The word-boundary match keeps "cem" from matching inside longer words, for example
            // "replacement", which contains those three letters.
            if (Regex.IsMatch(haystack, @"\bcem\b") || haystack.Contains("central electronic"))
            {
                // A central electronic module procedure is restricted only when it also mentions a
                // mode, write, factory or transport action, so plain CEM reads fall through.
                if (ContainsWorkshopKeyword(haystack, "mode", "write", "factory", "transport")) return true;
            }
            // Brake bleeding, brake and parking brake calibration and the disc wear reset are
            // restricted.
            if (ContainsWorkshopKeyword(haystack, "brake bleed", "brake calibr", "valve pump", "bcm bleed", "abs bleed", "epb calibr", "disc wear reset")) return true;
            // Steering angle recalibration matches either an explicit phrase or the pair of a
            // steering angle or SAS term plus a calibration or reset word; " sas " is space-padded
            // so it only matches as a separate word.
            if (ContainsWorkshopKeyword(haystack, "sas recalibr", "steering angle recalibr", "sas calibr") ||
                (ContainsWorkshopKeyword(haystack, "steering angle", " sas ") && ContainsWorkshopKeyword(haystack, "recalibr", "calibr", "reset"))) return true;
            // Audio amplifier test and programming procedures are restricted.
            if (ContainsWorkshopKeyword(haystack, "b&o", "bang olufsen", "bang & olufsen", "dension", "band o test", "band o", "amplifier program")) return true;

            // Manual odometer editing is restricted on top of the odometer zero setting above.
            if (ContainsWorkshopKeyword(haystack, "manual odometer edit", "odometer edit"))
                return true;
            if (ContainsWorkshopKeyword(haystack, "vin edit", "vin edit/write", "vin write"))
                return true;

            // Anything not caught by a keyword group runs without a pass.
            return false;
        }

        /// <summary>
        /// Flash guides are classified separately because ValidateVipSdxFile asks for a flash
        /// capability in the VIP.SDx file for them instead of the workshop pass capability.
        /// </summary>
        private static bool IsWorkshopLockedFlashGuide(GuidedProcedureUiRow guide)
        {
            // A null guide is never a flash guide.
            if (guide == null) return false;
            string haystack = WorkshopProcedureHaystack(guide);

            // Generic ECU flash and flash backup or restore wording marks a flash guide.
            if (ContainsWorkshopKeyword(haystack, "flash ecu", "ecu flash", "flash manager", "flash backup", "flash backup/restore"))
                return true;

            // Specific flash tool, file format, module programming and transmission flash wordings
            // each mark a flash guide.
            if (ContainsWorkshopKeyword(haystack,
                "bosch flash", "spanish oak", "oak flash", "ems flash", "vbf flash", "vbs flash",
                "module flash", "hex to vbf", "program module", "transmission flash", "tcu flash",
                "mm transmission flash", "zf transmission flash"))
                return true;

            // "programming" alone is not enough; it must appear together with a flash, module
            // programming or VBF/VBS term, so ordinary programming procedures are not locked.
            if (ContainsWorkshopKeyword(haystack, "programming") && ContainsWorkshopKeyword(haystack, "flash", "program module", "vbf", "vbs"))
                return true;

            return false;
        }

        /// <summary>
        /// Validity needs all three conditions: the session flag, an unexpired time, and a scope
        /// equal to the current one. Switching model or ECU therefore makes the unlock invalid
        /// without clearing it, and switching back restores it while time remains.
        /// </summary>
        private bool IsRestrictedWorkshopUnlockValid(GuidedProcedureUiRow plan)
        {
            if (!_restrictedWorkshopUnlockedForSession) return false;
            // The expiry compare is inclusive, so the unlock ends at exactly the expiry instant.
            if (_restrictedWorkshopUnlockExpiresUtc <= DateTime.UtcNow) return false;
            // Scope compare ignores case, so a scope that differs only in letter case still counts
            // as the same.
            string current = CurrentRestrictedWorkshopModelEcuScope();
            return string.Equals(_restrictedWorkshopUnlockedModelEcuScope, current, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Formats the remaining pass time for the log; days are shown only when at least one full
        /// day remains.
        /// </summary>
        private string RestrictedWorkshopUnlockTimeLeftText()
        {
            TimeSpan left = _restrictedWorkshopUnlockExpiresUtc - DateTime.UtcNow;
            // A pass that already expired is shown as zero rather than as a negative time.
            if (left.TotalSeconds < 0) left = TimeSpan.Zero;

            // Days are floored from the total while hours and minutes are the TimeSpan components.
            // Example: 1 day 3 hours 5 minutes left gives "1 day(s) 03h 05m"; 25 minutes gives
            // "00h 25m".
            int days = Math.Max(0, (int)Math.Floor(left.TotalDays));
            int hours = Math.Max(0, left.Hours);
            int minutes = Math.Max(0, left.Minutes);

            if (days > 0) return days.ToString() + " day(s) " + hours.ToString("00") + "h " + minutes.ToString("00") + "m";
            return hours.ToString("00") + "h " + minutes.ToString("00") + "m";
        }

        /// <summary>
        /// Default entry point: requires odometer service support for the ECU and uses the standard
        /// pass title.
        /// </summary>
        private bool EnsureRestrictedWorkshopUnlock(GuidedProcedureUiRow plan)
        {
            return EnsureRestrictedWorkshopUnlock(plan, true, "24-Hour Workshop Pass");
        }

        /// <summary>
        /// Runs the unlock sequence and returns true only when the caller may start the restricted
        /// service. The order matters: PRO bypass, still-valid unlock, clearing an expired unlock,
        /// ECU support check, VIP.SDx file, then the challenge dialog.
        /// </summary>
        private bool EnsureRestrictedWorkshopUnlock(GuidedProcedureUiRow plan, bool requireOdometerSupport, string lockTitle)
        {
            // Without a plan there is nothing to unlock, so the service is refused.
            if (plan == null) return false;

            // PRO Full Access must never show the 24-Hour Workshop Pass challenge.
            if (IsProLicense())
            {
                // The bypass is logged so the execution log shows why no pass was asked for.
                AppendLog("PRO Full Access active - no 24-hour pass required for: " + (plan.Name ?? string.Empty));
                return true;
            }

            // One-time response unlocks ALL Workshop functions for the currently selected model/ECU only.
            // It does not unlock every vehicle or every ECU.
            if (IsRestrictedWorkshopUnlockValid(plan))
            {
                // An existing unlock covers every workshop function in the same model and ECU
                // scope, so no new challenge is issued.
                AppendLog((lockTitle ?? "24-Hour Workshop Pass") + " already unlocked for all Workshop functions in: " + CurrentRestrictedWorkshopModelEcuScope() +
                    " / time left=" + RestrictedWorkshopUnlockTimeLeftText());
                return true;
            }

            // Reached only when the unlock is not valid; if the reason is expiry, the stale state
            // is cleared and logged before a new pass is requested.
            if (_restrictedWorkshopUnlockedForSession && _restrictedWorkshopUnlockExpiresUtc <= DateTime.UtcNow)
            {
                ClearRestrictedWorkshopUnlockState();
                AppendLog("24-Hour Workshop Pass expired.");
            }

            // The support check comes before the VIP file and the challenge, so an unsupported ECU
            // is refused even with a matching VIP.SDx file. Callers that pass false skip it.
            if (requireOdometerSupport && !IsOdometerZeroServiceSupportedForCurrentEcu())
            {
                ShowGuidedOkDialog(lockTitle ?? "24-Hour Workshop Pass", "This restricted service is not supported by the selected ECU definition.");
                return false;
            }

            // VIP.SDx unlock file support.
            // If a valid matching VIP.SDx file is present in the app folder, restricted Workshop
            // functions unlock for the selected Model + ECU without the challenge dialog.
            if (TryUnlockRestrictedWorkshopFromVipSdx(plan, lockTitle))
                return true;

            // A fresh challenge is made on each attempt and also stored in the form field as the
            // last issued challenge.
            string challenge = GenerateRestrictedWorkshopChallenge(plan);
            _restrictedWorkshopLastChallenge = challenge;

            string response;
            // Cancelling the dialog refuses the service without any message.
            if (!ShowRestrictedWorkshopUnlockDialog(plan, challenge, lockTitle, out response))
                return false;

            // The response is checked against this exact challenge, so a response issued for an
            // earlier challenge does not match.
            if (!VerifyRestrictedWorkshopResponse(challenge, response, plan))
            {
                ShowGuidedOkDialog(lockTitle ?? "24-Hour Workshop Pass", "Invalid one-time unlock response. The service was not started.");
                AppendLog((lockTitle ?? "24-Hour Workshop Pass") + " invalid response: " + (plan.Name ?? string.Empty));
                return false;
            }

            // The challenge is recorded as used before the scope is marked unlocked, and only
            // after a successful verification, so a wrong response never uses up a challenge.
            MarkRestrictedWorkshopChallengeUsed(challenge);
            MarkRestrictedWorkshopUnlockedForCurrentModelEcuScope(plan);
            AppendLog((lockTitle ?? "24-Hour Workshop Pass") + " unlocked for all Workshop functions in: " + CurrentRestrictedWorkshopModelEcuScope() +
                " / Challenge=" + challenge + " / valid=" + RestrictedWorkshopUnlockHours.ToString() + " hour(s)");
            // The accepted pass is also written to the local execution report along with the
            // challenge and the valid hours.
            RecordLocalExecutionReportEvent("24-Hour Workshop Pass", "Pass accepted - ALL Workshop functions for " + CurrentRestrictedWorkshopModelEcuScope(), "Challenge=" + challenge + " / ValidHours=" + RestrictedWorkshopUnlockHours.ToString(), true);
            return true;
        }

        /// <summary>
        /// Unlocks silently from a VIP.SDx file; any missing file, failed validation or exception
        /// returns false, so the caller continues with the challenge dialog.
        /// </summary>
        private bool TryUnlockRestrictedWorkshopFromVipSdx(GuidedProcedureUiRow plan, string lockTitle)
        {
            try
            {
                if (plan == null) return false;

                // The application base directory is checked first and the startup path second.
                string found = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VIP.SDx");
                if (!File.Exists(found))
                    found = Path.Combine(Application.StartupPath, "VIP.SDx");
                if (!File.Exists(found))
                    return false;

                Dictionary<string, string> data = ReadSimpleKeyValueFile(found);
                string reason;
                if (!ValidateVipSdxFile(data, plan, out reason))
                    return false;

                // On success the VIP flags and path are stored and the same scope unlock as a
                // challenge pass is recorded, without writing a challenge to the used list.
                _vipSdxWorkshopUnlocked = true;
                _vipSdxUnlockPath = found;
                MarkRestrictedWorkshopUnlockedForCurrentModelEcuScope(plan);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Parses "key = value" lines into a case-insensitive dictionary. Blank lines and lines
        /// starting with "#" are skipped.
        /// </summary>
        private static Dictionary<string, string> ReadSimpleKeyValueFile(string path)
        {
            Dictionary<string, string> data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string[] lines = File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = (lines[i] ?? string.Empty).Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                // The split is at the first '=', so "A=b=c" gives key "A" and value "b=c".
                int pos = line.IndexOf('=');
                // A line with no '=' or an empty key (the '=' at position 0) is ignored.
                if (pos <= 0) continue;
                string key = line.Substring(0, pos).Trim();
                string value = line.Substring(pos + 1).Trim();
                // A repeated key overwrites the earlier value, so the last occurrence wins.
                data[key] = value;
            }
            return data;
        }

        /// <summary>
        /// Validates the VIP.SDx unlock file.
        /// This is only an entitlement/unlock file. It is not a VBF file and is never sent to the ECU.
        /// </summary>
        private bool ValidateVipSdxFile(Dictionary<string, string> data, GuidedProcedureUiRow plan, out string reason)
        {
            // Each failure sets reason to a short text and returns false; true means every check
            // passed.
            reason = string.Empty;
            if (data == null || data.Count == 0)
            {
                reason = "empty file";
                return false;
            }

            string version = GetKv(data, "Version");
            string hwid = GetKv(data, "HWID");
            string ecu = GetKv(data, "ECU");
            string fn = GetKv(data, "Function");
            string caps = GetKv(data, "Capabilities");
            string validUntil = GetKv(data, "ValidUntil");
            string signature = GetKv(data, "Signature");

            // Missing optional fields get defaults before the signature is computed, so a file
            // that leaves a field out must be signed over the default value, not over an empty
            // string.
            if (string.IsNullOrWhiteSpace(version)) version = "1";
            // HWID and Signature are the only fields with no default; a file without either is
            // rejected.
            if (string.IsNullOrWhiteSpace(hwid)) { reason = "missing HWID"; return false; }
            if (string.IsNullOrWhiteSpace(ecu)) ecu = "*";
            if (string.IsNullOrWhiteSpace(fn)) fn = "*";
            if (string.IsNullOrWhiteSpace(caps)) caps = "RestrictedWorkshop,FlashECU";
            if (string.IsNullOrWhiteSpace(validUntil)) validUntil = "2099-12-31";
            if (string.IsNullOrWhiteSpace(signature)) { reason = "missing Signature"; return false; }

            string expected = ComputeVipSdxSignature(version, hwid, ecu, fn, caps, validUntil);
            // Both signatures are reduced to hex digits and upper-cased before comparison, so
            // dashes, spaces or lower case in the file do not matter.
            string a = Regex.Replace(signature, "[^A-Fa-f0-9]", string.Empty).ToUpperInvariant();
            string b = Regex.Replace(expected, "[^A-Fa-f0-9]", string.Empty).ToUpperInvariant();
            if (!string.Equals(a, b, StringComparison.OrdinalIgnoreCase))
            {
                reason = "signature mismatch";
                return false;
            }

            DateTime until;
            // When ValidUntil parses, the file is rejected once the current UTC date is later than
            // that date; the expiry day itself is still valid.
            if (DateTime.TryParse(validUntil, out until))
            {
                if (until.Date < DateTime.UtcNow.Date)
                {
                    reason = "expired";
                    return false;
                }
            }

            // HWID check: * means any HWID, otherwise the value must match the PC HWID.
            if (!WildcardMatch(hwid, LicenseManager.CurrentHwid()))
            {
                reason = "HWID mismatch";
                return false;
            }

            // Function/model/ECU scope, if supplied by the file.
            if (!WildcardMatch(ecu, CurrentEcuTitle()) && !WildcardMatch(ecu, CurrentRestrictedWorkshopModelEcuScope()))
            {
                reason = "ECU/model scope mismatch";
                return false;
            }
            // The Function field may match either the selected procedure name or the scope
            // function label.
            if (!WildcardMatch(fn, plan == null ? string.Empty : (plan.Name ?? string.Empty)) && !WildcardMatch(fn, RestrictedWorkshopScopeFunctionLabel()))
            {
                reason = "function/scope mismatch";
                return false;
            }

            // Capabilities are tested as lower-case substrings, so the default
            // "RestrictedWorkshop,FlashECU" satisfies both the flash and non-flash checks below.
            string cap = (caps ?? string.Empty).ToLowerInvariant();
            bool flashGuide = IsWorkshopLockedFlashGuide(plan);
            // Flash guides need a capability containing "flash", "*" or "restrictedworkshop".
            if (flashGuide && !cap.Contains("flash") && !cap.Contains("*") && !cap.Contains("restrictedworkshop"))
            {
                reason = "Flash ECU capability missing";
                return false;
            }
            // Non-flash procedures accept a wider set: restricted workshop, map-missing in either
            // spelling, "*", odometer or cluster.
            if (!flashGuide && !cap.Contains("restrictedworkshop") && !cap.Contains("mapmissing") && !cap.Contains("map-missing") && !cap.Contains("*") && !cap.Contains("odometer") && !cap.Contains("cluster"))
            {
                reason = "24-Hour Workshop Pass capability missing";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the trimmed value, or an empty string when the dictionary is null or the key is
        /// absent, so callers only need whitespace checks.
        /// </summary>
        private static string GetKv(Dictionary<string, string> data, string key)
        {
            string value;
            if (data == null || !data.TryGetValue(key, out value)) return string.Empty;
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Matches a whole value against a pattern where '*' stands for any run of characters,
        /// ignoring case. Example: pattern "S60*" becomes "^S60.*$" and matches "s60 CEM".
        /// </summary>
        private static bool WildcardMatch(string pattern, string value)
        {
            pattern = (pattern ?? string.Empty).Trim();
            value = (value ?? string.Empty).Trim();
            // An empty pattern, "*" or exactly "ALL" matches anything; other characters are
            // escaped, so only '*' acts as a wildcard.
            if (pattern.Length == 0 || pattern == "*" || pattern == "ALL") return true;
            string rx = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
            return Regex.IsMatch(value, rx, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Builds a pipe-separated payload from a fixed prefix, the six trimmed fields and the
        /// brand context suffix, and returns its SHA-256 hash as 64 upper-case hex characters.
        /// </summary>
        private static string ComputeVipSdxSignature(string version, string hwid, string ecu, string function, string capabilities, string validUntil)
        {
            string payload = "SelsaNex.VIP.SDx.v1|Version=" + (version ?? string.Empty).Trim() +
                "|HWID=" + (hwid ?? string.Empty).Trim() +
                "|ECU=" + (ecu ?? string.Empty).Trim() +
                "|Function=" + (function ?? string.Empty).Trim() +
                "|Capabilities=" + (capabilities ?? string.Empty).Trim() +
                "|ValidUntil=" + (validUntil ?? string.Empty).Trim() +
                "|" + BrandContext.Current.VipOwnerOnlySuffix;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
                return BitConverter.ToString(h).Replace("-", "");
            }
        }

        /// <summary>
        /// One-time restricted Workshop unlock challenge.
        /// The shop sends the challenge ID and HWID; the owner side calculates the one-time response.
        /// </summary>
        private string GenerateRestrictedWorkshopChallenge(GuidedProcedureUiRow plan)
        {
            // Timestamp, part of a new GUID, HWID, scope and function label are hashed; the GUID
            // makes two challenges made in the same second differ.
            string source = DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "|" +
                Guid.NewGuid().ToString("N").Substring(0, 10) + "|" +
                LicenseManager.CurrentHwid() + "|" +
                CurrentRestrictedWorkshopModelEcuScope() + "|" +
                RestrictedWorkshopScopeFunctionLabel();

            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(source));
                string hex = BitConverter.ToString(h).Replace("-", "");
                // Only the first 12 hex characters are used, giving the form "RW-XXXX-XXXX-XXXX".
                return "RW-" + hex.Substring(0, 4) + "-" + hex.Substring(4, 4) + "-" + hex.Substring(8, 4);
            }
        }

        /// <summary>
        /// The expected response hashes the brand prefix, the trimmed upper-cased challenge, HWID,
        /// scope, function label and owner suffix. A response is therefore valid only on this PC
        /// and for the same scope and function label.
        /// </summary>
        private string RestrictedWorkshopExpectedResponse(string challenge, GuidedProcedureUiRow plan)
        {
            string payload = BrandContext.Current.RestrictedWorkshopPayloadPrefix + "|" +
                (challenge ?? string.Empty).Trim().ToUpperInvariant() + "|" +
                LicenseManager.CurrentHwid() + "|" +
                CurrentRestrictedWorkshopModelEcuScope() + "|" +
                RestrictedWorkshopScopeFunctionLabel() + "|" +
                BrandContext.Current.RestrictedWorkshopOwnerSuffix;

            using (SHA256 sha = SHA256.Create())
            {
                byte[] h = sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
                string hex = BitConverter.ToString(h).Replace("-", "");
                // The first 12 hex characters are split into two groups of six, for example
                // "XXXXXX-XXXXXX".
                return hex.Substring(0, 6) + "-" + hex.Substring(6, 6);
            }
        }

        private bool VerifyRestrictedWorkshopResponse(string challenge, string response, GuidedProcedureUiRow plan)
        {
            // Both sides are stripped to letters and digits and upper-cased, so the hyphen, spaces
            // and case of the typed response do not matter.
            string cleanResponse = System.Text.RegularExpressions.Regex.Replace(response ?? string.Empty, "[^A-Za-z0-9]", "").ToUpperInvariant();
            string expectedResponse = System.Text.RegularExpressions.Regex.Replace(RestrictedWorkshopExpectedResponse(challenge, plan), "[^A-Za-z0-9]", "").ToUpperInvariant();
            // An empty response is always rejected, even before the comparison.
            if (cleanResponse.Length == 0 || !string.Equals(cleanResponse, expectedResponse, StringComparison.OrdinalIgnoreCase))
                return false;

            // After the response matches, the challenge is looked up in the used list, and a
            // challenge already listed is rejected so one response can unlock only once.
            string usedPath = Path.Combine(_settingsDir, "restricted-workshop-used.txt");
            try
            {
                if (File.Exists(usedPath))
                {
                    string[] used = File.ReadAllLines(usedPath);
                    for (int i = 0; i < used.Length; i++)
                    {
                        // Used entries are compared trimmed and ignoring case against the trimmed
                        // challenge.
                        if (string.Equals((used[i] ?? string.Empty).Trim(), (challenge ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                            return false;
                    }
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Appends the challenge as one line to the used list that VerifyRestrictedWorkshopResponse
        /// reads, creating the settings folder if needed; errors are swallowed.
        /// </summary>
        private void MarkRestrictedWorkshopChallengeUsed(string challenge)
        {
            try
            {
                Directory.CreateDirectory(_settingsDir);
                File.AppendAllText(Path.Combine(_settingsDir, "restricted-workshop-used.txt"), (challenge ?? string.Empty).Trim() + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Shows the modal pass dialog and returns true with the raw text box contents only when it
        /// closes with OK; checking that text is left to the caller.
        /// </summary>
        private bool ShowRestrictedWorkshopUnlockDialog(GuidedProcedureUiRow plan, string challenge, string lockTitle, out string response)
        {
            response = string.Empty;

            using (Form dlg = new Form())
            using (Label title = new Label())
            using (Label info = new Label())
            using (TextBox codeBox = new TextBox())
            using (Button btnCopy = new Button())
            using (Button btnSave = new Button())
            using (Button btnImport = new Button())
            using (Button ok = new Button())
            using (Button cancel = new Button())
            {
                const int dialogWidth = 780;
                const int dialogHeight = 470;
                // PrepareGuidedProcedureDialog receives the title, info, ok and cancel controls;
                // the remaining controls are positioned below by hand within the 780 by 470 size.
                PrepareGuidedProcedureDialog(dlg, string.IsNullOrWhiteSpace(lockTitle) ? "24-Hour Workshop Pass" : lockTitle, title, info, ok, cancel, dialogWidth, dialogHeight);

                info.Height = 168;
                // The info text lists the pass scope, the selected function, model and ECU, HWID
                // and challenge that the request needs.
                info.Text =
                    "24-Hour Pass scope: ALL Workshop functions in selected Model + ECU" + Environment.NewLine +
                    "Selected function: " + (plan == null ? string.Empty : plan.Name) + Environment.NewLine +
                    "Model/ECU: " + CurrentRestrictedWorkshopModelEcuScope() + Environment.NewLine +
                    "Reason: " + (plan == null ? string.Empty : (plan.Detail ?? string.Empty)) + Environment.NewLine +
                    "HWID: " + LicenseManager.CurrentHwid() + Environment.NewLine +
                    "Challenge ID: " + challenge + Environment.NewLine +
                    Environment.NewLine +
                    "This pass is only for non-PRO users. PRO Full Access does not require passes." + Environment.NewLine +
                    "Send the pass request to SelsaNex, then paste or import the owner response here." + Environment.NewLine +
                    "Pass period: " + RestrictedWorkshopUnlockHours.ToString() + " hour(s) after the response is entered into the app.";

                codeBox.Left = 26;
                codeBox.Top = 262;
                codeBox.Width = dialogWidth - 52;
                codeBox.Height = 28;
                codeBox.Font = new Font("Consolas", 11F, FontStyle.Bold);
                // Forcing upper case matches the upper-case form that
                // FormatRestrictedWorkshopOwnerResponse produces.
                codeBox.CharacterCasing = CharacterCasing.Upper;

                btnCopy.Left = 26;
                btnCopy.Top = 304;
                btnCopy.Width = 120;
                btnCopy.Height = 32;
                btnCopy.Text = "Paste";
                // The button labelled Paste fills the code box from the clipboard.
                btnCopy.Click += (s, e) => PasteRestrictedWorkshopResponse(codeBox);

                btnSave.Left = 156;
                btnSave.Top = 304;
                btnSave.Width = 150;
                btnSave.Height = 32;
                btnSave.Text = "Save";
                // Save writes a request file for the same plan and challenge shown in the dialog.
                btnSave.Click += (s, e) => SaveRestrictedWorkshopUnlockRequest(plan, challenge);

                btnImport.Left = 316;
                btnImport.Top = 304;
                btnImport.Width = 160;
                btnImport.Height = 32;
                btnImport.Text = "Import";
                // Import fills the code box from a response file.
                btnImport.Click += (s, e) => ImportRestrictedWorkshopResponseFromFile(codeBox);

                dlg.Controls.Add(title);
                dlg.Controls.Add(info);
                dlg.Controls.Add(codeBox);
                dlg.Controls.Add(btnCopy);
                dlg.Controls.Add(btnSave);
                dlg.Controls.Add(btnImport);
                dlg.Controls.Add(ok);
                dlg.Controls.Add(cancel);

                // Any result other than OK, including closing the window, leaves response empty
                // and returns false.
                if (dlg.ShowDialog() != DialogResult.OK)
                    return false;

                response = codeBox.Text;
                return true;
            }
        }

        /// <summary>
        /// Request file content for the 24-hour Workshop Pass.
        /// The request is not a VBF and is never sent to the ECU.
        /// </summary>
        private string BuildRestrictedWorkshopUnlockRequestText(GuidedProcedureUiRow plan, string challenge)
        {
            // The text ends with an "Owner response:" line, so a filled-in reply such as "Owner
            // response: XXXXXX-XXXXXX" is found by the labelled pattern in
            // ExtractRestrictedWorkshopOwnerResponse.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SelsaNex 24-Hour Workshop Pass Request");
            sb.AppendLine("Challenge ID: " + (challenge ?? string.Empty));
            sb.AppendLine("HWID: " + LicenseManager.CurrentHwid());
            sb.AppendLine("Model/ECU: " + CurrentRestrictedWorkshopModelEcuScope());
            sb.AppendLine("ECU: " + CurrentRestrictedWorkshopModelEcuScope());
            sb.AppendLine("Function: " + RestrictedWorkshopScopeFunctionLabel());
            sb.AppendLine("SelectedFunction: " + (plan == null ? string.Empty : (plan.Name ?? string.Empty)));
            // The reason line is added only when the plan has non-blank detail text.
            if (plan != null && !string.IsNullOrWhiteSpace(plan.Detail))
                sb.AppendLine("Reason: " + plan.Detail);
            sb.AppendLine("ValidHours: " + RestrictedWorkshopUnlockHours.ToString());
            sb.AppendLine("Note: This pass is only for non-PRO users. PRO Full Access requires no additional pass.");
            sb.AppendLine("Owner response:");
            return sb.ToString();
        }

        private void SaveRestrictedWorkshopUnlockRequest(GuidedProcedureUiRow plan, string challenge)
        {
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Save 24-Hour Workshop Pass Request";
                dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
                // Characters other than letters, digits, '_' and '-' become '_' in the default
                // file name; a challenge such as "RW-XXXX-XXXX-XXXX" passes through unchanged.
                string cleanChallenge = System.Text.RegularExpressions.Regex.Replace((challenge ?? string.Empty).Trim(), "[^A-Za-z0-9_-]+", "_");
                // With no usable challenge, a local timestamp keeps the default file name unique.
                if (string.IsNullOrWhiteSpace(cleanChallenge)) cleanChallenge = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                dlg.FileName = "WorkshopPassRequest_" + cleanChallenge + ".txt";

                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    File.WriteAllText(dlg.FileName, BuildRestrictedWorkshopUnlockRequestText(plan, challenge), Encoding.UTF8);
                    AppendLog("24-Hour Workshop Pass request saved: " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    // Save errors are shown to the user and the dialog stays open.
                    ShowGuidedOkDialog("24-Hour Workshop Pass", "Could not save unlock request:" + Environment.NewLine + ex.Message);
                }
            }
        }

        private void ImportRestrictedWorkshopResponseFromFile(TextBox codeBox)
        {
            using (OpenFileDialog dlg = new OpenFileDialog())
            {
                dlg.Title = "Import 24-Hour Workshop Pass Response";
                dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";

                if (dlg.ShowDialog(this) != DialogResult.OK) return;

                try
                {
                    // The response is extracted from the whole file, so a returned request file
                    // with the owner response filled in works as well as a bare code.
                    string text = File.ReadAllText(dlg.FileName, Encoding.UTF8);
                    string response = ExtractRestrictedWorkshopOwnerResponse(text);
                    // When nothing is found the code box is left unchanged.
                    if (string.IsNullOrWhiteSpace(response))
                    {
                        ShowGuidedOkDialog("24-Hour Workshop Pass", "No owner response was found in the selected file.");
                        return;
                    }

                    codeBox.Text = response;
                    AppendLog("24-Hour Workshop Pass response imported: " + dlg.FileName);
                }
                catch (Exception ex)
                {
                    ShowGuidedOkDialog("24-Hour Workshop Pass", "Could not import unlock response:" + Environment.NewLine + ex.Message);
                }
            }
        }

        private void PasteRestrictedWorkshopResponse(TextBox codeBox)
        {
            try
            {
                // A clipboard without text is handled as empty, which leads to the "not valid"
                // message below.
                string text = Clipboard.ContainsText() ? Clipboard.GetText() : string.Empty;
                string response = ExtractRestrictedWorkshopOwnerResponse(text);
                if (string.IsNullOrWhiteSpace(response))
                {
                    ShowGuidedOkDialog("24-Hour Workshop Pass", "Clipboard does not contain a valid owner response.");
                    return;
                }
                codeBox.Text = response;
            }
            catch (Exception ex)
            {
                ShowGuidedOkDialog("24-Hour Workshop Pass", "Could not paste owner response:" + Environment.NewLine + ex.Message);
            }
        }

        /// <summary>
        /// Looks for a 12-hex-digit response in three steps: a labelled line, then the whole
        /// trimmed text as one code, then the first hyphenated code anywhere. Returns an empty
        /// string if none is found.
        /// </summary>
        private static string ExtractRestrictedWorkshopOwnerResponse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return string.Empty;

            // Matches a full line such as "Response = abcdef123456", in any case and with an
            // optional hyphen, and uses capture group 2.
            Match labelled = Regex.Match(text, @"(?im)^\s*(Owner response|Unlock response|Response)\s*[:=]\s*([A-Fa-f0-9]{6}-?[A-Fa-f0-9]{6})\s*$");
            if (labelled.Success)
                return FormatRestrictedWorkshopOwnerResponse(labelled.Groups[2].Value);

            // Accepts text that is nothing but one code, with or without the hyphen.
            Match single = Regex.Match(text.Trim(), @"^[A-Fa-f0-9]{6}-?[A-Fa-f0-9]{6}$");
            if (single.Success)
                return FormatRestrictedWorkshopOwnerResponse(single.Value);

            // The last step requires the hyphen and word boundaries, so longer hex runs in the
            // text are not taken.
            Match anywhere = Regex.Match(text, @"\b([A-Fa-f0-9]{6}-[A-Fa-f0-9]{6})\b");
            if (anywhere.Success)
                return FormatRestrictedWorkshopOwnerResponse(anywhere.Groups[1].Value);

            return string.Empty;
        }

        /// <summary>
        /// Keeps only hex digits and upper-cases them, then hyphenates the first 12. Example:
        /// "abcdef123456" gives "ABCDEF-123456"; fewer than 12 digits are returned without a
        /// hyphen.
        /// </summary>
        private static string FormatRestrictedWorkshopOwnerResponse(string value)
        {
            string clean = Regex.Replace(value ?? string.Empty, "[^A-Fa-f0-9]", "").ToUpperInvariant();
            if (clean.Length >= 12)
                return clean.Substring(0, 6) + "-" + clean.Substring(6, 6);
            return clean;
        }

        #endregion

        #region Workshop Procedure Execution

        /// <summary>
        /// Builds the confirmation text for one step, for example "Step 2 of 5: ...", and returns
        /// what ShowContinueCancelDialog returns.
        /// </summary>
        private bool ShowGuidedProcedureStepConfirmation(GuidedProcedureUiRow plan, string step, int index, int total)
        {
            List<string> lines = new List<string>();
            lines.Add("Procedure: " + (plan == null ? string.Empty : plan.Name));
            lines.Add("ECU: " + CurrentEcuTitle());
            lines.Add("Step " + index.ToString() + " of " + total.ToString() + ": " + (step ?? string.Empty));
            lines.Add(string.Empty);
            // The standard inline procedure warning is placed after a blank line below the step
            // line.
            lines.Add(BuildProcedureInlineWarningText());

            // Backup and restore notices are added only when StepNeedsBackup or StepNeedsRestore
            // say the step needs them; both can appear together.
            if (StepNeedsBackup(step, plan))
            {
                lines.Add(string.Empty);
                lines.Add("A backup file will be created before continuing.");
            }

            if (StepNeedsRestore(step, plan))
            {
                lines.Add(string.Empty);
                lines.Add("Select the previous backup file to restore before continuing.");
            }

            // Lines are joined with the platform newline into one message for the dialog.
            return ShowContinueCancelDialog("Procedure", string.Join(Environment.NewLine, lines.ToArray()));
        }

        #endregion
    }
}
