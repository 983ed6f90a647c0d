/*
 * Models a set of required flash files, each slot holding a role, a name pattern, a local path and
 * download and validation flags. IsComplete requires at least one slot, with every slot
 * downloaded, validated and given a path. The progress label counts validated slots only.
 */
using System.Collections.Generic;

namespace ElvaVan
{
    internal sealed class MercedesFlashFileSlot
    {
        public string Role;
        public string RequiredPattern;
        public string LocalPath;
        public bool DownloadComplete;
        public bool ValidationPassed;
    }

    internal sealed class MercedesFlashSet
    {
        public List<MercedesFlashFileSlot> RequiredFiles = new List<MercedesFlashFileSlot>();
        public string? EcuId;
        public string? SetName;

        /// <summary>
        /// A null or empty list is never complete, so a set with no required files does not report
        /// readiness through this property.
        /// </summary>
        public bool IsComplete
        {
            get
            {
                if (RequiredFiles == null || RequiredFiles.Count == 0)
                {
                    return false;
                }
                foreach (MercedesFlashFileSlot slot in RequiredFiles)
                {
                    if (slot == null || !slot.DownloadComplete || !slot.ValidationPassed ||
                        string.IsNullOrWhiteSpace(slot.LocalPath))
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public string UserProgressLabel()
        {
            if (RequiredFiles == null || RequiredFiles.Count == 0)
            {
                return "No flash set required.";
            }
            int ready = 0;
            foreach (MercedesFlashFileSlot slot in RequiredFiles)
            {
                if (slot != null && slot.ValidationPassed)
                {
                    ready++;
                }
            }
            // For example, three slots with two validated gives "2/3 files verified", even if a
            // validated slot has no path.
            return ready + "/" + RequiredFiles.Count + " files verified";
        }
    }
}
