using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

// This device's identity against the account session it runs on.
public partial class MainWindow
{
    // The add-device link minted last; cleared whenever the link is retired or the account changes.
    private DeviceLinkValue? _lastDeviceLinkMint;

    /// <summary>
    /// Checks that the account session was issued to this device's own identity. A missing or
    /// relay-refused session blocks transiently; a session of another device id blocks as an
    /// identity failure. Returns whether sync may run.
    /// </summary>
    private async Task<bool> EnsureUniqueLocalDeviceIdentityAsync()
    {
        var generation = _accountGeneration.Capture();
        var session = await Task.Run(() => _auth.ReadAccountSession());
        if (!_accountGeneration.IsCurrent(generation))
            return false;
        if (string.IsNullOrWhiteSpace(_deviceId))
        {
            _deviceId = Guid.NewGuid().ToString("N");
            SaveSettings();
        }

        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken)
            || !_auth.SessionAllowsRelay(session, _auth.ServerUrl))
        {
            _deviceIdentityBlocked = true;
            SetDeviceIdentityBlockedReason("verified account session unavailable", recordFailure: false);
            return false;
        }

        if (!string.IsNullOrWhiteSpace(session.DeviceId)
            && !string.Equals(session.DeviceId, _deviceId, StringComparison.Ordinal))
        {
            _deviceIdentityBlocked = true;
            SetDeviceIdentityBlockedReason("account session belongs to device " + session.DeviceId + ", not this device " + _deviceId);
            return false;
        }

        _deviceIdentityBlocked = false;
        _deviceIdentityBlockedReason = null;
        DiagLog.Ok("AUTH", "device identity confirmed device=" + _deviceId);
        RefreshDeviceSyncBanner();
        return true;
    }
}
