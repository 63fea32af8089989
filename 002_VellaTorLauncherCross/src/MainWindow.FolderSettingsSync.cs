namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Another writer changed the stored folder list: the window takes the stored folders back
    // (normalized) instead of keeping its own view.
    private void SynchronizeFoldersFromSettings()
    {
        if (_settingsService.Raw?.Folders is { } stored)
            _folders = NormalizeFolderEntries(stored);
    }
}
