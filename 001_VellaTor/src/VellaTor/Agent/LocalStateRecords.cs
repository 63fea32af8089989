namespace VellaTor.Agent;

/// <summary>A download that could not be applied, persisted so the next run retries it.</summary>
internal sealed record BlockedDownloadRecord(
    string RelativePath,
    string ItemId,
    int Version,
    string? ContentHash,
    long SizeBytes);

/// <summary>A download acknowledgement waiting in the outbox for the relay.</summary>
internal sealed record DownloadAckOutboxRecord(string ItemId, int Version);

/// <summary>
/// Which sides of a committed rename the local state took: the new path's record and the old
/// path's tombstone are each written only when their row was unchanged since the snapshot.
/// </summary>
internal sealed record CommittedRenameBookkeepingResult(bool OldPathUpdated, bool NewPathUpdated);

/// <summary>File count and byte total of a set of syncable files.</summary>
internal sealed record SyncableInventory(int FileCount, long TotalBytes);

/// <summary>Counts the local-state reads a pass made, by kind, for scan diagnostics.</summary>
internal sealed class LocalStateReadDiagnostics
{
    private long _bulkReads;
    private long _pointReads;

    public long BulkReads => Interlocked.Read(ref _bulkReads);
    public long PointReads => Interlocked.Read(ref _pointReads);

    public void IncrementBulkRead() => Interlocked.Increment(ref _bulkReads);
    public void IncrementPointRead() => Interlocked.Increment(ref _pointReads);
}
