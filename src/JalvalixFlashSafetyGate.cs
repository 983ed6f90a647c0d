/*
 * Combines connection, download, file-integrity and operator-confirmation checks into one
 * allow/deny decision for a flash. EvaluateForFlash runs them in a fixed order and stops at the
 * first failure, recording a user message and a stage name (context, wired, download, file,
 * integrity, confirm, ready). ValidateFileOnly runs only the file check, for download or selection
 * flows. Both write the outcome back to the tracker through SetVerificationStatus, whose text
 * UserStatusLabel later maps to its labels.
 */
using System;

namespace ElvaVan
{
    /// <summary>
    /// Aggregates pre-flash safety checks. Executors must call this before touching ECU flash state.
    /// </summary>
    internal static class JalvalixFlashSafetyGate
    {
        /// <summary>
        /// Caller-supplied inputs. EvaluateForFlash may fill FlashFilePath from the tracker, so
        /// this context object can change during evaluation.
        /// </summary>
        internal sealed class GateContext
        {
            public JalvalixConnectionPolicy.ConnectionSnapshot? Connection;
            public JalvalixFlashDownloadTracker? Download;
            public string? FlashFilePath;
            public long? ExpectedContentLength;
            public bool RequireCompletedDownload;
            public bool UserConfirmed;
            public Action<string>? InternalLog;
        }

        internal sealed class GateResult
        {
            public bool Allowed;
            public string? UserMessage;
            public JalvalixFlashFileValidationResult? Validation;
            public string? Stage;
        }

        internal static GateResult EvaluateForFlash(GateContext ctx)
        {
            GateResult result = new GateResult();
            if (ctx == null)
            {
                result.UserMessage = "Flash preparation failed. Retry from the flash workflow.";
                result.Stage = "context";
                return result;
            }

            // The connection check runs before any file I/O, so a refused connection is reported
            // even when the file would also fail.
            if (!JalvalixConnectionPolicy.IsFlashAllowedByConnection(ctx.Connection))
            {
                result.UserMessage = JalvalixConnectionPolicy.FlashWiredRequiredUserMessage();
                result.Stage = "wired";
                return result;
            }

            if (ctx.RequireCompletedDownload)
            {
                // A tracker still in progress yields "Downloading software file… — flash is not
                // available yet." A missing tracker, or one with an empty label, gets the generic
                // wait message.
                if (ctx.Download == null || ctx.Download.State != JalvalixFlashDownloadState.Completed)
                {
                    string label = ctx.Download == null ? string.Empty : ctx.Download.UserStatusLabel();
                    result.UserMessage = string.IsNullOrWhiteSpace(label)
                        ? "Software download must finish before flash. Wait for download to complete."
                        : label + " — flash is not available yet.";
                    result.Stage = "download";
                    return result;
                }
                // An explicitly supplied path wins over the tracker's LocalPath.
                if (string.IsNullOrWhiteSpace(ctx.FlashFilePath))
                {
                    ctx.FlashFilePath = ctx.Download.LocalPath;
                }
            }

            if (string.IsNullOrWhiteSpace(ctx.FlashFilePath))
            {
                result.UserMessage = "Select or download a flash file before continuing.";
                result.Stage = "file";
                return result;
            }

            // The context length is used when positive, otherwise the tracker's. For example, null
            // in the context with 2048 on the tracker passes 2048 to Validate; if neither is
            // positive, no size comparison happens.
            long? expectedLen = ctx.ExpectedContentLength;
            if (!expectedLen.HasValue || expectedLen.Value <= 0)
            {
                if (ctx.Download != null && ctx.Download.ExpectedContentLength > 0)
                {
                    expectedLen = ctx.Download.ExpectedContentLength;
                }
            }

            JalvalixFlashFileValidationResult validation = JalvalixFlashFileValidator.Validate(
                ctx.FlashFilePath,
                expectedLen,
                ctx.InternalLog);
            result.Validation = validation;

            // The tracker is updated before the confirmation check, so a verified file shows as
            // verified even while operator confirmation is still pending.
            if (ctx.Download != null)
            {
                if (validation.Valid)
                {
                    ctx.Download.SetVerificationStatus("File verified");
                }
                else
                {
                    ctx.Download.SetVerificationStatus("File check failed");
                }
            }

            if (validation == null || !validation.Valid)
            {
                result.UserMessage = validation != null && !string.IsNullOrWhiteSpace(validation.UserReason)
                    ? validation.UserReason
                    : "Downloaded file failed integrity check. Re-download or select another file.";
                result.Stage = "integrity";
                return result;
            }

            // Confirmation is the last check, so an unconfirmed request has already passed the
            // connection, download and integrity checks.
            if (!ctx.UserConfirmed)
            {
                result.UserMessage = "Operator confirmation required before flash.";
                result.Stage = "confirm";
                return result;
            }

            result.Allowed = true;
            result.UserMessage = "File verified";
            result.Stage = "ready";
            return result;
        }

        /// <summary>
        /// Validation-only pass for download/select without execution.
        /// </summary>
        internal static GateResult ValidateFileOnly(
            string path,
            long? expectedContentLength,
            Action<string>? internalLog,
            JalvalixFlashDownloadTracker? tracker)
        {
            JalvalixFlashFileValidationResult validation = JalvalixFlashFileValidator.Validate(path, expectedContentLength, internalLog);
            if (tracker != null)
            {
                if (validation.Valid)
                {
                    tracker.SetVerificationStatus("File verified");
                }
                else
                {
                    tracker.SetVerificationStatus("File check failed");
                }
            }

            // The stage "verified" distinguishes this result from EvaluateForFlash's "ready",
            // since no connection or confirmation check ran here.
            return new GateResult
            {
                Allowed = validation.Valid,
                Validation = validation,
                UserMessage = validation.Valid ? "File verified" : validation.UserReason,
                Stage = validation.Valid ? "verified" : "integrity"
            };
        }
    }
}
