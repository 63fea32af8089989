using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Scan-driven mutations (renames inferred from a scan) run only while the scan's snapshot still
/// describes the folder: no filesystem event since it was taken and no foreign state write.
/// </summary>
internal static class LocalSnapshotReconcileGuard
{
    internal static bool CanReconcile(LocalFolderScanSnapshot snapshot, LocalStateStore stateStore, long currentFilesystemGeneration)
        => snapshot.FilesystemGeneration == currentFilesystemGeneration && snapshot.State.IsCurrentAllowingOwnWrites(stateStore);

    /// <exception cref="LocalScanSnapshotStaleException">The snapshot went stale.</exception>
    internal static void EnsureCurrent(Func<bool> isCurrent)
    {
        if (!isCurrent()) throw new LocalScanSnapshotStaleException();
    }

    /// <summary>Runs the mutation only when the snapshot is current; Current is false (and nothing ran) otherwise.</summary>
    internal static async Task<(bool Current, T Result)> RunMutationIfCurrentAsync<T>(Func<bool> isCurrent, Func<Task<T>> mutation)
        => isCurrent() ? (true, await mutation()) : (false, default!);
}
