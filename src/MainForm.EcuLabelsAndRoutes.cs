/*
 * Turns ECU catalogue entries into operator-facing labels and connection choices, and answers
 * licence questions for the selected model. The pin-label and connection-text builders combine the
 * model's plug type with each ECU's ISO1, ISO2 and CAN data. UpdateIsoRouteSelector fills a combo
 * with an ISO1 entry, and with an ISO2 entry only when an iso2 string exists.
 * CaptureActiveIsoRouteFromSelection copies the chosen entry into the _activeIsoRoute fields,
 * which GetIsoSessionInfoValue reports while _ecuConnected is true. DisplayEcuName strips source
 * prefixes from raw names, translates them for non-Italian languages, cleans up the title and
 * caches the result. The licence checks layer full access, add-ons and per-vehicle access.
 */
using System.Linq;

namespace ElvaVan
{
    public sealed partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Builds one label for each connection path that applies and joins them with " / ". The
        /// plug-type tests are independent substring checks, so a plug type containing both OBD2
        /// and 3PIN collects labels from both blocks. Example: a plug type containing 12PIN, plus
        /// an ECU with iso1 text and a non-blank iso2, gives "VCI normal K-line via breakout/cable
        /// / ISO2 alternate K-line init address selectable". Only a null ecu returns an empty
        /// string.
        /// </summary>
        private string GetEcuDiagnosticPinLabel(VehicleItem vehicle, EcuCatalogItem ecu)
        {
            if (ecu == null)
            {
                return string.Empty;
            }

            // The plug type is searched with Contains, so this method needs a non-null string
            // here.
            string plugType = GetModelPlugType(vehicle);
            // True when the ECU has iso1 text or the lines.iso1 flag is set, while hasIso2 needs
            // actual iso2 text.
            bool hasIso1 = HasIso1Line(ecu);
            bool hasIso2 = HasIso2Address(ecu);
            var labels = new System.Collections.Generic.List<string>();

            // ISO 14230 K-line is represented on these ECUs as the normal K-line / K-line 1 path.
            // ISO2 is a slow-init K-line ADDRESS selection, not a separate wake-up line.
            if (plugType.Contains("OBD2"))
            {
                if (hasIso1)
                {
                    labels.Add("VCI normal K-line");
                }

                // The CAN label is only produced under an OBD2 plug type, even when the ECU has
                // the CAN flag.
                if (HasCanLine(ecu))
                {
                    labels.Add("VCI CAN/OBD2");
                }
            }

            if (plugType.Contains("3PIN"))
            {
                if (hasIso1)
                {
                    labels.Add("VCI normal K-line via breakout/cable");
                }

                // Added for every 3PIN plug type, whether or not the ECU has an ISO1 path, so a
                // 3PIN label list is never empty at this point.
                labels.Add("3PIN ground/power per adapter");
            }

            if (plugType.Contains("12PIN"))
            {
                if (hasIso1)
                {
                    labels.Add("VCI normal K-line via breakout/cable");
                }
            }

            // Reached with an empty list only when the plug type matched none of the three tokens,
            // or when it matched OBD2 or 12PIN but no label applied.
            if (labels.Count == 0)
            {
                if (hasIso1)
                {
                    labels.Add("VCI normal K-line via adapter/breakout");
                }
            }

            // ISO2 is not a separate physical pin. It is the alternate K-line init/address path used when ISO1 fails.
            if (hasIso2)
            {
                labels.Add("ISO2 alternate K-line init address selectable");
            }

            // Keeps the result non-empty for any non-null ECU, e.g. an OBD2 plug with no ISO1, no
            // CAN and no iso2.
            if (labels.Count == 0)
            {
                labels.Add("Adapter/breakout connection required");
            }

            // The case-insensitive Distinct drops the repeated "via breakout/cable" label when the
            // plug type contains both 3PIN and 12PIN.
            return string.Join(" / ", labels.Distinct(System.StringComparer.OrdinalIgnoreCase).ToArray());
        }

