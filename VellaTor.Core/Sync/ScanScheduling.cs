namespace VellaTor.Core.Sync;

/// <summary>
/// When the next full scan is due. Normally every <c>normalInterval</c>; while the watcher is
/// degraded (errors, could not start) every <see cref="DegradedInterval"/> or the watcher's own
/// backoff; an integrity heal makes one due at once, and a rename the watcher had to suppress
/// makes one due shortly after.
/// </summary>
public sealed class FullScanScheduler(TimeSpan normalInterval, TimeProvider? time = null)
{
    public static readonly TimeSpan DegradedInterval = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan SuppressedRenameHealDelay = TimeSpan.FromSeconds(5);

    private readonly TimeProvider _time = time ?? TimeProvider.System;
    private readonly object _gate = new();
    private DateTimeOffset _lastScanUtc = DateTimeOffset.MinValue;
    private DateTimeOffset? _healDueUtc;
    private TimeSpan? _degradedInterval;

    public bool WatcherDegraded
    {
        get { lock (_gate) return _degradedInterval is not null; }
    }

    public void RequestIntegrityHeal()
    {
        var now = _time.GetUtcNow();
        lock (_gate) _healDueUtc = _healDueUtc is { } due && due <= now ? due : now;
    }

    /// <summary>Schedules a heal scan after the inbound-apply window; false when one is already pending.</summary>
    public bool ScheduleSuppressedRenameHeal(DateTimeOffset nowUtc)
    {
        lock (_gate)
        {
            if (_healDueUtc is not null) return false;
            _healDueUtc = nowUtc + SuppressedRenameHealDelay;
            return true;
        }
    }

    public void ReportWatcherError(DateTimeOffset nowUtc, TimeSpan? backoff)
    {
        lock (_gate)
        {
            _degradedInterval = backoff is { } b && b > TimeSpan.Zero ? b : DegradedInterval;
            _healDueUtc ??= nowUtc + _degradedInterval.Value;
        }
    }

    /// <summary>Live detection is back; changes made during the outage were never seen, so a heal follows.</summary>
    public void ReportWatcherRecovered()
    {
        lock (_gate) _degradedInterval = null;
        RequestIntegrityHeal();
    }

    /// <summary>How long until a full scan is due (zero when due now).</summary>
    public TimeSpan DelayUntilDue()
    {
        var now = _time.GetUtcNow();
        lock (_gate)
        {
            var due = _lastScanUtc == DateTimeOffset.MinValue ? now : _lastScanUtc + (_degradedInterval ?? normalInterval);
            if (_healDueUtc is { } heal && heal < due) due = heal;
            return due <= now ? TimeSpan.Zero : due - now;
        }
    }

    /// <summary>Takes a due scan: true when one is due, and the schedule then restarts from now.</summary>
    public bool TryTakeDue()
    {
        if (DelayUntilDue() > TimeSpan.Zero) return false;
        lock (_gate)
        {
            _lastScanUtc = _time.GetUtcNow();
            _healDueUtc = null;
        }
        return true;
    }
}

/// <summary>
/// Paths whose staged uploads should be drained first: a watcher that had to stage a file
/// instead of uploading it asks for a drain, which then reads those paths' entries before the rest.
/// </summary>
public sealed class PendingUploadDrainWake
{
    public static PendingUploadDrainWake Current { get; } = new();

    private readonly object _gate = new();
    private readonly HashSet<string> _targets = new(StringComparer.Ordinal);
    private TaskCompletionSource _requested = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void Request(string relativePath)
    {
        TaskCompletionSource requested;
        lock (_gate)
        {
            _targets.Add(relativePath);
            requested = _requested;
        }
        requested.TrySetResult();
    }

    /// <summary>The paths asked for so far (a snapshot).</summary>
    public static IReadOnlyCollection<string> Targets
    {
        get { lock (Current._gate) return Current._targets.ToArray(); }
    }

    public static bool Selects(string relativePath)
    {
        lock (Current._gate) return Current._targets.Contains(relativePath);
    }

