using System.Collections.Concurrent;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Folder operation admission, deletion journal and the folder-state helpers around them.
public partial class MainWindow
{
    private readonly FolderOperationCoordinator _folderOperations = new();
    private readonly HashSet<FolderOperationKey> _folderDeletionReads = new();
    private readonly Dictionary<string, bool> _coverageWaitShownByFolder = new(StringComparer.OrdinalIgnoreCase);
    private UiRefreshBatch? _folderStateRefresh;
    private readonly FolderRemovalPersistence _folderRemovalPersistence = new();

    /// <summary>Which agent scan lines may repaint a folder row.</summary>
    private static class FolderScanLatch
    {
        /// <summary>A periodic re-check the agent runs on a settled folder (<c>reason=audit</c>).</summary>
        public static bool IsBackgroundAudit(string line) =>
            line.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Any(token => string.Equals(token, "reason=audit", StringComparison.Ordinal));

        /// <summary>A hold or failure the last report names stays shown; a scan does not paint over it.</summary>
        public static bool MayRepaintForScan(SyncStatusReport? lastReport) =>
            lastReport is null || lastReport.Cause is SyncCause.None or SyncCause.Ok;
    }

    /// <summary>Which contact/folder projections get a row on the Folders page.</summary>
    private static class FolderProjectionRowPolicy
    {
        /// <summary>Folders the user owns or belongs to; pending invitations are shown as invitations.</summary>
        public static bool ShouldInclude(FolderAccessItem folder) =>
            !string.IsNullOrWhiteSpace(folder.FolderId)
            && (folder.IsOwner || folder.MyState is MembershipState.Active or MembershipState.Member or MembershipState.OwnerMirror);
    }
}