        // Ferrari models can expose different K-line/slow-init addresses in the same
        // ECU JSON under ISO1 and ISO2, for example ECU 0x23 on 348 and Mondial.
        // Keep ISO1 compatible with the old behaviour and let the operator select ISO2
        // only for this current ECU connection.
        private static System.Nullable<byte> TryExtractSlowInitAddressFromIsoBytes(string isoBytes)
        {
            if (string.IsNullOrWhiteSpace(isoBytes))
            {
                return null;
            }

            try
            {
                // Splits on spaces, tabs, commas, semicolons and hyphens, then reads the third
                // token as hex. For example, "81-10-23" gives 0x23. Fewer than three tokens
                // returns null. A token that is not hex, or one above FF, makes Convert throw, and
                // the empty catch turns that into null as well.
                string[] tokens = isoBytes.Split(new char[] { ' ', '\t', ',', ';', '-' }, System.StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length >= 3)
                {
                    return System.Convert.ToByte(tokens[2], 16);
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Falls back to "ISO1" when there is no combo, nothing is selected, or the selected Id is
        /// blank, so callers never get null.
        /// </summary>
        private string GetSelectedIsoRouteId()
        {
            IsoRouteOption o = _isoRouteCombo == null ? null : _isoRouteCombo.SelectedItem as IsoRouteOption;
            if (o == null || string.IsNullOrWhiteSpace(o.Id))
            {
                return "ISO1";
            }
            return o.Id;
        }

        /// <summary>
        /// Mirrors GetSelectedIsoRouteId for the display text. It uses the same "ISO1" fallback, so
        /// an unparsed or empty selector still shows a readable route.
        /// </summary>
        private string GetSelectedIsoRouteDisplay()
        {
            IsoRouteOption o = _isoRouteCombo == null ? null : _isoRouteCombo.SelectedItem as IsoRouteOption;
            if (o != null && !string.IsNullOrWhiteSpace(o.Display))
            {
                return o.Display;
            }
            return "ISO1";
        }

        /// <summary>
        /// Returns the parsed byte from the selected option, widened to uint. For example, a
        /// selected option whose init text is "81 10 23" returns 0x23. If the option's text had
        /// fewer than three tokens, its SlowInitAddress is null and the caller's fallback is
        /// returned unchanged.
        /// </summary>
        private uint GetSelectedIsoRouteSlowInitAddress(uint fallback)
        {
            IsoRouteOption o = _isoRouteCombo == null ? null : _isoRouteCombo.SelectedItem as IsoRouteOption;
            if (o != null && o.SlowInitAddress.HasValue)
            {
                return o.SlowInitAddress.Value;
            }
            return fallback;
        }

        /// <summary>
        /// After this, GetIsoSessionInfoValue no longer finds a captured display and reports the
        /// live combo selection instead.
        /// </summary>
        private void ClearActiveIsoRoute()
        {
            _activeIsoRouteId = null;
            _activeIsoRouteDisplay = null;
            _activeIsoRouteInitBytes = null;
        }

        /// <summary>
        /// Takes a snapshot of the current selection into separate fields. Changing the combo
        /// afterwards does not alter what GetIsoSessionInfoValue reports while connected.
        /// </summary>
        private void CaptureActiveIsoRouteFromSelection()
        {
            IsoRouteOption o = _isoRouteCombo == null ? null : _isoRouteCombo.SelectedItem as IsoRouteOption;
            _activeIsoRouteId = o != null && !string.IsNullOrWhiteSpace(o.Id) ? o.Id : "ISO1";
            _activeIsoRouteDisplay = o != null && !string.IsNullOrWhiteSpace(o.Display) ? o.Display : "ISO1";
            // Unlike Id and Display, which default to "ISO1", InitBytes stays null when nothing is
            // selected.
            _activeIsoRouteInitBytes = o == null ? null : o.InitBytes;
        }

        private string GetIsoSessionInfoKey()
        {
            // The row key tells whether the value comes from the captured session route or only
            // from the current combo selection.
            return _ecuConnected ? "active_iso" : "selected_iso";
        }

        private string GetIsoSessionInfoValue()
        {
            // If the session is connected but nothing was captured, this falls through to the
            // combo selection without the "locked" suffix.
            if (_ecuConnected && !string.IsNullOrWhiteSpace(_activeIsoRouteDisplay))
            {
                return _activeIsoRouteDisplay + " (locked for session)";
            }

            return GetSelectedIsoRouteDisplay();
        }

        private void AddIsoSessionInfoRow(EcuCatalogItem ecu)
        {
            // Uses the same iso2-text test that decides whether the selector gets a second entry,
            // so the row appears only for ECUs where a choice exists.
            if (ecu == null || !HasIso2Address(ecu))
            {
                return;
            }

            AddInfoRow(GetIsoSessionInfoKey(), GetIsoSessionInfoValue());
        }

        private void UpdateIsoRouteSelector(EcuCatalogItem ecu)
        {
            if (_isoRouteCombo == null)
            {
                return;
            }

            // The flag is true only while the items are cleared and refilled. The finally block
            // resets it on every exit path, including both early returns.
            _updatingIsoRouteSelector = true;
            try
            {
                // Runs before the ECU check, so even a null or all-scan ECU clears any captured
                // route when disconnected.
                if (!_ecuConnected)
                {
                    // A disconnected ECU must never retain an ISO1/ISO2 connection lock.
                    ClearActiveIsoRoute();
                }

                // The selector is hidden at the start of every rebuild. Only the ISO2 branch below
                // makes it visible again.
                _isoRouteCombo.Items.Clear();
                _isoRouteCombo.Visible = false;
                if (_isoRouteLabel != null)
                {
                    _isoRouteLabel.Visible = false;
                }

                // Leaves the combo empty, so the GetSelectedIsoRoute methods fall back to "ISO1"
                // and to the caller's address.
                if (ecu == null || IsAllScanEcu(ecu))
                {
                    return;
                }

                IsoRouteOption iso1 = new IsoRouteOption();
                iso1.Id = "ISO1";
                iso1.InitBytes = ecu.iso1;
                iso1.SlowInitAddress = TryExtractSlowInitAddressFromIsoBytes(ecu.iso1);
                // The bare "ISO1" text is used when the ECU has no iso1 string, for example when
                // only the lines.iso1 flag marks the path.
                iso1.Display = string.IsNullOrWhiteSpace(ecu.iso1) ? "ISO1" : "ISO1 - " + ecu.iso1;
                _isoRouteCombo.Items.Add(iso1);

                if (HasIso2Address(ecu))
                {
                    IsoRouteOption iso2 = new IsoRouteOption();
                    iso2.Id = "ISO2";
                    iso2.InitBytes = ecu.iso2;
                    iso2.SlowInitAddress = TryExtractSlowInitAddressFromIsoBytes(ecu.iso2);
                    iso2.Display = "ISO2 - " + ecu.iso2;
                    _isoRouteCombo.Items.Add(iso2);

                    // ISO1 is always preselected, so ISO2 is used only when the operator chooses
                    // it.
                    _isoRouteCombo.SelectedIndex = 0;
                    _isoRouteCombo.Visible = true;
                    if (_isoRouteLabel != null)
                    {
                        // The label stays hidden even when the combo is shown.
                        _isoRouteLabel.Visible = false;
                    }
                    AppendLog("ISO selector available: " + DisplayEcuName(ecu) + " / ISO2 alternate K-line init address present.");
                    return;
                }

                // With a single route, the hidden combo still holds ISO1 as selected, which the
                // getters and CaptureActiveIsoRouteFromSelection read.
                _isoRouteCombo.SelectedIndex = 0;
                if (ecu.lines != null && ecu.lines.iso2)
                {
                    // ISO2 is not a physical pin. The JSON line flag can be present without a distinct slow-init address.
                    AppendLog("ISO2 line flag present but iso2 address blank for " + DisplayEcuName(ecu) + ". No ISO2 selector exposed.");
                }
            }
            finally
            {
                _updatingIsoRouteSelector = false;
            }
        }

        private static bool HasIso1Line(EcuCatalogItem ecu)
        {
            if (ecu == null)
            {
                return false;
            }

            // Non-blank iso1 text counts as an ISO1 path on its own. The lines.iso1 flag is only
            // consulted when the text is blank.
            if (!string.IsNullOrWhiteSpace(ecu.iso1))
            {
                return true;
            }

            return ecu.lines != null && ecu.lines.iso1;
        }

        private static bool HasIso2Address(EcuCatalogItem ecu)
        {
            if (ecu == null)
            {
                return false;
            }

            // Only the iso2 text counts here. The lines.iso2 flag alone never makes this true.
            return !string.IsNullOrWhiteSpace(ecu.iso2);
        }

        // Backward-compatible name: this now means an explicit ISO2 init address exists.
        private static bool HasIso2Line(EcuCatalogItem ecu)
        {
            return HasIso2Address(ecu);
        }

        private static bool HasCanLine(EcuCatalogItem ecu)
        {
            // Returns false rather than throwing when either the ECU or its lines object is null;
            // HasRs232Line follows the same rule.
            return ecu != null && ecu.lines != null && ecu.lines.can;
        }

        private static bool HasRs232Line(EcuCatalogItem ecu)
        {
            return ecu != null && ecu.lines != null && ecu.lines.rs232;
        }

        private string BuildCurrentDiagnosticConnectionText()
        {
            // Collects up to three lines, each omitted when its source is missing or blank, and
            // joins them with the platform newline. The result is an empty string when none apply.
            System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
            if (_currentVehicle != null)
            {
                lines.Add("Model plug type: " + GetModelPlugType(_currentVehicle));
            }
            if (_currentCatalogEcu != null)
            {
                lines.Add("ECU diagnostic pin: " + GetEcuDiagnosticPinLabel(_currentVehicle, _currentCatalogEcu));
            }
            string supportedUnder = GetSupportedUnderModelsText(_currentVehicle);
            if (!string.IsNullOrWhiteSpace(supportedUnder))
            {
                lines.Add("Supported under / also named: " + supportedUnder);
            }
            return string.Join(System.Environment.NewLine, lines.ToArray());
        }

        private string GetSupportedUnderModelsText(VehicleItem vehicle)
        {
            // Everything below applies only when the current brand key matches this one brand,
            // compared case-insensitively.
            if (!string.Equals(BrandContext.Current.Key, "ferrari", System.StringComparison.OrdinalIgnoreCase))
            {
                return string.Empty;
            }

            // Matching is by substring on the normalized name. The first matching test wins, so
            // more specific patterns must stay ahead of shorter ones.
            string n = Normalize(vehicle == null ? string.Empty : vehicle.name);
            if (string.IsNullOrWhiteSpace(n))
            {
                return string.Empty;
            }

            // Exception list. The scan list itself stays in the model DBs;
            // this text only explains that the same ECU JSON/bin family is also accepted
            // under closely related Ferrari labels.
            if (n.Contains("360 challenge")) return "360 Challenge Stradale";
            // The "360 challenge" test above has to stay first. Otherwise a Challenge name would
            // also contain "360" and get this Modena/Spider text.
            if (n.Contains("360")) return "360 Modena / 360 Spider";
            if (n.Contains("575")) return "575M Maranello / 575 Superamerica";
            if (n.Contains("enzo")) return "Enzo Ferrari";
            if (n.Contains("550 maranello")) return "550 Maranello / 550 Barchetta";
            if (n.Contains("f133")) return "550 Maranello / F133 platform";
            if (n.Contains("f355")) return "F355 / 355 F1";
            if (n.Contains("f50")) return "F50";
            if (n.Contains("512tr") || n.Contains("512 tr")) return "512 TR / 512 Testarossa";
            // "456 m" is also a prefix of "456 my2002", hence the exclusion. Without it, MY2002
            // names would stop here and never reach the next line.
            if (n.Contains("456 m") && !n.Contains("456 my2002")) return "456 M GT / 456 M GTA";
            if (n.Contains("456 my2002") || n.Contains("456 gt ry")) return "456 GT later / RY";
            // "456 gt ry" names are caught one line earlier, so only the remaining 456 GT names
            // get this text.
            if (n.Contains("456 gt")) return "456 GT / 456 GTA";
            if (n.Contains("348 h")) return "348 / Mondial shared; 348 H";
            if (n.Contains("348 tb") || n.Contains("348 ts")) return "348 / Mondial shared; 348 TB / 348 TS";
            // Uses exact equality for a bare "mondial", so a name like "mondial t" does not stop
            // here and reaches the next test.
            if (n == "mondial" || n.Contains("mondial 348")) return "348 / Mondial shared";
            if (n.Contains("mondial t")) return "Mondial T";

            // For combined databases, a bare model line can still be clarified with the brand.
            string current = CleanText(vehicle.name);
            // Names with no listed pattern return their cleaned name. In all-brand mode it is
            // prefixed as "Brand | Name" when the brand has a display name.
            if (IsAllBrandMode())
            {
                string brand = VehicleBrandDisplayName(vehicle);
                if (!string.IsNullOrWhiteSpace(brand))
                {
                    return brand + " | " + current;
                }
            }
            return current;
        }

        private static string CleanCustomerEcuDisplayName(string value)
        {
            // Removes several source-label prefixes that end in a dash, em dash or colon, so a
            // name such as "Live Forward: Airbag" becomes "Airbag". The final steps then remove
            // two labels anywhere in the text and collapse the spaces that the removals leave
            // behind.
            string result = CleanText(value);
            if (string.IsNullOrWhiteSpace(result)) return string.Empty;

            // Backend/source wording must never show up as an ECU selector title.
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?i)^\s*(LEO|AMDS)\s+Live\s*Forward\s*[—\-:]+\s*", "");
            // The prefixes are anchored at the start and applied in sequence, so a name carrying
            // two stacked prefixes loses both.
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?i)^\s*(backend source\s+)?Live\s*Forward\s*[—\-:]+\s*", "");
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?i)^\s*backend source\s+Live\s*Forward\s*[—\-:]+\s*", "");
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?i)^\s*Backend\s+Live\s*Forward\s*[—\-:]+\s*", "");
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?i)^\s*SDx\s+Live\s*Forward\s*[—\-:]+\s*", "");
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?i)^\s*backend source\s*[—\-:]+\s*", "");
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?i)^\s*LEO\s*[—\-:]+\s*", "");
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?i)^\s*AMDS\s*[—\-:]+\s*", "");
            // Unlike the anchored patterns above, these two remove whole-word matches anywhere in
            // the name, including the middle.
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?i)\bbackend source\b", "");
            result = System.Text.RegularExpressions.Regex.Replace(result, @"(?i)\bLEO\b", "");
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\s+", " ").Trim();
            return result;
        }

        private string DisplayEcuComboName(EcuCatalogItem ecu)
        {
            // The access type is appended with an em dash only for real catalogue ECUs that have
            // one. Null and all-scan entries keep the plain display name.
            string name = DisplayEcuName(ecu);
            if (ecu == null || IsAllScanEcu(ecu))
            {
                return name;
            }

            string access = GetEcuAccessType(_currentVehicle, ecu);
            if (string.IsNullOrWhiteSpace(access))
            {
                return name;
            }

            return name + " — " + access;
        }

        private string DisplayEcuName(EcuCatalogItem ecu)
        {
            if (ecu == null)
            {
                return string.Empty;
            }

            // The cleaned raw name is used both for the cache key and for the duplicate-name count
            // below.
            string rawName = CleanCustomerEcuDisplayName(ecu.name);
            string language = SelectedUiLanguage();
            // The synthetic all-ECU entries get fixed text, chosen only by whether the UI language
            // is Japanese. They return before the cache is consulted.
            if (IsAllObd2Ecu(ecu))
            {
                if (IsJapaneseLanguageName(language))
                {
                    return "すべてのOBD2 ECU";
                }
                return "ALL OBD2 ECUs";
            }

            if (IsAllPinEcu(ecu))
            {
                int pin = GetModelDiagnosticPinNumber(_currentVehicle);
                // For example, pin 7 gives "PIN7 ALL ECUs". A pin of 0 or less drops the number
                // and gives "PIN ALL ECUs".
                string pinText = pin > 0 ? "PIN" + pin.ToString() : "PIN";
                if (IsJapaneseLanguageName(language))
                {
                    return "すべての" + pinText + " ECU";
                }
                return pinText + " ALL ECUs";
            }

            // The key joins language, model name, ECU id and cleaned name, e.g. "English|348
            // TB|23|Airbag". Changing the language or the model therefore creates a new entry
            // instead of reusing an older translation.
            string cacheKey = language + "|" + (_currentVehicle == null ? string.Empty : _currentVehicle.name) + "|" + (ecu.id ?? string.Empty) + "|" + rawName;
            string cached;
            if (_ecuDisplayNameCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }

            // Italian names are kept as they are before the title cleanup. CleanEcuDisplayTitle
            // runs for every language, Italian included.
            string display = language == "Italiano" ? rawName : TranslateCommonEcuName(rawName, language);
            display = CleanEcuDisplayTitle(display);
            if (_currentVehicle != null && _currentVehicle.ecus != null)
            {
                // Compares every sibling's cleaned customer name with rawName, ignoring case. When two or
                // more match, each gets a bracketed suffix such as "Airbag [ID 23 / ISO 81 10 23]"
                // so the combo entries can be told apart.
                int sameNameCount = 0;
                foreach (EcuCatalogItem other in _currentVehicle.ecus)
                {
                    if (other != null && string.Equals(CleanCustomerEcuDisplayName(other.name), rawName, System.StringComparison.OrdinalIgnoreCase))
                    {
                        sameNameCount++;
                    }
                }

                if (sameNameCount > 1)
                {
                    string suffix = BuildEcuDuplicateSuffix(ecu);
                    if (!string.IsNullOrWhiteSpace(suffix))
                    {
                        display = display + " [" + suffix + "]";
                    }
                }
            }

            _ecuDisplayNameCache[cacheKey] = display;
            return display;
        }

        private static string BuildEcuDuplicateSuffix(EcuCatalogItem ecu)
        {
            if (ecu == null)
            {
                return string.Empty;
            }

            // Adds at most the id, the dir when it differs from the id, and the ISO1 text. For
            // example, id "23", dir "23" and iso1 "81 10 23" give "ID 23 / ISO 81 10 23", because
            // the dir equals the id and is skipped.
            System.Collections.Generic.List<string> parts = new System.Collections.Generic.List<string>();
            string id = CleanText(ecu.id);
            string dir = CleanText(ecu.dir);
            string iso1 = CleanText(ecu.iso1);

            if (!string.IsNullOrWhiteSpace(id))
            {
                parts.Add("ID " + id);
            }

            if (!string.IsNullOrWhiteSpace(dir) && !string.Equals(dir, id, System.StringComparison.OrdinalIgnoreCase))
            {
                parts.Add(dir);
            }

            if (!string.IsNullOrWhiteSpace(iso1))
            {
                parts.Add("ISO " + iso1);
            }

            return string.Join(" / ", parts.Take(3).ToArray());
        }

        private static string CleanEcuDisplayTitle(string value)
        {
            // Runs in a set order. First it strips quotes and spaces, then expands abbreviations
            // and turns known Italian words into English. Next it moves a maker or type word in
            // front of the component word, applies SmartTitle, and finally restores upper-case
            // acronyms that SmartTitle lowered. Example: "cambio f1" becomes "gearbox f1", then
            // "f1 Gearbox", then "F1 Gearbox".
            string result = CleanText(value);
            if (string.IsNullOrWhiteSpace(result)) return string.Empty;

            result = result.Trim().Trim(new char[] { '"', '\'' }).Trim();
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\s+", " ").Trim();
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bsosp\.?\b", "suspensions", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Merges the doubled word left when an input already read "suspension sosp." before
            // the expansion above.
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bsuspension\s+suspensions\b", "suspensions", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bsuspensions\s+F\s*50\b", "suspensions F50", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // Joins a spaced "F 50" into "F50" after any whitespace. The line above only does this
            // after "suspensions".
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\s+F\s*50\b", " F50", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bcruscotto\b", "instrument cluster", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\binstrumentpanel\b", "instrument cluster", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bcambio\b", "gearbox", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bcondizionatore\b|\bcond\.", "air conditioning", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\balzacristallo\b", "window lift", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bsollevatore\b", "lifter", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // These reorderings are anchored at the start of the name and must run after the
            // Italian-to-English replacements, since they match the English words those
            // replacements produce.
            result = System.Text.RegularExpressions.Regex.Replace(result, @"^instrument cluster\s+(MARELLI|DIGITEK)\b", "$1 Instrument Cluster", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"^gearbox\s+(MARELLI|F1)\b", "$1 Gearbox", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"^airbag\s+(TRW|SIEMENS|BOSCH)\b", "$1 Airbag", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"^abs/asr\s+(BOSCH)\b", "$1 ABS/ASR", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"^abs\s+(BOSCH)\b", "$1 ABS", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"^motronic\s+(BOSCH)\b", "$1 Motronic", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // SmartTitle lowercases the whole string before capitalising word starts, so every
            // acronym fix must come after this call.
            result = SmartTitle(result);

            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bMarelli\b", "MARELLI", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bBosch\b", "BOSCH", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bDigitek\b", "DIGITEK", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bTrw\b", "TRW", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bAbs\b", "ABS", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bAsr\b", "ASR", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bEcu\b", "ECU", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bF1\b", "F1", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bF50\b", "F50", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\bF133\b", "F133", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            result = System.Text.RegularExpressions.Regex.Replace(result, @"\b360\s+Modena\b", "360 Modena", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return result.Trim();
        }

        private static string SmartTitle(string value)
        {
            // Lowercases the text and upper-cases each letter or digit that starts a word, so "ABS
            // pump" becomes "Abs Pump". This is why CleanEcuDisplayTitle restores acronyms
            // afterwards.
            string s = CleanText(value);
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;

            bool hasLower = false;
            try
            {
                foreach (char ch in s)
                {
                    if (char.IsLower(ch))
                    {
                        hasLower = true;
                        break;
                    }
                }
            }
            catch
            {
            }

            if (hasLower)
            {
                return System.Text.RegularExpressions.Regex.Replace(s.ToLowerInvariant(), @"\b[\p{L}\p{N}]", delegate(System.Text.RegularExpressions.Match m)
                {
                    return m.Value.ToUpperInvariant();
                });
            }

            return System.Text.RegularExpressions.Regex.Replace(s.ToLowerInvariant(), @"\b[\p{L}\p{N}]", delegate(System.Text.RegularExpressions.Match m)
            {
                return m.Value.ToUpperInvariant();
            });
        }

        private string EcuNameFromLanguage(EcuCatalogItem ecu, string languageCode)
        {
            try
            {
                // Finds the definition index entry by model name and raw ECU name, loads that
                // definition file, and reads a name from its text in the given language. A missing
                // entry, missing file or any exception yields an empty string.
                if (ecu == null || string.IsNullOrWhiteSpace(languageCode))
                {
                    return string.Empty;
                }

                EcuDefIndexItem match = FindDefinition(_currentVehicle == null ? string.Empty : _currentVehicle.name, ecu.name);
                if (match == null || string.IsNullOrWhiteSpace(match.file))
                {
                    return string.Empty;
                }

                string path = DefinitionPathForIndex(match);
                if (!System.IO.File.Exists(path))
                {
                    return string.Empty;
                }

                EcuDefinition def = DeserializeDataFile<EcuDefinition>(path);
                return EcuNameFromDefinitionLanguage(def, languageCode);
            }
            catch
            {
                return string.Empty;
            }
        }

        private string EcuNameFromDefinitionLanguage(EcuDefinition def, string languageCode)
        {
            try
            {
                // Candidates are checked in order: screens, then tester, then menus. The first
                // unquoted string that passes LooksLikeEcuDescription is returned, so an earlier
                // list can mask a better match in a later one.
                if (def == null || def.sourceMap == null || def.sourceMap.originalLanguages == null)
                {
                    return string.Empty;
                }

                OriginalLangData data;
                if (!def.sourceMap.originalLanguages.TryGetValue(languageCode, out data) || data == null)
                {
                    return string.Empty;
                }

                System.Collections.Generic.List<string> candidates = new System.Collections.Generic.List<string>();
                if (data.screens != null) candidates.AddRange(data.screens);
                if (data.tester != null) candidates.AddRange(data.tester);
                if (data.menus != null) candidates.AddRange(data.menus);

                foreach (string raw in candidates)
                {
                    string r = ExtractQuotedText(raw);
                    if (LooksLikeEcuDescription(r))
                    {
                        return r;
                    }
                }
            }
            catch
            {
            }

            return string.Empty;
        }

        private static string ExtractQuotedText(string value)
        {
            string s = CleanText(value);
            // Strips one pair of surrounding double quotes only when both ends have one. The
            // Length check keeps a lone quote character unchanged instead of cutting it to
            // nothing.
            if (s.StartsWith("\"") && s.EndsWith("\"") && s.Length > 1)
            {
                s = s.Substring(1, s.Length - 2);
            }
            return s.Trim();
        }

        private static bool LooksLikeEcuDescription(string value)
        {
            string s = CleanText(value);
            // Only strings of 4 to 70 characters are considered. Anything shorter or longer is
            // rejected before any keyword test.
            if (s.Length < 4 || s.Length > 70) return false;
            string n = s.ToUpperInvariant();

            // These are menu/navigation strings, not ECU names.
            if (n.Contains("ECU ") || n.Contains("ERROR") || n.Contains("ERREUR") || n.Contains("FEHLER") || n.Contains("SORTIE") || n.Contains("EXIT")) return false;

            // These are plain substring tests on the upper-cased text, so a keyword inside a
            // longer word also counts. For example, "LIFTER" passes through "LIFT".
            if (n.Contains("MOTRONIC") || n.Contains("BOSCH") || n.Contains("MARELLI") || n.Contains("BILSTEIN") ||
                n.Contains("DIGITEK") || n.Contains("AIRBAG") || n.Contains("ABS") || n.Contains("SUSP") ||
                n.Contains("CLIMA") || n.Contains("COND") || n.Contains("GEAR") || n.Contains("CAMBIO") ||
                n.Contains("INJECTION") || n.Contains("IGNITION") || n.Contains("ALARM") || n.Contains("WINDOW") || n.Contains("LIFT"))
            {
                return true;
            }

            return false;
        }

        private static string TranslateCommonEcuName(string name, string lang)
        {
            // Only the five language names tested below are translated. Any other language gets
            // the cleaned name back unchanged.
            string s = CleanText(name);
            if (string.IsNullOrEmpty(s)) return s;

            bool da = lang == "Dansk";
            bool fr = lang == "Français";
            bool es = lang == "Español";
            bool de = lang == "Deutsch";
            bool en = lang == "English";
            if (!da && !fr && !es && !de && !en) return s;

            string result = s;
            // English, Danish and Spanish share one block, with the replacement picked per
            // language in each call. Apart from the abbreviation rule, the patterns have no word
            // boundaries and also match inside longer words.
            if (en || da || es)
            {
                result = System.Text.RegularExpressions.Regex.Replace(result, "sospensioni", da ? "suspensions" : es ? "suspensiones" : "suspensions", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "sospensione", da ? "suspension" : es ? "suspensión" : "suspension", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, @"\bsosp\.?\b", da ? "affjedring" : es ? "suspensiones" : "suspensions", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                // The Spanish choice maps "cambio" to itself, so Spanish names keep that word.
                result = System.Text.RegularExpressions.Regex.Replace(result, "cambio", da ? "gearbox" : es ? "cambio" : "gearbox", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "cruscotto", da ? "instrument cluster" : es ? "cuadro instrumentos" : "instrument cluster", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "sollevatore", da ? "lifter" : es ? "elevador" : "lifter", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "condizionatore|cond\\.", da ? "klimaanlæg" : es ? "climatizador" : "air conditioning", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "alzacristallo", da ? "window lift" : es ? "elevalunas" : "window lift", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            if (fr)
            {
                // Left alternatives are tried first at each position. Both words map to the same
                // French text, so their order does not change the result.
                result = System.Text.RegularExpressions.Regex.Replace(result, "sospensioni|sospensione", "suspensions", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "cambio", "boîte de vitesses", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "cruscotto", "combiné instruments", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "sollevatore", "élévateur", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "condizionatore|cond\\.", "climatisation", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "alzacristallo", "lève-vitre", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            if (de)
            {
                // The German block mirrors the French one, so each Italian term has exactly one
                // German replacement.
                result = System.Text.RegularExpressions.Regex.Replace(result, "sospensioni|sospensione", "Aufhängungen", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "cambio", "Getriebe", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "cruscotto", "Kombiinstrument", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "sollevatore", "Heber", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "condizionatore|cond\\.", "Klimaanlage", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                result = System.Text.RegularExpressions.Regex.Replace(result, "alzacristallo", "Fensterheber", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return result.Trim();
        }

        private bool IsProLicense()
        {
            // These four wrappers forward directly to LicenseManager. The composite checks below
            // build on them.
            return LicenseManager.HasProFullAccess();
        }

        private bool HasAddOnActuatorAccess()
        {
            return LicenseManager.HasAddOnActuators();
        }

        private bool HasAddOnCycleAccess()
        {
            return LicenseManager.HasAddOnCycles();
        }

        private bool HasAddOnHelpAccess()
        {
            return LicenseManager.HasAddOnHelp();
        }

        private bool HasModelLicenseAccessForCurrentSelection()
        {
            // PRO bypass stays first. Otherwise a Model License unlocks
            // only its own model/brand through the vehicle-access list.
            if (LicenseManager.HasProFullAccess())
            {
                return true;
            }

            // The vehicle is taken from the current selection first, then from the model combo.
            // Any exception from reading the combo leaves it null, which sends the check to the
            // name-based path.
            VehicleItem vehicle = null;
            try
            {
                vehicle = _currentVehicle != null ? _currentVehicle : (_modelCombo == null ? null : _modelCombo.SelectedItem as VehicleItem);
            }
            catch
            {
            }

            if (vehicle != null)
            {
                return LicenseManager.HasVehicleAccess(vehicle);
            }

            // The name lookup is used only when no VehicleItem is available. An empty name denies
            // access instead of querying LicenseManager.
            string modelName = CurrentSelectedModelNameForLicense();
            if (string.IsNullOrWhiteSpace(modelName))
            {
                return false;
            }

            return LicenseManager.HasModelAccess(modelName);
        }

        /// <summary>
        /// The checks are evaluated left to right and stop at the first grant. The model check is
        /// the last one and also repeats the full-access test.
        /// </summary>
        private bool HasHelpAccess()
        {
            // User Manual / Help is treated like a model-safe feature.  A no-DTC,
            // no-actuator Model License may open the manual/help for its own model.
            return LicenseManager.HasProFullAccess() || HasAddOnHelpAccess() || HasModelLicenseAccessForCurrentSelection();
        }

        /// <summary>
        /// Gives exactly the same result as the model licence check, including its full-access
        /// bypass.
        /// </summary>
        private bool HasParameterAccessForCurrentSelection()
        {
            // Parameters are non-control live data. A model-only license may use
            // parameters for its own model while actuators/cycles still require the
            // separate PRO Add-On Bundle.
            return HasModelLicenseAccessForCurrentSelection();
        }

        /// <summary>
        /// Always returns true, whatever the licence state.
        /// </summary>
        private bool HasFaultDefinitionAccessForCurrentSelection()
        {
            // Model-only licenses are allowed to read DTCs for the selected model.
            return true;
        }

        private string CurrentSelectedModelNameForLicense()
        {
            try
            {
                // Tries four sources in turn: the current vehicle's name, the combo's selected
                // item, the loaded definition's vehicle, and finally the combo text with its plug
                // suffix stripped. Any exception returns an empty string.
                if (_currentVehicle != null && !string.IsNullOrWhiteSpace(_currentVehicle.name))
                {
                    return _currentVehicle.name;
                }

                VehicleItem selected = _modelCombo == null ? null : _modelCombo.SelectedItem as VehicleItem;
                if (selected != null && !string.IsNullOrWhiteSpace(selected.name))
                {
                    return selected.name;
                }

                if (_currentDefinition != null && !string.IsNullOrWhiteSpace(_currentDefinition.vehicle))
                {
                    return _currentDefinition.vehicle;
                }

                if (_modelCombo != null && !string.IsNullOrWhiteSpace(_modelCombo.Text))
                {
                    return StripModelPlugSuffix(_modelCombo.Text);
                }
            }
            catch
            {
            }
            return string.Empty;
        }

        private bool HasActuatorAccess()
        {
            // The actuator and cycle checks never consult the model licence. A model-only licence
            // therefore gets neither without full access or the matching add-on.
            return IsProLicense() || HasAddOnActuatorAccess();
        }

        private bool HasCycleAccess()
        {
            return IsProLicense() || HasAddOnCycleAccess();
        }

        private bool HasFunctionGroupAccess(SafeFunctionPlan plan)
        {
            // A null plan is denied. A programming/coding or ProOnly plan always needs the
            // programming PRO check, even when its Cycle flag is also set. Other plans go to
            // actuator access, or to cycle access when Cycle is true. For example, a plan with
            // Cycle true and both other flags false resolves through HasCycleAccess.
            if (plan == null) return false;

            if (plan.ProgrammingCodingProcedure || plan.ProOnly)
            {
                return HasProgrammingCodingProAccess();
            }

            if (!plan.Cycle)
            {
                return HasActuatorAccess();
            }

            return HasCycleAccess();
        }
    }
}
