/*
 * Builds the fault-finding side of the main diagnostics form: short wiring hints, guided check
 * steps and workshop manual references taken from a selected fault, plus actions that open live
 * parameters, select an actuator or cycle row, or clear and re-read faults. Matching is keyword
 * based throughout: BuildFaultFindingKeywords turns the fault's text fields and the current ECU
 * title into up to 30 tokens, and FindBestGridRowByKeywords scores grid rows against them.
 * Workshop documents come from a JSON index that is loaded lazily, at most once per form, and
 * ranked by ScoreWorkshopManualDocument. Actions that reach the vehicle first need
 * EnsureCatalogueConnectedForMainDiagnostics to succeed, and they log errors instead of rethrowing
 * them.
 */
using System;
using System.Drawing.Drawing2D;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Cleans the text and caps its length, using three characters of the budget for an
        /// ellipsis. For example, a 100-character text with maxLen 72 keeps the first 69 characters
        /// and adds "...", which gives at most 72. Blank input gives an empty string.
        /// </summary>
        private static string ShortFaultFindingText(string text, int maxLen)
        {
            var clean = CleanText(text);
            if (string.IsNullOrWhiteSpace(clean)) return string.Empty;
            // Any requested length below 20 is raised to 20, so Substring always gets a positive
            // length.
            if (maxLen < 20) maxLen = 20;
            // TrimEnd runs before the ellipsis is added, so a cut that lands on spaces can make
            // the result shorter than maxLen.
            if (clean.Length > maxLen) return clean.Substring(0, maxLen - 3).TrimEnd() + "...";
            return clean;
        }

        /// <summary>
        /// Returns a fixed five-line checklist joined with the platform newline. Only the ECU title
        /// changes between calls.
        /// </summary>
        private string BuildFaultFindingWiringHint(FaultDef fault)
        {
            var lines = new List<string>();
            var ecuTitle = CurrentEcuTitle();
            if (string.IsNullOrWhiteSpace(ecuTitle)) ecuTitle = "selected ECU";
            lines.Add("Inspect the connector and wiring for " + ecuTitle + ".");
            lines.Add("Check ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history.");
            lines.Add("Check the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU.");
            lines.Add("For CAN/K-line faults, check diagnostic/CAN line continuity and short to +/ground before replacing modules.");
            lines.Add("Use the matching wiring reference below when available for connector and pin checks.");
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Switches to the parameter view and takes a fresh snapshot before searching, so the row
        /// search sees current values and not stale ones. Any exception is logged and swallowed, so
        /// a failed read leaves the step result as it was.
        /// </summary>
        private void ShowLiveForFaultFinding(FaultDef fault, FaultFindingStep step)
        {
            try
            {
                // Stops quietly when no catalogue connection can be ensured; the step result is
                // then not touched.
                if (!EnsureCatalogueConnectedForMainDiagnostics("Fault Finding - Show Live")) return;
                ShowMiddleView("params");
                ReadParameterSnapshot(true);
                int row = FindBestParameterRowForFaultFinding(fault, step);
                // The row index is checked against the grid again because the snapshot may have
                // rebuilt the rows.
                if (row >= 0 && _paramGrid != null && row < _paramGrid.Rows.Count)
                {
                    _paramGrid.ClearSelection();
                    _paramGrid.Rows[row].Selected = true;
                    _paramGrid.CurrentCell = _paramGrid.Rows[row].Cells[0];
                    string name = Convert.ToString(_paramGrid.Rows[row].Cells[0].Value);
                    string val = _paramGrid.Rows[row].Cells.Count > 1 ? Convert.ToString(_paramGrid.Rows[row].Cells[1].Value) : "";
                    string unit = _paramGrid.Rows[row].Cells.Count > 2 ? Convert.ToString(_paramGrid.Rows[row].Cells[2].Value) : "";
                    // Records the match on the step as "Live: name = value unit". A blank value
                    // shows as "--", and a blank unit is left out together with its space.
                    if (step != null) step.Result = "Live: " + name + " = " + (string.IsNullOrWhiteSpace(val) ? "--" : val) + (string.IsNullOrWhiteSpace(unit) ? string.Empty : " " + unit);
                    SetStatus("Fault Finding live parameter selected: " + name);
                }
                else
                {
                    if (step != null) step.Result = "Live opened";
                    SetStatus("Fault Finding live parameters opened. No exact matching parameter was found; inspect relevant values manually.");
                }
                AppendLog("Fault Finding SHOW LIVE: " + (step != null ? step.Title : string.Empty));
            }
            catch (Exception ex)
            {
                AppendLog("Fault Finding SHOW LIVE error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns -1 for a missing or empty grid. Steps whose title mentions battery, supply or
        /// ground get supply-voltage terms added in front of the fault keywords.
        /// </summary>
        private int FindBestParameterRowForFaultFinding(FaultDef fault, FaultFindingStep step)
        {
            if (_paramGrid == null || _paramGrid.Rows.Count == 0) return -1;
            var terms = BuildFaultFindingKeywords(fault);
            string stepTitle = Normalize(step != null ? step.Title : string.Empty);
            if (stepTitle.Contains("battery") || stepTitle.Contains("supply") || stepTitle.Contains("ground"))
            {
                // Each Insert(0) pushes the previous term back, so the final order is vbatt,
                // supply, voltage, battery. Order does not change the score, but a term that is
                // also among the fault keywords is then counted twice.
                terms.Insert(0, "battery"); terms.Insert(0, "voltage"); terms.Insert(0, "supply"); terms.Insert(0, "vbatt");
            }
            return FindBestGridRowByKeywords(_paramGrid, 0, terms);
        }

        /// <summary>
        /// Reloads both actuator and cycle rows from the current definition on every call, then
        /// searches both grids with the same keyword list.
        /// </summary>
        private void OpenMatchingActionForFaultFinding(FaultDef fault)
        {
            try
            {
                if (!EnsureCatalogueConnectedForMainDiagnostics("Fault Finding - Actions")) return;
                LoadActuatorRowsFromDefinition();
                LoadCycleRowsFromDefinition();
                var terms = BuildFaultFindingKeywords(fault);
                int actRow = FindBestGridRowByKeywords(_actuatorGrid, 0, terms);
                int cycleRow = FindBestGridRowByKeywords(_cycleGrid, 0, terms);
                // An actuator match always wins over a cycle match, even when the cycle row scored
                // higher. The method returns right after selecting, so only one grid ever gets a
                // selection.
                if (actRow >= 0)
                {
                    _actuatorGrid.ClearSelection(); _actuatorGrid.Rows[actRow].Selected = true; _actuatorGrid.CurrentCell = _actuatorGrid.Rows[actRow].Cells[0];
                    SetStatus("Fault Finding matching actuator selected. Use Run inside the imported Actions/Cycles list.");
                    AppendLog("Fault Finding matched actuator: " + Convert.ToString(_actuatorGrid.Rows[actRow].Cells[0].Value));
                    return;
                }
                if (cycleRow >= 0)
                {
                    _cycleGrid.ClearSelection(); _cycleGrid.Rows[cycleRow].Selected = true; _cycleGrid.CurrentCell = _cycleGrid.Rows[cycleRow].Cells[0];
                    SetStatus("Fault Finding matching cycle selected. Use Run inside the imported Actions/Cycles list.");
                    AppendLog("Fault Finding matched cycle: " + Convert.ToString(_cycleGrid.Rows[cycleRow].Cells[0].Value));
                    return;
                }
                SetStatus("Fault Finding opened Actions. No exact actuator/cycle match was found for this fault.");
                AppendLog("Fault Finding Actions opened: no exact actuator/cycle match.");
            }
            catch (Exception ex)
            {
                AppendLog("Fault Finding Actions error: " + ex.Message);
            }
        }

        /// <summary>
        /// Clears the stored faults before reading them again, so whatever the re-read shows has
        /// come back after the clear. In the other order the read would only show the faults that
        /// were about to be cleared.
        /// </summary>
        private void ClearAndReReadFromFaultFinding()
        {
            try
            {
                if (!EnsureCatalogueConnectedForMainDiagnostics("Fault Finding - Clear + Re-read")) return;
                ShowMiddleView("faults");
                HandleClearResultsClick();
                ReadFaultResults();
                AppendLog("Fault Finding Clear + Re-read executed.");
                SetStatus("Fault Finding Clear + Re-read completed. Check if the fault returned.");
            }
            catch (Exception ex)
            {
                AppendLog("Fault Finding Clear + Re-read error: " + ex.Message);
            }
        }

        /// <summary>
        /// Scores every non-empty row by plain substring containment. Each normalized keyword of
        /// three or more characters that occurs in the cell adds its length, capped at 8. A row
        /// must reach at least 4 to count, so a lone three-letter hit such as "abs" (score 3) is
        /// rejected, while "pump" (4) or "temperature" (8) is accepted.
        /// </summary>
        private int FindBestGridRowByKeywords(DataGridView grid, int textColumn, List<string> keywords)
        {
            if (grid == null || keywords == null || keywords.Count == 0) return -1;
            int best = -1; int bestScore = 0;
            foreach (DataGridViewRow row in grid.Rows)
            {
                // Skips the placeholder new row and rows too short to have the text column.
                if (row == null || row.IsNewRow || row.Cells.Count <= textColumn) continue;
                string text = Normalize(Convert.ToString(row.Cells[textColumn].Value));
                if (string.IsNullOrWhiteSpace(text)) continue;
                int score = 0;
                foreach (string raw in keywords)
                {
                    string key = Normalize(raw);
                    if (key.Length < 3) continue;
                    // Containment is substring based, so a short key such as "pin" also scores
                    // inside longer words that contain it.
                    if (text.Contains(key)) score += Math.Min(8, key.Length);
                }
                // The strict comparison keeps the first row on a tie.
                if (score > bestScore) { bestScore = score; best = row.Index; }
            }
            return bestScore >= 4 ? best : -1;
        }

        /// <summary>
        /// Joins the fault's descriptive fields and the current ECU title, then collects distinct
        /// tokens in order of first appearance. With a null fault only the ECU title words are
        /// used.
        /// </summary>
        private List<string> BuildFaultFindingKeywords(FaultDef fault)
        {
            var raw = (fault != null ? (fault.name + " " + fault.description + " " + fault.details + " " + fault.referenceDetails + " " + fault.guide + " " + fault.section + " " + fault.source) : string.Empty) + " " + CurrentEcuTitle();
            var result = new List<string>();
            // Only runs of at least three lowercase ASCII letters or digits become tokens, so
            // other characters split words and shorter fragments are dropped.
            foreach (Match m in Regex.Matches(Normalize(raw), "[a-z0-9]{3,}"))
            {
                string w = m.Value;
                if (IsFaultFindingStopWord(w)) continue;
                if (!result.Contains(w)) result.Add(w);
                // Stop words are skipped before the cap is checked, so the 30 entries are all kept
                // words.
                if (result.Count >= 30) break;
            }
            return result;
        }

        /// <summary>
        /// Blank input counts as a stop word. The comparison ignores case because the switch runs
        /// on the lower-cased word.
        /// </summary>
        private static bool IsFaultFindingStopWord(string w)
        {
            if (string.IsNullOrWhiteSpace(w)) return true;
            switch (w.ToLowerInvariant())
            {
                case "fault": case "error": case "guide": case "check": case "code": case "unit": case "with": case "from": case "this": case "that":
                case "stored": case "source": case "module": case "system": case "current": case "control": case "general": case "details": case "vehicle":
                case "ferrari": case "reference": case "diagnosis": case "ecu": case "the": case "and": case "for": case "not": case "off": case "diagnostic": case "on":
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the reference block in Japanese or English according to the UI language. It
        /// prefers a matched document for the current ECU, falls back to the best-ranked one, and
        /// also looks for a model overview. The overview can be the same document as the one
        /// chosen.
        /// </summary>
        private string BuildFaultFindingWorkshopReferenceText(FaultDef fault)
        {
            bool ja = IsJapaneseUiLanguage();
            var docs = MatchWorkshopManualDocuments(fault);
            // With no matched documents, only a fixed advisory text is returned and the model
            // alias is left out.
            if (docs == null || docs.Count == 0)
            {
                if (!ja) return "No exact SDx ECU reference loaded yet. Use the connection and checklist above, then verify exact connector/pin data in official workshop documentation.";
                return "正確なSDx ECU参照はまだ読み込まれていません。上記の接続情報とチェックリストを使用し、正確なコネクタ/ピン情報は公式ワークショップ資料で確認してください。";
            }

            var doc = docs.FirstOrDefault(IsWorkshopDocumentForCurrentEcu);
            var overview = docs.FirstOrDefault(IsWorkshopModelOverviewDocument);
            if (doc == null) doc = docs.FirstOrDefault();
            var lines = new List<string>();
            if (doc != null)
            {
                // Uses the document title when no ECU name is set.
                string ecu = !string.IsNullOrWhiteSpace(doc.ecuName) ? doc.ecuName : doc.title;
                if (!string.IsNullOrWhiteSpace(ecu)) lines.Add((ja ? "選択ECU: " : "Selected ECU: ") + ShortFaultFindingText(ecu, 88));
                var origin = new List<string>();
                if (!string.IsNullOrWhiteSpace(doc.category)) origin.Add(doc.category);
                if (!string.IsNullOrWhiteSpace(doc.supplier)) origin.Add((ja ? "サプライヤ " : "Supplier ") + doc.supplier);
                if (origin.Count > 0) lines.Add((ja ? "システム: " : "System: ") + string.Join(" | ", origin.ToArray()));
                var ids = new List<string>();
                if (!string.IsNullOrWhiteSpace(doc.ecuId)) ids.Add((ja ? "ECU ID " : "ECU ID ") + doc.ecuId);
                if (!string.IsNullOrWhiteSpace(doc.chassisCode)) ids.Add((ja ? "シャシー " : "Chassis ") + doc.chassisCode);
                if (ids.Count > 0) lines.Add((ja ? "参照: " : "Reference: ") + string.Join(" | ", ids.ToArray()));
            }
            // The supported-model alias is added whether or not a document was chosen.
            string aliasText = GetSupportedUnderModelsText(_currentVehicle);
            if (!string.IsNullOrWhiteSpace(aliasText)) lines.Add((ja ? "対応名: " : "Supported as: ") + ShortFaultFindingText(aliasText, 90));
            if (overview != null)
            {
                string summaryText = ShortFaultFindingText(overview.summary, 130);
                if (!string.IsNullOrWhiteSpace(summaryText)) lines.Add((ja ? "モデル注記: " : "Model note: ") + summaryText);
            }
            // These two closing lines are always added, so the result is never empty once a
            // document matched.
            lines.Add(ja ? "コネクタ/ピン: 正確なコネクタ番号、端子番号、配線色は選択モデルの配線図/マニュアルを使用してください。" : "Connector/pins: use the selected model wiring/manual for exact connector number, terminal number and wire colour.");
            lines.Add(ja ? "電源、アース、コネクタ状態、ライブ値、アクチュエータ/サイクル確認が完了するまで部品を交換しないでください。" : "Do not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed.");
            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Returns only the last path segment. Backslashes are turned into slashes first, so
        /// "a\b\c.json" gives "c.json". A value ending in a slash is kept whole, and the result is
        /// capped at 80 characters.
        /// </summary>
        private static string ShortSourceFileName(string sourceFile)
        {
            string value = CleanText(sourceFile);
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            value = value.Replace('\\', '/');
            int slash = value.LastIndexOf('/');
            if (slash >= 0 && slash + 1 < value.Length) value = value.Substring(slash + 1);
            return ShortFaultFindingText(value, 80);
        }

        /// <summary>
        /// Looks for "overview" in the type and title together, so either field can mark the
        /// document.
        /// </summary>
        private bool IsWorkshopModelOverviewDocument(WorkshopManualDocument d)
        {
            if (d == null) return false;
            string t = Normalize((d.type ?? string.Empty) + " " + (d.title ?? string.Empty));
            return t.Contains("overview") || t.Contains("model overview");
        }

        /// <summary>
        /// Tries three tests in turn: equal normalized ECU IDs, then the current definition path
        /// ending with the document's source file path (both with forward slashes), then at least
        /// three non-stop-word tokens of the document's ECU name occurring in the current ECU
        /// title.
        /// </summary>
        private bool IsWorkshopDocumentForCurrentEcu(WorkshopManualDocument d)
        {
            if (d == null) return false;
            // Prefer exact ECU ID match.
            string currentId = Normalize(_currentCatalogEcu != null ? _currentCatalogEcu.id : string.Empty);
            string docId = Normalize(d.ecuId);
            if (!string.IsNullOrWhiteSpace(currentId) && !string.IsNullOrWhiteSpace(docId) && currentId == docId) return true;

            string currentPath = Normalize((_currentDefinitionPath ?? string.Empty).Replace('\\', '/'));
            string docPath = Normalize((d.sourceFile ?? string.Empty).Replace('\\', '/'));
            if (!string.IsNullOrWhiteSpace(currentPath) && !string.IsNullOrWhiteSpace(docPath) && currentPath.EndsWith(docPath)) return true;

            string titleText = Normalize(CurrentEcuTitle());
            string ecuName = Normalize(d.ecuName);
            if (!string.IsNullOrWhiteSpace(titleText) && !string.IsNullOrWhiteSpace(ecuName))
            {
                int hits = 0;
                foreach (Match m in Regex.Matches(ecuName, "[a-z0-9]{3,}"))
                {
                    string token = m.Value;
                    if (IsFaultFindingStopWord(token)) continue;
                    // Token hits are substring checks against the whole title, so a token also
                    // counts when it is part of a longer title word.
                    if (titleText.Contains(token)) hits++;
                    if (hits >= 3) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the index on first use and returns a list, never null, that is empty when the
        /// index is missing. Only documents scoring above zero are kept, sorted by score from high
        /// to low, with ties sorted by title ignoring case.
        /// </summary>
        private List<WorkshopManualDocument> MatchWorkshopManualDocuments(FaultDef fault)
        {
            LoadWorkshopFaultFindingIndex();
            var result = new List<WorkshopManualDocument>();
            if (_workshopFaultFindingIndex == null || _workshopFaultFindingIndex.documents == null) return result;
            // The haystack holds the selected model name, the ECU title and the fault texts, so
            // model, system and fault keywords are all checked against one string.
            string haystack = Normalize((CurrentSelectedModelNameForLicense() ?? string.Empty) + " " + CurrentEcuTitle() + " " + (fault != null ? fault.name + " " + fault.description + " " + fault.details + " " + fault.referenceDetails + " " + fault.guide + " " + fault.section + " " + fault.source : string.Empty));
            var scored = new List<Tuple<int, WorkshopManualDocument>>();
            foreach (WorkshopManualDocument d in _workshopFaultFindingIndex.documents)
            {
                if (d == null) continue;
                int score = ScoreWorkshopManualDocument(d, haystack);
                if (score > 0) scored.Add(Tuple.Create(score, d));
            }
            foreach (Tuple<int, WorkshopManualDocument> t in scored.OrderByDescending(x => x.Item1).ThenBy(x => x.Item2 != null ? x.Item2.title : string.Empty, StringComparer.OrdinalIgnoreCase))
                result.Add(t.Item2);
            return result;
        }

        /// <summary>
        /// Adds at most 5 for the model keywords, because the loop stops at the first hit, plus 3
        /// for each system keyword and 2 for each fault keyword that occurs in the haystack. For
        /// example, one model hit, two system hits and one fault hit give 5 + 6 + 2 = 13.
        /// </summary>
        private int ScoreWorkshopManualDocument(WorkshopManualDocument d, string haystack)
        {
            int score = 0;
            if (d.modelKeywords != null && d.modelKeywords.Count > 0)
            {
                foreach (string k in d.modelKeywords)
                {
                    string nk = Normalize(k);
                    if (nk.Length > 0 && haystack.Contains(nk)) { score += 5; break; }
                }
            }
            if (d.systemKeywords != null)
            {
                foreach (string k in d.systemKeywords)
                {
                    string nk = Normalize(k);
                    if (nk.Length > 0 && haystack.Contains(nk)) score += 3;
                }
            }
            if (d.faultKeywords != null)
            {
                foreach (string k in d.faultKeywords)
                {
                    string nk = Normalize(k);
                    if (nk.Length > 0 && haystack.Contains(nk)) score += 2;
                }
            }
            return score;
        }

        /// <summary>
        /// The loaded flag is set before the read, so a missing file or a parse error is logged
        /// once and never retried; the index then stays null for the rest of the session.
        /// </summary>
        private void LoadWorkshopFaultFindingIndex()
        {
            if (_workshopFaultFindingIndexLoaded) return;
            _workshopFaultFindingIndexLoaded = true;
            try
            {
                // Uses the known data directory when set, else asks LocateDataDir.
                string indexPath = Path.Combine(_dataDir ?? LocateDataDir(), "WorkshopManuals", "workshop-fault-finding-index.json");
                if (!File.Exists(indexPath))
                {
                    AppendLog("Workshop manual Fault Finding index not found: " + indexPath);
                    return;
                }
                _workshopFaultFindingIndex = _json.Deserialize<WorkshopFaultFindingIndex>(File.ReadAllText(indexPath));
                int count = _workshopFaultFindingIndex != null && _workshopFaultFindingIndex.documents != null ? _workshopFaultFindingIndex.documents.Count : 0;
                AppendLog("Workshop manual Fault Finding index loaded: " + count + " document reference(s).");
            }
            catch (Exception ex)
            {
                AppendLog("Workshop manual Fault Finding index load error: " + ex.Message);
            }
        }

        /// <summary>
        /// Picks the title from the selected language display name, with English as the fallback
        /// for any other value.
        /// </summary>
        private string TextFaultFindingTitle()
        {
            string code = SelectedUiLanguage();
            if (code == "Dansk") return "Fejlsøgning";
            if (code == "Italiano") return "Ricerca guasto";
            if (code == "Français") return "Recherche de panne";
            if (code == "Español") return "Localización de averías";
            if (code == "Deutsch") return "Fehlersuche";
            if (IsJapaneseLanguageName(code)) return "故障診断";
            return "Fault Finding";
        }

        /// <summary>
        /// Shows the explanation only for a non-null fault. The code shown falls back from code to
        /// id to address. Reference and guide sections appear only when not blank, each after an
        /// empty line.
        /// </summary>
        private void ShowFaultGuidedExplanationDialog(FaultDef fault, string note)
        {
            if (fault == null) return;
            var lines = new List<string>();
            lines.Add(TextFaultExplanationTitle());
            lines.Add(string.Empty);
            lines.Add(TextFaultCodeLabel() + " " + FormatValue(fault.code ?? fault.id ?? fault.address));
            string transDesc = FaultDescriptionForLanguage(fault);
            if (!string.IsNullOrWhiteSpace(transDesc)) lines.Add(TextFaultDescriptionLabel() + " " + transDesc);
            string oldRef = BuildFaultOldReferenceText(fault);
            if (!string.IsNullOrWhiteSpace(oldRef)) { lines.Add(string.Empty); lines.Add(TextOldReferencesLabel()); lines.Add(oldRef); }
            string guide = BuildFaultBeginnerGuide(fault);
            if (!string.IsNullOrWhiteSpace(guide)) { lines.Add(string.Empty); lines.Add(TextGuidedExplanationLabel()); lines.Add(guide); }
            ShowGuidedResultDialog(TextOpenHelp(), string.Join(Environment.NewLine, lines.ToArray()));
            AppendLog("Opened fault explanation: " + FormatValue(fault.code ?? fault.id ?? fault.address));
        }

        /// <summary>
        /// Turns relevant fault-language lines into at most 8 guided steps. A line containing a
        /// question becomes a step with OK and Not OK choices. Other lines get a null choice list.
        /// Any exception ends the loop and returns the steps built so far.
        /// </summary>
        private List<FaultFindingStep> BuildFaultLanguageGuidedCheckSteps(FaultDef f)
        {
            var steps = new List<FaultFindingStep>();
            var seenLines = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                foreach (string raw in ExtractFaultLanguageRelevantLines(f))
                {
                    string line = ReleaseUiText(raw);
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    if (!IsActionableWorkshopCheckLine(line)) continue;
                    if (!seenLines.Add(Normalize(line))) continue;
                    string shortTitle = ShortFaultFindingText(line, 72);
                    bool isQuestion = LooksLikeDataCardQuestion(line);
                    // The action depends only on the live-value test, so a question such as "Is
                    // battery voltage present?" gets SHOW LIVE together with the question details
                    // and choices.
                    string action = IsLiveValueCheckLine(line) ? "SHOW LIVE" : "MANUAL CHECK";
                    string details = isQuestion
                        ? "Guided data-card question. Choose OK when the answer/condition matches, or Not OK when it does not: " + line
                        : action == "SHOW LIVE" ? "Guided live-value check from the selected fault. Open live data and compare this value/status with the real vehicle condition: " + line
                        : "Guided manual workshop check from the selected fault. Verify this item on the vehicle before replacing parts: " + line;
                    steps.Add(new FaultFindingStep
                    {
                        Title = (isQuestion ? "Question: " : "Workshop check: ") + shortTitle,
                        Action = action,
                        Details = details,
                        Choices = isQuestion ? new List<string> { "OK / Yes / condition confirmed", "Not OK / No / condition failed" } : null
                    });
                    if (steps.Count >= 8) break;
                }
            }
            catch { }
            return steps;
        }

        /// <summary>
        /// Chooses the fault-language list in a fixed order: the list for the selected language,
        /// then the "ing" list, then the first non-empty list in the map. Lines are then filtered
        /// to those related to the fault, at most 48. Errors return whatever has been collected so
        /// far.
        /// </summary>
        private IEnumerable<string> ExtractFaultLanguageRelevantLines(FaultDef f)
        {
            var lines = new List<string>();
            try
            {
                if (f == null || _currentDefinition == null || _currentDefinition.faultLanguageMap == null || _currentDefinition.faultLanguageMap.Count == 0) return lines;
                string selected = SelectedFaultLanguageCode();
                List<string> ids;
                List<string> ingIds = null;
                // When no language is selected, ids is set to null here so that the fallbacks
                // below take over.
                if (!string.IsNullOrWhiteSpace(selected)) _currentDefinition.faultLanguageMap.TryGetValue(selected, out ids); else ids = null;
                if ((ids == null || ids.Count == 0) && !string.Equals(selected, "ing", StringComparison.OrdinalIgnoreCase)) _currentDefinition.faultLanguageMap.TryGetValue("ing", out ingIds);
                if ((ids == null || ids.Count == 0) && ingIds != null) ids = ingIds;
                if ((ids == null || ids.Count == 0) && _currentDefinition.faultLanguageMap.Count > 0)
                    ids = _currentDefinition.faultLanguageMap.Values.FirstOrDefault(v => v != null && v.Count > 0);
                if (ids == null || ids.Count == 0) return lines;

                string faultDesc = FaultDescriptionForLanguage(f);
                string nFault = Normalize((faultDesc ?? string.Empty) + " " + (f.description ?? string.Empty) + " " + (f.name ?? string.Empty) + " " + Convert.ToString(f.code ?? f.id ?? f.address ?? string.Empty) + " " + (f.general ?? string.Empty));
                List<string> terms = BuildFaultFindingKeywords(f);

                foreach (string id in ids)
                {
                    string raw = CleanText(id);
                    if (string.IsNullOrWhiteSpace(raw)) continue;
                    string n = Normalize(raw);
                    if (IsInternalFaultLanguageUiNoise(raw)) continue;
                    // A line is kept when it scores against the fault keywords, reads as an
                    // actionable check, or contains the whole normalized fault text.
                    bool related = ScoreTextForFaultFinding(raw, terms) > 0 || IsActionableWorkshopCheckLine(raw) || (!string.IsNullOrWhiteSpace(nFault) && n.Contains(nFault));
                    if (!related) continue;
                    lines.Add(raw);
                    if (lines.Count >= 48) break;
                }
            }
            catch { }
            return lines;
        }

        /// <summary>
        /// Treats a line as a yes/no question if it has a question mark anywhere, starts with an
        /// auxiliary verb followed by a space, or contains one of the confirmation phrases.
        /// </summary>
        private static bool LooksLikeDataCardQuestion(string line)
        {
            string raw = CleanText(line);
            if (string.IsNullOrWhiteSpace(raw)) return false;
            if (raw.Contains("?")) return true;
            string n = Normalize(raw);
            return n.StartsWith("is ") || n.StartsWith("are ") || n.StartsWith("does ") || n.StartsWith("do ") || n.StartsWith("has ") || n.StartsWith("have ") ||
                   n.Contains(" yes/no") || n.Contains(" ok/not ok") || n.Contains("choose yes") || n.Contains("choose no") ||
                   n.Contains("correctly activated") || n.Contains("condition matches") || n.Contains("condition confirmed");
        }

        /// <summary>
        /// Flags internal and UI messages by substring, so any line containing one of these phrases
        /// is dropped, and so is a line that is exactly "error" or "internal error". A blank line
        /// also counts as noise.
        /// </summary>
        private static bool IsInternalFaultLanguageUiNoise(string line)
        {
            string n = Normalize(line);
            if (string.IsNullOrWhiteSpace(n)) return true;
            string[] bad = new string[]
            {
                "invalid command", "strings file", "software execution error", "tester", "restart execution", "restart ecu software", "no parameter present",
                "no error present", "configuration file", "selected ecu", "connected ecu", "ecu not activated", "error loading", "parameter loading", "parameter viewing",
                "process generation", "select max", "not in memory iso code", "original json", "source map", "wsdc32", "sdc", "error in error", "internal error invalid check"
            };
            foreach (string b in bad) if (n.Contains(b)) return true;
            if (n == "error" || n == "internal error") return true;
            return false;
        }

        /// <summary>
        /// Noise is ruled out first, so a question that contains a noise phrase is still rejected.
        /// After that, any question or any line containing a workshop term counts as actionable.
        /// </summary>
        private static bool IsActionableWorkshopCheckLine(string line)
        {
            if (IsInternalFaultLanguageUiNoise(line)) return false;
            string n = Normalize(line);
            if (LooksLikeDataCardQuestion(line)) return true;
            string[] useful = new string[]
            {
                "pin", "connector", "terminal", "wire", "wiring", "harness", "ground", "supply", "voltage", "volt", "resistance", "ohm",
                "sensor", "switch", "relay", "fuse", "actuator", "solenoid", "valve", "pump", "pressure", "temperature", "speed", "level",
                "continuity", "short", "open circuit", "measure", "measured", "verify", "inspect", "confirm", "compare", "activate", "activated", "present", "not present",
                "range", "value", "status", "signal"
            };
            // Terms are matched as substrings, so "volt" also matches "voltage" and "short"
            // matches inside longer words.
            foreach (string u in useful) if (n.Contains(u)) return true;
            return false;
        }

        /// <summary>
        /// A line counts as a live-value check when it names a measurable quantity or a signal
        /// source. This list is narrower than the actionable terms, so wiring-only lines stay
        /// manual checks.
        /// </summary>
        private static bool IsLiveValueCheckLine(string line)
        {
            string n = Normalize(line);
            foreach (string k in new string[] { "voltage", "volt", "temperature", "pressure", "speed", "level", "sensor", "switch", "status", "rpm", "revol", "battery" })
                if (n.Contains(k)) return true;
            return false;
        }
    }
}
