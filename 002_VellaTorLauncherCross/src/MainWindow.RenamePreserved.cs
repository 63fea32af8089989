using VellaTor.Core.Localization;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Launcher.Cross;

// The folder detail's reading of the agent's rename-preserved copies listing.
public partial class MainWindow
{
    private static class RenamePreservedNotices
    {
        public static string ServiceRoot(string folderRoot) => SyncPathSafety.ResolveServiceDirectoryPath(folderRoot);

        /// <summary>
        /// The recorded copies, newest first. A copy kept inside the folder whose parent directory
        /// is gone is a parent mismatch; such a notice stays until the user has looked (not dismissible).
        /// </summary>
        public static IReadOnlyList<(RenamePreservedCopyEntry Entry, bool Dismissible, bool ParentMismatch)> Load(string folderRoot)
        {
            var serviceRoot = ServiceRoot(folderRoot);
            return RenamePreservedCopiesListing.Read(serviceRoot)
                .OrderByDescending(entry => entry.PreservedAtUtc)
                .Select(entry =>
                {
                    var target = RevealTarget(folderRoot, entry);
                    var parent = Path.GetDirectoryName(target);
                    var mismatch = !entry.Parked && parent is not null && !Directory.Exists(parent);
                    return (entry, !mismatch, mismatch);
                })
                .ToList();
        }

        public static string Describe(RenamePreservedCopyEntry entry, bool parentMismatch) =>
            Loc.TF(parentMismatch ? "FolderDetail_RenamePreserved_ParentMovedFmt" : "FolderDetail_RenamePreserved_KeptFmt",
                entry.SourceRelativePath, entry.DestinationRelativePath, entry.PreservedRelativePath);

        /// <summary>An active copy is the file inside the folder; a parked copy is under the service root's parked directory.</summary>
        public static string RevealTarget(string folderRoot, RenamePreservedCopyEntry entry) =>
            Path.Combine(entry.Parked
                    ? Path.Combine(ServiceRoot(folderRoot), RenamePreservedCopiesListing.ParkedDirectoryName)
                    : folderRoot,
                entry.PreservedRelativePath.Replace('/', Path.DirectorySeparatorChar));
    }
}
