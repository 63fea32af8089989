namespace VellaTor.Agent;

using System.IO;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;

/// <summary>
/// Resolves one "keep this computer's version" request for a folder-conflict
/// divergence (a class-(a) data-loss resolution). It is handed the
/// sandboxed-path resolver, the state store, the trash, and the client's
/// hashing/eviction/rescan callbacks, so the decision logic and its failure
/// paths stay unit-testable without a live server connection.
/// </summary>
internal sealed class PreservedLocalResolver
{
    private readonly string _folderRoot;
    private readonly IPreservedLocalStateStore _stateStore;
    private readonly LocalTrashStore _trash;
    private readonly Func<string, Task<string>> _computeHash;
    private readonly Action<string> _evictKnownHash;
    private readonly Func<bool> _requestRescan;

    public PreservedLocalResolver(
        string folderRoot,
        IPreservedLocalStateStore stateStore,
        LocalTrashStore trash,
        Func<string, Task<string>> computeHash,
        Action<string> evictKnownHash,
        Func<bool> requestRescan)
    {
        _folderRoot = folderRoot;
        _stateStore = stateStore;
        _trash = trash;
        _computeHash = computeHash;
        _evictKnownHash = evictKnownHash;
        _requestRescan = requestRescan;
    }

    /// <summary>
    /// Confines a request's relative path under the folder root. The path and
    /// everything beneath it may not exist yet (an "accept the server's delete"
    /// of a file that is already gone still has to publish a tombstone), so the
    /// shared resolver's existence-based confinement is not applicable here.
    /// </summary>
    public bool TryResolveFullPath(string relativePath, out string fullPath, out string? failureDetail)
    {
        fullPath = string.Empty;
        failureDetail = null;

        if (!PreservedLocalResolution.IsSafeRelativePath(relativePath))
        {
            failureDetail = "path escapes the folder root";
            return false;
        }

        string fullRoot = Path.GetFullPath(_folderRoot);
        // The trailing separator stops sibling folders from matching: with root "/data/sync",
        // "/data/sync2/a" starts with "/data/sync" but not with "/data/sync/".
        string rootWithSeparator = fullRoot.EndsWith(Path.DirectorySeparatorChar)
            ? fullRoot
            : fullRoot + Path.DirectorySeparatorChar;
        // GetFullPath collapses "." and ".." segments, so the prefix check below runs on the
        // normalized path and catches escapes that survive the syntactic check.
        string combined = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        // Windows and macOS file systems are case-insensitive by default, so a differently cased
        // root prefix still names the same folder there.
        StringComparison comparison =
            OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;

        if (!combined.StartsWith(rootWithSeparator, comparison))
        {
            failureDetail = "path escapes the folder root";
            return false;
        }

        fullPath = combined;
        return true;
    }

    /// <summary>
    /// Re-audits the file's current disk state against its recorded provenance
    /// and applies the requested keep, returning the outcome plus a server-safe
    /// failure detail for the non-applied cases.
    /// </summary>
    public async Task<(PreservedLocalOutcome Outcome, string? FailureDetail)> ResolveAsync(
        string relativePath,
        string fullPath,
        PreservedLocalAction action,
        CancellationToken cancellationToken)
    {
        var state = _stateStore.Get(relativePath);
        bool fileExists = File.Exists(fullPath);
        // A missing file has no hash. Classify gets null, so an accept-delete of an already gone
        // file can still be told apart from a race.
        string? currentDiskHash = fileExists ? await _computeHash(fullPath) : null;

        var outcome = PreservedLocalResolution.Classify(
            stateRecorded: state is not null,
            statePreservedLocal: state?.PreservedLocal ?? false,
            fileExists: fileExists,
            stateLastSyncedHash: state?.LastSyncedHash,
            currentDiskHash: currentDiskHash,
            action: action);
        // Every non-applied outcome returns before the disk or the state store is touched. Only
        // RaceChanged carries a detail for the server.
        if (outcome != PreservedLocalOutcome.Applied)
        {
            return (outcome, outcome == PreservedLocalOutcome.RaceChanged
                ? "the file changed since this conflict was recorded; re-audit and choose again"
                : null);
        }

        // With no recorded state the tombstone or republish is written at version 0.
        int version = state?.Version ?? 0;
        return action == PreservedLocalAction.AcceptDelete
            ? await AcceptDeleteAsync(relativePath, fullPath, version, fileExists, currentDiskHash, cancellationToken)
            : KeepAndRepublish(relativePath, fullPath, version);
    }

