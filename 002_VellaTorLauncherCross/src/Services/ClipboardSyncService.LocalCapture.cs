using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// Writes a received payload to the local clipboard: plain text as text (the only form the
    /// isolated test clipboard takes), anything richer as the whole bundle.
    /// </summary>
    internal static Task WriteReceivedBundleAsync(IClipboard clipboard, ClipboardBundle bundle)
        => !bundle.IsRich && !bundle.IsImage
            ? WriteLocalTextAsync(clipboard, bundle.PlainText)
            : WriteLocalBundleAsync(clipboard, bundle);
}
