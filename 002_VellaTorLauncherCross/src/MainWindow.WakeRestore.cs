using System.Diagnostics;
using Avalonia.Interactivity;
using VellaTor.Core.Network;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The backup send queue that a wake from sleep resumes.
public partial class MainWindow
{
    // Files waiting to go to the backup peer, in order, and the sends already finished.
    private readonly Queue<QueuedFileTransfer> pendingQueue = new();
    private readonly List<ITransferResult> results = new();

    /// <summary>The peer the head of the backup queue goes to.</summary>
    private string? WakeRestoreDeviceId => pendingQueue.TryPeek(out var head) ? head.PeerId : null;

    /// <summary>That peer, while it is visible on the local network.</summary>
    private INetworkDiscovery.RemoteDevice? CurrentBackupPeer =>
        WakeRestoreDeviceId is { } id
            ? GetVisibleNetworkPeers().FirstOrDefault(peer => string.Equals(peer.DeviceId.ToString("N"), id, StringComparison.OrdinalIgnoreCase)
                || string.Equals(peer.DeviceId.ToString(), id, StringComparison.OrdinalIgnoreCase))
            : null;

    private bool WakeRestoreActive() => !_isClosing;

    private bool PrimarySendIsSyncBackupQueue() => pendingQueue.Count > 0;

    private void OnRefreshContactsWithOptions(bool renderPeers, bool explicitTransfersRefresh)
    {
        _ = RefreshContactsAsync();
        if (renderPeers) RenderSends(GetVisibleNetworkPeers());
        _ = RefreshTransfersAsync(explicitRefresh: explicitTransfersRefresh);
    }

    // Retrying the pending connection re-reads the transfer sources with an explicit refresh.
    private void OnRetryPendingConnectionClicked(object? sender, RoutedEventArgs e) =>
        _ = RefreshTransfersAsync(explicitRefresh: true);

    /// <summary>
    /// The Wi-Fi profile this Windows machine is connected with (from "netsh wlan show interfaces").
    /// Off Windows there is no such profile: false.
    /// </summary>
    private static bool TryGetWindowsWlanProfileName(out string? profileName)
    {
        profileName = null;
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            using var netsh = Process.Start(new ProcessStartInfo("netsh", "wlan show interfaces")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            if (netsh is null) return false;
            var output = netsh.StandardOutput.ReadToEnd();
            if (!netsh.WaitForExit(2000)) return false;
            foreach (var line in output.Split('\n'))
            {
                var parts = line.Split(':', 2);
                if (parts.Length == 2 && parts[0].Trim().Equals("Profile", StringComparison.OrdinalIgnoreCase)
                    && parts[1].Trim() is { Length: > 0 } name)
                {
                    profileName = name;
                    return true;
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        return false;
    }

    private LauncherSettings ReadSettings() => _settingsService.Current;
}
