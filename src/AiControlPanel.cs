/*
 * Hosts a Windows Forms dialog that pulls app context and diagnostic fields from delegates
 * supplied by the caller, sends them through the Jalvalix AI helpers and shows the replies. AI runs
 * happen on a thread-pool thread and return through BeginInvoke, with _busy blocking overlapping
 * runs. A reply from Ask or Upload is scanned for a proposed command. That command is evaluated,
 * stored as pending, and then either auto-run when it is read-only or held for the ALLOW button.
 * ALLOW checks the policy again, asks for Yes/No confirmation, then sends the command to one of
 * the panel's own actions or to the read-only or write executor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace ElvaVan
{
    /// <summary>
    /// Every member runs on the UI thread except the Run* methods and the helpers they call, which
    /// RunAiAction invokes on a pool thread.
    /// </summary>
    internal sealed class AiControlPanel : Form
    {
        /// <summary>
        /// Supplies the raw app context string. BuildAiInput sanitizes and caps it for the AI;
        /// GetEvaluationContext passes it raw to command evaluation.
        /// </summary>
        private readonly Func<string> _contextProvider;
        /// <summary>
        /// Called with a mode and an empty second argument. It returns key=value lines that
        /// RunUploadReport ("upload") and PullDiagnosticFields ("fields") parse.
        /// </summary>
        private readonly Func<string, string, string> _diagnosticDataProvider;
        /// <summary>
        /// Fallback executor used by ExecuteCommand when the matching specific executor is null.
        /// Both constructors set it to the read-only executor.
        /// </summary>
        private readonly Func<string, string> _commandExecutor;
        private readonly Func<string, string> _readOnlyExecutor;
        private readonly Func<string, string> _writeExecutor;
        /// <summary>
        /// Optional log sink. It is always called through AppendLogSafe, so a failing logger cannot
        /// break a UI flow.
        /// </summary>
        private readonly Action<string> _appendLog;

        private readonly TextBox _promptBox;
        private readonly TextBox _responseBox;
        private readonly ListBox _commandList;
        private readonly Button _askButton;
        private readonly Button _uploadReportButton;
        private readonly Button _explainFaultButton;
        private readonly Button _explainParamsButton;
        private readonly Button _customerReportButton;
        private readonly Button _aiStatusButton;
        private readonly Button _collectButton;
        private readonly Button _allowButton;
        private readonly CheckBox _aiActive;
        private readonly Label _statusLabel;
        private readonly Label _pendingLabel;
        /// <summary>
        /// Command text the AI proposed or the list supplied, possibly with an argument after the
        /// base token. An empty string means nothing is pending.
        /// </summary>
        private string _pendingAiCommand = string.Empty;
        /// <summary>
        /// Non-empty only while a pending command has an evaluation comment. RefreshPendingLabel
        /// uses it to pick the "Review AI evaluation" wording.
        /// </summary>
        private string _pendingEvaluationComment = string.Empty;
        /// <summary>
        /// True while the pending command came from the list selection rather than from the AI.
        /// </summary>
        private bool _pendingFromList;
        /// <summary>
        /// Set before an AI run is queued and cleared only inside the BeginInvoke callback. It is
        /// read and written on the UI thread only.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Single-executor overload. Its one executor becomes the read-only executor and the write
        /// executor is null, so in ExecuteCommand both paths reach that same delegate.
        /// </summary>
        public AiControlPanel(
            string title,
            Func<string> contextProvider,
            Func<string, string, string> diagnosticDataProvider,
            Func<string, string> commandExecutor,
            Action<string> appendLog)
            : this(title, contextProvider, diagnosticDataProvider, commandExecutor, null, appendLog)
        {
        }

        public AiControlPanel(
            string title,
            Func<string> contextProvider,
            Func<string, string, string> diagnosticDataProvider,
            Func<string, string> readOnlyExecutor,
            Func<string, string> writeExecutor,
            Action<string> appendLog)
        {
            _contextProvider = contextProvider;
            _diagnosticDataProvider = diagnosticDataProvider;
            _readOnlyExecutor = readOnlyExecutor;
            _writeExecutor = writeExecutor;
            // With the five-argument constructor this alias is the caller's only executor.
            _commandExecutor = readOnlyExecutor;
            _appendLog = appendLog;
            Text = title + " - Offline DEMO AI";
            Width = 1100;
            Height = 860;
            MinimumSize = new Size(960, 720);
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Segoe UI", 9F);

            // Seven rows, top to bottom: banner, status, prompt, response, pending label, command
            // list, buttons. Only the prompt and response rows stretch, split 26 to 42, so the
            // response area grows faster when the form is resized.
            TableLayoutPanel root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 7, ColumnCount = 1, Padding = new Padding(10) };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 26));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 118));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
            Controls.Add(root);

            root.Controls.Add(new Label { Text = "Collect-only DEMO AI | Read-faults-only demo. Online upload sends reports only; no cloud commands or AI fixes.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Font, FontStyle.Bold) }, 0, 0);
            _statusLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray, Text = "AI ready" };
            root.Controls.Add(_statusLabel, 0, 1);
            _promptBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, Text = "This is a SelsaNex READ-FAULTS-ONLY DEMO. Offline AI may only explain the visible fault-code view. Online AI is collect-only for reports. No clear/delete, coding, procedures, actuators, cycles, parameters or writes are available." };
            root.Controls.Add(_promptBox, 0, 2);
            _responseBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true };
            root.Controls.Add(_responseBox, 0, 3);
            _pendingLabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.DimGray, Text = "Pending AI command: none" };
            root.Controls.Add(_pendingLabel, 0, 4);
            _commandList = new ListBox { Dock = DockStyle.Fill };
            // The list holds the base command tokens that SelectCommandFromAiText matches against
            // case-insensitively.
            foreach (string command in JalvalixAiCommands.AllCommands) _commandList.Items.Add(command);
            // SelectedIndex is set before the handler below is attached, so this does not seed
            // _pendingAiCommand. The Load handler does that instead.
            if (_commandList.Items.Count > 0) _commandList.SelectedIndex = 0;
            // Changing the selection fills _pendingAiCommand only when it is empty or came from
            // the list, so an AI-proposed command is never replaced by the user's list selection.
            _commandList.SelectedIndexChanged += (a, b) => UpdatePendingFromSelection();
            root.Controls.Add(_commandList, 0, 5);

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = true };
            _aiActive = new CheckBox { Text = "AI Activate", Checked = true, AutoSize = true, Padding = new Padding(4, 8, 12, 0) };
            _askButton = new Button { Text = "Ask AI", Width = 88, Height = 32, Margin = new Padding(3) };
            _uploadReportButton = new Button { Text = "Upload Report", Width = 118, Height = 32, Margin = new Padding(3) };
            _explainFaultButton = new Button { Text = "Explain Fault", Width = 108, Height = 32, Margin = new Padding(3) };
            _explainParamsButton = new Button { Text = "Explain Parameters", Width = 138, Height = 32, Margin = new Padding(3) };
            _customerReportButton = new Button { Text = "Customer Report", Width = 122, Height = 32, Margin = new Padding(3) };
            _aiStatusButton = new Button { Text = "AI Status", Width = 88, Height = 32, Margin = new Padding(3) };
            _collectButton = new Button { Text = "Collect Report", Width = 118, Height = 32, Margin = new Padding(3) };
            _allowButton = new Button {
                Text = "ALLOW — confirm AI action",
                Width = 210,
                Height = 34,
                Margin = new Padding(3),
                BackColor = Color.FromArgb(255, 243, 205),
                FlatStyle = FlatStyle.Flat
            };
            Button copyButton = new Button { Text = "Copy Context", Width = 108, Height = 32, Margin = new Padding(3) };
            Button closeButton = new Button { Text = "Close", Width = 78, Height = 32, Margin = new Padding(3) };
            buttons.Controls.Add(_aiActive);
            buttons.Controls.Add(_askButton);
            buttons.Controls.Add(_uploadReportButton);
            buttons.Controls.Add(_explainFaultButton);
            buttons.Controls.Add(_explainParamsButton);
            buttons.Controls.Add(_customerReportButton);
            buttons.Controls.Add(_aiStatusButton);
            buttons.Controls.Add(_collectButton);
            buttons.Controls.Add(_allowButton);
            buttons.Controls.Add(copyButton);
            buttons.Controls.Add(closeButton);
            root.Controls.Add(buttons, 0, 6);

            // The second argument reaches RunAskAi only for "ask". The upload, fault, params and
            // customer actions ignore it.
            _askButton.Click += delegate { RunAiAction("ask", false); };
            _uploadReportButton.Click += delegate { RunAiAction("upload", true); };
            _explainFaultButton.Click += delegate { RunAiAction("fault", false); };
            _explainParamsButton.Click += delegate { RunAiAction("params", false); };
            _customerReportButton.Click += delegate { RunAiAction("customer", false); };
            _aiStatusButton.Click += delegate { ShowAiStatus(); };
            // Collect bypasses the list and the pending command but still passes through the same
            // policy check, evaluation and confirmation as ALLOW.
            _collectButton.Click += delegate { AllowSelectedCommand("COLLECT_REPORT"); };
            _allowButton.Click += delegate { AllowSelectedCommand(null); };
            // Copies exactly what Ask would send, with the sanitized context and the current
            // prompt. A clipboard failure only shows its message.
            copyButton.Click += delegate { try { Clipboard.SetText(BuildAiInput(false)); _responseBox.Text = "AI context copied."; } catch (Exception ex) { _responseBox.Text = ex.Message; } };
            closeButton.Click += delegate { Close(); };
            // Runs once the form has loaded. Because of the ordering noted above, the pending
            // command becomes the first list item when the list is not empty.
            Load += delegate
            {
                RefreshStatusLine(false);
                UpdatePendingFromSelection();
            };
        }

        /// <summary>
        /// A null selection leaves state untouched. Otherwise the label is refreshed even when the
        /// pending command is kept.
        /// </summary>
        private void UpdatePendingFromSelection()
        {
            if (_commandList.SelectedItem == null) return;
            if (string.IsNullOrWhiteSpace(_pendingAiCommand) || _pendingFromList)
            {
                _pendingAiCommand = Convert.ToString(_commandList.SelectedItem);
                _pendingFromList = true;
            }
            RefreshPendingLabel();
        }

        /// <summary>
        /// Shows the pending command, or the selected item when nothing is pending. Red means the
        /// static policy blocks it; orange means it waits for ALLOW. The evaluation-comment wording
        /// is used only after SelectCommandFromAiText has stored a comment.
        /// </summary>
        private void RefreshPendingLabel()
        {
            string cmd = string.IsNullOrWhiteSpace(_pendingAiCommand)
                ? (_commandList.SelectedItem != null ? Convert.ToString(_commandList.SelectedItem) : string.Empty)
                : _pendingAiCommand;
            if (string.IsNullOrWhiteSpace(cmd))
            {
                _pendingLabel.Text = "Pending AI command: none";
                _pendingLabel.ForeColor = Color.DimGray;
                return;
            }
            string reason;
            if (JalvalixAiCommands.IsBlocked(cmd, out reason))
            {
                _pendingLabel.Text = "Blocked by safety policy: " + reason;
                _pendingLabel.ForeColor = Color.Firebrick;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(_pendingEvaluationComment))
                {
                    _pendingLabel.Text = "Review AI evaluation above, then press ALLOW to execute: " + JalvalixAiCommands.Describe(cmd);
                    _pendingLabel.ForeColor = Color.DarkOrange;
                }
                else
                {
                    _pendingLabel.Text = "AI requested action — confirm to execute: " + JalvalixAiCommands.Describe(cmd);
                    _pendingLabel.ForeColor = Color.DarkOrange;
                }
            }
        }

        /// <summary>
        /// The probe refreshes the status capture before the label is read. Any exception from
        /// either call shows "AI unavailable" instead of propagating. Every call in this class
        /// passes false.
        /// </summary>
        private void RefreshStatusLine(bool probeNetwork)
        {
            try
            {
                if (probeNetwork) JalvalixAiStatus.Capture(true);
                _statusLabel.Text = JalvalixAiRouter.NeutralStatusLabel();
            }
            catch
            {
                _statusLabel.Text = "AI unavailable";
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread with probing on, and is not guarded by _busy, so it
        /// can run while an AI request is in progress.
        /// </summary>
        private void ShowAiStatus()
        {
            JalvalixAiStatusSnapshot snap = JalvalixAiStatus.Capture(true);
            _responseBox.Text = snap.Summary;
            AppendLogSafe("AI status viewed.");
        }

        /// <summary>
        /// forcedCommand takes priority, then the pending command, then the list selection.
        /// Example: with nothing pending and "READ_FAULTS" selected, ALLOW evaluates "READ_FAULTS".
        /// Checks run in this order: activation, static policy, router evaluation, then the Yes/No
        /// dialog, and nothing executes before the dialog returns Yes.
        /// </summary>
        private void AllowSelectedCommand(string forcedCommand)
        {
            if (!_aiActive.Checked)
            {
                _responseBox.Text = "AI is deactivated.";
                return;
            }
            string cmd = forcedCommand;
            if (string.IsNullOrWhiteSpace(cmd))
            {
                cmd = !string.IsNullOrWhiteSpace(_pendingAiCommand) ? _pendingAiCommand
                    : (_commandList.SelectedItem != null ? Convert.ToString(_commandList.SelectedItem) : string.Empty);
            }
            if (string.IsNullOrWhiteSpace(cmd))
            {
                _responseBox.Text = "Select a command first.";
                return;
            }
            string reason;
            // The static policy check comes first. A command it blocks is never evaluated or
            // confirmed, and the pending command stays so the label keeps showing the reason.
            if (JalvalixAiCommands.IsBlocked(cmd, out reason))
            {
                AppendLogSafe("AI ALLOW blocked: " + reason + " | cmd=" + cmd);
                _responseBox.Text = "Blocked by safety policy: " + reason;
                RefreshPendingLabel();
                return;
            }
            AppendLogSafe("AI ALLOW requested: " + cmd);
            JalvalixAiCommandRouteResult route = JalvalixAiRouter.EvaluateCommand(cmd, GetEvaluationContext());
            // An evaluation block clears both pending fields, so pressing ALLOW again falls back
            // to the list selection.
            if (route.IsBlocked)
            {
                AppendEvaluationComment(route.Comment);
                AppendLogSafe("AI ALLOW blocked by evaluation: " + cmd);
                _pendingAiCommand = string.Empty;
                _pendingEvaluationComment = string.Empty;
                RefreshPendingLabel();
                return;
            }
            // Choosing No leaves the pending command and the comment as they were, so ALLOW can be
            // pressed again.
            if (!ConfirmCommand(cmd, route))
                return;
            try
            {
                string result;
                // Dispatch uses the base token, so any argument is dropped for the panel-handled
                // actions and kept only when the command goes to ExecuteCommand.
                string baseCmd = JalvalixAiCommands.BaseToken(cmd);
                if (baseCmd == "COLLECT_REPORT")
                {
                    result = CollectReportToFile(true);
                }
                else if (baseCmd == "UPLOAD_AI_REPORT" || baseCmd == "UPLOAD_REPORT")
                {
                    // RunAiAction only queues work, so this text reports a start, not a finished
                    // result. While another run is active nothing is queued, and the pending
                    // command stays for another ALLOW.
                    if (_busy)
                    {
                        AppendLogSafe("AI ALLOW not started, AI busy: " + cmd);
                        _responseBox.Text = "AI is busy. Press ALLOW again when the current run finishes." + Environment.NewLine + Environment.NewLine + _responseBox.Text;
                        return;
                    }
                    RunAiAction("upload", true);
                    result = "Upload Report started.";
                }
                else if (baseCmd == "EXPLAIN_FAULT")
                {
                    RunAiAction("fault", false);
                    result = "Explain Fault started.";
                }
                else if (baseCmd == "EXPLAIN_PARAMETERS")
                {
                    RunAiAction("params", false);
                    result = "Explain Parameters started.";
                }
                else if (baseCmd == "GENERATE_CUSTOMER_REPORT")
                {
                    RunAiAction("customer", false);
                    result = "Customer report started.";
                }
                else
                {
                    // Passing false lets IsReadOnly choose between the read-only and write
                    // executors.
                    result = ExecuteCommand(cmd, false);
                }
                AppendLogSafe("AI ALLOW executed: " + cmd + " | " + ShortResult(result));
                // The pending command is cleared only on success. After an exception it remains
                // for another attempt.
                _pendingAiCommand = string.Empty;
                _pendingEvaluationComment = string.Empty;
                _responseBox.Text = "ALLOW executed: " + JalvalixAiCommands.Describe(cmd) + Environment.NewLine + result + Environment.NewLine + Environment.NewLine + _responseBox.Text;
            }
            catch (Exception ex)
            {
                AppendLogSafe("AI ALLOW failed: " + cmd + " | " + ex.Message);
                _responseBox.Text = "AI command failed: " + JalvalixAiSanitize.ForUserDisplay(ex.Message) + Environment.NewLine + Environment.NewLine + _responseBox.Text;
            }
        }

        /// <summary>
        /// Keeps log lines short. Example: a 200-character result becomes its first 157 characters
        /// plus "...", 160 in total. A null or whitespace result logs as empty.
        /// </summary>
        private static string ShortResult(string result)
        {
            if (string.IsNullOrWhiteSpace(result)) return string.Empty;
            return result.Length > 160 ? result.Substring(0, 157) + "..." : result;
        }

        /// <summary>
        /// The high-impact warning uses the evaluation's risk tier when one exists. Otherwise it
        /// falls back to case-sensitive substring tests on the base token, so "DEACTIVATE_X"
        /// matches both ACTIVATE tests and "DISCONNECT" matches CONNECT. Only Yes returns true;
        /// closing the box counts as No.
        /// </summary>
        private bool ConfirmCommand(string command, JalvalixAiCommandRouteResult route)
        {
            JalvalixAiEvaluationResult ev = route != null ? route.Evaluation : null;
            string baseCmd = JalvalixAiCommands.BaseToken(command);
            bool highRisk = ev != null
                ? JalvalixAiSafety.IsHighImpactWrite(ev.RiskTier)
                : baseCmd.Contains("ACTIVATE") || baseCmd.Contains("DEACTIVATE")
                || baseCmd.Contains("CODING") || baseCmd.Contains("PROCEDURE") || baseCmd.Contains("CYCLE")
                || baseCmd.Contains("CONNECT") || baseCmd.Contains("CLEAR") || baseCmd.Contains("SCN") || baseCmd.Contains("WRITE")
                || baseCmd.Contains("SW_FINDER_DOWNLOAD");
            StringBuilder msg = new StringBuilder();
            if (route != null && !string.IsNullOrWhiteSpace(route.Comment))
            {
                msg.AppendLine(route.Comment);
                msg.AppendLine();
            }
            msg.AppendLine("AI requested action — confirm to execute");
            msg.AppendLine();
            msg.AppendLine(JalvalixAiCommands.Describe(command));
            msg.AppendLine();
            msg.AppendLine("Nothing runs until you press ALLOW. The action uses the app's normal licensed safety path.");
            if (highRisk)
            {
                msg.AppendLine();
                msg.AppendLine("High-impact action — verify vehicle, ignition, and battery before continuing.");
            }
            return MessageBox.Show(this, msg.ToString(), "AI ALLOW", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
        }

        /// <summary>
        /// The file name has one-second resolution, and File.WriteAllText replaces an existing
        /// file. Two collections within the same second therefore leave one file. The returned path
        /// becomes the ALLOW result text.
        /// </summary>
        private string CollectReportToFile(bool show)
        {
            JalvalixAiConfig.EnsureDirectories();
            string path = Path.Combine(JalvalixAiConfig.LocalReportsDir, "JALVALIX_AI_Report_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".txt");
            File.WriteAllText(path, BuildReportText(), Encoding.UTF8);
            AppendLogSafe("AI report collected: [local]");
            if (show)
                _responseBox.Text = "AI report collected locally." + Environment.NewLine + Environment.NewLine + _responseBox.Text;
            return path;
        }

        /// <summary>
        /// The body is BuildAiInput(false), so the report holds the same sanitized context and
        /// prompt that Ask sends, below a header with mode and model.
        /// </summary>
        private string BuildReportText()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("SelsaNex AI Collection Report");
            sb.AppendLine("Time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("Mode=" + JalvalixAiConfig.Mode);
            sb.AppendLine("Model=" + JalvalixAiConfig.LockedModelFromSettings());
            sb.AppendLine();
            sb.AppendLine(BuildAiInput(false));
            return sb.ToString();
        }

        /// <summary>
        /// Work is refused while busy, while AI is deactivated, or when there is neither a
        /// configured key nor an available offline master. Otherwise only the five AI buttons are
        /// disabled and the action runs on a pool thread.
        /// </summary>
        private void RunAiAction(string action, bool reportMode)
        {
            if (_busy) return;
            if (!_aiActive.Checked)
            {
                _responseBox.Text = "AI is deactivated.";
                return;
            }
            if (!JalvalixAiClient.HasConfiguredKey() && !(JalvalixAiConfig.OfflineMasterEnabled && JalvalixOfflineAiMaster.IsAvailable()))
            {
                _responseBox.Text = JalvalixAiOfflineFallback.MissingKeyMessage();
                RefreshStatusLine(false);
                return;
            }
            _busy = true;
            SetButtonsEnabled(false);
            _statusLabel.Text = "AI thinking...";
            _responseBox.Text = "AI thinking...";
            // An exception inside any Run* method becomes fallback text, so the UI callback always
            // runs and always resets _busy.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string result;
                try
                {
                    if (action == "upload")
                        result = RunUploadReport();
                    else if (action == "fault")
                        result = RunExplainFault();
                    else if (action == "params")
                        result = RunExplainParameters();
                    else if (action == "customer")
                        result = RunCustomerReport();
                    else
                        result = RunAskAi(reportMode);
                }
                catch (Exception ex)
                {
                    result = JalvalixAiOfflineFallback.FromException(ex);
                }
                try
                {
                    // BeginInvoke returns to the UI thread. If it throws, for example after the
                    // form's handle is gone, the catch below swallows it and nothing is updated.
                    BeginInvoke((Action)delegate
                    {
                        // Display text is sanitized, but SelectCommandFromAiText scans the raw
                        // result so a proposed command line is still found.
                        _responseBox.Text = JalvalixAiSanitize.ForUserDisplay(result);
                        if (action == "ask" || action == "upload") SelectCommandFromAiText(result);
                        RefreshStatusLine(false);
                        _busy = false;
                        SetButtonsEnabled(true);
                        AppendLogSafe("AI action complete: " + action);
                    });
                }
                catch
                {
                }
            });
        }

        /// <summary>
        /// ALLOW, Collect, Status and Copy stay enabled during a run. A run started from them meets
        /// the _busy guard instead.
        /// </summary>
        private void SetButtonsEnabled(bool enabled)
        {
            _askButton.Enabled = enabled;
            _uploadReportButton.Enabled = enabled;
            _explainFaultButton.Enabled = enabled;
            _explainParamsButton.Enabled = enabled;
            _customerReportButton.Enabled = enabled;
        }

        /// <summary>
        /// Returns the text, then the error, then a fixed message, so the caller never gets null.
        /// </summary>
        private string RunAskAi(bool reportMode)
        {
            JalvalixAiRouterResult routed = JalvalixAiRouter.RouteAsk(BuildAiInput(reportMode), BuildSystemPrefix(reportMode), reportMode, JalvalixAiRouteMode.Auto);
            return routed.Text ?? routed.Error ?? "AI returned no response.";
        }

        /// <summary>
        /// The "upload" mode may carry txrx and context on top of the "fields" set. faults and
        /// parameters default to "[]" when they are missing. A provider exception is swallowed, and
        /// the upload proceeds with whatever was parsed before it.
        /// </summary>
        private string RunUploadReport()
        {
            string model = string.Empty;
            string ecu = string.Empty;
            string vin = string.Empty;
            string faults = "[]";
            string parameters = "[]";
            string txrx = string.Empty;
            string context = string.Empty;
            try
            {
                if (_diagnosticDataProvider != null)
                {
                    string raw = _diagnosticDataProvider("upload", string.Empty);
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        // Each line is split at its first '='. Example: "faults=a=b" gives key
                        // "faults" and value "a=b". Lines starting with '=' or without '=' are
                        // skipped, keys are trimmed, values are not, and unknown keys and repeated
                        // keys are ignored, with a later repeat overwriting earlier values.
                        foreach (string line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                        {
                            int eq = line.IndexOf('=');
                            if (eq <= 0) continue;
                            string key = line.Substring(0, eq).Trim();
                            string val = line.Substring(eq + 1);
                            if (key == "model") model = val;
                            else if (key == "ecu") ecu = val;
                            else if (key == "vin") vin = val;
                            else if (key == "faults") faults = val;
                            else if (key == "parameters") parameters = val;
                            else if (key == "txrx") txrx = val;
                            else if (key == "context") context = val;
                        }
                    }
                }
            }
            catch
            {
            }
            JalvalixReportUploadResult result = JalvalixReportUploader.UploadDiagnosticReport("developer", model, ecu, vin, faults, parameters, txrx, context);
            return result.UserText ?? result.Error ?? "Upload failed.";
        }

        /// <summary>
        /// Fault explanation needs non-empty faults. In combined automatic mode the router is tried
        /// first and returned when Ok. Otherwise, or when routing fails, the uploader is used, and
        /// its null text and error fall back to the offline explanation.
        /// </summary>
        private string RunExplainFault()
        {
            string model = string.Empty;
            string ecu = string.Empty;
            string vin = string.Empty;
            string faults = string.Empty;
            string parameters = string.Empty;
            PullDiagnosticFields(out model, out ecu, out vin, out faults, out parameters);
            if (string.IsNullOrWhiteSpace(faults))
                return "No fault results available. Read faults first.";
            // A router result that is not Ok is dropped without being shown, and the uploader path
            // below is used instead.
            if (JalvalixAiConfig.IsCombinedMode && JalvalixAiConfig.AutomaticRouting)
            {
                JalvalixAiRouterResult routed = JalvalixAiRouter.Route(
                    "model=" + model + Environment.NewLine + "ecu=" + ecu + Environment.NewLine + "vin=" + vin + Environment.NewLine + "faults=" + faults,
                    JalvalixAiClient.DefaultSystemPrefix() + " Explain fault codes in plain workshop language.",
                    false,
                    JalvalixAiRouteMode.Auto,
                    "explain_fault");
                if (routed.Ok) return routed.Text ?? routed.Error;
            }
            JalvalixReportUploadResult result = JalvalixReportUploader.ExplainFaults(model, ecu, vin, faults);
            return result.UserText ?? result.Error ?? JalvalixAiOfflineFallback.ExplainFaultOffline(string.Empty, faults);
        }

        /// <summary>
        /// Follows the same router-then-uploader order as RunExplainFault, but requires parameters
        /// instead of faults.
        /// </summary>
        private string RunExplainParameters()
        {
            string model = string.Empty;
            string ecu = string.Empty;
            string vin = string.Empty;
            string faults = string.Empty;
            string parameters = string.Empty;
            PullDiagnosticFields(out model, out ecu, out vin, out faults, out parameters);
            if (string.IsNullOrWhiteSpace(parameters))
                return "No parameter data available. Read parameters or start live data first.";
            if (JalvalixAiConfig.IsCombinedMode && JalvalixAiConfig.AutomaticRouting)
            {
                JalvalixAiRouterResult routed = JalvalixAiRouter.Route(
                    "model=" + model + Environment.NewLine + "ecu=" + ecu + Environment.NewLine + "parameters=" + parameters,
                    JalvalixAiClient.DefaultSystemPrefix() + " Explain live parameters and abnormal values.",
                    false,
                    JalvalixAiRouteMode.Auto,
                    "explain_parameters");
                if (routed.Ok) return routed.Text ?? routed.Error;
            }
            JalvalixReportUploadResult result = JalvalixReportUploader.ExplainParameters(model, ecu, parameters);
            return result.UserText ?? result.Error ?? "Parameter explanation unavailable.";
        }

        /// <summary>
        /// Has no emptiness check, so a report can be requested with all fields empty. It routes
        /// with the report flag set to true.
        /// </summary>
        private string RunCustomerReport()
        {
            string model = string.Empty;
            string ecu = string.Empty;
            string vin = string.Empty;
            string faults = string.Empty;
            string parameters = string.Empty;
            PullDiagnosticFields(out model, out ecu, out vin, out faults, out parameters);
            if (JalvalixAiConfig.IsCombinedMode && JalvalixAiConfig.AutomaticRouting)
            {
                JalvalixAiRouterResult routed = JalvalixAiRouter.Route(
                    "model=" + model + Environment.NewLine + "ecu=" + ecu + Environment.NewLine + "vin=" + vin + Environment.NewLine + "faults=" + faults + Environment.NewLine + "parameters=" + parameters,
                    JalvalixAiClient.DefaultSystemPrefix() + " Customer-friendly report only.",
                    true,
                    JalvalixAiRouteMode.Auto,
                    "customer_report");
                if (routed.Ok) return routed.Text ?? routed.Error;
            }
            JalvalixReportUploadResult result = JalvalixReportUploader.BuildCustomerReport(model, ecu, vin, faults, parameters);
            return result.UserText ?? result.Error ?? "Customer report unavailable.";
        }

        /// <summary>
        /// Every out value starts empty, so a null provider, a null result or a parse exception
        /// yields empty fields rather than stale ones. Parsing follows the same first-'=' rule as
        /// RunUploadReport.
        /// </summary>
        private void PullDiagnosticFields(out string model, out string ecu, out string vin, out string faults, out string parameters)
        {
            model = ecu = vin = faults = parameters = string.Empty;
            try
            {
                if (_diagnosticDataProvider == null) return;
                string raw = _diagnosticDataProvider("fields", string.Empty) ?? string.Empty;
                foreach (string line in raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    string key = line.Substring(0, eq).Trim();
                    string val = line.Substring(eq + 1);
                    if (key == "model") model = val;
                    else if (key == "ecu") ecu = val;
                    else if (key == "vin") vin = val;
                    else if (key == "faults") faults = val;
                    else if (key == "parameters") parameters = val;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The fixed prefix asks the model to propose at most one "JALVALIX_COMMAND:" line, which
        /// SelectCommandFromAiText later extracts. The trailing space lets the report sentence be
        /// appended directly.
        /// </summary>
        private string BuildSystemPrefix(bool reportMode)
        {
            string prefix = "You are the SelsaNex offline DEMO assistant. This is READ-FAULTS-ONLY demo software. ONLY answer visible fault-code demo questions. Never expose file paths, stack traces, API keys, or developer internals to the operator. Never mention offline models, cloud models, dual AI, escalation, or second opinions. Present one unified assistant voice. User-facing answers: fault codes and plain descriptions only. Never claim an ECU action succeeded without TX/RX evidence in context. You may propose any safe diagnostic app action using exactly one line: JALVALIX_COMMAND: <COMMAND> [optional argument]. Examples: JALVALIX_COMMAND: READ_FAULTS | JALVALIX_COMMAND: SELECT_MODEL W205 | JALVALIX_COMMAND: NAVIGATE_CODING | JALVALIX_COMMAND: SW_FINDER_SEARCH A0009052405 | JALVALIX_COMMAND: ACTUATOR_READ_STATUS Fuel Pump | JALVALIX_COMMAND: ACTUATOR_ACTIVATE Fuel Pump | JALVALIX_COMMAND: CYCLE_START AdBlue regeneration. Read-only commands (navigation, reads, ACTUATOR_READ_STATUS, SW_FINDER_SEARCH, SW_FINDER_OPEN) may auto-run; actuator activation, cycles, downloads and writes require operator ALLOW. Never activate actuators or start cycles without checking preconditions (ignition, engine off, vehicle stationary, blocking DTCs). Actuators and cycles are brand+ECU specific — never propose a Mercedes SCR/AdBlue cycle on Ferrari or other brands. Never propose raw ECU write bytes, seed-key bypass, EEPROM virgin, immobilizer bypass, or emissions defeat. Always explain your evaluation in plain language before requesting ALLOW or warning about risk. ";
            if (reportMode) prefix += "This is a collected diagnostic report for analysis. ";
            return prefix;
        }

        /// <summary>
        /// Produces "APP CONTEXT:", the sanitized context, a blank line, "USER REQUEST:" and the
        /// prompt. A context exception becomes a "context_error=" line, and ForAiContext is given
        /// 24000 as its limit.
        /// </summary>
        private string BuildAiInput(bool reportMode)
        {
            string context;
            try { context = _contextProvider != null ? _contextProvider() : string.Empty; }
            catch (Exception ex) { context = "context_error=" + JalvalixAiSanitize.ForUserDisplay(ex.Message); }
            context = JalvalixAiSanitize.ForAiContext(context, 24000);
            string prompt = (InvokeRequired ? (string)Invoke((Func<string>)(() => _promptBox.Text)) : _promptBox.Text) ?? string.Empty;
            return "APP CONTEXT:" + Environment.NewLine + context + Environment.NewLine + Environment.NewLine + "USER REQUEST:" + Environment.NewLine + prompt;
        }

        /// <summary>
        /// Runs only after Ask or Upload. A proposed command is evaluated first, and a blocked one
        /// is cleared. An allowed one selects the matching base token when it is listed, then
        /// auto-runs only if the evaluation allows it.
        /// </summary>
        private void SelectCommandFromAiText(string text)
        {
            _pendingFromList = false;
            _pendingAiCommand = JalvalixAiCommands.ExtractJalvalixCommandLine(text);
            _pendingEvaluationComment = string.Empty;
            if (string.IsNullOrWhiteSpace(_pendingAiCommand)) return;
            JalvalixAiCommandRouteResult route = JalvalixAiRouter.EvaluateCommand(_pendingAiCommand, GetEvaluationContext());
            // Storing the comment switches the pending label to the "Review AI evaluation"
            // wording.
            _pendingEvaluationComment = route.Comment;
            AppendEvaluationComment(route.Comment);
            if (route.IsBlocked)
            {
                _pendingAiCommand = string.Empty;
                _pendingEvaluationComment = string.Empty;
                RefreshPendingLabel();
                return;
            }
            string baseToken = JalvalixAiCommands.BaseToken(_pendingAiCommand);
            for (int i = 0; i < _commandList.Items.Count; i++)
            {
                string item = Convert.ToString(_commandList.Items[i]);
                if (string.Equals(item, baseToken, StringComparison.OrdinalIgnoreCase))
                {
                    // Setting SelectedIndex fires SelectedIndexChanged, but because
                    // _pendingAiCommand is already set, the command with its argument is kept.
                    _commandList.SelectedIndex = i;
                    RefreshPendingLabel();
                    if (route.ShouldAutoExecute) TryAutoExecuteReadOnly(_pendingAiCommand, route);
                    return;
                }
            }
            // A proposed command with no list entry still stays pending and can be confirmed
            // through ALLOW.
            RefreshPendingLabel();
            if (route.ShouldAutoExecute)
                TryAutoExecuteReadOnly(_pendingAiCommand, route);
        }

        /// <summary>
        /// Returns the raw, uncapped context for command evaluation, or an empty string when there
        /// is no provider or it throws.
        /// </summary>
        private string GetEvaluationContext()
        {
            try { return _contextProvider != null ? _contextProvider() : string.Empty; }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Prepends the comment so it sits above the AI reply. Null or whitespace adds nothing.
        /// </summary>
        private void AppendEvaluationComment(string comment)
        {
            if (string.IsNullOrWhiteSpace(comment)) return;
            _responseBox.Text = comment + Environment.NewLine + Environment.NewLine + _responseBox.Text;
        }

        /// <summary>
        /// Every gate must pass: read-only, not handled by the panel, not blocked by policy and not
        /// blocked by the route. Panel-handled commands stay pending for ALLOW. On failure only a
        /// log line is written, and the pending command remains.
        /// </summary>
        private void TryAutoExecuteReadOnly(string command, JalvalixAiCommandRouteResult route)
        {
            if (string.IsNullOrWhiteSpace(command)) return;
            if (!JalvalixAiCommands.IsReadOnly(command)) return;
            if (JalvalixAiCommands.IsPanelHandledReadOnly(command)) return;
            string reason;
            if (JalvalixAiCommands.IsBlocked(command, out reason)) return;
            if (route != null && route.IsBlocked) return;
            try
            {
                string brief = route != null && route.Evaluation != null
                    ? JalvalixAiEvaluationComment.BuildBriefSafe(route.Evaluation)
                    : string.Empty;
                // Passing true forces the read-only executor even if IsReadOnly would say
                // otherwise.
                string result = ExecuteCommand(command, true);
                AppendLogSafe("AI auto-readonly: " + command + " | " + ShortResult(result));
                StringBuilder sb = new StringBuilder();
                if (!string.IsNullOrWhiteSpace(brief)) sb.AppendLine(brief);
                sb.AppendLine("Auto-ran: " + JalvalixAiCommands.Describe(command));
                sb.AppendLine(result);
                sb.AppendLine();
                sb.Append(_responseBox.Text);
                _responseBox.Text = sb.ToString();
                _pendingAiCommand = string.Empty;
                _pendingEvaluationComment = string.Empty;
                RefreshPendingLabel();
            }
            catch (Exception ex)
            {
                AppendLogSafe("AI auto-readonly failed: " + command + " | " + ex.Message);
            }
        }

        /// <summary>
        /// Chooses the specific executor for the path, falls back to _commandExecutor, and returns
        /// a message rather than throwing when none is attached.
        /// </summary>
        private string ExecuteCommand(string command, bool readOnlyPath)
        {
            if (readOnlyPath || JalvalixAiCommands.IsReadOnly(command))
            {
                if (_readOnlyExecutor != null) return _readOnlyExecutor(command);
                if (_commandExecutor != null) return _commandExecutor(command);
            }
            else
            {
                if (_writeExecutor != null) return _writeExecutor(command);
                if (_commandExecutor != null) return _commandExecutor(command);
            }
            return "No command executor attached.";
        }

        /// <summary>
        /// Swallows any exception from the log sink.
        /// </summary>
        private void AppendLogSafe(string text)
        {
            try { if (_appendLog != null) _appendLog(text); } catch { }
        }
    }
}
