using System.Threading.Channels;

namespace VellaTor.Core.Sync;

/// <summary>
/// A counter that moves on every local file-system event and watcher error. A scan snapshot
/// records the value it was taken at; a different current value means the folder changed
/// under it, so decisions from that snapshot are stale.
/// </summary>
public sealed class LocalFilesystemSnapshotGeneration
{
    private long _generation;

    public long Current => Interlocked.Read(ref _generation);

    public void Record(WatcherChangeTypes changeType, string fullPath, string? oldFullPath) => Interlocked.Increment(ref _generation);

    /// <summary>Events may have been lost, so every snapshot taken before now is stale.</summary>
    public void RecordWatcherError() => Interlocked.Increment(ref _generation);
}

/// <summary>A one-shot request flag: set from anywhere, taken once by the loop that acts on it.</summary>
public sealed class FingerprintVerificationLatch
{
    private int _pending;

    public void SetPending() => Volatile.Write(ref _pending, 1);

    public bool TryTake() => Interlocked.Exchange(ref _pending, 0) == 1;
}

/// <summary>Asks the sync loop to reconcile against the relay's full manifest on its next pass.</summary>
public sealed class FullManifestReconcileRequest
{
    private int _requested;

    public void Request() => Volatile.Write(ref _requested, 1);

    public bool TryTake() => Interlocked.Exchange(ref _requested, 0) == 1;
}

/// <summary>
/// Whether the relay's change-wait long poll is used. A failure disables it for a while
/// (5 minutes, doubling up to an hour while failures repeat); a healthy poll resets the backoff.
/// </summary>
public sealed class ChangeWaitRecovery(TimeProvider? time = null)
{
    private static readonly TimeSpan FirstBackoff = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromHours(1);
    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly object _gate = new();
    private DateTimeOffset _disabledUntilUtc = DateTimeOffset.MinValue;
    private TimeSpan _nextBackoff = FirstBackoff;

    public bool Supported
    {
        get { lock (_gate) return _time.GetUtcNow() >= _disabledUntilUtc; }
    }

    /// <summary>Disables the long poll after a failure at <paramref name="failedAtUtc"/>; returns how long until it is retried.</summary>
    public TimeSpan Disable(DateTimeOffset failedAtUtc)
    {
        lock (_gate)
        {
            TimeSpan backoff = _nextBackoff;
            _disabledUntilUtc = failedAtUtc + backoff;
            _nextBackoff = TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, backoff.Ticks * 2));
            return backoff;
        }
    }

    public void NoteHealthy()
    {
        lock (_gate) _nextBackoff = FirstBackoff;
    }
}

/// <summary>
/// Holds local watcher events that arrive before the agent's startup work is done: a deferred
/// event's replay runs once the gate opens.
/// </summary>
public sealed class LocalEventsStartupGate
{
    private readonly object _gate = new();
    private List<Func<bool>>? _deferred = [];

    public bool IsReady
    {
        get { lock (_gate) return _deferred is null; }
    }

    /// <summary>True when the event was deferred (the caller stops); false when the gate is open and the caller handles it now.</summary>
    public bool DeferUntilReady(Func<bool> replay)
    {
        lock (_gate)
        {
            if (_deferred is null) return false;
            _deferred.Add(replay);
            return true;
        }
    }

    /// <summary>Opens the gate and replays deferred events in arrival order; returns how many replays reported work done.</summary>
    public int MarkReady()
    {
        List<Func<bool>>? deferred;
        lock (_gate)
        {
            deferred = _deferred;
            _deferred = null;
        }
        return deferred?.Count(replay => replay()) ?? 0;
    }
}

/// <summary>
/// Hands watcher rename observations to one consumer in order. A full queue or a failing
/// callback means observations were lost, so a reconciliation scan is requested instead.
/// </summary>
public sealed class RenameObservationPump<T>
{
    private readonly Channel<T> _channel;
    private readonly Action<bool> _requestReconciliation;
    private readonly Action<Exception> _reportFailure;

    /// <param name="process">Handles one observation.</param>
    /// <param name="requestReconciliation">Asks for a reconciliation scan; the flag says whether the live watcher still works.</param>
    /// <param name="reportFailure">Records a failure of the watcher callback or of <paramref name="process"/>.</param>
    public RenameObservationPump(Func<T, Task> process, Action<bool> requestReconciliation, Action<Exception> reportFailure,
        int capacity, CancellationToken cancellationToken)
    {
        _channel = Channel.CreateBounded<T>(new BoundedChannelOptions(capacity) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
        _requestReconciliation = requestReconciliation;
        _reportFailure = reportFailure;
        _ = Task.Run(async () =>
        {
            await foreach (var observation in _channel.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    await process(observation).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    ReportCallbackFailure(ex);
                }
            }
        }, cancellationToken);
    }

    /// <summary>Queues an observation; false (and a reconciliation request) when the queue is full.</summary>
    public bool TryPost(T observation)
    {
        if (_channel.Writer.TryWrite(observation)) return true;
        RequestReconciliation(true);
        return false;
    }

    public void RequestReconciliation(bool watcherStillLive) => _requestReconciliation(watcherStillLive);

    public void ReportCallbackFailure(Exception exception)
    {
        _reportFailure(exception);
        RequestReconciliation(true);
    }
}

