using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Keeps the code window of a grant this device sealed open until the joining device imported
/// the grant (or declined its code), the window closes, the account changes or the polls run out.
/// </summary>
internal static class DeviceGrantCompletionWatch
{
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

    public static async Task<DeviceGrantWatchEnd> WatchSentGrantAsync(
        Func<CancellationToken, Task<ContactClipboardWireResult<ContactClipboardDeviceGrantDto>>> readState,
        IOwnDeviceKeyCodeWindow window,
        Func<bool> isCurrent,
        Action<IOwnDeviceKeyCodeWindow> closeCodeIfShowing,
        Action<string> showMismatch,
        string? joiningDeviceName,
        Func<TimeSpan, CancellationToken, Task> delay,
        int maxPolls,
        CancellationToken cancellationToken)
    {
        for (var poll = 0; poll < maxPolls; poll++)
        {
            await delay(PollEvery, cancellationToken);
            if (!isCurrent()) return DeviceGrantWatchEnd.Retired;
            if (!window.IsOpen) return DeviceGrantWatchEnd.Closed;
            var state = await readState(cancellationToken);
            if (!isCurrent()) return DeviceGrantWatchEnd.Retired;
            if (!state.Succeeded)
            {
                // A relay without the grant (or without grants) cannot tell completion; transient misses poll on.
                if (state.Error is { Retryable: false }) return DeviceGrantWatchEnd.Unsupported;
                continue;
            }
            switch (state.Value?.State)
            {
                case "imported":
                    closeCodeIfShowing(window);
                    return DeviceGrantWatchEnd.Completed;
                case "declined":
                    closeCodeIfShowing(window);
                    if (EndMessage(DeviceGrantWatchEnd.DeclinedCodeMismatch, joiningDeviceName) is { } message)
                        showMismatch(message);
                    return DeviceGrantWatchEnd.DeclinedCodeMismatch;
            }
        }
        return DeviceGrantWatchEnd.TimedOut;
    }

    /// <summary>What the user is told when a watch ends; null when the end needs no message.</summary>
    public static string? EndMessage(DeviceGrantWatchEnd end, string? joiningDeviceName) => end switch
    {
        DeviceGrantWatchEnd.DeclinedCodeMismatch => string.IsNullOrWhiteSpace(joiningDeviceName)
            ? Loc.T("ContactDeviceGrant_CodeMismatchUnnamed")
            : Loc.TF("ContactDeviceGrant_CodeMismatch", joiningDeviceName),
        _ => null,
    };
}
