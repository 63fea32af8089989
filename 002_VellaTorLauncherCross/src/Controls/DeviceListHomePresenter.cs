namespace VellaTor.Launcher.Cross.Controls;

/// <summary>Choices the home device list makes for joining and account-link invitations.</summary>
internal static class DeviceListHomePresenter
{
    /// <summary>
    /// The folder an account-link invitation carries: the current one while it is still live,
    /// else the first live folder, else none.
    /// </summary>
    internal static string? SelectFolderForAccountLinkInvite(string? currentFolderId, IReadOnlyList<string> liveFolderIds)
    {
        if (!string.IsNullOrWhiteSpace(currentFolderId) && liveFolderIds.Contains(currentFolderId, StringComparer.Ordinal))
            return currentFolderId;
        return liveFolderIds.FirstOrDefault(id => !string.IsNullOrWhiteSpace(id));
    }

    /// <summary>The "invitation valid" line: an account link names the inviting device, a folder invite the folder.</summary>
    internal static string SelectInviteValidJoiningKey(bool isAccountLinkAttempt) =>
        isAccountLinkAttempt ? "Main_InviteValidLinkDevice" : "Main_InviteValidJoinFolder";

    /// <summary>
    /// After the relay refused the active folder: keep it while the relay still lists it, switch to
    /// the one live folder the relay lists instead, park it when nothing is listed. With several
    /// candidates a received folder is parked (none of them is known to replace it) and an own
    /// folder is kept.
    /// </summary>
    internal static (ActiveFolderReconcileAction Action, string? NewFolderId) ReconcileActiveFolderOnAccessDenied(
        string currentFolderId, IReadOnlyList<string> liveServerFolderIds, bool currentIsReceived)
    {
        var candidates = liveServerFolderIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.Ordinal).ToList();
        if (candidates.Contains(currentFolderId, StringComparer.Ordinal))
            return (ActiveFolderReconcileAction.Keep, null);
        return candidates.Count switch
        {
            0 => (ActiveFolderReconcileAction.ParkNoAccess, null),
            1 => (ActiveFolderReconcileAction.SwitchToLiveFolder, candidates[0]),
            _ => currentIsReceived ? (ActiveFolderReconcileAction.ParkNoAccess, null) : (ActiveFolderReconcileAction.Keep, null),
        };
    }
}
