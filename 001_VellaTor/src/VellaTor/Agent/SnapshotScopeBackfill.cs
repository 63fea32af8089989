using System.Runtime.CompilerServices;

namespace VellaTor.Agent;

/// <summary>
/// Fills the uploader scope of synced rows recorded before scopes were kept, from the relay's
/// full manifest snapshot. Once a store has no unset scope left it is settled and later snapshots
/// skip it; a state reset forgets that, since rows are written afresh.
/// </summary>
internal static class SnapshotScopeBackfill
{
    private static readonly ConditionalWeakTable<LocalStateStore, object> Settled = new();

    /// <summary>Returns how many rows were filled from <paramref name="snapshot"/>.</summary>
    public static int Apply(LocalStateStore store, IReadOnlyList<ServerFileRecord> snapshot)
    {
        if (Settled.TryGetValue(store, out _))
            return 0;

        var unset = store.PathsWithUnsetUploaderScope();
        // Deleted records and records the relay itself left unscoped cannot settle a row.
        var rows = snapshot
            .Where(record => !record.IsDeleted && unset.Contains(record.RelativePath) &&
                             !string.IsNullOrEmpty(record.UploadedByScope) && record.UploadedByScope != "unknown")
            .Select(record => (record.RelativePath, record.Version, record.ContentHash, record.UploadedByScope!, record.UploadedBy))
            .ToList();
        var filled = store.BackfillUploaderScopes(rows);
        if (filled == unset.Count)
            Settled.AddOrUpdate(store, store);

        return filled;
    }

    public static void ForgetSettled(LocalStateStore store) => Settled.Remove(store);
}
