/*
 * Fills the unit information, parameter, actuator, cycle and coding grids for a selected vehicle
 * and control unit, and renders function and parameter names in the chosen language. ShowEcuInfo
 * clears every grid, writes vehicle and unit rows, then rows from the attached definition, and
 * loads function grids only when the catalogue is unlocked and the unit is connected. Names go
 * through TranslateFunctionString, which builds a lookup once per definition path and target
 * language from index-aligned string lists, caches it in _functionLanguageCache, and then applies
 * manual phrase translation. Membership of a string in the definition's language lists decides row
 * preference and scoring, with keyword guessing when no list contains it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace ElvaVan
{
    public sealed partial class MainForm : Form
    {
        private void ShowEcuInfo(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            // Every grid is emptied first so rows from a previously selected unit never mix with
            // the new one; the cycle and coding grids are null-checked here while the others are
            // not.
            _infoGrid.Rows.Clear();
            _paramGrid.Rows.Clear();
            _actuatorGrid.Rows.Clear();
            if (_cycleGrid != null) _cycleGrid.Rows.Clear();
            if (_programmingGrid != null) _programmingGrid.Rows.Clear();
            ClearFaultResultsPlaceholder();

            if (vehicle != null)
            {
                // insertAt is passed by ref so each UpsertInfoRowAtTop call can advance it, which
                // keeps these vehicle rows in the order written here above all later rows.
                int insertAt = 0;
                UpsertInfoRowAtTop(ref insertAt, "model_plug_type", GetModelPlugType(vehicle));
                // The access-type row is left out for the all-scan pseudo unit; the diagnostic pin
                // row is still written for it.
                if (ecu != null && !IsAllScanEcu(ecu)) UpsertInfoRowAtTop(ref insertAt, "ecu_access", GetEcuAccessType(vehicle, ecu));
                if (ecu != null) UpsertInfoRowAtTop(ref insertAt, "diagnostic_pin", GetEcuDiagnosticPinLabel(vehicle, ecu));
                UpsertInfoRowAtTop(ref insertAt, "supported_under_models", GetSupportedUnderModelsText(vehicle));
            }

            if (ecu != null)
            {
                AddInfoRow("wsdc32_ecu_id", ecu.id);
                AddInfoRow("wsdc32_name", DisplayEcuName(ecu));
                AddInfoRow("directory", ecu.dir);
                AddInfoRow("help", ecu.helpDir);
                AddInfoRow("iso1", ecu.iso1);
                // The iso2 address and its session row appear only when HasIso2Address is true; a
                // set ISO-2 line flag alone yields just the note row.
                if (HasIso2Address(ecu))
                {
                    AddInfoRow("iso2", ecu.iso2);
                    AddIsoSessionInfoRow(ecu);
                }
                else if (ecu.lines != null && ecu.lines.iso2)
                {
                    // ISO-2 line flag set while the iso2 address is blank:
                    // no ISO-2 address to select, so no switch is exposed.
                    AddInfoRow("iso2_note", "ISO2 line flag present but iso2 address blank - no ISO2 selector exposed.");
                }
                AddInfoRow("lines", FormatLines(ecu.lines));
            }

            // Function grids load only when both the catalogue is unlocked and the unit is
            // connected; otherwise the user is prompted to connect and those grids stay empty.
            bool scanEcu = _catalogueUnlocked && _ecuConnected;
            if (_currentDefinition != null)
            {
                AddInfoRow("definition_vehicle", _currentDefinition.vehicle);
                AddInfoRow("definition_ecu", DisplayEcuName(ecu));
                if (_currentDefinition.protocol != null)
                {
                    AddInfoRow("protocol", _currentDefinition.protocol.family);
                    AddInfoRow("baud", _currentDefinition.protocol.baud.ToString());
                    AddInfoRow("address", FormatValue(_currentDefinition.protocol.address));
                }
                if (_currentDefinition.j2534 != null)
                {
                    AddInfoRow("j2534_transport", _currentDefinition.j2534.transport);
                    AddInfoRow("j2534_init", _currentDefinition.j2534.initType);
                }
                AddLanguageInfoRows();
                // RefreshMappedTextRows fills the parameter grid from licence state alone and also
                // calls the actuator, cycle and coding loaders, so with scanEcu true those three
                // loaders run again just below.
                RefreshMappedTextRows();
                if (scanEcu)
                {
                    LoadDefinitionFaultRows();
                    LoadActuatorRowsFromDefinition();
                    LoadCycleRowsFromDefinition();
                    LoadProgrammingCodingRowsFromDefinition();
                    SetStatus("Loaded definition: " + _currentDefinition.vehicle + " / " + _currentDefinition.ecu);
                }
                else
                {
                    ClearFaultResultsPlaceholder();
                    SetStatus("ECU selected. Press Connect ECU in Main Diagnostics before reading functions.");
                }
            }
            else
            {
                // Without a converted definition the same loaders still run when connected, and
                // the status text reports that live vehicle communication supplies the data.
                AddInfoRow("definition", TextNoConvertedDefinition());
                if (scanEcu)
                {
                    LoadDefinitionFaultRows();
                    LoadActuatorRowsFromDefinition();
                    LoadCycleRowsFromDefinition();
                    LoadProgrammingCodingRowsFromDefinition();
                    SetStatus("ECU selected. live vehicle communication is used when no J2534 JSON definition is attached.");
                }
                else
                {
                    ClearFaultResultsPlaceholder();
                    SetStatus("ECU selected. Press Connect ECU in Main Diagnostics before reading functions.");
                }
            }
            // Runs after all other rows are added so the current-connection rows end up above
            // them.
            EnsureCurrentConnectionInfoRowsOnTop();
            RefreshVinFromDetection();
        }

        /// <summary>
        /// Lists only languages whose pack has at least one non-empty string list; for example
        /// codes "ita" with menus and "fra" with all lists empty give the row "Italiano". No row is
        /// added when none qualify.
        /// </summary>
        private void AddLanguageInfoRows()
        {
            if (_currentDefinition == null || _currentDefinition.sourceMap == null || _currentDefinition.sourceMap.originalLanguages == null) return;
            string[] langs = _currentDefinition.sourceMap.originalLanguages
                .Where(kv => kv.Value != null && HasAnyStrings(kv.Value))
                .Select(kv => LanguageDisplayName(kv.Key))
                .ToArray();
            if (langs.Length > 0) AddInfoRow("_sd2_languages", string.Join(", ", langs));
        }

        private static bool HasAnyStrings(OriginalLangData d)
        {
            // A language counts as present if any one of its four lists has an entry; null lists
            // count as empty.
            return (d.menus != null && d.menus.Count > 0) || (d.screens != null && d.screens.Count > 0) || (d.tester != null && d.tester.Count > 0) || (d.errors != null && d.errors.Count > 0);
        }

        /// <summary>
        /// Lookup is case-insensitive, so "ING" and "ing" both give "English"; unknown codes come
        /// back unchanged and a null code returns null.
        /// </summary>
        private static string LanguageDisplayName(string code)
        {
            switch ((code ?? string.Empty).ToLowerInvariant())
            {
                case "ing": return "English";
                case "ita": return "Italiano";
                case "fra": return "Français";
                case "spa": return "Español";
                case "ted": return "Deutsch";
                case "dan": return "Dansk";
                case "ja": return "日本語";
                case "jpn": return "日本語";
                case "zh": return "Chinese (inactive)";
                case "default": return "Default/TXT";
                default: return code;
            }
        }

        /// <summary>
        /// Parameter and actuator grids are cleared before the definition check, so with no
        /// definition both stay empty; the loaders below are then never called from here.
        /// </summary>
        private void RefreshMappedTextRows()
        {
            if (_paramGrid == null || _actuatorGrid == null) return;
            _paramGrid.Rows.Clear();
            _actuatorGrid.Rows.Clear();
            if (_currentDefinition == null) return;

            // The selected language's data is fetched only to decide the status message at the
            // end; row text comes from the translation helpers.
            string selected = SelectedLanguageCode();
            OriginalLangData data = null;
            if (!string.IsNullOrEmpty(selected) && _currentDefinition.sourceMap != null && _currentDefinition.sourceMap.originalLanguages != null)
                _currentDefinition.sourceMap.originalLanguages.TryGetValue(selected, out data);

            if (HasParameterAccessForCurrentSelection())
            {
                // Sorting uses the translated display name, so row order follows the display
                // language; at most 500 parameters are shown, taken after sorting. Null entries
                // sort as empty names and are then skipped.
                foreach (var p in ParametersForSelectedLanguage(_currentDefinition.parameters ?? new List<ParameterDef>()).OrderBy(x => DisplayParameterName(x != null ? x.name : string.Empty), StringComparer.OrdinalIgnoreCase).Take(500))
                {
                    if (p == null) continue;
                    // The last column shows the general text when present, otherwise the formatted
                    // address, or the id when the address is null.
                    string when = !string.IsNullOrEmpty(p.general) ? p.general : FormatValue(p.address ?? p.id);
                    string unitOrType = !string.IsNullOrEmpty(p.units) ? p.units : (p.type ?? string.Empty);
                    string displayName = DisplayParameterName(p.name);
                    // Live value columns start as "--" placeholders; the row index is
                    // range-checked before the graph cell is applied.
                    int pNewRowIndex = _paramGrid.Rows.Add(ParameterRowValues(displayName, "--", unitOrType, "--", "--", when, false));
                    if (pNewRowIndex >= 0 && pNewRowIndex < _paramGrid.Rows.Count) ApplyParameterGraphCell(_paramGrid.Rows[pNewRowIndex]);
                }
            }
            else
            {
                // Without parameter access a single locked row replaces the whole list, naming the
                // model when one is known.
                _paramGrid.Rows.Add(ParameterRowValues(ManualFunctionTranslation("Parameters locked", SelectedDisplayLanguageCode()), TextParametersLockedForModel(), string.Empty, "--", "--", string.Empty, false));
            }
            LoadActuatorRowsFromDefinition();
            LoadCycleRowsFromDefinition();
            LoadProgrammingCodingRowsFromDefinition();
            // The status changes only when the selected language pack actually holds strings.
            if (data != null && HasAnyStrings(data)) SetStatus("Language data loaded: " + LanguageDisplayName(selected));
        }

        /// <summary>
        /// The UI language name is compared exactly; any name not matched, including an empty one,
        /// falls through to the English text, as in the helpers below.
        /// </summary>
        private string TextNoLicensedModels()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Denne licens åbner ingen køretøjsmodeller. Udsted en modellicens, AddOn Models eller PRO.";
            if (ui == "Italiano") return "Questa licenza non sblocca nessun modello veicolo. Emetti una licenza modello, AddOn Models o PRO.";
            if (ui == "Français") return "Cette licence ne déverrouille aucun modèle véhicule. Émettez une licence modèle, AddOn Models ou PRO.";
            if (ui == "Español") return "Esta licencia no desbloquea ningún modelo de vehículo. Emita una licencia de modelo, AddOn Models o PRO.";
            if (ui == "Deutsch") return "Diese Lizenz schaltet kein Fahrzeugmodell frei. Stellen Sie eine Modelllizenz, AddOn Models oder PRO aus.";
            if (IsJapaneseLanguageName(ui)) return "このライセンスでは車両モデルが解除されません。モデルライセンス、AddOn Models、またはPROを発行してください。";
            return "This license does not unlock any vehicle models. Issue a model license, AddOn Models, or PRO.";
        }
        private string TextParametersLockedForModel()
        {
            string ui = SelectedUiLanguage();
            string model = CurrentSelectedModelNameForLicense();
            // A model "X" gives the suffix " (X)"; a blank model adds nothing. This helper has no
            // Japanese branch, so Japanese gets the English text.
            string suffix = string.IsNullOrWhiteSpace(model) ? string.Empty : " (" + model + ")";
            if (ui == "Dansk") return "Parametre kræver Model Specific License eller PRO" + suffix + ".";
            if (ui == "Italiano") return "I parametri richiedono Model Specific License o PRO" + suffix + ".";
            if (ui == "Français") return "Les paramètres nécessitent Model Specific License ou PRO" + suffix + ".";
            if (ui == "Español") return "Los parámetros requieren Model Specific License o PRO" + suffix + ".";
            if (ui == "Deutsch") return "Parameter erfordern Model Specific License oder PRO" + suffix + ".";
            return "Parameters require Model Specific License or PRO" + suffix + ".";
        }
        private string TextUnavailable()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Ikke tilgængelig";
            if (ui == "Italiano") return "Non disponibile";
            if (ui == "Français") return "Indisponible";
            if (ui == "Español") return "No disponible";
            if (ui == "Deutsch") return "Nicht verfügbar";
            if (IsJapaneseLanguageName(ui)) return "利用不可";
            return "Unavailable";
        }
        private string TextNoActuatorsMapped()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Ingen aktuatortests mappet";
            if (ui == "Italiano") return "Nessun test attuatore mappato";
            if (ui == "Français") return "Aucun test actionneur mappé";
            if (ui == "Español") return "No hay pruebas de actuadores mapeadas";
            if (ui == "Deutsch") return "Keine Aktuatortests zugeordnet";
            if (IsJapaneseLanguageName(ui)) return "アクチュエータテストなし";
            return "No actuator tests";
        }
        private string TextNoCyclesMapped()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Ingen cyklus-/servicerutiner mappet";
            if (ui == "Italiano") return "Nessuna routine ciclo/servizio mappata";
            if (ui == "Français") return "Aucune routine cycle/service mappée";
            if (ui == "Español") return "No hay rutinas de ciclo/servicio mapeadas";
            if (ui == "Deutsch") return "Keine Zyklus-/Serviceroutinen zugeordnet";
            if (IsJapaneseLanguageName(ui)) return "サイクル/サービスルーチンなし";
            return "No cycle/service routines";
        }
        private string TextOnlyRealDiagnosisMetadata()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Kun ægte aktiv diagnose-metadata vises her.";
            if (ui == "Italiano") return "Qui vengono mostrati solo metadati reali di diagnosi attiva.";
            if (ui == "Français") return "Seules les vraies métadonnées de diagnostic actif sont affichées ici.";
            if (ui == "Español") return "Aquí solo se muestran metadatos reales de diagnóstico activo.";
            if (ui == "Deutsch") return "Hier werden nur echte Aktivdiagnose-Metadaten angezeigt.";
            if (IsJapaneseLanguageName(ui)) return "ここには実際のアクティブ診断メタデータのみ表示されます。";
            return "Only real active diagnosis metadata is shown here.";
        }

        private string TextOnlyRealCycleMetadata()
        {
            string ui = SelectedUiLanguage();
            if (ui == "Dansk") return "Kun ægte cyklus-metadata vises her.";
            if (ui == "Italiano") return "Qui vengono mostrati solo metadati reali dei cicli.";
            if (ui == "Français") return "Seules les vraies métadonnées de cycle sont affichées ici.";
            if (ui == "Español") return "Aquí solo se muestran metadatos reales de ciclos.";
            if (ui == "Deutsch") return "Hier werden nur echte Zyklus-Metadaten angezeigt.";
            if (IsJapaneseLanguageName(ui)) return "ここには実際のサイクルメタデータのみ表示されます。";
            return "Only real cycle metadata is shown here.";
        }


        /// <summary>
        /// The name is cleaned and stripped of surrounding quotes, translated into the display
        /// language ("ing" when none is set), and the cleaned input is kept when translation yields
        /// nothing.
        /// </summary>
        private string DisplayFunctionName(string raw)
        {
            string v = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(v)) return string.Empty;
            string selectedCode = SelectedDisplayLanguageCode();
            if (string.IsNullOrWhiteSpace(selectedCode)) selectedCode = "ing";
            string translated = TranslateFunctionString(v, selectedCode);
            return CleanFunctionDisplayTitle(string.IsNullOrWhiteSpace(translated) ? v : translated);
        }

        /// <summary>
        /// Rows with no known language, rows in the selected language, and rows found only as
        /// "default" are kept; any exception keeps the row rather than hiding it.
        /// </summary>
        private bool IsPreferredLanguageRow(string raw)
        {
            try
            {
                string selected = SelectedLanguageCode();
                if (string.IsNullOrWhiteSpace(selected)) selected = "ing";
                HashSet<string> codes = StringLanguageCodes(raw);
                if (codes.Count == 0) return true;        // old/default/no-fingerprint rows stay usable
                if (codes.Contains(selected)) return true; // selected language rows win
                if (codes.Count == 1 && codes.Contains("default")) return true;
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Lower scores are preferred. With "fra" selected, a string found in fra scores 0, in ing
        /// but not fra 5, only in default 10, in no list 20, and only in other languages 50; a set
        /// {ing, default} scores 5 because ing is checked first. Exceptions score 20.
        /// </summary>
        private int LanguagePreferenceScore(string raw)
        {
            try
            {
                string selected = SelectedLanguageCode();
                if (string.IsNullOrWhiteSpace(selected)) selected = "ing";
                HashSet<string> codes = StringLanguageCodes(raw);
                if (codes.Count == 0) return 20;
                if (codes.Contains(selected)) return 0;
                if (codes.Contains("ing")) return 5;
                if (codes.Contains("default")) return 10;
                return 50;
            }
            catch { return 20; }
        }

        /// <summary>
        /// Collects every language code whose menus, screens, tester or error list holds the
        /// string, compared case-insensitively after the same cleaning; the keyword guess is used
        /// only when no list matched. Exceptions leave whatever codes were gathered so far.
        /// </summary>
        private HashSet<string> StringLanguageCodes(string raw)
        {
            HashSet<string> codes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string v = CleanText(raw).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(v)) return codes;
                if (_currentDefinition != null && _currentDefinition.sourceMap != null && _currentDefinition.sourceMap.originalLanguages != null)
                {
                    foreach (var kv in _currentDefinition.sourceMap.originalLanguages)
                    {
                        if (kv.Value == null) continue;
                        if (LanguageListContains(kv.Value.menus, v) || LanguageListContains(kv.Value.screens, v) || LanguageListContains(kv.Value.tester, v) || LanguageListContains(kv.Value.errors, v))
                            codes.Add(kv.Key);
                    }
                }
                if (codes.Count == 0)
                {
                    string guessed = GuessFunctionLanguageCode(v);
                    if (!string.IsNullOrWhiteSpace(guessed)) codes.Add(guessed);
                }
            }
            catch { }
            return codes;
        }

        /// <summary>
        /// The keyword phrases are lowercase and unaccented, so they match only text in that form
        /// after FoldDuplicateKeyText. Languages are tested in the order English, French, Italian,
        /// Spanish, German, so a string holding both "warning lights" and "temoins" resolves to
        /// "ing". No match returns an empty string.
        /// </summary>
        private static string GuessFunctionLanguageCode(string raw)
        {
            string v = FoldDuplicateKeyText(raw);
            if (string.IsNullOrWhiteSpace(v)) return string.Empty;
            // Resolve obvious English/French/Italian/Spanish/German function
            // words to the matching SD2 language code.
            if (v.Contains("odometer zero") || v.Contains("automatic dashboard diagnosis") || v.Contains("warning lights") || v.Contains("multi function display") || v.Contains("pointers") || v.Contains("fuel led") || v.Contains("ecu configuration") || v.Contains("statistical data transfer") || v.Contains("initialising") || v.Contains("initialization") || v.Contains("error check") || v.Contains("iso code check")) return "ing";
            if (v.Contains("remise a zero odometre") || v.Contains("temoins") || v.Contains("afficheur") || v.Contains("donnees") || v.Contains("transfert") || v.Contains("configuration des") || v.Contains("configuration boitier") || v.Contains("controle code iso") || v.Contains("controle erreurs") || v.Contains("initialisation") || v.Contains("tableau de bord")) return "fra";
            if (v.Contains("azzeramento odometro") || v.Contains("multispia") || v.Contains("lancette") || v.Contains("carburante") || v.Contains("cruscotto") || v.Contains("controllo codice iso") || v.Contains("controllo errori") || v.Contains("inizializzazione") || v.Contains("dati statistici")) return "ita";
            if (v.Contains("aceramiento odometro") || v.Contains("testigos") || v.Contains("agujas") || v.Contains("cuentakilometros") || v.Contains("salpicadero") || v.Contains("control codigo iso") || v.Contains("control errores") || v.Contains("inicializacion") || v.Contains("datos estadisticos")) return "spa";
            if (v.Contains("nulleinstellung") || v.Contains("hodometer") || v.Contains("mehrfachleuchtendisplay") || v.Contains("kraftstoff") || v.Contains("anzeiger") || v.Contains("kontrollleuchten") || v.Contains("initialisierung") || v.Contains("statistische daten")) return "ted";
            return string.Empty;
        }

        /// <summary>
        /// Both the wanted value and each list entry are cleaned and stripped of quotes in the same
        /// way before a case-insensitive compare; this is a linear scan repeated for every list of
        /// every language.
        /// </summary>
        private static bool LanguageListContains(List<string> list, string value)
        {
            if (list == null || string.IsNullOrWhiteSpace(value)) return false;
            string wanted = CleanText(value).Trim().Trim('"', '\'').Trim();
            foreach (string s in list) if (string.Equals(CleanText(s).Trim().Trim('"', '\'').Trim(), wanted, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// A definition translation is used only when it differs from the input. Otherwise the name
        /// is rendered in English by manual phrase rules and then translated from English to the
        /// target, with "ja" and "jpn" both sent as "ja".
        /// </summary>
        private string DisplayParameterName(string raw)
        {
            string v = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(v)) return string.Empty;

            string selectedCode = SelectedDisplayLanguageCode();
            if (string.IsNullOrWhiteSpace(selectedCode)) selectedCode = "ing";
            string sd2 = TranslateFunctionString(v, selectedCode);
            if (!string.IsNullOrWhiteSpace(sd2) && !string.Equals(sd2, v, StringComparison.OrdinalIgnoreCase))
                return CleanFunctionDisplayTitle(sd2);

            string first = ManualParameterTranslation(v);
            if (string.Equals(selectedCode, "ing", StringComparison.OrdinalIgnoreCase) || string.Equals(selectedCode, "en", StringComparison.OrdinalIgnoreCase)) return CleanFunctionDisplayTitle(first);
            if (string.Equals(selectedCode, "ja", StringComparison.OrdinalIgnoreCase) || string.Equals(selectedCode, "jpn", StringComparison.OrdinalIgnoreCase)) return CleanFunctionDisplayTitle(TranslateCanonicalEnglishFunctionToTarget(first, "ja"));
            return CleanFunctionDisplayTitle(TranslateCanonicalEnglishFunctionToTarget(first, selectedCode));
        }

        /// <summary>
        /// After the general English function translation, the regex rules run in sequence, each on
        /// the result of the one before, so earlier replacements change what later patterns can
        /// see. All are case-insensitive.
        /// </summary>
        private static string ManualParameterTranslation(string raw)
        {
            string v = CleanText(raw).Trim().Trim('"', '\'').Trim();
            if (string.IsNullOrWhiteSpace(v)) return v;
            v = ManualFunctionTranslation(v, "ing");
            v = System.Text.RegularExpressions.Regex.Replace(v, "TEMP[ÉE]RATURE\\s+D['’]EAU|TEMPERATURA\\s+ACQUA|WASSERTEMPERATUR", "Coolant Temperature", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The trailing ".*" replaces the rest of the name as well, so "TEMPÉRATURE EXTÉRIEURE
            // CAPTEUR" becomes just "Outside Temperature".
            v = System.Text.RegularExpressions.Regex.Replace(v, "TEMP[ÉE]RATURE\\s+EXT[ÉE]RIEURE.*|TEMPERATURA\\s+ESTERNA.*", "Outside Temperature", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "TEMP[ÉE]RATURE\\s+D['’]HUILE|TEMPERATURA\\s+OLIO|OILTEMP", "Oil Temperature", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "PRESSION\\s+D['’]HUILE|PRESSIONE\\s+OLIO|OIL\\s+PRESSURE", "Oil Pressure", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "TENSION\\s+BATTERIE|TENSIONE\\s+BATTERIA|BATTERIESPANNUNG", "Battery Voltage", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "NIVEAU\\s+CARBURANT|LIVELLO\\s+CARBURANTE|FUEL\\s+LEVEL", "Fuel Level", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The anchors make a bare "VITESSE" match only as the whole name, while the Italian
            // and German words match anywhere in the text.
            v = System.Text.RegularExpressions.Regex.Replace(v, "^VITESSE$|VELOCITA|GESCHWINDIGKEIT", "Vehicle Speed", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "TOURS\\s+MOTEUR|GIRI\\s+MOTORE|ENGINE\\s+SPEED", "Engine Speed", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "CONTR[ÔO]LE\\s+AMORTISSEURS|CONTROLLO\\s+AMMORTIZZATORI", "Shock Absorber Control", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // The French door, window and lock labels map to fixed English labels; the bracket
            // classes accept both accented and unaccented letters.
            v = System.Text.RegularExpressions.Regex.Replace(v, "COM\\.\\s*VITRE\\s+PILOTE", "Driver Window Contr.", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "COM\\.\\s*VITRE\\s+PASSAGER", "Pass. Window Contr.", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "POIGN[ÉE]E\\s+EXT\\.\\s*C[ÔO]T[ÉE]\\s+PILOTE", "Driver Door Ext. Handle", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "POIGN[ÉE]E\\s+INT\\.\\s*C[ÔO]T[ÉE]\\s+PILOTE", "Driver Door Int. Handle", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "COM\\.\\s*VERROUILLAGE\\s+DU\\s+C[ÔO]T[ÉE]\\s+PILOTE", "Driver Side Door Lock Control", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "[ÉE]TAT\\s+PORTE\\s+PILOTE", "Driver Door Status", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "MOTEUR\\s+DE\\s+VERROUILLAGE\\s+PORTE\\s+PILOTE", "Driver Door-Lock Motor", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "BUT[ÉE]E\\s+VITRE\\s+PILOTE", "Driver Window Stop", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "POIGN[ÉE]E\\s+EXT\\.\\s*C[ÔO]T[ÉE]\\s+PASSAGER", "Pass. Door Ext. Handle", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "POIGN[ÉE]E\\s+INT\\.\\s*C[ÔO]T[ÉE]\\s+PASSAGER", "Pass. Door Int. Handle", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "COM\\.\\s*VERROUILLAGE\\s+PORTE\\s+C[ÔO]T[ÉE]\\s+PASSAGER", "Passenger Side Door Lock Control", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "[ÉE]TAT\\s+PORTE\\s+PASSAGER", "Pass. Door Status", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "MOTEUR\\s+VERROUILLAGE\\s+PORTES\\s+PASSAGER", "Pass. Door-Lock Motor", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "BUT[ÉE]E\\s+VITRE\\s+C[ÔO]TE\\s+PASSAGER", "Pass. Window Stop", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "[ÉE]TAT\\s+PORTES\\s+PAR\\s+SYST[ÈE]ME\\s+D['’]IMMOBILISATION", "Doors By Immobilizer Status", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "ENTR[ÉE]E\\s+CAPTEUR\\s+TACHIM[ÈE]TRE", "Tachometer Sensor Input", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            v = System.Text.RegularExpressions.Regex.Replace(v, "(?:TENSION\\s+BATTERIE|BATTERY\\s+VOLTAGE)\\s+AVEC\\s+HYST[ÉE]R[ÉE]SIS", "Hysteresis Battery Voltage", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            return CleanFunctionDisplayTitle(v);
        }

        /// <summary>
        /// Without language data in the definition only the manual translation runs. Otherwise the
        /// map is built once per definition path and target code and reused on later calls. A found
        /// translation still passes through the manual rules, and any exception returns the raw
        /// input without cleaning.
        /// </summary>
        private string TranslateFunctionString(string raw, string targetCode)
        {
            try
            {
                string v = CleanText(raw).Trim().Trim('"', '\'').Trim();
                if (string.IsNullOrWhiteSpace(v)) return v;
                if (_currentDefinition == null || _currentDefinition.sourceMap == null || _currentDefinition.sourceMap.originalLanguages == null)
                    return ManualFunctionTranslation(v, targetCode);
                string key = (_currentDefinitionPath ?? string.Empty) + "|" + targetCode;
                Dictionary<string, string> map;
                if (!_functionLanguageCache.TryGetValue(key, out map))
                {
                    map = BuildFunctionLanguageMap(_currentDefinition, targetCode);
                    _functionLanguageCache[key] = map;
                }
                string translated;
                if (map.TryGetValue(v, out translated) && !string.IsNullOrWhiteSpace(translated))
                    return ManualFunctionTranslation(translated, targetCode);
                return ManualFunctionTranslation(v, targetCode);
            }
            catch { return raw; }
        }

        /// <summary>
        /// Maps strings from every language to the entry at the same index in the target language,
        /// with "ing" as the target when the requested code is missing or blank. If neither exists
        /// the map is empty. The target language itself is also iterated, so its strings map to
        /// themselves.
        /// </summary>
        private static Dictionary<string, string> BuildFunctionLanguageMap(EcuDefinition def, string targetCode)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (def == null || def.sourceMap == null || def.sourceMap.originalLanguages == null) return map;
                if (string.IsNullOrWhiteSpace(targetCode)) targetCode = "ing";
                OriginalLangData target;
                if (!def.sourceMap.originalLanguages.TryGetValue(targetCode, out target) || target == null)
                {
                    if (!def.sourceMap.originalLanguages.TryGetValue("ing", out target) || target == null) return map;
                }
                // The first language to add a key wins, so when two languages share a string the
                // dictionary's enumeration order decides which target text it gets.
                foreach (var kv in def.sourceMap.originalLanguages)
                {
                    if (kv.Value == null) continue;
                    AddLanguagePairs(map, kv.Value.tester, target.tester);
                    AddLanguagePairs(map, kv.Value.menus, target.menus);
                    AddLanguagePairs(map, kv.Value.screens, target.screens);
                    AddLanguagePairs(map, kv.Value.errors, target.errors);
                }
            }
            catch { }
            return map;
        }

        /// <summary>
        /// Pairs only the first min(source, target) entries; for example 12 source tester strings
        /// against 10 target strings pair indices 0 to 9. Pairs where either side fails the text
        /// check are skipped, and existing keys are never overwritten.
        /// </summary>
        private static void AddLanguagePairs(Dictionary<string, string> map, List<string> source, List<string> target)
        {
            if (map == null || source == null || target == null) return;
            int n = Math.Min(source.Count, target.Count);
            for (int i = 0; i < n; i++)
            {
                string s = CleanText(source[i]).Trim().Trim('"', '\'').Trim();
                string t = CleanText(target[i]).Trim().Trim('"', '\'').Trim();
                if (!LooksLikeTranslatableFunctionText(s) || !LooksLikeTranslatableFunctionText(t)) continue;
                if (!map.ContainsKey(s)) map[s] = t;
            }
        }

        /// <summary>
        /// Rejects text shorter than 3 or longer than 120 characters, plain numbers such as
        /// "-12.5", hex byte lists such as "$10 $C0", and the type words INT, WORD and BYTE, so
        /// index-aligned data values never enter the map.
        /// </summary>
        private static bool LooksLikeTranslatableFunctionText(string s)
        {
            s = CleanText(s);
            if (string.IsNullOrWhiteSpace(s)) return false;
            if (s.Length < 3 || s.Length > 120) return false;
            if (Regex.IsMatch(s.Trim(), @"^[-+]?\d+(\.\d+)?$")) return false;
            if (Regex.IsMatch(s.Trim(), @"^(\$[0-9A-Fa-f]{2})(\s+\$[0-9A-Fa-f]{2})*$")) return false;
            if (s.Equals("INT", StringComparison.OrdinalIgnoreCase) || s.Equals("WORD", StringComparison.OrdinalIgnoreCase) || s.Equals("BYTE", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }
    }
}
