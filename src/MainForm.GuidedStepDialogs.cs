/*
 * Builds modal Windows Forms dialogs for guided actuator, cycle and programming/coding steps, and
 * supplies the localized texts they and their callers show. Each dialog creates its controls in
 * nested using blocks, lays them out through PrepareGuidedProcedureDialog, then adjusts sizes and
 * positions and attaches event handlers before ShowDialog. Results come back through out
 * parameters, and the bool return value tells the caller whether the operator finished or
 * cancelled. The text helpers pick a string by comparing SelectedUiLanguage against fixed language
 * names. Any language that no branch matches gets the English text.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ElvaVan
{
	public sealed partial class MainForm : Form
	{
		/// <summary>
		/// Lets the operator pick one answer from a list, or just continue when there are no
		/// answers. It returns false on any result other than OK. On true, selectedChoice holds the
		/// picked item, or stays empty when nothing was selected.
		/// </summary>
		private bool ShowChoiceContinueCancelDialog(string title, string message, List<string> choices, out string selectedChoice)
		{
			selectedChoice = string.Empty;
			using (Form dlg = new Form())
			using (Label header = new Label())
			using (Label body = new Label())
			using (Label choiceLabel = new Label())
			using (ListBox choiceList = new ListBox())
			using (Button continueButton = new Button())
			using (Button cancel = new Button())
			{
				int count = choices == null ? 0 : choices.Count;
				// List and form heights scale with the number of answers. For example, 10 answers
				// give 26 * 11 = 286, capped to 235, so the form is max(590, 432 + 235) = 667
				// tall. With 0 to 5 answers the list is 26 * 6 = 156 and the form stays at 590.
				int listHeight = Math.Max(150, Math.Min(235, 26 * Math.Max(6, count + 1)));
				int formHeight = Math.Max(590, 432 + listHeight);
				PrepareGuidedProcedureDialog(dlg, title, header, body, continueButton, cancel, 720, formHeight);
				body.Text = message;
				// The body gets the space the list and fixed chrome leave over, for example 667 -
				// 235 - 210 = 222 in the 10-answer case.
				body.Height = formHeight - listHeight - 210;
				choiceLabel.Text = TextProcedureAvailableAnswersLabel();
				choiceLabel.Left = 26;
				choiceLabel.Top = body.Bottom + 12;
				choiceLabel.Width = 668;
				choiceLabel.Height = 20;
				choiceLabel.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
				choiceList.Left = 26;
				choiceList.Top = choiceLabel.Bottom + 6;
				choiceList.Width = 668;
				choiceList.Height = listHeight;
				// Turning IntegralHeight off keeps the list at exactly listHeight instead of
				// snapping it to whole rows.
				choiceList.IntegralHeight = false;
				choiceList.Font = GuidedBodyFont();
				// A null list is treated as empty, and blank or whitespace entries are dropped, so
				// the item count can be lower than choices.Count.
				if (choices != null)
				{
					foreach (string choice in choices)
					{
						if (!string.IsNullOrWhiteSpace(choice))
						{
							choiceList.Items.Add(choice);
						}
					}
				}
				if (choiceList.Items.Count > 0)
				{
					continueButton.Text = "Send / Continue";
				}
				// With no answers to choose, Continue is enabled at once. Otherwise it stays
				// disabled until an item is selected.
				continueButton.Enabled = choiceList.Items.Count == 0;
				choiceList.SelectedIndexChanged += delegate
				{
					continueButton.Enabled = choiceList.SelectedItem != null;
				};
				dlg.Controls.Add(header);
				dlg.Controls.Add(body);
				dlg.Controls.Add(choiceLabel);
				dlg.Controls.Add(choiceList);
				dlg.Controls.Add(continueButton);
				dlg.Controls.Add(cancel);
				DialogResult result = dlg.ShowDialog();
				if (result != DialogResult.OK)
				{
					return false;
				}
				// The selected item is read only after the dialog has closed with OK. An empty
				// list therefore yields true with an empty selectedChoice.
				if (choiceList.SelectedItem != null)
				{
					selectedChoice = Convert.ToString(choiceList.SelectedItem);
				}
				return true;
			}
		}

		/// <summary>
		/// Lets the operator send the selected command as often as needed, then close with a
		/// verdict. Each Send click passes the selected text to onContinue while the dialog stays
		/// open. Confirmed or Failed closes with OK and sets finalOperatorResult to the matching
		/// localized text. Cancel or closing the window returns false with an empty result.
		/// </summary>
		private bool ShowContinuousCommandChoiceDialog(string title, string message, List<string> choices, Action<string> onContinue, out string finalOperatorResult)
		{
			finalOperatorResult = string.Empty;
			using (Form dlg = new Form())
			using (Label header = new Label())
			using (Label body = new Label())
			using (Label choiceLabel = new Label())
			using (ListBox choiceList = new ListBox())
			using (Button continueButton = new Button())
			using (Button confirmed = new Button())
			using (Button failed = new Button())
			using (Button cancel = new Button())
			{
				// chosenFinal is captured by the Confirmed and Failed handlers and copied into the
				// out parameter after ShowDialog, because out parameters cannot be used inside
				// anonymous methods.
				string chosenFinal = string.Empty;
				int count = choices == null ? 0 : choices.Count;
				// For example, 3 answers give 27 * 6 = 162, which is raised to the 170 floor, so
				// the form is max(640, 655) = 655 tall. The list is never under 170, so the form
				// is always 485 + listHeight and the body always works out to 235 high.
				int listHeight = Math.Max(170, Math.Min(260, 27 * Math.Max(6, count + 1)));
				int formHeight = Math.Max(640, 485 + listHeight);
				PrepareGuidedProcedureDialog(dlg, title, header, body, continueButton, cancel, 760, formHeight);
				body.Text = message;
				body.Height = formHeight - listHeight - 250;
				choiceLabel.Text = TextProcedureAvailableAnswersLabel();
				choiceLabel.Left = 26;
				choiceLabel.Top = body.Bottom + 12;
				choiceLabel.Width = 708;
				choiceLabel.Height = 20;
				choiceLabel.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
				choiceList.Left = 26;
				choiceList.Top = choiceLabel.Bottom + 6;
				choiceList.Width = 708;
				choiceList.Height = listHeight;
				choiceList.IntegralHeight = false;
				choiceList.Font = GuidedBodyFont();
				if (choices != null)
				{
					foreach (string choice in choices)
					{
						if (!string.IsNullOrWhiteSpace(choice))
						{
							choiceList.Items.Add(choice);
						}
					}
				}
				// These lines override the send button's placement and state after
				// PrepareGuidedProcedureDialog has laid it out, putting it at the bottom left in
				// the row with Confirmed, Failed and Cancel.
				continueButton.Text = TextCommandSendButton();
				continueButton.Width = 150;
				continueButton.Left = 26;
				continueButton.Top = formHeight - 52;
				continueButton.Enabled = false;
				choiceList.SelectedIndexChanged += delegate
				{
					continueButton.Enabled = choiceList.SelectedItem != null;
				};
				// DialogResult.None means a click does not close the form, so the command can be
				// sent repeatedly.
				continueButton.DialogResult = DialogResult.None;
				continueButton.Click += delegate
				{
					if (choiceList.SelectedItem == null)
					{
						return;
					}

					string selected = Convert.ToString(choiceList.SelectedItem);
					// An exception thrown by the callback is logged and swallowed, so a failed
					// send leaves the dialog open for another try or a verdict.
					try
					{
						if (onContinue != null)
						{
							onContinue(selected);
						}
					}
					catch (Exception ex)
					{
						AppendLog("Continuous procedure command error: " + ex.Message);
					}
				};
				confirmed.Text = TextConfirmedButtonShort();
				confirmed.Width = 150;
				confirmed.Height = 34;
				confirmed.Left = 210;
				confirmed.Top = formHeight - 52;
				// Confirmed and Failed also use None and close the form themselves, so chosenFinal
				// is set before the dialog ends.
				confirmed.DialogResult = DialogResult.None;
				confirmed.Click += delegate
				{
					chosenFinal = TextConfirmedCompleteCorrect();
					// The log line pairs the verdict with the dialog title, for example "Operator
					// result selected: <confirmed text> / <title>".
					AppendLog("Operator result selected: " + chosenFinal + " / " + title);
					dlg.DialogResult = DialogResult.OK;
					dlg.Close();
				};
				failed.Text = TextFailedButtonShort();
				failed.Width = 130;
				failed.Height = 34;
				failed.Left = 374;
				failed.Top = formHeight - 52;
				failed.DialogResult = DialogResult.None;
				failed.Click += delegate
				{
					chosenFinal = TextFailedOrNotCorrect();
					AppendLog("Operator result selected: " + chosenFinal + " / " + title);
					dlg.DialogResult = DialogResult.OK;
					dlg.Close();
				};
				cancel.Text = TextOperatorCancelProcedure();
				cancel.Width = 160;
				cancel.Left = 574;
				cancel.Top = formHeight - 52;
				cancel.DialogResult = DialogResult.Cancel;
				// With no AcceptButton, Enter never sends a command or picks a verdict. Escape
				// maps to Cancel.
				dlg.AcceptButton = null;
				dlg.CancelButton = cancel;
				dlg.Controls.Add(header);
				dlg.Controls.Add(body);
				dlg.Controls.Add(choiceLabel);
				dlg.Controls.Add(choiceList);
				dlg.Controls.Add(continueButton);
				dlg.Controls.Add(confirmed);
				dlg.Controls.Add(failed);
				dlg.Controls.Add(cancel);
				DialogResult result = dlg.ShowDialog();
				// After Cancel, chosenFinal is still empty, so the caller gets false and an empty
				// result.
				finalOperatorResult = chosenFinal;
				return result == DialogResult.OK;
			}
		}

		/// <summary>
		/// Shows one editable row per ECU value from the prompt and collects the values the
		/// operator wants to send. It returns true only when the dialog closes with OK and at least
		/// one row has a non-blank new value. fieldName then lists the field names joined by ", ",
		/// and valueText lists name=value pairs joined by "; ".
		/// </summary>
		private bool ShowEcuPageEditValueDialog(string title, ProcedurePromptDef prompt, out string fieldName, out string valueText)
		{
			fieldName = string.Empty;
			valueText = string.Empty;
			List<string> ecuValues = AllEcuPageValuesFromPrompt(prompt);
			using (Form dlg = new Form())
			using (Label header = new Label())
			using (Label body = new Label())
			using (DataGridView editGrid = MakeGrid(new string[] { "ECU value / field", "Current ECU value", "New value to send" }))
			using (Button sendButton = new Button())
			using (Button cancel = new Button())
			{
				int formWidth = 880;
				int formHeight = 560;
				PrepareGuidedProcedureDialog(dlg, title, header, body, sendButton, cancel, formWidth, formHeight);
				header.Text = title;
				body.Text = "CHANGE / edit selected ECU setting" + Environment.NewLine +
					"Edit one or more ECU values below. Current values are filled from live ECU data when available. Press Send Edit / Continue, then use SAVE to write the changes to the ECU.";
				body.Height = 56;
				editGrid.Dock = DockStyle.None;
				editGrid.Left = 26;
				editGrid.Top = body.Bottom + 14;
				editGrid.Width = formWidth - 52;
				// The grid fills the width minus 26 px margins on both sides. Its height is
				// whatever remains above the 84 px button strip.
				editGrid.Height = formHeight - editGrid.Top - 84;
				editGrid.AllowUserToAddRows = false;
				editGrid.AllowUserToDeleteRows = false;
				editGrid.AllowUserToResizeColumns = true;
				editGrid.MultiSelect = false;
				editGrid.RowHeadersVisible = false;
				editGrid.ReadOnly = false;
				// Only the third column accepts typing. The field name and current value columns
				// are display-only.
				editGrid.Columns[0].ReadOnly = true;
				editGrid.Columns[1].ReadOnly = true;
				editGrid.Columns[2].ReadOnly = false;
				editGrid.Columns[0].Width = 270;
				editGrid.Columns[1].Width = 250;
				editGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
				editGrid.Font = GuidedBodyFont();
				editGrid.TabStop = true;
				editGrid.EditMode = DataGridViewEditMode.EditOnEnter;

				foreach (string value in ecuValues)
				{
					string current = LookupCurrentEcuValueForDisplayField(value);
					// The new-value cell is pre-filled with the current value. Any row with a
					// known current value therefore counts as a change and is included in the
					// output unless the operator clears it.
					int row = editGrid.Rows.Add(value, string.IsNullOrWhiteSpace(current) ? "" : current, string.IsNullOrWhiteSpace(current) ? "" : current);
					if (row >= 0 && row < editGrid.Rows.Count)
					{
						// The row keeps the original value string in Tag. The output loop below
						// reads the name from the cell instead.
						editGrid.Rows[row].Tag = value;
					}
				}

				// Send is enabled only while at least one row's new value is non-blank after
				// CleanText and Trim. The loop stops at the first such row.
				Action refreshSendEnabled = delegate
				{
					bool anyChange = false;
					foreach (DataGridViewRow r in editGrid.Rows)
					{
						if (r == null || r.IsNewRow) continue;
						string newValue = CleanText(Convert.ToString(r.Cells[2].Value)).Trim();
						if (!string.IsNullOrWhiteSpace(newValue))
						{
							anyChange = true;
							break;
						}
					}
					sendButton.Enabled = anyChange;
				};
				editGrid.CellValueChanged += delegate
				{
					refreshSendEnabled();
				};
				// Committing the dirty cell right away makes CellValueChanged fire during editing,
				// so Send's enabled state follows the edit without the operator leaving the cell.
				editGrid.CurrentCellDirtyStateChanged += delegate
				{
					if (editGrid.IsCurrentCellDirty)
					{
						editGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
					}
				};
				sendButton.Text = "Send Edit / Continue";
				sendButton.Width = 170;
				sendButton.Left = formWidth - 370;
				sendButton.Top = formHeight - 52;
				// This early value is overridden by the refreshSendEnabled call before the dialog
				// is shown.
				sendButton.Enabled = editGrid.Rows.Count > 0;
				sendButton.Click += delegate
				{
					// EndEdit pushes text still being typed into its cell, so the output loop
					// after ShowDialog reads the final value.
					editGrid.EndEdit();
					dlg.DialogResult = DialogResult.OK;
					dlg.Close();
				};
				sendButton.DialogResult = DialogResult.None;
				cancel.Left = formWidth - 184;
				cancel.Width = 172;
				dlg.Controls.Add(header);
				dlg.Controls.Add(body);
				dlg.Controls.Add(editGrid);
				dlg.Controls.Add(sendButton);
				dlg.Controls.Add(cancel);
				dlg.AcceptButton = sendButton;
				dlg.CancelButton = cancel;
				refreshSendEnabled();
				if (dlg.ShowDialog() != DialogResult.OK)
				{
					return false;
				}
				// For example, rows Mode with new value A and Limit with new value 5 give
				// fieldName "Mode, Limit" and valueText "Mode=A; Limit=5". A row with a blank name
				// or a blank new value is skipped.
				List<string> outputs = new List<string>();
				List<string> names = new List<string>();
				foreach (DataGridViewRow r in editGrid.Rows)
				{
					if (r == null || r.IsNewRow) continue;
					string name = CleanText(Convert.ToString(r.Cells[0].Value)).Trim();
					string newValue = CleanText(Convert.ToString(r.Cells[2].Value)).Trim();
					if (!string.IsNullOrWhiteSpace(name) && !string.IsNullOrWhiteSpace(newValue))
					{
						names.Add(name);
						outputs.Add(name + "=" + newValue);
					}
				}
				// If every new value was cleared, the method returns false even though the
				// operator pressed Send.
				if (outputs.Count == 0)
				{
					return false;
				}
				fieldName = string.Join(", ", names.ToArray());
				valueText = string.Join("; ", outputs.ToArray());
				return true;
			}
		}

		/// <summary>
		/// Asks for a free-text answer. Continue is enabled only while the box holds non-whitespace
		/// text. On OK, the result is the text after CleanText and Trim, and any other result
		/// returns false with an empty answer.
		/// </summary>
		private bool ShowAnswerContinueCancelDialog(string title, string message, string hintText, out string answerText)
		{
			answerText = string.Empty;
			using (Form dlg = new Form())
			using (Label header = new Label())
			using (Label body = new Label())
			using (Label hint = new Label())
			using (TextBox answerBox = new TextBox())
			using (Button continueButton = new Button())
			using (Button cancel = new Button())
			{
				PrepareGuidedProcedureDialog(dlg, title, header, body, continueButton, cancel, 720, 470);
				body.Text = message;
				body.Height = 250;
				// A blank hint falls back to the localized sample-answer label.
				hint.Text = string.IsNullOrWhiteSpace(hintText) ? TextProcedureAnswerSampleLabel() : hintText;
				hint.Left = 26;
				hint.Top = body.Bottom + 14;
				hint.Width = 668;
				hint.Height = 24;
				hint.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
				answerBox.Left = 26;
				answerBox.Top = hint.Bottom + 7;
				answerBox.Width = 668;
				answerBox.Font = GuidedBodyFont();
				continueButton.Enabled = false;
				answerBox.TextChanged += delegate
				{
					continueButton.Enabled = !string.IsNullOrWhiteSpace(answerBox.Text);
				};
				dlg.Controls.Add(header);
				dlg.Controls.Add(body);
				dlg.Controls.Add(hint);
				dlg.Controls.Add(answerBox);
				dlg.Controls.Add(continueButton);
				dlg.Controls.Add(cancel);
				DialogResult result = dlg.ShowDialog();
				if (result != DialogResult.OK)
				{
					return false;
				}
				answerText = CleanText(answerBox.Text).Trim();
				return true;
			}
		}

		private string TextProgrammingCodingTitle()
		{
			string lang = SelectedUiLanguage();
			if (lang == "Dansk") return "Programmering/Kodning";
			if (lang == "Italiano") return "Programmazione/Codifica";
			if (lang == "Français") return "Programmation/Codage";
			if (lang == "Español") return "Programación/Codificación";
			if (lang == "Deutsch") return "Programmierung/Codierung";
			if (IsJapaneseLanguageName(lang)) return "プログラミング/コーディング";
			return "Programming/Coding";
		}

		private string TextProgrammingCodingFunctionTitle()
		{
			string lang = SelectedUiLanguage();
			if (lang == "Dansk") return "Programmerings-/kodningsprocedure";
			if (lang == "Italiano") return "Procedura di programmazione/codifica";
			if (lang == "Français") return "Procédure de programmation/codage";
			if (lang == "Español") return "Procedimiento de programación/codificación";
			if (lang == "Deutsch") return "Programmierungs-/Codierungsprozedur";
			if (IsJapaneseLanguageName(lang)) return "プログラミング/コーディング手順";
			return "Programming/Coding procedure";
		}

		/// <summary>
		/// ProgrammingCodingProcedure wins over Cycle. A null plan, or a plan with neither flag
		/// set, gets the actuator title.
		/// </summary>
		private string TextFunctionTypeTitle(SafeFunctionPlan plan)
		{
			if (plan != null && plan.ProgrammingCodingProcedure)
			{
				return TextProgrammingCodingTitle();
			}
			if (plan == null || !plan.Cycle)
			{
				return TextActuatorsTitle();
			}
			return TextCyclesTitle();
		}

		private string TextFunctionActionTitle(SafeFunctionPlan plan)
		{
			if (plan != null && plan.ProgrammingCodingProcedure)
			{
				return TextProgrammingCodingFunctionTitle();
			}
			if (plan == null || !plan.Cycle)
			{
				return TextActuatorFunctionTitle();
			}
			return TextCycleFunctionTitle();
		}

		/// <summary>
		/// Programming/coding plans get their own guided title. Every other plan goes to the bool
		/// overload, where a null plan counts as not a cycle.
		/// </summary>
		private string TextProcedurePromptTitle(SafeFunctionPlan plan)
		{
			if (plan != null && plan.ProgrammingCodingProcedure)
			{
				string lang = SelectedUiLanguage();
				if (lang == "Dansk") return "Guidet procedure - Programmering/Kodning";
				if (lang == "Italiano") return "Procedura guidata - Programmazione/Codifica";
				if (lang == "Français") return "Procédure guidée - Programmation/Codage";
				if (lang == "Español") return "Procedimiento guiado - Programación/Codificación";
				if (lang == "Deutsch") return "Geführte Prozedur - Programmierung/Codierung";
				if (IsJapaneseLanguageName(lang)) return "ガイド手順 - プログラミング/コーディング";
				return "Guided Procedure - Programming/Coding";
			}
			return TextProcedurePromptTitle(plan != null && plan.Cycle);
		}

		/// <summary>
		/// Maps free text to a localized procedure family by keyword. The first matching group
		/// wins, so "self-learning after replacement" yields the replacement family, not
		/// self-learning. Text with no keyword falls back to the general programming/coding title.
		/// </summary>
		private string TextProgrammingCodingProcedureFamily(string text)
		{
			string n = Normalize(CleanText(text).Trim());
			string lang = SelectedUiLanguage();
			// The keywords are lower-case literals compared against the Normalize output. Some are
			// stems, such as "estadistic" and "cancell", so that related word forms also match.
			if (n.Contains("statistical") || n.Contains("statistiques") || n.Contains("statistici") || n.Contains("estadistic") || n.Contains("statistische"))
			{
				if (lang == "Dansk") return "Statistisk dataoverførsel";
				if (lang == "Italiano") return "Trasferimento dati statistici";
				if (lang == "Français") return "Transfert de données statistiques";
				if (lang == "Español") return "Transferencia de datos estadísticos";
				if (lang == "Deutsch") return "Statistische Datenübertragung";
				return "Statistical data transfer";
			}
			if (n.Contains("instrument panel") || n.Contains("replacement") || n.Contains("replace") || n.Contains("remplacement") || n.Contains("sostituzione") || n.Contains("austausch"))
			{
				if (lang == "Dansk") return "ECU/instrument udskiftning";
				if (lang == "Italiano") return "Sostituzione ECU/quadro";
				if (lang == "Français") return "Remplacement ECU/combiné";
				if (lang == "Español") return "Sustitución ECU/cuadro";
				if (lang == "Deutsch") return "ECU/Kombi-Austausch";
				return "ECU/instrument replacement";
			}
			if (n.Contains("self") || n.Contains("learning") || n.Contains("apprendimento") || n.Contains("apprentissage") || n.Contains("selbstlernen"))
			{
				if (lang == "Dansk") return "Selvlæring";
				if (lang == "Italiano") return "Autoapprendimento";
				if (lang == "Français") return "Auto-apprentissage";
				if (lang == "Español") return "Autoaprendizaje";
				if (lang == "Deutsch") return "Selbstlernen";
				return "Self-learning";
			}
			if (n.Contains("calibration") || n.Contains("calibrazione") || n.Contains("calibrage") || n.Contains("kalibrierung"))
			{
				if (lang == "Dansk") return "Kalibrering";
				if (lang == "Italiano") return "Calibrazione";
				if (lang == "Français") return "Calibration";
				if (lang == "Español") return "Calibración";
				if (lang == "Deutsch") return "Kalibrierung";
				return "Calibration";
			}
			// This group is tested before "initial", so text such as "reset initialization" is
			// classed as adaptation/reset/deletion.
			if (n.Contains("adapt") || n.Contains("reset") || n.Contains("delete") || n.Contains("deletion") || n.Contains("erase") || n.Contains("cancell") || n.Contains("effacement") || n.Contains("losch") || n.Contains("lösch"))
			{
				if (lang == "Dansk") return "Tilpasning/nulstilling/sletning";
				if (lang == "Italiano") return "Adattamento/reset/cancellazione";
				if (lang == "Français") return "Adaptation/réinitialisation/effacement";
				if (lang == "Español") return "Adaptación/reinicio/borrado";
				if (lang == "Deutsch") return "Anpassung/Reset/Löschung";
				return "Adaptation/reset/deletion";
			}
			if (n.Contains("initial"))
			{
				if (lang == "Dansk") return "Initialisering";
				if (lang == "Italiano") return "Inizializzazione";
				if (lang == "Français") return "Initialisation";
				if (lang == "Español") return "Inicialización";
				if (lang == "Deutsch") return "Initialisierung";
				return "Initialization";
			}
			if (n.Contains("configuration") || n.Contains("configurazione") || n.Contains("configuracion") || n.Contains("configuración") || n.Contains("konfiguration"))
			{
				if (lang == "Dansk") return "Konfiguration";
				if (lang == "Italiano") return "Configurazione";
				if (lang == "Français") return "Configuration";
				if (lang == "Español") return "Configuración";
				if (lang == "Deutsch") return "Konfiguration";
				if (IsJapaneseLanguageName(lang)) return "設定";
				return "Configuration";
			}
			return TextProgrammingCodingTitle();
		}

		/// <summary>
		/// Picks the actuator or cycle variant inside each language branch. A language not listed
		/// here falls through to the English pair.
		/// </summary>
		private string TextProcedurePromptTitle(bool cycle)
		{
			string lang = SelectedUiLanguage();
			if (lang == "Dansk")
			{
				if (!cycle) return "Guidet procedure - aktuator";
				return "Guidet procedure - cyklus";
			}
			if (lang == "Italiano")
			{
				if (!cycle) return "Procedura guidata - attuatore";
				return "Procedura guidata - ciclo";
			}
			if (lang == "Français")
			{
				if (!cycle) return "Procédure guidée - actionneur";
				return "Procédure guidée - cycle";
			}
			if (lang == "Español")
			{
				if (!cycle) return "Procedimiento guiado - actuador";
				return "Procedimiento guiado - ciclo";
			}
			if (lang == "Deutsch")
			{
				if (!cycle) return "Geführte Prozedur - Aktor";
				return "Geführte Prozedur - Zyklus";
			}
			if (!cycle) return "Guided Procedure - Actuator";
			return "Guided Procedure - Cycle";
		}

		private string TextProcedurePromptIntro(bool cycle)
		{
			return TextGuidedProcedureIntro(cycle);
		}

		private string TextGuidedProcedureIntro(bool cycle)
		{
			string lang = SelectedUiLanguage();
			if (lang == "Dansk") return "Følg trinnet og vælg Fortsæt når det er udført.";
			if (lang == "Italiano") return "Eseguire il passaggio e scegliere Continua quando è completato.";
			if (lang == "Français") return "Effectuez l'étape puis choisissez Continuer.";
			if (lang == "Español") return "Realice el paso y pulse Continuar cuando haya terminado.";
			if (lang == "Deutsch") return "Schritt ausführen und danach Fortfahren wählen.";
			if (IsJapaneseLanguageName(lang)) return "手順を実行し、完了したら「続行」を選択してください。";
			return "Perform the step and choose Continue when it is complete.";
		}

		/// <summary>
		/// The kind is lower-cased with the invariant culture, so "Configuration" and
		/// "configuration" both match. A null kind becomes empty and, like any unknown kind, gets
		/// the Instruction label.
		/// </summary>
		private string TextProcedureKindLabel(string kind)
		{
			string lang = SelectedUiLanguage();
			string k = (kind ?? string.Empty).ToLowerInvariant();
			if (k == "configuration")
			{
				if (lang == "Dansk") return "Konfiguration";
				if (lang == "Italiano") return "Configurazione";
				if (lang == "Français") return "Configuration";
				if (lang == "Español") return "Configuración";
				if (lang == "Deutsch") return "Konfiguration";
				return "Configuration";
			}
			if (k == "answer")
			{
				if (lang == "Dansk") return "Svar / valg";
				if (lang == "Italiano") return "Risposta / scelta";
				if (lang == "Français") return "Réponse / choix";
				if (lang == "Español") return "Respuesta / elección";
				if (lang == "Deutsch") return "Antwort / Auswahl";
				return "Answer / choice";
			}
			// Both "status" and "choice" map to the status/result label, while "answer" alone maps
			// to answer/choice.
			if (k == "status" || k == "choice")
			{
				if (lang == "Dansk") return "Status / resultat";
				if (lang == "Italiano") return "Stato / risultato";
				if (lang == "Français") return "État / résultat";
				if (lang == "Español") return "Estado / resultado";
				if (lang == "Deutsch") return "Status / Ergebnis";
				return "Status / result";
			}
			if (lang == "Dansk") return "Instruktion";
			if (lang == "Italiano") return "Istruzione";
			if (lang == "Français") return "Instruction";
			if (lang == "Español") return "Instrucción";
			if (lang == "Deutsch") return "Anweisung";
			if (IsJapaneseLanguageName(lang)) return "指示";
			return "Instruction";
		}

		private string TextProcedureConfigurationIntro()
		{
			string lang = SelectedUiLanguage();
			if (lang == "Dansk") return "Konfiguration kræver et valg eller en værdi.";
			if (lang == "Italiano") return "La configurazione richiede una scelta o un valore.";
			if (lang == "Français") return "La configuration demande un choix ou une valeur.";
			if (lang == "Español") return "La configuración requiere una elección o un valor.";
			if (lang == "Deutsch") return "Die Konfiguration erfordert eine Auswahl oder einen Wert.";
			if (IsJapaneseLanguageName(lang)) return "設定には選択または値が必要です。";
			return "Configuration requires a choice or value.";
		}

		private string TextProcedureAnswerIntro()
		{
			string lang = SelectedUiLanguage();
			if (lang == "Dansk") return "Proceduren kræver brugerens svar eller valg.";
			if (lang == "Italiano") return "La procedura richiede una risposta o una scelta dell'utente.";
			if (lang == "Français") return "La procédure demande une réponse ou un choix utilisateur.";
			if (lang == "Español") return "El procedimiento requiere una respuesta o elección del usuario.";
			if (lang == "Deutsch") return "Die Prozedur erfordert eine Benutzerantwort oder Auswahl.";
			if (IsJapaneseLanguageName(lang)) return "手順にはユーザーの回答または選択が必要です。";
			return "Procedure requires a user answer or choice.";
		}

		private string TextProcedureStatusIntro()
		{
			string lang = SelectedUiLanguage();
			if (lang == "Dansk") return "Status/resultat for proceduren.";
			if (lang == "Italiano") return "Stato/risultato della procedura.";
			if (lang == "Français") return "État/résultat de la procédure.";
			if (lang == "Español") return "Estado/resultado del procedimiento.";
			if (lang == "Deutsch") return "Status/Ergebnis der Prozedur.";
			if (IsJapaneseLanguageName(lang)) return "手順の状態/結果。";
			return "Procedure status/result.";
		}
	}
}
