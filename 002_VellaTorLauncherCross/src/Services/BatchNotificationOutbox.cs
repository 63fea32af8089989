namespace VellaTor.Launcher.Cross.Services;

/// <summary>One received-batch notification, keyed by relay route and batch id.</summary>
internal sealed record BatchNotificationEntry(
    string StableId,
    string Route,
    string BatchId,
    string Outcome,
    string SenderLabel,
    int OriginalCount,
    int LocalVerifiedCount,
    long Revision);

/// <summary>Shows or updates the card of one batch, keyed by its stable id.</summary>
internal interface IKeyedBatchNotificationSink
{
    Task ShowOrUpdateAsync(string stableId, BatchNotificationEntry entry, CancellationToken cancellationToken);
}

/// <summary>
/// Batch notifications waiting for delivery, per account context. An upsert of the same batch
/// replaces its entry (new revision); a dispatch delivers the newest revision once.
/// </summary>
internal sealed class BatchNotificationOutbox
{
    private readonly object _gate = new();
    private readonly Dictionary<(string Server, string? Owner, string Device, long Generation, string StableId), (BatchNotificationEntry Entry, long Delivered)> _entries = new();
    private long _revision;

    public static string StableIdFor(string route, string batchId) => $"batch:{route}:{batchId}";

    public BatchNotificationEntry Upsert(
        TransferOperationContext context,
        string route,
        string batchId,
        string outcome,
        string senderLabel,
        int originalCount,
        int localCount)
    {
        var stableId = StableIdFor(route, batchId);
        lock (_gate)
        {
            var key = (context.Server, context.Owner, context.Device, context.Generation, stableId);
            var entry = new BatchNotificationEntry(stableId, route, batchId, outcome, senderLabel,
                originalCount, localCount, ++_revision);
            _entries[key] = (entry, _entries.TryGetValue(key, out var prior) ? prior.Delivered : 0);
            return entry;
        }
    }

    /// <summary>
    /// Hands the newest undelivered revision to the card sink, then to the toast. The gate runs each
    /// step only while the caller's scope is still current; a step it refuses ends the dispatch.
    /// </summary>
    public async Task DispatchAsync(
        TransferOperationContext context,
        string stableId,
        IKeyedBatchNotificationSink sink,
        Func<BatchNotificationEntry, Task> toast,
        Func<Func<bool>, bool> gate,
        CancellationToken cancellationToken)
    {
        var key = (context.Server, context.Owner, context.Device, context.Generation, stableId);
        BatchNotificationEntry? pending = null;
        if (!gate(() =>
            {
                lock (_gate)
                {
                    if (!_entries.TryGetValue(key, out var slot) || slot.Delivered >= slot.Entry.Revision) return false;
                    pending = slot.Entry;
                    return true;
                }
            }) || pending is null)
            return;
        await sink.ShowOrUpdateAsync(stableId, pending, cancellationToken);
        if (!gate(() =>
            {
                lock (_gate)
                {
                    if (!_entries.TryGetValue(key, out var slot)) return false;
                    _entries[key] = (slot.Entry, Math.Max(slot.Delivered, pending.Revision));
                    return true;
                }
            }))
            return;
        await toast(pending);
    }
}
