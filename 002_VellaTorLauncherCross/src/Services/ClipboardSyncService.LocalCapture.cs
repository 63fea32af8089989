using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// Reads the local clipboard into one bundle for a manual send. Null once <paramref name="isCurrent"/>
    /// turns false or the clipboard offers nothing; a rich format the bundle could not keep is
    /// reported as discarded (plain text kept).
    /// </summary>
    internal static async Task<LocalClipboardCaptureResult?> CaptureLocalBundleAsync(
        IClipboard clipboard, Func<bool> isCurrent, ManualCaptureDiagnostics diagnostics)
    {
        diagnostics.Advance(ManualCaptureStage.ReadFormats);
        using var read = await ClipboardReadScope.OpenAsync(clipboard);
        if (read.Data is not { } data || !isCurrent())
            return null;
        var formats = data.Formats.Select(format => format.Identifier).ToArray();
        diagnostics.Advance(ManualCaptureStage.ReadContent);
        var bundle = await TryCaptureTextBundleAsync(clipboard, data, imageAvailable: false, plainOnly: false,
            useNativeText: data.Items.Count <= 1);
        if (!isCurrent())
        {
            bundle?.Dispose();
            return null;
        }
        diagnostics.Advance(ManualCaptureStage.Encode);
        var richOffered = !IsolatedClipboardBackend.IsEnabled && HasNativeHtmlFormat(formats, CurrentClipboardPlatform());
        var richDiscarded = richOffered && bundle is { IsRich: false };
        return LogRichDiscard(new LocalClipboardCaptureResult(bundle, richDiscarded, richDiscarded ? "rich_unreadable" : null));
    }

    /// <summary>
    /// Writes a received payload to the local clipboard: plain text as text (the only form the
    /// isolated test clipboard takes), anything richer as the whole bundle.
    /// </summary>
    internal static Task WriteReceivedBundleAsync(IClipboard clipboard, ClipboardBundle bundle)
        => !bundle.IsRich && !bundle.IsImage
            ? WriteLocalTextAsync(clipboard, bundle.PlainText)
            : WriteLocalBundleAsync(clipboard, bundle);
}
