/*
 * Walks the tree depth-first with an explicit stack, sorting each listed entry into the
 * collections that become the snapshot, all keyed by full path with ordinal comparison. The store
 * is handed over as the method group CreateScanSnapshot and is not called during the walk.
 * Cancellation is checked before each directory and each child, so a canceled walk throws rather
 * than returning a partial snapshot.
 */
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Builds a folder's scan snapshot in one walk: the syncable files with their size and write
/// time, the folders, the directory markers present, and the names in each folder that collide
/// under another spelling. Links are never followed, excluded folders are pruned whole, and a
/// folder that cannot be read is recorded as an unknown subtree so no deletes are inferred from
/// it. The local-state half is read from the store only when first used.
/// </summary>
internal static class LocalFolderScanSnapshotBuilder
{
    public static LocalFolderScanSnapshot BuildFast(
        string rootFolder,
        LocalStateStore stateStore,
        long filesystemGeneration,
        CancellationToken cancellationToken,
        string markerFileName,
        Func<string, (bool Excluded, string Reason)> isExcluded)
    {
        // Normalizing the root makes every pushed and recorded path absolute, since each one comes
        // from FullName of a child of this root.
        var root = Path.GetFullPath(rootFolder);
        var telemetry = new ScanTraversalTelemetry();
        var files = new List<string>();
        var directories = new List<string>();
        var unknownSubtrees = new List<string>();
        var fileStats = new Dictionary<string, ScannedFileMetadata>(StringComparer.Ordinal);
        var markers = new HashSet<string>(StringComparer.Ordinal);
        // Holds only directories whose listing succeeded; a directory that lands in
        // unknownSubtrees never appears here.
        var enumerated = new HashSet<string>(StringComparer.Ordinal);
        var collisions = new Dictionary<string, Dictionary<string, string[]>>(StringComparer.Ordinal);
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();
            FileSystemInfo[] children;
            try
            {
                children = new DirectoryInfo(directory).GetFileSystemInfos();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                telemetry.EnumerationErrors++;
                unknownSubtrees.Add(directory);
                continue;
            }
            enumerated.Add(directory);
            // Collisions come from the raw listing, before links and exclusions are skipped, so an
            // excluded or linked entry still counts toward a group; only groups of two or more
            // names are kept.
            var variants = children
                .GroupBy(child => CaseVariantCollision.NameIdentity(child.Name), StringComparer.Ordinal)
                .Where(group => group.Count() > 1)
                .ToDictionary(group => group.Key, group => group.Select(child => child.Name).ToArray(), StringComparer.Ordinal);
            if (variants.Count > 0) collisions[directory] = variants;

            foreach (var child in children)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The link check runs before the exclusion check, so a linked directory is counted
                // as pruned without a reason and is never pushed.
                if (SyncTraversalGuard.ShouldSkipReparsePoint(child.FullName, telemetry))
                {
                    if (child is DirectoryInfo) telemetry.PrunedDirectories++;
                    continue;
                }
                var (excluded, reason) = isExcluded(child.FullName);
                if (child is DirectoryInfo)
                {
                    if (excluded)
                    {
                        telemetry.PrunedDirectories++;
                        telemetry.AddPruned(reason);
                        continue;
                    }
                    directories.Add(child.FullName);
                    // Pushing instead of recursing keeps deep trees off the call stack; a
                    // subfolder that later fails to list is in both directories and
                    // unknownSubtrees.
                    pending.Push(child.FullName);
                    continue;
                }
                // Excluded files are counted as visited too, so VisitedFiles can exceed
                // SyncableFiles.
                telemetry.VisitedFiles++;
                if (excluded)
                {
                    telemetry.ExcludedFiles++;
                    telemetry.AddExcluded(reason, child.Name);
                    continue;
                }
                var file = (FileInfo)child;
                files.Add(file.FullName);
                fileStats[file.FullName] = new ScannedFileMetadata(file.Length, file.LastWriteTimeUtc.Ticks);
                // Only the marker name is matched ignoring case; every other comparison here is
                // ordinal.
                if (string.Equals(file.Name, markerFileName, StringComparison.OrdinalIgnoreCase))
                    markers.Add(file.FullName);
            }
        }
        telemetry.SyncableFiles = files.Count;
        return new LocalFolderScanSnapshot(
            stateStore.CreateScanSnapshot,
            files,
            directories,
            unknownSubtrees,
            telemetry,
            filesystemGeneration,
            fileStats,
            markers,
            enumerated,
            collisions);
    }
}
