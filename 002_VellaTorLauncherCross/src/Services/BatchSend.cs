namespace VellaTor.Launcher.Cross.Services;

/// Limits one batch create honours, in the same terms the relay
/// enforces them (items per request and the serialized request
/// bytes). Keeping them in this small record lets the planner be
/// tested with arbitrary limits.
internal sealed record BatchSendLimits(
    int MaxItems,
    long MaxItemWireBytes,
    long MaxBatchWireBytes);

/// The create call was cancelled before producing a result: the
/// request may never have reached the server. This deliberately does
/// not derive from TaskCanceledException: the caller must tell a
/// create that may still resolve in the background apart from a
/// terminal cancellation.
internal sealed class BatchCreateNotDispatchedException
    : OperationCanceledException
{
    /// <summary>
    /// As an OperationCanceledException it is still caught by general cancellation handlers, so
    /// catch it first to tell it apart. The cause and token are kept.
    /// </summary>
    public BatchCreateNotDispatchedException(
        OperationCanceledException cause,
        CancellationToken ct)
        : base("Batch create was cancelled before producing a request.", cause, ct)
    {
    }
}
