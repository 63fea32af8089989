namespace VellaTor.Agent;

/// <summary>What the folder's progress report says about local content.</summary>
internal sealed record SyncProgressFacts(int SyncableCount, long SyncableBytes, int ExcludedItems, int OwnerPendingDecisions)
{
    /// <summary>The local inventory as the last scan (or the startup seed) plus landed downloads counts it.</summary>
    public static SyncProgressFacts Current(ScanTelemetry telemetry, int unauthorizedLocalChanges)
        => new(telemetry.EffectiveLocalFiles, telemetry.EffectiveLocalBytes, telemetry.LastExcludedUserItems, Math.Max(0, unauthorizedLocalChanges));
}

/// <summary>One report as sent: the facts, the pending upload count, and a per-process sequence.</summary>
internal sealed record SyncProgressSnapshot(SyncProgressFacts Facts, int PendingUploads, long Sequence);

/// <summary>
/// Sends progress reports, at most one per interval: a report whose facts and pending count match
/// the last one sent is skipped, unless uploads are active (the relay then wants a heartbeat each
/// interval) or the caller forces it. Reports never overlap; a failed send leaves the last-sent
/// state as it was, so the next call retries.
/// </summary>
internal sealed class SyncProgressReporter(Func<SyncProgressSnapshot, CancellationToken, Task> send, Func<int> pendingUploads, TimeProvider? time = null)
{
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly SemaphoreSlim _sending = new(1, 1);
    private SyncProgressSnapshot? _lastSent;
    private DateTimeOffset _lastSentUtc = DateTimeOffset.MinValue;
    private long _sequence;

    public async Task<bool> ReportAsync(SyncProgressFacts facts, TimeSpan minInterval, bool uploadsActive, CancellationToken cancellationToken, bool force)
    {
        await _sending.WaitAsync(cancellationToken);
        try
        {
            var pending = pendingUploads();
            var now = _time.GetUtcNow();
            var unchanged = _lastSent is { } last && last.Facts == facts && last.PendingUploads == pending;
            if (!force && (now - _lastSentUtc < minInterval || (unchanged && !uploadsActive))) return false;
            var snapshot = new SyncProgressSnapshot(facts, pending, _sequence + 1);
            await send(snapshot, cancellationToken);
            _sequence = snapshot.Sequence;
            _lastSent = snapshot;
            _lastSentUtc = now;
            return true;
        }
        finally
        {
            _sending.Release();
        }
    }
}
