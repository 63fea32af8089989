using System.Collections.Concurrent;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

/// <summary>Transfer sources and history state owned by the current transfer identity.</summary>
public partial class MainWindow
{
    private readonly TransferSourceSnapshot<ContactOfferViewModel> _contactOfferSource = new();
    private readonly TransferSourceSnapshot<TransferViewModel> _ownBatchHistorySource = new();
    private readonly TransferSourceSnapshot<TransferViewModel> _contactBatchHistorySource = new();

    // Queued account-history withdrawals, keyed by owner context and "route:batchId".
    private readonly ConcurrentDictionary<(TransferOperationContext Context, string Id), DateTimeOffset> _pendingHistoryRecalls = new();

    // The status line written when a batch left the foreground, kept for a later key-store rewording.
    private (string OperationId, string Text, bool Model, long Revision)? _releasedKeyStoreBatch;

    /// <summary>True while <paramref name="owner"/> is still the transfer source owner and the current identity.</summary>
    private bool IsCurrentTransferSourceOwner(TransferOperationContext owner)
        => _transferSourceOwner is { } current && current.Matches(owner) && IsCurrentTransferContext(owner);

    /// <summary>Stops a history refresh once it is cancelled or the identity it ran under has left.</summary>
    private void ThrowIfStaleBatchHistory(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (_transferSourceOwner is not { } owner || !IsCurrentTransferSourceOwner(owner))
            throw new OperationCanceledException("Batch history belongs to a previous identity.", ct);
    }
}
