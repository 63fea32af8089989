/*
 * Answers whether a path exists without blocking. Resolve returns the cached answer at once and,
 * when the entry is absent or at least 30 seconds old, hands a probe to the scheduler. Each probe
 * stores its result and raises AnswerChanged when the answer Resolve gives flips, while _checking
 * keeps one probe per path in flight. The Shared instance probes with File.Exists on the pool, at
 * most two at a time across everything using CheckSlots.
 */
using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// Caches whether local paths exist. Unknown or stale paths are checked in the
/// background; a path is reported as missing only once a check has found it gone.
/// </summary>
internal sealed class LocalPathPresenceCache
{
    internal const long TtlMilliseconds = 30_000;
    internal const int MaxEntries = 4_096;
    internal const int MaxConcurrentChecks = 2;

    // Shared by every cache so a burst of distinct slow probes cannot occupy
    // an unbounded number of pool threads.
    internal static SemaphoreSlim SharedCheckSlotsForTests => CheckSlots;

    /// <summary>
    /// The slot is held for the whole run and released even if work throws.
    /// </summary>
    internal static async Task RunLimitedAsync(Action work, SemaphoreSlim slots)
    {
        await slots.WaitAsync().ConfigureAwait(false);
        try { await Task.Run(work).ConfigureAwait(false); }
        finally { slots.Release(); }
    }

    private static readonly SemaphoreSlim CheckSlots = new(MaxConcurrentChecks, MaxConcurrentChecks);

    internal static LocalPathPresenceCache Shared { get; } = new(
        File.Exists,
        () => Environment.TickCount64,
        work => _ = RunLimitedAsync(work, CheckSlots));

    private readonly record struct Entry(bool Exists, long CheckedAt);

    private readonly Func<string, bool> _exists;
    private readonly Func<long> _now;
    private readonly Action<Action> _schedule;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _checking = new(StringComparer.Ordinal);

    internal event Action? AnswerChanged;

    internal LocalPathPresenceCache(
        Func<string, bool> exists, Func<long> now, Action<Action> schedule)
    {
        _exists = exists;
        _now = now;
        _schedule = schedule;
    }

    internal string? Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var hadAnswer = _entries.TryGetValue(path, out var entry);
        if (!hadAnswer || _now() - entry.CheckedAt >= TtlMilliseconds) ScheduleCheck(path);
        // Unknown paths are returned as present; only a stored "missing" result yields null, and a
        // stale entry answers until its new probe lands.
        return hadAnswer && !entry.Exists ? null : path;
    }

    private void ScheduleCheck(string path)
    {
        if (!_checking.TryAdd(path, 0)) return;
        _schedule(() =>
        {
            try
            {
                bool exists;
                try
                {
                    exists = _exists(path);
                }
                catch
                {
                    // A probe that throws counts as missing.
                    exists = false;
                }
                // The answer Resolve gave before this probe, true when no entry existed: a first
                // probe finding the path gone raises the event, one finding it present does not.
                var hadAnswer = !_entries.TryGetValue(path, out var current) || current.Exists;
                // At 4,096 entries the whole map is cleared instead of evicting one entry.
                if (_entries.Count >= MaxEntries) _entries.Clear();
                _entries[path] = new Entry(exists, _now());
                if (hadAnswer != exists) AnswerChanged?.Invoke();
            }
            finally
            {
                // Removing in finally lets a later Resolve schedule a probe again even if the
                // event handler threw.
                _checking.TryRemove(path, out _);
            }
        });
    }
}
