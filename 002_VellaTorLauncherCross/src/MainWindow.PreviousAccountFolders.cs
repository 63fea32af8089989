using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Folders of signed-out accounts, kept apart from the current account's folders.
public partial class MainWindow
{
    // Published on the UI thread for path checks made off it; replaced whole, never mutated.
    private PreviousAccountFolderMask _previousAccountFolderMaskSnapshot =
        new(new HashSet<string>(StringComparer.Ordinal), Array.Empty<string>());

    // "path|folderId" pairs already reported as left unsynced.
    private readonly HashSet<string> _reportedLeftBehindFolders = new(StringComparer.Ordinal);

    /// <summary>Whether the path is one of this window's configured folders. UI thread only.</summary>
    private bool IsFolderInUi(string path) =>
        _folders.Any(folder => StarterFolderPlacement.SamePath(folder.LocalPath, path));
}
