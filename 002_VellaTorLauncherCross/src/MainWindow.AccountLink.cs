using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// Writes the re-homed account's session into every local folder the new bearer may open
    /// (its folder list), skipping internal paths and folders whose access was removed. True only
    /// when every such write succeeded.
    /// </summary>
    private bool WriteAccountLinkSessionToFolders(
        ConsumeInviteDeviceResponse device,
        InviteService service,
        IReadOnlySet<string> bearerFolderIds)
    {
        var written = true;
        foreach (var folder in _folders.ToArray())
        {
            if (string.IsNullOrWhiteSpace(folder.LocalPath) || IsInternalVellatorPath(folder.LocalPath)
                || folder.AccessRemovalReason != FolderAccessRemovalReason.None
                || !bearerFolderIds.Contains(folder.FolderId))
                continue;
            written &= _auth.WriteAgentAuthSession(
                device.AccessToken,
                device.AccessTokenExpiresAtUtc,
                device.RefreshToken,
                device.RefreshTokenExpiresAtUtc,
                explicitFolderPath: folder.LocalPath,
                deviceId: _deviceId,
                ownerUserId: device.UserId,
                serverUrl: service.ServerUrl);
        }
        return written;
    }
}
