using System.Collections.Concurrent;

namespace VellaTor.Agent;

internal static class BatchUploadRecovery
{
    /// <summary>
    /// Recovering more files than were attempted counts as complete, not as an error.
    /// </summary>
    public static bool IsIncomplete(int attempted, int recovered) => attempted > recovered;

    public static string Describe(string operation, int attempted, int recovered)
    {
        // Clamped at zero. Example: 10 attempted and 7 recovered reports 3 left queued out of 10.
        var queued = Math.Max(0, attempted - recovered);
        return queued == 0
            ? $"{operation}; individual recovery completed for {recovered} attempted file(s)."
            : $"{operation}; individual recovery left {queued} file(s) queued out of {attempted} attempted.";
    }
}

// Throttle for the transient-upload-batch-failure notice: one message per
// folder per window.
internal static class BatchUploadRecoveryThrottle
{
    /// <summary>
    /// Process-wide and never pruned, with one entry per folder id seen.
    /// </summary>
    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastAnnouncements = new();

    public static readonly TimeSpan Window = TimeSpan.FromMinutes(5);

    public static bool ShouldAnnounce(string folderId, DateTimeOffset nowUtc)
        => ShouldAnnounce(folderId, nowUtc, Window);

    internal static bool ShouldAnnounce(string folderId, DateTimeOffset nowUtc, TimeSpan window)
    {
        var folder = string.IsNullOrWhiteSpace(folderId) ? "<unknown-folder>" : folderId;
        // Retries until this caller either sees a recent announcement or wins the add or update,
        // so racing callers announce at most once per folder per window.
        while (true)
        {
            if (LastAnnouncements.TryGetValue(folder, out var previous) && nowUtc - previous < window)
            {
                return false;
            }

            if (LastAnnouncements.TryAdd(folder, nowUtc))
            {
                return true;
            }

            if (LastAnnouncements.TryGetValue(folder, out previous) && nowUtc - previous < window)
            {
                return false;
            }

            // Compares against the value read just above; if another caller changed it in between,
            // the loop re-reads.
            if (LastAnnouncements.TryUpdate(folder, nowUtc, previous!))
            {
                return true;
            }
        }
    }
}

// Policy for the blocked-download backlog (a durable queue of manifest
// entries whose download is blocked).
internal static class BlockedDownloadRecovery
{
    // Number of distinct paths the blocked-download pass still has to resolve:
    // the durable backlog plus any in-memory retries, de-duplicated
    // case-insensitively.
    public static int CountPending(
        IReadOnlyList<BlockedDownloadRecord> awaitingManifest,
        IEnumerable<string> retryPaths) =>
        retryPaths.Concat(awaitingManifest.Select(item => item.RelativePath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

    // Drops every backlog entry the manifest no longer names, names as deleted,
    // or names with an operation outside 0-3. A surviving entry whose manifest
    // path differs in spelling is re-keyed to the manifest path, and every
    // survivor is queued for this cycle's retry with its manifest record.
    public static void RestoreFromManifest(
        LocalStateStore store,
        IReadOnlyList<BlockedDownloadRecord> pending,
        IReadOnlyList<ServerFileRecord> authoritativeManifest,
        IDictionary<string, ServerFileRecord> retryItems)
    {
        // Manifest paths must be unique ignoring case; ToDictionary throws on two that differ only
        // in case.
        var manifestByPath = AgentManifestSnapshot.Build(authoritativeManifest)
            .ToDictionary(item => item.RelativePath, StringComparer.OrdinalIgnoreCase);

        foreach (var record in pending)
        {
            if (!manifestByPath.TryGetValue(record.RelativePath, out var item)
                || item.IsDeleted
                || item.Operation is < 0 or > 5 or 4 or 5)
            {
                store.RemoveBlockedDownload(record.RelativePath);
                retryItems.Remove(record.RelativePath);
                continue;
            }

            var renamed = !string.Equals(
                record.RelativePath, item.RelativePath, StringComparison.Ordinal);
            if (renamed)
            {
                // The manifest spelling is upserted before the old key is removed, so the entry
                // stays stored under some key if a later step throws. Logical hash and size are
                // used when present.
                store.UpsertBlockedDownload(
                    item.RelativePath,
                    item.Id,
                    item.Version,
                    item.LogicalContentHash ?? item.ContentHash,
                    item.LogicalSizeBytes ?? item.Size);
            }

            retryItems[item.RelativePath] = item;

            if (renamed)
            {
                store.RemoveBlockedDownload(record.RelativePath);
            }
        }
    }
}
