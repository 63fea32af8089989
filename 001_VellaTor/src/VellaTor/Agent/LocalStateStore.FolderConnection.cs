using VellaTor.Core.FolderLifecycle;

namespace VellaTor.Agent;

/// <summary>The folder's connection context beside the cache, the owner-approval request of the
/// account session disclosure, and the reset of cached sync state when a folder-server partition
/// is activated again.</summary>
internal sealed partial class LocalStateStore
{
    /// <summary>The connection context persisted beside this cache database; null when none.</summary>
    internal LocalConnectionContext? LoadFolderConnectionContext() => LocalConnectionContext.Persisted(Path.GetDirectoryName(_dbPath));

    /// <summary>Forgets every cached sync row and the change cursor under a new reset epoch, so
    /// the reactivated partition is synced from scratch; local files stay.</summary>
    internal void ForgetCachedSyncForFolderServerPartitionReactivation() => ClearForReset(GetResetEpoch() + 1);

    /// <summary>Whether identifying account details wait for the owner's centralized
    /// confirmation: a request file beside the cache database, present while the request is open.</summary>
    internal SessionDisclosure AccountSessionDisclosure => new(Path.Combine(Path.GetDirectoryName(_dbPath) ?? ".", "account-confirmation-request.json"));

    internal sealed class SessionDisclosure(string requestPath)
    {
        public Task RequestCentralizedConfirmationAsync()
            => File.WriteAllTextAsync(requestPath, "{\"requestedAtUtc\":\"" + DateTimeOffset.UtcNow.ToString("O") + "\"}");

        public Task ClearCentralizedConfirmationAsync()
        {
            File.Delete(requestPath);
            return Task.CompletedTask;
        }
    }
}
