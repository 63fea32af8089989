using Avalonia.Controls;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Writes text to this window's clipboard; false when there is none or the write fails.
    private async Task<bool> CopyTextToClipboardAsync(string text)
    {
        try
        {
            return TopLevel.GetTopLevel(this)?.Clipboard is { } clipboard &&
                await ClipboardCopy.TrySetTextAsync(clipboard, text);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
