/*
 * Decides whether a file that vanished locally moved elsewhere in the sync folder, and if so
 * reports it to the relay as a rename. It waits briefly and rechecks the caller's safety
 * predicate. It then works out the old size and fingerprints same-sized untracked candidates.
 * Those are matched against the old path's last synced hash. Only a version the relay confirms as
 * committed drives full bookkeeping, and the shared knownHashes map is changed only through
 * helpers that take the gate object.
 */
using System.IO.Compression;
using System.Data.Common;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Channels;
using VellaTor.Agent;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Sync;
using Microsoft.Data.Sqlite;
using Sentry;

partial class Program
{
    /// <summary>
    /// Tries to treat a locally vanished file as a rename.
    ///
    /// Scans the sync folder for exactly one untracked file with the same size and
    /// content hash as the vanished one. If a single match is found, the rename is sent
    /// to the relay. Local bookkeeping is committed only when the relay confirms a version.
    /// Returns false when no unambiguous match exists or the relay does not commit.
    /// </summary>
    static async Task<bool> TryCommitDeleteAsRenameAsync(
        HttpClient httpClient,
        string serverUrl,
        LocalStateStore stateStore,
        LocalStateEntry oldState,
        string oldRelativePath,
        string oldFullPath,
        string rootFolder,
        string objectsRoot,
        IReadOnlySet<string> excludePatterns,
        Dictionary<string, string> knownHashes,
        object gate,
        Func<bool> deleteIsSafe,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken)
    {
        // With outbound changes suppressed nothing is sent to the relay, and false leaves the
        // caller on its non-rename path.
        if (AgentReaderMode.IsOutboundSuppressed)
            return false;

        // The safety predicate is rechecked after the 700 ms wait; a failing check throws instead
        // of returning false, so a stale snapshot is told apart from "no match".
        await Task.Delay(700, cancellationToken);
        if (!deleteIsSafe())
            throw new LocalScanSnapshotStaleException();

        long? sizeBytes = oldState.SizeBytes;
        // Size is required to filter candidates; when state holds none (null or negative), the
        // cached object for the last synced hash supplies it, and any read failure drops the
        // attempt.
        if (sizeBytes is null || sizeBytes < 0)
        {
            string? objectPath = ResolveCachedObjectPath(objectsRoot, oldState.LastSyncedHash, oldFullPath);
            if (objectPath != null)
            {
                try { sizeBytes = new FileInfo(objectPath).Length; } catch { }
            }
        }
        if (sizeBytes is null || sizeBytes < 0)
            return false;

        long size = sizeBytes.Value;

        IReadOnlyList<string> candidates;
        // Any failure while enumerating the folder abandons the inference instead of propagating.
        try
        {
            candidates = EnumerateScanCandidates(rootFolder, excludePatterns, new ScanTraversalTelemetry(), cancellationToken);
        }
        catch
        {
            return false;
        }

        var fingerprints = new List<ScanFileFingerprint>();
        foreach (string candidatePath in candidates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                var info = new FileInfo(candidatePath);
                // The cheap length check runs before hashing; files that vanished or can't be read
                // are skipped.
                if (!info.Exists || info.Length != size)
                    continue;
            }
            catch
            {
                continue;
            }

            string relative = Path.GetRelativePath(rootFolder, candidatePath).Replace('\\', '/');
            // Only untracked files may become the target: for old a.txt of 10 bytes, an untracked
            // 10-byte b.txt is hashed, while a tracked 10-byte c.txt with a synced hash is
            // skipped.
            if (string.Equals(relative, oldRelativePath, StringComparison.Ordinal) ||
                !AuthorizationRenameInferencePolicy.CanUseDestination(relative, AgentReaderMode.IsMutationQuarantined) ||
                stateStore.Get(relative)?.LastSyncedHash != null)
                continue;

            string hash;
            try
            {
                // A hashing error skips just this candidate.
                hash = await ComputeFileHashAsync(candidatePath, default);
            }
            catch
            {
                continue;
            }
            fingerprints.Add(new ScanFileFingerprint(relative, hash, size));
        }

        // Exactly one match is required, so two identical untracked copies yield two matches and
        // the rename is refused as ambiguous.
        IReadOnlyList<ScanRenameMatch> matches = RenameScanCorrelator.Correlate(
            new[] { new ScanFileFingerprint(oldRelativePath, oldState.LastSyncedHash, size) },
            fingerprints);
        if (matches.Count != 1)
            return false;

        ScanRenameMatch match = matches[0];
        if (!AuthorizationRenameInferencePolicy.CanUseDestination(match.NewRelativePath, AgentReaderMode.IsMutationQuarantined))
            return false;

        // Relative paths use forward slashes and are mapped back to the platform separator here.
        string newFullPath = Path.Combine(rootFolder, match.NewRelativePath.Replace('/', Path.DirectorySeparatorChar));

        using HttpResponseMessage response = await SendWithRetryAsync(
            ct => SendDeleteAsRenameRequestAsync(httpClient, serverUrl, match, deleteIsSafe, ct),
            retryCount, retryBaseDelay, cancellationToken, false, false);

        // A failed status is logged with the body and local state is left untouched.
        if (!response.IsSuccessStatusCode)
        {
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            Console.WriteLine($"[sync] Delete-as-rename failed HTTP {(int)response.StatusCode} for {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)}: {body}");
            return false;
        }

        RenameResponse? renameResponse = await ReadJsonResponseAsync<RenameResponse>(response.Content, "delete-as-rename", cancellationToken);
        // Without a committed version the state goes through the unconfirmed bookkeeping path and
        // the old known hash is dropped; false leaves the new path to be uploaded.
        if (!RenameResponseCommitPolicy.TryGetCommittedVersion(renameResponse?.Version, out int committedVersion))
        {
            CommittedScanRenameBookkeeper.ApplyUnconfirmed(stateStore, oldState, match.NewRelativePath);
            RemoveKnownHash(oldFullPath, knownHashes, gate);
            Console.WriteLine("[sync] Delete-as-rename source was not confirmed by relay; leaving " + LogValue.Escape(match.NewRelativePath) + " for upload.");
            return false;
        }

        // Last write time is optional and stays null when the file can't be read.
        long? newLastWriteTicks = null;
        try
        {
            newLastWriteTicks = new FileInfo(newFullPath).LastWriteTimeUtc.Ticks;
        }
        catch { }

        CommittedRenameBookkeepingResult bookkeeping = CommittedScanRenameBookkeeper.Apply(
            stateStore, oldState, match.NewRelativePath, committedVersion, match.ContentHash,
            size, newLastWriteTicks, false, null);
        // Known hashes change only for the side whose bookkeeping was updated.
        if (bookkeeping.OldPathUpdated)
            RemoveKnownHash(oldFullPath, knownHashes, gate);
        if (bookkeeping.NewPathUpdated)
            SetKnownHash(newFullPath, match.ContentHash, knownHashes, gate);

        Console.WriteLine($"[sync][IMPORTANT][RENAME-COMMITTED] {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)} " +
                          $"local_old_updated={bookkeeping.OldPathUpdated} local_new_updated={bookkeeping.NewPathUpdated}");
        return true;
    }
}
