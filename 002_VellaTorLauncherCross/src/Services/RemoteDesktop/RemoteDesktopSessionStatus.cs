namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>Where a remote desktop session stands, why it failed, and which device it is for.</summary>
internal sealed record RemoteDesktopSessionStatus(RemoteDesktopSessionState State, string? ReasonCode, string? TargetDeviceId)
{
    public static RemoteDesktopSessionStatus Idle { get; } = new(RemoteDesktopSessionState.Idle, null, null);

    /// <summary>No session is running: idle, or ended in failure. A new open may start.</summary>
    public bool IsTerminal => State is RemoteDesktopSessionState.Idle or RemoteDesktopSessionState.Failed;
}
