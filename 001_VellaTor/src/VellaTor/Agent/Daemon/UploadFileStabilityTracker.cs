using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Judges whether a file is done being written before it is hashed and uploaded. A snapshot is
/// accepted when the previous observation of the same path (through the same requested spelling)
/// saw the same length, write time and identity, or, on a first look, when the last write is older
/// than <see cref="QuietPeriod"/>. A rejected file stays retained: if no further event brings it
/// back, <see cref="ScheduleIntegrityHealIfPending"/> asks for a heal scan that revisits it.
/// </summary>
internal sealed class UploadFileStabilityTracker
{
    public static readonly TimeSpan QuietPeriod = TimeSpan.FromSeconds(1);

    public static UploadFileStabilityTracker Current { get; } = new();

    private sealed record Entry(FileSnapshot Snapshot, string? ObservedPath, bool Retained, DateTimeOffset RetainedSinceUtc);

    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    internal Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;

    public bool Observe(string filePath, FileSnapshot snapshot, string? observedPath)
    {
        var now = UtcNow();
        lock (_gate)
        {
            _entries.TryGetValue(filePath, out var previous);
            var unchanged = previous is not null
                && previous.Snapshot.Length == snapshot.Length
                && previous.Snapshot.LastWriteTimeUtc == snapshot.LastWriteTimeUtc
                && string.Equals(previous.Snapshot.Identity, snapshot.Identity, StringComparison.Ordinal)
                && string.Equals(previous.ObservedPath, observedPath, StringComparison.Ordinal);
            var settled = unchanged
                || (previous is null && now - new DateTimeOffset(DateTime.SpecifyKind(snapshot.LastWriteTimeUtc, DateTimeKind.Utc)) >= QuietPeriod);
            _entries[filePath] = settled
                ? new Entry(snapshot, observedPath, false, default)
                : new Entry(snapshot, observedPath, true, previous?.Retained == true ? previous.RetainedSinceUtc : now);
            return settled;
        }
    }

    public void Forget(string filePath)
    {
        lock (_gate) _entries.Remove(filePath);
    }

    /// <summary>Drops the path unless it is retained for a pending heal (it was last seen unstable).</summary>
    public void ForgetUnlessRetained(string filePath)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(filePath, out var entry) && !entry.Retained) _entries.Remove(filePath);
        }
    }

    /// <summary>
    /// Retained paths under <paramref name="folderPath"/> seen in this scope and authorization epoch
    /// that stayed quiet for the quiet period get one heal scan; stale-scope or stale-epoch entries
    /// are dropped (their next observation starts over).
    /// </summary>
    public bool ScheduleIntegrityHealIfPending(string folderPath, object scope, int authorizationEpoch, FullScanScheduler scheduler, DateTimeOffset nowUtc)
    {
        var prefix = Path.TrimEndingDirectorySeparator(folderPath) + Path.DirectorySeparatorChar;
        var due = false;
        lock (_gate)
        {
            foreach (var (path, entry) in _entries.ToArray())
            {
                if (!entry.Retained || !path.StartsWith(prefix, StringComparison.Ordinal)) continue;
                if (entry.Snapshot.AuthorizationEpoch != authorizationEpoch || !Equals(entry.Snapshot.Scope ?? scope, scope))
                {
                    _entries.Remove(path);
                }
                else if (nowUtc - entry.RetainedSinceUtc >= QuietPeriod)
                {
                    _entries.Remove(path);
                    due = true;
                }
            }
        }

        if (due) scheduler.RequestIntegrityHeal();
        return due;
    }
}
