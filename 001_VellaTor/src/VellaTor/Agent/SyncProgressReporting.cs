namespace VellaTor.Agent;

/// <summary>The local inventory a progress heartbeat carries.</summary>
internal sealed record SyncProgressFacts(int SyncableCount, long SyncableBytes, int ExcludedItems, int OwnerPendingDecisions)
{
    /// <summary>The scan's effective inventory now; local changes held for the owner count as pending decisions.</summary>
    internal static SyncProgressFacts Current(ScanTelemetry telemetry, int unauthorizedLocalChanges)
        => new(telemetry.EffectiveLocalFiles, telemetry.EffectiveLocalBytes, telemetry.LastExcludedUserItems, Math.Max(0, unauthorizedLocalChanges));
}

/// <summary>One progress report as sent: the facts, the uploads still queued and the report's sequence number.</summary>
internal sealed record SyncProgressSnapshot(SyncProgressFacts Facts, int PendingUploads, long Sequence);

/// <summary>
/// Sends folder progress heartbeats one at a time. Within the interval an unchanged report is
/// skipped, unless uploads are active (the launcher then needs the liveness beat).
/// </summary>
internal sealed class SyncProgressReporter(
    Func<SyncProgressSnapshot, CancellationToken, Task> send,
    Func<int> countPendingUploads,
    Func<long> nextSequence)
{
    private readonly SemaphoreSlim _gate = new(1, 1);
    private SyncProgressFacts? _lastFacts;
    private int _lastPending = -1;
    private long _lastSentTick = long.MinValue;

    /// <param name="uploadsActive">Report at the interval even when nothing changed.</param>
    /// <param name="waitForInFlight">Wait for a report already being sent; otherwise this one is dropped.</param>
    internal async Task ReportAsync(SyncProgressFacts facts, TimeSpan interval, bool uploadsActive, CancellationToken cancellationToken, bool waitForInFlight)
    {
        if (waitForInFlight) await _gate.WaitAsync(cancellationToken);
        else if (!await _gate.WaitAsync(0, cancellationToken)) return;
        try
        {
            int pending = countPendingUploads();
            long now = Environment.TickCount64;
            bool withinInterval = _lastSentTick != long.MinValue && now - _lastSentTick < (long)interval.TotalMilliseconds;
            bool unchanged = facts == _lastFacts && pending == _lastPending;
            if (withinInterval && (unchanged || !uploadsActive)) return;
            await send(new SyncProgressSnapshot(facts, pending, nextSequence()), cancellationToken);
            _lastFacts = facts;
            _lastPending = pending;
            _lastSentTick = now;
        }
        finally
        {
            _gate.Release();
        }
    }
}