/// <summary>
/// Guards the agent's removal of a remote rename's emptied source directory against the local
/// watcher. A retirement is prepared at an observation generation; any native observation
/// since (a creation, lost events, an event being handled) makes it stale. The directory's and
/// marker's own deletion events are then the agent's and are suppressed.
/// </summary>
public sealed class RemoteDirectoryRetirementEffects
{
    private static readonly StringComparer PathComparer = OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
    private readonly object _gate = new();
    private readonly HashSet<string> _suppressedDeletes = new(PathComparer);
    private readonly HashSet<string> _reportedFailures = new(PathComparer);
    private long _generation;
    private int _activeObservations;

    /// <summary>Only watchers that deliver directory events in causal order (not macOS FSEvents) can prove a directory is the agent's to remove.</summary>
    public bool CanRetireNativeDirectory => !OperatingSystem.IsMacOS();

    /// <summary>The generation a retirement is prepared at.</summary>
    public long CurrentGeneration
    {
        get { lock (_gate) return _generation; }
    }

    public bool IsPreparationCurrent(long preparedGeneration)
    {
        lock (_gate) return preparedGeneration == _generation && _activeObservations == 0;
    }

    /// <summary>Marks a native event being handled; it makes pending preparations stale and blocks new retirements until disposed.</summary>
    public IDisposable EnterNativeObservation(string fullPath, string? oldFullPath)
    {
        lock (_gate)
        {
            _generation++;
            _activeObservations++;
        }
        return new Observation(this);
    }

    public void ObserveCreated(string fullPath, string? oldFullPath)
    {
        lock (_gate) _generation++;
    }

    /// <summary>Events may have been lost: every prepared retirement is stale.</summary>
    public void InvalidateObservation()
    {
        lock (_gate) _generation++;
    }

    /// <summary>Starts removing <paramref name="directory"/> and its marker; false when a newer native observation arrived since preparation.</summary>
    public bool TryBegin(string directory, string markerPath, long preparedGeneration)
    {
        lock (_gate)
        {
            if (preparedGeneration != _generation || _activeObservations != 0) return false;
            _suppressedDeletes.Add(Path.GetFullPath(directory));
            _suppressedDeletes.Add(Path.GetFullPath(markerPath));
            return true;
        }
    }

    /// <summary>The retirement stopped part way: the directory stays, and only an already deleted marker's event remains ours.</summary>
    public void KeepOnlyDeletedMarker(string directory, string markerPath, bool markerDeleted)
    {
        lock (_gate)
        {
            _suppressedDeletes.Remove(Path.GetFullPath(directory));
            if (!markerDeleted) _suppressedDeletes.Remove(Path.GetFullPath(markerPath));
        }
    }

    /// <summary>True (once) for the deletion event of a directory or marker the agent itself removed.</summary>
    public bool ShouldSuppressDeleted(string fullPath)
    {
        lock (_gate) return _suppressedDeletes.Remove(Path.GetFullPath(fullPath));
    }

    /// <summary>True the first time a directory's retirement fails, so it is reported once.</summary>
    public bool TryReportFailure(string directory)
    {
        lock (_gate) return _reportedFailures.Add(Path.GetFullPath(directory));
    }

    public void ClearFailure(string directory)
    {
        lock (_gate) _reportedFailures.Remove(Path.GetFullPath(directory));
    }

    private sealed class Observation(RemoteDirectoryRetirementEffects owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            lock (owner._gate) owner._activeObservations--;
        }
    }
}

/// <summary>
/// Holds watcher events back while the agent must not react to them (a barrier is raised, for
/// example while it captures a scan snapshot or moves files itself). Held events are kept per
/// path, latest kind wins, and are replayed in arrival order once the last barrier is lowered.
/// </summary>
public sealed class WatcherDeliveryBarrier(Action<string, WatcherChangeTypes> replay)
{
    private readonly object _gate = new();
    private readonly List<string> _order = [];
    private readonly Dictionary<string, WatcherChangeTypes> _held = new(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);
    private int _raised;

    /// <summary>Raises a barrier until the returned handle is disposed.</summary>
    public IDisposable Raise()
    {
        lock (_gate) _raised++;
        return new Handle(this);
    }

    /// <summary>True when the event was held by a raised barrier (the caller stops); false when it should be handled now.</summary>
    public bool TryHandle(string fullPath, WatcherChangeTypes changeType)
    {
        lock (_gate)
        {
            if (_raised == 0) return false;
            if (!_held.ContainsKey(fullPath)) _order.Add(fullPath);
            _held[fullPath] = changeType;
            return true;
        }
    }

    private void Lower()
    {
        List<(string Path, WatcherChangeTypes Kind)> due;
        lock (_gate)
        {
            if (--_raised > 0) return;
            due = _order.Select(path => (path, _held[path])).ToList();
            _order.Clear();
            _held.Clear();
        }
        foreach (var (path, kind) in due) replay(path, kind);
    }

    private sealed class Handle(WatcherDeliveryBarrier owner) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) owner.Lower();
        }
    }
}

/// <summary>A recommended notice is logged when it starts and then at most hourly while it stays recommended.</summary>
public sealed class OccupancyNoticeThrottle
{
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
    private readonly object _gate = new();
    private DateTimeOffset? _lastLoggedUtc;

    public bool ShouldLog(bool noticeRecommended, DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            if (!noticeRecommended)
            {
                _lastLoggedUtc = null;
                return false;
            }
            if (_lastLoggedUtc is { } last && nowUtc - last < Interval) return false;
            _lastLoggedUtc = nowUtc;
            return true;
        }
    }
}
