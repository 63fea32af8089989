/*
 * Names remote desktop session phases, from Idle, the zero default, through Connected to
 * Disconnecting or Failed.
 */
namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

internal enum RemoteDesktopSessionState
{
    Idle = 0,
    CheckingCapability,
    Authorizing,
    AuthenticatingBackend,
    WaitingForViewer,
    AwaitingViewerConfirmation,
    Connected,
    Disconnecting,
    Failed,
}
