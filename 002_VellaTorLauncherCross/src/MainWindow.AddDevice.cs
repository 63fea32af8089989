using Avalonia.Controls;
using Avalonia.Input.Platform;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Where the latest attention-bearing action sent its content.
    private enum AttentionStage
    {
        ClipboardSend,
    }

    private int _attentionDestinationGeneration;
    private AttentionStage? _attentionDestinationStage;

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

    // Starts a new attention destination; every earlier one is superseded.
    private int BeginAttentionDestination(AttentionStage stage)
    {
        _attentionDestinationStage = stage;
        return ++_attentionDestinationGeneration;
    }

    /// <summary>
    /// Clears the clipboard if it still holds the copied add-device link and no newer destination
    /// began meanwhile; anything the user copied since is left alone.
    /// </summary>
    private async Task RevokeAddDeviceClipboardAsync(string link, int generation)
    {
        if (TopLevel.GetTopLevel(this)?.Clipboard is not { } clipboard) return;
        try
        {
            var text = await clipboard.TryGetTextAsync();
            if (_isClosing || generation != _attentionDestinationGeneration
                || _attentionDestinationStage != AttentionStage.ClipboardSend
                || !string.Equals(text, link, StringComparison.Ordinal))
                return;
            await clipboard.ClearAsync();
        }
        catch (Exception)
        {
            // The platform clipboard may refuse a read or clear; the link then simply stays copied.
        }
    }
}
