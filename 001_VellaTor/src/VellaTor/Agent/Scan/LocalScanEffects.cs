using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Local bookkeeping after the relay answered a scan-detected rename: a committed rename moves
/// the synced baseline to the new path; an unconfirmed one releases the old path's baseline so
/// the new path uploads as a new file.
/// </summary>
internal static class CommittedScanRenameBookkeeper
{
    public static CommittedRenameBookkeepingResult Apply(
        LocalStateStore stateStore, LocalStateEntry oldSnapshotEntry, string newRelativePath, int committedVersion,
        string contentHash, long? sizeBytes, long? lastWriteTicks, bool sourceNotFound, string? contentSample)
        => stateStore.ApplyCommittedRenameAtomically(
            oldSnapshotEntry, newRelativePath, committedVersion, contentHash, sizeBytes, lastWriteTicks, sourceNotFound, contentSample);

    /// <summary>
    /// Keeps the old path's version but drops its synced hash, when the row is still the one the
    /// scan saw. The new path is left untouched.
    /// </summary>
    public static CommittedRenameBookkeepingResult ApplyUnconfirmed(
        LocalStateStore stateStore, LocalStateEntry oldSnapshotEntry, string newRelativePath)
    {
        var current = stateStore.Get(oldSnapshotEntry.RelativePath);
        var unchanged = current is not null
            && current.Version == oldSnapshotEntry.Version
            && string.Equals(current.LastSyncedHash, oldSnapshotEntry.LastSyncedHash, StringComparison.Ordinal);
        if (unchanged)
        {
            stateStore.Upsert(oldSnapshotEntry.RelativePath, oldSnapshotEntry.Version, null);
        }

        return new CommittedRenameBookkeepingResult(unchanged, false);
    }
}

/// <summary>How an unauthorized local change is recorded as a held mutation.</summary>
internal static class LocalMutationEffect
{
    /// <summary>Only a source that was tracked has a remote copy whose removal matters.</summary>
    public static bool SourceIsAReportableRemoval(bool sourceWasTracked) => sourceWasTracked;

    /// <summary>
    /// A tracked source onto an untracked destination is a rename; onto a tracked destination it
    /// modifies that file; an untracked source brings a new file.
    /// </summary>
    public static LocalMutationEffectKind ClassifyRename(bool sourceWasTracked, bool destinationWasTracked)
        => destinationWasTracked ? LocalMutationEffectKind.Modified
            : sourceWasTracked ? LocalMutationEffectKind.Renamed
            : LocalMutationEffectKind.Added;

    /// <summary>The hold's mutation kind as the quarantine store and the listing read it.</summary>
    public static string QuarantineKind(LocalMutationEffectKind kind) => kind switch
    {
        LocalMutationEffectKind.Added => "create",
        LocalMutationEffectKind.Modified => "update",
        LocalMutationEffectKind.Renamed => "rename-destination",
        _ => "delete",
    };

    /// <summary>A path held as the source of a remote rename is not a local removal.</summary>
    public static bool ShouldRecordRemoval(string? heldMutationKind)
        => !string.Equals(heldMutationKind, "remote-rename-source", StringComparison.Ordinal);
}

/// <summary>The kind a held content write is recorded with.</summary>
internal static class HeldMutationKind
{
    /// <summary>
    /// A write to a held rename destination stays that rename; otherwise a path with a synced
    /// baseline is an update and any other a create.
    /// </summary>
    public static string ForContentWrite(string? heldMutationKind, LocalStateEntry? state)
        => heldMutationKind is "rename-destination" or "rename-target"
            ? heldMutationKind
            : state?.LastSyncedHash is not null ? "update" : "create";
}

/// <summary>
/// The reader-mode sweep's fingerprint rules: when a file may skip hashing, when a content sample
/// settles it, and how a verified match is recorded for the verification epoch.
/// </summary>
internal static class ReaderFingerprintVerification
{
    /// <summary>
    /// A synced, unheld file whose size and write time match its baseline skips the hash, unless
    /// it still owes a deep verification for the epoch and the pass's budget can pay for it.
    /// </summary>
    public static bool CanSkipHash(
        LocalStateEntry? state, bool held, long sizeBytes, long lastWriteTicks, int? epoch, FingerprintVerificationBudget? budget)
    {
        if (held || state?.LastSyncedHash is null || !ScanFingerprint.CheapMatch(state.SizeBytes, state.LastWriteTicks, sizeBytes, lastWriteTicks))
        {
            return false;
        }

        return epoch is null || state.DeepVerifiedEpoch == epoch.Value || budget?.TryAcquire() != true;
    }

