using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private ReceivedFolderSaveCoordinator? _receivedFolderSaveCoordinatorCore;

    private ReceivedFolderSaveCoordinator _receivedFolderSaveCoordinator
        => _receivedFolderSaveCoordinatorCore ??= new ReceivedFolderSaveCoordinator(SaveReceivedFolderSettingAsync);

    /// <summary>Writes the received-files folder into the latest settings; true when the stored settings hold it.</summary>
    private async Task<bool> SaveReceivedFolderSettingAsync(string folder)
    {
        if (_settingsService.Raw is not { } raw) return false;
        await _settingsService.SaveRawAsync(raw with { ReceivedFolder = folder });
        if (!string.Equals(_settingsService.Raw?.ReceivedFolder, folder, StringComparison.Ordinal)) return false;
        // The window receives into the stored folder from now on, and the page takes it as committed.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => OnReceivedFolderSaved(folder));
        return true;
    }
}
