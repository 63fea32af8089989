namespace VellaTor.Launcher.Cross;

// The device roster's tunnel marks, read back from the remote-access service.
public partial class MainWindow
{
    /// <summary>Marks each roster device whose SSH tunnel is open, clears the rest, and repaints the Devices page.</summary>
    private void ApplyTunnelStateToRoster()
    {
        foreach (var device in _devices)
            device.HasOpenTunnel = _remoteAccess.IsTunnelOpen(device.DeviceId);
        RefreshDevicesView();
    }
}
