/*
 * The static Backend facade used by the main window: simulation answers from the ECU definition
 * files, and the J2534 K-line path (connect, five-baud init, fault read and clear, live data,
 * routines, battery voltage) with its KWP2000 framing and JSON replies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace ElvaVan
{
    /// <summary>
    /// Vehicle communication facade. Apart from SetSimulation and NativeAvailable every member
    /// returns compact JSON. Simulation answers from the ECU definition file; the real path talks to
    /// a J2534 04.04 pass-through library on one K-line (ISO9141) channel with KWP2000-style
    /// services: 3E tester present, 18 read DTCs, 21 read data by local id, 14 clear DTCs.
    /// Requests carry the header [0x80|len][ECU address][F1]; the interface adds the checksum.
    /// </summary>
    public static partial class Backend
    {
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so large ECU definition files deserialize and
        /// large replies serialize without hitting the serializer's default limit.
        /// </summary>
        private static readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// When true, every public call answers from definitions or fixed messages and nothing
        /// reaches the interface.
        /// </summary>
        private static bool _simulation;
        /// <summary>
        /// The single loaded library; OpenDll replaces it and Close releases it.
        /// </summary>
        private static PassThruLibrary _lib;
        /// <summary>
        /// Ids handed out by PassThruOpen, PassThruConnect and PassThruStartMsgFilter; each one is
        /// meaningful only while its flag below is set.
        /// </summary>
        private static uint _deviceId, _channelId, _filterId;
        /// <summary>
        /// _initOk means a five-baud init succeeded on the current channel; it gates the fault,
        /// live-data, clear and command calls and is cleared whenever the channel closes.
        /// </summary>
        private static bool _deviceOpen, _channelOpen, _filterSet, _initOk;
        /// <summary>
        /// Target byte that Frame places in every header; TryFiveBaud replaces it with the address
        /// that answered the init.
        /// </summary>
        private static byte _target = 0x33;
        /// <summary>
        /// Tester address, the third header byte of every frame.
        /// </summary>
        private const byte Tester = 0xF1;

        /// <summary>
        /// True only while a library is loaded and its device is open; neither a channel nor a
        /// confirmed init is needed.
        /// </summary>
        public static bool NativeAvailable
        {
            get { return _lib != null && _deviceOpen; }
        }

        public static void SetSimulation(bool enabled)
        {
            _simulation = enabled;
        }

        public static string Version()
        {
            return Json("ok", true, "backend", "J2534 04.04 pass-through / K-line KWP", "version", "1.0",
                "platform", IsUnix ? "mono-unix" : "windows", "simulation", _simulation);
        }

        /// <summary>
        /// Each subkey of the J2534 04.04 registry branch that names a non-empty FunctionLibrary
        /// becomes one device entry keyed "J2534:" plus the subkey name, with Name defaulting to
        /// that name. A missing branch gives ok with an empty list; an exception gives ok false
        /// with whatever was collected before it.
        /// </summary>
        public static string ListDevicesJson()
        {
            List<object> devices = new List<object>();
            try
            {
                // Same registry view the native-provider scan reads (WOW6432Node on 64-bit Windows).
                using (RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
                using (RegistryKey baseKey = root.OpenSubKey(@"SOFTWARE\PassThruSupport.04.04"))
                {
                    if (baseKey != null)
                    {
                        foreach (string child in baseKey.GetSubKeyNames())
                        {
                            using (RegistryKey key = baseKey.OpenSubKey(child))
                            {
                                if (key == null) continue;
                                string library = Convert.ToString(key.GetValue("FunctionLibrary") ?? string.Empty);
                                if (string.IsNullOrWhiteSpace(library)) continue;
                                devices.Add(Obj("key", "J2534:" + child, "name", Convert.ToString(key.GetValue("Name") ?? child),
                                    "vendor", Convert.ToString(key.GetValue("Vendor") ?? string.Empty), "dll", library, "source", "registry"));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                return Json("ok", false, "devices", devices, "message", "J2534 registry scan failed: " + ex.Message);
            }
            return Json("ok", true, "devices", devices);
        }

        /// <summary>
        /// Tears down in dependency order: channel (filter, then disconnect), then device, then
        /// module. A non-zero PassThruClose status is reported in the message, but the state is
        /// still cleared so the next OpenDll starts from nothing.
        /// </summary>
        public static string Close()
        {
            if (_lib == null) return Json("ok", true, "message", "No J2534 device open.");
            CloseChannel();
            int status = _deviceOpen ? _lib.CloseDevice(_deviceId) : STATUS_NOERROR;
            _lib.Free();
            _lib = null;
            _deviceOpen = false;
            return Json("ok", true, "closed", true, "message", status == STATUS_NOERROR ? "J2534 device closed." : "J2534 device closed (PassThruClose status " + status + ").");
        }

        public static string OpenDll(string dllPath)
        {
            if (_simulation) return Json("ok", true, "simulation", true, "noTx", true, "message", "Simulation: no J2534 library loaded.");
            if (string.IsNullOrWhiteSpace(dllPath)) return Json("ok", false, "message", "No J2534 library selected.");
            // Reopening the same path, compared ignoring case, reuses the open device instead of
            // closing and reopening it.
            if (_lib != null && _deviceOpen && string.Equals(_lib.Path, dllPath, StringComparison.OrdinalIgnoreCase))
                return Json("ok", true, "dll", dllPath, "deviceId", _deviceId, "message", "PassThruOpen OK (already open)");
            // Closing first means at most one library and device are ever held.
            Close();
            string error;
            PassThruLibrary lib;
            // Loader exceptions are caught and reported like any other load error.
            try { lib = PassThruLibrary.Load(dllPath, out error); }
            catch (Exception ex) { lib = null; error = ex.Message; }
            if (lib == null) return Json("ok", false, "dll", dllPath, "error", error, "message", "Cannot load J2534 library: " + error);
            uint deviceId;
            // IntPtr.Zero as the name asks for the library's default device.
            int status = lib.Open(IntPtr.Zero, out deviceId);
            if (status != STATUS_NOERROR)
            {
                string text = lib.ErrorText(status);
                // On failure the module is freed before any static state changes, so Backend still
                // reports no device open.
                lib.Free();
                return Json("ok", false, "dll", dllPath, "error", text, "message", "PassThruOpen failed: " + text);
            }
            _lib = lib;
            _deviceId = deviceId;
            _deviceOpen = true;
            // Version strings stay empty when the optional export is missing; the status of that
            // call is not checked.
            StringBuilder fw = new StringBuilder(80), dll = new StringBuilder(80), api = new StringBuilder(80);
            if (lib.ReadVersion != null) lib.ReadVersion(deviceId, fw, dll, api);
            return Json("ok", true, "dll", dllPath, "deviceId", deviceId, "firmwareVersion", fw.ToString(), "dllVersion", dll.ToString(),
                "apiVersion", api.ToString(), "message", "PassThruOpen OK");
        }

        /// <summary>
        /// Replaces any existing channel, which also clears the init flag, with a fresh ISO9141
        /// connection at the given baud. Only the connect status decides success; the
        /// configuration, filter and buffer-clear results are ignored.
        /// </summary>
        public static string TestIso9141(uint baud)
        {
            if (_simulation) return Json("ok", true, "simulation", true, "noTx", true, "message", "Simulation: no ISO9141 channel.");
            if (!_deviceOpen) return Json("ok", false, "message", "No J2534 device open.");
            CloseChannel();
            uint channelId;
            int status = _lib.Connect(_deviceId, ISO9141, 0, baud, out channelId);
            if (status != STATUS_NOERROR) return Json("ok", false, "protocol", "ISO9141", "baud", baud, "message", "PassThruConnect failed: " + _lib.ErrorText(status));
            _channelId = channelId;
            _channelOpen = true;
            // The rate is set again through SET_CONFIG after connecting, and loopback is switched
            // off so transmitted frames are not queued as receptions.
            _lib.SetConfig(_channelId, DATA_RATE, baud);
            _lib.SetConfig(_channelId, LOOPBACK, 0);
            // Without a pass filter a J2534 channel receives nothing.
            _filterSet = _lib.StartPassAllFilter(_channelId, ISO9141, out _filterId) == STATUS_NOERROR;
            // Drops anything received during setup so the first request sees only fresh frames.
            _lib.Ioctl(_channelId, CLEAR_RX_BUFFER, IntPtr.Zero, IntPtr.Zero);
            return Json("ok", true, "protocol", "ISO9141", "baud", baud, "channelId", _channelId, "message", "ISO9141 channel open");
        }

        /// <summary>
        /// Turns loopback on so the interface returns its own transmission flagged as TX; seeing
        /// that echo shows the interface drives the line even when no ECU answers. Loopback is
        /// switched off again before the result is examined, including when the write fails.
        /// </summary>
        public static string KLineActivityProbe()
        {
            if (_simulation) return Json("ok", true, "simulation", true, "noTx", true, "message", "Simulation: no K-line traffic.");
            if (!_channelOpen) return Json("ok", false, "message", "No J2534 channel open. Connect ECU first.");
            _lib.SetConfig(_channelId, LOOPBACK, 1);
            // A tester-present frame: 81, the target byte, F1, 3E.
            byte[] tx = Frame(0x3E);
            List<byte[]> rx = new List<byte[]>();
            string error;
            bool echo;
            bool sent = Transact(tx, 200, rx, out echo, out error);
            _lib.SetConfig(_channelId, LOOPBACK, 0);
            if (!sent) return Json("ok", false, "txHex", Hex(tx), "message", "K-line probe transmit failed: " + error);
            return Json("ok", true, "txHex", Hex(tx), "echoSeen", echo, "ecuResponseSeen", rx.Count > 0, "rx", Frames(rx),
                "message", echo ? "K-line TX echo received: the interface transmits." : "K-line probe sent; no TX echo received.");
        }

        public static string TryFiveBaud(uint address)
        {
            if (_simulation) return Json("ok", true, "simulation", true, "noTx", true, "initOk", true, "message", "Simulation: 5-baud init simulated.");
            if (!_channelOpen) return Json("ok", false, "warning", false, "initOk", false, "message", "No J2534 channel open. Connect ECU first.");
            // Cleared before the attempt, so a failure keeps the later ECU calls blocked until a
            // new init succeeds.
            _initOk = false;
            byte[] keyBytes;
            int status = _lib.FiveBaudInit(_channelId, (byte)address, out keyBytes);
            // Only the low 8 bits of address are sent and shown, e.g. 0x1FE becomes "0xFE".
            string addr = "0x" + (address & 0xFF).ToString("X2");
            if (status == STATUS_NOERROR)
            {
                _initOk = true;
                _target = (byte)address;
                return Json("ok", true, "initOk", true, "address", addr, "keyBytes", Hex(keyBytes), "message", "5-baud init OK");
            }
            // Timeout and generic failure are read as an ECU that stayed quiet and flagged as a
            // warning rather than an interface error.
            bool silent = status == ERR_TIMEOUT || status == ERR_FAILED;
            return Json("ok", false, "warning", silent, "initOk", false, "address", addr,
                "message", (silent ? "ECU did not answer the 5-baud init: " : "5-baud init failed: ") + _lib.ErrorText(status));
        }

        /// <summary>
        /// Needs only an open channel, not a confirmed init; family is echoed back unused. An
        /// answer counts only when its service byte is the positive reply 7E to 3E.
        /// </summary>
        public static string ProtocolTrafficProbe(string family)
        {
            if (_simulation) return Json("ok", true, "simulation", true, "noTx", true, "family", family, "message", "Simulation: no protocol traffic.");
            if (!_channelOpen) return Json("ok", false, "family", family, "message", "No J2534 channel open. Connect ECU first.");
            byte[] tx = Frame(0x3E);
            List<byte[]> rx = new List<byte[]>();
            string error;
            bool echo;
            if (!Transact(tx, 300, rx, out echo, out error)) return Json("ok", false, "family", family, "txHex", Hex(tx), "message", "transmit failed: " + error);
            bool seen = rx.Any(f => IsPositive(tx, f));
            return Json("ok", true, "family", family, "txHex", Hex(tx), "rx", Frames(rx), "ecuResponseSeen", seen,
                "message", seen ? "Tester present answered by the ECU." : "No ECU answer to tester present.");
        }

        /// <summary>
        /// The definition is loaded in both modes but is required only for simulation; on the
        /// vehicle path a code missing from it gets a generic description.
        /// </summary>
        public static string ReadFaults(string definitionPath)
        {
            string error;
            Dictionary<string, object> def = LoadDefinition(definitionPath, out error);
            if (_simulation)
            {
                if (def == null) return Json("ok", false, "mode", "simulation", "simulation", true, "noTx", true, "message", "No fault data returned: " + error, "faults", new object[0]);
                List<object> faults = new List<object>();
                foreach (Dictionary<string, object> f in DefinitionFaults(def))
                {
                    string status = Str(Get(f, "status"));
                    if (string.IsNullOrWhiteSpace(status)) status = "Current";
                    object current = Get(f, "current");
                    // A boolean "current" in the definition wins; otherwise a fault is current
                    // when its status text is "Current", ignoring case.
                    faults.Add(FaultItem(f, FaultCode(f), status, current is bool ? (bool)current : string.Equals(status, "Current", StringComparison.OrdinalIgnoreCase)));
                }
                return Json("ok", true, "mode", "simulation", "simulation", true, "noTx", true,
                    "message", faults.Count + " fault(s) from the ECU definition (simulation).", "faults", faults);
            }
            string notReady = NotReady("faults");
            if (notReady != null) return notReady;
            // Read-DTC request 18 00 FF 00, framed as 84, target, F1 and the service bytes.
            byte[] tx = Frame(0x18, 0x00, 0xFF, 0x00);
            List<byte[]> rx = new List<byte[]>();
            bool echo;
            if (!Transact(tx, ReadTimeout(def), rx, out echo, out error))
                return Json("ok", false, "mode", "j2534", "txHex", Hex(tx), "message", "transmit failed: " + error, "faults", new object[0]);
            // The first received frame whose service bytes start with the positive reply 58 and
            // include a count byte is taken as the answer; the other frames only appear in the rx
            // list.
            byte[] answer = rx.Select(Payload).FirstOrDefault(p => p.Length >= 2 && p[0] == 0x58);
            if (answer == null)
                return Json("ok", false, "mode", "j2534", "txHex", Hex(tx), "rx", Frames(rx), "message", "No fault data returned by the ECU.", "faults", new object[0]);
            List<Dictionary<string, object>> known = def != null ? DefinitionFaults(def) : new List<Dictionary<string, object>>();
            List<object> result = new List<object>();
            // Entries are 3 bytes (two code bytes, one status) starting after 58 and the count;
            // the loop stops at the reported count or once a whole entry no longer fits. Example:
            // payload 58 01 01 23 60 yields one entry with code "P0123" and status 0x60.
            for (int i = 2; i + 2 < answer.Length && result.Count < answer[1]; i += 3)
            {
                string code = DtcText(answer[i], answer[i + 1]);
                // Status bits 5-6 hold the storage state (ISO 14230-3): 0x60 present at the request, 0x20 stored only.
                bool current = ((answer[i + 2] >> 5) & 0x03) >= 2;
                // Matched against the definition by code text, ignoring case.
                Dictionary<string, object> f = known.FirstOrDefault(k => string.Equals(FaultCode(k), code, StringComparison.OrdinalIgnoreCase));
                result.Add(FaultItem(f ?? new Dictionary<string, object> { { "description", "Fault code not in the ECU definition" } }, code, current ? "Current" : "Stored", current));
            }
            return Json("ok", true, "mode", "j2534", "txHex", Hex(tx), "rx", Frames(rx), "message", result.Count > 0 ? result.Count + " fault(s) read from the ECU." : "No fault codes stored in the ECU.", "faults", result);
        }

        public static string ReadLiveData(string definitionPath)
        {
            string error;
            Dictionary<string, object> def = LoadDefinition(definitionPath, out error);
            if (_simulation)
            {
                if (def == null) return Json("ok", false, "mode", "simulation", "simulation", true, "noTx", true, "message", "No live parameter data returned: " + error, "values", new object[0]);
                List<object> values = new List<object>();
                foreach (Dictionary<string, object> p in ParameterGroups(def))
                {
                    object simulated = Get(p, "simulationValue");
                    // The simulated raw value depends on the width, clamped to 1–4 bytes: 1 byte
                    // gives 0x80, n bytes give (256^n − 1) / 5 rounded, e.g. 2 bytes give 65535 /
                    // 5 = 13107. A simulationValue in the definition replaces the computed text.
                    int numBytes = Math.Max(1, Math.Min(4, (int)Num(Get(p, "numbytes"), 1)));
                    long raw = numBytes == 1 ? 0x80 : (long)Math.Round((Math.Pow(256, numBytes) - 1) / 5);
                    values.Add(ValueItem(p, simulated != null ? Str(simulated) : ScaleValue(p, raw)));
                }
                return Json("ok", true, "mode", "simulation", "simulation", true, "noTx", true,
                    "message", values.Count + " value(s) computed from the ECU definition (simulation).", "values", values);
            }
            string notReady = NotReady("values");
            if (notReady != null) return notReady;
            // Unlike faults, live data needs the definition, since it supplies the local ids to
            // request.
            if (def == null) return Json("ok", false, "mode", "j2534", "message", "No live parameter data returned: " + error, "values", new object[0]);
            List<object> read = new List<object>();
            List<byte[]> allRx = new List<byte[]>();
            List<string> txs = new List<string>();
            // The budget is checked before each request, so a slow last exchange can push the
            // total past 1500 ms; parameters after the cutoff are skipped without notice.
            Stopwatch budget = Stopwatch.StartNew();
            foreach (Dictionary<string, object> p in ParameterGroups(def))
            {
                if (budget.ElapsedMilliseconds > 1500) break;
                object address = Get(p, "address") ?? Get(p, "id");
                if (address == null) continue;
                // The local id is the low byte of address or id; Num accepts numbers and "0x"
                // strings, and text it can't parse becomes 0.
                byte lid = (byte)((long)Num(address, 0) & 0xFF);
                byte[] tx = Frame(0x21, lid);
                txs.Add(Hex(tx));
                List<byte[]> rx = new List<byte[]>();
                bool echo;
                // A write failure ends the whole read and returns the values gathered so far with
                // ok false.
                if (!Transact(tx, ReadTimeout(def), rx, out echo, out error))
                    return Json("ok", false, "mode", "j2534", "txHex", string.Join(" | ", txs), "message", "transmit failed: " + error, "values", read);
                allRx.AddRange(rx);
                // Only a positive reply 61 that echoes the same local id and carries at least one
                // data byte is accepted; otherwise the parameter is skipped.
                byte[] answer = rx.Select(Payload).FirstOrDefault(x => x.Length > 2 && x[0] == 0x61 && x[1] == lid);
                if (answer == null) continue;
                // Takes numbytes data bytes after 61 and the id, defaulting to all remaining and
                // never fewer than one; a shorter reply yields fewer.
                byte[] data = answer.Skip(2).Take(Math.Max(1, (int)Num(Get(p, "numbytes"), answer.Length - 2))).ToArray();
                if (IsTextType(p))
                {
                    // Text parameters keep only printable ASCII bytes.
                    read.Add(ValueItem(p, Encoding.ASCII.GetString(data.Where(b => b >= 0x20 && b < 0x7F).ToArray())));
                    continue;
                }
                long raw = 0;
                // Big-endian: up to the first 8 bytes are shifted in, so 01 2C gives 300.
                foreach (byte b in data.Take(8)) raw = (raw << 8) | b;
                read.Add(ValueItem(p, ScaleValue(p, raw)));
            }
            // ok is false when no parameter answered; the frames are still returned for diagnosis.
            if (read.Count == 0)
                return Json("ok", false, "mode", "j2534", "txHex", string.Join(" | ", txs), "rx", Frames(allRx), "message", "No live parameter data returned by the ECU.", "values", read);
            return Json("ok", true, "mode", "j2534", "txHex", string.Join(" | ", txs), "rx", Frames(allRx), "message", read.Count + " value(s) read from the ECU.", "values", read);
        }

        public static string ClearFaultMemory(string requestJson)
        {
            if (_simulation)
                return Json("ok", true, "simulation", true, "noTx", true, "commandSent", false, "message", "Simulation: ECU fault memory clear simulated; no vehicle communication.");
            string notReady = NotReady(null);
            if (notReady != null) return notReady;
            Dictionary<string, object> req = ParseRequest(requestJson);
            // A clearHex in the request is sent exactly as given, without the header Frame adds;
            // otherwise the default 14 FF 00 goes out framed as 83, target, F1.
            byte[] tx = ParseHex(Str(Get(req, "clearHex")));
            if (tx.Length == 0) tx = Frame(0x14, 0xFF, 0x00);
            List<byte[]> rx = new List<byte[]>();
            string error;
            bool echo;
            // Timeout comes from timeoutMs, capped at 3000 ms, with 1000 ms as default.
            if (!Transact(tx, RequestTimeout(req, 1000), rx, out echo, out error))
                return Json("ok", false, "commandSent", false, "txHex", Hex(tx), "message", "Clear command transmit failed: " + error);
            // Success means the frame was written; ecuResponseSeen reports whether any frame came
            // back as the positive reply 54.
            return Json("ok", true, "commandSent", true, "ecuResponseSeen", rx.Any(f => IsPositive(tx, f)), "txHex", Hex(tx), "rx", Frames(rx),
                "message", "Clear command transmitted - check ECU response");
        }

        /// <summary>
        /// startHex is sent raw as the start frame; when it is absent or parses to nothing,
        /// RunCommand reports that no command was sent.
        /// </summary>
        public static string RunSafeFunction(string requestJson)
        {
            Dictionary<string, object> req = ParseRequest(requestJson);
            return RunCommand(req, ParseHex(Str(Get(req, "startHex"))));
        }

        /// <summary>
        /// KWP71 block: [length][counter][title][payload][trailer]; length counts the bytes after
        /// itself, trailer included (03 = block end). The per-byte complement handshake of a real
        /// KWP71 line is left to the interface.
        /// </summary>
        public static string RunActuatorKwp71(string requestJson)
        {
            Dictionary<string, object> req = ParseRequest(requestJson);
            byte[] title = ParseHex(Str(Get(req, "commandType")));
            byte[] block = new byte[0];
            if (title.Length > 0)
            {
                byte[] payload = ParseHex(Str(Get(req, "payloadHex")));
                byte[] trailer = ParseHex(Str(Get(req, "trailer")));
                if (trailer.Length == 0) trailer = new byte[] { 0x03 };
                byte[] sequence = ParseHex(Str(Get(req, "sequence")));
                // Example: commandType "30", payloadHex "01 02" and no trailer or sequence give 05
                // 01 30 01 02 03: length 5, counter 1, title 30, payload, trailer 03. Only the
                // last byte of commandType and of sequence is used.
                List<byte> b = new List<byte> { (byte)(2 + payload.Length + trailer.Length), sequence.Length > 0 ? sequence[sequence.Length - 1] : (byte)1, title[title.Length - 1] };
                b.AddRange(payload);
                b.AddRange(trailer);
                block = b.ToArray();
            }
            // An empty commandType leaves the block empty, which RunCommand reports as no command
            // sent; a built block goes out raw, without the Frame header.
            return RunCommand(req, block);
        }

        public static string ReadBatteryVoltage()
        {
            // Simulation answers ok false since there is no voltage to report.
            if (_simulation) return Json("ok", false, "simulation", true, "noTx", true, "message", "Simulation: no battery voltage.");
            if (!_deviceOpen) return Json("ok", false, "message", "No J2534 device open.");
            uint millivolts;
            int status = _lib.ReadVbatt(_deviceId, out millivolts);
            if (status != STATUS_NOERROR) return Json("ok", false, "message", "READ_VBATT failed: " + _lib.ErrorText(status));
            // Millivolts are converted to volts with two decimals, e.g. 12600 gives 12.6.
            return Json("ok", true, "volts", Math.Round(millivolts / 1000.0, 2), "millivolts", millivolts);
        }

        /// <summary>
        /// Sends the start frame, waits up to maxRunMs, then sends the stop frame. Without a
        /// confirmed init or with a fallback-probe request only a read-only tester present is sent.
        /// </summary>
        private static string RunCommand(Dictionary<string, object> req, byte[] start)
        {
            if (_simulation) return Json("ok", true, "simulation", true, "noTx", true, "commandSent", false, "message", "Simulation: no vehicle communication.");
            if (!_channelOpen) return Json("ok", false, "commandSent", false, "message", "ECU not connected. Connect ECU first.");
            List<byte[]> rx = new List<byte[]>();
            string error;
            bool echo;
            object fallback = Get(req, "backendForwardFallbackProbe");
            // The probe path is taken when init is unconfirmed or the request sets
            // backendForwardFallbackProbe to true; the start frame is then never sent and
            // commandSent stays false.
            if (!_initOk || (fallback is bool && (bool)fallback))
            {
                byte[] probe = Frame(0x3E);
                if (!Transact(probe, 300, rx, out echo, out error)) return Json("ok", false, "commandSent", false, "txHex", Hex(probe), "message", "transmit failed: " + error);
                return Json("ok", true, "commandSent", false, "noTx", true, "fallbackProbe", true, "txHex", Hex(probe), "rx", Frames(rx),
                    "ecuResponseSeen", rx.Any(f => IsPositive(probe, f)),
                    "message", (_initOk ? "No verified command frame" : "ECU init is not confirmed") + "; read-only communication check sent, function not transmitted.");
            }
            if (start.Length == 0)
                return Json("ok", true, "commandSent", false, "noTx", true, "message", "No verified command frame; backend live-forward is required. No command sent.");
            Stopwatch run = Stopwatch.StartNew();
            if (!Transact(start, RequestTimeout(req, 1000), rx, out echo, out error))
                return Json("ok", false, "commandSent", false, "txHex", Hex(start), "message", "transmit failed: " + error);
            byte[] stop = ParseHex(Str(Get(req, "stopHex")));
            List<byte[]> stopRx = new List<byte[]>();
            // A stop frame is sent only when stopHex parses to at least one byte.
            if (stop.Length > 0)
            {
                // The wait is maxRunMs, capped at 2500, minus the time the start exchange already
                // took: maxRunMs 2000 with a 300 ms exchange sleeps 1700 ms, while 5000 sleeps
                // 2200 ms. A missing maxRunMs gives 0, so the stop frame follows at once. The
                // sleep blocks the calling thread.
                int wait = Math.Min(2500, (int)Num(Get(req, "maxRunMs"), 0)) - (int)run.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep(wait);
                if (!Transact(stop, RequestTimeout(req, 1000), stopRx, out echo, out error))
                    return Json("ok", false, "commandSent", true, "txHex", Hex(start), "rx", Frames(rx), "message", "stop command failed: " + error);
            }
            // Here ecuResponseSeen is true for any received frame, positive or not.
            return Json("ok", true, "commandSent", true, "ecuResponseSeen", rx.Count > 0, "txHex", Hex(start), "rx", Frames(rx),
                "stopTxHex", Hex(stop), "stopRx", Frames(stopRx), "message", "Command transmitted - check ECU response");
        }

        /// <summary>
        /// Returns null when a channel is open and init is confirmed; otherwise a failure reply,
        /// shaped for commands when listKey is null, or with an empty list under listKey for the
        /// fault and value reads.
        /// </summary>
        private static string NotReady(string listKey)
        {
            string message = !_channelOpen ? "ECU not connected. Connect ECU first." : !_initOk ? "ECU init is not confirmed. Connect ECU first." : null;
            if (message == null) return null;
            return listKey == null ? Json("ok", false, "commandSent", false, "message", message) : Json("ok", false, "mode", "j2534", "message", message, listKey, new object[0]);
        }

        /// <summary>
        /// Stops the filter only if one was set and the export exists, then disconnects; both
        /// statuses are ignored. The flags are cleared even when no library is loaded.
        /// </summary>
        private static void CloseChannel()
        {
            if (_lib != null && _channelOpen)
            {
                if (_filterSet && _lib.StopMsgFilter != null) _lib.StopMsgFilter(_channelId, _filterId);
                _lib.Disconnect(_channelId);
            }
            _channelOpen = _filterSet = _initOk = false;
        }

        /// <summary>
        /// The header is the format byte 0x80 ORed with the service length, then target and tester:
        /// Frame(0x21, 0x05) gives 82, target, F1, 21, 05. Payload reads the length back from the
        /// low 6 bits.
        /// </summary>
        private static byte[] Frame(params byte[] service)
        {
            byte[] frame = new byte[service.Length + 3];
            frame[0] = (byte)(0x80 | service.Length);
            frame[1] = _target;
            frame[2] = Tester;
            Array.Copy(service, 0, frame, 3, service.Length);
            return frame;
        }

        /// <summary>
        /// Writes one frame and collects the ECU frames until the first final answer or the
        /// timeout; TX echoes only set <paramref name="echo"/>. False when the write fails.
        /// </summary>
        private static bool Transact(byte[] tx, int timeoutMs, List<byte[]> rx, out bool echo, out string error)
        {
            echo = false;
            error = null;
            // Clearing first keeps answers to earlier requests out of this exchange.
            _lib.Ioctl(_channelId, CLEAR_RX_BUFFER, IntPtr.Zero, IntPtr.Zero);
            // The write itself may take at most 100 ms.
            int status = _lib.Write(_channelId, ISO9141, tx, 100);
            if (status != STATUS_NOERROR)
            {
                error = _lib.ErrorText(status);
                return false;
            }
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                PassThruMsg msg;
                // Each read waits at most the time left, and at least 1 ms.
                status = _lib.ReadOne(_channelId, (uint)Math.Max(1, timeoutMs - sw.ElapsedMilliseconds), out msg);
                // An empty queue means a short pause and another poll until the timeout elapses.
                if (status == ERR_BUFFER_EMPTY) { Thread.Sleep(5); continue; }
                // Any other read error ends collection; the method still returns true because the
                // write succeeded.
                if (status != STATUS_NOERROR) break;
                // The copy is clamped to the buffer size in case DataSize exceeds it.
                byte[] data = new byte[Math.Min(msg.DataSize, (uint)msg.Data.Length)];
                Array.Copy(msg.Data, data, data.Length);
                // Echoes are not added to rx.
                if ((msg.RxStatus & TX_MSG_TYPE) != 0) { echo = true; continue; }
                rx.Add(data);
                byte[] p = Payload(data);
                // 7F xx 78 = response pending: keep waiting for the final answer.
                if (!(p.Length >= 3 && p[0] == 0x7F && p[2] == 0x78)) break;
            }
            return true;
        }

        /// <summary>
        /// Strips the header when the frame starts with format bits 10, its low 6 bits give a
        /// non-zero length, and at least that many bytes follow the 3-byte header; trailing bytes
        /// such as a checksum are dropped, so 82 F1 xx 7E 00 yy gives 7E 00. Anything else comes
        /// back whole.
        /// </summary>
        private static byte[] Payload(byte[] frame)
        {
            int len = frame.Length > 0 ? frame[0] & 0x3F : 0;
            if (frame.Length >= 3 && (frame[0] & 0xC0) == 0x80 && len > 0 && frame.Length >= len + 3)
                return frame.Skip(3).Take(len).ToArray();
            return frame;
        }

        /// <summary>
        /// Positive when the answer's first service byte equals the request's plus 0x40: 3E to 7E,
        /// 18 to 58, 21 to 61, 14 to 54. Empty payloads never match.
        /// </summary>
        private static bool IsPositive(byte[] tx, byte[] rxFrame)
        {
            byte[] request = Payload(tx), answer = Payload(rxFrame);
            return request.Length > 0 && answer.Length > 0 && answer[0] == (byte)(request[0] + 0x40);
        }

        /// <summary>
        /// readTimeoutMs under the definition's j2534 object, clamped to 50–500 ms with 300 as
        /// default; Get tolerates a null definition or a missing object.
        /// </summary>
        private static int ReadTimeout(Dictionary<string, object> def)
        {
            Dictionary<string, object> j2534 = Get(def, "j2534") as Dictionary<string, object>;
            return Math.Max(50, Math.Min(500, (int)Num(Get(j2534, "readTimeoutMs"), 300)));
        }

        /// <summary>
        /// A missing, zero or negative timeoutMs gives the fallback; larger values are capped at
        /// 3000 ms.
        /// </summary>
        private static int RequestTimeout(Dictionary<string, object> req, int fallback)
        {
            int ms = (int)Num(Get(req, "timeoutMs"), 0);
            return ms > 0 ? Math.Min(3000, ms) : fallback;
        }

        /// <summary>
        /// The top two bits choose the letter, bits 4–5 the first digit, and the low nibble and lo
        /// the hex digits: 0x41, 0x23 gives "C0123".
        /// </summary>
        private static string DtcText(byte hi, byte lo)
        {
            return "PCBU"[hi >> 6] + ((hi >> 4) & 0x03).ToString() + (hi & 0x0F).ToString("X") + lo.ToString("X2");
        }

        private static Dictionary<string, object> LoadDefinition(string path, out string error)
        {
            error = null;
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                error = "no ECU definition loaded.";
                return null;
            }
            try
            {
                // A file that parses to something other than a JSON object returns null with its
                // own message.
                Dictionary<string, object> def = _json.DeserializeObject(File.ReadAllText(path)) as Dictionary<string, object>;
                if (def == null) error = "the ECU definition is not a JSON object.";
                return def;
            }
            catch (Exception ex)
            {
                error = "the ECU definition cannot be read: " + ex.Message;
                return null;
            }
        }

        /// <summary>
        /// "faults" is preferred; "faultcodes" is read only when that list is empty or missing.
        /// </summary>
        private static List<Dictionary<string, object>> DefinitionFaults(Dictionary<string, object> def)
        {
            List<Dictionary<string, object>> faults = List(Get(def, "faults"));
            return faults.Count > 0 ? faults : List(Get(def, "faultcodes"));
        }

        /// <summary>
        /// One parameter per section|id|address|general group: definitions may hold five language
        /// copies (FRA, ENG, ITA, ESP, TED); the ENG copy is taken then.
        /// </summary>
        private static List<Dictionary<string, object>> ParameterGroups(Dictionary<string, object> def)
        {
            List<Dictionary<string, object>> chosen = new List<Dictionary<string, object>>();
            // Parameters with none of these keys all share the key "|||" and collapse into one
            // group; groups keep the order in which their first member appears.
            foreach (var group in List(Get(def, "parameters")).GroupBy(p => Str(Get(p, "section")) + "|" + Str(Get(p, "id")) + "|" + Str(Get(p, "address")) + "|" + Str(Get(p, "general"))))
            {
                List<Dictionary<string, object>> copies = group.ToList();
                chosen.Add(copies.Count >= 5 ? copies[1] : copies[0]);
            }
            return chosen;
        }

        /// <summary>
        /// First present value of code, id, address or general; an empty string when none is.
        /// </summary>
        private static string FaultCode(Dictionary<string, object> f)
        {
            return Str(Get(f, "code") ?? Get(f, "id") ?? Get(f, "address") ?? Get(f, "general")) ?? string.Empty;
        }

        /// <summary>
        /// Translation entries with null text are dropped; the description falls back to name, then
        /// to empty.
        /// </summary>
        private static Dictionary<string, object> FaultItem(Dictionary<string, object> f, string code, string status, bool current)
        {
            Dictionary<string, string> translations = new Dictionary<string, string>();
            Dictionary<string, object> source = Get(f, "translations") as Dictionary<string, object>;
            if (source != null)
                foreach (KeyValuePair<string, object> t in source)
                    if (Str(t.Value) != null) translations[t.Key] = Str(t.Value);
            return Obj("status", status, "current", current, "code", code, "description", Str(Get(f, "description")) ?? Str(Get(f, "name")) ?? string.Empty,
                "translations", translations, "details", Str(Get(f, "details")) ?? string.Empty);
        }

        /// <summary>
        /// The address falls back to id when the parameter has none.
        /// </summary>
        private static Dictionary<string, object> ValueItem(Dictionary<string, object> p, string value)
        {
            return Obj("name", Str(Get(p, "name")) ?? string.Empty, "value", value, "unit", Str(Get(p, "units")) ?? string.Empty,
                "address", Str(Get(p, "address") ?? Get(p, "id")) ?? string.Empty);
        }

        private static bool IsTextType(Dictionary<string, object> p)
        {
            string type = (Str(Get(p, "type")) ?? string.Empty).ToLowerInvariant();
            return type == "ascii" || type == "string" || type == "text";
        }

        /// <summary>
        /// raw (masked) * lsb + offset with the definition's decimals; bit/state types give ON/OFF.
        /// </summary>
        private static string ScaleValue(Dictionary<string, object> p, long raw)
        {
            long mask = (long)Num(Get(p, "mask"), 0);
            // A zero or missing mask leaves raw unchanged.
            if (mask > 0) raw &= mask;
            string type = (Str(Get(p, "type")) ?? string.Empty).ToLowerInvariant();
            if (type == "bit" || type == "bool" || type == "state" || type == "onoff") return raw != 0 ? "ON" : "OFF";
            // Text parameters in simulation get the raw number as decimal text; vehicle reads
            // decode text before reaching this method.
            if (IsTextType(p)) return raw.ToString(CultureInfo.InvariantCulture);
            double lsb = Num(Get(p, "lsb"), 1);
            // An lsb of 0 is treated as 1. Example: raw 300, lsb 0.1, offset -40 and decimals 1
            // give "-10.0".
            double value = raw * (lsb == 0 ? 1 : lsb) + Num(Get(p, "offset"), 0);
            int decimals = Math.Max(0, Math.Min(6, (int)Num(Get(p, "decimals"), 0)));
            return value.ToString("F" + decimals, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invalid or non-object JSON yields an empty dictionary, so every later Get returns null
        /// instead of throwing.
        /// </summary>
        private static Dictionary<string, object> ParseRequest(string requestJson)
        {
            try { return _json.DeserializeObject(requestJson ?? string.Empty) as Dictionary<string, object> ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        private static object Get(Dictionary<string, object> d, string key)
        {
            object value;
            return d != null && d.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Strings are IEnumerable of chars, so they are excluded explicitly; elements that are not
        /// JSON objects are dropped.
        /// </summary>
        private static List<Dictionary<string, object>> List(object value)
        {
            IEnumerable items = value as IEnumerable;
            if (items == null || value is string) return new List<Dictionary<string, object>>();
            return items.OfType<Dictionary<string, object>>().ToList();
        }

        /// <summary>
        /// Text of a JSON value; a language map gives its English text (en, ing, eng) or its first text.
        /// </summary>
        private static string Str(object value)
        {
            if (value == null) return null;
            Dictionary<string, object> map = value as Dictionary<string, object>;
            if (map != null)
            {
                // English keys are tried in the order en, ing, eng; otherwise the first non-null
                // value is used, and null comes back when all are null.
                foreach (string key in new[] { "en", "ing", "eng" })
                    if (map.ContainsKey(key) && map[key] != null) return Convert.ToString(map[key], CultureInfo.InvariantCulture);
                return map.Values.Where(v => v != null).Select(v => Convert.ToString(v, CultureInfo.InvariantCulture)).FirstOrDefault();
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static double Num(object value, double fallback)
        {
            if (value == null || value is bool) return fallback;
            if (!(value is string)) return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            string s = ((string)value).Trim();
            long hex;
            if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && long.TryParse(s.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex)) return hex;
            double d;
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? d : fallback;
        }

        /// <summary>
        /// "0x" prefixes become separators, tokens split on space, comma, semicolon, dash, colon or
        /// tab, and each token is read two characters at a time: "0x81,0x12 F1" and "8112F1" both
        /// give 81 12 F1, "ABC" gives AB 0C, and pairs that are not hex are skipped.
        /// </summary>
        private static byte[] ParseHex(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return new byte[0];
            string s = text.Replace("0x", " ").Replace("0X", " ");
            List<byte> bytes = new List<byte>();
            foreach (string token in s.Split(new[] { ' ', ',', ';', '-', ':', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                for (int i = 0; i < token.Length; i += 2)
                {
                    byte b;
                    if (byte.TryParse(token.Substring(i, Math.Min(2, token.Length - i)), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b)) bytes.Add(b);
                }
            return bytes.ToArray();
        }

        /// <summary>
        /// A null array gives an empty string.
        /// </summary>
        private static string Hex(byte[] data)
        {
            return string.Join(" ", (data ?? new byte[0]).Select(b => b.ToString("X2")));
        }

        private static List<object> Frames(List<byte[]> frames)
        {
            return frames.Select(f => (object)Obj("hex", Hex(f))).ToList();
        }

        /// <summary>
        /// Takes alternating key/value arguments; a trailing key without a value is ignored, and a
        /// repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, object> Obj(params object[] pairs)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
            return d;
        }

        private static string Json(params object[] pairs)
        {
            return _json.Serialize(Obj(pairs));
        }
    }
}
