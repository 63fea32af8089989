namespace VellaTor.Agent;

/// <summary>
/// Which queued uploads a drain pass may send. The window is read in queue order (paths a watcher
/// asked to drain first go ahead); an entry the rename coordinator still holds as a rename source
/// or destination waits, an entry that may no longer be sent at all is retired.
/// </summary>
internal static class RenameUploadAdmission
{
    internal static List<DurableUploadQueueEntry> ReadWindow(
        DurableUploadQueueStore uploadQueue,
        int windowFiles,
        Func<DurableUploadQueueEntry, bool> isSendable,
        Action<DurableUploadQueueEntry> onStale,
        bool advanceWindow,
        IReadOnlyCollection<string> priorityPaths)
    {
        var window = new List<DurableUploadQueueEntry>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var candidates = (priorityPaths.Count > 0 ? uploadQueue.ListPendingForPaths(priorityPaths, windowFiles) : [])
            .Concat(advanceWindow ? uploadQueue.ReadNextPendingWindow(windowFiles) : uploadQueue.ListPendingWindow(0, long.MaxValue, windowFiles));
        foreach (var entry in candidates)
        {
            if (window.Count >= windowFiles) break;
            if (!seen.Add(entry.OperationId)) continue;
            if (!isSendable(entry))
            {
                uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
                onStale(entry);
                continue;
            }
            if (uploadQueue.RenameIntents?.IsUsableQueuedPath(entry.RelativePath) == false) continue;
            window.Add(entry);
        }
        return window;
    }
}
