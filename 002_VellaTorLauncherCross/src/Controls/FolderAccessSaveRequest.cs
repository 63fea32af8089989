namespace VellaTor.Launcher.Cross.Controls;

/// <summary>
/// The staged edits of one folder-access drawer, raised by its Save button: device
/// subscriptions switched on or off, member roles changed (wire role: "member" or "viewer"),
/// people removed (pending ones are invitations withdrawn) and e-mail invitations revoked.
/// </summary>
public sealed record FolderAccessSaveRequest(
    string FolderId,
    IReadOnlyList<(string DeviceId, bool Enabled)> DeviceChanges,
    IReadOnlyList<(string ContactUserId, string Role)> RoleChanges,
    IReadOnlyList<(string ContactUserId, bool IsPending)> Removals,
    IReadOnlyList<string> RevokedInviteIds)
{
    public int ChangeCount => DeviceChanges.Count + RoleChanges.Count + Removals.Count + RevokedInviteIds.Count;
}
