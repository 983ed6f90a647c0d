/*
 * Builds the guided fault-finding content for one fault and runs the tests that go with it.
 * Imported actuator and cycle rows are ranked by how many of the fault's keywords their text
 * contains, using BuildFaultFindingActionCandidates, then ScoreTextForFaultFinding, then
 * Normalize. A chosen row's safe-function plan runs only after the confirmation dialog agrees.
 * Each step is rendered as a block of sections, and the English path finishes by passing the
 * joined block to TranslateFaultFindingBlockForUi. The Japanese path translates every line itself
 * through TranslateFaultFindingLineJa.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Text.RegularExpressions;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Collects one candidate per actuator row and per cycle row whose Tag holds the matching
        /// definition, scoring the row's shown name, description and plan name against the fault's
        /// keywords. Candidates keep grid order, actuators first and then cycles, and the list is
        /// filtered but never re-ordered by score.
        /// </summary>
        private List<FaultFindingActionCandidate> BuildFaultFindingActionCandidates(FaultDef fault)
        {
            List<FaultFindingActionCandidate> result = new List<FaultFindingActionCandidate>();
            // Keywords are built once from the fault and reused for every row of both grids.
            List<string> keywords = BuildFaultFindingKeywords(fault);

            // Any exception while reading the grids is swallowed, so the method goes on with
            // whatever candidates were gathered before the failure.
            try
            {
                if (_actuatorGrid != null)
                {
                    foreach (DataGridViewRow row in _actuatorGrid.Rows)
                    {
                        // The placeholder new-row and rows without an ActuatorDef tag are skipped,
                        // so only imported actuators become candidates here.
                        if (row == null || row.IsNewRow) continue;
                        ActuatorDef a = row.Tag as ActuatorDef;
                        if (a == null) continue;

                        // Cell 0 holds the display name and cell 1 the description. With no cells
                        // the definition's own name is used and the description is empty, and
                        // Convert.ToString turns a null cell value into an empty string.
                        string name = Convert.ToString(row.Cells.Count > 0 ? row.Cells[0].Value : a.name);
                        string desc = Convert.ToString(row.Cells.Count > 1 ? row.Cells[1].Value : string.Empty);
                        SafeFunctionPlan plan = BuildSafeFunctionPlan(a);
                        // The plan name is added to the scored text so a keyword found only in the
                        // plan still counts; a null plan adds nothing.
                        int score = ScoreTextForFaultFinding(name + " " + desc + " " + (plan != null ? plan.Name : string.Empty), keywords);

                        // Cycle set to false marks an actuator source, Source keeps the
                        // ActuatorDef read from the row tag, and License is the plan's label text.
                        result.Add(new FaultFindingActionCandidate
                        {
                            Cycle = false,
                            Name = name,
                            Description = desc,
                            License = SafeFunctionLicenseLabel(plan),
                            Score = score,
                            Source = a
                        });
                    }
                }

                // Cycle rows follow the same rules as actuator rows, with CycleDef tags and Cycle
                // set to true.
                if (_cycleGrid != null)
                {
                    foreach (DataGridViewRow row in _cycleGrid.Rows)
                    {
                        if (row == null || row.IsNewRow) continue;
                        CycleDef c = row.Tag as CycleDef;
                        if (c == null) continue;

                        string name = Convert.ToString(row.Cells.Count > 0 ? row.Cells[0].Value : c.name);
                        string desc = Convert.ToString(row.Cells.Count > 1 ? row.Cells[1].Value : string.Empty);
                        SafeFunctionPlan plan = BuildSafeFunctionPlan(c);
                        int score = ScoreTextForFaultFinding(name + " " + desc + " " + (plan != null ? plan.Name : string.Empty), keywords);

                        result.Add(new FaultFindingActionCandidate
                        {
                            Cycle = true,
                            Name = name,
                            Description = desc,
                            License = SafeFunctionLicenseLabel(plan),
                            Score = score,
                            Source = c
                        });
                    }
                }
            }
            catch { }

            // Keeps candidates scoring at least 4, capped at 40; if none reach 4, the first 40 in
            // grid order are returned instead, so the result is empty only when no tagged rows
            // were found. Example: scores 0, 6, 3, 12 return just the two candidates scoring 6 and
            // 12.
            var sorted = result.Where(x => x.Score >= 4).ToList();
            if (sorted.Count > 0) return sorted.Take(40).ToList();
            return result.Take(40).ToList();
        }

        /// <summary>
        /// Sums, for each keyword whose normalized form is at least three characters and occurs as
        /// a substring of the normalized text, the keyword length capped at 10. Example, assuming
        /// Normalize leaves them unchanged: "pump" (4) and "temperaturesensor" (17) both present
        /// give 4 + 10 = 14, which passes the threshold of 4 used by the candidate builder.
        /// </summary>
        private int ScoreTextForFaultFinding(string text, List<string> keywords)
        {
            if (keywords == null || keywords.Count == 0) return 0;
            // Text and each keyword are both put through Normalize so the substring test compares
            // them in the same form; blank normalized text scores 0.
            string t = Normalize(text);
            if (string.IsNullOrWhiteSpace(t)) return 0;
            int score = 0;
            foreach (string raw in keywords)
            {
                string k = Normalize(raw);
                // Keywords shorter than three characters after normalizing never add to the score.
                if (k.Length < 3) continue;
                if (t.Contains(k)) score += Math.Min(10, k.Length);
            }
            return score;
        }

        /// <summary>
        /// Runs the actuator or cycle stored in the chosen grid row's tag. It builds the
        /// safe-function plan, asks ConfirmSafeFunctionExecution, and only on a true answer runs
        /// the plan and writes a log line. Out-of-range indices return silently, and any exception
        /// is logged and shown in the status bar rather than thrown.
        /// </summary>
        private void RunFaultFindingImportedActionRow(DataGridView grid, int rowIndex)
        {
            try
            {
                if (grid == null || rowIndex < 0 || rowIndex >= grid.Rows.Count) return;
                DataGridViewRow row = grid.Rows[rowIndex];
                ActuatorDef a = row.Tag as ActuatorDef;
                // Both casts are tried because the tag may carry either definition type; when an
                // ActuatorDef is present it is the one used to build the plan.
                CycleDef c = row.Tag as CycleDef;
                if (a == null && c == null)
                {
                    SetStatus("No imported actuator/cycle on this row.");
                    return;
                }
                SafeFunctionPlan plan = (a != null) ? BuildSafeFunctionPlan(a) : BuildSafeFunctionPlan(c);
                // Declining the confirmation ends here, with nothing run and nothing logged.
                if (!ConfirmSafeFunctionExecution(plan, row)) return;
                RunSafeFunctionPlan(plan, row);
                AppendLog("Fault Finding imported action run: " + (plan != null ? plan.Name : string.Empty));
            }
            catch (Exception ex)
            {
                AppendLog("Fault Finding imported action run error: " + ex.Message);
                SetStatus("Fault Finding action run error: " + ex.Message);
            }
        }

        /// <summary>
        /// Turns an OK or Not OK answer into result text, with the first choice standing for OK and
        /// the second for Not OK. With no choices, or Not OK with only one choice, the fixed texts
        /// are used. The Not OK fallback contains "not ok", which the detail builders look for in
        /// the normalized result to show the stop advice.
        /// </summary>
        private static string FaultFindingAnswerResult(FaultFindingStep step, bool ok)
        {
            try
            {
                if (step != null && step.Choices != null && step.Choices.Count > 0)
                {
                    if (ok) return "Answer: " + CleanText(step.Choices[0]);
                    if (step.Choices.Count > 1) return "Answer: " + CleanText(step.Choices[1]);
                }
            }
            catch { }

            return ok ? "OK" : "Not OK - likely cause found";
        }

        /// <summary>
        /// Builds the English step text and hands a Japanese UI straight to
        /// BuildFaultFindingDetailsTextJa. Each section appears only when its source text is not
        /// blank and is followed by an empty line. index and count are shown as given, so 2 and 5
        /// give "STEP 2 / 5  -  " plus the title, and a null step leaves the title empty.
        /// </summary>
        private string BuildFaultFindingDetailsText(FaultDef fault, FaultFindingStep step, int index, int count)
        {
            if (IsJapaneseUiLanguage()) return BuildFaultFindingDetailsTextJa(fault, step, index, count);

            List<string> lines = new List<string>();

            lines.Add((IsJapaneseUiLanguage() ? "ステップ " : "STEP ") + index.ToString() + " / " + count.ToString() + "  -  " + (step != null ? step.Title : string.Empty));
            // A 72-character dash rule separates the heading from the sections below it.
            lines.Add(new string('-', 72));

            string connectionTextTop = BuildCurrentDiagnosticConnectionText();
            if (!string.IsNullOrWhiteSpace(connectionTextTop))
            {
                lines.Add(IsJapaneseUiLanguage() ? "接続" : "CONNECTION");
                AddIndentedMultiline(lines, connectionTextTop, "  ");
                lines.Add(string.Empty);
            }

            if (step != null && !string.IsNullOrWhiteSpace(step.Details))
            {
                lines.Add(IsJapaneseUiLanguage() ? "このステップを確認" : "CHECK THIS STEP");
                AddFaultFindingReadableBullets(lines, step.Details, "  - ");
                if (step.Choices != null && step.Choices.Count > 0)
                {
                    lines.Add(IsJapaneseUiLanguage() ? "回答選択" : "ANSWER CHOICES");
                    // At most eight non-blank choices are listed; blank entries are skipped before
                    // the limit is counted.
                    foreach (string ch in step.Choices.Where(x => !string.IsNullOrWhiteSpace(x)).Take(8))
                        lines.Add("  - " + ReleaseUiText(ch));
                }
                lines.Add(string.Empty);
            }

            // The fault reference is shortened by ShortFaultFindingReferenceBlock before it is
            // indented.
            string oldReference = BuildFaultOldReferenceText(fault);
            if (!string.IsNullOrWhiteSpace(oldReference))
            {
                lines.Add(IsJapaneseUiLanguage() ? "故障参照" : "FAULT REFERENCE");
                AddIndentedMultiline(lines, ShortFaultFindingReferenceBlock(oldReference), "  ");
                lines.Add(string.Empty);
            }

            string guide = BuildFaultBeginnerGuide(fault);
            if (!string.IsNullOrWhiteSpace(guide))
            {
                lines.Add(IsJapaneseUiLanguage() ? "故障ガイド" : "FAULT GUIDE");
                AddFaultFindingReadableBullets(lines, guide, "  - ");
                lines.Add(string.Empty);
            }

            string workshop = BuildFaultFindingWorkshopReferenceText(fault);
            if (!string.IsNullOrWhiteSpace(workshop))
            {
                lines.Add(IsJapaneseUiLanguage() ? "ECU / ワークショップガイド" : "ECU / WORKSHOP GUIDE");
                AddIndentedMultiline(lines, workshop, "  ");
                lines.Add(string.Empty);
            }

            // The RESULT section always appears: a recorded result is shown with stop-or-continue
            // advice, and otherwise the OK and Not OK instructions are shown.
            lines.Add(IsJapaneseUiLanguage() ? "結果" : "RESULT");
            if (step != null && !string.IsNullOrWhiteSpace(step.Result))
            {
                lines.Add((IsJapaneseUiLanguage() ? "  現在の結果: " : "  Current result: ") + ReleaseUiText(step.Result));
                // A normalized result containing "not ok" means this step found the likely cause,
                // so the operator is told to stop, repair, then clear and re-read ECU memory; any
                // other result moves on to the next check.
                if (Normalize(step.Result).Contains("not ok"))
                    lines.Add(IsJapaneseUiLanguage() ? "  ここで停止: この回答は原因候補を示しています。この項目を修理/確認してから、故障を消去しECUメモリを再読取してください。" : "  Stop here: this answer identifies the likely cause. Repair/verify this item, then clear and re-read ECU memory.");
                else
                    lines.Add(IsJapaneseUiLanguage() ? "  次のガイド確認へ進んでください。" : "  Continue to the next guided check.");
            }
            else
            {
                lines.Add(IsJapaneseUiLanguage() ? "  この確認が正常ならOKを選択してください。" : "  Confirm OK when this check is correct.");
                lines.Add(IsJapaneseUiLanguage() ? "  このステップで原因が見つかった場合はNGを選択してください。" : "  Choose Not OK when this step finds the likely cause.");
            }

            string visibleText = string.Join(Environment.NewLine, lines.ToArray());
            return TranslateFaultFindingBlockForUi(visibleText);
        }
        /// <summary>
        /// Follows the same sections and order as the English builder, but each line goes through
        /// TranslateFaultFindingLineJa via the Japanese helpers. The joined text is returned
        /// without passing through TranslateFaultFindingBlockForUi.
        /// </summary>
        private string BuildFaultFindingDetailsTextJa(FaultDef fault, FaultFindingStep step, int index, int count)
        {
            List<string> lines = new List<string>();

            lines.Add("ステップ " + index.ToString() + " / " + count.ToString() + "  -  " + TranslateFaultFindingLineJa(step != null ? step.Title : string.Empty));
            lines.Add(new string('-', 72));

            string connectionTextTop = BuildCurrentDiagnosticConnectionText();
            if (!string.IsNullOrWhiteSpace(connectionTextTop))
            {
                lines.Add("接続");
                AddFaultFindingJapaneseMultiline(lines, connectionTextTop, "  ");
                lines.Add(string.Empty);
            }

            if (step != null && !string.IsNullOrWhiteSpace(step.Details))
            {
                lines.Add("このステップを確認");
                AddFaultFindingJapaneseReadableBullets(lines, step.Details, "  - ");
                if (step.Choices != null && step.Choices.Count > 0)
                {
                    lines.Add("回答選択");
                    foreach (string ch in step.Choices.Where(x => !string.IsNullOrWhiteSpace(x)).Take(8))
                        lines.Add("  - " + TranslateFaultFindingLineJa(ch));
                }
                lines.Add(string.Empty);
            }

            string oldReference = BuildFaultOldReferenceText(fault);
            if (!string.IsNullOrWhiteSpace(oldReference))
            {
                lines.Add("故障参照");
                AddFaultFindingJapaneseMultiline(lines, ShortFaultFindingReferenceBlock(oldReference), "  ");
                lines.Add(string.Empty);
            }

            string guide = BuildFaultBeginnerGuide(fault);
            if (!string.IsNullOrWhiteSpace(guide))
            {
                lines.Add("故障ガイド");
                AddFaultFindingJapaneseReadableBullets(lines, guide, "  - ");
                lines.Add(string.Empty);
            }

            string workshop = BuildFaultFindingWorkshopReferenceText(fault);
            if (!string.IsNullOrWhiteSpace(workshop))
            {
                lines.Add("ECU / ワークショップガイド");
                AddFaultFindingJapaneseMultiline(lines, workshop, "  ");
                lines.Add(string.Empty);
            }

            lines.Add("結果");
            if (step != null && !string.IsNullOrWhiteSpace(step.Result))
            {
                string result = TranslateFaultFindingLineJa(step.Result);
                lines.Add("  現在の結果: " + result);
                // Besides "not ok", a normalized result containing the word "ng" also brings up the stop
                // advice, matching the NG label this path shows for Not OK.
                if (Normalize(step.Result).Contains("not ok") || Regex.IsMatch(Normalize(step.Result), @"\bng\b", RegexOptions.IgnoreCase))
                    lines.Add("  ここで停止: この回答は原因候補を示しています。この項目を修理/確認してから、故障を消去しECUメモリを再読取してください。");
                else
                    lines.Add("  次のガイド確認へ進んでください。");
            }
            else
            {
                lines.Add("  この確認が正常ならOKを選択してください。");
                lines.Add("  このステップで原因が見つかった場合はNGを選択してください。");
            }

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Splits text on any newline style and adds each translated line with the indent in front.
        /// Lines that are blank after translation are dropped, and a null indent counts as no
        /// indent.
        /// </summary>
        private static void AddFaultFindingJapaneseMultiline(List<string> lines, string text, string indent)
        {
            if (lines == null || string.IsNullOrWhiteSpace(text)) return;
            foreach (string raw in text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'))
            {
                string line = TranslateFaultFindingLineJa(raw);
                if (!string.IsNullOrWhiteSpace(line)) lines.Add((indent ?? string.Empty) + line);
            }
        }

        /// <summary>
        /// Turns text into bullet lines: text with line breaks gives one bullet per line, otherwise
        /// the text is split into sentences. Each piece is cleaned, stripped of leading dashes,
        /// bullet marks and spaces so existing bullets are not doubled, translated, and added only
        /// if not blank.
        /// </summary>
        private static void AddFaultFindingJapaneseReadableBullets(List<string> lines, string text, string bullet)
        {
            if (lines == null || string.IsNullOrWhiteSpace(text)) return;
            string t = text.Replace("\r\n", "\n").Replace("\r", "\n").Trim();

            if (t.IndexOf('\n') >= 0)
            {
                foreach (string rawLine in t.Split('\n'))
                {
                    string line = CleanText(rawLine).TrimStart('-', '•', ' ');
                    line = TranslateFaultFindingLineJa(line);
                    if (!string.IsNullOrWhiteSpace(line)) lines.Add((bullet ?? string.Empty) + line);
                }
                return;
            }

            // The lookbehind splits after '.', '!', '?' or '。' when whitespace follows, keeping
            // the punctuation with its sentence. Example: "Check fuse. Then relay!" gives "Check
            // fuse." and "Then relay!".
            foreach (string part in Regex.Split(t, @"(?<=[\.\!\?。])\s+"))
            {
                string line = CleanText(part).TrimStart('-', '•', ' ');
                line = TranslateFaultFindingLineJa(line);
                if (!string.IsNullOrWhiteSpace(line)) lines.Add((bullet ?? string.Empty) + line);
            }
        }

        /// <summary>
        /// Translates one line in three stages. Whole-line exact matches, ignoring case, return at
        /// once. Start-of-line patterns, which also accept several other languages, return a fixed
        /// sentence. Otherwise known labels and sentences are replaced in place and untranslated
        /// text is left as it was. Blank input gives an empty string.
        /// </summary>
        private static string TranslateFaultFindingLineJa(string text)
        {
            string t = ReleaseUiText(text);
            if (string.IsNullOrWhiteSpace(t)) return string.Empty;

            if (string.Equals(t, "Check battery voltage", StringComparison.OrdinalIgnoreCase)) return "バッテリー電圧確認";
            if (string.Equals(t, "Check ECU supply and ground", StringComparison.OrdinalIgnoreCase)) return "ECU電源とアース確認";
            if (string.Equals(t, "Check connector / pins / wiring", StringComparison.OrdinalIgnoreCase)) return "コネクタ / ピン / 配線確認";
            if (string.Equals(t, "Check matching live parameter", StringComparison.OrdinalIgnoreCase)) return "関連ライブパラメータ確認";
            if (string.Equals(t, "Run matching actuator test if available", StringComparison.OrdinalIgnoreCase)) return "関連アクチュエータテストを実行";
            if (string.Equals(t, "Clear fault and reread ECU memory", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(t, "Clear fault and re-read ECU memory", StringComparison.OrdinalIgnoreCase)) return "故障を消去してECUメモリを再読取";
            if (string.Equals(t, "SHOW LIVE", StringComparison.OrdinalIgnoreCase)) return "ライブ表示";
            if (string.Equals(t, "MANUAL CHECK", StringComparison.OrdinalIgnoreCase)) return "手動確認";
            if (string.Equals(t, "IMPORT ACTIONS", StringComparison.OrdinalIgnoreCase)) return "アクション読込";
            if (string.Equals(t, "CLEAR + RE-READ", StringComparison.OrdinalIgnoreCase)) return "消去 + 再読取";
            if (string.Equals(t, "OK", StringComparison.OrdinalIgnoreCase)) return "OK";
            if (string.Equals(t, "Not OK", StringComparison.OrdinalIgnoreCase)) return "NG";
            if (string.Equals(t, "Not OK - likely cause found", StringComparison.OrdinalIgnoreCase)) return "NG - 原因候補を検出";

            // These patterns test only the start of the line, so any text after the matched words
            // is replaced by the fixed sentence and does not appear in the result.
            if (Regex.IsMatch(t, @"^\s*Live-forward\s+(is ready|ready|klar|er klar|pronto|è pronto|est prêt|está listo|bereit|ist bereit)\b", RegexOptions.IgnoreCase))
                return "ライブフォワード準備完了。選択されたモデル/ECUの診断フローに従います。実車通信は診断フローから取得されます。オペレータはこのプログラムのガイド手順に従ってください。";
            if (Regex.IsMatch(t, @"^\s*(ECU verbinden|Collegare prima la ECU|Connectez d'abord l'ECU|Conecte primero la ECU|Connect ECU first)\b", RegexOptions.IgnoreCase))
                return "先にECUを接続してください。";
            if (Regex.IsMatch(t, @"^\s*(Fehler lesen|Leggi guasti|Lire défauts|Leer fallos|Read Faults)\b", RegexOptions.IgnoreCase))
                return "故障読取";

            // Replacements run in order on the same string, so a long sentence must be rewritten
            // before its shorter pieces. The general fault code sentence is replaced whole before
            // the four phrase rules after it, which then catch those phrases only where they
            // appear on their own.
            t = Regex.Replace(t, @"\bModel plug type\s*:\s*", "モデルプラグタイプ: ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bECU diagnostic pin\s*:\s*", "ECU診断ピン: ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bSupported under / also named\s*:\s*", "対応名 / 別名: ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bSelected ECU\s*:\s*", "選択ECU: ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bSupplier\s+", "サプライヤ ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bSystem\s*:\s*", "システム: ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bReference\s*:\s*", "参照: ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bChassis\s+", "シャシー ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bSupported as\s*:\s*", "対応名: ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bModel note\s*:\s*", "モデル注記: ", RegexOptions.IgnoreCase);
            // Trailing periods are optional in these patterns and are consumed when present,
            // because each replacement carries its own sentence ending.
            t = Regex.Replace(t, @"\bConnector/pins\s*:\s*use the selected model wiring/manual for exact connector number, terminal number and wire colour\.?", "コネクタ/ピン: 正確なコネクタ番号、端子番号、配線色は選択モデルの配線図/マニュアルを使用してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bDo not replace parts before supply, ground, connector condition, live value and actuator/cycle checks are confirmed\.?", "電源、アース、コネクタ状態、ライブ値、アクチュエータ/サイクル確認が完了するまで部品を交換しないでください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bVerify ECU permanent supply, ignition supply and ground path\.?", "ECU常時電源、イグニッション電源、アース経路を確認してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bCompare live supply/voltage values when the ECU exposes them\.?", "ECUが値を公開している場合はライブ電源/電圧値と比較してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bOpen live parameters and compare the related sensor/value/status with the real vehicle condition\.?", "ライブパラメータを開き、関連するセンサー/値/状態を実車状態と比較してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bImport the matching actuator/cycle into this Fault Finding window\.?", "一致するアクチュエータ/サイクルをこの故障診断ウィンドウに読み込んでください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bRun it here with the normal SDx safety confirmation, without changing the main page\.?", "メイン画面を変更せず、通常のSDx安全確認でここから実行してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bAfter the cause is repaired, clear the fault result and read the ECU memory again to confirm the fault does not return\.?", "原因を修理した後、故障結果を消去し、ECUメモリを再読取して故障が再発しないことを確認してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bInspect the connector and wiring for\s+", "コネクタと配線を点検してください: ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bCheck ECU connector lock, water ingress, corrosion, pushed-back terminals, pin tension, broken wire near connector, and repair history\.?", "ECUコネクタロック、水侵入、腐食、端子後退、端子保持力、コネクタ付近の断線、修理履歴を確認してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bCheck the exact component mentioned in the fault text, then trace signal wire, supply wire and ground wire between component and ECU\.?", "故障文に記載された部品を確認し、部品とECU間の信号線、電源線、アース線を追跡してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bFor CAN/K-line faults, check diagnostic/CAN line continuity and short to \+/ground before replacing modules\.?", "CAN/K-line故障では、モジュール交換前に診断/CANラインの導通と電源/アース短絡を確認してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bUse the matching wiring reference below when available for connector and pin checks\.?", "利用可能な場合は、下記の一致する配線資料をコネクタ/ピン確認に使用してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bNo exact involved live parameter matched this specific fault/check step\.?", "この故障/確認ステップに完全一致する関連ライブパラメータはありません。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bGeneral fault code\s*:\s*start with live data, check whether the fault matches the real vehicle condition, run the related test where available, then check connectors, wiring, power/ground, and the component named in the fault\.?", "一般故障コード: ライブデータから開始し、故障が実車状態と一致するか確認してください。利用可能な関連テストを実行し、コネクタ、配線、電源/アース、故障文に記載された部品を点検してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bstart with live data\b", "ライブデータから開始", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bcheck whether the fault matches the real vehicle condition\b", "故障が実車状態と一致するか確認", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\brun the related test where available\b", "利用可能な関連テストを実行", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bthen check connectors, wiring, power/ground, and the component named in the fault\b", "その後、コネクタ、配線、電源/アース、故障文に記載された部品を確認", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bConfirm OK when this check is correct\.?", "この確認が正常ならOKを選択してください。", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bChoose Not OK when this step finds the likely cause\.?", "このステップで原因が見つかった場合はNGを選択してください。", RegexOptions.IgnoreCase);
            // Label prefixes come last, so "Current result:" and "Answer:" from
            // FaultFindingAnswerResult are translated even when the rest of the line matched
            // nothing.
            t = Regex.Replace(t, @"\bCurrent result\s*:\s*", "現在の結果: ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bAnswer\s*:\s*", "回答: ", RegexOptions.IgnoreCase);
            t = Regex.Replace(t, @"\bLive\s*:\s*", "ライブ: ", RegexOptions.IgnoreCase);

            return t.Trim();
        }

        /// <summary>
        /// Null or whitespace text is returned unchanged; anything else is passed to
        /// TranslateFaultFindingBlockForUi.
        /// </summary>
        private string TranslateFaultFindingJapaneseInline(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return text;
            return TranslateFaultFindingBlockForUi(text);
        }
    }
}
