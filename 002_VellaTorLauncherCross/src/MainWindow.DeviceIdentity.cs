using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

// This device's identity against the account session it runs on.
public partial class MainWindow
{
    // The add-device link minted last; cleared whenever the link is retired or the account changes.
    private DeviceLinkValue? _lastDeviceLinkMint;

    /// <summary>
    /// Checks that the account session was issued to this device's own identity. A missing session
    /// blocks transiently; a session of another (real) device id blocks as an identity failure.
    /// Returns whether sync may run.
    /// </summary>
    private async Task<bool> EnsureUniqueLocalDeviceIdentityAsync()
    {
        var generation = _accountGeneration.Capture();
        var session = await Task.Run(() => _auth.ReadAccountSession());
        if (!_accountGeneration.IsCurrent(generation))
            return false;
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken))
        {
            _deviceIdentityBlocked = true;
            SetDeviceIdentityBlockedReason("verified account session unavailable", recordFailure: false);
            return false;
        }

        var sessionDevice = string.IsNullOrWhiteSpace(session.DeviceId) || AuthTokenService.IsPlaceholderDeviceId(session.DeviceId)
            ? null
            : session.DeviceId;
        // A device without an id takes the one its session was issued to, or a fresh one.
        if (string.IsNullOrWhiteSpace(_deviceId))
        {
            _deviceId = sessionDevice ?? Guid.NewGuid().ToString("N");
            SaveSettings();
        }
        if (sessionDevice is not null && !string.Equals(sessionDevice, _deviceId, StringComparison.Ordinal))
        {
            _deviceIdentityBlocked = true;
            SetDeviceIdentityBlockedReason("account session belongs to device " + sessionDevice + ", not this device " + _deviceId);
            return false;
        }

        _deviceIdentityBlocked = false;
        _deviceIdentityBlockedReason = null;
        DiagLog.Ok("AUTH", "device identity confirmed device=" + _deviceId);
        RefreshDeviceSyncBanner();
        return true;
    }
}
