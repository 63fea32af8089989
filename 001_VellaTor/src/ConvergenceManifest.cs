/// <summary>
/// Builds the settled folder digest and its manifest from synced local-state rows.
/// </summary>
internal static class ConvergenceManifest {
    /// <summary>
    /// Compute the proof digest only at an observed-idle boundary. Post-pull
    /// cursor results may still carry older mutations; `getChanges` ending
    /// false proves only API pagination and must never stand in for idle.
    /// </summary>
    public static VellaTor.Core.Sync.FolderDigestResult? ComputeDigestWhenSettled(
        bool atRest,
        bool usedCursorApi,
        int receivedChanges,
        Func<VellaTor.Core.Sync.FolderDigestResult> compute) {
        // Some endpoints reject files-list cursors entirely; their completed
        // owner replay is the finality signal. Still keep a fresh non-empty
        // cursor result open for another idle boundary rather than hashing
        // across a page seam.
        if (!atRest || (usedCursorApi && receivedChanges > 0)) return null;
        // Example: atRest true with the cursor API and 3 received changes returns null. The same
        // state without the cursor API computes the digest.
        return compute();
    }

    public static List<VellaTor.Core.Sync.FolderManifestEntry> Build(
        IEnumerable<LocalStateEntry> rows,
        Func<string, bool> isExcluded,
        Func<string, long?> resolveOnDiskSize) {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(isExcluded);
        ArgumentNullException.ThrowIfNull(resolveOnDiskSize);

        var manifest = new List<VellaTor.Core.Sync.FolderManifestEntry>();
        foreach (var row in rows) {
            // Rows that were never synced carry no hash and stay out of the manifest.
            if (row.LastSyncedHash is null) continue;
            // Same-size Edit-wins may retain an older last_synced_hash while
            // local preservation becomes authoritative. Digesting that row as
            // onDisk would make this device's settled fingerprint omit a local
            // gap recipients still need. Skipping is safe: the identities that
            // actually changed still enroll under their (path,hash,size) keys.
            if (row.PreservedLocal) continue;
            // Backslashes become '/', so exclusion and manifest paths match across platforms.
            var relativePath = row.RelativePath.Replace('\\', '/');
            if (isExcluded(relativePath)) continue;
            // Size comes from the row, then from disk, then falls back to 0, for example for a
            // missing file with no recorded size.
            long size = row.SizeBytes ?? resolveOnDiskSize(relativePath) ?? 0;
            manifest.Add(new VellaTor.Core.Sync.FolderManifestEntry(
                relativePath, size, row.LastSyncedHash));
        }
        return manifest;
    }
}
