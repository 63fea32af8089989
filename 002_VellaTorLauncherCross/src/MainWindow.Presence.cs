using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Presence reads and the identity re-check a reachable relay wakes.
public partial class MainWindow
{
    /// <summary>Which devices of a folder take its updates automatically: the enabled ones.</summary>
    internal static class FolderAutoUpdatePolicy
    {
        internal static string[] EnabledDeviceIds(FolderSubscriptions subscriptions)
            => subscriptions.Devices
                .Where(device => device.Enabled && !string.IsNullOrWhiteSpace(device.DeviceId))
                .Select(device => device.DeviceId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
    }

    /// <summary>
    /// The relay answers again: a device identity check that ended blocked only for want of the
    /// relay runs again. A check in flight, or one that passed or was refused outright, stays.
    /// </summary>
    private void WakeIdentityRevalidation()
    {
        if (_isClosing || !IsDeviceIdentityBlockTransient) return;
        if (_deviceIdentityReadyTask is { IsCompleted: false }) return;
        DiagLog.Step("AUTH", "relay reachable again; re-running the device identity check");
        _deviceIdentityReadyTask = EnsureUniqueLocalDeviceIdentityAsync();
    }
}
