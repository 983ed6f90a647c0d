// Stand-in for the K-SDx communication host (KSDxHost.exe), the outside console program the app
// starts while capture logs are enabled. It supports simulate mode only: every FUNCTION line gets a
// synthetic TX/RX pair, and all input is written to <capture>.log. Forward mode (capturing an
// original backend's pipe traffic) cannot be had here: it only reports Connected=0 and logs input.
// Build: mcs -out:KSDxHost.exe KSDxHost.cs   (copy the exe beside ElvaVan.exe)
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

static class KSDxHost
{
    static int Main(string[] args)
    {
        var opt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i + 1 < args.Length; i += 2) opt[args[i].TrimStart('-')] = args[i + 1];
        string mode, capture;
        opt.TryGetValue("mode", out mode);
        opt.TryGetValue("capture", out capture);
        bool simulate = string.Equals(mode, "simulate", StringComparison.OrdinalIgnoreCase);
        StreamWriter log = null;
        try { if (!string.IsNullOrEmpty(capture)) log = new StreamWriter(capture + ".log", true) { AutoFlush = true }; } catch { }
        Action<string> emit = line => { Console.WriteLine(line); Console.Out.Flush(); if (log != null) log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " OUT " + line); };

        emit("K-SDx host stand-in mode=" + (simulate ? "SIMULATE" : "FORWARD") + (opt.ContainsKey("j2534") ? " j2534=" + opt["j2534"] : ""));
        emit(simulate ? "Connected=1" : "Connected=0");
        string input;
        while ((input = Console.ReadLine()) != null)
        {
            if (log != null) log.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " IN  " + input);
            if (input.Trim().Equals("EXIT", StringComparison.OrdinalIgnoreCase)) break;
            Match m = Regex.Match(input, @"^FUNCTION\s+(\S+)\s+TX=(\S+)\s+NAME=(.*)$", RegexOptions.IgnoreCase);
            if (simulate && m.Success)
            {
                string kind = m.Groups[1].Value, tx = m.Groups[2].Value == "-" ? "" : m.Groups[2].Value;
                byte[] txBytes = Hex(tx);
                if (txBytes.Length == 0) txBytes = new byte[] { 0x3E };
                // Positive reply: service byte + 0x40, then the sub-function byte echoed.
                var rx = new List<byte> { (byte)(txBytes[0] + 0x40) };
                if (txBytes.Length > 1) rx.Add(txBytes[1]);
                emit("Simulation TX " + kind + " " + m.Groups[3].Value.Trim() + " hex=" + Spaced(txBytes));
                emit("Simulation RX " + kind + " hex=" + Spaced(rx.ToArray()));
            }
        }
        emit("Connected=0");
        if (log != null) log.Dispose();
        return 0;
    }

    static byte[] Hex(string s)
    {
        s = Regex.Replace(s ?? "", "[^0-9A-Fa-f]", "");
        var b = new byte[s.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return b;
    }

    static string Spaced(byte[] b) { return BitConverter.ToString(b).Replace("-", " "); }
}
