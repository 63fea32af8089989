namespace VellaTor.Launcher.Cross.Services;

internal enum ClipboardHintDelivery
{
    Toast,
    LogOnly,
}

/// <summary>Clipboard problem hints surface as a toast at most once per window; the rest only reach the log.</summary>
internal static class ClipboardHintPolicy
{
    internal static readonly TimeSpan ToastWindow = TimeSpan.FromMinutes(2);

    /// <summary>A toast is due when none was shown yet or the last one is at least a window old.</summary>
    internal static ClipboardHintDelivery Decide(DateTime nowUtc, DateTime lastToastUtc) =>
        lastToastUtc == DateTime.MinValue || nowUtc - lastToastUtc >= ToastWindow
            ? ClipboardHintDelivery.Toast
            : ClipboardHintDelivery.LogOnly;
}
