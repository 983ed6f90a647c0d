/*
 * Enumerations shared by the assistant's command evaluation and routing, and the state of a
 * software download.
 */
namespace ElvaVan
{
    /// <summary>Only Auto is used: the local engine answers, an online path needs a key.</summary>
    internal enum JalvalixAiRouteMode
    {
        Auto,
        OfflineOnly,
        OnlineOnly
    }

    internal enum JalvalixAiRiskTier
    {
        Blocked,
        ReadOnly,
        HighWrite,
        LowWrite
    }

    internal enum JalvalixAiEvaluationOutcome
    {
        Safe,
        Warning,
        Blocked
    }

    /// <summary>None must stay 0: a new tracker starts in it without a Reset.</summary>
    internal enum JalvalixFlashDownloadState
    {
        None = 0,
        InProgress,
        Completed,
        Failed,
        Cancelled
    }
}
