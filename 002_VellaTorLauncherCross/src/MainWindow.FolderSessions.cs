namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    private FolderEntryLookup? _folderSessionLookup;

    /// <summary>The configured folders, looked up by folder id or local path (startup preparation reads it off the UI thread).</summary>
    private FolderEntryLookup _folderSessions => _folderSessionLookup ??= new FolderEntryLookup(() => _folders.ToArray());

    private sealed class FolderEntryLookup(Func<FolderEntry[]> snapshot)
    {
        public FolderEntry? Get(string folderIdOrPath)
        {
            if (string.IsNullOrWhiteSpace(folderIdOrPath)) return null;
            var pathComparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            return snapshot().FirstOrDefault(folder =>
                string.Equals(folder.FolderId, folderIdOrPath, StringComparison.Ordinal)
                || string.Equals(folder.LocalPath?.Trim(), folderIdOrPath.Trim(), pathComparison));
        }
    }
}
