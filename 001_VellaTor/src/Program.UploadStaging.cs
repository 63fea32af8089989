using VellaTor.Agent;
using VellaTor.Core.Sync;

/// <summary>Holding unauthorized local changes and discarding staged objects that will not be sent.</summary>
internal partial class Program
{
    /// <summary>
    /// A local change made while this device may not write is held (quarantined) once the file has
    /// settled, so it is reconciled when write access returns instead of being lost or uploaded.
    /// </summary>
    internal static async Task HoldUnauthorizedChangeAsync(string filePath, string relativePath, CancellationToken cancellationToken, LocalStateStore stateStore)
    {
        await WaitForFileQuiescenceAsync(filePath, cancellationToken).ConfigureAwait(false);
        // A change held already is not announced again at every scan.
        var alreadyHeld = AgentReaderMode.IsMutationQuarantined(relativePath);
        var held = AgentReaderMode.QuarantineObservedMutation(
            relativePath,
            File.Exists(filePath) ? "watcher-update" : "watcher-delete",
            AgentReaderMode.PeekMutationAuthorization(),
            path => stateStore.Get(path) is not null);
        if (held && !alreadyHeld)
            Console.WriteLine($"[sync][HOLD] Local change held until this device may write again path={LogValue.Escape(relativePath)}");
    }

    /// <summary>Deletes the staged objects of entries removed from the queue and reports them abandoned.</summary>
    internal static void DiscardStagedObjects(IReadOnlyList<DurableUploadQueueEntry> removed)
    {
        foreach (var entry in removed) DiscardQueuedObject(entry, true);
        EmitPendingRemovals(removed);
    }

    /// <summary>
    /// Deletes a queued entry's staged object (objects live only in the service directory, never the
    /// synced tree). A failed delete is logged when <paramref name="reportFailure"/> is set; the
    /// object-store sweep removes it later.
    /// </summary>
    internal static void DiscardQueuedObject(DurableUploadQueueEntry entry, bool reportFailure)
    {
        try
        {
            if (ResolveSyncRoot(entry.ObjectPath) is not null && File.Exists(entry.ObjectPath)) File.Delete(entry.ObjectPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            if (reportFailure)
                Console.WriteLine($"[sync] Staged object could not be removed path={LogValue.Escape(entry.RelativePath)}: {ex.GetType().Name}");
        }
    }
}
