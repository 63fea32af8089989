namespace VellaTor.Launcher.Cross.Services;

/// <summary>An open SSH tunnel to a device, as the remote-access command surface shows it.</summary>
internal sealed record RemoteTunnelSnapshot(string DeviceId, int LocalPort, string? SshUsername, string SshCommand);

/// <summary>A device's remote-access tunnel opened, moved or closed.</summary>
internal sealed class RemoteTunnelStateChangedEventArgs(string deviceId, int localPort, string? sshUsername) : EventArgs
{
    public string DeviceId { get; } = deviceId;
    public int LocalPort { get; } = localPort;
    public string? SshUsername { get; } = sshUsername;
}

/// <summary>
/// A remote-desktop viewer bridged over a device's SSH tunnel: the tunnel's local SSH port and
/// user, the remote device's platform, and the local port the viewer connects to.
/// </summary>
internal sealed record RemoteDesktopBridgeSession(
    string DeviceId,
    int VellaTorSshPort,
    string? SshUsername,
    string? RemotePlatform,
    int LocalDesktopPort);

/// <summary>A checked tunnel: the snapshot to use (null when unusable) and what the check found.</summary>
internal sealed record RemoteAccessTunnelValidationResult(RemoteTunnelSnapshot? Snapshot, RemoteAccessTunnelValidationStatus Status)
{
    public static RemoteAccessTunnelValidationResult Failed(RemoteAccessTunnelValidationStatus status) => new(null, status);
}
