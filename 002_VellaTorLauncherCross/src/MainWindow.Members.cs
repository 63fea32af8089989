namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Avalonia.Controls.Window
{
    internal readonly partial struct SyncAttentionTarget
    {
        // Backing fields of FolderId, DisplayName, Reason, Summary, AffectedFolderCount, FolderIds.
        private readonly string _folderId;
        private readonly string _displayName;
        private readonly string _reason;
        private readonly string _summary;
        private readonly int _affectedFolderCount;
        private readonly IReadOnlyList<string>? _folderIds;
    }
}
