using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// Where one folder's sync state lives: its service directory (state, staged objects, delta
/// signatures, conflict stash) inside the folder, and the smart hash cache beside the folder's
/// cache database.
/// </summary>
internal sealed record SyncStatePaths(string RootFolder, string ServiceRoot, string StateRoot, string ObjectsRoot, string SignaturesRoot, string ConflictStashRoot, string SmartHashCache)
{
    public static SyncStatePaths For(LocalStateStore stateStore, string rootFolder)
    {
        var serviceRoot = SyncPathSafety.ResolveServiceDirectoryPath(rootFolder);
        return new SyncStatePaths(
            rootFolder,
            serviceRoot,
            Path.Combine(serviceRoot, "state"),
            Path.Combine(serviceRoot, "objects"),
            DeltaSignatureWriter.FolderSignaturesRoot(rootFolder),
            Path.Combine(serviceRoot, "conflicts"),
            Path.Combine(stateStore.CacheDirectory, "smart-hash-cache.json"));
    }
}
