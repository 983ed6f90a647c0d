/*
 * Builds the ECU selection and connect panels of the main window, switches every visible caption
 * to the selected interface language, and decides which parameter rows offer a View or Graph
 * action and which language copy of each parameter is listed. The layout builders assign controls
 * to fields that the language pass relabels later, and ApplyLanguage null-checks each field, so
 * any control not yet built is skipped. ApplyLanguage reads the language once, sets panel and
 * button texts, hands grid headers to ApplyGridLanguage, and swaps fonts for Japanese last.
 * Parameter lists are filtered through ParametersForSelectedLanguage, which groups the
 * per-language copies of one parameter and keeps one copy per group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Lays out a single-column table with three fixed 28-pixel rows: the VIN panel in row 0,
        /// the ECU list in row 1 and the ISO route list in row 2. Both combos get their change
        /// handlers here, so no other code has to wire them.
        /// </summary>
        private void BuildEcuPanel()
        {
            TableLayoutPanel ecuRoot = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(12, 34, 12, 6), Margin = new Padding(0), ColumnCount = 1, RowCount = 3 };
            ecuRoot.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            ecuRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            ecuRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
            ecuRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));

            TableLayoutPanel vinPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = new Padding(0), Padding = new Padding(0) };
            // A fixed 36-pixel column holds the VIN caption, and the text box takes all of the
            // remaining width.
            vinPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 36));
            vinPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _vinLabel = new Label { Text = "VIN", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };
            // MaxLength 20 leaves a few characters beyond a standard 17-character VIN. Height and
            // MinimumSize share one value, so the box keeps a single fixed row height.
            _vinTextBox = new TextBox { Dock = DockStyle.Fill, MaxLength = 20, Margin = new Padding(0), Height = 24, MinimumSize = new Size(0, 24) };
            // TextChanged fires for typed text and for text set from code, so both paths go
            // through OnVinTextBoxTextChanged.
            _vinTextBox.TextChanged += (_, __) => OnVinTextBoxTextChanged();
            vinPanel.Controls.Add(_vinLabel, 0, 0);
            vinPanel.Controls.Add(_vinTextBox, 1, 0);
            ecuRoot.Controls.Add(vinPanel, 0, 0);

            // The combo is pinned to one height because Height, MinimumSize and MaximumSize use
            // the same value. IntegralHeight false lets the drop-down list size freely instead of
            // snapping to whole items.
            _ecuCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = true, Margin = new Padding(0), Height = 24, IntegralHeight = false };
            _ecuCombo.MinimumSize = new Size(0, 24);
            _ecuCombo.MaximumSize = new Size(10000, 24);
            // Format replaces each item's shown text with DisplayEcuComboName while SelectedItem
            // stays the catalogue item. An item that is not an EcuCatalogItem reaches that method
            // as null.
            _ecuCombo.Format += (sender, e) => { e.Value = DisplayEcuComboName(e.ListItem as EcuCatalogItem); };
            // The route label and combo start hidden, and nothing in this method makes them
            // visible.
            _isoRouteLabel = new Label { Text = string.Empty, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft, ForeColor = System.Drawing.Color.DimGray, Visible = false };
            _isoRouteCombo = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FormattingEnabled = false, Visible = false };
            _isoRouteCombo.SelectedIndexChanged += (_, __) =>
            {
                // While _updatingIsoRouteSelector is set, the change is ignored. Index changes
                // made under that flag therefore neither redraw the ECU info nor write a log line.
                if (_updatingIsoRouteSelector) return;
                // A vehicle and a catalogue ECU must both be current. Until then, a route change
                // only moves the combo selection.
                if (_currentVehicle != null && _currentCatalogEcu != null)
                {
                    // Redraws the info view for the same vehicle and ECU so it reflects the newly
                    // chosen ISO address, then logs that choice.
                    ShowEcuInfo(_currentVehicle, _currentCatalogEcu);
                    AppendLog("Selected ISO address: " + GetSelectedIsoRouteDisplay());
                }
            };
            ecuRoot.Controls.Add(_ecuCombo, 0, 1);
            ecuRoot.Controls.Add(_isoRouteCombo, 0, 2);
            _ecuPanel.Controls.Add(ecuRoot);

            // A new ECU choice first clears the flag for simulated faults loaded into main
            // diagnostics, then selects the ECU. Settings are saved only while _loadingSelections
            // is false.
            _ecuCombo.SelectedIndexChanged += (_, __) => { _simulationFaultsLoadedIntoMainDiagnostics = false; SelectCurrentEcu(); if (!_loadingSelections) SaveSettings(); };
        }

        /// <summary>
        /// Fills the connection panel with one Connect ECU button that fills the panel.
        /// UpdateConnectButtonUi is called only after the button field is assigned, so the button's
        /// first state comes from the same method ApplyLanguage uses.
        /// </summary>
        private void BuildConnectionPanel()
        {
            // Only the ECU connection action remains in its own panel.
            // Keep the connect area high enough for comfortable two-line text
            // in normal and enlarged Windows/UI scaling.
            Panel ecuConnectPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 24, 16, 18) };
            _connectEcuButton = MakeActionButton("Connect ECU", 0);
            _connectEcuButton.Dock = DockStyle.Fill;
            // A 68-pixel minimum height leaves room for a two-line caption, and the large maximum
            // lets Dock.Fill stretch the button with the panel.
            _connectEcuButton.MinimumSize = new Size(0, 68);
            _connectEcuButton.MaximumSize = new Size(4096, 4096);
            ecuConnectPanel.Controls.Add(_connectEcuButton);
            _connectionPanel.Controls.Add(ecuConnectPanel);

            _connectEcuButton.Click += (_, __) => ConnectSelectedEcuWithProgress();

            UpdateConnectButtonUi();
        }

        /// <summary>
        /// Reads the language once and sets each caption through a nested conditional chain.
        /// Japanese is tested first, then Danish, Italian, French, Spanish and German, and any
        /// other name falls back to English. Panel and button texts come first; grid headers, fault
        /// catalogue rows and the font pass come last, so the Japanese font reaches every control
        /// relabelled above.
        /// </summary>
        private void ApplyLanguage()
        {
            string lang = SelectedUiLanguage();
            bool danish = lang == "Dansk";
            bool italian = lang == "Italiano";
            bool french = lang == "Français";
            bool spanish = lang == "Español";
            bool german = lang == "Deutsch";
            bool japanese = IsJapaneseLanguageName(lang);

            UpdateWindowTitleWithVin();
            // The interface panel caption is the same in every language.
            if (_j2534Panel != null) _j2534Panel.Text = "Interface";
            if (_modelPanel != null) _modelPanel.Text = japanese ? "ブランド / モデル" : (danish ? "Brand / Model" : (italian ? "Brand / Modello" : (french ? "Marque / Modèle" : (spanish ? "Marca / Modelo" : (german ? "Marke / Modell" : "Brand / Model")))));
            if (_ecuPanel != null) _ecuPanel.Text = japanese ? "コントロールユニット (ECU)" : (danish ? "Styreenhed (ECU)" : (italian ? "Centralina (ECU)" : (french ? "Calculateur (ECU)" : (spanish ? "Unidad ECU" : (german ? "Steuergerät (ECU)" : "Control Unit (ECU)")))));
            if (_vinLabel != null) _vinLabel.Text = japanese ? "VIN" : (danish ? "Stelnr." : (italian ? "Telaio" : (french ? "VIN" : (spanish ? "Bastidor" : (german ? "FIN" : "VIN")))));
            if (_connectionPanel != null) _connectionPanel.Text = japanese ? "接続" : (danish ? "Forbindelse" : (italian ? "Connessione" : (french ? "Connexion" : (spanish ? "Conexión" : (german ? "Verbindung" : "Connection")))));
            if (_sessionPanel != null) _sessionPanel.Text = japanese ? "メイン診断" : (danish ? "Hoveddiagnose" : (italian ? "Diagnosi" : (french ? "Diagnostic" : (spanish ? "Diagnóstico" : (german ? "Diagnose" : "Main Diagnostics")))));

            if (_checkVciButton != null) _checkVciButton.Text = japanese ? "▣  VCI確認" : (danish ? "▣  Tjek VCI" : (italian ? "▣  Controlla VCI" : (french ? "▣  Vérifier VCI" : spanish ? "▣  Verificar VCI" : german ? "▣  VCI prüfen" : "▣  Check VCI")));
            // The connect button caption is set by UpdateConnectButtonUi rather than inline here.
            UpdateConnectButtonUi();

            // The live button is relabelled only while the live timer is stopped, so a running
            // live session's button text is not replaced by the start caption.
            if (_liveButton != null && !_liveTimer.Enabled) _liveButton.Text = japanese ? "▷  ライブデータ開始" : (danish ? "▷  Start livedata" : (italian ? "▷  Avvia dati live" : (french ? "▷  Démarrer données" : spanish ? "▷  Iniciar datos" : german ? "▷  Live-Daten starten" : "▷  Start Live Data")));
            if (_readParamsButton != null) _readParamsButton.Text = japanese ? "パラメータ読取" : (danish ? "Læs parametre" : (italian ? "Leggi parametri" : (french ? "Lire paramètres" : spanish ? "Leer parámetros" : german ? "Parameter lesen" : "Read Parameters")));
            if (_readFaultsButton != null) _readFaultsButton.Text = japanese ? "故障読取" : (danish ? "Læs fejl" : (italian ? "Leggi errori" : (french ? "Lire défauts" : spanish ? "Leer errores" : german ? "Fehler lesen" : "Read Faults")));
            if (_clearFaultsButton != null) _clearFaultsButton.Text = japanese ? "結果クリア" : (danish ? "Ryd resultater" : (italian ? "Cancella risultati" : (french ? "Effacer résultats" : spanish ? "Borrar resultados" : german ? "Ergebnisse löschen" : "Clear Results")));
            if (_printButton != null) _printButton.Text = japanese ? "印刷" : (danish ? "Print" : (italian ? "Stampa" : (french ? "Imprimer" : spanish ? "Imprimir" : german ? "Drucken" : "Print")));
            if (_saveReportButton != null) _saveReportButton.Text = japanese ? "レポート保存" : (danish ? "Gem rapport" : (italian ? "Salva rapporto" : (french ? "Enregistrer rapport" : spanish ? "Guardar informe" : german ? "Bericht speichern" : "Save Report")));
            if (_openHelpButton != null) _openHelpButton.Text = TextFaultFindingTitle();
            if (_simulationFaultsButton != null) _simulationFaultsButton.Text = japanese ? "故障" : (danish ? "Fejl" : (italian ? "Errori" : (french ? "Défauts" : spanish ? "Fallas" : german ? "Fehler" : "Faults")));
            // The faults button's visibility is checked again right after its text changes.
            UpdateSimulationFaultsButtonVisibility();
            if (_saveRawLogButton != null) _saveRawLogButton.Text = TextSaveReportWindowTitle();
            if (_clearLogButton != null) _clearLogButton.Text = TextClearLogTitle();
            if (_liveRecordSwitch != null) _liveRecordSwitch.Text = TextLiveRecordTitle();
            if (_developerModeSwitch != null) _developerModeSwitch.Text = TextDeveloperModeTitle();
            if (_saveLiveRecordingButton != null) _saveLiveRecordingButton.Text = TextSaveLiveRecordingTitle();
            if (_playLiveRecordingButton != null) _playLiveRecordingButton.Text = TextPlaybackTitle();
            if (_actuatorsGroupBox != null) _actuatorsGroupBox.Text = TextActuatorsTitle();
            if (_cyclesGroupBox != null) _cyclesGroupBox.Text = TextCyclesTitle();
            if (_ecuProceduresGroupBox != null) _ecuProceduresGroupBox.Text = TextEcuProceduresTitle();
            if (_procedureGuideGroupBox != null) _procedureGuideGroupBox.Text = TextProcedureGuideTitle();
            // Makes the model and ECU combos format their shown names again, picking up the new
            // language through handlers such as DisplayEcuComboName.
            RefreshModelComboDisplay();
            RefreshEcuComboDisplay();
            if (_viewFaultsButton != null) _viewFaultsButton.Text = japanese ? "故障結果" : (danish ? "Fejlresultater" : (italian ? "Errori" : (french ? "Défauts" : spanish ? "Errores" : german ? "Fehler" : "Fault Results")));
            if (_viewParamsButton != null) _viewParamsButton.Text = japanese ? "パラメータ" : (danish ? "Parametre" : (italian ? "Parametri" : (french ? "Paramètres" : spanish ? "Parámetros" : german ? "Parameter" : "Parameters")));
            UpdateLicenseLockedUi();
            // Tab captions are set by position. Page 0 is always "Log", page 1 is ECU info, and
            // page 2 is set only when a third page exists.
            if (_tabs != null && _tabs.TabPages.Count >= 2)
            {
                _tabs.TabPages[0].Text = "Log";
                _tabs.TabPages[1].Text = japanese ? "ECU情報" : (danish ? "ECU-info" : (italian ? "Info ECU" : (french ? "Infos ECU" : spanish ? "Info ECU" : german ? "ECU-Info" : "ECU Info")));
                if (_tabs.TabPages.Count >= 3) _tabs.TabPages[2].Text = japanese ? "ネイティブプロバイダー" : (danish ? "Native Provider" : (italian ? "Provider nativo" : (french ? "Fournisseur natif" : spanish ? "Proveedor nativo" : german ? "Nativer Provider" : "Native Provider")));
            }
            // Grid headers use the language string read at the start, so panels and grids switch
            // together.
            ApplyGridLanguage(lang);
            RefreshFaultCatalogueRowsLanguage();
            UpdateLicenseLockedUi();
            ApplyJapaneseReviewFontIfNeeded();
        }

        /// <summary>
        /// For a Japanese UI, tries each candidate family in order and applies the first one that
        /// is installed to the whole control tree. Creating a font for a family that is not
        /// installed yields a substitute family, so a candidate counts as present only when the
        /// created font reports the same family name, compared without case. If no candidate
        /// matches, fonts are left as they are. Any exception is swallowed, so a font problem never
        /// stops the language change.
        /// </summary>
        private void ApplyJapaneseReviewFontIfNeeded()
        {
            try
            {
                if (!IsJapaneseUiLanguage()) return;
                // Candidates are listed in order of preference; the first one present wins.
                string[] candidates = new string[] { "Yu Gothic UI", "Yu Gothic", "Meiryo UI", "Meiryo", "MS UI Gothic" };
                string chosen = string.Empty;
                foreach (string candidate in candidates)
                {
                    try
                    {
                        // The test font is disposed right after the name check.
                        using (Font test = new System.Drawing.Font(candidate, 9F))
                        {
                            if (string.Equals(test.FontFamily.Name, candidate, StringComparison.OrdinalIgnoreCase))
                            {
                                chosen = candidate;
                                break;
                            }
                        }
                    }
                    catch { }
                }
                if (string.IsNullOrWhiteSpace(chosen)) return;
                ApplyFontRecursive(this, chosen);
            }
            catch { }
        }

        /// <summary>
        /// Walks the control tree depth first and gives each control a new font in the given
        /// family, keeping its size and style. A control without a font gets 9-point regular. If
        /// setting one control's font fails, the error is ignored and the walk still continues into
        /// that control's children.
        /// </summary>
        private void ApplyFontRecursive(Control control, string family)
        {
            if (control == null || string.IsNullOrWhiteSpace(family)) return;
            try
            {
                float size = control.Font != null ? control.Font.Size : 9F;
                FontStyle style = control.Font != null ? control.Font.Style : FontStyle.Regular;
                control.Font = new System.Drawing.Font(family, size, style);
            }
            catch { }
            foreach (Control child in control.Controls) ApplyFontRecursive(child, family);
        }

        /// <summary>
        /// Each Text helper reads the current language on every call and returns its caption, with
        /// English as the fallback for unknown names. Japanese is matched through
        /// IsJapaneseLanguageName rather than one exact string.
        /// </summary>
        private string TextTypeColumnTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Type";
            if (lang == "Italiano") return "Tipo";
            if (lang == "Français") return "Type";
            if (lang == "Español") return "Tipo";
            if (lang == "Deutsch") return "Typ";
            if (IsJapaneseLanguageName(lang)) return "タイプ";
            return "Type";
        }

        private string TextCodeColumnTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Kode";
            if (lang == "Italiano") return "Codice";
            if (lang == "Français") return "Code";
            if (lang == "Español") return "Código";
            if (lang == "Deutsch") return "Code";
            if (IsJapaneseLanguageName(lang)) return "コード";
            return "Code";
        }

        private string TextDescriptionColumnTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Beskrivelse";
            if (lang == "Italiano") return "Descrizione";
            if (lang == "Français") return "Description";
            if (lang == "Español") return "Descripción";
            if (lang == "Deutsch") return "Beschreibung";
            if (IsJapaneseLanguageName(lang)) return "説明";
            return "Description";
        }

        /// <summary>
        /// Relabels grid headers by column position. Each grid is guarded by a minimum column
        /// count, so a grid with fewer columns is skipped whole rather than partly relabelled.
        /// </summary>
        private void ApplyGridLanguage(string lang)
        {
            bool danish = lang == "Dansk";
            bool italian = lang == "Italiano";
            bool french = lang == "Français";
            bool spanish = lang == "Español";
            bool german = lang == "Deutsch";
            bool japanese = IsJapaneseLanguageName(lang);
            string codeTitle = japanese ? "コード" : (danish ? "Kode" : (italian ? "Codice" : (french ? "Code" : (spanish ? "Código" : (german ? "Code" : "Code")))));
            string descriptionTitle = japanese ? "説明" : (danish ? "Beskrivelse" : (italian ? "Descrizione" : (french ? "Description" : (spanish ? "Descripción" : (german ? "Beschreibung" : "Description")))));
            string noFaultTitle = TextFaultFindingTitle();
            string fieldTitle = japanese ? "項目" : (danish ? "Felt" : (italian ? "Campo" : (french ? "Champ" : (spanish ? "Campo" : (german ? "Feld" : "Field")))));
            string valueTitle = japanese ? "値" : (danish ? "Værdi" : (italian ? "Valore" : (french ? "Valeur" : (spanish ? "Valor" : (german ? "Wert" : "Value")))));
            string nameTitle = japanese ? "名称" : (danish ? "Navn" : (italian ? "Nome" : (french ? "Nom" : (spanish ? "Nombre" : (german ? "Name" : "Name")))));
            string unitTitle = japanese ? "単位" : (danish ? "Enhed" : (italian ? "Unità" : (french ? "Unité" : (spanish ? "Unidad" : (german ? "Einheit" : "Unit")))));
            string addressTitle = japanese ? "アドレス" : (danish ? "Adresse" : (italian ? "Indirizzo" : (french ? "Adresse" : (spanish ? "Dirección" : (german ? "Adresse" : "Address")))));
            string commentTitle = japanese ? "コメント" : (danish ? "Kommentar" : (italian ? "Commento" : (french ? "Commentaire" : (spanish ? "Comentario" : (german ? "Kommentar" : "Comment")))));
            // Column 3 takes the fault-finding title. ConfigureFaultResultsGridColumns then runs
            // again, so the column setup follows the new headers.
            if (_faultResultsGrid != null && _faultResultsGrid.Columns.Count >= 4)
            {
                _faultResultsGrid.Columns[0].HeaderText = japanese ? "タイプ" : (danish ? "Type" : (italian ? "Tipo" : (french ? "Type" : (spanish ? "Tipo" : (german ? "Typ" : "Type")))));
                _faultResultsGrid.Columns[1].HeaderText = codeTitle;
                _faultResultsGrid.Columns[2].HeaderText = descriptionTitle;
                _faultResultsGrid.Columns[3].HeaderText = noFaultTitle;
                ConfigureFaultResultsGridColumns();
            }
            if (_infoGrid != null && _infoGrid.Columns.Count >= 2)
            {
                _infoGrid.Columns[0].HeaderText = fieldTitle;
                _infoGrid.Columns[1].HeaderText = valueTitle;
                // The info grid's row labels are translated as well as its headers.
                RelabelInfoRows();
            }
            // Parameter grid order is name, value, unit, min, max, address and view, plus an
            // optional eighth select column. This order must match the arrays built by
            // ParameterRowValues.
            if (_paramGrid != null && _paramGrid.Columns.Count >= 7)
            {
                _paramGrid.Columns[0].HeaderText = nameTitle;
                _paramGrid.Columns[1].HeaderText = valueTitle;
                _paramGrid.Columns[2].HeaderText = unitTitle;
                _paramGrid.Columns[3].HeaderText = danish ? "Min." : "Min.";
                _paramGrid.Columns[4].HeaderText = danish ? "Maks." : (italian ? "Max" : (french ? "Max" : (spanish ? "Máx." : (german ? "Max" : "Max"))));
                _paramGrid.Columns[5].HeaderText = addressTitle;
                _paramGrid.Columns[6].HeaderText = TextViewParameterButton();
                // The select header is set only when the grid has that eighth column.
                if (_paramGrid.Columns.Count >= 8) _paramGrid.Columns[7].HeaderText = japanese ? "選択" : (danish ? "Vælg" : (italian ? "Seleziona" : (french ? "Choisir" : (spanish ? "Seleccionar" : (german ? "Auswahl" : "Select")))));
            }
            // Caution and status titles are shared by the actuator and cycle grids.
            string cautionTitle = japanese ? "注意" : (danish ? "Forsigtighed" : (italian ? "Attenzione" : (french ? "Attention" : (spanish ? "Precaución" : (german ? "Vorsicht" : "Caution")))));
            string statusTitle = japanese ? "状態" : (danish ? "Status" : (italian ? "Stato" : (french ? "Statut" : (spanish ? "Estado" : (german ? "Status" : "Status")))));
            // The caution column is hidden and set to its minimum width again on every language change.
            if (_actuatorGrid != null && _actuatorGrid.Columns.Count >= 4) { _actuatorGrid.Columns[0].HeaderText = nameTitle; _actuatorGrid.Columns[1].HeaderText = cautionTitle; _actuatorGrid.Columns[1].Visible = false; _actuatorGrid.Columns[1].Width = _actuatorGrid.Columns[1].MinimumWidth; _actuatorGrid.Columns[2].HeaderText = statusTitle; _actuatorGrid.Columns[3].HeaderText = commentTitle; }
            if (_cycleGrid != null && _cycleGrid.Columns.Count >= 4) { _cycleGrid.Columns[0].HeaderText = nameTitle; _cycleGrid.Columns[1].HeaderText = cautionTitle; _cycleGrid.Columns[1].Visible = false; _cycleGrid.Columns[1].Width = _cycleGrid.Columns[1].MinimumWidth; _cycleGrid.Columns[2].HeaderText = statusTitle; _cycleGrid.Columns[3].HeaderText = japanese ? "結果 / 参照" : (danish ? "Resultat / Reference" : (italian ? "Esito / Riferimento" : (french ? "Résultat / Référence" : (spanish ? "Resultado / Referencia" : (german ? "Ergebnis / Referenz" : "Outcome / Reference"))))); }
            if (_programmingGrid != null && _programmingGrid.Columns.Count >= 4)
            {
                _programmingGrid.Columns[0].HeaderText = japanese ? "機能" : (danish ? "Funktion" : (italian ? "Funzione" : (french ? "Fonction" : (spanish ? "Función" : (german ? "Funktion" : "Function")))));
                // TextTypeColumnTitle reads the current selection itself rather than using the
                // lang argument.
                _programmingGrid.Columns[1].HeaderText = TextTypeColumnTitle();
                _programmingGrid.Columns[2].HeaderText = japanese ? "ライセンス" : (danish ? "Licens" : (italian ? "Licenza" : (french ? "Licence" : (spanish ? "Licencia" : (german ? "Lizenz" : "License")))));
                _programmingGrid.Columns[3].HeaderText = japanese ? "ガイド手順" : (danish ? "Guidet procedure" : (italian ? "Procedura guidata" : (french ? "Procédure guidée" : (spanish ? "Procedimiento guiado" : (german ? "Geführte Prozedur" : "Guided Procedure")))));
            }
            if (_procedureGrid != null && _procedureGrid.Columns.Count >= 2)
            {
                _procedureGrid.Columns[0].HeaderText = japanese ? "手順" : (danish ? "Procedure" : (italian ? "Procedura" : (french ? "Procédure" : (spanish ? "Procedimiento" : (german ? "Prozedur" : "Procedure")))));
                _procedureGrid.Columns[1].HeaderText = TextTypeColumnTitle();
            }
        }

        private string TextEcuProceduresTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "ECU-procedurer";
            if (lang == "Italiano") return "Procedure ECU";
            if (lang == "Français") return "Procédures ECU";
            if (lang == "Español") return "Procedimientos ECU";
            if (lang == "Deutsch") return "ECU-Prozeduren";
            if (IsJapaneseLanguageName(lang)) return "ECU手順";
            return "ECU Procedures";
        }

        private string TextProcedureGuideTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Procedureguide";
            if (lang == "Italiano") return "Guida procedura";
            if (lang == "Français") return "Guide procédure";
            if (lang == "Español") return "Guía de procedimiento";
            if (lang == "Deutsch") return "Prozedurführung";
            if (IsJapaneseLanguageName(lang)) return "手順ガイド";
            return "Procedure Guide";
        }

        private string TextLiveRecordTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Optag livedata";
            if (lang == "Italiano") return "Registra dati live";
            if (lang == "Français") return "Enregistrer live data";
            if (lang == "Español") return "Grabar datos live";
            if (lang == "Deutsch") return "Live-Daten aufzeichnen";
            if (IsJapaneseLanguageName(lang)) return "ライブデータ記録";
            return "Record Live Data";
        }

        private string TextDeveloperModeTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Udviklertilstand";
            if (lang == "Italiano") return "Modo sviluppatore";
            if (lang == "Français") return "Mode développeur";
            if (lang == "Español") return "Modo desarrollador";
            if (lang == "Deutsch") return "Entwicklermodus";
            if (IsJapaneseLanguageName(lang)) return "開発者モード";
            return "Developer mode";
        }

        private string TextSaveLiveRecordingTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Gem live";
            if (lang == "Italiano") return "Salva live";
            if (lang == "Français") return "Enregistrer live";
            if (lang == "Español") return "Guardar live";
            if (lang == "Deutsch") return "Live speichern";
            if (IsJapaneseLanguageName(lang)) return "ライブ保存";
            return "Save Live";
        }

        private string TextPlaybackTitle()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Afspilning";
            if (lang == "Italiano") return "Riproduzione";
            if (lang == "Français") return "Lecture";
            if (lang == "Español") return "Reproducción";
            if (lang == "Deutsch") return "Wiedergabe";
            if (IsJapaneseLanguageName(lang)) return "再生";
            return "Playback";
        }

        private string TextGraphButton()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Graf";
            if (lang == "Italiano") return "Grafico";
            if (lang == "Français") return "Graphique";
            if (lang == "Español") return "Gráfico";
            if (lang == "Deutsch") return "Graph";
            if (IsJapaneseLanguageName(lang)) return "グラフ";
            return "Graph";
        }

        private string TextViewParameterButton()
        {
            string lang = SelectedUiLanguage();
            if (lang == "Dansk") return "Vis";
            if (lang == "Italiano") return "Mostra";
            if (lang == "Français") return "Voir";
            if (lang == "Español") return "Ver";
            if (lang == "Deutsch") return "Ansehen";
            if (IsJapaneseLanguageName(lang)) return "表示";
            return "View";
        }

        /// <summary>
        /// Rows without a viewable definition get an empty string, so their button cell shows no
        /// caption.
        /// </summary>
        private string ViewButtonForParameter(string name, string unit)
        {
            return IsParameterDefinitionViewable(name, unit) ? TextViewParameterButton() : string.Empty;
        }

        /// <summary>
        /// Works the same way as the view cell: the graph caption when the parameter qualifies,
        /// otherwise an empty string.
        /// </summary>
        private string GraphButtonForParameter(string name, string unit, string value)
        {
            return IsGraphableParameter(name, unit, value) ? TextGraphButton() : string.Empty;
        }

        /// <summary>
        /// Builds one row in the eight-column order set in ApplyGridLanguage. Column 6 carries the
        /// view caption, and the last cell is the select flag.
        /// </summary>
        private object[] ParameterRowValues(string name, string value, string unit, string min, string max, string address, bool selected)
        {
            string viewText = ViewButtonForParameter(name, unit);
            return new object[] { name, value, unit, min, max, address, viewText, selected };
        }

        /// <summary>
        /// Group rows get no view caption and an unticked select cell, so they offer neither
        /// action.
        /// </summary>
        private object[] ParameterGroupRowValues(string name, string value, string unit, string min, string max, string address)
        {
            return new object[] { name, value, unit, min, max, address, string.Empty, false };
        }

        /// <summary>
        /// Repairs an existing row in place. A null select cell becomes false so the checkbox reads
        /// as unticked, and the view caption is recomputed from the cleaned name and unit. The
        /// new-row placeholder and rows with fewer than eight cells are left alone, and errors are
        /// ignored.
        /// </summary>
        private void ApplyParameterGraphCell(DataGridViewRow row)
        {
            try
            {
                if (row == null || row.IsNewRow || row.Cells.Count < 8) return;
                if (row.Cells[7].Value == null) row.Cells[7].Value = false;
                string name = CleanText(Convert.ToString(row.Cells[0].Value));
                string unit = CleanText(Convert.ToString(row.Cells[2].Value));
                row.Cells[6].Value = ViewButtonForParameter(name, unit);
                row.Cells[6].Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            }
            catch { }
        }

        /// <summary>
        /// Any name that is not blank after Normalize is viewable except the generic helper rows.
        /// The unit argument is not used.
        /// </summary>
        private bool IsParameterDefinitionViewable(string name, string unit)
        {
            string name2 = Normalize(name);
            if (string.IsNullOrWhiteSpace(name2)) return false;
            // Do not offer "View" for generic catalogue helper rows.
            // These are selection/diagnostic placeholders, not ECU-specific
            // parameter definitions with their own source context.
            if (name2 == "ecu" || name2.Contains("all obd2 ecu targets")) return false;
            return true;
        }

        /// <summary>
        /// Checks the current value first. A blank value, "--" or "-" means nothing has been read
        /// yet, so only the name and unit decide. Any other value must parse as an
        /// invariant-culture number, so a value such as "On" blocks the graph even for a measurable
        /// name.
        /// </summary>
        private bool IsGraphableParameter(string name, string unit, string value)
        {
            string value2 = CleanText(value);
            // Graph can be enabled before a value has been read. When the value
            // is missing, decide from name/unit only; never use Select as graph
            // eligibility because Select has a different meaning.
            if (string.IsNullOrWhiteSpace(value2) || value2 == "--" || value2 == "-") return IsGraphableParameterDefinition(name, unit);
            double numeric;
            if (!TryParseDoubleInvariant(value2, out numeric)) return false;
            return IsGraphableParameterDefinition(name, unit);
        }

        /// <summary>
        /// Classifies a parameter by its normalized name and unit. State-like units and names of
        /// lamps, switches, doors, keys and buttons are rejected first, so a name normalizing to
        /// "oil pressure warning light" fails even though it mentions pressure. After that, a
        /// measuring unit alone is enough. With unit "raw" the name must look like a measurement,
        /// and with any other unit a measuring name still qualifies.
        /// </summary>
        private bool IsGraphableParameterDefinition(string name, string unit)
        {
            string n = Normalize(name);
            string u = Normalize(unit);
            if (string.IsNullOrWhiteSpace(n) && string.IsNullOrWhiteSpace(u)) return false;
            if (u == "state" || u == "count" || u == "on off" || u == "yes no") return false;
            if (n.Contains("warning light") || n.Contains("push button") || n.Contains("button") ||
                n.Contains("switch") || n.Contains("door") || n.Contains("lid") ||
                n.Contains("key") || n.Contains("hand brake") || n.Contains("lamp") ||
                n.Contains("light"))
                return false;

            bool measureName = n.Contains("voltage") || n.Contains("battery") || n.Contains("temperature") ||
                               n.Contains("pressure") || n.Contains("speed") || n.Contains("rpm") ||
                               n.Contains("revol") || n.Contains("torque") || n.Contains("current") ||
                               n.Contains("motor") || n.Contains("pump") || n.Contains("potentiometer") ||
                               n.Contains("position") ||
                               (n.Contains("fuel") && n.Contains("level")) ||
                               (n.Contains("oil") && (n.Contains("pressure") || n.Contains("temperature"))) ||
                               (n.Contains("water") && n.Contains("temperature")) ||
                               (n.Contains("coolant") && n.Contains("temperature"));
            // Single-letter units such as "v", "a" and "c" are compared exactly, because Contains
            // would match them inside unrelated units. The degree and percent signs are checked
            // against the unnormalized unit text.
            bool measureUnit = u.Contains("rpm") || u == "v" || u.Contains("volt") || u.Contains("bar") ||
                               u.Contains("psi") || u == "a" || u.Contains("amp") || u.Contains("nm") ||
                               u.Contains("torque") || u == "c" || unit.Contains("°") || u.Contains("km") ||
                               u.Contains("mph") || u.Contains("percent") || unit.Contains("%");
            // A measuring unit wins before the "raw" rule, so a unit such as "bar" qualifies
            // whatever the name is.
            if (measureUnit) return true;
            if (u == "raw") return measureName;
            if (measureName) return true;
            return false;
        }

        private int SelectedParameterLanguageBlockIndex()
        {
            // The selected language controls which of the five parameter
            // language blocks is shown in Parameters.
            // Block order: FRA, ENG, ITA, ESP, TED.
            string code = SelectedLanguageCode();
            // Any other code, including none, falls back to block 1, the ENG block.
            if (code == "fra") return 0;
            if (code == "ing") return 1;
            if (code == "ita") return 2;
            if (code == "spa") return 3;
            if (code == "ted") return 4;
            return 1;
        }

        /// <summary>
        /// Builds a key shared by every language copy of one parameter: section, id, address and
        /// general joined with "|". If section and id are both blank, the key is only address and
        /// general, so address 12 with general "X" gives "12|X".
        /// </summary>
        private static string ParameterLanguageGroupKey(ParameterDef p)
        {
            if (p == null) return string.Empty;
            string section = CleanText(p.section);
            string id = CleanText(Convert.ToString(p.id));
            string address = CleanText(Convert.ToString(p.address));
            string general = CleanText(p.general);
            if (!string.IsNullOrWhiteSpace(section) || !string.IsNullOrWhiteSpace(id))
                return section + "|" + id + "|" + address + "|" + general;
            return address + "|" + general;
        }

        /// <summary>
        /// Groups by that key, ignoring case, and yields one definition per group in the order the
        /// groups first appear. Definitions without a name are dropped before grouping. Because
        /// this is an iterator, the language index is read when enumeration starts, not when the
        /// method is called.
        /// </summary>
        private IEnumerable<ParameterDef> ParametersForSelectedLanguage(IEnumerable<ParameterDef> parameters)
        {
            if (parameters == null) yield break;
            var all = parameters.Where(p => p != null && !string.IsNullOrWhiteSpace(p.name)).ToList();
            int wanted = SelectedParameterLanguageBlockIndex();
            foreach (var grp in all.GroupBy(ParameterLanguageGroupKey, StringComparer.OrdinalIgnoreCase))
            {
                var list = grp.ToList();
                if (list.Count == 0) continue;
                // A group of five or more entries is treated as a full set of language blocks, and
                // the entry at the wanted index is taken; a smaller group always yields its first
                // entry. For example, wanted index 3 with six copies picks the fourth copy, but
                // with four copies it picks the first.
                ParameterDef pick = list.Count >= 5
                    ? list[Math.Min(wanted, list.Count - 1)]
                    : list[0];
                if (pick != null) yield return pick;
            }
        }

    }
}
