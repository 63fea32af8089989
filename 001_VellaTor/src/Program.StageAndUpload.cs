/*
 * Decides whether one local file needs uploading, and if so stages it and queues it for upload.
 * With a per-path lock held, it repeatedly checks upload authorization, quarantine and case-alias
 * rules. It skips files whose size, write time, content sample or hash match the last synced
 * state, and tries to infer a rename from matching content. Otherwise it stages the content under
 * objectsRoot and records a durable queue entry. In immediate mode (enqueueOnly false) it also
 * uploads at once and records the confirmed version. State is shared through stateStore,
 * uploadQueue, the knownHashes map guarded by gate, and the ambient scan pass context.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Agent;
using VellaTor.Agent.Lan;
using VellaTor.AgentHost;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;

internal partial class Program
{
    /// <summary>
    /// Returns silently on every skip path; only the catch below handles
    /// OperationCanceledException, and other exceptions propagate with just the lock released. When
    /// enqueueOnly is true the method stops once the entry is queued. When forceRestage is true
    /// every shortcut that skips unchanged content is bypassed. The optional arguments come from
    /// scan passes: fingerprintVerificationEpoch enables fingerprint verification bookkeeping, and
    /// scanDrainOwnership selects the scan-specific queue insert.
    /// </summary>
    private static async Task StageAndUploadFileAsync(
        string filePath,
        string rootFolder,
        string objectsRoot,
        string serverUrl,
        HttpClient httpClient,
        LocalStateStore stateStore,
        DurableUploadQueueStore uploadQueue,
        PathLockRegistry pathLocks,
        Dictionary<string, string> knownHashes,
        object gate,
        long maxUploadBytes,
        int retryCount,
        TimeSpan retryBaseDelay,
        bool enqueueOnly,
        bool forceRestage,
        CancellationToken cancellationToken,
        int? fingerprintVerificationEpoch = null,
        LocalStateScanSnapshot? scanStateSnapshot = null,
        FingerprintVerificationBudget? fingerprintVerificationBudget = null,
        ScanDrainOwnership? scanDrainOwnership = null,
        Action? onStaged = null)
    {
        // 131072 is 128 × 1024 bytes. Files at or below this size get a content sample on a cheap
        // match. The legacy verification path only considers files above it.
        const long SampleSizeLimitBytes = 131072;

        // The pass context is ambient and may be null outside a scan pass. In that case there is
        // no scanned stat, no batched verification set, and physical case counts as unverified.
        var passContext = ScanUploadPassContext.Current.Value;
        ScannedFileMetadata? scannedStat = passContext?.ScannedFileStat;
        var verifiedFingerprintPaths = passContext?.VerifiedFingerprintPaths;
        bool verifiedPhysicalCase = passContext?.VerifiedPhysicalCase ?? false;
        // Authorization is observed once here. Every later StillAuthorized call compares against
        // it, so a role change during any await aborts the upload.
        var uploadAuthorization = AgentReaderMode.ObserveMutationAuthorization();
        UploadStabilityScope? stabilityScope = null;

        // The local function captures the stabilityScope variable itself, not its current value.
        // Checks made after the scope is assigned further down therefore include it.
        bool StillAuthorized() => IsUploadStillAuthorized(uploadAuthorization, stabilityScope);

        if (!StillAuthorized())
        {
            return;
        }

        // originalPath is kept because filePath can be replaced by a tracked case alias. The final
        // re-check before queueing resolves the alias from originalPath again to detect drift.
        string originalPath = filePath;
        if (!TryGetRelativePath(rootFolder, originalPath, out var originalRelativePath))
        {
            return;
        }

        // These timings feed UploadStagingTiming.Report once an entry is queued; hashMs adds up
        // the pre-hash and the content hash.
        var stopwatch = Stopwatch.StartNew();
        long lockWaitMs = 0;
        long stabilityWaitMs = 0;
        long hashMs = 0;
        long stagingMs = 0;
        IDisposable? pathLock = null;
        try
        {
            // The lock is keyed on the path as passed in, and it is released only in the finally
            // block. Staging of the same path is therefore serialized across every exit.
            pathLock = await pathLocks.AcquireAsync(filePath, cancellationToken);
            lockWaitMs = stopwatch.ElapsedMilliseconds;

            // A scanned stat is trusted only for a non-forced enqueue-only scan. In that case the
            // existence check is skipped and the snapshot comes from the scan rather than a fresh
            // FileInfo.
            bool useScannedStat = scannedStat.HasValue && !forceRestage && enqueueOnly;
            if (!StillAuthorized() || (!useScannedStat && !File.Exists(filePath)))
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            bool quarantined = AgentReaderMode.IsMutationQuarantined(originalRelativePath);
            LocalStateEntry? scannedState = scanStateSnapshot?.Get(originalRelativePath, stateStore);
            // The physical spelling is kept only when the pass verified it, the path is not
            // quarantined, and the state has a synced hash. Keeping it skips alias resolution and
            // the held-source and unresolved-alias checks further down.
            bool keepPhysicalCase = verifiedPhysicalCase && !quarantined && !string.IsNullOrEmpty(scannedState?.LastSyncedHash);
            filePath = !quarantined && !keepPhysicalCase
                ? LocalSavePathPolicy.ResolveTrackedCaseAlias(originalPath, rootFolder, stateStore)
                : filePath;
            if (LocalSavePathPolicy.IsNewMacSaveTemporary(filePath, rootFolder, stateStore, null))
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            FileSnapshot? snapshot;
            if (useScannedStat)
            {
                var stat = scannedStat!.Value;
                // The hash slot is left empty; the real content hash is only computed after the
                // stability wait.
                snapshot = new FileSnapshot(stat.Length, new DateTime(stat.LastWriteTicks, DateTimeKind.Utc), string.Empty, uploadAuthorization.Epoch, null);
            }
            else
            {
                var info = new FileInfo(filePath);
                snapshot = new FileSnapshot(info.Length, info.LastWriteTimeUtc, string.Empty, uploadAuthorization.Epoch, null);
            }

            // This first size and policy check uses the pre-stability length. It is repeated after
            // the stability wait, at which point no encryption flag is passed.
            if (ShouldSkipUpload(filePath, rootFolder, snapshot.Length, maxUploadBytes, serverUrl, passContext?.EncryptUploads))
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            if (!TryGetRelativePath(rootFolder, filePath, out var relativePath))
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            // When the alias changed the relative path and the original spelling is quarantined,
            // the method returns without clearing stability tracking.
            if (originalRelativePath != relativePath && quarantined)
            {
                return;
            }

            // A quarantined path is released only if the current content counts as re-authored.
            // The child check asks for a single synced entry under "path/", which is enough to
            // know whether any exist.
            if (AgentReaderMode.IsMutationQuarantined(relativePath))
            {
                string currentHash = await ComputeFileHashAsync(filePath, cancellationToken);
                bool hasSyncedChildren = stateStore.ListSyncedByPrefixPage(relativePath + "/", "", 1).Count > 0;
                if (!StillAuthorized() || !AgentReaderMode.ReleaseMutationIfReauthored(relativePath, currentHash, hasSyncedChildren))
                {
                    UploadFileStabilityTracker.Current.Forget(filePath);
                    return;
                }

                Console.WriteLine("[sync][ROLE] Local change re-authored with write access; sharing it now: " + LogValue.Escape(relativePath));
                // After the release, the alias is resolved again from the original path.
                // keepPhysicalCase is cleared so that the case checks below apply.
                filePath = LocalSavePathPolicy.ResolveTrackedCaseAlias(originalPath, rootFolder, stateStore);
                keepPhysicalCase = false;
            }

            // The relative path is recomputed because filePath may have changed above. The
            // quarantine test is then repeated on the final spelling.
            if (!TryGetRelativePath(rootFolder, filePath, out relativePath)
                || AgentReaderMode.IsMutationQuarantined(relativePath)
                || (!keepPhysicalCase && LocalSavePathPolicy.HasHeldAcceptedCaseSource(filePath, rootFolder, stateStore, AgentReaderMode.IsMutationQuarantined)))
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            // The path is still reported to the rename intents before skipping, so an unresolved
            // case alias remains visible to rename tracking.
            if (!keepPhysicalCase && LocalSavePathPolicy.HasUnresolvedTrackedCaseAlias(filePath, rootFolder, stateStore))
            {
                uploadQueue.RenameIntents?.ObservePath(relativePath);
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            // No defer timestamp is passed here; the re-check just before queueing passes one when
            // the pass has a folder scan snapshot.
            if (ShouldDeferForPendingRemoval(rootFolder, relativePath, stateStore, uploadQueue, null, null))
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            // A cheap match requires a previously synced hash and the recorded size and write
            // ticks agreeing with the snapshot. forceRestage disables it.
            LocalStateEntry? currentState = ScanLocalStateLookup.Resolve(relativePath, stateStore, scanStateSnapshot);
            bool cheapMatch = !forceRestage
                && currentState?.LastSyncedHash != null
                && ScanFingerprint.CheapMatch(currentState.SizeBytes, currentState.LastWriteTicks, snapshot.Length, snapshot.LastWriteTimeUtc.Ticks);
            // Verification is due only in a pass that supplies an epoch and only when the policy
            // says this entry's verification is due for that epoch.
            bool verificationDue = cheapMatch
                && fingerprintVerificationEpoch.HasValue
                && FingerprintVerificationPolicy.IsDue(currentState, fingerprintVerificationEpoch.GetValueOrDefault());
            // The legacy path covers state entries that have a synced hash but no recorded size.
            // It only applies to files larger than the sample limit in an enqueue-only pass with
            // an epoch.
            bool legacyVerification = !cheapMatch && !forceRestage && enqueueOnly
                && currentState?.LastSyncedHash != null
                && !currentState.SizeBytes.HasValue
                && snapshot.Length > SampleSizeLimitBytes
                && fingerprintVerificationEpoch.HasValue;

            // When the verification budget is exhausted, the method returns without touching the
            // stability tracker, so the expensive hashing is not done in this pass.
            if ((verificationDue || legacyVerification) && fingerprintVerificationBudget != null && !fingerprintVerificationBudget.TryAcquire())
            {
                return;
            }

            // In a verification pass where verification is not due, a size and write-time match is
            // accepted without reading content.
            if (cheapMatch && fingerprintVerificationEpoch.HasValue && !verificationDue)
            {
                RememberKnownHash(filePath, currentState!.LastSyncedHash, knownHashes, gate);
                UploadFileStabilityTracker.Current.ForgetUnlessRetained(filePath);
                return;
            }

            string? contentSample;
            // Only small files are sampled. In a verification pass the sample is computed
            // asynchronously with a two-second limit; otherwise it is computed synchronously.
            if (cheapMatch && snapshot.Length <= SampleSizeLimitBytes)
            {
                contentSample = fingerprintVerificationEpoch.HasValue
                    ? await ScanFingerprint.TryComputeSampleAsync(filePath, snapshot.Length, TimeSpan.FromSeconds(2), cancellationToken)
                    : ScanFingerprint.TryComputeSample(filePath, snapshot.Length);
            }
            else
            {
                contentSample = null;
            }

            // Size, ticks and sample all match the synced state. Verification is recorded in the
            // pass's set when present, for batching, and otherwise written straight to the store.
            if (cheapMatch && ScanFingerprint.Unchanged(currentState!.SizeBytes, currentState.LastWriteTicks, currentState.ContentSample, snapshot.Length, snapshot.LastWriteTimeUtc.Ticks, contentSample))
            {
                if (fingerprintVerificationEpoch.HasValue)
                {
                    int epoch = fingerprintVerificationEpoch.GetValueOrDefault();
                    if (verifiedFingerprintPaths != null)
                    {
                        verifiedFingerprintPaths.Add(relativePath);
                    }
                    else
                    {
                        stateStore.MarkFingerprintVerified(relativePath, epoch);
                    }
                }

                RememberKnownHash(filePath, currentState.LastSyncedHash, knownHashes, gate);
                UploadFileStabilityTracker.Current.ForgetUnlessRetained(filePath);
                return;
            }

            string? prehashedHash = null;
            long prehashedLength = 0;
            DateTime prehashedWriteTime = default;
            // Pre-hash before the stability wait when a synced file either cheaply matches or
            // lacks a recorded size. This lets unchanged content be confirmed without staging.
            if (enqueueOnly && !forceRestage && currentState?.LastSyncedHash != null
                && (cheapMatch || !currentState.SizeBytes.HasValue))
            {
                long expectedLength = snapshot.Length;
                DateTime expectedWriteTime = snapshot.LastWriteTimeUtc;
                long prehashStart = stopwatch.ElapsedMilliseconds;
                string prehash = await ComputeFileHashAsync(filePath, cancellationToken);
                hashMs = stopwatch.ElapsedMilliseconds - prehashStart;
                var hashedInfo = new FileInfo(filePath);
                // The hash is trusted only if length and exact write time are unchanged since
                // before hashing. This rules out hashing a file that was mid-write.
                bool unchangedSinceHash = hashedInfo.Exists && hashedInfo.Length == expectedLength && hashedInfo.LastWriteTimeUtc == expectedWriteTime;
                if (unchangedSinceHash && StillAuthorized() && string.Equals(currentState.LastSyncedHash, prehash, StringComparison.OrdinalIgnoreCase))
                {
                    string? sample = contentSample ?? ScanFingerprint.TryComputeSample(filePath, expectedLength);
                    RecordUnchangedContent(filePath, relativePath, currentState, stateStore, knownHashes, gate,
                        fingerprintVerificationEpoch, verifiedFingerprintPaths, expectedLength, expectedWriteTime.Ticks, sample, prehash);
                    UploadFileStabilityTracker.Current.ForgetUnlessRetained(filePath);
                    return;
                }

                // The pre-hash is kept so the content hash step can reuse it when the stable
                // snapshot has the same length and write time.
                if (unchangedSinceHash)
                {
                    prehashedHash = prehash;
                    prehashedLength = expectedLength;
                    prehashedWriteTime = expectedWriteTime;
                }
            }

            // The folder id comes from the client's default X-Folder-Id header and is empty when
            // that header is absent. It scopes conflict recovery.
            string folderId = httpClient.DefaultRequestHeaders.TryGetValues("X-Folder-Id", out var folderIds)
                ? folderIds.FirstOrDefault() ?? string.Empty
                : string.Empty;
            stabilityScope = UploadOperationConflictRecovery.CaptureScope(serverUrl, folderId);
            long stabilityStart = stopwatch.ElapsedMilliseconds;
            // Stability tracking is owned by the captured scope when that scope is complete, and
            // by the upload queue otherwise.
            object stabilityOwner = stabilityScope.IsComplete ? stabilityScope : uploadQueue;
            // Waiting is requested in immediate or forced mode. A null snapshot means the file did
            // not settle or is gone, and the method returns without clearing tracking.
            snapshot = await WaitForStableSnapshotAsync(filePath, cancellationToken, !enqueueOnly || forceRestage, stabilityOwner, originalPath);
            stabilityWaitMs = stopwatch.ElapsedMilliseconds - stabilityStart;
            if (!StillAuthorized() || snapshot == null)
            {
                return;
            }

            if (ShouldSkipUpload(filePath, rootFolder, snapshot.Length, maxUploadBytes, serverUrl, null))
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            long contentHashStart = stopwatch.ElapsedMilliseconds;
            // The pre-hash is reused only on an exact match. For example, if it was taken at 1000
            // bytes and time T, a stable snapshot of 1000 bytes at T reuses it, while 1200 bytes
            // forces a fresh hash.
            string contentHash = prehashedHash != null && snapshot.Length == prehashedLength && snapshot.LastWriteTimeUtc == prehashedWriteTime
                ? prehashedHash
                : await ComputeFileHashAsync(filePath, cancellationToken);
            hashMs += stopwatch.ElapsedMilliseconds - contentHashStart;

            // The file must still match the snapshot after hashing; otherwise the hash could
            // describe content that is no longer on disk.
            if (!IsSnapshotCurrent(filePath, snapshot))
            {
                Telemetry.CaptureNotice("Upload source changed after hashing or staging; the intermediate version was not queued.", "agent-sync", new[] { "agent-upload-source-changed-during-staging" });
                return;
            }

            if (!StillAuthorized())
            {
                return;
            }

            // An awaiting-donor record with a different hash blocks the upload unless three things
            // hold: the record sits at another spelling, that spelling's file is gone, and its
            // hash equals this path's last synced hash. Only in that case is the record cleared as
            // a case rename.
            var unrestorable = stateStore.GetUnrestorable(relativePath);
            if (unrestorable != null
                && unrestorable.Reason == UnrestorableReason.AwaitingDonor
                && !string.Equals(unrestorable.ContentHash, contentHash, StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(unrestorable.RelativePath, relativePath, StringComparison.Ordinal)
                    || File.Exists(Path.Combine(rootFolder, unrestorable.RelativePath.Replace('/', Path.DirectorySeparatorChar)))
                    || !string.Equals(unrestorable.ContentHash, stateStore.Get(relativePath)?.LastSyncedHash, StringComparison.OrdinalIgnoreCase))
                {
                    UploadFileStabilityTracker.Current.Forget(filePath);
                    return;
                }

                stateStore.RemoveUnrestorable(unrestorable.RelativePath);
                Console.WriteLine($"[sync][CASE-RENAME] cleared the donor wait of the old spelling {LogValue.Escape(unrestorable.RelativePath)}; " + $"sharing {LogValue.Escape(relativePath)}");
            }

            // matchesSyncedState compares hashes case-insensitively, like every other hash
            // comparison in this method.
            bool matchesSyncedState = currentState?.LastSyncedHash != null
                && string.Equals(currentState.LastSyncedHash, contentHash, StringComparison.OrdinalIgnoreCase);
            string? uploadSample = contentSample ?? ScanFingerprint.TryComputeSample(filePath, snapshot.Length);

            // A cheap match whose hash now differs means the content changed while size and write
            // time were preserved; this is reported and the upload continues.
            if (cheapMatch && currentState?.LastSyncedHash != null && !matchesSyncedState)
            {
                Telemetry.CaptureNotice(
                    "Local file content diverged from last-synced state while its size and modification time were unchanged (a timestamp-preserving rewrite — backup restore, cp -p, rsync -t, touch -r). Detected by content verification; re-uploading. "
                    + $"path='{relativePath}' size={snapshot.Length} "
                    + "hadSample="
                    + (currentState.ContentSample != null).ToString().ToLowerInvariant(),
                    "agent-sync",
                    new[] { "agent-ondisk-hash-diverged-from-state" });
            }

            // Every shortcut below (unchanged content, already-known hash, rename) is skipped when
            // forceRestage is set.
            if (!forceRestage)
            {
                if (matchesSyncedState)
                {
                    RecordUnchangedContent(filePath, relativePath, currentState, stateStore, knownHashes, gate,
                        fingerprintVerificationEpoch, verifiedFingerprintPaths, snapshot.Length, snapshot.LastWriteTimeUtc.Ticks, uploadSample, contentHash);
                    UploadFileStabilityTracker.Current.ForgetUnlessRetained(filePath);
                    return;
                }

                // A known matching hash means this content was already staged. In immediate mode,
                // a pending queue entry for the same hash gets a drain wake-up instead of being
                // staged again.
                if (TryGetKnownHash(filePath, knownHashes, gate, out var knownHash)
                    && string.Equals(knownHash, contentHash, StringComparison.OrdinalIgnoreCase))
                {
                    if (!enqueueOnly && uploadQueue.ContainsPending(relativePath, contentHash))
                    {
                        PendingUploadDrainWake.Current.Request(relativePath);
                    }

                    UploadFileStabilityTracker.Current.ForgetUnlessRetained(filePath);
                    return;
                }

                // Rename inference looks for a synced entry with the same content. A committed
                // server version moves the state: the source is recorded at that version with no
                // hash, and the new path is recorded with the hash and attribution.
                uploadQueue.RenameIntents?.ObservePath(relativePath);
                string? renameSourceRelativePath = FindRenameSource(rootFolder, relativePath, contentHash, snapshot.Length, stateStore);
                if (AutomaticSharedRemovalPolicy.AllowsRename && !string.IsNullOrWhiteSpace(renameSourceRelativePath))
                {
                    if (!StillAuthorized())
                    {
                        return;
                    }

                    LocalStateEntry? renameSourceState = stateStore.Get(renameSourceRelativePath);
                    using (HttpResponseMessage response = await SendWithRetryAsync(
                        ct => PostRenameAsync(httpClient, serverUrl, renameSourceRelativePath, relativePath, ct),
                        retryCount, retryBaseDelay, cancellationToken, false, false))
                    {
                        if (response.IsSuccessStatusCode)
                        {
                            var renameResult = await ReadJsonAsync<RenameResponse>(response.Content, "upload-path rename inference", cancellationToken);
                            int committedVersion = 0;
                            if (RenameResponseCommitPolicy.TryGetCommittedVersion(renameResult?.Version, out committedVersion))
                            {
                                RememberKnownHash(filePath, contentHash, knownHashes, gate);
                                var attribution = VersionAttribution.ForLocalRename(stateStore.Get(renameSourceRelativePath), contentHash);
                                stateStore.Upsert(renameSourceRelativePath, committedVersion, null, null, null, false, null, null);
                                stateStore.UpsertAttributed(relativePath, committedVersion, contentHash, snapshot.Length, snapshot.LastWriteTimeUtc.Ticks, false, uploadSample, snapshot.Length, attribution);
                                VersionHistoryContext.RecordRename(renameSourceRelativePath, relativePath, contentHash, committedVersion, attribution);
                                UploadFileStabilityTracker.Current.Forget(filePath);
                                Console.WriteLine("[sync][IMPORTANT][RENAME] " + LogValue.Escape(renameSourceRelativePath) + " -> " + LogValue.Escape(relativePath));
                                return;
                            }

                            // An unconfirmed rename is recorded as such and the source's known
                            // hash is forgotten. Control then falls through to a normal upload; an
                            // HTTP failure also falls through after logging.
                            if (renameSourceState != null)
                            {
                                CommittedScanRenameBookkeeper.ApplyUnconfirmed(stateStore, renameSourceState, relativePath);
                            }

                            ForgetKnownHash(Path.Combine(rootFolder, renameSourceRelativePath.Replace('/', Path.DirectorySeparatorChar)), knownHashes, gate);
                            Console.WriteLine("[sync] Rename source was not confirmed by relay; uploading new path instead: " + LogValue.Escape(renameSourceRelativePath) + " -> " + LogValue.Escape(relativePath));
                        }
                        else
                        {
                            string responseBody = await response.Content.ReadAsStringAsync(cancellationToken);
                            Console.WriteLine($"[sync] Rename detection failed path={LogValue.Escape(relativePath)}: HTTP {(int)response.StatusCode}: {responseBody}");
                        }
                    }
                }
            }

            if (!StillAuthorized())
            {
                return;
            }

            long stageStart = stopwatch.ElapsedMilliseconds;
            // Content is staged under objectsRoot, keyed by the content hash. The snapshot check
            // after staging catches writes that happened during the copy.
            string stagedObjectPath = await StageObjectAsync(filePath, contentHash, objectsRoot);
            stagingMs = stopwatch.ElapsedMilliseconds - stageStart;

            if (!IsSnapshotCurrent(filePath, snapshot))
            {
                Telemetry.CaptureNotice("Upload source changed after hashing or staging; the intermediate version was not queued.", "agent-sync", new[] { "agent-upload-source-changed-during-staging" });
                return;
            }

            if (!StillAuthorized())
            {
                return;
            }

            // Path rules are re-checked after all the awaits because state may have changed. The
            // last clause requires that resolving the alias from originalPath still yields the
            // same filePath, unless the original spelling is quarantined.
            if (LocalSavePathPolicy.IsNewMacSaveTemporary(filePath, rootFolder, stateStore, null)
                || LocalSavePathPolicy.HasUnresolvedTrackedCaseAlias(filePath, rootFolder, stateStore)
                || LocalSavePathPolicy.HasHeldAcceptedCaseSource(filePath, rootFolder, stateStore, AgentReaderMode.IsMutationQuarantined)
                || AgentReaderMode.IsMutationQuarantined(relativePath)
                || (originalRelativePath != relativePath && quarantined)
                || !string.Equals(filePath, !quarantined ? LocalSavePathPolicy.ResolveTrackedCaseAlias(originalPath, rootFolder, stateStore) : filePath, StringComparison.Ordinal))
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            // A defer timestamp is passed only when the pass has a folder scan snapshot; otherwise
            // null is passed, as in the earlier check.
            DateTime? deferSince = passContext?.FolderScanSnapshot == null ? null : DateTime.UtcNow;
            if (ShouldDeferForPendingRemoval(rootFolder, relativePath, stateStore, uploadQueue, deferSince, null))
            {
                UploadFileStabilityTracker.Current.Forget(filePath);
                return;
            }

            // For paths that are not service metadata, the version this upload displaces is
            // captured into version-history trash before queueing.
            if (!IsServiceMetadataPath(relativePath))
            {
                await LocalOverwriteCapture.CaptureDisplacedAsync(VersionHistoryContext.Trash, objectsRoot, relativePath, stateStore.Get(relativePath), contentHash, cancellationToken, null);
                if (!StillAuthorized())
                {
                    return;
                }
            }

            // Scan passes that own draining use the scan-specific insert. A null operation id
            // means the queue did not accept the entry, and the method returns without clearing
            // tracking.
            string? operationId = enqueueOnly && scanDrainOwnership != null
                ? uploadQueue.TryUpsertForScan(relativePath, contentHash, snapshot.Length, stagedObjectPath, scanDrainOwnership, uploadAuthorization)
                : uploadQueue.TryUpsert(relativePath, contentHash, snapshot.Length, stagedObjectPath, uploadAuthorization);
            if (operationId == null)
            {
                return;
            }

            UploadFileStabilityTracker.Current.Forget(filePath);
            onStaged?.Invoke();
            Console.WriteLine($"[sync][METRICS] plan-add size={snapshot.Length} type=UPLOAD path={LogValue.Escape(relativePath)}");
            UploadStagingTiming.Report(stopwatch.ElapsedMilliseconds, lockWaitMs, stabilityWaitMs, hashMs, stagingMs, enqueueOnly, snapshot.Length);
            // In enqueue-only mode the queued entry is left for the drain to upload; only the
            // known hash is recorded.
            if (enqueueOnly)
            {
                RememberKnownHash(filePath, contentHash, knownHashes, gate);
                return;
            }

            // The upload is registered as in flight for its length until this block exits.
            using (uploadQueue.EnterInFlightUpload(operationId, snapshot.Length))
            {
                ServerFileRecord? record = await UploadStagedFileAsync(
                    serverUrl,
                    httpClient,
                    uploadQueue,
                    stateStore,
                    new DurableUploadQueueEntry(operationId, relativePath, contentHash, snapshot.Length, stagedObjectPath, DateTimeOffset.UtcNow, null, null, 0L),
                    filePath,
                    retryCount,
                    retryBaseDelay,
                    cancellationToken,
                    null,
                    rootFolder);
                // The operation id reported by the server record is preferred over the local one,
                // since bookkeeping must use the confirmed id.
                string confirmedOperationId = record?.LocalUploadOperationId ?? operationId;
                // There are three outcomes: this call marked the entry uploaded, it was already
                // marked uploaded, or it was removed while in flight. Only a removed entry takes
                // the newer-version-only state update below.
                bool markedUploaded = record != null && uploadQueue.MarkUploaded(confirmedOperationId, relativePath, contentHash);
                bool uploaded = record != null && (markedUploaded || uploadQueue.WasUploaded(confirmedOperationId, relativePath, contentHash));
                bool removedInFlight = record != null && !uploaded && uploadQueue.ConsumeRemovedInFlight(confirmedOperationId, relativePath, contentHash);
                if (record != null && (uploaded || removedInFlight))
                {
                    if (uploaded)
                    {
                        RememberKnownHash(filePath, contentHash, knownHashes, gate);
                        stateStore.UpsertAttributed(relativePath, record.Version, contentHash, snapshot.Length, snapshot.LastWriteTimeUtc.Ticks, false, uploadSample, snapshot.Length, VersionAttribution.ForUploadConfirm(record));
                        uploadQueue.RenameIntents?.RememberCommittedUploadedFile(relativePath, record.Version, contentHash, cancellationToken);
                        string signaturesDirectory = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "signatures");
                        await WriteSignatureAsync(filePath, signaturesDirectory, relativePath, cancellationToken);
                        // Completion logs and the LAN peer notification run only when this call
                        // did the marking, so an entry already marked elsewhere is not announced
                        // twice.
                        if (markedUploaded)
                        {
                            Console.WriteLine($"[sync][METRICS] done-add size={snapshot.Length} type=UPLOAD path={LogValue.Escape(relativePath)}");
                            Console.WriteLine($"[sync][IMPORTANT][UPLOAD] size={snapshot.Length} path={LogValue.Escape(relativePath)}");
                            LanState.NotifyPeersFireAndForget(relativePath, contentHash, snapshot.Length);
                        }
                    }
                    else
                    {
                        stateStore.TryUpsertIfNewerVersion(relativePath, record.Version, contentHash, snapshot.Length, VersionAttribution.ForUploadConfirm(record));
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation clears stability tracking before rethrowing; the finally block still
            // releases the path lock.
            UploadFileStabilityTracker.Current.Forget(filePath);
            throw;
        }
        finally
        {
            pathLock?.Dispose();
        }
    }
}
