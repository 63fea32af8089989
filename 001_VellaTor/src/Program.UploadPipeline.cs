/*
 * Turns file-watcher events into uploads and provides the snapshot, rename, case-variant and
 * queue-window helpers the upload drain relies on. A watcher event is dropped if suppressed,
 * excluded or an unresolvable path, and held if unauthorized. Otherwise it is coalesced per file
 * path through a WatcherUploadGate, waits until the file stops changing, and is either uploaded
 * under a shared semaphore or only staged into the durable queue when too many uploads are in
 * flight. The remaining helpers share the durable upload queue and the local state store: they
 * check that queued entries still have a source or a validated cached copy, build and reopen
 * validated snapshots, and complete uploads by delegating to UploadDrainCompletion.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using VellaTor.Agent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// Handles one watcher event for one full path; repeat events for the same path are merged so
    /// that only one caller runs the upload loop for that path at a time.
    /// </summary>
    internal static async Task HandleWatcherChangeAsync(string filePath, string rootFolder, string serverUrl, HttpClient httpClient, LocalStateStore stateStore, Dictionary<string, string> knownHashes, Dictionary<string, DateTimeOffset> suppressUntilUtc, object gate, PathLockRegistry pathLocks, IReadOnlySet<string> excludePatterns, DurableUploadQueueStore uploadQueue, string objectsRoot, long maxUploadBytes, int retryCount, TimeSpan retryBaseDelay, LocalMutationAuthorizationObservation authorizationObservation, CancellationToken cancellationToken)
    {
        if (IsSuppressed(filePath, suppressUntilUtc, gate)
            || IsExcluded(filePath, rootFolder, excludePatterns)
            || LocalSavePathPolicy.IsNewMacSaveTemporary(filePath, rootFolder, stateStore, null))
        {
            return;
        }

        if (!TryGetRelativePath(rootFolder, filePath, out var relativePath))
        {
            return;
        }

        // When mutations are not authorized, or outbound changes are suppressed, the change is
        // handed to HoldUnauthorizedChangeAsync instead of being uploaded.
        if (!authorizationObservation.Authorized || AgentReaderMode.RefreshAndIsOutboundSuppressed())
        {
            await HoldUnauthorizedChangeAsync(filePath, relativePath, cancellationToken, stateStore);
            return;
        }

        if (!AgentReaderMode.AllowExplicitMutation(relativePath, authorizationObservation))
        {
            await HoldUnauthorizedChangeAsync(filePath, relativePath, cancellationToken, stateStore);
            return;
        }

        // Dirty is set before trying to claim Running, so an event arriving while another caller's
        // loop is active is picked up by that loop's next Dirty check, and this caller leaves at
        // the CompareExchange below.
        var uploadGate = WatcherUploadGate.All.GetOrAdd(filePath, _ => new WatcherUploadGate());
        Interlocked.Exchange(ref uploadGate.Dirty, 1);
        // The outer loop covers an event that sets Dirty after the inner loop last read 0 but
        // before Running is cleared: after releasing Running, Dirty is re-read and this caller
        // tries to reclaim the gate.
        do
        {
            if (Interlocked.CompareExchange(ref uploadGate.Running, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // Exchanging Dirty to 0 consumes every event seen so far, so five events that
                // arrive during one upload cause only one more pass.
                while (Interlocked.Exchange(ref uploadGate.Dirty, 0) == 1)
                {
                    await WaitForFileQuiescenceAsync(filePath, cancellationToken);
                    // InFlight counts upload passes for all paths, including those still waiting
                    // on the semaphore.
                    var inFlight = Interlocked.Increment(ref WatcherUploadThrottle.InFlight);
                    try
                    {
                        // Above the overflow threshold the file is only staged into the queue, and
                        // the drain is woken for this path instead of this caller waiting for a
                        // semaphore slot.
                        if (inFlight > WatcherUploadThrottle.OverflowThreshold)
                        {
                            await StageAndUploadFileAsync(filePath, rootFolder, objectsRoot, serverUrl, httpClient, stateStore, uploadQueue, pathLocks, knownHashes, gate, maxUploadBytes, retryCount, retryBaseDelay, enqueueOnly: true, forceRestage: false, cancellationToken);
                            PendingUploadDrainWake.Current.Request(relativePath);
                            continue;
                        }

                        await WatcherUploadThrottle.Gate.WaitAsync(cancellationToken);
                        try
                        {
                            await StageAndUploadFileAsync(filePath, rootFolder, objectsRoot, serverUrl, httpClient, stateStore, uploadQueue, pathLocks, knownHashes, gate, maxUploadBytes, retryCount, retryBaseDelay, enqueueOnly: false, forceRestage: false, cancellationToken);
                        }
                        finally
                        {
                            WatcherUploadThrottle.Gate.Release();
                        }
                    }
                    finally
                    {
                        Interlocked.Decrement(ref WatcherUploadThrottle.InFlight);
                    }
                }
            }
            finally
            {
                // Releasing Running in finally keeps the gate claimable after a failed or
                // cancelled upload.
                Volatile.Write(ref uploadGate.Running, 0);
            }
        }
        while (Volatile.Read(ref uploadGate.Dirty) != 0);

        WatcherUploadGate.All.TryRemove(filePath, out _);
    }

    /// <summary>
    /// Polls every 150 ms for at most 3000 ms. It returns when two consecutive polls see the same
    /// length and last-write time, or when the file is gone. Example: a stable file is recorded on
    /// the first poll and matched on the second, so it returns after about 150 ms. At the cap it
    /// returns without any signal that the file is still changing.
    /// </summary>
    internal static async Task WaitForFileQuiescenceAsync(string filePath, CancellationToken cancellationToken)
    {
        // A length of -1 means nothing has been recorded yet, so the first poll only records
        // values.
        long lastSize = -1;
        long lastWriteTicks = 0;
        var waited = 0;
        while (waited < 3000)
        {
            try
            {
                var info = new FileInfo(filePath);
                if (!info.Exists)
                {
                    break;
                }

                if (lastSize >= 0 && info.Length == lastSize && info.LastWriteTimeUtc.Ticks == lastWriteTicks)
                {
                    break;
                }

                lastSize = info.Length;
                lastWriteTicks = info.LastWriteTimeUtc.Ticks;
            }
            catch (IOException)
            {
            }

            // An IOException poll records nothing but still uses up time; cancellation throws out
            // of this delay.
            await Task.Delay(150, cancellationToken);
            waited += 150;
        }
    }

    /// <summary>
    /// Returns true when the path must stay on this device only, and false when the upload may go
    /// ahead.
    /// </summary>
    internal static bool HoldCaseVariantIfNeeded(string rootFolder, string relativePath, LocalStateStore stateStore, DurableUploadQueueStore uploadQueue, DateTime? freshAfter = null, Func<bool> hasCurrentAuthority = null)
    {
        if (IsServiceArtifactPath(relativePath))
        {
            return false;
        }

        // An explicit freshAfter bypasses the ambient scan-pass snapshots, so the lookup reads the
        // current state rather than the pass's cached view.
        var passContext = freshAfter.HasValue ? null : ScanUploadPassContext.Current.Value;
        var syncingVariant = LocalCaseVariantGuard.FindSyncingVariant(rootFolder, relativePath, stateStore.HasSyncedStateAtOrUnder, freshAfter, passContext?.FolderScanSnapshot);
        // A loss of authority is checked after the lookup and yields true without recording a
        // hold.
        if (hasCurrentAuthority != null && !hasCurrentAuthority())
        {
            return true;
        }

        if (syncingVariant == null)
        {
            // A path still waiting for a normalization-alias rename to be adopted at its
            // destination has its pending queue entries and staged objects discarded and is held.
            if (NormalizationAliasRename.AwaitsDestinationAdoption(
                    rootFolder,
                    relativePath,
                    stateStore,
                    AgentReaderMode.GetMutationQuarantine,
                    path => ScanLocalStateLookup.Resolve(path, stateStore, passContext?.ScanStateSnapshot) is not null,
                    null))
            {
                DiscardStagedObjects(uploadQueue.RemovePendingEntries(relativePath, false));
                return true;
            }

            var scanSnapshot = passContext?.ScanStateSnapshot;
            var hasHold = scanSnapshot != null
                ? scanSnapshot.HasCaseVariantHold(relativePath, stateStore)
                : stateStore.HasCaseVariantHold(relativePath);
            // A stored hold with no syncing variant left means the conflict is gone, so the hold
            // is removed and the file is shared again.
            if (hasHold)
            {
                stateStore.RemoveCaseVariantHold(relativePath);
                Console.WriteLine("[sync][CASE-VARIANT] Name conflict resolved; sharing: " + LogValue.Escape(relativePath));
            }

            return false;
        }

        // Pending entries and staged objects are discarded before the hold is recorded. The log
        // line and telemetry run only when UpsertCaseVariantHold returns true, but the method
        // returns true in both cases.
        DiscardStagedObjects(uploadQueue.RemovePendingEntries(relativePath, false));
        if (stateStore.UpsertCaseVariantHold(relativePath, syncingVariant))
        {
            Console.WriteLine(
                $"[sync][BLOCKED] reason=CASE_VARIANT_NAME path={LogValue.Escape(relativePath)} syncing={LogValue.Escape(syncingVariant)}; "
                + "kept on this device only. Other devices treat both names as one; rename it to share it.");
            Telemetry.CaptureNotice(
                "A local file differs from a syncing file only by letter case; it is kept on this device and not shared.",
                "agent-sync",
                new[] { "agent-case-variant-hold" });
        }

        return true;
    }

    /// <summary>
    /// Compares the cheap metadata (existence, length, write time) first, then opens the file to
    /// compare open-file identity. A missing file or folder gives false; other IO errors propagate
    /// to the caller.
    /// </summary>
    internal static bool SnapshotStillMatches(string path, FileSnapshot snapshot)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length != snapshot.Length || info.LastWriteTimeUtc != snapshot.LastWriteTimeUtc)
            {
                return false;
            }

            FileOpenReporter.NoteAgentAccess(path);
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            // The length is checked again on the open stream to catch a change between the stat
            // call and the open.
            return stream.Length == snapshot.Length && RootedInboundMutation.OpenFileIdentity(stream) == snapshot.Identity;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (DirectoryNotFoundException)
        {
            return false;
        }
    }

    /// <summary>
    /// Records one non-waiting observation of the upload source. It resolves a tracked case alias
    /// first and retains that path. The scope is the recovery scope when it is complete, otherwise
    /// the queue object itself. The folder id comes from the client's X-Folder-Id default header,
    /// or is empty when that header is absent.
    /// </summary>
    internal static async Task ObserveUploadSourceAsync(string requestedPath, string rootFolder, LocalStateStore stateStore, string serverUrl, HttpClient httpClient, DurableUploadQueueStore uploadQueue, UploadSourceRetention retained, CancellationToken cancellationToken)
    {
        var sourcePath = LocalSavePathPolicy.ResolveTrackedCaseAlias(requestedPath, rootFolder, stateStore);
        retained.Retain(sourcePath);
        var folderId = httpClient.DefaultRequestHeaders.TryGetValues("X-Folder-Id", out var values)
            ? values.FirstOrDefault() ?? string.Empty
            : string.Empty;
        var recoveryScope = UploadOperationConflictRecovery.CaptureScope(serverUrl, folderId);
        object scope = recoveryScope.IsComplete ? recoveryScope : uploadQueue;
        await CaptureStableSnapshotAsync(sourcePath, cancellationToken, waitForStability: false, scope: scope, observedPath: requestedPath);
    }

    /// <summary>
    /// Returns a snapshot only when the stability tracker's Observe accepts it. With
    /// waitForStability it makes up to 8 attempts with a 500 ms delay after each failed one,
    /// including the last, so up to 4 s in total. Without it, one attempt is made. A missing file,
    /// or all attempts failing, gives null.
    /// </summary>
    internal static async Task<FileSnapshot> CaptureStableSnapshotAsync(string filePath, CancellationToken cancellationToken, bool waitForStability = true, object scope = null, string observedPath = null)
    {
        try
        {
            var attempts = waitForStability ? 8 : 1;
            for (var attempt = 0; attempt < attempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(filePath))
                {
                    UploadFileStabilityTracker.Current.Forget(filePath);
                    return null;
                }

                try
                {
                    var info = new FileInfo(filePath);
                    FileOpenReporter.NoteAgentAccess(filePath);
                    // The share mode leaves out Write; on Windows this open therefore fails while
                    // another handle holds write access, which lands in the IOException branch and
                    // counts as a failed attempt.
                    await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
                    // Length and write time come from the FileInfo read before the open; identity
                    // comes from the open handle; the authorization epoch is the one current at
                    // capture time.
                    var snapshot = new FileSnapshot(
                        info.Length,
                        info.LastWriteTimeUtc,
                        RootedInboundMutation.OpenFileIdentity(stream),
                        AgentReaderMode.PeekMutationAuthorization().Epoch,
                        scope);
                    cancellationToken.ThrowIfCancellationRequested();
                    if (stream.Length == info.Length && UploadFileStabilityTracker.Current.Observe(filePath, snapshot, observedPath))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        LocalSyncReadFailures.Clear(filePath);
                        return snapshot;
                    }
                }
                catch (FileNotFoundException)
                {
                    LocalSyncReadFailures.Clear(filePath);
                    UploadFileStabilityTracker.Current.Forget(filePath);
                    return null;
                }
                catch (DirectoryNotFoundException)
                {
                    LocalSyncReadFailures.Clear(filePath);
                    UploadFileStabilityTracker.Current.Forget(filePath);
                    return null;
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Lock or permission failures are recorded as read failures, and the tracker
                    // forgets the path so the next attempt starts its observation fresh.
                    LocalSyncReadFailures.Note(filePath);
                    UploadFileStabilityTracker.Current.Forget(filePath);
                }

                if (waitForStability)
                {
                    await Task.Delay(500, cancellationToken);
                }
            }

            return null;
        }
        catch (OperationCanceledException)
        {
            // Tracker state is dropped before rethrowing, so a cancelled capture leaves no partial
            // observation behind.
            UploadFileStabilityTracker.Current.Forget(filePath);
            throw;
        }
    }

    /// <summary>
    /// Finds the tracked path a new file was most likely renamed from. Candidates are other tracked
    /// entries with the same last synced hash (compared case-insensitively), a matching or unknown
    /// size, and no file left on disk. One candidate wins outright. With several, a unique
    /// same-name match wins; otherwise the first candidate whose immediate parent folder name
    /// matches. Example: a/x.txt and b/x.txt are both gone and the new file is c/x.txt, so the name
    /// matches twice, the parent "c" matches neither, and the result is null.
    /// </summary>
    internal static string FindRenameSource(string rootFolder, string newRelativePath, string hash, long sizeBytes, LocalStateStore stateStore)
    {
        var newFileName = Path.GetFileName(newRelativePath);
        var newFullPath = Path.Combine(rootFolder, newRelativePath.Replace('/', Path.DirectorySeparatorChar));
        var candidates = stateStore.ListAll()
            .Where(x => !string.Equals(x.RelativePath, newRelativePath, StringComparison.Ordinal))
            .Where(x => string.Equals(x.LastSyncedHash, hash, StringComparison.OrdinalIgnoreCase))
            .Where(x => !x.SizeBytes.HasValue || x.SizeBytes.Value == sizeBytes)
            .Where(x => !File.Exists(Path.Combine(rootFolder, x.RelativePath.Replace('/', Path.DirectorySeparatorChar))))
            .ToList();

        if (candidates.Count == 1)
        {
            return candidates[0].RelativePath;
        }

        if (candidates.Count > 1)
        {
            var sameName = candidates
                .Where(x => string.Equals(Path.GetFileName(x.RelativePath), newFileName, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (sameName.Count == 1)
            {
                return sameName[0].RelativePath;
            }

            var newParent = Path.GetFileName(Path.GetDirectoryName(newFullPath));
            var sameParent = candidates.FirstOrDefault(x => string.Equals(
                Path.GetFileName(Path.GetDirectoryName(Path.Combine(rootFolder, x.RelativePath.Replace('/', Path.DirectorySeparatorChar)))),
                newParent,
                StringComparison.OrdinalIgnoreCase));
            if (sameParent is not null)
            {
                return sameParent.RelativePath;
            }
        }

        return null;
    }

    /// <summary>
    /// The newline separator keeps path and hash apart, since neither is expected to contain one.
    /// </summary>
    internal static string QueueEntryKey(DurableUploadQueueEntry entry) => entry.RelativePath + "\n" + entry.ContentHash;

    internal static string RestageEntryKey(DurableUploadQueueEntry entry) => entry.RelativePath + "\n" + entry.ContentHash;

    /// <summary>
    /// When the upload ran under a different local operation id, ownership is re-registered under
    /// that id if scan-drain owns the entry, and the entry is rewritten with the id before
    /// completion. The signature is stored under the folder signatures root. A version attribution
    /// is passed only when the server record is supplied.
    /// </summary>
    internal static bool CompleteUpload(DurableUploadQueueStore uploadQueue, LocalStateStore stateStore, string rootFolder, DurableUploadQueueEntry entry, int version, string contentHash, Action<DateTimeOffset> onUploadSucceeded = null, ScanDrainOwnership scanDrainOwnership = null, string localUploadOperationId = null, ServerFileRecord uploadedRecord = null)
    {
        if (localUploadOperationId != null && localUploadOperationId != entry.OperationId)
        {
            if (scanDrainOwnership?.Owns(entry) == true)
            {
                scanDrainOwnership.Register(localUploadOperationId, entry.RelativePath, entry.ContentHash);
            }

            entry = entry with { OperationId = localUploadOperationId };
        }

        return UploadDrainCompletion.Complete(
            uploadQueue,
            stateStore,
            entry,
            version,
            contentHash,
            scanDrainOwnership,
            () => StoreUploadSignature(entry.ObjectPath, DeltaSignatureWriter.FolderSignaturesRoot(rootFolder), entry.RelativePath),
            onUploadSucceeded,
            uploadedRecord is null ? null : VersionAttribution.ForUploadConfirm(uploadedRecord));
    }

    /// <summary>
    /// Batch completion stores signatures in the "signatures" folder under the resolved service
    /// directory, not through FolderSignaturesRoot.
    /// </summary>
    internal static IReadOnlyList<DurableUploadQueueEntry> CompleteUploadBatch(DurableUploadQueueStore uploadQueue, LocalStateStore stateStore, string rootFolder, IReadOnlyList<UploadDrainCompletion.BatchCompletion> completions, Action<DateTimeOffset> onUploadSucceeded, ScanDrainOwnership scanDrainOwnership)
    {
        return UploadDrainCompletion.CompleteBatch(
            uploadQueue,
            stateStore,
            completions,
            scanDrainOwnership,
            entry => StoreUploadSignature(entry.ObjectPath, Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "signatures"), entry.RelativePath),
            onUploadSucceeded);
    }

    /// <summary>
    /// Reads the current upload window; its size comes from the VELLATOR_UPLOAD_QUEUE_WINDOW_FILES
    /// environment setting. An entry is admitted only if it is not internal, not an Office owner
    /// file and not profile-excluded, and its source still exists or it has a validated cached
    /// restage for the given scope and authorization. Rejected entries have their staged object
    /// discarded and an audit line logged.
    /// </summary>
    internal static List<DurableUploadQueueEntry> ReadUploadWindow(DurableUploadQueueStore uploadQueue, string rootFolder, bool advanceWindow = false, string currentScopeKey = null, int currentAuthorizationEpoch = -1, bool currentAuthorizationAllowed = false)
    {
        var windowFiles = ReadEnvInt("VELLATOR_UPLOAD_QUEUE_WINDOW_FILES", 1000, 100, 5000);
        using (ProfileSyncExclusion.Current.BeginEvaluationScope())
        {
            return RenameUploadAdmission.ReadWindow(
                uploadQueue,
                windowFiles,
                entry => !IsInternalSyncPath(entry.RelativePath)
                    && !InternalSyncArtifact.IsOfficeOwnerFileAt(entry.RelativePath, ResolveEntryPath(entry, rootFolder))
                    && !ProfileSyncExclusion.Current.TryGetReason(ResolveEntryPath(entry, rootFolder), rootFolder, out _, true)
                    && (QueueSourceExists(entry, rootFolder)
                        || uploadQueue.HasValidatedCachedRestage(entry, rootFolder, currentScopeKey, currentAuthorizationEpoch, currentAuthorizationAllowed)),
                entry =>
                {
                    DiscardQueuedObject(entry, true);
                    Console.WriteLine("[sync][AUDIT] removed stale upload queue entry path=" + LogValue.Escape(entry.RelativePath));
                },
                advanceWindow,
                PendingUploadDrainWake.Targets);
        }
    }

    /// <summary>
    /// Returns 0 right away when nothing is retained. The set of queued object-path and hash keys
    /// is built once, on the first callback, and hashes are upper-cased so a match does not depend
    /// on letter case. If the queue cannot be read, the reap is skipped for this cycle and 0 is
    /// returned.
    /// </summary>
    internal static int ReapRetainedSnapshots(DurableUploadQueueStore uploadQueue)
    {
        if (!ValidatedUploadSnapshot.HasRetained)
        {
            return 0;
        }

        HashSet<string> queued = null;
        try
        {
            return ValidatedUploadSnapshot.ReapRetained(
                (objectPath, hash) =>
                {
                    queued ??= uploadQueue.ListPending()
                        .Select(e => e.ObjectPath + "\n" + e.ContentHash.ToUpperInvariant())
                        .ToHashSet(StringComparer.Ordinal);
                    return queued.Contains(objectPath + "\n" + hash.ToUpperInvariant());
                },
                null,
                null);
        }
        catch (Exception ex) when (ex is IOException || ex is InvalidOperationException || ex is SqliteException)
        {
            Console.WriteLine("[sync][UPLOAD-SNAPSHOT] Retained snapshot reap skipped: " + ex.GetType().Name);
            Telemetry.CaptureNotice(
                "Retained upload snapshots could not be reaped this cycle (the upload queue could not be read).",
                "agent-sync",
                new[] { "sync-upload-snapshot-reap-failed" });
            return 0;
        }
    }

    /// <summary>
    /// Re-checks the protection policy at open time and throws IOException, not null, so the
    /// caller's IO error handling treats a protected or rootless entry as a read failure.
    /// </summary>
    internal static Stream OpenValidatedSnapshot(ValidatedUploadSnapshot snapshot, DurableUploadQueueEntry entry, string rootFolder)
    {
        var root = rootFolder ?? ResolveRootFromObjectPath(entry.ObjectPath);
        if (root == null
            || IsInternalSyncPath(entry.RelativePath)
            || InternalSyncArtifact.IsOfficeOwnerFileAt(entry.RelativePath, ResolveEntryPath(entry, root))
            || ProfileSyncExclusion.Current.TryGetReason(ResolveEntryPath(entry, root), root, out _, true))
        {
            throw new IOException("Upload source is protected by the profile policy.");
        }

        return snapshot.OpenRead();
    }

    /// <summary>
    /// A root that cannot be resolved gives null and leaves the queue untouched. Protected entries,
    /// whether found by the path checks or by ProtectedProfilePayloadException, are removed from
    /// the queue and their object discarded. IO, access and Win32 failures give null but keep the
    /// entry queued.
    /// </summary>
    internal static ValidatedUploadSnapshot CreateValidatedSnapshot(DurableUploadQueueStore uploadQueue, DurableUploadQueueEntry entry, string rootFolder, CancellationToken cancellationToken)
    {
        var root = rootFolder ?? ResolveRootFromObjectPath(entry.ObjectPath);
        if (root == null)
        {
            return null;
        }

        var fullPath = ResolveEntryPath(entry, root);
        if (IsInternalSyncPath(entry.RelativePath)
            || InternalSyncArtifact.IsOfficeOwnerFileAt(entry.RelativePath, fullPath)
            || ProfileSyncExclusion.Current.TryGetReason(fullPath, root, out _, true))
        {
            uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
            DiscardQueuedObject(entry, true);
            return null;
        }

        try
        {
            return ValidatedUploadSnapshot.CreateReusable(root, entry.ObjectPath, entry.ContentHash, entry.SizeBytes, true, cancellationToken, true);
        }
        catch (ProtectedProfilePayloadException)
        {
            uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
            DiscardQueuedObject(entry, true);
            Console.WriteLine("[sync][HOLD] Protected profile payload was removed from the upload queue.");
            return null;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is Win32Exception)
        {
            Console.WriteLine("[sync][HOLD] Upload byte identity could not be verified.");
            return null;
        }
    }

    /// <summary>
    /// Containment is tested on the normalized path against root plus a separator, so
    /// "/data/sync2/f" is not taken to be inside "/data/sync". An entry like "../other/f" resolves
    /// to "/data/other/f" and gives false. rootFolder must be a full path without a trailing
    /// separator for this prefix test to match.
    /// </summary>
    internal static bool QueueSourceExists(DurableUploadQueueEntry entry, string rootFolder)
    {
        var fullPath = ResolveEntryPath(entry, rootFolder);
        if (!fullPath.StartsWith(rootFolder + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !string.Equals(fullPath, rootFolder, StringComparison.Ordinal))
        {
            return false;
        }

        return File.Exists(fullPath);
    }

    /// <summary>
    /// Forward slashes become the platform separator, and GetFullPath collapses "." and ".."
    /// segments.
    /// </summary>
    internal static string ResolveEntryPath(DurableUploadQueueEntry entry, string rootFolder) =>
        Path.GetFullPath(Path.Combine(rootFolder, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)));

    /// <summary>
    /// A cached restage is considered only when the source path is given but no longer exists on
    /// disk. The folder id here comes from VELLATOR_FOLDER_ID, falling back to "default-folder".
    /// The cache must be validated against the recovery scope's storage key and the current
    /// authorization epoch and state.
    /// </summary>
    internal static bool CanRestageFromCache(string serverUrl, DurableUploadQueueStore uploadQueue, DurableUploadQueueEntry entry, string sourcePath, string rootFolder)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || File.Exists(sourcePath) || string.IsNullOrWhiteSpace(rootFolder))
        {
            return false;
        }

        var folderId = ReadEnv("VELLATOR_FOLDER_ID") ?? "default-folder";
        var recoveryScope = UploadOperationConflictRecovery.CaptureScope(serverUrl, folderId);
        var authorization = AgentReaderMode.PeekMutationAuthorization();
        return recoveryScope.IsComplete
            && uploadQueue.HasValidatedCachedRestage(entry, rootFolder, recoveryScope.StorageKey, authorization.Epoch, authorization.Authorized);
    }
}
