using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross;

// This device's identity block and the Devices page roster.
public partial class MainWindow
{
    private readonly string _platformName = LauncherHelpers.GetPlatformName();
    private string? _deviceIdentityBlockedReason;
    // A block not recorded as an identity failure (the verified session was momentarily
    // unavailable) is transient: the banner then reads as a reachability problem.
    private bool _deviceIdentityBlockTransient;

    private bool IsDeviceIdentityBlockTransient => _deviceIdentityBlocked && _deviceIdentityBlockTransient;

    private void SetDeviceIdentityBlockedReason(string reason, bool recordFailure = true)
    {
        _deviceIdentityBlockedReason = reason;
        _deviceIdentityBlockTransient = !recordFailure;
        if (recordFailure)
            DiagLog.Fail("AUTH", "device-identity", reason);
    }

    /// <summary>Tells the user sync is held because this device's identity is blocked, and repaints the banner.</summary>
    private void ReportDeviceIdentityBlocked()
    {
        DiagLog.Warn("AUTH", "device identity blocked: " + (_deviceIdentityBlockedReason ?? "identity validation did not complete"));
        AppendUserLog(Loc.T("Main_DeviceIdentityBlocked"));
        RefreshDeviceSyncBanner();
    }

    /// <summary>Hands the current roster and this device's name, platform and presence to the Devices page.</summary>
    private void RefreshDevicesView() =>
        _devicesView?.LoadDevices(_devices, _deviceId ?? string.Empty, _deviceName ?? string.Empty, _platformName, _thisDeviceOnline);
}
