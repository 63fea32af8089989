namespace VellaTor.Agent;

// Per-path backoff for the blocked-download retry pass. Repeats of the same
// blocked version are throttled on two independent axes: a bounded
// exponential backoff on when the next request is made (30s -> 60s -> 120s ->
// 300s), and a longer per-path cooldown on the user-facing notice. Both re-arm
// when the version changes. State is in-memory only; a restart starts fresh.
internal sealed class BlockedDownloadRetryThrottle
{
    internal static readonly TimeSpan[] BackoffSchedule =
    [
        TimeSpan.FromSeconds(30),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(120),
        TimeSpan.FromMinutes(5),
    ];

    internal static readonly TimeSpan NoticeCooldown = TimeSpan.FromHours(6);

    /// <summary>
    /// Windows and macOS paths match ignoring case, other platforms by exact spelling. The same
    /// comparer keys the entries and the selection sets.
    /// </summary>
    internal static readonly StringComparer PlatformPathComparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;

    private readonly record struct Entry(
        long Version, int ConsecutiveFailures, DateTimeOffset NextRetryAtUtc, DateTimeOffset NextNoticeAtUtc);

    private readonly Dictionary<string, Entry> _entries;
    private readonly object _gate = new();

    internal BlockedDownloadRetryThrottle(StringComparer? pathComparer = null)
    {
        PathComparer = pathComparer ?? PlatformPathComparer;
        _entries = new(PathComparer);
    }

    internal StringComparer PathComparer { get; }

    // Selects this cycle's records:
    //   - listed and blocked with the same version: kept only once its retry
    //     is due
    //   - listed otherwise: always kept
    //   - blocked only: added once its retry is due
    internal List<TRecord> SelectForCycle<TRecord>(
        IReadOnlyList<TRecord> listed,
        IEnumerable<TRecord> blocked,
        Func<TRecord, string> pathOf,
        Func<TRecord, long> versionOf,
        DateTimeOffset nowUtc)
    {
        var blockedByPath = new Dictionary<string, TRecord>(PathComparer);
        // A later blocked record with the same path replaces an earlier one, and records with
        // empty paths are dropped.
        foreach (var record in blocked)
        {
            var path = pathOf(record);
            if (!string.IsNullOrEmpty(path))
            {
                blockedByPath[path] = record;
            }
        }

        // Listed records keep their order and come first; blocked-only records follow.
        var selected = new List<TRecord>(listed.Count + blockedByPath.Count);
        var listedPaths = new HashSet<string>(PathComparer);

        foreach (var record in listed)
        {
            var path = pathOf(record);
            // A listed record with an empty path is always selected.
            if (!string.IsNullOrEmpty(path))
            {
                listedPaths.Add(path);
                if (blockedByPath.TryGetValue(path, out var matched)
                    && versionOf(matched) == versionOf(record)
                    && !IsRetryDue(path, versionOf(record), nowUtc))
                {
                    continue;
                }
            }

            selected.Add(record);
        }

        foreach (var (path, matched) in blockedByPath)
        {
            if (!listedPaths.Contains(path) && IsRetryDue(path, versionOf(matched), nowUtc))
            {
                selected.Add(matched);
            }
        }

        return selected;
    }

    // True when this blocked version's next retry request is due.
    internal bool IsRetryDue(string relativePath, long version, DateTimeOffset nowUtc)
    {
        // A blank path is always due and is never tracked.
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return true;
        }

        lock (_gate)
        {
            // An untracked path or a different version is due at once, so an older version's
            // backoff never holds back a new version.
            return !_entries.TryGetValue(relativePath, out var entry)
                || entry.Version != version
                || nowUtc >= entry.NextRetryAtUtc;
        }
    }

    // Records another observed block for this version. Returns true only when
    // a distinct downloadBlocked event is warranted: the first block for the
    // version (gets a cooldown set immediately, so the next cycle's block - if
    // it comes within six hours - is throttled) or the first after the six-hour window.
    internal bool ObserveBlocked(string relativePath, long version, DateTimeOffset nowUtc)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return true;
        }

        lock (_gate)
        {
            var failures = 1;
            var shouldNotice = true;
            var nextNoticeAtUtc = nowUtc + NoticeCooldown;
            // A new version resets the failure count to 1 and gets a notice immediately.
            if (_entries.TryGetValue(relativePath, out var prior) && prior.Version == version)
            {
                failures = prior.ConsecutiveFailures + 1;
                shouldNotice = nowUtc >= prior.NextNoticeAtUtc;
                nextNoticeAtUtc = shouldNotice ? nowUtc + NoticeCooldown : prior.NextNoticeAtUtc;
            }

            // Failures 1, 2, 3, and 4 or more wait 30s, 60s, 120s and 300s. Example: the third
            // block of one version at 12:00 schedules the next retry for 12:02.
            var backoff = BackoffSchedule[Math.Min(failures - 1, BackoffSchedule.Length - 1)];
            _entries[relativePath] = new Entry(version, failures, nowUtc + backoff, nextNoticeAtUtc);
            return shouldNotice;
        }
    }

    internal void Clear(string relativePath)
    {
        // Blank paths are never stored, so there is nothing to remove.
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return;
        }

        lock (_gate)
        {
            _entries.Remove(relativePath);
        }
    }

    internal void ResetAll()
    {
        lock (_gate)
        {
            foreach (var key in _entries.Keys.ToList())
            {
                // Due again now; the failure count and notice cooldown are kept.
                var entry = _entries[key];
                _entries[key] = entry with { NextRetryAtUtc = DateTimeOffset.MinValue };
            }
        }
    }
}
