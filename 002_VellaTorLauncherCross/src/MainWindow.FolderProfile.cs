namespace VellaTor.Launcher.Cross;

/// <summary>The folder profile picker this sign-in attempt opened, if any.</summary>
public partial class MainWindow
{
    private DeviceFolderProfileDialog? _openFolderProfileDialog;

    /// <summary>
    /// The stored account session while it still belongs to the verified account and this device
    /// and carries a token; null otherwise, so sign-in finishing steps stop.
    /// </summary>
    private AgentAuthSessionFile? CurrentOwnedSessionOrNull()
    {
        var session = _auth.ReadAccountSession();
        return session is not null
               && !string.IsNullOrWhiteSpace(session.AccessToken)
               && !string.IsNullOrWhiteSpace(_verifiedUserId)
               && string.Equals(session.OwnerUserId?.Trim(), _verifiedUserId.Trim(), StringComparison.Ordinal)
               && (string.IsNullOrWhiteSpace(session.DeviceId) || string.Equals(session.DeviceId, _deviceId, StringComparison.Ordinal))
            ? session
            : null;
    }
}
