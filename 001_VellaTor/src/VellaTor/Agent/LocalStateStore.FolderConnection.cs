using VellaTor.Core.FolderLifecycle;

namespace VellaTor.Agent;

/// <summary>The folder's connection context beside the cache, the owner-approval request of the
/// account session disclosure, and what an identity restart or a partition reactivation
/// discards.</summary>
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

    /// <summary>On an identity restart: the blocked downloads and incompatible inbound paths are
    /// dropped, since the relay offers them again on the next pass (file state stays).</summary>
    internal void ClearIntentionalRestartPreservedState()
        => ExecuteWrite(command => command.CommandText = "DELETE FROM blocked_downloads; DELETE FROM incompatible_inbound_paths;", transactional: true);

    /// <summary>Every scan snapshot this process took is made stale, so no pass started before
    /// the restart may commit against the state read then.</summary>
    internal void ClearProcessLocalState()
    {
        lock (_gate)
        {
            _fileStateRevision++;
            _caseVariantHoldRevision++;
        }
    }
}
