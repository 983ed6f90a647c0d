/*
 * Plain result holders for the software finder: one listed file, a search reply and a download
 * reply. The behaviour lives in JalvalixSwFinder.
 */
using System;
using System.Collections.Generic;

namespace ElvaVan
{
    internal sealed class JalvalixSwFinderResult
    {
        /// <summary>1-based position in the sorted list; FindByToken matches on it.</summary>
        public int Index;
        public string Name;
        public string DateText;
        public DateTime? ParsedDate;
        public string SizeText;
        /// <summary>Expected download length, parsed from the size cell.</summary>
        public long? SizeBytes;
        public string DownloadUrl;
        public DateTime? SortDate { get { return ParsedDate; } }
    }

    internal sealed class JalvalixSwFinderSearchResponse
    {
        public bool Ok;
        public string Query;
        public string Error;
        public List<JalvalixSwFinderResult> Results = new List<JalvalixSwFinderResult>();
    }

    internal sealed class JalvalixSwFinderDownloadResponse
    {
        public bool Ok;
        public string Error;
        public string LocalPath;
        public string FileName;
    }
}
