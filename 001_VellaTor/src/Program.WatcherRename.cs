/*
 * Turns a file-system rename event inside the synced folder into local bookkeeping, an upload of
 * the new path, or a rename request to the relay. The event is filtered first: suppressed,
 * excluded or outside-the-root paths stop early, and unauthorized or reader-mode cases only update
 * local state. When automatic shared removal is off, the old path is set aside and the new path is
 * uploaded as if newly created. Otherwise directories go to a subtree rename, while a single file
 * is posted to the server's rename endpoint. After that call the new path is uploaded whatever the
 * server said, unless the request threw or failed with an error other than source_not_found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Agent;
using VellaTor.Core.Sync;

internal partial class Program {
    private static async Task OnWatcherRenamedAsync(RenamedEventArgs eventArgs, string rootFolder, string serverUrl, HttpClient httpClient, LocalStateStore stateStore, Dictionary<string, string> knownHashes, Dictionary<string, DateTimeOffset> suppressUntilUtc, object gate, PathLockRegistry pathLocks, IReadOnlySet<string> excludePatterns, DurableUploadQueueStore uploadQueue, string objectsRoot, long maxUploadBytes, int retryCount, TimeSpan retryBaseDelay, FullScanScheduler fullScanScheduler, RenameIntentCoordinator renameIntents, bool renameJournaled, LocalMarkerSelfWriteSuppression markerSelfWriteSuppression, PendingLocalRenameEchoRegistry pendingLocalRenameEchoes, LocalMutationAuthorizationObservation authorizationObservation, CancellationToken cancellationToken) {
        // Suppress events for inbound materialization writes (dedup fix for echo loop)
        if (IsSuppressed(eventArgs.FullPath, suppressUntilUtc, gate) || IsSuppressed(eventArgs.OldFullPath, suppressUntilUtc, gate)) {
            // A hit on either the old or new path drops the event; the log line is written only
            // when the scheduler reports that it accepted the heal.
            if (fullScanScheduler.ScheduleSuppressedRenameHeal(DateTimeOffset.UtcNow)) {
                Console.WriteLine("[sync][SCAN] rename inside the inbound-apply window deferred to a heal scan: " + LogValue.Escape(eventArgs.OldFullPath) + " -> " + LogValue.Escape(eventArgs.FullPath));
            }
            return;
        }
        // Because && binds tighter than ||, an exclusion stops the event only when both paths are
        // excluded, so a rename from an excluded name to an included one still goes on.
        if (LocalSavePathPolicy.IsNewMacSaveTemporaryRename(eventArgs.OldFullPath, eventArgs.FullPath, rootFolder, stateStore)
            || IsExcluded(eventArgs.FullPath, rootFolder, excludePatterns) && IsExcluded(eventArgs.OldFullPath, rootFolder, excludePatterns)) {
            return;
        }
        // Both paths must resolve to relative paths under the root; a rename into or out of the
        // root is ignored.
        if (!TryGetRelativePath(rootFolder, eventArgs.OldFullPath, out var oldRelative) || !TryGetRelativePath(rootFolder, eventArgs.FullPath, out var newRelative)) {
            return;
        }
        // Without authorization, or while outbound changes are suppressed, only local state is
        // updated and nothing is sent to the server.
        if (!authorizationObservation.Authorized || AgentReaderMode.RefreshAndIsOutboundSuppressed()) {
            await ApplyLocalRenameAsync(eventArgs.OldFullPath, eventArgs.FullPath, oldRelative, newRelative, stateStore, cancellationToken);
            return;
        }

        // In this additive mode the old path is not removed on the server; the new content is
        // uploaded as fresh changes.
        if (!AutomaticSharedRemovalPolicy.AllowsRename) {
            // The old path is quarantined only if no rename intent keeps its absence, the rename
            // was not journaled, and the old name is not a temporary save file.
            if (!renameIntents.PreservesSourceAbsence(oldRelative) && !renameJournaled
                && !LocalSavePathPolicy.IsNewMacSaveTemporary(eventArgs.OldFullPath, rootFolder, stateStore, null)) {
                QuarantineLocalRemoval(oldRelative, stateStore);
            }
            ForgetKnownHash(eventArgs.OldFullPath, knownHashes, gate);
            renameIntents.ExpandPending(8);
            if (File.Exists(eventArgs.FullPath)) {
                await HandleWatcherChangeAsync(eventArgs.FullPath, rootFolder, serverUrl, httpClient, stateStore, knownHashes, suppressUntilUtc, gate, pathLocks, excludePatterns, uploadQueue, objectsRoot, maxUploadBytes, retryCount, retryBaseDelay, authorizationObservation, cancellationToken);
            } else if (Directory.Exists(eventArgs.FullPath)) {
                // For a renamed directory, markers for every non-excluded subdirectory are ensured
                // before any file is handled, and marker files are skipped in the file pass.
                foreach (var dir in RenameCandidateTraversal.Directories(eventArgs.FullPath, path => !IsExcluded(path, rootFolder, excludePatterns), cancellationToken)) {
                    await EnsureLocalDirectoryMarkerAsync(dir, rootFolder, serverUrl, httpClient, stateStore, knownHashes, suppressUntilUtc, gate, pathLocks, excludePatterns, uploadQueue, objectsRoot, maxUploadBytes, retryCount, retryBaseDelay, markerSelfWriteSuppression, authorizationObservation, cancellationToken);
                }
                foreach (var file in RenameCandidateTraversal.Files(eventArgs.FullPath, path => !IsExcluded(path, rootFolder, excludePatterns), cancellationToken)) {
                    if (DirectoryMarkerPolicy.IsMarkerPath(file)) {
                        continue;
                    }
                    await HandleWatcherChangeAsync(file, rootFolder, serverUrl, httpClient, stateStore, knownHashes, suppressUntilUtc, gate, pathLocks, excludePatterns, uploadQueue, objectsRoot, maxUploadBytes, retryCount, retryBaseDelay, authorizationObservation, cancellationToken);
                }
            }
            Console.WriteLine($"[sync][IMPORTANT][LOCAL-RENAME-ADDITIVE] {LogValue.Escape(oldRelative)} -> {LogValue.Escape(newRelative)} " + "(new path queued; the relay keeps the old path; the rename is announced to other devices separately)");
            return;
        }

        var existing = stateStore.Get(oldRelative);
        // A directory is assumed when either path is a directory on disk or the store holds
        // records under the old prefix; the trailing slash keeps "docs" from matching
        // "docs2/a.txt".
        if (Directory.Exists(eventArgs.FullPath) || Directory.Exists(eventArgs.OldFullPath) || stateStore.ListByPrefix(oldRelative + "/").Count > 0) {
            if (!AgentReaderMode.AllowExplicitSubtreeRename(oldRelative, newRelative, authorizationObservation)) {
                await ApplyLocalRenameAsync(eventArgs.OldFullPath, eventArgs.FullPath, oldRelative, newRelative, stateStore, cancellationToken);
                return;
            }
            await RenameDirectoryFromWatcherAsync(eventArgs.OldFullPath, eventArgs.FullPath, rootFolder, serverUrl, httpClient, stateStore, knownHashes, suppressUntilUtc, gate, pathLocks, excludePatterns, uploadQueue, objectsRoot, maxUploadBytes, retryCount, retryBaseDelay, cancellationToken);
            Console.WriteLine("[sync][IMPORTANT][RENAME-DIR] " + LogValue.Escape(oldRelative) + " -> " + LogValue.Escape(newRelative));
            return;
        }

        if (!AgentReaderMode.AllowExplicitRename(oldRelative, newRelative, authorizationObservation)) {
            await ApplyLocalRenameAsync(eventArgs.OldFullPath, eventArgs.FullPath, oldRelative, newRelative, stateStore, cancellationToken);
            return;
        }
        // If the new file has already vanished, nothing is sent and no state changes.
        if (!File.Exists(eventArgs.FullPath)) {
            return;
        }

        var current = stateStore.Get(newRelative);
        // The expected version is one past the higher of the two records; for example old version
        // 4 and no record at the new path gives 5.
        var expectedVersion = Math.Max(existing?.Version ?? 0, current?.Version ?? 0) + 1;
        // The pending entry is registered before the request and removed on every path that does
        // not end in a confirmed commit.
        pendingLocalRenameEchoes.Register(oldRelative, newRelative, expectedVersion);

        HttpResponseMessage response;
        try {
            response = await SendWithRetryAsync(
                ct => httpClient.PostAsJsonAsync($"{serverUrl}/api/rename", new { oldPath = oldRelative, newPath = newRelative }, ct),
                retryCount, retryBaseDelay, cancellationToken, false, false);
        } catch {
            pendingLocalRenameEchoes.Remove(oldRelative, newRelative);
            throw;
        }

        using (response) {
            if (!response.IsSuccessStatusCode) {
                pendingLocalRenameEchoes.Remove(oldRelative, newRelative);
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // Only a 404 whose body contains source_not_found, matched case-insensitively,
                // falls through to uploading the new path; any other failure throws.
                if (response.StatusCode == HttpStatusCode.NotFound && body.Contains("source_not_found", StringComparison.OrdinalIgnoreCase)) {
                    Console.WriteLine("[sync] Rename source not on server; uploading new path instead: " + LogValue.Escape(oldRelative) + " -> " + LogValue.Escape(newRelative));
                } else {
                    // On 401/403, ApplyLocalRenameAsync runs first, but the exception is still thrown afterwards.
                    if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) {
                        await ApplyLocalRenameAsync(eventArgs.OldFullPath, eventArgs.FullPath, oldRelative, newRelative, stateStore, cancellationToken);
                    }
                    throw new HttpRequestException($"Rename failed: HTTP {(int)response.StatusCode}: {body}", null, response.StatusCode);
                }
            } else {
                // A success status alone does not commit; the response must also carry a version
                // the commit policy accepts.
                var rename = await ReadJsonResponseAsync<RenameResponse>(response.Content, "watcher rename", cancellationToken);
                var committedVersion = 0;
                if (RenameResponseCommitPolicy.TryGetCommittedVersion(rename?.Version, out committedVersion)) {
                    pendingLocalRenameEchoes.Commit(oldRelative, newRelative, committedVersion);
                    // Full bookkeeping needs the old record's last synced hash; the new path's
                    // known hash is set only when the bookkeeper reports it updated the new path.
                    if (!string.IsNullOrWhiteSpace(existing?.LastSyncedHash)) {
                        var bookkeeping = CommittedScanRenameBookkeeper.Apply(stateStore, existing, newRelative, committedVersion, existing.LastSyncedHash, null, null, false, null);
                        if (bookkeeping.NewPathUpdated) {
                            SetKnownHash(eventArgs.FullPath, existing.LastSyncedHash, knownHashes, gate);
                        }
                    } else {
                        // With no last synced hash, the old path's record and the new path's are
                        // upserted with the committed version and empty fields.
                        stateStore.Upsert(oldRelative, committedVersion, null, null, null, false, null, null);
                        stateStore.Upsert(newRelative, committedVersion, null, null, null, false, null, null);
                    }
                } else {
                    // An unconfirmed version is handled like a missing source: the pending entry
                    // is dropped and the new path is uploaded, after ApplyUnconfirmed adjusts any
                    // existing record.
                    pendingLocalRenameEchoes.Remove(oldRelative, newRelative);
                    if (existing is not null) {
                        CommittedScanRenameBookkeeper.ApplyUnconfirmed(stateStore, existing, newRelative);
                    }
                    Console.WriteLine("[sync] Rename source was not confirmed by relay; uploading new path instead: " + LogValue.Escape(oldRelative) + " -> " + LogValue.Escape(newRelative));
                }
            }

            // Reached after a commit, an unconfirmed reply, or source_not_found, so the new path
            // is uploaded in all three cases. The old name is gone, so a case-variant hold on it ends.
            stateStore.RemoveCaseVariantHold(oldRelative);
            // The old path's known hash is forgotten before the new path is handled, so later
            // events for the old name are not compared against stale content.
            ForgetKnownHash(eventArgs.OldFullPath, knownHashes, gate);
            // This runs after a commit, an unconfirmed reply, or source_not_found, so in each of
            // those cases the new path goes through normal change handling and upload.
            await HandleWatcherChangeAsync(eventArgs.FullPath, rootFolder, serverUrl, httpClient, stateStore, knownHashes, suppressUntilUtc, gate, pathLocks, excludePatterns, uploadQueue, objectsRoot, maxUploadBytes, retryCount, retryBaseDelay, authorizationObservation, cancellationToken);
            Console.WriteLine("[sync][IMPORTANT][RENAME] " + LogValue.Escape(oldRelative) + " -> " + LogValue.Escape(newRelative));
        }
    }
}
