/*
 * Declares state codes for remote-access tunnel checks, the browse listener, remote desktop
 * profiles and viewers, and target availability.
 */
namespace VellaTor.Launcher.Cross.Services;

public enum RemoteAccessTunnelValidationStatus
{
    /// <summary>
    /// Zero, so an unset status reads as Ready.
    /// </summary>
    Ready = 0,
    TunnelClosed,
    TargetOffline,
    UsernameUnavailable,
    TargetUnverified,
    ListenerUnavailable,
}

public enum RemoteBrowseListenerPhase
{
    Off = 0,
    WaitingForSession,
    Starting,
    Running,
    Failed,
}

internal enum RemoteDesktopServiceProfile
{
    WindowsVnc = 0,
    MacScreenSharing,
    LinuxVnc,
    CustomVnc,
}

internal enum RemoteDesktopViewerKind
{
    TigerVnc = 0,
    ScreenSharing,
}

public enum RemoteTargetAvailability
{
    Unverified = 0,
    Offline,
    UsernameUnavailable,
    Ready,
}
