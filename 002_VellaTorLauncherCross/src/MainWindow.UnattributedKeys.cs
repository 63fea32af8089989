using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Core.Sync.Snapshot;

namespace VellaTor.Launcher.Cross;

// Account-less (legacy) keys on this install, claimed by the account that owns live folders here.
public partial class MainWindow
{
    /// <summary>
    /// After a folder list read for <paramref name="requestedFor"/>: when that account is still the
    /// current one and owns at least one live folder, the install's account-less key files are
    /// pinned to it, so they stay readable to their owner and to no other account.
    /// </summary>
    private void RestoreUnattributedFolderKeysForAccount(
        IReadOnlyCollection<string> knownLiveFolderIds,
        AccountGenerationSnapshot requestedFor,
        IReadOnlyCollection<string> ownedFolderIds)
    {
        var owner = requestedFor.PrincipalId;
        if (owner is null || !_accountGeneration.IsCurrent(requestedFor, _auth.ReadAccountSession()?.OwnerUserId))
            return;
        var live = new HashSet<string>(knownLiveFolderIds, StringComparer.Ordinal);
        if (!ownedFolderIds.Any(live.Contains))
            return;
        var store = _folderKeyStore ??= FolderKeyStore.Create();
        if (!store.PinLegacyAccountKeysTo(owner))
            DiagLog.Warn("KEYS", "account-less keys on this device belong to another account or could not be claimed");
    }
}
