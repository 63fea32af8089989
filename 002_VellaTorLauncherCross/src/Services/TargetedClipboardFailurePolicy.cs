namespace VellaTor.Launcher.Cross.Services;

/// <summary>Clipboard state of one send target, as the targeted clipboard failure text reads it.</summary>
internal sealed record ClipboardCapability(string DeviceName, bool ClipboardEnabled, bool E2eReady, bool? E2eSupported);

/// <summary>Which targeted clipboard failures name blocking devices and which may be retried.</summary>
internal static class TargetedClipboardFailurePolicy
{
    /// <summary>Reasons that mean the target itself is gone; sending again cannot help.</summary>
    internal static readonly IReadOnlySet<string> PermanentTargetReasons = new HashSet<string>(StringComparer.Ordinal)
    {
        "target_device_revoked",
        "target_device_not_found",
        "target_not_found",
        "target_revoked",
    };

    // Reasons the user has to fix first (sign in, shorten the note, take a new snapshot, ...).
    private static readonly HashSet<string> NeedsUserAction = new(StringComparer.Ordinal)
    {
        "authentication_required",
        "account_e2e_policy_auth_required",
        "clipboard_disabled",
        "http_409_clipboard_disabled",
        "target_unsupported_format",
        "clipboard_snapshot_cleared",
        "note_too_long",
        "server_url_invalid",
    };

    /// <summary>
    /// Names of devices that keep account clipboard encryption from being ready: clipboard on, and
    /// end-to-end either unsupported or not ready yet (unknown support counts by readiness). Blank names are skipped.
    /// </summary>
    internal static IReadOnlyList<string> DevicesBlockingAccountE2e(IEnumerable<ClipboardCapability> devices)
        => devices
            .Where(device => device.ClipboardEnabled && (device.E2eSupported == false || !device.E2eReady))
            .Select(device => device.DeviceName?.Trim() ?? string.Empty)
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>"http_4xx..." refusals other than 408 and 429 are final answers from the relay.</summary>
    internal static bool IsPermanentHttpRefusal(string? reason)
    {
        if (reason is null || !reason.StartsWith("http_", StringComparison.Ordinal) || reason.Length < 8) return false;
        if (!int.TryParse(reason.AsSpan(5, 3), out var status)) return false;
        return status is >= 400 and < 500 and not 408 and not 429;
    }

    /// <summary>Retry is offered only when sending the same snapshot again could succeed.</summary>
    internal static bool AllowsRetry(string? reason, bool blockedByNamedDevice)
        => !blockedByNamedDevice
           && (reason is null
               || !PermanentTargetReasons.Contains(reason)
                  && !IsPermanentHttpRefusal(reason)
                  && !NeedsUserAction.Contains(reason));
}
