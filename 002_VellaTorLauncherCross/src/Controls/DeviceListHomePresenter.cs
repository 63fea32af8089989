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
}
