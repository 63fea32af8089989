using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Where captured clipboard content came from, as far as its markers tell.</summary>
internal enum ClipboardOrigin
{
    Unknown,
    Unmarked,
    AppWritten,
    Local,
    Remote,
}

/// <summary>A history copy-again: success (possibly only as plain text) or a short error code.</summary>
internal sealed record ClipboardHistoryActionResult(bool Succeeded, bool WasPlainTextFallback, string? ErrorCode)
{
    public static ClipboardHistoryActionResult Success { get; } = new(true, false, null);

    public static ClipboardHistoryActionResult PlainTextFallbackSuccess { get; } = new(true, true, null);

    public static ClipboardHistoryActionResult Failure(string errorCode) => new(false, false, errorCode);
}

/// <summary>
/// What a clipboard failure tells the user and the relay-health light: a null message shows
/// nothing, a null health leaves the light as it is.
/// </summary>
internal sealed record ClipboardExceptionHint(bool? RelayHealthy, string? RelayDetail, string? Message);

/// <summary>A local capture: the bundle (null when nothing usable), and whether rich formats were dropped and why.</summary>
internal sealed record LocalClipboardCaptureResult(ClipboardBundle? Bundle, bool RichWasDiscarded, string? DiscardReason);
