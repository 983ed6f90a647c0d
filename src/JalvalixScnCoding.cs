/*
 * Mercedes SCN coding rows: which of backup, restore or the combined entry a catalogue row means,
 * and the titles and texts the SCN workflow shows for it.
 */
using System;

namespace ElvaVan
{
    /// <summary>
    /// Write stands for the combined entry that offers both backup and restore. It is also used for
    /// rows that only mention "scn".
    /// </summary>
    internal enum JalvalixScnAction
    {
        Unknown,
        Backup,
        Restore,
        Write
    }

    internal sealed class JalvalixScnProcedureContext
    {
        public string Name { get; set; }
        public string OperationType { get; set; }
        public string ProcedureId { get; set; }
        public string Detail { get; set; }
    }

    internal static class JalvalixScnCoding
    {
        /// <summary>
        /// The catalogue id decides first, then the name; the detail only when the name says
        /// nothing (the read/save detail mentions "restorable").
        /// </summary>
        public static JalvalixScnAction DetectAction(JalvalixScnProcedureContext c)
        {
            if (c == null) return JalvalixScnAction.Unknown;
            // Trim and ToUpperInvariant let an id such as " mb-sdx-cod-scn-restore " match.
            string id = (c.ProcedureId ?? string.Empty).Trim().ToUpperInvariant();
            if (id == "MB-SDX-COD-SCN-READ-SAVE") return JalvalixScnAction.Backup;
            if (id == "MB-SDX-COD-SCN-RESTORE") return JalvalixScnAction.Restore;
            if (id == "MB-SDX-COD-SCN") return JalvalixScnAction.Write;
            JalvalixScnAction byName = ActionFromText(c.Name);
            // The name wins whenever it gives an action. "SCN coding" already yields Write, so the
            // detail is never read. A name with no keywords, such as "Variant data", falls through
            // to the detail.
            return byName != JalvalixScnAction.Unknown ? byName : ActionFromText(c.Detail);
        }

        private static JalvalixScnAction ActionFromText(string text)
        {
            string t = (text ?? string.Empty).ToLowerInvariant();
            // These are plain substring tests. "Read and restore SCN" has both kinds and gives
            // Write. "restorable" does not contain "restore", so a detail mentioning read or save
            // with "restorable" gives Backup.
            bool restore = t.Contains("restore");
            bool backup = t.Contains("backup") || t.Contains("save") || t.Contains("read");
            if (restore && backup) return JalvalixScnAction.Write;
            if (restore) return JalvalixScnAction.Restore;
            if (backup) return JalvalixScnAction.Backup;
            return t.Contains("scn") ? JalvalixScnAction.Write : JalvalixScnAction.Unknown;
        }

        /// <summary>"backup" or "restore"; anything else gives "" and the operator is asked.</summary>
        public static string MapBackupRestoreChoice(JalvalixScnAction a)
        {
            // Write and Unknown both map to "".
            if (a == JalvalixScnAction.Backup) return "backup";
            if (a == JalvalixScnAction.Restore) return "restore";
            return string.Empty;
        }

        public static string BuildDialogTitle(JalvalixScnProcedureContext c)
        {
            // A null context or a blank name gives a title ending in "SCN".
            string name = c != null && !string.IsNullOrWhiteSpace(c.Name) ? c.Name.Trim() : "SCN";
            return "Mercedes SCN Coding - " + name;
        }

        public static string BuildLogPrefix(JalvalixScnProcedureContext c)
        {
            // The bracketed id is appended only when the context has a non-blank id.
            string id = c != null && !string.IsNullOrWhiteSpace(c.ProcedureId) ? c.ProcedureId.Trim() : string.Empty;
            return "Mercedes SCN" + (id.Length > 0 ? " [" + id + "]" : string.Empty);
        }

        public static string BuildDialogMessage(JalvalixScnProcedureContext c, JalvalixScnAction a)
        {
            string name = c != null && !string.IsNullOrWhiteSpace(c.Name) ? c.Name.Trim() : "SCN coding";
            // Only Write gets the save-first text; Backup, Restore and Unknown all get the choose
            // text.
            string intro = a == JalvalixScnAction.Write
                ? name + ": save the current SCN/variant coding first, or restore a previous backup."
                : name + ": choose whether to save a backup or restore a previous one.";
            return intro + Environment.NewLine + "No coding is written to the vehicle from this step.";
        }
    }
}
