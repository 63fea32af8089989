using VellaTor.Agent;

/// <summary>
/// Where staged upload objects belong: every object lives in a synced folder's service
/// directory, so the folder is found by walking up from the object path.
/// </summary>
internal partial class Program
{
    internal static string? GetStoreRootForObjects(string objectPath) => SyncRootGuard.SyncRootForDb(objectPath);

    internal static string? ResolveRootFromObjectPath(string objectPath) => GetStoreRootForObjects(objectPath);

    internal static string? ResolveSyncRoot(string objectPath) => GetStoreRootForObjects(objectPath);
}
