namespace VellaTor.Agent;

/// <summary>
/// Coordinates a planned local Content copy with scan deduplication, as one
/// value. The plan holds the same pending Content the local Scan enumerates,
/// records every planned transfer, and answers the one question the Scan asks:
/// is this pending Content part of the copy that already happened?
///
/// Built from durable Content before each planning claim. Atomics and deletes
/// remain authoritative while Peer absence is held; an untransferred Content
/// Conflict may be replaced by a Peer delete so either side can resolve it.
/// </summary>
internal sealed class PendingContentPlan
{
    /// <summary>
    /// Case-insensitive, so paths differing only in case share one entry.
    /// </summary>
    private readonly HashSet<string> _paths = new(StringComparer.OrdinalIgnoreCase);

    public PendingContentPlan(IEnumerable<string> durablePendingPaths)
    {
        foreach (var path in durablePendingPaths)
            if (!string.IsNullOrWhiteSpace(path)) _paths.Add(Normalize(path));
    }

    /// <summary>Files and bytes the planning committed to transferring; readable once planning ends.</summary>
    public int FileCount { get; private set; }

    public long ByteCount { get; private set; }

    /// <summary>
    /// FileCount grows on every call, even for a path already in the set. Negative sizes add 0
    /// bytes.
    /// </summary>
    public void AddPlannedFile(string relativePath, long size)
    {
        _paths.Add(Normalize(relativePath));
        FileCount++;
        ByteCount += Math.Max(0, size);
    }

    /// <summary>
    /// Present files withheld because their complete Peer absence has not been
    /// confirmed. Save/Content Conflicts remain queued and uncounted; their Peer
    /// deletes are a separate durable Sync decision.
    /// </summary>
    public int HeldAbsentFileCount { get; private set; }
    public long HeldAbsentByteCount { get; private set; }

    public void AddHeldAbsentFile(string relativePath, long size)
    {
        _paths.Add(Normalize(relativePath));
        HeldAbsentFileCount++;
        HeldAbsentByteCount += Math.Max(0, size);
    }

    public static bool IsHeldLocalAbsence(
        int? localVersion, int relayVersion, bool localFileExists, bool absenceHeld) =>
        localVersion is > 0 && !localFileExists && absenceHeld;

    /// <summary>
    /// Exact-path delete holds already paired with a present scanned new name.
    /// These entries stay outstanding until their destination commits, but an
    /// in-progress Content transfer of that destination represents them. Plain
    /// deletes and source deletes with unrelated present bytes remain counted.
    /// </summary>
    public static SyncableInventory HeldAbsentInventory(
        IEnumerable<(string Path, string Kind, string RelatedPath)> holds,
        Func<string, LocalStateEntry?> state,
        Func<string, bool> fileExists,
        Func<string, bool>? scanned = null,
        Func<string, LocalStateEntry, long?>? unrecordedSize = null)
    {
        // Deduplication is ordinal after normalization, so "A/x" and "a/x" are counted separately
        // here.
        var seenPaths = new HashSet<string>(StringComparer.Ordinal);
        var files = 0;
        long bytes = 0;
        foreach (var hold in holds)
        {
            // Every row is durable Pending Sync – Delete, including source-only
            // and destination-absent Local/Peer delete Conflicts. One path may
            // legitimately carry both inbound and outbound rows; count it once.
            if (hold.Kind is not ("delete" or "rename-source-delete" or "remote-rename-source"))
                continue;
            var path = Normalize(hold.Path);
            if (path.Length == 0 || IsDirectoryMarker(path) || !seenPaths.Add(path)) continue;
            // Without a scanned callback, plain existence on disk stands in for having been
            // scanned.
            if (RepresentedByPresentNewName(
                    path, hold.Kind, hold.RelatedPath, scanned ?? fileExists, state)) continue;
            var entry = state(path);
            // Counts only paths synced at least once and now missing from disk.
            if (entry?.LastSyncedHash is null || fileExists(path)) continue;
            files++;
            // Uses the recorded size first, then the callback, then 0.
            long recordedBytes = entry.SizeBytes ?? unrecordedSize?.Invoke(path, entry) ?? 0;
            bytes += Math.Max(0, recordedBytes);
        }
        return new(files, bytes);
    }

    public static bool RepresentedByPresentNewName(
        string relativePath, string kind, string? relatedPath,
        Func<string, bool> scanned,
        Func<string, LocalStateEntry?> state)
    {
        // A destination equal to the source under ordinal comparison is never a rename.
        if (string.IsNullOrWhiteSpace(relatedPath)) return false;
        var path = Normalize(relativePath);
        var destination = Normalize(relatedPath);
        if (destination.Length == 0 ||
            string.Equals(destination, path, StringComparison.Ordinal) ||
            !scanned(destination)) return false;

        // True only while the replacement name's own durable Content hold is
        // present. Acknowledgement removes it, making the tombstone-only absence
        // represented so the row is not double-counted after commit.
        if (string.Equals(destination, path, StringComparison.OrdinalIgnoreCase))
            return true;
        // Otherwise only a source delete whose destination has never been synced is represented.
        return kind == "rename-source-delete" &&
               state(destination)?.LastSyncedHash is null;
    }

    /// <summary>
    /// Converts scan-observed work and planned copy aggregates into one inventory.
    /// Planning-time held absences and durable current absence describe the same
    /// tombstones; pair the scan with the larger set, never both.
    /// </summary>
    public static SyncableInventory LocalInventory(
        int scannedFiles, long scannedBytes,
        PendingContentPlan plan, SyncableInventory heldAbsent) =>
        new(
            scannedFiles + Math.Max(plan.HeldAbsentFileCount, heldAbsent.FileCount),
            scannedBytes + Math.Max(plan.HeldAbsentByteCount, heldAbsent.TotalBytes));

    /// <summary>
    /// Matches a marker at the root or as the last segment, in any case.
    /// </summary>
    private static bool IsDirectoryMarker(string path) =>
        path.Equals(".vellator.dir", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith("/.vellator.dir", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether a directory marker should be materialized given the planned paths.</summary>
    public bool ShouldMaterialize(string markerRelativePath) =>
        DirectoryMarkerPolicy.ShouldMaterialize(markerRelativePath, _paths);

    /// <summary>
    /// Example: "\\a\\b" becomes "a/b". Case and surrounding whitespace are kept.
    /// </summary>
    private static string Normalize(string path) => path.Replace('\\', '/').TrimStart('/');
}
