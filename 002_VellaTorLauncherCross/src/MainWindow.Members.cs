/*
 * Holds the private storage of the window's nested sync-attention target, a read-only value whose
 * six fields can be set only during construction.
 */
namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Avalonia.Controls.Window
{
    internal readonly partial struct SyncAttentionTarget
    {
        // Backing fields of FolderId, DisplayName, Reason, Summary, AffectedFolderCount, FolderIds.
        private readonly string gra;
        private readonly string grb;
        private readonly string grc;
        private readonly string grd;
        private readonly int gre;
        /// <summary>
        /// The only nullable field, so code reading it must handle null.
        /// </summary>
        private readonly IReadOnlyList<string>? grf;
    }
}
