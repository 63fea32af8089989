using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Tracks how long a folder's report has shown a device without end-to-end
/// push. Such a device has no push channel, so it is presented as Pending
/// and only escalates to an Error after the hold has lasted
/// <see cref="DefaultThreshold"/> (10 minutes) or a supplied threshold.
/// Pure state (clock injected) so the shell owns no state of its own.
/// </summary>
internal sealed class DeviceWithoutE2eHoldWatch
{
    public static readonly System.TimeSpan DefaultThreshold = System.TimeSpan.FromMinutes(10);

    private readonly System.TimeSpan _threshold;
    private readonly System.Collections.Generic.Dictionary<string, (System.DateTimeOffset SinceUtc, bool Escalated)> _entries = new(System.StringComparer.Ordinal);
    private readonly object _gate = new();

    public DeviceWithoutE2eHoldWatch() : this(DefaultThreshold) { }
    internal DeviceWithoutE2eHoldWatch(System.TimeSpan threshold) => _threshold = threshold;

    /// <summary>
    /// Folds in one reconciled report; returns true while the hold has lasted
    /// at least the threshold, false otherwise or when the hold is gone.
    /// </summary>
    public bool Observe(string folderId, VellaTor.Core.Sync.SyncStatusReport report, System.DateTimeOffset nowUtc)
    {
        // Ids are trimmed, so " a" and "a" share one entry. Null or blank ids are never tracked.
        var id = (folderId ?? string.Empty).Trim();
        if (id.Length == 0) return false;
        lock (_gate)
        {
            if (!VellaTor.Core.Sync.SyncStatusIssueProjection.ReportsDeviceWithoutE2eHold(report))
            {
                // Dropping the entry means a hold that later returns starts timing from zero.
                _entries.Remove(id);
                return false;
            }
            // The first report of a hold stamps its start, and later reports keep it. With the
            // 10-minute default, a hold first seen at t=0 and observed again at t=10 min gives 10
            // ≥ 10, so it is escalated.
            var since = _entries.TryGetValue(id, out var e) ? e.SinceUtc : nowUtc;
            var escalated = nowUtc - since >= _threshold;
            _entries[id] = (since, escalated);
            return escalated;
        }
    }

    public bool IsEscalated(string folderId)
    {
        var id = (folderId ?? string.Empty).Trim();
        lock (_gate)
            return _entries.TryGetValue(id, out var e) && e.Escalated;
    }

    public void Reset()
    {
        lock (_gate) _entries.Clear();
    }

    // Below the threshold the row reads Pending; at/after escalation it becomes an Error row.
    internal static (FolderSyncState State, bool HasError) RowPresentation(bool escalated) =>
        escalated
            ? (FolderSyncState.Error, true)
            : (FolderSyncState.Pending, false);
}
