using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Records relay-confirmed uploads: the queue row is marked uploaded, the local state takes the
/// committed version (through the scan-drain path when the current scan cycle owns the entry, so
/// its snapshot stays current), the delta signature is stored and success is reported. An entry
/// removed while in flight only records the relay version when it is newer.
/// </summary>
internal static class UploadDrainCompletion
{
    /// <summary>One confirmed entry of a batch upload and the version the relay committed for it.</summary>
    internal sealed record BatchCompletion(
        DurableUploadQueueEntry Entry,
        int Version,
        string ContentHash,
        VersionAttribution? Attribution = null);

    /// <summary>True when this call marked the entry uploaded (and so owns the bookkeeping).</summary>
    internal static bool Complete(
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        DurableUploadQueueEntry entry,
        int version,
        string contentHash,
        ScanDrainOwnership? scanDrainOwnership,
        Action storeSignature,
        Action<DateTimeOffset>? onUploadSucceeded,
        VersionAttribution? attribution = null)
    {
        if (!uploadQueue.MarkUploaded(entry.OperationId, entry.RelativePath, entry.ContentHash))
        {
            if (uploadQueue.ConsumeRemovedInFlight(entry.OperationId, entry.RelativePath, entry.ContentHash))
                stateStore.TryUpsertIfNewerVersion(entry.RelativePath, version, contentHash, entry.SizeBytes, attribution);
            return false;
        }

        Record(stateStore, entry, version, contentHash, scanDrainOwnership, attribution);
        storeSignature();
        onUploadSucceeded?.Invoke(DateTimeOffset.UtcNow);
        return true;
    }

    /// <summary>Marks the whole batch in one transaction; returns the entries this call completed.</summary>
    internal static IReadOnlyList<DurableUploadQueueEntry> CompleteBatch(
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        IReadOnlyList<BatchCompletion> completions,
        ScanDrainOwnership? scanDrainOwnership,
        Action<DurableUploadQueueEntry> storeSignature,
        Action<DateTimeOffset>? onUploadSucceeded)
    {
        var marked = uploadQueue.MarkUploadedBatch([.. completions.Select(completion => completion.Entry)]).ToHashSet(StringComparer.Ordinal);
        var completed = new List<DurableUploadQueueEntry>();
        foreach (var completion in completions)
        {
            var entry = completion.Entry;
            if (!marked.Remove(entry.OperationId))
            {
                if (uploadQueue.ConsumeRemovedInFlight(entry.OperationId, entry.RelativePath, entry.ContentHash))
                    stateStore.TryUpsertIfNewerVersion(entry.RelativePath, completion.Version, completion.ContentHash, entry.SizeBytes, completion.Attribution);
                continue;
            }

            Record(stateStore, entry, completion.Version, completion.ContentHash, scanDrainOwnership, completion.Attribution);
            storeSignature(entry);
            completed.Add(entry);
        }

        if (completed.Count > 0) onUploadSucceeded?.Invoke(DateTimeOffset.UtcNow);
        return completed;
    }

    private static void Record(LocalStateStore stateStore, DurableUploadQueueEntry entry, int version, string contentHash,
        ScanDrainOwnership? scanDrainOwnership, VersionAttribution? attribution)
    {
        if (scanDrainOwnership?.Owns(entry) == true)
            stateStore.UpsertFromScanDrainCompletion(entry, version, contentHash, scanDrainOwnership, attribution);
        else
            stateStore.UpsertAttributed(entry.RelativePath, version, contentHash, entry.SizeBytes,
                syncedSizeBytes: string.Equals(contentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase) ? entry.SizeBytes : null,
                attribution: attribution ?? VersionAttribution.SelfUpload());
        Console.WriteLine($"[sync][METRICS] done-add size={entry.SizeBytes} type=UPLOAD path={LogValue.Escape(entry.RelativePath)}");
    }
}
