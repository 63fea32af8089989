using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>Sorts sync failures for the status the launcher shows.</summary>
internal sealed class SyncStatusFailureClassifier
{
    /// <summary>
    /// True when the relay could not be reached at all (no connection, DNS, socket error, request
    /// timeout) as opposed to answering with an error. A caller's own cancellation is not a
    /// reachability failure and propagates.
    /// </summary>
    public static bool IsServerUnreachable(Exception exception)
        => (exception is not OperationCanceledException || exception.InnerException is TimeoutException)
           && TransientNetworkClassifier.IsTransportFailure(exception);
}
