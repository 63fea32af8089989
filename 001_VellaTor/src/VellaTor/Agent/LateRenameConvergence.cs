using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Remembers, for a short window, which paths the watcher saw present and which it saw renamed
/// away, so a delete event that arrives late for a path already moved (or re-created) is not
/// handled as a removal. Bounded: when it overflows it forgets everything and the next delete
/// it cannot attribute asks for reconciliation instead.
/// </summary>
internal sealed class LateRenameConvergence(TimeSpan? window = null)
{
    private const int Capacity = 4096;
    private readonly TimeSpan _window = window ?? TimeSpan.FromSeconds(10);
    private readonly object _gate = new();
    private readonly Dictionary<string, DateTimeOffset> _present = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _renamedAway = new(StringComparer.Ordinal);
    private bool _overflowed;

    public void ObservePresent(string fullPath)
    {
        lock (_gate) Record(_present, fullPath);
    }

    public void ObserveRenamed(string oldFullPath, string newFullPath)
    {
        lock (_gate)
        {
            _present.Remove(oldFullPath);
            Record(_renamedAway, oldFullPath);
            Record(_present, newFullPath);
        }
    }

    /// <summary>True once for a path renamed away inside the window.</summary>
    internal bool TryConsumeRenamedAway(string fullPath)
    {
        lock (_gate)
            return _renamedAway.Remove(fullPath, out var at) && DateTimeOffset.UtcNow - at <= _window;
    }

    /// <summary>True once after the tracker overflowed and lost what it had seen.</summary>
    internal bool TakeOverflow()
    {
        lock (_gate)
        {
            bool overflowed = _overflowed;
            _overflowed = false;
            return overflowed;
        }
    }

    private void Record(Dictionary<string, DateTimeOffset> map, string fullPath)
    {
        var now = DateTimeOffset.UtcNow;
        if (map.Count >= Capacity)
        {
            foreach (var stale in map.Where(pair => now - pair.Value > _window).Select(pair => pair.Key).ToList()) map.Remove(stale);
            if (map.Count >= Capacity)
            {
                _present.Clear();
                _renamedAway.Clear();
                _overflowed = true;
            }
        }
        map[fullPath] = now;
    }
}

/// <summary>How the watcher's delete events meet late-rename convergence.</summary>
internal static class LateRenameAgentWiring
{
    internal enum WatcherDeleteAdmission
    {
        /// <summary>The delete is dropped: its path was renamed away or exists again.</summary>
        Dropped,
        /// <summary>The delete cannot be attributed; a reconciliation scan decides.</summary>
        Unreconciled,
        /// <summary>The delete is handled as a local removal.</summary>
        Admitted,
    }

    internal static WatcherDeleteAdmission AdmitWatcherDelete(LateRenameConvergence convergence, string fullPath, string relativePath,
        LocalMutationAuthorizationObservation authorization)
    {
        if (convergence.TryConsumeRenamedAway(fullPath) || File.Exists(fullPath) || Directory.Exists(fullPath))
            return WatcherDeleteAdmission.Dropped;
        // A tracker that overflowed cannot tell a late rename from a removal.
        if (convergence.TakeOverflow())
            return WatcherDeleteAdmission.Unreconciled;
        return string.IsNullOrEmpty(relativePath) ? WatcherDeleteAdmission.Dropped : WatcherDeleteAdmission.Admitted;
    }
}
