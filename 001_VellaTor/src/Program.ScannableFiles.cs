/*
 * Walks a sync root and lists the files to scan. Excluded directories and reparse points are
 * pruned during traversal, so their contents are never enumerated. Each surviving file then goes
 * through IsExcluded, and the counts and reasons are recorded in ScanTraversalTelemetry.
 * GetScannableFiles and CaptureLocalFolderScanSnapshot each keep a ProfileSyncExclusion evaluation
 * scope open for their whole pass, and the snapshot hands the same exclusion decision to
 * LocalFolderScanSnapshotBuilder as a callback.
 */
using System.Runtime.Versioning;
using VellaTor.Agent;

partial class Program
{
    internal static IReadOnlyList<string> GetScannableFiles(
        string rootFolder,
        IReadOnlySet<string> excludePatterns,
        ScanTraversalTelemetry telemetry,
        CancellationToken cancellationToken)
    {
        using var exclusionCacheScope = ProfileSyncExclusion.Current.BeginEvaluationScope();
        var files = new List<string>();
        // Enumeration is lazy, so the traversal itself runs inside the exclusion scope opened
        // above.
        foreach (var filePath in EnumerateScannableFiles(rootFolder, excludePatterns, telemetry, cancellationToken))
        {
            if (IsExcluded(filePath, rootFolder, excludePatterns, out var reason))
            {
                telemetry.ExcludedFiles++;
                telemetry.AddExcluded(reason, Path.GetFileName(filePath));
                continue;
            }

            files.Add(filePath);
        }

        telemetry.SyncableFiles = files.Count;
        return files;
    }

    internal static IEnumerable<string> EnumerateScannableFiles(
        string rootFolder,
        IReadOnlySet<string> excludePatterns,
        ScanTraversalTelemetry telemetry,
        CancellationToken cancellationToken)
    {
        // An explicit stack gives a depth-first walk without recursion, so deep trees do not grow
        // the call stack. Output order follows stack order and is not sorted.
        var pending = new Stack<string>();
        pending.Push(rootFolder);

        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();
            string[] childDirectories;
            try
            {
                // An unreadable directory is counted and skipped together with its files; other
                // exception types propagate.
                childDirectories = Directory.GetDirectories(directory);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                telemetry.EnumerationErrors++;
                continue;
            }

            foreach (var childDirectory in childDirectories)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Reparse points are checked before exclusion, so a link is never followed into
                // another tree.
                if (SyncTraversalGuard.ShouldSkipReparsePoint(childDirectory, telemetry))
                {
                    telemetry.PrunedDirectories++;
                    continue;
                }
                // An excluded directory is pruned here, so none of its descendants are visited.
                // Files in kept directories are still filtered individually by the caller.
                if (IsExcluded(
                    childDirectory,
                    rootFolder,
                    excludePatterns,
                    out var prunedReason))
                {
                    telemetry.PrunedDirectories++;
                    telemetry.AddPruned(prunedReason);
                    continue;
                }

                pending.Push(childDirectory);
            }

            string[] files;
            try
            {
                // A failing file listing skips only this directory's files; its subdirectories
                // were already pushed and are still visited.
                files = Directory.GetFiles(directory);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
            {
                telemetry.EnumerationErrors++;
                continue;
            }

            foreach (var filePath in files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (SyncTraversalGuard.ShouldSkipReparsePoint(filePath, telemetry))
                {
                    continue;
                }
                telemetry.VisitedFiles++;
                // Traversal advances only as the caller iterates, so cancellation and unexpected
                // exceptions surface at the caller's loop.
                yield return filePath;
            }
        }
    }

    // Builds the folder snapshot, applying the same per-path exclusion decision as the scan.
    internal static LocalFolderScanSnapshot CaptureLocalFolderScanSnapshot(
        string rootFolder,
        IReadOnlySet<string> excludePatterns,
        LocalStateStore stateStore,
        long filesystemGeneration,
        CancellationToken cancellationToken)
    {
        using var exclusionCacheScope = ProfileSyncExclusion.Current.BeginEvaluationScope();
        // The callback returns whether a path is excluded together with its reason, using an empty
        // reason when it is kept.
        return LocalFolderScanSnapshotBuilder.BuildFast(
            rootFolder,
            stateStore,
            filesystemGeneration,
            cancellationToken,
            ".vellator.dir",
            path => IsExcluded(path, rootFolder, excludePatterns, out var reason)
                ? (true, reason)
                : (false, string.Empty));
    }
}
