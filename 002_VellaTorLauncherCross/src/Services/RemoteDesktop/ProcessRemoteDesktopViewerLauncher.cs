using System.ComponentModel;
using System.Diagnostics;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services.RemoteDesktop;

/// <summary>
/// Opens the platform's viewer on the session's loopback gateway: Screen Sharing through
/// <c>open vnc://</c> on macOS, TigerVNC's <c>vncviewer</c> elsewhere.
/// </summary>
internal sealed class ProcessRemoteDesktopViewerLauncher : IRemoteDesktopViewerLauncher
{
    public Task<(bool Launched, string DetailKey)> LaunchAsync(
        RemoteDesktopViewerKind viewerKind,
        RemoteDesktopLoopbackGateway gateway,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var port = gateway.Endpoint.Port;
        var start = viewerKind == RemoteDesktopViewerKind.ScreenSharing
            ? new ProcessStartInfo("open", $"vnc://127.0.0.1:{port}")
            : new ProcessStartInfo(OperatingSystem.IsWindows() ? "vncviewer.exe" : "vncviewer", $"127.0.0.1::{port}");
        start.UseShellExecute = false;
        try
        {
            using var process = Process.Start(start);
            return Task.FromResult(process is null ? (false, "viewer_launch_failed") : (true, "ok"));
        }
        catch (Win32Exception)
        {
            // The program is not installed (or not on PATH).
            return Task.FromResult((false, "viewer_missing"));
        }
        catch (InvalidOperationException)
        {
            return Task.FromResult((false, "viewer_launch_failed"));
        }
    }
}
