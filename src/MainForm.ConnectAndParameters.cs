/*
 * Connects the selected vehicle control unit by trying routes in a fixed order: disconnect,
 * all-scan, simulation, native provider, and then a real J2534 adapter. The real adapter uses
 * either a mapped SDx plan or the definition's ISO9141 settings. Every successful route sets both
 * _vciConnected and _ecuConnected, unlocks the catalogue and tries to read the VIN. Parameter
 * reads then deserialize backend JSON into the parameter grid, and every helper below relies on
 * its fixed column layout: 0 name, 1 value, 2 unit, 3 minimum, 4 maximum, 5 address, 7 graph
 * check. Running minimum and maximum values are kept in the grid cells and, while recording is on,
 * in _liveRecordMin and _liveRecordMax next to the recorded points. Graph and view helpers turn
 * the column-7 checks into lists of row indexes, falling back to a single row when nothing is
 * checked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Globalization;
using ElvaVan.App;

namespace ElvaVan
{
    public sealed partial class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Acts as a toggle: when already connected it tears the session down but keeps the
        /// Model/ECU selection, otherwise it returns from the first route that applies. Every
        /// failing path clears both connection flags and refreshes the lights, so the screen never
        /// keeps showing a connected state after a failed attempt.
        /// </summary>
        private void ConnectSelectedEcu()
        {
            // The disconnect path runs first, so pressing Connect while connected always
            // disconnects, whatever mode is selected.
            if (_ecuConnected)
            {
                // StartLive is called only while the live timer is enabled, and before
                // Backend.Close, so it still runs while the adapter is open.
                if (_liveTimer.Enabled) StartLive();
                AppendLog("Disconnect ECU requested.");
                AppendLog("Close J2534: " + Backend.Close());
                // Both flags are cleared before the definition and catalogue are reset, so the
                // reset helpers see a disconnected state.
                _ecuConnected = false;
                _vciConnected = false;
                ClearActiveIsoRoute();
                // Keep the selected Model/ECU combination on-screen and in _currentCatalogEcu.
                // Only remove the loaded ECU definition/J2534 route so the next Connect ECU
                // reloads the same selected model+ECU cleanly without requiring a re-select.
                ClearCurrentEcuDefinition("disconnect-keep-selection");
                ResetCatalogueUntilEcuConnected("disconnect-clear-definition-keep-selection");
                UpdateConnectionLights();
                ApplyLanguage();
                // The VIN field and window title are cleared so the previous vehicle's VIN does
                // not carry into the next session.
                ClearVinField();
                UpdateWindowTitleWithVin();
                // Redraws the ECU panel from the kept selection after the loaded definition was
                // cleared.
                if (_currentVehicle != null && _currentCatalogEcu != null) ShowEcuInfo(_currentVehicle, _currentCatalogEcu);
                SetStatus("ECU disconnected. Model/ECU selection kept; ECU definition cleared and will reload before next ECU init.");
                AppendLog("Disconnect ECU: Model/ECU selection kept; ECU definition cleared.");
                return;
            }
            // Every connect route needs both a vehicle and a catalogue ECU; without them the
            // method stops before any backend call.
            if (_currentVehicle == null || _currentCatalogEcu == null)
            {
                if (_faultStatusLabel != null) _faultStatusLabel.Text = "Select Model/ECU first";
                SetStatus("Select Model and ECU before Connect ECU.");
                AppendLog("Connect ECU blocked: no Model/ECU selected.");
                SetActionStatus(TextFunctionBlocked(), Color.Firebrick);
                return;
            }
            // All-scan has its own connect routine and skips the definition loading done by the
            // other routes.
            if (IsAllScanSelection())
            {
                ConnectAllObd2Scan();
                return;
            }
            if (IsSimulationMode())
            {
                // A failed definition load reports the same message as a missing selection and
                // leaves the connection flags as they were.
                if (!LoadSelectedEcuDefinitionForConnection())
                {
                    SetStatus("Select Model and ECU before Connect ECU.");
                    return;
                }
                // For forward-only or unmapped definitions the simulation only logs the decision
                // and then carries on connecting.
                if (IsBackendForwardOrNotMappedForwardOnlyDefinition())
                {
                    AppendLog("Simulation SOURCE/not-mapped connect: no native TX; catalogue opens for review and live vehicle communication tagging only.");
                    LogRuntimeBackendForwardDecision("Simulation Connect ECU");
                }
                if (SdxNetConnectHandler.IsSdxNet(_currentDefinition))
                {
                    // The last argument is true here and false in the real-adapter branch, and
                    // missing names are passed as null. Simulation needs only the plan result
                    // MappedInitTxRxAllowed, while the real branch also requires TxAllowed.
                    SdxNetConnectPlan sdxPlanSimulation = SdxNetConnectHandler.BuildPlan(_currentDefinition, _currentVehicle != null ? _currentVehicle.name : null, _currentCatalogEcu != null ? _currentCatalogEcu.name : null, true);
                    AppendLog(sdxPlanSimulation.Log);
                    if (sdxPlanSimulation.Result != SdxNetConnectResult.MappedInitTxRxAllowed)
                    {
                        _vciConnected = false;
                        _ecuConnected = false;
                        UpdateConnectionLights();
                        SetStatus("SDx simulation connect blocked: invalid init metadata. See Log.");
                        AppendLog("SDx Connect: " + sdxPlanSimulation.Result + ". Simulation catalogue not unlocked.");
                        return;
                    }
                }
                // Simulation makes no backend call: it captures the route, sets both flags
                // directly and then unlocks the catalogue.
                CaptureActiveIsoRouteFromSelection();
                _vciConnected = true;
                _ecuConnected = true;
                UpdateConnectionLights();
                ApplyLanguage();
                AddInfoRow("connection", "Simulation ECU connected - Backend capture/forward available");
                AddIsoSessionInfoRow(_currentCatalogEcu);
                AppendLog("ISO/KWP simulation session selected: " + GetIsoSessionInfoValue());
                // Connection rows are moved to the top after all info rows are added, a step every
                // successful route repeats.
                EnsureCurrentConnectionInfoRowsOnTop();
                UnlockCatalogueAfterEcuConnect("simulation");
                SetStatus("Simulation ECU connected. Simulation function list is now available.");
                AppendLog("Simulation ECU connect: virtual OK / simulation function list unlocked.");
                TryDetectVinFromConnectedEcu();
                return;
            }
            if (IsNativeProviderMode())
            {
                if (!LoadSelectedEcuDefinitionForConnection())
                {
                    SetStatus("Select Model and ECU before Connect ECU.");
                    return;
                }
                // The detection result is refreshed before it is checked, and a null last result
                // counts as not detected.
                RefreshNativeProviderStatus(false);
                bool nativeOk = _nativeProviderLastResult != null && _nativeProviderLastResult.Detected;
                if (!nativeOk)
                {
                    _vciConnected = false;
                    _ecuConnected = false;
                    UpdateConnectionLights();
                    SetStatus("Native provider missing. Install the original/native driver/software first; SDx does not install drivers.");
                    AppendLog("Native Provider Connect blocked: " + SelectedNativeBackendProfile() + " missing/not detected.");
                    return;
                }
                // Once the provider is detected, this path sets both flags without any J2534
                // traffic.
                CaptureActiveIsoRouteFromSelection();
                _vciConnected = true;
                _ecuConnected = true;
                UpdateConnectionLights();
                ApplyLanguage();
                AddInfoRow("connection", "Native Provider / Original Backend armed - " + SelectedNativeBackendProfile());
                AddInfoRow("native_provider", "Detected / Not verified - live action/procedure pages unlocked");
                AddIsoSessionInfoRow(_currentCatalogEcu);
                EnsureCurrentConnectionInfoRowsOnTop();
                UnlockCatalogueAfterEcuConnect("native-provider-original-backend");
                SetStatus("Native Provider ECU context armed. Actions, cycles, and procedures are unlocked through existing SDx SafetyGate/provider routing.");
                AppendLog("Native Provider Connect: profile=" + SelectedNativeBackendProfile() + "; detected=true; raw legacy execution=false; actions-procedures=unlocked.");
                TryDetectVinFromConnectedEcu();
                return;
            }
            // From here the route is the real J2534 adapter picked in the device combo. An item
            // that is not a JDeviceInfo is treated the same as no selection.
            JDeviceInfo d = _deviceCombo.SelectedItem as JDeviceInfo;
            if (d == null)
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("No J2534 VCI selected.");
                return;
            }
            // Settings are saved before the definition loads, so they are kept even if the
            // connection fails later.
            SaveSettings();
            if (!LoadSelectedEcuDefinitionForConnection())
            {
                SetStatus("Select Model and ECU before Connect ECU.");
                return;
            }
            if (IsBackendForwardOrNotMappedForwardOnlyDefinition())
            {
                AppendLog("Vehicle communication: selected ECU will open a native J2534 ISO9141 channel for live communication.");
                LogRuntimeBackendForwardDecision("Real Connect ECU");
            }
            // An SDx definition never reaches the ISO9141 code below. It either hands over to
            // ConnectSdxNetMappedRealWorld or ends blocked with both flags cleared and nothing
            // sent.
            if (SdxNetConnectHandler.IsSdxNet(_currentDefinition))
            {
                SdxNetConnectPlan sdxPlanReal = SdxNetConnectHandler.BuildPlan(_currentDefinition, _currentVehicle != null ? _currentVehicle.name : null, _currentCatalogEcu != null ? _currentCatalogEcu.name : null, false);
                AppendLog(sdxPlanReal.Log);
                if (sdxPlanReal.Result == SdxNetConnectResult.MappedInitTxRxAllowed && sdxPlanReal.TxAllowed)
                {
                    ConnectSdxNetMappedRealWorld(d, sdxPlanReal);
                    return;
                }
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                // BlockedInvalidInit gets its own message, and every other result that cannot be
                // opened shares the generic one.
                if (sdxPlanReal.Result == SdxNetConnectResult.BlockedInvalidInit)
                {
                    SetStatus("SDx ECU connect blocked: invalid/missing mapped init profile. No J2534 TX performed.");
                    AppendLog("SDx Connect: BLOCKED_INVALID_INIT. Correct the mapped 1:1 profile before activation.");
                    return;
                }
                SetStatus("SDx ECU connect blocked: mapped init profile is not openable. No J2534 TX performed.");
                AppendLog("SDx Connect: " + sdxPlanReal.Result + ". No TX performed.");
                return;
            }
            // Baud defaults to 9600 and is replaced only by a positive definition value. For
            // example, 10400 is used as is, while 0 keeps 9600.
            uint baud = 9600;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.baud > 0) baud = (uint)_currentDefinition.j2534.baud;
            // The slow-init address starts at 0x10 and is parsed from the definition with 0x10 as
            // fallback. The selected ISO route is applied last, so it has the final say.
            uint addr = 0x10;
            if (_currentDefinition != null && _currentDefinition.j2534 != null && _currentDefinition.j2534.slowInitAddress != null)
                addr = ParseUInt(_currentDefinition.j2534.slowInitAddress, 0x10);
            addr = GetSelectedIsoRouteSlowInitAddress(addr);
            AppendLog("Connect ECU started: " + d.name);
            AppendLog("ISO/KWP init using selected ISO address: " + GetSelectedIsoRouteDisplay() + " / 5-baud init address 0x" + addr.ToString("X2"));
            AppendLog("DLL: " + d.dll);
            // Each backend call returns JSON text, which is logged word for word and then checked
            // with JsonOk or JsonBool.
            string open = Backend.OpenDll(d.dll);
            AppendLog("PassThruOpen: " + open);
            if (!JsonOk(open))
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("Connect ECU failed. See Log.");
                return;
            }
            // The ISO9141 connect uses the chosen baud. A failure here clears both flags even
            // though the DLL open succeeded.
            string conn = Backend.TestIso9141(baud);
            AppendLog("ISO9141 connect @ " + baud + ": " + conn);
            if (!JsonOk(conn))
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("Connect ECU failed at ISO9141 connect. See Log.");
                return;
            }
            // After a good ISO9141 connect the adapter counts as connected, but the ECU does not
            // until the 5-baud init result is known.
            _vciConnected = true;
            _ecuConnected = false;
            UpdateConnectionLights();
            // The K-line probe result is kept so it can be shown as a traffic_probe row if init is
            // not confirmed.
            string kline = Backend.KLineActivityProbe();
            AppendLog("K-line physical TX probe: " + kline);
            string init = Backend.TryFiveBaud(addr);
            AppendLog("5-baud init address 0x" + addr.ToString("X2") + ": " + init);
            // When initOk is false the ECU is still marked connected and the catalogue unlocked.
            // This case gets its own reason string and an init_warning row.
            if (!JsonBool(init, "initOk"))
            {
                CaptureActiveIsoRouteFromSelection();
                _vciConnected = true;
                _ecuConnected = true;
                UpdateConnectionLights();
                ApplyLanguage();
                AddInfoRow("connection", "Real VCI communication check - ECU init not confirmed");
                AddIsoSessionInfoRow(_currentCatalogEcu);
                AddInfoRow("traffic_probe", kline);
                AddInfoRow("init_warning", "5-baud init not confirmed; execution clicks run read-only communication checks");
                EnsureCurrentConnectionInfoRowsOnTop();
                UnlockCatalogueAfterEcuConnect("real-vci-backend-forward-txrx-audit");
                AppendLog("Vehicle communication: ECU init was not confirmed, but the native J2534 channel remains open for read-only communication checks.");
                SetStatus("Real VCI communication check active. ECU init was not confirmed, but function clicks will run measurable read-only J2534 communication checks.");
                TryDetectVinFromConnectedEcu();
                return;
            }
            // With a definition present, a traffic probe runs for its protocol family, or
            // "unknown" when there is no protocol block. The protocol address becomes an
            // init_address row only when FormatValue returns a non-empty string.
            if (_currentDefinition != null)
            {
                string family = _currentDefinition.protocol != null ? _currentDefinition.protocol.family : "unknown";
                string initAddr = _currentDefinition.protocol != null ? FormatValue(_currentDefinition.protocol.address) : "";
                string traffic = Backend.ProtocolTrafficProbe(family);
                AppendLog("Protocol traffic probe: " + traffic);
                CaptureActiveIsoRouteFromSelection();
                _vciConnected = true;
                _ecuConnected = true;
                UpdateConnectionLights();
                ApplyLanguage();
                AddInfoRow("connection", TextEcuInitConfirmed());
                AddIsoSessionInfoRow(_currentCatalogEcu);
                AddInfoRow("protocol_engine", family + " / " + TextReadOnly());
                AddInfoRow("traffic_probe", traffic);
                if (!string.IsNullOrEmpty(initAddr)) AddInfoRow("init_address", initAddr);
                EnsureCurrentConnectionInfoRowsOnTop();
                UnlockCatalogueAfterEcuConnect("real-vci-definition");
                SetStatus("ECU connected/initialized. Functions are available; live vehicle communication is used for real diagnostic reads.");
                TryDetectVinFromConnectedEcu();
                return;
            }
            // Reached only when init succeeded but _currentDefinition is null after loading. No
            // probe runs and no info rows are added here.
            CaptureActiveIsoRouteFromSelection();
            _vciConnected = true;
            _ecuConnected = true;
            UpdateConnectionLights();
            UnlockCatalogueAfterEcuConnect("real-vci-generic-init");
            SetStatus("ECU init confirmed. Functions are available; select model/ECU before diagnostic actions.");
            TryDetectVinFromConnectedEcu();
        }

        /// <summary>
        /// Runs the real-adapter sequence with the plan's stored values: open the DLL, connect at
        /// the mapped baud, probe the K-line, run the 5-baud init at the mapped address, then probe
        /// traffic. ConnectSelectedEcu calls it only after the plan allowed sending, and the plan
        /// is checked again here.
        /// </summary>
        private void ConnectSdxNetMappedRealWorld(JDeviceInfo d, SdxNetConnectPlan plan)
        {
            // The guard re-checks the plan so that a direct call cannot open the DLL without a
            // plan that allows sending.
            if (d == null || plan == null || !plan.TxAllowed)
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("SDx mapped connect blocked: no valid mapped communication plan.");
                AppendLog("SDx Part2: blocked before OpenDll because mapped plan was not ready.");
                return;
            }

            // Both values come from the plan as stored, and only the address is cut to its low
            // byte. For example, an Addressword of 0x0133 gives 0x33.
            uint mappedBaud = (uint)plan.Baudrate;
            uint mappedInitAddress = (uint)(plan.Addressword & 0xFF);

            AppendLog("SDx Part2 real-world activation started: " + d.name);
            AppendLog("SDx mapped protocol: " + (plan.ProtocolText ?? "<unknown>"));
            AppendLog("SDx mapped baud: " + plan.Baudrate + " (stored value, no coercion)");
            AppendLog("SDx mapped addressword: 0x" + mappedInitAddress.ToString("X2") + " (stored value, no classic ISO2 reuse)");
            // The tester address is likewise logged and shown as its low byte in two hex digits.
            AppendLog("SDx mapped testerAdr: 0x" + ((plan.TesterAdr & 0xFF).ToString("X2")));
            AppendLog("SDx mapped keyport: " + plan.Keyport);
            AppendLog("SDx mapped startDiagnosticSession: " + (string.IsNullOrWhiteSpace(plan.StartDiagnosticSession) ? "(none)" : plan.StartDiagnosticSession));
            AppendLog("DLL: " + d.dll);

            string open = Backend.OpenDll(d.dll);
            AppendLog("PassThruOpen: " + open);
            if (!JsonOk(open))
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("Vehicle connection failed. See Log.");
                return;
            }

            // There is intentionally no fallback to 9600 or classic ISO2/startHex here.
            string conn = Backend.TestIso9141(mappedBaud);
            AppendLog("SDx mapped ISO/KWP connect @ " + plan.Baudrate + ": " + conn);
            if (!JsonOk(conn))
            {
                _vciConnected = false;
                _ecuConnected = false;
                UpdateConnectionLights();
                SetStatus("SDx connect failed at mapped ISO/KWP connect. Stored baud was used exactly; no fallback/coercion was attempted.");
                return;
            }

            // The same staged state as the non-mapped path: the adapter is connected, and the ECU
            // waits for the init result.
            _vciConnected = true;
            _ecuConnected = false;
            UpdateConnectionLights();

            string kline = Backend.KLineActivityProbe();
            AppendLog("SDx K-line physical TX probe: " + kline);

            string init = Backend.TryFiveBaud(mappedInitAddress);
            AppendLog("SDx mapped init address 0x" + mappedInitAddress.ToString("X2") + ": " + init);
            // An unconfirmed mapped init still opens the catalogue in read-only check mode, under
            // its own reason string.
            if (!JsonBool(init, "initOk"))
            {
                CaptureActiveIsoRouteFromSelection();
                _vciConnected = true;
                _ecuConnected = true;
                UpdateConnectionLights();
                ApplyLanguage();
                AddInfoRow("connection", "Mapped Real VCI communication check - ECU init not confirmed");
                AddIsoSessionInfoRow(_currentCatalogEcu);
                AddInfoRow("traffic_probe", kline);
                AddInfoRow("init_warning", "mapped 5-baud init not confirmed; execution clicks run read-only communication checks");
                EnsureCurrentConnectionInfoRowsOnTop();
                UnlockCatalogueAfterEcuConnect("mapped-real-vci-backend-forward-txrx-audit");
                AppendLog("Vehicle communication: mapped ECU init was not confirmed, but the native J2534 channel remains open for read-only communication checks.");
                SetStatus("Mapped Real VCI communication check active. ECU init was not confirmed, but function clicks will run measurable read-only J2534 communication checks.");
                TryDetectVinFromConnectedEcu();
                return;
            }

            // The protocol text, or "SDx" when it is null, names the family for the traffic probe
            // and for the sdx_protocol row.
            string traffic = Backend.ProtocolTrafficProbe(plan.ProtocolText ?? "SDx");
            AppendLog("SDx protocol traffic probe: " + traffic);

            _vciConnected = true;
            _ecuConnected = true;
            UpdateConnectionLights();
            ApplyLanguage();
            // On success every mapped setting is written as an info row, so the baud, address
            // word, tester address, keyport and start session can be checked on screen.
            AddInfoRow("connection", "SDx mapped vehicle communication active");
            AddInfoRow("sdx_protocol", plan.ProtocolText ?? "SDx");
            AddInfoRow("sdxnet_baud", plan.Baudrate.ToString());
            AddInfoRow("sdxnet_addressword", "0x" + mappedInitAddress.ToString("X2"));
            AddInfoRow("sdxnet_tester", "0x" + ((plan.TesterAdr & 0xFF).ToString("X2")));
            AddInfoRow("sdxnet_keyport", plan.Keyport.ToString());
            AddInfoRow("sdxnet_start_session", string.IsNullOrWhiteSpace(plan.StartDiagnosticSession) ? "(none)" : plan.StartDiagnosticSession);
            AddInfoRow("traffic_probe", traffic);
            EnsureCurrentConnectionInfoRowsOnTop();
            UnlockCatalogueAfterEcuConnect("sdx-net-mapped-real-world");
            SetStatus("SDx ECU connected with mapped 1:1 init profile. Vehicle communication active; no classic ISO2/startHex was used.");
            TryDetectVinFromConnectedEcu();
        }
        /// <summary>
        /// Wraps ConnectSelectedEcu in a busy window. The label is picked from _ecuConnected before
        /// the call because ConnectSelectedEcu flips that flag. The finally block closes the window
        /// even if connecting throws, passing along whether it was shown.
        /// </summary>
        private void ConnectSelectedEcuWithProgress()
        {
            bool progressVisible = false;
            try
            {
                string label = _ecuConnected ? "Disconnecting ECU..." : "Connecting ECU...";
                progressVisible = BeginBusyWindow(label);
                ConnectSelectedEcu();
            }
            finally
            {
                EndBusyWindow(progressVisible);
            }
        }
        /// <summary>
        /// Reads one batch of live values and merges it into the parameter grid. The flag decides
        /// whether the view switches to the parameter page and which name is used in logs and
        /// backend routing.
        /// </summary>
        private void ReadParameterSnapshot(bool switchToParameters)
        {
            // Nothing runs until the catalogue is connected, and the model license check comes
            // after that.
            if (!EnsureCatalogueConnectedForMainDiagnostics("Read Parameters")) return;
            if (!HasParameterAccessForCurrentSelection())
            {
                // A locked model replaces the whole grid with a single placeholder row instead of
                // values.
                if (switchToParameters) ShowMiddleView("params");
                if (_paramGrid != null)
                {
                    _paramGrid.Rows.Clear();
                    _paramGrid.Rows.Add(ParameterRowValues(ManualFunctionTranslation("Parameters locked", SelectedDisplayLanguageCode()), TextParametersLockedForModel(), string.Empty, "--", "--", string.Empty, false));
                }
                SetStatus(TextParametersLockedForModel());
                AppendLog("Parameters blocked by model license: " + CurrentSelectedModelNameForLicense());
                return;
            }
            if (switchToParameters) ShowMiddleView("params");
            // All-scan shows definition rows grouped by ECU. Outside simulation it also sends one
            // read but only logs the reply, so no values reach the grid.
            if (IsAllScanSelection())
            {
                LoadAllObd2ParameterDefinitionRows();
                if (!IsSimulationMode())
                {
                    string anyJson = Backend.ReadLiveData(_currentDefinitionPath ?? string.Empty);
                    AppendLog("ALL OBD2 Read Parameters communication check: " + anyJson);
                    AppendReadProbeExecutionTrace("ALL OBD2 Read Parameters", anyJson);
                }
                SetStatus("ALL OBD2 parameters grouped by ECU. Run a specific ECU for live ECU values.");
                return;
            }
            if (!IsSimulationMode())
            {
                // Outside simulation a backend-forward route may handle the read entirely; when it
                // does, the method returns here.
                if (TryRouteDiagnosticReadViaBackendForward(switchToParameters ? "parameters" : "live-data", switchToParameters ? "Read Parameters" : "Live Data")) return;
            }
            if (_currentDefinition == null)
            {
                SetStatus("Select an ECU with converted J2534 definition before reading parameters.");
                return;
            }
            // A null definition path is sent as an empty string.
            string json = Backend.ReadLiveData(_currentDefinitionPath ?? string.Empty);
            AppendLog("Read Parameters: " + json);
            AppendReadProbeExecutionTrace(switchToParameters ? "Read Parameters" : "Live Data", json);
            try
            {
                LiveReadResult result = _json.Deserialize<LiveReadResult>(json);
                // A missing or empty value list ends with the backend's message when there is one,
                // and the grid stays as it was.
                if (result == null || result.values == null || result.values.Count == 0)
                {
                    SetStatus(result != null && !string.IsNullOrEmpty(result.message) ? result.message : "No parameter data returned.");
                    return;
                }
                // Items are merged in display-name order, ignoring case. Null items sort under an
                // empty name and are skipped inside the loop.
                foreach (LiveValueItem item in System.Linq.Enumerable.OrderBy<LiveValueItem, string>(result.values, x => DisplayParameterName(x != null ? x.name : string.Empty), StringComparer.OrdinalIgnoreCase))
                {
                    if (item == null) continue;
                    string displayName = DisplayParameterName(item.name);
                    bool updated = false;
                    double numeric;
                    bool hasNumeric = TryParseDoubleInvariant(item.value, out numeric);
                    // A row matches on display name, ignoring case, and only the first match is
                    // updated. A missing unit or address keeps the cell's current text.
                    foreach (DataGridViewRow row in _paramGrid.Rows)
                    {
                        if (string.Equals(Convert.ToString(row.Cells[0].Value), displayName, StringComparison.OrdinalIgnoreCase))
                        {
                            row.Cells[1].Value = item.value;
                            row.Cells[2].Value = item.unit ?? Convert.ToString(row.Cells[2].Value);
                            // Minimum and maximum move only for numeric values, so a text reading
                            // such as OFF leaves them unchanged.
                            if (hasNumeric) UpdateParameterGridMinMax(row, numeric);
                            row.Cells[5].Value = item.address ?? Convert.ToString(row.Cells[5].Value);
                            ApplyParameterGraphCell(row);
                            updated = true;
                            break;
                        }
                    }
                    if (!updated)
                    {
                        // A new row starts with minimum equal to maximum at the first reading,
                        // with at most three decimals, so 12.34567 shows as 12.346. Non-numeric
                        // readings show "--" in both cells.
                        string minimum = hasNumeric ? numeric.ToString("0.###", CultureInfo.InvariantCulture) : "--";
                        string maximum = minimum;
                        int addedIndex = _paramGrid.Rows.Add(ParameterRowValues(displayName, item.value, item.unit ?? string.Empty, minimum, maximum, item.address ?? string.Empty, false));
                        if (addedIndex >= 0 && addedIndex < _paramGrid.Rows.Count) ApplyParameterGraphCell(_paramGrid.Rows[addedIndex]);
                    }
                }
                // Recording runs after the grid merge and uses the list in its original, unsorted
                // order.
                RecordLiveDataValues(result.values);

                // Each item's name and value are searched together for a VIN, and only the first
                // plausible one is applied. That VIN also updates the info rows and the report; the
                // ECU combo is re-sorted only when it differs from the VIN already shown, because
                // the re-sort reselects the ECU and reloads this grid with placeholders.
                foreach (LiveValueItem x in result.values)
                {
                    if (x == null) continue;
                    string vin = ExtractVin((x.name ?? string.Empty) + " " + (x.value ?? string.Empty));
                    if (IsPlausibleVin(vin))
                    {
                        bool vinChanged = !string.Equals(VinFromTextBoxOrEmpty(), vin, StringComparison.OrdinalIgnoreCase);
                        SetVinTextBoxValue(vin, true);
                        int rowIndex = 0;
                        UpsertInfoRowAtTop(ref rowIndex, "vehicle_vin", vin);
                        RecordLocalExecutionReportEvent("VIN", "Vehicle VIN", vin, true);
                        RefreshVinFromDetection();
                        if (vinChanged) TryResortEcuComboForVin();
                        break;
                    }
                }
                SetStatus("Parameter snapshot updated.");
            }
            catch (Exception ex)
            {
                // Any deserialization or grid error ends here, and rows already updated in this
                // pass keep their new values.
                AppendLog("Parameter parse error: " + ex.Message);
                SetStatus("Parameter read returned invalid data. See Log.");
            }
        }

        /// <summary>
        /// Adds a point for each numeric value while the record switch is on. When rows are checked
        /// or selected, only those names are recorded; otherwise every name is.
        /// </summary>
        private void RecordLiveDataValues(List<LiveValueItem> values)
        {
            try
            {
                if (_liveRecordSwitch == null || !_liveRecordSwitch.Checked) return;
                if (values == null || values.Count == 0) return;
                // The name set ignores case, and an empty set means no filter.
                HashSet<string> selectedNames = SelectedLiveParameterNames();
                // One timestamp is shared by every point of the batch, so the values line up as
                // one sample.
                DateTime now = DateTime.Now;
                foreach (LiveValueItem item in values)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.name)) continue;
                    string displayName = DisplayParameterName(item.name);
                    if (selectedNames.Count > 0 && !selectedNames.Contains(displayName)) continue;
                    double numeric;
                    // Non-numeric values are skipped entirely: they add no point and do not touch
                    // the minimum or maximum.
                    if (!TryParseDoubleInvariant(item.value, out numeric)) continue;

                    // Keeps running extremes per name. A name first seen at 5 stores 5/5, a later
                    // 3 gives 3/5, and then 8 gives 3/8. Each point stores the extremes as of its
                    // own sample.
                    double min = numeric;
                    double max = numeric;
                    if (_liveRecordMin.ContainsKey(displayName)) min = Math.Min(_liveRecordMin[displayName], numeric);
                    if (_liveRecordMax.ContainsKey(displayName)) max = Math.Max(_liveRecordMax[displayName], numeric);
                    _liveRecordMin[displayName] = min;
                    _liveRecordMax[displayName] = max;

                    _liveRecordingPoints.Add(new LiveRecordPoint()
                    {
                        Time = now,
                        Name = displayName,
                        Value = numeric,
                        Unit = item.unit ?? string.Empty,
                        Min = min,
                        Max = max
                    });
                    // The grid minimum and maximum are widened as well. Repeating the value
                    // already applied by ReadParameterSnapshot leaves them unchanged.
                    UpdateParameterGridMinMaxByName(displayName, numeric);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and the rest of the batch is dropped, but points added before
                // the failure stay.
                AppendLog("Live Data recording error: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds the first row whose name cell equals the name, ignoring case, and widens its
        /// minimum and maximum. No match means nothing changes, and errors are swallowed.
        /// </summary>
        private void UpdateParameterGridMinMaxByName(string name, double numeric)
        {
            try
            {
                if (_paramGrid == null || string.IsNullOrWhiteSpace(name)) return;
                foreach (DataGridViewRow row in _paramGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    if (!string.Equals(Convert.ToString(row.Cells[0].Value), name, StringComparison.OrdinalIgnoreCase)) continue;
                    UpdateParameterGridMinMax(row, numeric);
                    break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Widens the minimum and maximum cells to include the new value. The row needs at least
        /// five cells because cells 3 and 4 are written.
        /// </summary>
        private void UpdateParameterGridMinMax(DataGridViewRow row, double numeric)
        {
            try
            {
                if (row == null || row.Cells.Count < 5) return;
                double min;
                double max;
                bool hasMin = TryParseDoubleInvariant(Convert.ToString(row.Cells[3].Value), out min);
                bool hasMax = TryParseDoubleInvariant(Convert.ToString(row.Cells[4].Value), out max);
                // A cell that does not parse, such as the "--" placeholder, is seeded with the new
                // value. For example, "--"/"--" with 4.2 gives 4.2/4.2, and "2"/"7" with 9 gives
                // 2/9.
                if (!hasMin) min = numeric;
                if (!hasMax) max = numeric;
                min = Math.Min(min, numeric);
                max = Math.Max(max, numeric);
                // Written in invariant culture with at most three decimals, so the cells parse
                // back through TryParseDoubleInvariant on the next update.
                row.Cells[3].Value = min.ToString("0.###", CultureInfo.InvariantCulture);
                row.Cells[4].Value = max.ToString("0.###", CultureInfo.InvariantCulture);
            }
            catch { }
        }

        /// <summary>
        /// Gathers parameter names for the recording filter: every row checked in the graph column
        /// plus every selected row. Selected cells count only when both of those gave nothing.
        /// Names pass through CleanText, and on an error the names collected so far are returned.
        /// </summary>
        private HashSet<string> SelectedLiveParameterNames()
        {
            HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (_paramGrid == null) return names;

                foreach (DataGridViewRow row in _paramGrid.Rows)
                {
                    if (row == null || row.IsNewRow) continue;
                    if (!IsParameterRowCheckedForGraph(row)) continue;
                    string name = Convert.ToString(row.Cells[0].Value);
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(CleanText(name));
                }

                foreach (DataGridViewRow row in _paramGrid.SelectedRows)
                {
                    if (row == null || row.IsNewRow) continue;
                    string name = Convert.ToString(row.Cells[0].Value);
                    if (!string.IsNullOrWhiteSpace(name)) names.Add(CleanText(name));
                }

                if (names.Count == 0 && _paramGrid.SelectedCells != null)
                {
                    foreach (DataGridViewCell cell in _paramGrid.SelectedCells)
                    {
                        if (cell == null || cell.RowIndex < 0 || cell.RowIndex >= _paramGrid.Rows.Count) continue;
                        string name = Convert.ToString(_paramGrid.Rows[cell.RowIndex].Cells[0].Value);
                        if (!string.IsNullOrWhiteSpace(name)) names.Add(CleanText(name));
                    }
                }
            }
            catch { }
            return names;
        }

        /// <summary>
        /// Parses in the invariant culture after any comma left by CleanText becomes a dot, so a
        /// decimal comma reads like a decimal point. On failure value is 0 and the result is false.
        /// </summary>
        private static bool TryParseDoubleInvariant(string raw, out double value)
        {
            value = 0;
            return double.TryParse(CleanText(raw).Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Quotes a CSV field only when it contains a quote, comma, CR or LF, and doubles any inner
        /// quotes. For example, a"b becomes "a""b", plain text passes through unchanged, and null
        /// becomes an empty field.
        /// </summary>
        private static string CsvEscape(string value)
        {
            string safe = value ?? string.Empty;
            if (safe.Contains("\"") || safe.Contains(",") || safe.Contains("\r") || safe.Contains("\n"))
                return "\"" + safe.Replace("\"", "\"\"") + "\"";
            return safe;
        }


        /// <summary>
        /// Flips the graph check in column 7 and commits it through the grid's edit cycle, so the
        /// new value is stored in the cell before anything reads it. Rows with fewer than eight
        /// cells and out-of-range indexes are ignored.
        /// </summary>
        private void ToggleParameterSelectForGraph(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count) return;
                DataGridViewRow row = _paramGrid.Rows[rowIndex];
                if (row == null || row.IsNewRow || row.Cells.Count < 8) return;
                bool selected = IsParameterRowCheckedForGraph(row);
                row.Cells[7].Value = !selected;
                // The check cell is made current before CommitEdit and EndEdit so the commit
                // applies to that cell.
                _paramGrid.CurrentCell = row.Cells[7];
                _paramGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                _paramGrid.EndEdit();
            }
            catch { }
        }
        /// <summary>
        /// Reads the column-7 check as true for a bool true or the text true, 1 or yes in any case.
        /// Everything else is false, including null, a row that is too short and an error.
        /// </summary>
        private bool IsParameterRowCheckedForGraph(DataGridViewRow row)
        {
            try
            {
                if (row == null || row.IsNewRow || row.Cells.Count < 8) return false;
                object value = row.Cells[7].Value;
                if (value is bool) return (bool)value;
                string text = Convert.ToString(value);
                return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(text, "1", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decides whether a row may be shown in a view from its cleaned name and unit, using
        /// IsParameterDefinitionViewable. It needs seven cells, one fewer than the graph check
        /// needs.
        /// </summary>
        private bool IsParameterRowViewable(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count) return false;
                DataGridViewRow row = _paramGrid.Rows[rowIndex];
                if (row == null || row.IsNewRow || row.Cells.Count < 7) return false;
                string nameLower = CleanText(Convert.ToString(row.Cells[0].Value));
                string unitLower = row.Cells.Count > 2 ? CleanText(Convert.ToString(row.Cells[2].Value)) : string.Empty;
                return IsParameterDefinitionViewable(nameLower, unitLower);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Works like IsParameterRowViewable but also passes the cleaned value text, so the
        /// graphable decision can depend on the current reading.
        /// </summary>
        private bool IsParameterRowGraphable(int rowIndex)
        {
            try
            {
                if (_paramGrid == null || rowIndex < 0 || rowIndex >= _paramGrid.Rows.Count) return false;
                DataGridViewRow row = _paramGrid.Rows[rowIndex];
                if (row == null || row.IsNewRow || row.Cells.Count < 7) return false;
                string nameLower = CleanText(Convert.ToString(row.Cells[0].Value));
                string valueText = row.Cells.Count > 1 ? CleanText(Convert.ToString(row.Cells[1].Value)) : string.Empty;
                string unitLower = row.Cells.Count > 2 ? CleanText(Convert.ToString(row.Cells[2].Value)) : string.Empty;
                return IsGraphableParameter(nameLower, unitLower, valueText);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns, in grid order, the rows that are both checked and graphable. When there are
        /// none, the fallback row is used alone if it is graphable, and a negative fallback gives
        /// an empty list. Errors return whatever was collected.
        /// </summary>
        private List<int> CheckedGraphParameterRowIndexes(int fallbackRowIndex)
        {
            List<int> indexes = new List<int>();
            try
            {
                if (_paramGrid != null)
                {
                    for (int i = 0; i < _paramGrid.Rows.Count; i++)
                    {
                        DataGridViewRow row = _paramGrid.Rows[i];
                        if (row == null || row.IsNewRow) continue;
                        if (!IsParameterRowCheckedForGraph(row)) continue;
                        if (!IsParameterRowGraphable(i)) continue;
                        if (!indexes.Contains(i)) indexes.Add(i);
                    }
                }

                if (indexes.Count == 0)
                {
                    if (fallbackRowIndex >= 0 && IsParameterRowGraphable(fallbackRowIndex)) indexes.Add(fallbackRowIndex);
                }
            }
            catch { }
            return indexes;
        }
        /// <summary>
        /// Selects rows the same way as CheckedGraphParameterRowIndexes but filters by viewability
        /// instead of graphability, so a checked row can appear in one list and not the other.
        /// </summary>
        private List<int> CheckedViewParameterRowIndexes(int fallbackRowIndex)
        {
            List<int> indexes = new List<int>();
            try
            {
                if (_paramGrid != null)
                {
                    for (int i = 0; i < _paramGrid.Rows.Count; i++)
                    {
                        DataGridViewRow row = _paramGrid.Rows[i];
                        if (row == null || row.IsNewRow) continue;
                        if (!IsParameterRowCheckedForGraph(row)) continue;
                        if (!IsParameterRowViewable(i)) continue;
                        if (!indexes.Contains(i)) indexes.Add(i);
                    }
                }

                if (indexes.Count == 0)
                {
                    if (fallbackRowIndex >= 0 && IsParameterRowViewable(fallbackRowIndex)) indexes.Add(fallbackRowIndex);
                }
            }
            catch { }
            return indexes;
        }
    }
}
