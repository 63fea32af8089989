using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

// The other call forms of UpsertAndActivateFolderCoreAsync; each activates through the core form.
public partial class MainWindow
{
    /// <summary>Accepting a membership: the folder is received from someone else. persist saves the
    /// settings after activation; logPrefix names the log line; showSuccessFeedback shows a toast.</summary>
    async Task<bool> UpsertAndActivateFolderCoreAsync(
        string localPath,
        string folderId,
        string displayName,
        bool persist,
        CancellationToken cancellationToken,
        string? logPrefix,
        bool showSuccessFeedback)
    {
        var activated = await UpsertAndActivateFolderCoreAsync(localPath, folderId, displayName, received: true, cancellationToken);
        if (logPrefix is not null)
            AppendUserLog($"{logPrefix}: folder '{folderId}' {(activated ? "activated" : "not activated")}.");
        if (!activated) return false;
        if (persist) SaveSettings();
        if (showSuccessFeedback) ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.T("Main_JoinedSuccessfully"));
        return true;
    }

    /// <summary>Own folder activation. registerServerFirst: the relay must already know the folder
    /// before it activates here. refreshSignedOutSessions: the signed-out account mask is republished
    /// after the list changed.</summary>
    async Task<bool> UpsertAndActivateFolderCoreAsync(
        string localPath,
        string folderId,
        string displayName,
        bool refreshSignedOutSessions,
        CancellationToken cancellationToken,
        Func<bool>? isCurrent,
        bool registerServerFirst,
        bool paused = false)
    {
        if (registerServerFirst && !_knownLiveServerFolderIds.Contains(folderId))
        {
            AppendUserLog($"Folder '{folderId}' is not registered on the relay yet; it was not activated here.");
            return false;
        }
        var activated = await UpsertAndActivateFolderCoreAsync(localPath, folderId, displayName, received: false,
            cancellationToken, isCurrent, paused);
        if (activated && refreshSignedOutSessions) PublishLeavingAccountFolderMask();
        return activated;
    }

    /// <summary>Rebinding a row to its replacement folder; runSyncCheck asks the agent for a fresh
    /// pass over the folder once it is active.</summary>
    async Task<bool> UpsertAndActivateFolderCoreAsync(
        string localPath,
        string folderId,
        string displayName,
        bool runSyncCheck,
        CancellationToken cancellationToken,
        Func<bool>? isCurrent)
    {
        var activated = await UpsertAndActivateFolderCoreAsync(localPath, folderId, displayName, received: false,
            cancellationToken, isCurrent);
        if (activated && runSyncCheck) RequestFolderResync(folderId);
        return activated;
    }
}