    /// <summary>Waits for a request (or the timeout); true when woken. The drain then takes the targets.</summary>
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        Task requested;
        lock (_gate) requested = _targets.Count > 0 ? Task.CompletedTask : _requested.Task;
        try
        {
            await requested.WaitAsync(timeout, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
    }

    /// <summary>Clears the paths a drain has handled.</summary>
    public void Complete(IEnumerable<string> drainedPaths)
    {
        lock (_gate)
        {
            _targets.ExceptWith(drainedPaths);
            if (_targets.Count == 0 && _requested.Task.IsCompleted)
                _requested = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }
}

/// <summary>
/// Walks a folder for rename candidates: depth-first, lazily, not following links or junctions,
/// skipping (and not entering) paths the filter excludes, and skipping what cannot be read.
/// </summary>
public static class RenameCandidateTraversal
{
    public static IEnumerable<string> Directories(string root, Func<string, bool> include, CancellationToken cancellationToken) =>
        Walk(root, include, cancellationToken, yieldFiles: false);

    public static IEnumerable<string> Files(string root, Func<string, bool> include, CancellationToken cancellationToken) =>
        Walk(root, include, cancellationToken, yieldFiles: true);

    private static IEnumerable<string> Walk(string root, Func<string, bool> include, CancellationToken cancellationToken, bool yieldFiles)
    {
        if (!Directory.Exists(root)) yield break;
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string directory = pending.Pop();
            FileSystemInfo[] entries;
            try
            {
                entries = new DirectoryInfo(directory).GetFileSystemInfos();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            foreach (var entry in entries)
            {
                if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) || !include(entry.FullName)) continue;
                if (entry is DirectoryInfo)
                {
                    pending.Push(entry.FullName);
                    if (!yieldFiles) yield return entry.FullName;
                }
                else if (yieldFiles)
                {
                    yield return entry.FullName;
                }
            }
        }
    }
}

/// <summary>
/// Marker files the agent writes itself: the write is registered with the file's resulting
/// length and write time, so the watcher events it causes are recognised (within a short window, while the
/// file keeps that stamp) instead of being treated as a user change.
/// </summary>
public sealed class LocalMarkerSelfWriteSuppression
{
    private static readonly TimeSpan EchoWindow = TimeSpan.FromSeconds(30);
    private readonly object _gate = new();
    private readonly Dictionary<string, (Task Write, long Length, DateTime LastWriteUtc, DateTimeOffset AtUtc)> _writes =
        new(OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase);

    public async Task WriteAndRegisterAsync(string path, CancellationToken cancellationToken, Func<string, CancellationToken, Task> write)
    {
        string full = Path.GetFullPath(path);
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_gate) _writes[full] = (done.Task, -1, default, DateTimeOffset.UtcNow);
        try
        {
            await write(full, cancellationToken).ConfigureAwait(false);
            var info = new FileInfo(full);
            lock (_gate) _writes[full] = (done.Task, info.Length, info.LastWriteTimeUtc, DateTimeOffset.UtcNow);
        }
        catch
        {
            lock (_gate) _writes.Remove(full);
            throw;
        }
        finally
        {
            done.TrySetResult();
        }
    }

    /// <summary>True when the event at <paramref name="fullPath"/> is the agent's own marker write, unchanged since.</summary>
    public async Task<bool> TryConsumeAsync(WatcherChangeTypes changeType, string fullPath, CancellationToken cancellationToken)
    {
        if (changeType is not (WatcherChangeTypes.Created or WatcherChangeTypes.Changed)) return false;
        string full = Path.GetFullPath(fullPath);
        Task write;
        lock (_gate)
        {
            if (!_writes.TryGetValue(full, out var registered)) return false;
            write = registered.Write;
        }
        await write.WaitAsync(cancellationToken).ConfigureAwait(false);
        lock (_gate)
        {
            if (!_writes.TryGetValue(full, out var registered) || DateTimeOffset.UtcNow - registered.AtUtc > EchoWindow)
            {
                _writes.Remove(full);
                return false;
            }
            var info = new FileInfo(full);
            bool ours = info.Exists && info.Length == registered.Length && info.LastWriteTimeUtc == registered.LastWriteUtc;
            // One write raises several events (created, changed); all of them are ours while the
            // file keeps the registered stamp. A different stamp is a user change and ends it.
            if (!ours) _writes.Remove(full);
            return ours;
        }
    }
}
