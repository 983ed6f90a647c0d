/*
 * Turns the loaded fault definition and the selected interface language into display text, and
 * finds, opens or imports the help file for a fault. BuildFaultLanguageDiagnosticCard picks a
 * language list from _currentDefinition. It scores each cleaned line against words taken from the
 * fault and cuts a window of check lines around the best match. BuildFaultOldReferenceText falls
 * back from stored details to section, ID and help fields. For help, BuildHelpCandidatePaths lists
 * every place a file may sit in priority order, and ResolveHelpFile returns the first that exists.
 * ResolveGeneratedHelpOverview maps the same list onto HTML pages, and PromptAndImportHelpFile
 * copies a user-chosen file onto the first listed path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;


namespace ElvaVan {
  public sealed partial class MainForm : System.Windows.Forms.Form {

    /// <summary>
    /// Returns a multi-line check card, or an empty string when there is no language map, no usable
    /// line, no actionable line, or any exception. The card is a header, the fault line, a hint
    /// line, then a window of cleaned lines chosen by keyword score.
    /// </summary>
    private string BuildFaultLanguageDiagnosticCard(FaultDef f) {
      try {
        if (f == null || _currentDefinition == null || _currentDefinition.faultLanguageMap == null || _currentDefinition.faultLanguageMap.Count == 0) return string.Empty;

        // Language fallback order is the selected code, then "ing" (skipped when that was already
        // the selection), then the first non-empty list the map yields. An empty list counts the
        // same as a missing one.
        string selectedCode = SelectedFaultLanguageCode();

        List<string> lines = null;
        if (!string.IsNullOrWhiteSpace(selectedCode)) _currentDefinition.faultLanguageMap.TryGetValue(selectedCode, out lines);
        if ((lines == null || lines.Count == 0) && !string.Equals(selectedCode, "ing", StringComparison.OrdinalIgnoreCase)) _currentDefinition.faultLanguageMap.TryGetValue("ing", out lines);
        if ((lines == null || lines.Count == 0) && _currentDefinition.faultLanguageMap.Count > 0) lines = _currentDefinition.faultLanguageMap.Values.FirstOrDefault(v => v != null && v.Count > 0);
        if (lines == null || lines.Count == 0) return string.Empty;

        // Lines that clean to blank or are recognised as interface noise are dropped before
        // scoring. This means bestIdx and the window bounds index the cleaned list, not the raw
        // one.
        List<string> clean = new List<string>();
        foreach (string raw in lines) {
          string one = CleanText(raw);
          if (string.IsNullOrWhiteSpace(one)) continue;
          if (IsInternalFaultLanguageUiNoise(one)) continue;
          clean.Add(one);
        }
        if (clean.Count == 0) return string.Empty;
        // A card is only produced when at least one remaining line is an actionable workshop
        // check; otherwise the whole card is suppressed.
        if (!clean.Any(IsActionableWorkshopCheckLine)) return string.Empty;

        string faultDescription = FaultDescriptionForLanguage(f);
        // All fault text fields are joined with spaces into one search string. The later split
        // keeps only runs of the characters a-z and 0-9, so any other character acts as a word
        // separator.
        string faultKey = Normalize((faultDescription ?? string.Empty) + " " + (f.description ?? string.Empty) + " " + (f.name ?? string.Empty) + " " + Convert.ToString(f.code ?? f.id ?? f.address ?? string.Empty) + " " + (f.general ?? string.Empty));
        // Generic diagnostic words would match almost every line, so they are excluded from the
        // keyword list.
        HashSet<string> stop = new HashSet<string>(StringComparer.OrdinalIgnoreCase){"fault","error","check","checking","diagnosis","diagnostic","sensor","value","values","status","present","stored","control","unit","ecu","code"};
        List<string> keys = new List<string>();
        foreach (string part in Regex.Split(faultKey, "[^a-z0-9]+")) {
          string p = part.Trim();
          // Words under three characters are skipped. For example "intake camshaft sensor lh"
          // yields the keys "intake" and "camshaft": "sensor" is a stop word and "lh" is too
          // short. Side words are still rewarded by the position bonuses below.
          if (p.Length < 3 || stop.Contains(p)) continue;
          // Duplicates are dropped case-insensitively, so each key is counted once per line by the
          // scorer and the keys keep first-seen order.
          if (!keys.Contains(p, StringComparer.OrdinalIgnoreCase)) keys.Add(p);
        }

        int bestIdx = -1;
        int bestScore = 0;
        // Only a strictly higher score replaces the best, so on a tie the earliest line wins.
        for (int i = 0; i < clean.Count; i++) {
          int score = ScoreTextForFaultFinding(clean[i], keys);
          string low = Normalize(clean[i]);
          // Position bonuses add 8 when the fault and the line both name the same side or end. "
          // lh " and " rh " need a space on each side, so they do not match at the very start or
          // end of the text.
          if (faultKey.Contains("front") && low.Contains("front")) score += 8;
          if (faultKey.Contains("rear") && low.Contains("rear")) score += 8;
          if (faultKey.Contains("left") || faultKey.Contains(" lh ")) { if (low.Contains("left") || low.Contains(" lh ")) score += 8; }
          if (faultKey.Contains("right") || faultKey.Contains(" rh ")) { if (low.Contains("right") || low.Contains(" rh ")) score += 8; }
          // Intake and exhaust are weighted 10 so they outrank a single side match.
          if (faultKey.Contains("intake") && low.Contains("intake")) score += 10;
          if (faultKey.Contains("exhaust") && low.Contains("exhaust")) score += 10;
          if (score > bestScore) { bestScore = score; bestIdx = i; }
        }

        int start;
        int end;
        // A match needs a score of at least 6. The window starts two lines before it and ends 13
        // after it, giving up to 16 lines. For example, bestIdx 1 in 30 lines gives start 0 and
        // end 15.
        if (bestIdx >= 0 && bestScore >= 6) {
          start = Math.Max(0, bestIdx - 2);
          end = Math.Min(clean.Count, bestIdx + 14);
        } else {
          int diag = clean.FindIndex(x => Normalize(x).Contains("diagnosis"));
          if (diag < 0) diag = 0;
          start = diag;
          end = Math.Min(clean.Count, diag + 18);
        }

        List<string> outLines = new List<string>();
        outLines.Add("WORKSHOP CHECK RESULT");
        // The fault line prefers the language description and otherwise shows the first non-null
        // of code, id and address.
        outLines.Add("Fault: " + (string.IsNullOrWhiteSpace(faultDescription) ? Convert.ToString(f.code ?? f.id ?? f.address ?? string.Empty) : faultDescription));
        outLines.Add("Recommended checks. Compare with live ECU values before replacing parts.");
        for (int i = start; i < end; i++) {
          string one = ReleaseUiText(clean[i]);
          // Long lines are cut to 167 characters plus "...", which keeps every bullet at 170
          // characters at most.
          if (one.Length > 170) one = one.Substring(0, 167) + "...";
          outLines.Add("- " + one);
        }
        return string.Join(Environment.NewLine, outLines.ToArray());
      } catch {
        return string.Empty;
      }
    }

    /// <summary>
    /// Stored reference text wins: referenceDetails first, then details, each cleaned. Only when
    /// both come out blank does it build labelled section, ID and help lines. If none of those
    /// exist, it falls back to the catalogue details, so the result is never just an empty line
    /// list.
    /// </summary>
    private string BuildFaultOldReferenceText(FaultDef f) {
      if (f == null) return string.Empty;

      string raw = CleanFaultReferenceDetails(CleanText(f.referenceDetails));
      if (string.IsNullOrWhiteSpace(raw)) raw = CleanFaultReferenceDetails(CleanText(f.details));
      if (!string.IsNullOrWhiteSpace(raw)) return raw;

      List<string> lines = new List<string>();
      string section = CleanText(f.section);
      string general = CleanFaultGeneralValue(f.general);
      string help = CleanText(f.help);
      string source = CleanText(f.source);

      if (!string.IsNullOrWhiteSpace(section)) lines.Add(TextReferenceLabel() + ": " + section);
      if (!string.IsNullOrWhiteSpace(general)) lines.Add("ID: " + general);
      if (!string.IsNullOrWhiteSpace(help)) lines.Add(TextHelpLabel() + ": " + help);
      if (lines.Count == 0) lines.Add(BuildFaultCatalogueDetails(f));

      return string.Join(Environment.NewLine, lines.ToArray());
    }

    /// <summary>
    /// Strips a leading "Raw:" prefix, but only at the very start, because that pattern has no
    /// multiline flag. It then removes whole lines that begin with "Source:", "Guided explanation:"
    /// or "Guide:". Finally it squeezes runs of three or more line feeds that those removals leave
    /// into one blank line.
    /// </summary>
    private static string CleanFaultReferenceDetails(string text) {
      if (string.IsNullOrWhiteSpace(text)) return string.Empty;

      string t = text.Trim();
      t = Regex.Replace(t, "(?i)^\\s*Raw:\\s*", string.Empty).Trim();
      t = Regex.Replace(t, "(?im)^\\s*Source\\s*:\\s*.*$", string.Empty).Trim();
      t = Regex.Replace(t, "(?i)^\\s*Guided explanation:\\s*.*$", string.Empty, RegexOptions.Multiline).Trim();
      t = Regex.Replace(t, "(?i)^\\s*Guide:\\s*.*$", string.Empty, RegexOptions.Multiline).Trim();
      t = Regex.Replace(t, "\\n{3,}", Environment.NewLine + Environment.NewLine).Trim();
      return t;
    }

    /// <summary>
    /// Every Text* helper compares the exact language name from SelectedUiLanguage, checks Japanese
    /// through IsJapaneseLanguageName, and returns English for any other name.
    /// </summary>
    private string TextOpenGuideShort() {
      string lang = SelectedUiLanguage();
      if (lang == "Dansk") return "Åbn guide";
      if (lang == "Italiano") return "Apri guida";
      if (lang == "Français") return "Ouvrir guide";
      if (lang == "Español") return "Abrir guía";
      if (lang == "Deutsch") return "Guide öffnen";
      if (IsJapaneseLanguageName(lang)) return "ガイドを開く";
      return "Open Guide";
    }

    /// <summary>
    /// Shown text for a fault that has no help reference and relies on the built-in explanation.
    /// </summary>
    private string TextNoHelpReferenceUsingGuide() {
      string lang = SelectedUiLanguage();
      if (lang == "Dansk") return "Denne fejlkode bruger den indbyggede forklaring.";
      if (lang == "Italiano") return "Questo codice errore usa la spiegazione integrata.";
      if (lang == "Français") return "Ce code défaut utilise l'explication intégrée.";
      if (lang == "Español") return "Este código de avería usa la explicación integrada.";
      if (lang == "Deutsch") return "Dieser Fehlercode verwendet die integrierte Erklärung.";
      if (IsJapaneseLanguageName(lang)) return "この故障コードは内蔵の説明を使用します。";
      return "This fault code uses the built-in explanation.";
    }

    private string TextFaultExplanationTitle() {
      string lang = SelectedUiLanguage();
      if (lang == "Dansk") return "Fejlkodeforklaring";
      if (lang == "Italiano") return "Spiegazione codice errore";
      if (lang == "Français") return "Explication du code défaut";
      if (lang == "Español") return "Explicación del código de avería";
      if (lang == "Deutsch") return "Fehlercode-Erklärung";
      if (IsJapaneseLanguageName(lang)) return "故障コードの説明";
      return "Fault code explanation";
    }

    private string TextFaultCodeLabel() {
      string lang = SelectedUiLanguage();
      if (lang == "Dansk") return "Fejlkode:";
      if (lang == "Italiano") return "Codice errore:";
      if (lang == "Français") return "Code défaut :";
      if (lang == "Español") return "Código de avería:";
      if (lang == "Deutsch") return "Fehlercode:";
      if (IsJapaneseLanguageName(lang)) return "故障コード:";
      return "Fault code:";
    }

    private string TextFaultDescriptionLabel() {
      string lang = SelectedUiLanguage();
      if (lang == "Dansk") return "Beskrivelse:";
      if (lang == "Italiano") return "Descrizione:";
      if (lang == "Français") return "Description :";
      if (lang == "Español") return "Descripción:";
      if (lang == "Deutsch") return "Beschreibung:";
      if (IsJapaneseLanguageName(lang)) return "説明:";
      return "Description:";
    }

    /// <summary>
    /// Label above the text built by BuildFaultOldReferenceText.
    /// </summary>
    private string TextOldReferencesLabel() {
      string lang = SelectedUiLanguage();
      if (lang == "Dansk") return "Detaljer / referencer:";
      if (lang == "Italiano") return "Dettagli / riferimenti:";
      if (lang == "Français") return "Détails / références :";
      if (lang == "Español") return "Detalles / referencias:";
      if (lang == "Deutsch") return "Details / Referenzen:";
      if (IsJapaneseLanguageName(lang)) return "詳細/参照:";
      return "Details / references:";
    }

    private string TextGuidedExplanationLabel() {
      string lang = SelectedUiLanguage();
      if (lang == "Dansk") return "Forklaring:";
      if (lang == "Italiano") return "Spiegazione:";
      if (lang == "Français") return "Explication :";
      if (lang == "Español") return "Explicación:";
      if (lang == "Deutsch") return "Erklärung:";
      if (IsJapaneseLanguageName(lang)) return "説明:";
      return "Explanation:";
    }

    private string TextHelpNoteLabel() {
      string lang = SelectedUiLanguage();
      if (lang == "Dansk") return "Bemærkning:";
      if (lang == "Italiano") return "Nota:";
      if (lang == "Français") return "Remarque :";
      if (lang == "Español") return "Nota:";
      if (lang == "Deutsch") return "Hinweis:";
      if (IsJapaneseLanguageName(lang)) return "注記:";
      return "Note:";
    }

    /// <summary>
    /// Returns false only when the path is blank or the file does not exist. Once the file is
    /// found, every branch returns true, including when the viewer is missing or both open attempts
    /// fail, because the user has already been shown a message. A true result therefore means the
    /// file was handled, not that the topic opened.
    /// </summary>
    private bool TryOpenResolvedHelpFile(string helpFile, string helpId) {
      if (string.IsNullOrEmpty(helpFile) || !File.Exists(helpFile)) return false;

      // Without the WinHelp viewer the file cannot be shown. The user is told the path and nothing
      // else is attempted.
      if (!IsWinHelpAvailable()) {
        MessageBox.Show(this, TextWinHelpMissing(helpFile), TextOpenHelp(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        AppendLog("Backend HLP file found but winhlp32.exe is not available: " + helpFile + " / Help " + helpId);
        return true;
      }

      string apiError;
      // The direct WinHelp context call is tried first. Its error text is kept so the final
      // failure message can report both attempts.
      if (TryOpenHelpContext(helpFile, helpId, out apiError)) {
        SetStatus(TextOpenedHelpReference() + " " + helpId);
        AppendLog("Opened exact Backend ECU help file through WinHelp API: " + helpFile + " / Help " + helpId);
        return true;
      }

      AppendLog("WinHelp API failed: " + apiError + " / " + helpFile + " / Help " + helpId);

      try {
        // Fallback through the WinHelp viewer, asking for the topic by its context ID.
        Process.Start(new ProcessStartInfo { FileName = "winhlp32.exe", Arguments = "-n " + helpId + " \"" + helpFile + "\"", UseShellExecute = true });
        SetStatus(TextOpenedHelpReference() + " " + helpId);
        AppendLog("Opened Backend help file through winhlp32.exe: " + helpFile + " / Help " + helpId);
        return true;
      } catch (Exception ex) {
        AppendLog("Backend HLP context open failed: " + ex.Message);
        MessageBox.Show(this, TextWinHelpCouldNotOpen(helpFile, helpId, apiError, ex.Message), TextOpenHelp(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        return true;
      }
    }

    /// <summary>
    /// Maps each expected help path to an HTML page under GeneratedHelp\WSDC32 and returns the
    /// first that exists. For example, root\Help\WSDC32\ABC_ING\ABC_ING.HLP becomes
    /// root\GeneratedHelp\WSDC32\ABC_ING\ABC_ING.html. Returns null on an empty list, no hit, or
    /// any exception.
    /// </summary>
    private string ResolveGeneratedHelpOverview(List<string> expectedPaths) {
      try {
        if (expectedPaths == null || expectedPaths.Count == 0) return null;

        // Falls back to LocateDataDir when _dataDir is not set yet, the same way
        // BuildHelpCandidatePaths does, so both resolve the same root.
        string root = _dataDir ?? LocateDataDir();
        string oldRoot = Path.Combine(root, "Help", "WSDC32");
        string generatedRoot = Path.Combine(root, "GeneratedHelp", "WSDC32");

        foreach (string expected in expectedPaths) {
          if (string.IsNullOrWhiteSpace(expected)) continue;

          string rel = expected;
          if (rel.StartsWith(oldRoot, StringComparison.OrdinalIgnoreCase)) {
            rel = rel.Substring(oldRoot.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
          } else {
            // Paths outside the data help root keep only the part after the first "WSDC32" they
            // contain. For example, appBase\WSDC32\X\X.HLP maps to X\X.html. Paths with no such
            // segment are skipped.
            int idx = rel.IndexOf("WSDC32", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) continue;
            rel = rel.Substring(idx + "WSDC32".Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
          }

          string html = Path.ChangeExtension(rel, ".html");
          string candidate = Path.Combine(generatedRoot, html);
          if (File.Exists(candidate)) return candidate;
        }
      } catch {}

      return null;
    }

    /// <summary>
    /// Opens the page in the shell's default handler with a fragment that jumps to the topic.
    /// Returns false when the file is missing or the launch throws.
    /// </summary>
    private bool TryOpenGeneratedHelpOverview(string htmlFile, string helpId) {
      try {
        if (string.IsNullOrWhiteSpace(htmlFile) || !File.Exists(htmlFile)) return false;

        string anchor = BuildGeneratedHelpAnchor(helpId);
        string uri = new Uri(htmlFile).AbsoluteUri + "#" + Uri.EscapeDataString(anchor);
        Process.Start(new ProcessStartInfo { FileName = uri, UseShellExecute = true });
        SetStatus(TextOpenedHelpReference() + " " + helpId);
        AppendLog("Opened generated help overview: " + htmlFile + " / Help " + helpId + " / Anchor " + anchor);
        return true;
      } catch (Exception ex) {
        AppendLog("Open generated help overview failed: " + ex.Message);
        return false;
      }
    }

    /// <summary>
    /// Builds the topic anchor name from the current ECU folder: the catalogue dir first, then the
    /// definition's source folder, then "ecu". Runs of characters outside letters, digits,
    /// underscore and hyphen become "_". For example, folder "ABS 5.3" with ID "120" gives
    /// "help_ABS_5_3_120". The fragment only lands on a topic when the page carries an anchor with
    /// exactly this name.
    /// </summary>
    private string BuildGeneratedHelpAnchor(string helpId) {
      string folder = _currentCatalogEcu != null ? CleanText(_currentCatalogEcu.dir) : string.Empty;
      if (string.IsNullOrWhiteSpace(folder) && _currentDefinition != null && _currentDefinition.sourceMap != null) {
        folder = CleanText(_currentDefinition.sourceMap.folder);
      }
      string safeFolder = string.IsNullOrWhiteSpace(folder) ? "ecu" : folder;
      safeFolder = Regex.Replace(safeFolder, @"[^A-Za-z0-9_\-]+", "_");
      return "help_" + safeFolder + "_" + CleanText(helpId);
    }

    /// <summary>
    /// Asks whether to import a missing help file and copies the chosen file onto the first
    /// non-blank expected path, which is then returned. It returns null when the list is empty, the
    /// user answers No, cancels the file dialog, or any step throws. Errors are logged and shown.
    /// </summary>
    private string PromptAndImportHelpFile(List<string> expectedPaths) {
      try {
        if (expectedPaths == null || expectedPaths.Count == 0) return null;

        string expected = expectedPaths.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p));
        if (string.IsNullOrWhiteSpace(expected)) return null;

        string fileName = Path.GetFileName(expected);
        string message = TextExactHelpMissingImportQuestion() + Environment.NewLine + Environment.NewLine +
          TextExpectedHelpFile() + Environment.NewLine + expected;
        DialogResult dr = MessageBox.Show(this, message, TextOpenHelp(), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (dr != DialogResult.Yes) return null;

        using (OpenFileDialog ofd = new OpenFileDialog()) {
          ofd.Title = TextLocateHelpFile();
          ofd.Filter = "WinHelp files (*.hlp)|*.hlp|All files (*.*)|*.*";
          // The dialog is prefilled with the expected file name so the user can see which file is
          // wanted.
          ofd.FileName = fileName;
          ofd.CheckFileExists = true;
          ofd.Multiselect = false;
          if (ofd.ShowDialog() != DialogResult.OK) return null;

          string source = ofd.FileName;
          // Creates the target folder if needed. The copy then overwrites any existing file at
          // that path.
          Directory.CreateDirectory(Path.GetDirectoryName(expected));
          File.Copy(source, expected, true);
          AppendLog("Imported Backend help file: " + source + " -> " + expected);
          return expected;
        }
      } catch (Exception ex) {
        AppendLog("Import Backend help file failed: " + ex.Message);
        MessageBox.Show(this, "Could not import  help file:" + Environment.NewLine + ex.Message, TextOpenHelp(), MessageBoxButtons.OK, MessageBoxIcon.Error);
        return null;
      }
    }

    /// <summary>
    /// Returns the first listed path that exists, so the order from BuildHelpCandidatePaths sets
    /// the priority. A null list throws inside the try and yields null.
    /// </summary>
    private string ResolveHelpFile(List<string> expectedPaths) {
      try {
        foreach (string p in expectedPaths) {
          if (!string.IsNullOrWhiteSpace(p) && File.Exists(p)) return p;
        }
      } catch {}
      return null;
    }

    /// <summary>
    /// Builds the ordered list of places a help file may live. helpDir-based files come first: the
    /// selected language, then English, under the data help root and the application folder. Next
    /// come the ecuDir standard files in three roots, and last the same names under several fixed
    /// install folders. For Deutsch with helpDir "ABC", the first entry is
    /// root\Help\WSDC32\ABC_TED\ABC_TED.HLP.
    /// </summary>
    private List<string> BuildHelpCandidatePaths() {
      List<string> paths = new List<string>();
      try {
        // helpDir names use the upper-cased code with ".HLP", while ecuDir names use the code as
        // returned with ".hlp".
        string help = HelpLanguageCode();
        string helpUpper = help.ToUpperInvariant();

        string root = _dataDir ?? LocateDataDir();
        string wsdc = Path.Combine(root, "Help", "WSDC32");
        string appBase = Application.StartupPath;
        string ecuDir = _currentCatalogEcu != null ? CleanText(_currentCatalogEcu.dir) : string.Empty;
        string helpDir = _currentCatalogEcu != null ? CleanText(_currentCatalogEcu.helpDir) : string.Empty;
        // Only ecuDir falls back to the definition's source folder; helpDir has no fallback, so
        // without it the helpDir patterns are never added.
        if (_currentDefinition != null && _currentDefinition.sourceMap != null && string.IsNullOrWhiteSpace(ecuDir)) {
          ecuDir = CleanText(_currentDefinition.sourceMap.folder);
        }

        if (!string.IsNullOrWhiteSpace(helpDir)) {
          string folder = helpDir + "_" + helpUpper;
          string file = helpDir + "_" + helpUpper + ".HLP";
          paths.Add(Path.Combine(wsdc, folder, file));
          paths.Add(Path.Combine(appBase, folder, file));

          // The English fallback is added only when the selected code is not already "ing", so the
          // same file is not listed twice.
          if (!string.Equals(help, "ing", StringComparison.OrdinalIgnoreCase)) {
            paths.Add(Path.Combine(wsdc, helpDir + "_ING", helpDir + "_ING.HLP"));
            paths.Add(Path.Combine(appBase, helpDir + "_ING", helpDir + "_ING.HLP"));
          }
        }

        if (!string.IsNullOrWhiteSpace(ecuDir)) {
          paths.Add(Path.Combine(wsdc, ecuDir, "HelpStandardSD1_" + help + ".hlp"));
          paths.Add(Path.Combine(appBase, ecuDir, "HelpStandardSD1_" + help + ".hlp"));
          paths.Add(Path.Combine(root, "help", ecuDir, "HelpStandardSD1_" + help + ".hlp"));
          if (!string.Equals(help, "ing", StringComparison.OrdinalIgnoreCase)) {
            paths.Add(Path.Combine(wsdc, ecuDir, "HelpStandardSD1_ing.hlp"));
            paths.Add(Path.Combine(appBase, ecuDir, "HelpStandardSD1_ing.hlp"));
            paths.Add(Path.Combine(root, "help", ecuDir, "HelpStandardSD1_ing.hlp"));
          }
        }

        List<string> bases = new List<string>();
        bases.Add(Path.Combine(appBase, "WSDC32"));
        // When both Program Files folders resolve to the same directory, Distinct below keeps one
        // base.
        bases.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "WSDC32"));
        bases.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WSDC32"));
        bases.Add(@"C:\WSDC32");
        bases.Add(@"C:\SDx\WSDC32");

        foreach (string basePath in bases.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase)) {
          if (!string.IsNullOrWhiteSpace(helpDir)) {
            string folder = helpDir + "_" + helpUpper;
            string file = helpDir + "_" + helpUpper + ".HLP";
            paths.Add(Path.Combine(basePath, folder, file));
            if (!string.Equals(help, "ing", StringComparison.OrdinalIgnoreCase)) {
              paths.Add(Path.Combine(basePath, helpDir + "_ING", helpDir + "_ING.HLP"));
            }
          }
          if (!string.IsNullOrWhiteSpace(ecuDir)) {
            paths.Add(Path.Combine(basePath, ecuDir, "HelpStandardSD1_" + help + ".hlp"));
            if (!string.Equals(help, "ing", StringComparison.OrdinalIgnoreCase)) {
              paths.Add(Path.Combine(basePath, ecuDir, "HelpStandardSD1_ing.hlp"));
            }
          }
        }
      } catch {}

      // The final de-duplication is case-insensitive and keeps the first occurrence, so the
      // priority order survives.
      return paths.Where(p => !string.IsNullOrWhiteSpace(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Maps the interface language to the code used in help file names. Dansk and any unknown
    /// language get "ing".
    /// </summary>
    private string HelpLanguageCode() {
      string lang = SelectedUiLanguage();
      if (lang == "Italiano") return "ita";
      if (lang == "Français") return "fra";
      if (lang == "Español") return "spa";
      if (lang == "Deutsch") return "ted";
      if (IsJapaneseLanguageName(lang)) return "中";
      return "ing";
    }

    private string TextOpenedHelpFile() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "Åbnede  hjælpefil";
      if (lang == "Italiano") return "File guida e aperto";
      if (lang == "Français") return "Fichier d'aide  ouvert";
      if (lang == "Español") return "Archivo de ayuda  abierto";
      if (lang == "Deutsch") return "Hilfereferenz geöffnet";
      if (IsJapaneseLanguageName(lang)) return "ヘルプ参照を開きました";
      return "Opened help reference";
    }

    private string TextExpectedHelpFile() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "Forventet  hjælpefil:";
      if (lang == "Italiano") return "File guida e previsto:";
      if (lang == "Français") return "Fichier d'aide  attendu :";
      if (lang == "Español") return "Archivo de ayuda  esperado:";
      if (lang == "Deutsch") return "Erwartete e Hilfedatei:";
      if (IsJapaneseLanguageName(lang)) return "想定されるヘルプファイル:";
      return "Expected help file:";
    }

    private string TextHelpFileMissing() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "Hjælpefilen blev ikke fundet. Kopiér hjælpefilen/mappen til den viste sti for at åbne referencen direkte.";
      if (lang == "Italiano") return "Il file guida non è stato trovato. Copia il file/la cartella guida nel percorso mostrato per aprire direttamente il riferimento.";
      if (lang == "Français") return "Le fichier d'aide utilisé par " + BrandContext.ProductTitle + " est introuvable. Copiez le fichier/dossier d'aide dans le chemin affiché pour ouvrir directement la référence.";
      if (lang == "Español") return "No se encontró el archivo de ayuda. Copie el archivo/carpeta de ayuda en la ruta mostrada para abrir la referencia directamente.";
      if (lang == "Deutsch") return "Die Hilfedatei wurde nicht gefunden. Kopieren Sie die Hilfedatei/den Ordner in den angezeigten Pfad, um die Referenz direkt zu öffnen.";
      if (IsJapaneseLanguageName(lang)) return "正確なECUヘルプファイルが見つかりませんでした。想定ファイル/フォルダを表示パスにコピーしてください。";
      return "The exact ECU help file was not found. Copy the exact expected help file/folder to the shown path to open this reference directly.";
    }

    private string TextExactHelpMissingImportQuestion() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "Den præcise e ECU hjælpefil mangler. Vil du finde og importere den nu?";
      if (lang == "Italiano") return "Il file guida ECU e esatto manca. Vuoi cercarlo e importarlo ora?";
      if (lang == "Français") return "Le fichier d'aide ECU  exact est manquant. Voulez-vous le localiser et l'importer maintenant ?";
      if (lang == "Español") return "Falta el archivo de ayuda ECU  exacto. ¿Desea buscarlo e importarlo ahora?";
      if (lang == "Deutsch") return "Die exakte e ECU-Hilfedatei fehlt. Möchten Sie sie jetzt suchen und importieren?";
      if (IsJapaneseLanguageName(lang)) return "正確なECUヘルプファイルがありません。利用可能な場合は生成概要を使用します。続行しますか？";
      return "The exact ECU help file is missing. A generated overview will be used when available. Do you want to locate and import the help file instead?";
    }

    private string TextLocateHelpFile() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "Find  hjælpefil";
      if (lang == "Italiano") return "Trova file guida e";
      if (lang == "Français") return "Localiser le fichier d'aide ";
      if (lang == "Español") return "Buscar archivo de ayuda ";
      if (lang == "Deutsch") return "Hilfedatei suchen";
      if (IsJapaneseLanguageName(lang)) return "ヘルプファイルを指定";
      return "Locate  help file";
    }

    /// <summary>
    /// Dialog captions for help actions share the fault-finding title.
    /// </summary>
    private string TextOpenHelp() {
      return TextFaultFindingTitle();
    }

    private string TextOpenHelpShort() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "Åbn";
      if (lang == "Italiano") return "Apri";
      if (lang == "Français") return "Ouvrir";
      if (lang == "Español") return "Abrir";
      if (lang == "Deutsch") return "Öffnen";
      if (IsJapaneseLanguageName(lang)) return "開く";
      return "Open";
    }

    /// <summary>
    /// The help header reuses the same fault-finding title as the help dialogs.
    /// </summary>
    private string TextHelpHeader() {
      return TextFaultFindingTitle();
    }

    private string TextSelectFaultHelpFirst() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "Klik først på en fejlreference.";
      if (lang == "Italiano") return "Seleziona prima un riferimento errore.";
      if (lang == "Français") return "Sélectionnez d'abord une référence de défaut.";
      if (lang == "Español") return "Seleccione primero una referencia de avería.";
      if (lang == "Deutsch") return "Wählen Sie zuerst eine Fehlerreferenz.";
      if (IsJapaneseLanguageName(lang)) return "先に故障参照を選択してください。";
      return "Select a fault reference first.";
    }

    private string TextNoHelpReference() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "Denne fejl har ingen  hjælpreference.";
      if (lang == "Italiano") return "Questo errore non ha un riferimento guida e.";
      if (lang == "Français") return "Ce défaut n'a pas de référence d'aide e.";
      if (lang == "Español") return "Esta avería no tiene referencia de ayuda .";
      if (lang == "Deutsch") return "Dieser Fehler hat keine e Hilfereferenz.";
      if (IsJapaneseLanguageName(lang)) return "この故障にはヘルプ参照がありません。";
      return "This fault has no  help reference.";
    }

    /// <summary>
    /// Status text written after a help file or generated page opens; the help ID is appended by
    /// the caller.
    /// </summary>
    private string TextOpenedHelpReference() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "Åbnede hjælpreference";
      if (lang == "Italiano") return "Riferimento aiuto aperto";
      if (lang == "Français") return "Référence d'aide ouverte";
      if (lang == "Español") return "Referencia de ayuda abierta";
      if (lang == "Deutsch") return "Hilfereferenz geöffnet";
      if (IsJapaneseLanguageName(lang)) return "ヘルプ参照を開きました";
      return "Opened help reference";
    }

    private string TextHelpReference() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "SDx hjælpreference:";
      if (lang == "Italiano") return "Riferimento guida e SDx:";
      if (lang == "Français") return "Référence d'aide SDx e :";
      if (lang == "Español") return "Referencia de ayuda SDx :";
      if (lang == "Deutsch") return "SDx-Hilfereferenz:";
      if (IsJapaneseLanguageName(lang)) return "SDxヘルプ参照:";
      return "SDx help reference:";
    }

    /// <summary>
    /// Prefix for the section line built in BuildFaultOldReferenceText.
    /// </summary>
    private string TextReferenceLabel() {
      string lang = SelectedUiLanguage();

      if (lang == "Dansk") return "Reference";
      if (lang == "Italiano") return "Riferimento";
      if (lang == "Français") return "Référence";
      if (lang == "Español") return "Referencia";
      if (lang == "Deutsch") return "Referenz";
      if (IsJapaneseLanguageName(lang)) return "参照";
      return "Reference";
    }

  }
}
