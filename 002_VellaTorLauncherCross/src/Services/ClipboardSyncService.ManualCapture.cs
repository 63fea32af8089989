using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// The send panel's capture of the local clipboard: an image, or text (rich when it has HTML).
    /// A rich flavour that is too large or malformed is dropped for the plain text, and the result
    /// says so. Null when the capture was superseded (isCurrent false) or the clipboard is empty.
    /// </summary>
    internal static async Task<LocalClipboardCaptureResult?> CaptureLocalBundleAsync(
        IClipboard clipboard, Func<bool> isCurrent, ManualCaptureDiagnostics diagnostics)
    {
        diagnostics.Advance(ManualCaptureStage.ReadFormats);
        using var scope = await ClipboardReadScope.OpenAsync(clipboard);
        if (!isCurrent()) return null;
        diagnostics.Advance(ManualCaptureStage.ReadContent);
        var png = await TryReadSnapshotImagePngAsync(clipboard);
        if (!isCurrent()) return null;
        var data = scope.Data;
        if (data is null)
            return png is null ? null : new LocalClipboardCaptureResult(ClipboardBundle.CreateImage(png), false, null);

        ClipboardBundle? text;
        var discarded = false;
        string? reason = null;
        var useNativeText = data.Items.Count <= 1;
        try
        {
            text = await TryCaptureTextBundleAsync(clipboard, data, png is not null, plainOnly: false, useNativeText);
        }
        catch (Exception ex) when (ex is ClipboardBundleTooLargeException or ClipboardBundleFormatException)
        {
            discarded = true;
            reason = ex is ClipboardBundleTooLargeException ? "too_large" : "invalid_html";
            text = await TryCaptureTextBundleAsync(clipboard, data, png is not null, plainOnly: true, useNativeText);
        }
        if (!isCurrent())
        {
            text?.Dispose();
            return null;
        }
        diagnostics.Advance(ManualCaptureStage.Encode);
        var choice = ClipboardSharingPolicy.ChooseSnapshot(
            png is not null, !string.IsNullOrEmpty(text?.PlainText), text?.IsRich == true, ClipboardSharingPolicy.IsBareUri(text?.PlainText));
        if (choice == ClipboardSnapshotChoice.Image)
        {
            text?.Dispose();
            return new LocalClipboardCaptureResult(ClipboardBundle.CreateImage(png!), discarded, reason);
        }
        return LogRichDiscard(new LocalClipboardCaptureResult(text, discarded, reason));
    }
}
