using System.Collections.Concurrent;

/// <summary>
/// Writes the agent auth session and remembers paths whose write failed so a
/// later retry can persist the session that is still current.
/// </summary>
internal sealed class AgentSessionPersistence {
    /// <summary>
    /// Maps a full path to the device id of the session whose write failed. A null id is stored as
    /// "".
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pending = new(StringComparer.Ordinal);

    internal static AgentSessionPersistence Shared { get; } = new();

    internal AgentAuthSession Persist(
        string path, AgentAuthSession current,
        Func<string, AgentAuthSession, bool> write) {
        // The full path is the key, so relative and absolute spellings share one pending entry.
        string fullPath = Path.GetFullPath(path);
        bool written = false;
        try {
            // A false return or an IO or access exception marks the path pending. Other exceptions
            // propagate and leave the pending set unchanged.
            written = write(fullPath, current);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            // The failed path stays pending for RetryCurrent.
        }
        if (written) _pending.TryRemove(fullPath, out _);
        else _pending[fullPath] = current.DeviceId ?? string.Empty;
        return current;
    }

    internal void RetryCurrent(
        AgentAuthSession current,
        Func<string, AgentAuthSession, bool> write,
        Func<string, bool>? stillCurrent = null) {
        // ConcurrentDictionary allows removal while it is being enumerated.
        foreach (var pending in _pending) {
            // Entries recorded for a different device are dropped, never written with this
            // session.
            if (!string.Equals(pending.Value, current.DeviceId ?? string.Empty, StringComparison.Ordinal)) {
                _pending.TryRemove(pending.Key, out _);
            } else if (stillCurrent is not null && !stillCurrent(pending.Key)) {
                _pending.TryRemove(pending.Key, out _);
            } else {
                // Persist records the path again on failure, so it stays pending until a write
                // succeeds.
                Persist(pending.Key, current, write);
            }
        }
    }
}
