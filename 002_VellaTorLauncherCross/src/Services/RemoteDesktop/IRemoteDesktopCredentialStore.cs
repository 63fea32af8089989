namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>What reading a stored Remote Desktop credential gave; Secret is set only when Found.</summary>
internal sealed record RemoteDesktopCredentialRead(RemoteDesktopCredentialReadStatus Status, string? Secret = null);

/// <summary>
/// Where this device keeps the Remote Desktop credential of one account/device/backend scope, and
/// how well the store protects it.
/// </summary>
internal interface IRemoteDesktopCredentialStore
{
    RemoteDesktopCredentialProtection Protection { get; }

    RemoteDesktopCredentialRead ReadCredential(RemoteDesktopCredentialScope scope);

    /// <summary>Removes the scope's credential; true when nothing of it is left (also when none was stored).</summary>
    bool Clear(RemoteDesktopCredentialScope scope);
}
