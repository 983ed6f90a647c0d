/*
 * Common contract of the backend-forward classifiers: the runtime provider and the orchestrator
 * that wraps it.
 */
namespace ElvaVan
{
    enum BackendForwardSource
    {
        BackendForwardRuntime
    }

    interface IBackendForwardProvider
    {
        BackendForwardDecision Classify(string sourceModel, string sourceEcuStem, string functionName);
    }
}
