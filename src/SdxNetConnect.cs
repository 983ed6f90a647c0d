/*
 * Builds the connect plan for an ECU whose definition carries an SDx network init profile. The
 * stored values are copied exactly as they are; a missing or incomplete profile blocks the connect,
 * and a baud rate known only from evidence blocks real transmission.
 */
using System;
using System.Text;

namespace ElvaVan.App
{
    public enum SdxNetConnectResult
    {
        BlockedInvalidInit,
        BlockedEvidenceOnly,
        MappedInitTxRxAllowed
    }

    public sealed class SdxNetConnectPlan
    {
        public SdxNetConnectResult Result { get; set; }
        public bool TxAllowed { get; set; }
        public string ProtocolText { get; set; }
        public int Baudrate { get; set; }
        public int Addressword { get; set; }
        public int Keyport { get; set; }
        public int TesterAdr { get; set; }
        public string StartDiagnosticSession { get; set; }
        public string Log { get; set; }
    }

    public static class SdxNetConnectHandler
    {
        public static bool IsSdxNet(EcuDefinition def)
        {
            return def != null && def.sdxNetInit != null;
        }

        public static SdxNetConnectPlan BuildPlan(EcuDefinition def, string vehicleName, string ecuName, bool simulation)
        {
            SdxNetInit init = def != null ? def.sdxNetInit : null;
            SdxNetConnectPlan plan = new SdxNetConnectPlan();
            if (init != null)
            {
                plan.ProtocolText = init.protocol;
                plan.Baudrate = init.baudrate;
                plan.Addressword = init.addressword;
                plan.Keyport = init.keyport;
                plan.TesterAdr = init.testerAdr;
                plan.StartDiagnosticSession = init.startDiagnosticSession;
            }

            // Zero means "absent" in the init profile, so it is invalid rather than a default.
            if (init == null || init.baudrate <= 0 || init.addressword <= 0 || string.IsNullOrWhiteSpace(init.protocol))
                plan.Result = SdxNetConnectResult.BlockedInvalidInit;
            else if (!simulation && init.baudRateEvidenceOnly == true)
                plan.Result = SdxNetConnectResult.BlockedEvidenceOnly;
            else
                plan.Result = SdxNetConnectResult.MappedInitTxRxAllowed;
            plan.TxAllowed = !simulation && plan.Result == SdxNetConnectResult.MappedInitTxRxAllowed;

            StringBuilder sb = new StringBuilder();
            sb.Append("SDx connect plan" + (simulation ? " (simulation)" : string.Empty) + ": vehicle=" + (vehicleName ?? (def != null ? def.vehicle : null) ?? string.Empty)
                + " ecu=" + (ecuName ?? (def != null ? def.ecu : null) ?? string.Empty));
            if (init == null)
            {
                sb.Append(Environment.NewLine + "  sdxNetInit: missing");
            }
            else
            {
                sb.Append(Environment.NewLine + "  protocol=" + (init.protocol ?? "(none)") + " baudrate=" + init.baudrate
                    + (init.baudRateEvidenceOnly == true ? " (evidence only)" : string.Empty)
                    + " addressword=0x" + init.addressword.ToString("X4") + " keyport=" + init.keyport
                    + " testerAdr=0x" + (init.testerAdr & 0xFF).ToString("X2"));
                sb.Append(Environment.NewLine + "  startDiagnosticSession=" + (string.IsNullOrWhiteSpace(init.startDiagnosticSession) ? "(none)" : init.startDiagnosticSession)
                    + (string.IsNullOrWhiteSpace(init.startDiagnosticSession2) ? string.Empty : " / " + init.startDiagnosticSession2)
                    + (string.IsNullOrWhiteSpace(init.moduleFunction) ? string.Empty : " moduleFunction=" + init.moduleFunction));
                if (!string.IsNullOrWhiteSpace(init.source) || !string.IsNullOrWhiteSpace(init.evidence))
                    sb.Append(Environment.NewLine + "  source=" + (init.source ?? string.Empty) + " evidence=" + (init.evidence ?? string.Empty));
            }
            sb.Append(Environment.NewLine + "  result=" + plan.Result + " txAllowed=" + (plan.TxAllowed ? "1" : "0"));
            plan.Log = sb.ToString();
            return plan;
        }
    }
}
