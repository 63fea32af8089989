namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Retires the CALLER's own device row on the server so its previous-account
/// id stops being counted. Shared by sign-in re-home
/// (<see cref="AccountWorkspaceService.SignInAsync"/>) and voluntary
/// sign-out.
///
/// Returns false, after a telemetry notice, when the retirement is skipped
/// for a missing token or server URL, or when the server refuses it.
/// </summary>
public static class DeviceRehomeRetirement
{
    public static async System.Threading.Tasks.Task<bool> TryRetireAsync(
        string serverUrl,
        string accessToken,
        string deviceId,
        System.Action<string> log,
        string reason = "device_rehome",
        System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(serverUrl)
            || string.IsNullOrWhiteSpace(accessToken)
            || string.IsNullOrWhiteSpace(deviceId))
        {
            // Token-less or id-less callers retire nothing. Where a device id
            // exists but no token or server URL does, the previous account
            // keeps a live row, so that case is reported.
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    "Device retirement was skipped because no usable access token or server URL was available; "
                    + "the previous account keeps a live device row and rehomed-transfer recovery stays inert.",
                    category: "launcher",
                    fingerprint: new[] { "device-retirement-skipped-no-token" });
            }
            // Callers get false here just as they do for a server refusal, and cannot tell the two
            // apart.
            return false;
        }

        // Fail-soft: a refused revocation is reported, never thrown.
        var invite = new InviteService(serverUrl, string.Empty, log);
        var result = await invite.RevokeDeviceAsync(deviceId, reason, accessToken, cancellationToken);
        if (!result.IsSuccess)
        {
            // Only the exact, case-sensitive reason "device_sign_out" is reported as sign-out.
            // Every other reason, the default included, is reported as re-home.
            var verb = string.Equals(reason, "device_sign_out", System.StringComparison.Ordinal)
                ? "sign-out"
                : "re-home";
            // The fingerprint carries both the verb and the failure reason, so each failure reason
            // for sign-out and for re-home groups as its own notice.
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"could not retire the previous device identity during {verb} (reason={result.FailureReason})",
                category: "launcher-auth",
                fingerprint: new[] { $"device-{verb}-retire-failed", result.FailureReason.ToString() });
        }
        return result.IsSuccess;
    }
}
