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
}
