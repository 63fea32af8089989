using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The window's remote-access service and its tunnel handlers.
public partial class MainWindow
{
    private RemoteAccessService? _remoteAccessService;

    /// <summary>
    /// Made on first use with this window's tunnel handlers attached (no constructor line wires it);
    /// OnClosedReleaseWindowServices detaches them.
    /// </summary>
    private RemoteAccessService _remoteAccess
    {
        get
        {
            if (_remoteAccessService is null)
            {
                _remoteAccessService = new RemoteAccessService();
                _remoteAccessService.TunnelClosed += RemoteTunnelClosed;
                _remoteAccessService.TunnelStateChanged += RemoteTunnelStateChanged;
                _remoteAccessService.ListenerExitedUnexpectedly += OnRemoteAccessListenerExitedUnexpectedly;
            }
            return _remoteAccessService;
        }
    }

    /// <summary>A closed tunnel clears its roster mark and invalidates a command surface shown for it.</summary>
    private void RemoteTunnelClosed(object? sender, string deviceId)
    {
        // Run at once on the UI thread, so a not-ready finding the caller shows right after the
        // stop replaces this closed-tunnel notice instead of being overwritten by it.
        RunOnUiThread(() =>
        {
            ApplyTunnelStateToRoster();
            InvalidateRemoteAccessCommandSurface(deviceId, RemoteAccessTunnelValidationStatus.TunnelClosed);
        });
    }

    /// <summary>
    /// A tunnel opened or moved: the roster follows, and a command already shown for that device
    /// takes the new command and its remote desktop bridge the new port and login name.
    /// </summary>
    private void RemoteTunnelStateChanged(object? sender, RemoteTunnelStateChangedEventArgs e)
    {
        RunOnUiThread(() =>
        {
            ApplyTunnelStateToRoster();
            // While a tunnel is still opening the command panel is hidden; the connect fills the guide itself.
            if (!RemoteAccessGuideOverlay.IsVisible || !RemoteAccessCommandPanel.IsVisible
                || _remoteAccessShownInvalidation is not null
                || !string.Equals(_remoteAccessCommandDeviceId, e.DeviceId, StringComparison.OrdinalIgnoreCase)
                || _remoteAccess.TunnelState(e.DeviceId) is not { } state)
                return;
            RemoteAccessCommandTextBox.Text = state.SshCommand;
            var device = _devices.FirstOrDefault(d => string.Equals(d.DeviceId, e.DeviceId, StringComparison.OrdinalIgnoreCase));
            if (_remoteDesktopBridgeSession is not null && device is not null
                && RestoreRemoteDesktopBridgeSession(e, device) is { } bridge)
            {
                _remoteDesktopBridgeSession = bridge;
                _remoteAccessCommandBridgeSession = bridge;
                RefreshRemoteDesktopBridge();
            }
        });
    }
}
