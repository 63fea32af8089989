using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// The relay account hand-off as published on this machine (<c>relay-account-handoff.json</c> under
/// the state root) when the signed-in account changes: the sequence of the latest hand-off, the one
/// last committed (every process moved to the new account), the one last released (uploads may go
/// out again), and a requeue counter bumped whenever outbound work was put back for a hand-off.
/// A missing or unreadable file means no publication is observable.
/// </summary>
internal static class RelayAccountHandoff
{
    public const string FileName = "relay-account-handoff.json";

    internal sealed record Publication(long Sequence, long CommittedSequence, long ReleasedSequence, long RequeueSequence);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    internal static string PublicationPath => Path.Combine(CoreProductConstants.LocalData.StateRoot, FileName);

    internal static Publication? ReadPublication()
    {
        if (!FolderSessionPathSafety.TryReadTextFile(PublicationPath, out var text)) return null;
        try
        {
            return JsonSerializer.Deserialize<Publication>(text, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The latest hand-off sequence, when the publication can be read.</summary>
    public static long? CaptureIfPublicationObservable() => ReadPublication()?.Sequence;

    /// <summary>An edge that is seen once a hand-off later than the one current now is released.</summary>
    public static IUploadCapacityEdge CaptureReleaseWatcher() => new ReleaseWatcher(ReadPublication()?.ReleasedSequence ?? 0);

    private sealed class ReleaseWatcher(long releasedAtCapture) : IUploadCapacityEdge
    {
        public Task WaitForEdgeAsync(CancellationToken cancellationToken)
            => UploadCapacityResumeCoordinator.PollAsync(
                _ => Task.FromResult(ReadPublication() is { } p && p.ReleasedSequence > releasedAtCapture),
                TimeSpan.FromSeconds(2), true, cancellationToken);
    }
}

/// <summary>Whether this process may start outbound mutations now: closed while a published hand-off is not yet committed.</summary>
internal sealed record RelayOutboundAuthority(long HandoffSequence, bool MutationCapacityClosed);

/// <summary>
/// Fences outbound relay operations at account hand-offs: no upload, conflict body or keyed scan
/// may cross a hand-off that is published but not committed.
/// </summary>
internal static class RelayOutboundOperationFence
{
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromMilliseconds(500);

    public static bool PublicationObservableNow() => RelayAccountHandoff.ReadPublication() is not null;

    /// <summary>The requeue counter now, when the publication can be read.</summary>
    public static long? CaptureHandoffRequeueMark() => RelayAccountHandoff.ReadPublication()?.RequeueSequence;

    /// <summary>The pending hand-off (published, not committed), or null when there is none.</summary>
    public static long? CaptureHandoffCommitMark()
        => RelayAccountHandoff.ReadPublication() is { } p && p.Sequence > p.CommittedSequence ? p.Sequence : null;

    public static Task<RelayOutboundAuthority?> CurrentLocalAuthorityAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(RelayAccountHandoff.ReadPublication() is { } p
            ? new RelayOutboundAuthority(p.Sequence, p.Sequence > p.CommittedSequence)
            : null);
    }

    /// <summary>
    /// Waits until the hand-off <paramref name="handoffMark"/> is committed and the outbound work it
    /// put back has been requeued past <paramref name="requeueMark"/>; stops early when the boundary
    /// can no longer be observed (the publication vanished, or <paramref name="boundaryUnobservable"/> says so).
    /// </summary>
    public static Task WaitForHandoffBoundaryAsync(long handoffMark, long? requeueMark, Func<bool> boundaryUnobservable, CancellationToken cancellationToken)
        => UploadCapacityResumeCoordinator.PollAsync(_ =>
        {
            if (boundaryUnobservable() || RelayAccountHandoff.ReadPublication() is not { } p) return Task.FromResult(true);
            return Task.FromResult(p.CommittedSequence >= handoffMark && (requeueMark is null || p.RequeueSequence >= requeueMark));
        }, ProbeInterval, true, cancellationToken);
}

/// <summary>A relay capacity refusal still being held against uploads, as a channel reports it.</summary>
internal sealed record RelayDeliveryRefusalFeedback(string Channel, RelayCapacityFailure Failure)
{
    public string DetailLine => Failure.Capacity is { } c
        ? $"{Channel}: relay refused uploads ({Failure.Reason}; staged={c.TotalStagedBytes?.ToString() ?? "?"} of {c.MaxTotalStagedBytes?.ToString() ?? "?"} bytes, requested={c.RequestedBytes?.ToString() ?? "?"})"
        : $"{Channel}: relay refused uploads ({Failure.Reason})";

    /// <summary>The refusal the stall backoff still holds, or null once the hold expired or an upload was accepted.</summary>
    public static RelayDeliveryRefusalFeedback? Current(string channel)
    {
        try
        {
            SyncStallBackoff.ThrowIfRelayCapacityHeld();
            return null;
        }
        catch (RelayCapacityRefusal refusal)
        {
            return new RelayDeliveryRefusalFeedback(channel, refusal.Failure);
        }
    }
}
