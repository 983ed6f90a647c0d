/*
 * Backend's J2534 04.04 pass-through binding: the constants and error names it uses, loading the
 * interface library (LoadLibrary on Windows, dlopen elsewhere) and the PassThru* calls on it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace ElvaVan
{
    public static partial class Backend
    {
        // SAE J2534 04.04 values used here.
        private const uint ISO9141 = 3;
        /// <summary>
        /// Filter type passed to PassThruStartMsgFilter; StartPassAllFilter pairs it with a zero
        /// mask so the filter admits every frame.
        /// </summary>
        private const uint PASS_FILTER = 1;
        /// <summary>
        /// Bit tested in a received message's RxStatus: when set, the frame is the interface's own
        /// transmission echoed back under loopback, and Transact counts it as an echo rather than
        /// an ECU answer.
        /// </summary>
        private const uint TX_MSG_TYPE = 0x01;
        /// <summary>
        /// Ioctl identifiers passed as PassThruIoctl's second argument; SetConfig, FiveBaudInit and
        /// ReadVbatt build the input and output blocks each of them expects, and CLEAR_RX_BUFFER
        /// takes none.
        /// </summary>
        private const uint GET_CONFIG = 0x01, SET_CONFIG = 0x02, READ_VBATT = 0x03, FIVE_BAUD_INIT = 0x04, CLEAR_RX_BUFFER = 0x08;
        /// <summary>
        /// Configuration parameter ids written through SetConfig: DATA_RATE takes the baud rate,
        /// and LOOPBACK takes 1 to copy transmitted frames into the receive queue and 0 to stop
        /// that.
        /// </summary>
        private const uint DATA_RATE = 0x01, LOOPBACK = 0x03;
        /// <summary>
        /// Return codes checked by name; ERR_BUFFER_EMPTY is also produced by ReadOne itself when a
        /// read succeeds but delivers no message.
        /// </summary>
        private const int STATUS_NOERROR = 0, ERR_FAILED = 0x07, ERR_TIMEOUT = 0x09, ERR_BUFFER_EMPTY = 0x10;

        /// <summary>
        /// Indexed by the numeric status code, so order matters: index 7 is ERR_FAILED, 9 is
        /// ERR_TIMEOUT and 0x10 is ERR_BUFFER_EMPTY, matching the constants above. ErrorText falls
        /// back to hex for codes past the last entry, 0x1A.
        /// </summary>
        private static readonly string[] ErrorNames =
        {
            "STATUS_NOERROR", "ERR_NOT_SUPPORTED", "ERR_INVALID_CHANNEL_ID", "ERR_INVALID_PROTOCOL_ID", "ERR_NULL_PARAMETER",
            "ERR_INVALID_IOCTL_VALUE", "ERR_INVALID_FLAGS", "ERR_FAILED", "ERR_DEVICE_NOT_CONNECTED", "ERR_TIMEOUT",
            "ERR_INVALID_MSG", "ERR_INVALID_TIME_INTERVAL", "ERR_EXCEEDED_LIMIT", "ERR_INVALID_MSG_ID", "ERR_DEVICE_IN_USE",
            "ERR_INVALID_IOCTL_ID", "ERR_BUFFER_EMPTY", "ERR_BUFFER_FULL", "ERR_BUFFER_OVERFLOW", "ERR_PIN_INVALID",
            "ERR_CHANNEL_IN_USE", "ERR_MSG_PROTOCOL_ID", "ERR_INVALID_FILTER_ID", "ERR_NO_FLOW_CONTROL", "ERR_NOT_UNIQUE",
            "ERR_INVALID_BAUDRATE", "ERR_INVALID_DEVICE_ID"
        };

        /// <summary>
        /// Mirrors the native message record field by field, so field order and the inline
        /// 4128-byte data array must stay as they are or the driver would read and write at the
        /// wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PassThruMsg
        {
            public uint ProtocolID;
            public uint RxStatus;
            public uint TxFlags;
            public uint Timestamp;
            /// <summary>
            /// Number of valid bytes in Data; Transact clamps it to the array length before
            /// copying.
            /// </summary>
            public uint DataSize;
            public uint ExtraDataIndex;
            /// <summary>
            /// ByValArray marshals the bytes inline in the record, so the managed array must be
            /// exactly this size, which NewMsg guarantees.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
            public byte[] Data;
        }

        /// <summary>
        /// Header of a configuration list: a count and a pointer to that many parameter/value pairs
        /// of two 32-bit values each.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SConfigList { public uint NumOfParams; public IntPtr ConfigPtr; }

        /// <summary>
        /// Byte-array block used by the five-baud ioctl both for the address sent and for the key
        /// bytes returned.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SByteArray { public uint NumOfBytes; public IntPtr BytePtr; }

        /// <summary>
        /// StdCall matches the calling convention of the exported Windows functions; a null name
        /// pointer asks the library for its default device.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruOpenFn(IntPtr name, out uint deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruCloseFn(uint deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruConnectFn(uint deviceId, uint protocolId, uint flags, uint baud, out uint channelId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruDisconnectFn(uint channelId);
        /// <summary>
        /// Shared by read and write: one message passed by reference, with numMsgs carrying the
        /// requested count in and the count actually handled out.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruMsgsFn(uint channelId, ref PassThruMsg msg, ref uint numMsgs, uint timeout);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruStartMsgFilterFn(uint channelId, uint filterType, ref PassThruMsg mask, ref PassThruMsg pattern, IntPtr flowControl, out uint filterId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruStopMsgFilterFn(uint channelId, uint filterId);
        /// <summary>
        /// input and output are raw pointers so each ioctl can pass its own block, or IntPtr.Zero
        /// when it takes none.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int PassThruIoctlFn(uint channelId, uint ioctlId, IntPtr input, IntPtr output);
        /// <summary>
        /// The three buffers receive ANSI strings; the caller sizes them before the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)] private delegate int PassThruReadVersionFn(uint deviceId, StringBuilder firmware, StringBuilder dll, StringBuilder api);
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)] private delegate int PassThruGetLastErrorFn(StringBuilder description);

        /// <summary>
        /// SetLastError lets Load report the Windows error code after a failed LoadLibrary.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr LoadLibrary(string path);
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)] private static extern IntPtr GetProcAddress(IntPtr module, string name);
        [DllImport("kernel32")] private static extern bool FreeLibrary(IntPtr module);
        /// <summary>
        /// The dl entry points are bound twice: first through libdl.so.2, then through the plain
        /// libdl name when that file is not present. Load records which binding worked so later
        /// dlsym, dlclose and dlerror calls go to the same one.
        /// </summary>
        [DllImport("libdl.so.2", EntryPoint = "dlopen")] private static extern IntPtr dlopen2(string file, int mode);
        [DllImport("libdl.so.2", EntryPoint = "dlsym")] private static extern IntPtr dlsym2(IntPtr handle, string name);
        [DllImport("libdl.so.2", EntryPoint = "dlclose")] private static extern int dlclose2(IntPtr handle);
        [DllImport("libdl.so.2", EntryPoint = "dlerror")] private static extern IntPtr dlerror2();
        [DllImport("libdl", EntryPoint = "dlopen")] private static extern IntPtr dlopen1(string file, int mode);
        [DllImport("libdl", EntryPoint = "dlsym")] private static extern IntPtr dlsym1(IntPtr handle, string name);
        [DllImport("libdl", EntryPoint = "dlclose")] private static extern int dlclose1(IntPtr handle);
        [DllImport("libdl", EntryPoint = "dlerror")] private static extern IntPtr dlerror1();

        private static bool IsUnix
        {
            // Values 4 and 6 are PlatformID.Unix and PlatformID.MacOSX; 128 is the value older
            // Mono runtimes reported on Unix. Every other platform takes the kernel32 path.
            get { int p = (int)Environment.OSVersion.Platform; return p == 4 || p == 6 || p == 128; }
        }

        /// <summary>
        /// One loaded pass-through library with its PassThru* exports bound as delegates.
        /// </summary>
        private sealed class PassThruLibrary
        {
            /// <summary>
            /// Native module handle; IntPtr.Zero means nothing is loaded, which turns Free into a
            /// no-op.
            /// </summary>
            private IntPtr _handle;
            /// <summary>
            /// Records which dlopen binding succeeded; on Windows it stays true and is never read.
            /// </summary>
            private bool _libdl2 = true;
            public string Path;
            /// <summary>
            /// Open, CloseDevice, Connect, Disconnect, ReadMsgs, WriteMsgs, StartMsgFilter and
            /// Ioctl are bound as required, so a library returned by Load always has them;
            /// StopMsgFilter, ReadVersion and GetLastError may be null, and their callers check
            /// before use.
            /// </summary>
            public PassThruOpenFn Open;
            public PassThruCloseFn CloseDevice;
            public PassThruConnectFn Connect;
            public PassThruDisconnectFn Disconnect;
            public PassThruMsgsFn ReadMsgs;
            public PassThruMsgsFn WriteMsgs;
            public PassThruStartMsgFilterFn StartMsgFilter;
            public PassThruStopMsgFilterFn StopMsgFilter;
            public PassThruIoctlFn Ioctl;
            public PassThruReadVersionFn ReadVersion;
            public PassThruGetLastErrorFn GetLastError;

            /// <summary>
            /// Returns null with error set when the file is absent, the module won't load, or a
            /// required export is missing; a partly bound module is freed before returning so no
            /// handle outlives a failed load.
            /// </summary>
            public static PassThruLibrary Load(string path, out string error)
            {
                error = null;
                if (!File.Exists(path))
                {
                    error = "library not found: " + path;
                    return null;
                }
                PassThruLibrary lib = new PassThruLibrary { Path = path };
                if (IsUnix)
                {
                    // Mode 2 is RTLD_NOW, resolving all symbols at load time. A
                    // DllNotFoundException here means libdl.so.2 itself could not be found, so the
                    // call is retried through the libdl binding.
                    try { lib._handle = dlopen2(path, 2); }
                    catch (DllNotFoundException) { lib._libdl2 = false; lib._handle = dlopen1(path, 2); }
                    // dlerror is read from the same binding that did the dlopen, since the message
                    // lives in that library's state.
                    if (lib._handle == IntPtr.Zero) error = Marshal.PtrToStringAnsi(lib._libdl2 ? dlerror2() : dlerror1());
                }
                else
                {
                    lib._handle = LoadLibrary(path);
                    // GetLastWin32Error returns the code saved by the failed LoadLibrary call
                    // because its import sets SetLastError.
                    if (lib._handle == IntPtr.Zero) error = "LoadLibrary error " + Marshal.GetLastWin32Error();
                }
                if (lib._handle == IntPtr.Zero) return null;

                // Bind records only the first missing required export, so the error names that one
                // even when several are absent.
                lib.Open = lib.Bind<PassThruOpenFn>("PassThruOpen", true, ref error);
                lib.CloseDevice = lib.Bind<PassThruCloseFn>("PassThruClose", true, ref error);
                lib.Connect = lib.Bind<PassThruConnectFn>("PassThruConnect", true, ref error);
                lib.Disconnect = lib.Bind<PassThruDisconnectFn>("PassThruDisconnect", true, ref error);
                lib.ReadMsgs = lib.Bind<PassThruMsgsFn>("PassThruReadMsgs", true, ref error);
                lib.WriteMsgs = lib.Bind<PassThruMsgsFn>("PassThruWriteMsgs", true, ref error);
                lib.StartMsgFilter = lib.Bind<PassThruStartMsgFilterFn>("PassThruStartMsgFilter", true, ref error);
                lib.Ioctl = lib.Bind<PassThruIoctlFn>("PassThruIoctl", true, ref error);
                // Optional exports: a miss leaves the delegate null without touching error.
                lib.StopMsgFilter = lib.Bind<PassThruStopMsgFilterFn>("PassThruStopMsgFilter", false, ref error);
                lib.ReadVersion = lib.Bind<PassThruReadVersionFn>("PassThruReadVersion", false, ref error);
                lib.GetLastError = lib.Bind<PassThruGetLastErrorFn>("PassThruGetLastError", false, ref error);
                if (error != null)
                {
                    lib.Free();
                    return null;
                }
                return lib;
            }

            private T Bind<T>(string name, bool required, ref string error) where T : class
            {
                // The symbol is looked up through the same loader that opened the module.
                IntPtr fn = IsUnix ? (_libdl2 ? dlsym2(_handle, name) : dlsym1(_handle, name)) : GetProcAddress(_handle, name);
                if (fn == IntPtr.Zero)
                {
                    if (required && error == null) error = "export missing: " + name;
                    return null;
                }
                // Turns the raw export address into a callable delegate of the declared signature.
                return Marshal.GetDelegateForFunctionPointer(fn, typeof(T)) as T;
            }

            /// <summary>
            /// Can be called more than once: the handle is zeroed after the first release, and any
            /// exception from the native unload is swallowed so closing always completes.
            /// </summary>
            public void Free()
            {
                if (_handle == IntPtr.Zero) return;
                try
                {
                    if (!IsUnix) FreeLibrary(_handle);
                    else if (_libdl2) dlclose2(_handle);
                    else dlclose1(_handle);
                }
                catch { }
                _handle = IntPtr.Zero;
            }

            /// <summary>
            /// Maps a status to its name, e.g. 9 gives "ERR_TIMEOUT" and 0x30 gives "0x30", then
            /// appends the driver's last-error text in parentheses when the optional export exists,
            /// succeeds and returns non-empty text. Exceptions from that call are ignored so the
            /// base name always comes back.
            /// </summary>
            public string ErrorText(int status)
            {
                string text = status >= 0 && status < ErrorNames.Length ? ErrorNames[status] : "0x" + status.ToString("X2");
                if (GetLastError != null)
                {
                    StringBuilder sb = new StringBuilder(256);
                    try { if (GetLastError(sb) == STATUS_NOERROR && sb.Length > 0) text += " (" + sb + ")"; } catch { }
                }
                return text;
            }

            /// <summary>
            /// Builds a one-entry configuration list in unmanaged memory: 8 bytes for the
            /// parameter/value pair, then the list header pointing at it. Both blocks are freed in
            /// finally whatever Ioctl returns, and the driver's status is passed back unchanged.
            /// </summary>
            public int SetConfig(uint channelId, uint parameter, uint value)
            {
                IntPtr items = Marshal.AllocHGlobal(8);
                IntPtr list = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SConfigList)));
                try
                {
                    // The uint values are written as int; the cast keeps the same 32 bits, so
                    // values above int.MaxValue arrive intact.
                    Marshal.WriteInt32(items, 0, (int)parameter);
                    Marshal.WriteInt32(items, 4, (int)value);
                    Marshal.StructureToPtr(new SConfigList { NumOfParams = 1, ConfigPtr = items }, list, false);
                    return Ioctl(channelId, SET_CONFIG, list, IntPtr.Zero);
                }
                finally
                {
                    Marshal.FreeHGlobal(list);
                    Marshal.FreeHGlobal(items);
                }
            }

            /// <summary>
            /// keyBytes stays empty unless the ioctl reports success.
            /// </summary>
            public int FiveBaudInit(uint channelId, byte address, out byte[] keyBytes)
            {
                keyBytes = new byte[0];
                IntPtr inBytes = Marshal.AllocHGlobal(1);
                IntPtr outBytes = Marshal.AllocHGlobal(2);
                int size = Marshal.SizeOf(typeof(SByteArray));
                IntPtr input = Marshal.AllocHGlobal(size);
                IntPtr output = Marshal.AllocHGlobal(size);
                try
                {
                    Marshal.WriteByte(inBytes, address);
                    Marshal.StructureToPtr(new SByteArray { NumOfBytes = 1, BytePtr = inBytes }, input, false);
                    // The output block advertises a 2-byte buffer; the driver may lower NumOfBytes
                    // to the count it actually wrote.
                    Marshal.StructureToPtr(new SByteArray { NumOfBytes = 2, BytePtr = outBytes }, output, false);
                    int status = Ioctl(channelId, FIVE_BAUD_INIT, input, output);
                    if (status == STATUS_NOERROR)
                    {
                        SByteArray result = (SByteArray)Marshal.PtrToStructure(output, typeof(SByteArray));
                        // Clamped to 2 so a larger count reported by the driver can't copy beyond
                        // the 2-byte buffer; a count of 0 gives an empty array.
                        keyBytes = new byte[Math.Min(2, (int)result.NumOfBytes)];
                        Marshal.Copy(outBytes, keyBytes, 0, keyBytes.Length);
                    }
                    return status;
                }
                finally
                {
                    Marshal.FreeHGlobal(input);
                    Marshal.FreeHGlobal(output);
                    Marshal.FreeHGlobal(inBytes);
                    Marshal.FreeHGlobal(outBytes);
                }
            }

            public int ReadVbatt(uint deviceId, out uint millivolts)
            {
                IntPtr output = Marshal.AllocHGlobal(4);
                try
                {
                    // Zeroed first so millivolts reads 0 when the driver writes nothing; the value
                    // is read whatever the status, and callers decide from the status whether to
                    // use it.
                    Marshal.WriteInt32(output, 0);
                    // deviceId goes where the other ioctls take a channel id.
                    int status = Ioctl(deviceId, READ_VBATT, IntPtr.Zero, output);
                    millivolts = (uint)Marshal.ReadInt32(output);
                    return status;
                }
                finally { Marshal.FreeHGlobal(output); }
            }

            /// <summary>
            /// A one-byte mask of 00 and a pattern of 00 match any message, since the first byte
            /// ANDed with 0 always equals 0; no flow-control message is passed.
            /// </summary>
            public int StartPassAllFilter(uint channelId, uint protocolId, out uint filterId)
            {
                PassThruMsg mask = NewMsg(protocolId, new byte[] { 0x00 });
                PassThruMsg pattern = NewMsg(protocolId, new byte[] { 0x00 });
                return StartMsgFilter(channelId, PASS_FILTER, ref mask, ref pattern, IntPtr.Zero, out filterId);
            }

            /// <summary>
            /// Sends exactly one message; count goes in as 1 and the driver's updated count is
            /// discarded. Data longer than 4128 bytes makes Array.Copy in NewMsg throw.
            /// </summary>
            public int Write(uint channelId, uint protocolId, byte[] data, uint timeout)
            {
                PassThruMsg msg = NewMsg(protocolId, data);
                uint count = 1;
                return WriteMsgs(channelId, ref msg, ref count, timeout);
            }

            public int ReadOne(uint channelId, uint timeout, out PassThruMsg msg)
            {
                msg = NewMsg(0, new byte[0]);
                uint count = 1;
                int status = ReadMsgs(channelId, ref msg, ref count, timeout);
                // A successful call that delivered zero messages is reported as ERR_BUFFER_EMPTY,
                // so Transact has a single code to poll on.
                if (status == STATUS_NOERROR && count == 0) status = ERR_BUFFER_EMPTY;
                return status;
            }

            /// <summary>
            /// Always allocates the full 4128-byte array the marshaler expects and copies data to
            /// its start; DataSize records the real length, while TxFlags and the other header
            /// fields stay 0.
            /// </summary>
            private static PassThruMsg NewMsg(uint protocolId, byte[] data)
            {
                PassThruMsg msg = new PassThruMsg { ProtocolID = protocolId, DataSize = (uint)data.Length, Data = new byte[4128] };
                Array.Copy(data, msg.Data, data.Length);
                return msg;
            }
        }
    }
}
