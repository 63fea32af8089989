using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Keeps scan reconciliation honest: a mutation inferred from a scan snapshot (a rename or a
/// delete sent to the relay) runs only while that snapshot still describes the folder.
/// </summary>
internal static class LocalSnapshotReconcileGuard
{
    /// <summary>
    /// The snapshot walked the whole folder, no filesystem event arrived since it was captured,
    /// and the stored state changed only through the agent's own writes.
    /// </summary>
    public static bool CanReconcile(LocalFolderScanSnapshot snapshot, LocalStateStore stateStore, long currentFilesystemGeneration)
        => snapshot.IsComplete
           && snapshot.FilesystemGeneration == currentFilesystemGeneration
           && snapshot.State.IsCurrentAllowingOwnWrites(stateStore);

    public static void EnsureCurrent(Func<bool> isCurrent)
    {
        if (!isCurrent())
        {
            throw new LocalScanSnapshotStaleException();
        }
    }

    /// <summary>Runs the mutation only while the snapshot is current; (false, default) when it is
    /// not and nothing ran.</summary>
    public static async Task<(bool Current, T Result)> RunMutationIfCurrentAsync<T>(Func<bool> isCurrent, Func<Task<T>> mutation)
    {
        if (!isCurrent())
        {
            return (false, default!);
        }

        return (true, await mutation());
    }
}
