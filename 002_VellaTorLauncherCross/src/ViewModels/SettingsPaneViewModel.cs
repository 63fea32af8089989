using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>The clipboard part of the settings pane: what it can undo on the clipboard service.</summary>
internal sealed class SettingsPaneViewModel(ClipboardSyncService clipboard)
{
    /// <summary>Clears the copy waiting to be sent; true when one was cleared.</summary>
    public bool ClearPendingCopy() => clipboard.ClearPendingLocalCopy();
}

/// <summary>What the incoming side shows for the current account: its clipboard settings.</summary>
internal sealed class IncomingViewModel(SettingsPaneViewModel clipboard)
{
    public SettingsPaneViewModel Clipboard { get; } = clipboard;
}
