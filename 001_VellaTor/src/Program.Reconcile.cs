/*
 * Detects files that were renamed or moved outside the agent's watch by matching tracked entries
 * that disappeared against untracked files from a folder scan. It asks the server to perform each
 * rename and then updates local state. Work is cut short whenever the filesystem generation moves
 * past the one the scan was taken at, so no hashing result or server mutation is acted on from an
 * outdated scan. The local state store, the known-hash map guarded by gate and the path locks are
 * shared with the bookkeeping helpers. Matches go to the server either as one batch or one request
 * per match.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Agent;
using VellaTor.Core.Conflicts;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

internal partial class Program
{
    // Pairs vanished tracked files with untracked scanned files of the same size and content
    // hash, confirms each pair as a rename on the server and records the outcome locally.
    // Returns the old relative paths whose vanish has been accounted for.
    private static async Task<HashSet<string>> ReconcileScanRenamesAsync(
        LocalFolderScanSnapshot folderScanSnapshot,
        LocalStateStore stateStore,
        Func<long> currentFilesystemGeneration,
        string serverUrl,
        HttpClient httpClient,
        int retryCount,
        TimeSpan retryBaseDelay,
        IReadOnlyList<LocalStateEntry> vanished,
        string rootFolder,
        PathLockRegistry pathLocks,
        Dictionary<string, string> knownHashes,
        object gate,
        CancellationToken cancellationToken)
    {
        // Ordinal comparison keeps paths that differ only in case distinct. The set is empty on
        // every early exit and grows only when a source is committed or recorded as unconfirmed.
        var handledSources = new HashSet<string>(StringComparer.Ordinal);
        if (!AutomaticSharedRemovalPolicy.AllowsRename)
        {
            return handledSources;
        }

        // The snapshot is current only while the filesystem generation it recorded equals the live
        // one; any change in between makes every later check fail.
        bool IsSnapshotCurrent() => folderScanSnapshot.FilesystemGeneration == currentFilesystemGeneration();

        var vanishedFingerprints = new List<ScanFileFingerprint>();
        var vanishedSizes = new HashSet<long>();
        foreach (var entry in vanished)
        {
            // Entries without a non-negative size and a last-synced hash cannot be fingerprinted,
            // so they never become rename sources and never appear in the returned set.
            if (entry.SizeBytes is long size && size >= 0L && !string.IsNullOrWhiteSpace(entry.LastSyncedHash))
            {
                vanishedFingerprints.Add(new ScanFileFingerprint(entry.RelativePath, entry.LastSyncedHash, size));
                // Sizes act as a cheap prefilter before hashing. For example, with vanished sizes
                // {100, 2048}, a 4096-byte scanned file is dropped without being read.
                vanishedSizes.Add(size);
            }
        }

        if (vanishedFingerprints.Count == 0)
        {
            return handledSources;
        }

        var candidateFingerprints = new List<ScanFileFingerprint>();
        foreach (var fullPath in folderScanSnapshot.Files)
        {
            // Cancellation is checked once per scanned file, so a long scan can be stopped between
            // files.
            cancellationToken.ThrowIfCancellationRequested();
            if (!IsSnapshotCurrent())
            {
                return handledSources;
            }

            long length;
            // A file that was deleted or became unreadable since the scan is skipped rather than
            // failing the whole pass.
            try
            {
                var info = new FileInfo(fullPath);
                if (!info.Exists)
                {
                    continue;
                }
                length = info.Length;
            }
            catch
            {
                continue;
            }

            if (!vanishedSizes.Contains(length))
            {
                continue;
            }

            // Paths are stored with forward slashes, so on Windows "docs\a.txt" becomes
            // "docs/a.txt", matching the form used for the vanished entries.
            var relativePath = Path.GetRelativePath(rootFolder, fullPath).Replace('\\', '/');
            if (!AuthorizationRenameInferencePolicy.CanUseDestination(relativePath, AgentReaderMode.IsMutationQuarantined))
            {
                continue;
            }

            // A file that local state already tracks with a synced hash is existing content, not a
            // rename destination.
            var knownEntry = ScanLocalStateLookup.Resolve(relativePath, stateStore, folderScanSnapshot.State);
            if (knownEntry != null && !string.IsNullOrWhiteSpace(knownEntry.LastSyncedHash))
            {
                continue;
            }

            string hash;
            try
            {
                // Hashing is given the default token, so cancellation does not interrupt a hash in
                // progress; a hashing failure only skips this file.
                hash = await ComputeFileHashAsync(fullPath, default);
            }
            catch
            {
                continue;
            }

            // The generation is checked again after hashing, because the await can span further
            // filesystem changes.
            if (!IsSnapshotCurrent())
            {
                return handledSources;
            }

            candidateFingerprints.Add(new ScanFileFingerprint(relativePath, hash, length));
        }

        if (candidateFingerprints.Count == 0)
        {
            return handledSources;
        }

        // The destination policy is applied again to the correlated pairs, because quarantine mode
        // is read anew here.
        var matches = RenameScanCorrelator.Correlate(vanishedFingerprints, candidateFingerprints)
            .Where(match => AuthorizationRenameInferencePolicy.CanUseDestination(match.NewRelativePath, AgentReaderMode.IsMutationQuarantined))
            .ToList();
        if (matches.Count == 0)
        {
            return handledSources;
        }

        // The batch path runs only when the server supports it and there are at least two matches.
        // A single match, or a batch that was not sent, falls through to the per-match loop below.
        if (ChangesBatchCapability.Supported && matches.Count > 1)
        {
            bool batchCurrent;
            (bool Sent, Dictionary<string, ChangesBatchResult> Results) batch;
            // The guard checks currency and then sends. Both a stale-snapshot exception and a
            // false current flag return without recording anything.
            try
            {
                (batchCurrent, batch) = await LocalSnapshotReconcileGuard.RunMutationIfCurrentAsync(
                    IsSnapshotCurrent,
                    () => SendScanRenameBatchAsync(httpClient, serverUrl, matches, retryCount, retryBaseDelay, cancellationToken));
            }
            catch (LocalScanSnapshotStaleException)
            {
                return handledSources;
            }

            if (!batchCurrent)
            {
                return handledSources;
            }

            if (batch.Sent)
            {
                var results = batch.Results;
                foreach (var match in matches)
                {
                    // First throws if no vanished entry has exactly this old path.
                    var entry = vanished.First(e => e.RelativePath == match.OldRelativePath);
                    var oldFullPath = Path.Combine(rootFolder, match.OldRelativePath.Replace('/', Path.DirectorySeparatorChar));
                    var newFullPath = Path.Combine(rootFolder, match.NewRelativePath.Replace('/', Path.DirectorySeparatorChar));
                    // A missing per-path result leaves result null, which the classifier receives
                    // as "no result".
                    results.TryGetValue(match.OldRelativePath, out var result);
                    var disposition = RenameResponseCommitPolicy.ClassifyBatchAcknowledgement(
                        result != null, result?.Ok ?? false, result?.Status, result?.Version, out int committedVersion);

                    // The server did not confirm the old path. The new path is left for normal
                    // upload, but the old path still counts as accounted for.
                    if (disposition == RenameAcknowledgementDisposition.SourceNotConfirmed)
                    {
                        await RecordUnconfirmedRenameAsync(stateStore, pathLocks, entry, match.NewRelativePath, oldFullPath, newFullPath, knownHashes, gate, cancellationToken);
                        handledSources.Add(match.OldRelativePath);
                        Console.WriteLine("[sync] Rename-scan source was not confirmed; leaving new path for upload: " + LogValue.Escape(match.OldRelativePath) + " -> " + LogValue.Escape(match.NewRelativePath));
                    }
                    else if (disposition == RenameAcknowledgementDisposition.Committed)
                    {
                        // The modification time is best effort and stays null if the new file
                        // cannot be read.
                        long? lastWriteTicks = null;
                        try
                        {
                            lastWriteTicks = new FileInfo(newFullPath).LastWriteTimeUtc.Ticks;
                        }
                        catch
                        {
                        }

                        await CommitRenameBookkeepingAsync(stateStore, pathLocks, entry, match.NewRelativePath, committedVersion, match.ContentHash, entry.SizeBytes, lastWriteTicks, oldFullPath, newFullPath, knownHashes, gate, false, cancellationToken);
                        handledSources.Add(match.OldRelativePath);
                        Console.WriteLine("[sync][IMPORTANT][RENAME-SCAN] " + LogValue.Escape(match.OldRelativePath) + " -> " + LogValue.Escape(match.NewRelativePath));
                    }
                    else
                    {
                        // Any other disposition is only logged, and the old path stays out of the
                        // returned set.
                        Console.WriteLine($"[sync] Rename-scan batch skipped {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)} (status={result?.Status ?? "no_result"}).");
                    }
                }

                // Skipped batch entries are not retried individually in this pass.
                return handledSources;
            }
        }

        foreach (var match in matches)
        {
            // Each match is sent on its own. Cancellation is checked between requests.
            cancellationToken.ThrowIfCancellationRequested();
            var entry = vanished.First(e => e.RelativePath == match.OldRelativePath);
            var oldFullPath = Path.Combine(rootFolder, match.OldRelativePath.Replace('/', Path.DirectorySeparatorChar));
            var newFullPath = Path.Combine(rootFolder, match.NewRelativePath.Replace('/', Path.DirectorySeparatorChar));
            try
            {
                // The currency guard runs before every request, so a filesystem change between
                // matches stops the loop and keeps only the matches already handled.
                var (current, response) = await LocalSnapshotReconcileGuard.RunMutationIfCurrentAsync(
                    IsSnapshotCurrent,
                    () => SendScanRenameAsync(httpClient, serverUrl, match.OldRelativePath, match.NewRelativePath, retryCount, retryBaseDelay, cancellationToken));
                if (!current)
                {
                    return handledSources;
                }

                // The response is disposed after its body has been read on every branch.
                using (response)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var renameResponse = await ReadJsonAsync<RenameResponse>(response.Content, "scan-correlated rename", cancellationToken);
                        // A success status without a usable committed version is handled like an
                        // unconfirmed source in the batch path.
                        if (RenameResponseCommitPolicy.TryGetCommittedVersion(renameResponse?.Version, out int version))
                        {
                            long? lastWriteTicks = null;
                            try
                            {
                                lastWriteTicks = new FileInfo(newFullPath).LastWriteTimeUtc.Ticks;
                            }
                            catch
                            {
                            }

                            await CommitRenameBookkeepingAsync(stateStore, pathLocks, entry, match.NewRelativePath, version, match.ContentHash, entry.SizeBytes, lastWriteTicks, oldFullPath, newFullPath, knownHashes, gate, false, cancellationToken);
                            handledSources.Add(match.OldRelativePath);
                            Console.WriteLine("[sync][IMPORTANT][RENAME-SCAN] " + LogValue.Escape(match.OldRelativePath) + " -> " + LogValue.Escape(match.NewRelativePath));
                        }
                        else
                        {
                            await RecordUnconfirmedRenameAsync(stateStore, pathLocks, entry, match.NewRelativePath, oldFullPath, newFullPath, knownHashes, gate, cancellationToken);
                            handledSources.Add(match.OldRelativePath);
                            Console.WriteLine("[sync] Rename-scan source was not confirmed; leaving new path for upload: " + LogValue.Escape(match.OldRelativePath) + " -> " + LogValue.Escape(match.NewRelativePath));
                        }
                    }
                    else
                    {
                        var body = await response.Content.ReadAsStringAsync(cancellationToken);
                        // Only a 404 whose body mentions source_not_found means the server lacks
                        // the source. The match is then kept as an unconfirmed rename.
                        if (response.StatusCode == HttpStatusCode.NotFound && body.Contains("source_not_found", StringComparison.OrdinalIgnoreCase))
                        {
                            await RecordUnconfirmedRenameAsync(stateStore, pathLocks, entry, match.NewRelativePath, oldFullPath, newFullPath, knownHashes, gate, cancellationToken);
                            handledSources.Add(match.OldRelativePath);
                            Console.WriteLine("[sync] Rename-scan source not on server; leaving new path for upload: " + LogValue.Escape(match.OldRelativePath) + " -> " + LogValue.Escape(match.NewRelativePath));
                        }
                        else
                        {
                            // Other HTTP failures are logged and reported to telemetry, and the
                            // old path is left unhandled.
                            Console.WriteLine($"[sync] Rename-scan POST failed HTTP {(int)response.StatusCode} for {LogValue.Escape(match.OldRelativePath)} -> {LogValue.Escape(match.NewRelativePath)}: {body}");
                            Telemetry.CaptureNotice(
                                $"scan-detected rename failed HTTP {(int)response.StatusCode} for {match.OldRelativePath} -> {match.NewRelativePath}",
                                "sync-rename-scan",
                                new[] { $"sync-rename-scan-http-{(int)response.StatusCode}" });
                        }
                    }
                }
            }
            catch (LocalScanSnapshotStaleException)
            {
                return handledSources;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[sync] Rename-scan failed path={LogValue.Escape(match.OldRelativePath)}: {ex.GetType().Name}: {LogValue.Escape(ex.Message)}");
                Telemetry.CaptureNotice(
                    $"scan-detected rename threw {ex.GetType().Name} for {match.OldRelativePath} -> {match.NewRelativePath}: {ex.Message}",
                    "sync-rename-scan",
                    new[] { "sync-rename-scan-exception" });
            }
        }

        // Only old paths that were committed or recorded as unconfirmed are returned.
        return handledSources;
    }
}
