using Avalonia.Controls;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// Writing received contact clipboard payloads: platform, paste queue and row tenancy.
public partial class MainWindow
{
    private readonly LauncherPlatform _platform = new();

    private readonly ContactClipboardPasteController _contactClipboardPasteController = new();

    private readonly ContactClipboardPageTenancy _contactClipboardPage = new();

    private readonly ContactClipboardIncomingRegistry _contactClipboardIncomingRegistry = new();

    /// <summary>
    /// Puts a received payload on the local clipboard, then hands it and the paste mode to
    /// <paramref name="written"/>. Nothing is written once the window has no clipboard.
    /// </summary>
    private async Task WriteReceivedClipboardAsync(
        ReceivedClipboardContent content, bool paste, Func<ReceivedClipboardContent, bool, Task> written)
    {
        var clipboard = await Dispatcher.UIThread.InvokeAsync(() => TopLevel.GetTopLevel(this)?.Clipboard);
        if (clipboard is null) return;
        await Dispatcher.UIThread.InvokeAsync(() => ClipboardSyncService.WriteReceivedBundleAsync(clipboard, content.Bundle));
        await written(content, paste);
    }

    /// <summary>
    /// Confirms a received payload now sits on this device's clipboard: its digest is marked so
    /// the next receive of that same payload is not written again (one mark, one skipped write).
    /// False, with nothing marked, once the context went stale or the work was cancelled.
    /// </summary>
    private async Task<bool> ConfirmRetainedContactClipboardTargetAsync(
        TransferOperationContext context, string offerId, ContactClipboardSharedReceipt receipt, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested || string.IsNullOrEmpty(offerId)) return false;
        return await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (cancellationToken.IsCancellationRequested || !IsCurrentTransferContext(context)) return false;
            _contactClipboardSuppressWrite.Add(receipt.PayloadDigestHex);
            return true;
        });
    }
}
