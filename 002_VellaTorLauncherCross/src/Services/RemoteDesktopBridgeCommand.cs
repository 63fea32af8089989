using System.Net;
using System.Net.Sockets;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The ssh port-forward command and viewer address that carry a remote desktop over a device's tunnel.</summary>
internal sealed record RemoteDesktopBridgeInstructions(string Command, string ViewerAddress);

/// <summary>
/// Builds the remote desktop bridge: the remote VNC / Screen Sharing port is forwarded through the
/// device's loopback SSH tunnel to a local port the viewer opens.
/// </summary>
internal static class RemoteDesktopBridgeCommand
{
    internal static RemoteDesktopServiceProfile ResolveServiceProfile(string? remotePlatform)
        => (remotePlatform ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            var p when p.StartsWith("win", StringComparison.Ordinal) => RemoteDesktopServiceProfile.WindowsVnc,
            "macos" or "mac" or "osx" or "darwin" => RemoteDesktopServiceProfile.MacScreenSharing,
            "linux" => RemoteDesktopServiceProfile.LinuxVnc,
            _ => RemoteDesktopServiceProfile.CustomVnc,
        };

    /// <summary>Screen Sharing exists only on macOS; elsewhere the VNC viewer is used.</summary>
    internal static RemoteDesktopViewerKind GetDefaultViewer(bool isMacOS)
        => isMacOS ? RemoteDesktopViewerKind.ScreenSharing : RemoteDesktopViewerKind.TigerVnc;

    /// <summary>The port the remote desktop service listens on by default (display :1 for Linux VNC servers).</summary>
    internal static int GetDefaultRemotePort(RemoteDesktopServiceProfile service) => service switch
    {
        RemoteDesktopServiceProfile.LinuxVnc => 5901,
        _ => 5900,
    };

    /// <summary>A free loopback port for the viewer; throws <see cref="SocketException"/> when none can be bound.</summary>
    internal static int FindAvailableLocalPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>Null when the tunnel has no known user or a port is out of range.</summary>
    internal static RemoteDesktopBridgeInstructions? Build(
        string deviceId, int sshPort, string? sshUsername, int remotePort, RemoteDesktopViewerKind viewer, int localPort)
    {
        if (string.IsNullOrWhiteSpace(deviceId) || string.IsNullOrWhiteSpace(sshUsername)
            || !IsPort(sshPort) || !IsPort(remotePort) || !IsPort(localPort))
            return null;
        var command =
            $"ssh -o HostKeyAlias={RemoteAccessHostKeyAlias.Build(deviceId)} -o StrictHostKeyChecking=accept-new " +
            $"-N -L {localPort}:127.0.0.1:{remotePort} -p {sshPort} {sshUsername.Trim()}@127.0.0.1";
        var address = viewer == RemoteDesktopViewerKind.ScreenSharing
            ? $"vnc://127.0.0.1:{localPort}"
            : $"127.0.0.1::{localPort}";
        return new RemoteDesktopBridgeInstructions(command, address);
    }

    private static bool IsPort(int port) => port is >= 1 and <= 65535;
}
