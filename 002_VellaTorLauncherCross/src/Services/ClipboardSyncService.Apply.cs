using Avalonia.Input;
using Avalonia.Input.Platform;
using VellaTor.Core.Clipboard;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>Writes a rich bundle with the remote marker; the write stops once the operation or token lapses.</summary>
    private Task WriteRichClipboardAsync(IClipboard clipboard, ClipboardBundle bundle, CancellationToken cancellationToken) =>
        WriteLocalBundleAsync(clipboard, bundle, null, NativeClipboardGuard(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequireCurrentClipboardOperation();
        }));

    private Task<bool> VerifyAppliedRichClipboardAsync(IClipboard clipboard, ClipboardBundle bundle) =>
        VerifyAppliedClipboardBundleAsync(clipboard, bundle);

    private Task SetClipboardTextAsync(IClipboard clipboard, string text, CancellationToken cancellationToken) =>
        WriteLocalTextAsync(clipboard, text, null, NativeClipboardGuard(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequireCurrentClipboardOperation();
        }));

    private Task PublishClipboardImageAsync(IClipboard clipboard, ClipboardImagePublication image, CancellationToken cancellationToken) =>
        image.PublishAsync(clipboard, NativeClipboardGuard(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequireCurrentClipboardOperation();
        }));

    /// <summary>The plain text the clipboard holds after a write (the isolated backend's text in QA mode).</summary>
    private async Task<string?> ReadAppliedTextAsync(IClipboard clipboard) =>
        IsolatedClipboardBackend.IsEnabled
            ? IsolatedClipboardBackend.TryGetText()
            : await ClipboardReadScope.ReadTextAsync(clipboard);

    /// <summary>
    /// The plain text of a snapshot: the isolated backend's text in QA mode, else the captured
    /// transfer's text, else a native pasteboard read already taken, else a fresh clipboard read.
    /// </summary>
    private static async Task<string?> ReadLocalSnapshotTextAsync(
        IClipboard clipboard, IAsyncDataTransfer? data, MacPasteboardTextBridge.TextRead? nativeRead)
    {
        if (IsolatedClipboardBackend.IsEnabled)
            return IsolatedClipboardBackend.TryGetText();
        if (data is not null)
            return await data.TryGetTextAsync();
        if (nativeRead is { Succeeded: true } read)
            return read.Text;
        return await ClipboardReadScope.ReadTextAsync(clipboard);
    }
}
