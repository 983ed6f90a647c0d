/*
 * Decides from a snapshot of the current connection whether flash, backup and restore may run.
 * Simulation always passes (it never reaches a vehicle); otherwise the VCI must be connected, and a
 * J2534 device must be named and must not be a wireless one.
 */
using System;
using System.Text.RegularExpressions;

namespace ElvaVan
{
    internal static class JalvalixConnectionPolicy
    {
        internal sealed class ConnectionSnapshot
        {
            public string DeviceName { get; set; }
            public string DeviceKey { get; set; }
            public string DeviceSource { get; set; }
            public string DeviceDll { get; set; }
            public bool SimulationMode { get; set; }
            public bool NativeProviderMode { get; set; }
            public bool VciConnected { get; set; }
            public bool EcuConnected { get; set; }
        }

        private static readonly Regex WirelessPattern = new Regex(@"\b(WI-?FI|WLAN|WIRELESS|BLUETOOTH|BT|TCP/?IP)\b", RegexOptions.IgnoreCase);

        public static bool IsFlashAllowedByConnection(ConnectionSnapshot snapshot)
        {
            if (snapshot == null) return false;
            if (snapshot.SimulationMode) return true;
            if (!snapshot.VciConnected) return false;
            // Native provider profiles are COM/USB interfaces.
            if (snapshot.NativeProviderMode) return true;
            if (string.IsNullOrWhiteSpace(snapshot.DeviceDll) && string.IsNullOrWhiteSpace(snapshot.DeviceKey)) return false;
            string text = (snapshot.DeviceName ?? string.Empty) + " " + (snapshot.DeviceKey ?? string.Empty) + " " + (snapshot.DeviceSource ?? string.Empty) + " " + (snapshot.DeviceDll ?? string.Empty);
            return !WirelessPattern.IsMatch(text.Replace('_', ' '));
        }

        public static string FlashWiredRequiredUserMessage()
        {
            return "Flash, backup and restore need a wired USB/COM connection to the VCI. Connect the interface by cable, run Check VCI, then try again.";
        }
    }
}