    /// <summary>True when the file's content sample equals its baseline's; the epoch is then
    /// recorded as verified (while the row is unchanged) and no full hash is needed.</summary>
    public static async Task<bool> TryVerifyBySampleAsync(
        LocalStateStore stateStore, string relativePath, LocalStateEntry? state, bool held, long sizeBytes, long lastWriteTicks,
        int? epoch, Func<Task<string?>> computeSample)
    {
        if (held || state?.LastSyncedHash is null || state.ContentSample is null)
        {
            return false;
        }

        var sample = await computeSample();
        if (!ScanFingerprint.Unchanged(state.SizeBytes, state.LastWriteTicks, state.ContentSample, sizeBytes, lastWriteTicks, sample))
        {
            return false;
        }

        stateStore.RecordVerifiedMatchIfUnchanged(state, sizeBytes, lastWriteTicks, sample, epoch);
        return true;
    }

    public static bool IsPerFileFailure(Exception exception) => exception is IOException or UnauthorizedAccessException;

    public static void NoteUnreadableFile(string relativePath, Exception exception)
        => Console.WriteLine($"[sync][READER] File kept its hold; it could not be read: {LogValue.Escape(relativePath)} ({exception.GetType().Name})");

    /// <summary>Stamps the hash-verified baseline (and its fresh sample) while the row is still the
    /// one that was hashed.</summary>
    public static void RecordAuthoritativeMatch(
        LocalStateStore stateStore, string relativePath, int? epoch, LocalStateEntry state, long sizeBytes, long lastWriteTicks, string? contentSample)
        => stateStore.RecordVerifiedMatchIfUnchanged(state, sizeBytes, lastWriteTicks, contentSample, epoch);
}

/// <summary>
/// Writes the directory marker into every scanned folder that lacks one and may get one, as the
/// agent's own write, and folds the created markers into the scan snapshot. A folder whose marker
/// cannot be written is left for the next pass.
/// </summary>
internal static class LocalFolderMarkerWriter
{
    public static async Task<LocalFolderScanSnapshot> EnsureAsync(
        LocalFolderScanSnapshot snapshot,
        string markerFileName,
        CancellationToken cancellationToken,
        Func<string, bool> markerExists,
        Func<string, CancellationToken, Task> writeMarker,
        LocalMarkerSelfWriteSuppression markerSelfWriteSuppression,
        Func<string, bool> shouldCreate)
    {
        var created = new List<string>();
        foreach (var directory in snapshot.Directories)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var markerPath = Path.Combine(directory, markerFileName);
            var exists = snapshot.HasMarkerFile(markerPath, out var present) ? present : markerExists(markerPath);
            if (exists || !shouldCreate(directory))
            {
                continue;
            }

            try
            {
                await markerSelfWriteSuppression.WriteAndRegisterAsync(markerPath, cancellationToken, writeMarker);
                created.Add(markerPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Console.WriteLine($"[sync][SCAN] Folder marker not written: {LogValue.Escape(directory)} ({ex.GetType().Name})");
            }
        }

        return snapshot.WithCreatedMarkers(created);
    }
}

/// <summary>Files and bytes of the folder known before the first scan.</summary>
internal readonly record struct StartupInventory(int Files, long Bytes);

/// <summary>
/// Seeds the folder's inventory at startup from the synced state instead of a walk: every synced
/// path whose file is on disk, is no directory marker and is not ignored counts with its length.
/// </summary>
internal static class StartupInventorySeeder
{
    public static StartupInventory Seed(
        string folderPath,
        IEnumerable<(string RelativePath, string? LastSyncedHash)> syncedState,
        Func<string, bool> isDirectoryMarker,
        Func<string, bool> isIgnored,
        ScanTraversalTelemetry? telemetry,
        CancellationToken cancellationToken,
        Action<string, long> onFile)
    {
        int files = 0;
        long bytes = 0;
        foreach (var (relativePath, lastSyncedHash) in syncedState)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fullPath = Path.Combine(folderPath, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (lastSyncedHash is null || isDirectoryMarker(fullPath) || isIgnored(fullPath))
            {
                continue;
            }

            try
            {
                var info = new FileInfo(fullPath);
                if (!info.Exists) continue;
                if (telemetry is not null) telemetry.VisitedFiles++;
                files++;
                bytes += info.Length;
                onFile(fullPath, info.Length);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (telemetry is not null) telemetry.EnumerationErrors++;
            }
        }

        return new StartupInventory(files, bytes);
    }
}