    private async Task<(PreservedLocalOutcome Outcome, string? FailureDetail)> AcceptDeleteAsync(
        string relativePath,
        string fullPath,
        int version,
        bool fileExists,
        string? expectedBaseHash,
        CancellationToken cancellationToken)
    {
        // When the file is already gone there is nothing to trash, and only the tombstone below is
        // recorded.
        if (fileExists)
        {
            var trashItem = await _trash.CaptureFileAsync(
                fullPath,
                relativePath,
                version,
                TrashReason.ConflictLoser,
                "preserved-local-accept-delete",
                cancellationToken,
                VersionAttribution.ToTrashInfo(
                    _stateStore.Get(relativePath), expectedBaseHash, "remote-delete"));
            // Without a trash id there is no recoverable copy, so deletion is refused and the file
            // stays in place.
            if (!PreservedLocalResolution.MayDeleteAfterTrashCapture(trashItem?.Id))
            {
                return (PreservedLocalOutcome.TrashFailed,
                    "could not put a recoverable copy in the trash, so the file was left untouched");
            }

            Console.WriteLine($"[sync][IMPORTANT][TRASH] reason=remote-delete path={LogValue.Escape(relativePath)} trashId={trashItem!.Id}");

            // Re-check the file reached the trash in its audited state, and only
            // that precise copy is removed: a write that raced the capture fails
            // this check, and the freshly edited file survives at its path.
            bool removed = !string.IsNullOrWhiteSpace(expectedBaseHash) &&
                await RemoteDeleteCommitGuard.TryDeleteIfUnchangedAsync(
                    _folderRoot, relativePath, expectedBaseHash!, version, _trash, cancellationToken,
                    TrashReason.ConflictLoser);
            // A blank audited hash skips the guarded delete and also ends here, and the trash copy
            // already captured is kept.
            if (!removed)
            {
                return (PreservedLocalOutcome.RaceChanged,
                    "the file changed while its recoverable copy was being prepared; re-audit and choose again");
            }

            // Dropping the cached hash keeps a later scan from reusing a hash for a file that no
            // longer exists.
            _evictKnownHash(fullPath);
        }

        // The tombstone version and clearing are recorded together, after the
        // delete outcome is settled, so a trash/race refusal cannot leave a
        // half-applied accept-delete behind.
        _stateStore.Upsert(relativePath, version, null, null, null,
            preservedLocal: false, peerArtifactPath: null, peerArtifactSize: null);
        return (PreservedLocalOutcome.Applied, null);
    }

    private (PreservedLocalOutcome Outcome, string? FailureDetail) KeepAndRepublish(
        string relativePath,
        string fullPath,
        int version)
    {
        // Supersede the local divergence and clear the
        // conflict marker in one record. The actual re-upload is then triggered
        // by the existing change-detection machinery — the rescan marker below
        // re-enumerates, finds the file divergent from its last-synced hash,
        // and runs the normal file update.
        _stateStore.Upsert(relativePath, version, null, null, null,
            preservedLocal: false, peerArtifactPath: null, peerArtifactSize: null);
        // Evicting the cached hash makes the rescan hash the file again instead of trusting a
        // value from before the conflict.
        _evictKnownHash(fullPath);

        // Reading the record back confirms the upsert persisted. The record must exist with the
        // flag cleared and no last-synced hash, because a null hash is what makes the rescan see
        // the file as divergent.
        var recorded = _stateStore.Get(relativePath);
        if (!PreservedLocalResolution.MayClearPreservedFlagAfterRepublish(
                recorded is not null && !recorded.PreservedLocal && recorded.LastSyncedHash is null))
        {
            return (PreservedLocalOutcome.TrashFailed,
                "the re-upload could not be recorded durably, so the file is still marked as a conflict");
        }

        if (!_requestRescan())
        {
            // The upsert above already cleared the marker; the next periodic
            // scan still detects the divergence, so the re-upload happens even
            // if this best-effort rescan marker could not be written.
            Console.WriteLine($"[sync] preserved-local keep: rescan marker not written for '{LogValue.Escape(relativePath)}'; the next periodic scan will still re-upload it");
        }

        return (PreservedLocalOutcome.Applied, null);
    }
}
