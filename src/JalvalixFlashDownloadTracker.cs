/*
 * Records one software download's lifecycle as a state plus its source, path, size, completion
 * time, error and verification text, which the safety gate and status UI read. Callers move it
 * through Reset, then MarkInProgress, then MarkCompleted, MarkFailed or MarkCancelled, and call
 * SetVerificationStatus once the file has been checked. The string properties stay null until
 * Reset or a Mark call sets them.
 */
using System;

namespace ElvaVan
{
    /// <summary>
    /// Tracks software download lifecycle. Flash execution must not start while download is in progress.
    /// </summary>
    internal sealed class JalvalixFlashDownloadTracker
    {
        public JalvalixFlashDownloadState State { get; private set; }
        public string LocalPath { get; private set; }
        public long ExpectedContentLength { get; private set; }
        public string SourceUrl { get; private set; }
        public string FileName { get; private set; }
        public DateTime? CompletedUtc { get; private set; }
        public string LastError { get; private set; }
        public string VerificationStatus { get; private set; }

        /// <summary>
        /// True only for Completed with a non-blank path. Failed and Cancelled keep any earlier
        /// LocalPath but still report false because the state differs.
        /// </summary>
        public bool IsReadyForFlash
        {
            get
            {
                return State == JalvalixFlashDownloadState.Completed && !string.IsNullOrWhiteSpace(LocalPath);
            }
        }

        public void Reset()
        {
            State = JalvalixFlashDownloadState.None;
            LocalPath = string.Empty;
            ExpectedContentLength = 0;
            SourceUrl = string.Empty;
            FileName = string.Empty;
            CompletedUtc = null;
            LastError = string.Empty;
            VerificationStatus = string.Empty;
        }

        /// <summary>
        /// Starting a download clears the previous path, error and completion time, so a stale
        /// completed file can no longer count as ready. A zero or negative length is stored as 0,
        /// meaning unknown.
        /// </summary>
        public void MarkInProgress(string url, string fileName, long expectedContentLength)
        {
            State = JalvalixFlashDownloadState.InProgress;
            SourceUrl = url ?? string.Empty;
            FileName = fileName ?? string.Empty;
            ExpectedContentLength = expectedContentLength > 0 ? expectedContentLength : 0;
            LocalPath = string.Empty;
            CompletedUtc = null;
            LastError = string.Empty;
            VerificationStatus = "Downloading…";
        }

        /// <summary>
        /// A non-positive length here keeps the value recorded by MarkInProgress. For example,
        /// 1048576 passed earlier and 0 passed now leaves 1048576.
        /// </summary>
        public void MarkCompleted(string localPath, long expectedContentLength)
        {
            State = JalvalixFlashDownloadState.Completed;
            LocalPath = localPath ?? string.Empty;
            if (expectedContentLength > 0)
            {
                ExpectedContentLength = expectedContentLength;
            }
            CompletedUtc = DateTime.UtcNow;
            LastError = string.Empty;
            VerificationStatus = "Download complete — awaiting integrity check";
        }

        public void MarkFailed(string error)
        {
            State = JalvalixFlashDownloadState.Failed;
            LastError = error ?? "Download failed";
            VerificationStatus = "Download failed";
        }

        public void MarkCancelled()
        {
            State = JalvalixFlashDownloadState.Cancelled;
            LastError = "Download cancelled";
            VerificationStatus = "Download cancelled";
        }

        public void SetVerificationStatus(string status)
        {
            VerificationStatus = status ?? string.Empty;
        }

        /// <summary>
        /// The Completed branch reads VerificationStatus by substring, checking "verified" before
        /// "failed". "File verified" maps to the verified label and "File check failed" to the
        /// failure label. The text set by MarkCompleted matches neither, so it gives the verifying
        /// label.
        /// </summary>
        public string UserStatusLabel()
        {
            switch (State)
            {
                case JalvalixFlashDownloadState.InProgress:
                    return "Downloading software file…";
                case JalvalixFlashDownloadState.Completed:
                    if (!string.IsNullOrWhiteSpace(VerificationStatus) &&
                        VerificationStatus.IndexOf("verified", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return "File verified";
                    }
                    if (!string.IsNullOrWhiteSpace(VerificationStatus) &&
                        VerificationStatus.IndexOf("failed", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return "File check failed";
                    }
                    return "Download complete — verifying…";
                case JalvalixFlashDownloadState.Failed:
                    return "Download failed";
                case JalvalixFlashDownloadState.Cancelled:
                    return "Download cancelled";
                // Covers None and any other state with an empty label, which the safety gate
                // treats as having no label.
                default:
                    return string.Empty;
            }
        }
    }
}
