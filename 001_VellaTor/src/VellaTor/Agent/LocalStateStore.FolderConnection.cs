using VellaTor.Core.FolderLifecycle;

namespace VellaTor.Agent;

/// <summary>The folder's connection context beside the cache, and the reset of cached sync state
/// when a folder-server partition is activated again.</summary>
internal sealed partial class LocalStateStore
{
    /// <summary>The connection context persisted beside this cache database; null when none.</summary>
    internal LocalConnectionContext? LoadFolderConnectionContext() => LocalConnectionContext.Persisted(Path.GetDirectoryName(_dbPath));

    /// <summary>Forgets every cached sync row and the change cursor under a new reset epoch, so
    /// the reactivated partition is synced from scratch; local files stay.</summary>
    internal void ForgetCachedSyncForFolderServerPartitionReactivation() => ClearForReset(GetResetEpoch() + 1);
}
