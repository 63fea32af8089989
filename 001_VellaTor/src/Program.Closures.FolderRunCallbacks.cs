using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime;
using VellaTor.Agent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

internal partial class Program
{
    private sealed partial class fq {
        /// <summary>
        /// Presence is recorded before the delivery barrier, so late-rename convergence sees the
        /// path even when the event itself is consumed. Generation and the fingerprint latch are
        /// bumped before the directory check, which means directory changes invalidate fingerprints
        /// but queue no work. On the reconciliation path the lease is disposed here. Otherwise it
        /// travels in state to the queued task.
        /// </summary>
        internal void eoh(object sender, System.IO.FileSystemEventArgs e) { Program.gc state = new Program.gc(); state.esw = this; state.e = e; lateRenameConvergence.ObservePresent(state.e.FullPath); if (watcherDeliveryBarrier.TryHandle(state.e.FullPath, System.IO.WatcherChangeTypes.Changed)) return; if (localEventsGate.DeferUntilReady(new System.Func<System.Boolean>(state.esx)) || !Program.aqp(state.e.FullPath) || Program.asu(state.e.FullPath, folderPath, excludePatterns) || LocalSavePathPolicy.IsNewMacSaveTemporary(state.e.FullPath, folderPath, stateStore, default(System.DateTimeOffset?))) return; if (!Program.asw(folderPath, state.e.FullPath, out state.observedRelativePath)) return; localFilesystemGeneration.Record(System.IO.WatcherChangeTypes.Changed, state.e.FullPath, null); fingerprintVerificationLatch.SetPending(); if (System.IO.Directory.Exists(state.e.FullPath)) return; state.authorizationLease = AgentReaderMode.BeginMutationAuthorization(); state.authorizationObservation = state.authorizationLease.Observation; AuthorizationQuarantineEntry quarantine = AgentReaderMode.GetMutationQuarantine(state.observedRelativePath); state.heldHere = false; if (AgentReaderMode.WatcherMutationNeedsReconciliation(state.authorizationObservation, new System.Func<System.Boolean>(state.esy), new System.Func<System.Boolean>(state.esz))) { AgentReaderMode.RequireUnauthorizedReconciliation(); state.authorizationLease.Dispose(); fullScanScheduler.RequestIntegrityHeal(); } else { state.ownHold = state.heldHere ? AgentReaderMode.CaptureOwnWatcherHold(quarantine, state.observedRelativePath) : null; this.erq(new System.Func<System.Threading.Tasks.Task>(state.eta)); } }
        /// <summary>
        /// Retirement suppression runs before the delivery barrier so deletes caused by retiring a
        /// remote directory are dropped outright. The deferral predicate re-checks filtering and
        /// suppression when the gate opens. A default admission drops the event, Unreconciled
        /// forces a heal, and any other value queues the delete. That queued task owns the lease
        /// and disposes it in finally. Unauthorized or outbound-suppressed deletes go through
        /// Program.awc instead of Program.ato.
        /// </summary>
        internal void eoi(object sender, System.IO.FileSystemEventArgs e) { if (remoteDirectoryRetirementEffects.ShouldSuppressDeleted(e.FullPath)) return; if (watcherDeliveryBarrier.TryHandle(e.FullPath, System.IO.WatcherChangeTypes.Deleted)) return; if (localEventsGate.DeferUntilReady(new System.Func<System.Boolean>(() => Program.aqp(e.FullPath) && !Program.asu(e.FullPath, folderPath, excludePatterns) && !Program.ate(e.FullPath, suppressUntilUtc, inMemoryStateGate))) || !Program.aqp(e.FullPath) || Program.asu(e.FullPath, folderPath, excludePatterns) || LocalSavePathPolicy.IsNewMacSaveTemporary(e.FullPath, folderPath, stateStore, default(System.DateTimeOffset?))) return; if (!Program.asw(folderPath, e.FullPath, out string deletedRelativePath)) return; localFilesystemGeneration.Record(System.IO.WatcherChangeTypes.Deleted, e.FullPath, null); fingerprintVerificationLatch.SetPending(); MutationAuthorizationLease authorizationLease = AgentReaderMode.BeginMutationAuthorization(); LocalMutationAuthorizationObservation authorizationObservation = authorizationLease.Observation; LateRenameAgentWiring.WatcherDeleteAdmission watcherDeleteAdmission = LateRenameAgentWiring.AdmitWatcherDelete(lateRenameConvergence, e.FullPath, deletedRelativePath, authorizationObservation); if (watcherDeleteAdmission == default(LateRenameAgentWiring.WatcherDeleteAdmission)) authorizationLease.Dispose(); else if (watcherDeleteAdmission == LateRenameAgentWiring.WatcherDeleteAdmission.Unreconciled) { AgentReaderMode.RequireUnauthorizedReconciliation(); authorizationLease.Dispose(); fullScanScheduler.RequestIntegrityHeal(); } else { this.erq(new System.Func<System.Threading.Tasks.Task>(async () => { try { if (await inboundMoveSuppressions.ShouldSuppressTargetMutationAsync(e.FullPath, elk.cts.Token)) return; if (Program.ate(e.FullPath, suppressUntilUtc, inMemoryStateGate)) return; LocalSyncReadFailures.Clear(e.FullPath); string relativePath = deletedRelativePath; if (!authorizationObservation.Authorized || AgentReaderMode.RefreshAndIsOutboundSuppressed()) { Program.awc(relativePath, stateStore); return; } if (!AgentReaderMode.AllowExplicitSubtreeMutation(relativePath, authorizationObservation)) { Program.awc(relativePath, stateStore); return; } if (verboseWatcherLogs) System.Console.WriteLine("[sync] Watcher deleted: " + LogValue.Escape(e.FullPath)); await Program.ato(e.FullPath, folderPath, serverUrl, httpClient, stateStore, localTrash, objectsRoot, knownHashes, suppressUntilUtc, inMemoryStateGate, pathLocks, excludePatterns, uploadQueue, retryCount, retryBaseDelay, elk.cts.Token, null); } finally { authorizationLease.Dispose(); } })); } }
        /// <summary>
        /// The tuple carries the event, the authorization peeked when the callback fired, and
        /// whether the rename was already known to be service-driven at that moment. The exclusion
        /// check returns only when both sides are excluded, so moves into or out of an excluded
        /// area still count. If either side fails Program.asx, the event is not tracked as a
        /// rename. The source, when it resolves to a relative path, is quarantined as a delete
        /// instead.
        /// </summary>
        internal void eoj(System.ValueTuple<System.IO.RenamedEventArgs, LocalMutationAuthorizationObservation, System.Boolean> observation) { gy renamed = new gy(); renamed.eup = this; renamed.e = observation.Item1; if (watcherDeliveryBarrier.TryHandle(renamed.e.FullPath, System.IO.WatcherChangeTypes.Renamed)) return; if (observation.Item3 || inboundMoveSuppressions.MatchesExpectedRename(renamed.e.OldFullPath, renamed.e.FullPath) || InboundMoveSuppressionRegistry.IsServiceSourcePath(folderPath, renamed.e.OldFullPath)) return; if (!Program.aqp(renamed.e.FullPath) || !Program.aqp(renamed.e.OldFullPath) || LocalSavePathPolicy.IsNewMacSaveTemporaryRename(renamed.e.OldFullPath, renamed.e.FullPath, folderPath, stateStore) || Program.asu(renamed.e.OldFullPath, folderPath, excludePatterns) && Program.asu(renamed.e.FullPath, folderPath, excludePatterns)) return; if (!Program.asx(folderPath, renamed.e.OldFullPath) || !Program.asx(folderPath, renamed.e.FullPath)) { if (Program.asw(folderPath, renamed.e.OldFullPath, out string sourceRelativePath)) AgentReaderMode.QuarantineDeleteMutation(sourceRelativePath, false); return; } if (!Program.asw(folderPath, renamed.e.OldFullPath, out string oldRelativePath) || !Program.asw(folderPath, renamed.e.FullPath, out string newRelativePath)) return; localFilesystemGeneration.Record(System.IO.WatcherChangeTypes.Renamed, renamed.e.FullPath, renamed.e.OldFullPath); fingerprintVerificationLatch.SetPending(); renamed.authorizationLease = AgentReaderMode.BeginMutationAuthorization(); bool result = false;
            // The effective authorization takes its epoch from the peek made in the rename
            // callback. It is authorized only if both that peek and the fresh lease are authorized
            // under the same epoch, so an epoch change while the event sat in the pump turns the
            // rename unauthorized. An unauthorized rename must be quarantined, or reconciliation
            // and an integrity heal are required. The lease belongs to the queued task only once
            // result is true. If the gate defers or anything throws first, the finally block
            // disposes it here.
            try { LocalMutationAuthorizationObservation localMutationAuthorizationObservation = renamed.authorizationLease.Observation; renamed.authorizationObservation = new LocalMutationAuthorizationObservation(observation.Item2.Epoch, observation.Item2.Authorized && localMutationAuthorizationObservation.Authorized && observation.Item2.Epoch == localMutationAuthorizationObservation.Epoch); if (renamed.authorizationObservation.Authorized || AgentReaderMode.QuarantineObservedRename(oldRelativePath, newRelativePath, renamed.authorizationObservation)) { bool newMacSaveTemporary = LocalSavePathPolicy.IsNewMacSaveTemporary(renamed.e.OldFullPath, folderPath, stateStore, default(System.DateTimeOffset?)); if (renamed.authorizationObservation.Authorized && !newMacSaveTemporary) LocalSavePathPolicy.ObserveExplicitCaseRename(renamed.e.OldFullPath, renamed.e.FullPath, folderPath, stateStore); if (newMacSaveTemporary) renameIntents.ObservePath(newRelativePath); else renameIntents.ObserveRename(oldRelativePath, newRelativePath, System.IO.Directory.Exists(renamed.e.FullPath), renamed.authorizationObservation); renamed.renameJournaled = newMacSaveTemporary || renameIntents.JournalsSource(oldRelativePath); if (!localEventsGate.DeferUntilReady(Program.fo.ebr ?? (Program.fo.ebr = new System.Func<System.Boolean>(Program.fo.eas.egy))))
            { if (verboseWatcherLogs) System.Console.WriteLine("[sync] Watcher renamed: " + LogValue.Escape(renamed.e.OldFullPath) + " -> " + LogValue.Escape(renamed.e.FullPath)); result = true; this.erq(new System.Func<System.Threading.Tasks.Task>(renamed.euq)); } } else { AgentReaderMode.RequireUnauthorizedReconciliation(); fullScanScheduler.RequestIntegrityHeal(); } }
            finally { if (!result) renamed.authorizationLease.Dispose(); }
        }
        /// <summary>
        /// After the reconcile request, every current eligible file is fed to renameIntents so
        /// later renames still match sources whose events were lost.
        /// </summary>
        internal void eok() { remoteDirectoryRetirementEffects.InvalidateObservation(); localFilesystemGeneration.RecordWatcherError(); fullScanScheduler.RequestIntegrityHeal(); foreach (string candidate in RenameCandidateTraversal.Files(folderPath, elo ?? (elo = new System.Func<string, bool>(eol)), elk.cts.Token)) { if (Program.asw(folderPath, candidate, out string relativePath)) renameIntents.ObservePath(relativePath); } }
        internal bool eol(string path) { return Program.asx(folderPath, path) && !Program.asu(path, folderPath, excludePatterns); }
        /// <summary>
        /// Raw rename callback. Suppression and authorization are sampled here rather than when the
        /// pump runs, because inbound-move registrations can change in between. A refused post or a
        /// throwing callback invalidates the retirement observation so later decisions do not rely
        /// on an event that was never processed.
        /// </summary>
        internal void eom(object sender, System.IO.RenamedEventArgs e) { lateRenameConvergence.ObserveRenamed(e.OldFullPath, e.FullPath); using (remoteDirectoryRetirementEffects.EnterNativeObservation(e.FullPath, e.OldFullPath)) { if (watcherDeliveryBarrier.TryHandle(e.FullPath, System.IO.WatcherChangeTypes.Renamed)) return; remoteDirectoryRetirementEffects.ObserveCreated(e.FullPath, e.OldFullPath); try { if (!renameObservationPump.TryPost((e, AgentReaderMode.PeekMutationAuthorization(), inboundMoveSuppressions.MatchesExpectedRename(e.OldFullPath, e.FullPath) || InboundMoveSuppressionRegistry.IsServiceSourcePath(folderPath, e.OldFullPath)))) remoteDirectoryRetirementEffects.InvalidateObservation(); } catch (System.Exception ex) { remoteDirectoryRetirementEffects.InvalidateObservation(); renameObservationPump.ReportCallbackFailure(ex); } } }
        /// <summary>
        /// Every error invalidates observation and bumps generation, even when the throttle folds
        /// it. Logging and reconciliation happen only on ReconcileNow, and telemetry only when
        /// Capture is also set. The inotify-limit case gets its own message because it does not
        /// recover by itself.
        /// </summary>
        internal void eon(object sender, System.IO.ErrorEventArgs e) { System.Exception exception = e.GetException(); System.DateTimeOffset utcNow = System.DateTimeOffset.UtcNow; SyncWatcherErrorThrottle.Decision decision = syncWatcherErrors.Observe(exception, utcNow); remoteDirectoryRetirementEffects.InvalidateObservation(); localFilesystemGeneration.RecordWatcherError(); if (!decision.ReconcileNow) return; renameObservationPump.RequestReconciliation(!decision.InotifyLimit); fullScanScheduler.ReportWatcherError(utcNow, new System.Nullable<System.TimeSpan>(decision.Backoff)); string text = exception?.GetType().Name ?? "unknown"; string text2 = (!decision.InotifyLimit) ? $"[sync][WATCHER] watch interrupted ({text}); reconciliation requested, next check in {decision.Backoff.TotalSeconds:0}s (folded={decision.Suppressed})." : $"[sync][WATCHER] inotify watch limit reached ({text}); live change detection degraded to full-scan polling, next check in {decision.Backoff.TotalSeconds:0}s (folded={decision.Suppressed}). Raise fs.inotify.max_user_watches to restore it."; System.Console.WriteLine(text2); if (!decision.Capture) return; if (decision.InotifyLimit) Telemetry.CaptureNotice($"sync watcher hit the inotify watch limit ({text}: {exception?.Message}) — some directories have no live change detection; full-scan polling covers them", "agent.watcher", new string[1] { "sync-watcher-inotify-limit" }); else Telemetry.CaptureNotice("sync watcher error (" + text + ") — live change detection degraded to full-scan polling until the watch recovers", "agent.watcher", new string[2] { "sync-watcher-error", text }); }
        internal void eoo() { watcher.EnableRaisingEvents = true; }
        /// <summary>
        /// Start failures are throttled with a doubling delay. The first failure in a streak resets
        /// it to FullScanScheduler.DegradedInterval and always acts. Later failures inside the
        /// delay are ignored, and each one that passes doubles the delay up to 2 minutes, e.g. 30s,
        /// 60s, 120s, 120s. Only the first failure logs and sends telemetry.
        /// </summary>
        internal void eop(System.Exception ex, bool firstInStreak) { System.DateTimeOffset utcNow = System.DateTimeOffset.UtcNow; if (firstInStreak) { watcherStartDegradeDelay = FullScanScheduler.DegradedInterval; } else { if (utcNow - lastWatcherStartDegradeUtc < watcherStartDegradeDelay) return; watcherStartDegradeDelay = System.TimeSpan.FromTicks(System.Math.Min(watcherStartDegradeDelay.Ticks * 2, System.TimeSpan.FromMinutes(2.0).Ticks)); } lastWatcherStartDegradeUtc = utcNow; remoteDirectoryRetirementEffects.InvalidateObservation(); renameObservationPump.RequestReconciliation(false); localFilesystemGeneration.RecordWatcherError(); fullScanScheduler.ReportWatcherError(utcNow, default(System.Nullable<System.TimeSpan>)); if (!firstInStreak) return; string text = ex.GetType().Name; System.Console.WriteLine("[sync][WATCHER] watcher could not start; live change detection degraded to full-scan polling, retrying each cycle: " + text); Telemetry.CaptureNotice($"sync watcher could not start ({text}: {ex.Message}) — live change detection degraded to full-scan polling until it starts", "agent.watcher", new string[2] { "sync-watcher-start-failed", text }); }
        /// <summary>
        /// Recovery also records a watcher error, because events during the outage were never seen
        /// and the generation must move.
        /// </summary>
        internal void eoq() { System.Console.WriteLine("[sync][WATCHER] watcher started after an earlier refusal; live change detection restored."); remoteDirectoryRetirementEffects.InvalidateObservation(); renameObservationPump.RequestReconciliation(false); localFilesystemGeneration.RecordWatcherError(); fullScanScheduler.ReportWatcherRecovered(); }
        internal bool eor(string path) { return Program.asx(folderPath, path) && !Program.asu(path, folderPath, excludePatterns); }
        internal string eos(string candidate) { return (!Program.asw(folderPath, candidate, out string relativePath)) ? null : relativePath; }
        internal System.Threading.Tasks.Task eot() { return ObjectStoreGc.RunLoopAsync(objectsRoot, elp ?? (elp = new System.Func<System.Collections.Generic.IReadOnlySet<string>>(eou)), System.TimeSpan.FromMinutes(2.0), System.TimeSpan.FromHours(objectGcIntervalHours), System.TimeSpan.FromHours(objectGcGraceHours), Program.fn.dzy ?? (Program.fn.dzy = new System.Action<System.String>(System.Console.WriteLine)), elk.cts.Token); }
        /// <summary>
        /// Hashes still held by the upload queue are added to the synced set so the object GC never
        /// reclaims content that is waiting to upload.
        /// </summary>
        internal System.Collections.Generic.IReadOnlySet<string> eou() { System.Collections.Generic.HashSet<string> stateInUseHashes = stateStore.EnumerateSyncedHashes(); stateInUseHashes.UnionWith(uploadQueue.EnumerateRetainedObjectHashes()); return stateInUseHashes; }
        internal System.Threading.Tasks.Task eov() { return Program.atm(renameIntents, elk.cts.Token); }
        /// <summary>
        /// The first sweep waits 3 minutes after start. The policy key is marked applied before
        /// evaluation, so a policy change during the sweep wakes the loop again. The skip counter
        /// raises its notice only when it reads 1, i.e. on the second consecutive unknown-tier
        /// skip, once per streak, and it resets after a real sweep. Either override counts as a
        /// known policy.
        /// </summary>
        internal async System.Threading.Tasks.Task eow() { await System.Threading.Tasks.Task.Delay(System.TimeSpan.FromMinutes(3.0), elk.cts.Token); VellaTor.Core.Trash.RetentionPolicyState policyState; while (!elk.cts.Token.IsCancellationRequested) { try { policyState = VellaTor.Core.Trash.RetentionPolicyFile.Read(serviceRoot); trashRetentionWake.MarkApplied(RetentionPolicyKey.Of(policyState)); VellaTor.Core.Trash.TrashRetentionPolicy.Effective effective = VellaTor.Core.Trash.TrashRetentionPolicy.ApplyOverrides(trashRetentionMemory.Resolve(policyState), trashRetentionOverride, trashMaxBytesOverride); long maxBytes = effective.MaxBytes; if (!VellaTor.Core.Trash.TrashRetentionPolicy.ShouldSweep(effective, trashRetentionOverride.HasValue || trashMaxBytesOverride.HasValue)) { switch (trashUnknownTierSkips++) { case 1: Telemetry.CaptureNotice("local trash retention is waiting for a known plan tier and has skipped its sweep; retention-policy.json is missing, unreadable or has no confirmed tier" + (((policyState.Status != VellaTor.Core.Trash.RetentionPolicyFileStatus.Corrupt)) ? string.Empty : " (corrupt file, no known cap)"), "agent.trash-retention", new string[1] { "trash-retention-tier-unknown" }); break; } await this.trashRetentionWake.WaitAsync(System.TimeSpan.FromHours(this.objectGcIntervalHours), this.elk.cts.Token, default, default); continue; } trashUnknownTierSkips = 0; VellaTor.Core.Trash.LocalTrashStore.PurgeResult purgeResult = localTrash.PurgeExpired(System.DateTimeOffset.UtcNow, effective.Retention, maxBytes, effective.CapMinAge); if (purgeResult.Total > 0 || purgeResult.Unremovable > 0) { System.Console.WriteLine($"[sync][GC] trash removed={purgeResult.Total} aged_out={purgeResult.Expired} over_cap={purgeResult.OverCap} reclaimed={Program.avx(purgeResult.ReclaimedBytes)} unremovable={purgeResult.Unremovable}"); }
            if (purgeResult.Unremovable > 0) { Telemetry.CaptureNotice($"local trash retention could not remove {purgeResult.Unremovable} expired capture(s); " + "the .vellator/trash store will keep growing on this device", "agent.trash-retention", new string[1] { "trash-retention-unremovable" }); }
            // The occupancy notice is rate-limited by trashOccupancyThrottle, unlike the
            // unremovable notice, which repeats every sweep.
            var listOccupancy = localTrash.MeasureOccupancy((System.Func<string, System.Nullable<long>>)null); if (trashOccupancyThrottle.ShouldLog(listOccupancy.NoticeRecommended, System.DateTimeOffset.UtcNow)) { System.Console.WriteLine($"[sync][GC] trash occupancy notice: protected={Program.avx(listOccupancy.ProtectedBytes)} volume_free={(listOccupancy.VolumeFreeBytes.HasValue ? Program.avx(listOccupancy.VolumeFreeBytes.Value) : "unknown")}"); }
            // A maxBytes of zero or less means no byte cap, so this over-cap notice never fires
            // then.
            if (maxBytes > 0L && listOccupancy.ProtectedBytes > maxBytes) { System.Console.WriteLine($"[sync][GC] trash over cap and not reclaimable: protected={Program.avx(listOccupancy.ProtectedBytes)} evictable={Program.avx(listOccupancy.EvictableBytes)} cap={Program.avx(maxBytes)}"); Telemetry.CaptureNotice($"local trash holds {Program.avx(listOccupancy.ProtectedBytes)} of captures retention is not allowed to evict, above the {Program.avx(maxBytes)} cap; the .vellator/trash store can " + "no longer be brought under its limit automatically and needs an explicit cleanup", "agent.trash-retention", new string[1] { "trash-retention-protected-over-cap" }); } } catch (System.Exception ex) when (!elk.cts.Token.IsCancellationRequested && !(ex is System.ObjectDisposedException)) { Telemetry.CaptureError("Local trash retention did not complete; the .vellator/trash store will keep growing without bound on this device.", ex); } catch (System.Exception) { break; } await this.trashRetentionWake.WaitAsync(System.TimeSpan.FromHours(this.objectGcIntervalHours), this.elk.cts.Token, default, default); } }
        internal bool eox(string requestId, bool completed) { return PreservedLocalRequestQueue.TryWriteResult(serviceRoot, new PreservedLocalResult(PreservedLocalRequestQueue.RestoreCompletionId(requestId), completed ? "Resolved" : "Failed", (completed ? null : "restore-authorization-changed"))); }
        internal bool eoy(string requestId) { return !HeldRestoreRequestAdmission.MayBeRedelivered(serviceRoot, requestId); }
        /// <summary>
        /// Fields are copied to locals before the await. eob runs after every completed run,
        /// whatever the outcome, but not when Program.att throws. Any non-null outcome counts as
        /// network recovery. DurableEnqueue clears disk-full unconditionally and forces a manifest
        /// reconcile plus an integrity heal. ProbeRequired clears only if stateStore.ProbeWritable
        /// succeeds.
        /// </summary>
        internal async System.Threading.Tasks.Task eoz(System.Threading.CancellationToken token) { string folder = folderPath; string server = serverUrl; System.Net.Http.HttpClient http = httpClient; string folderId = configuredFolderId; LocalStateStore state = stateStore; System.Collections.Generic.Dictionary<string, string> hashes = knownHashes; object gate = inMemoryStateGate; PathLockRegistry locks = pathLocks; DurableUploadQueueStore upload = uploadQueue; string objects = objectsRoot; long maxBytes = maxUploadBytes; int retries = retryCount; System.TimeSpan retryDelay = retryBaseDelay; RestagePollBudget pollBudget = restagePollBudget; System.Action<RestageDonorSnapshot> saveDonorSnapshot = elq; if (saveDonorSnapshot == null) { System.Action<RestageDonorSnapshot> captureSnapshot = (RestageDonorSnapshot snapshot) => restageDonorSnapshot = snapshot; saveDonorSnapshot = captureSnapshot; elq = captureSnapshot; } VellaTor.Agent.RestageRunOutcome? restageRunOutcome = await Program.att(folder, server, http, folderId, state, hashes, gate, locks, upload, objects, maxBytes, retries, retryDelay, pollBudget, saveDonorSnapshot, token, null, deviceId); eob(); if (restageRunOutcome.HasValue) Telemetry.RecordNetworkRecovery("restage-poll"); if (restageRunOutcome.GetValueOrDefault() == RestageRunOutcome.DurableEnqueue) { restageFailures.ClearDiskFull(); Telemetry.RecordDiskRecovery("restage"); fullManifestReconcile.Request(); fullScanScheduler.RequestIntegrityHeal(); } else if (restageRunOutcome.GetValueOrDefault() == RestageRunOutcome.ProbeRequired & restageRunOutcome.HasValue && restageFailures.ClearAfterSuccessfulWrite(new System.Action(stateStore.ProbeWritable))) Telemetry.RecordDiskRecovery("restage"); }
        /// <summary>
        /// Disk-full returns a retry delay so restaging runs again. Any other failure returns null,
        /// and the background operation stops. Telemetry goes through the single-flight reporter so
        /// repeated failures are not reported on every attempt.
        /// </summary>
        internal System.Nullable<System.TimeSpan> epb(System.Exception ex) { if (Program.asr(ex)) { restageFailures.ReportDiskFull(); UploadAttemptSingleFlight.ReportFailure(ex, new System.Action(() => Telemetry.CaptureNotice($"Restage background run hit disk-full ({serverUrl}): {ex.GetType().Name}: {ex.Message}. folder={folderPath}.", "agent-sync", new string[1] { "agent-restage-disk-full" }))); return RestageBackgroundScheduler.GetDiskFullRetryDelay(configuredFolderId); } System.Console.WriteLine("[sync] Restage background operation stopped: " + ex.GetType().Name + ": " + LogValue.Escape(ex.Message)); UploadAttemptSingleFlight.ReportFailure(ex, new System.Action(() => Telemetry.CaptureNotice($"Restage background operation failed ({serverUrl}): {ex.GetType().Name}: {ex.Message}. folder={folderPath}.", "agent-sync", new string[2] { "agent-restage-background-failed", ex.GetType().Name }))); return null; }
        internal void epc(string path) { stateStore.RemoveBlockedDownload(path); }
        /// <summary>
        /// Returning true keeps the download held. It stays held while the folder id is blank or
        /// "default-folder", or while no folder key handoff can be read. Once a key is readable,
        /// the hold is removed and the download resumes.
        /// </summary>
        internal bool epd(ServerFileRecord item) { string downloadKey = Program.aqo(item); if (!encryptedDownloadsAwaitingFolderKey.Contains(downloadKey)) return false; if (string.IsNullOrWhiteSpace(configuredFolderId) || string.Equals(configuredFolderId, "default-folder", System.StringComparison.Ordinal) || VellaTor.Core.Crypto.FolderKeyHandoff.TryReadConfigured(folderPath) is null) return true; encryptedDownloadsAwaitingFolderKey.Remove(downloadKey); System.Console.WriteLine($"[sync][RECOVERY] Folder key is available; resuming encrypted download path={LogValue.Escape(item.RelativePath)} v{item.Version}."); return false; }
        /// <summary>
        /// The Count check skips the hold lookup and its content-hash argument when nothing is
        /// refused.
        /// </summary>
        internal bool epe(ServerFileRecord item) { return e2ePlaintextRefusals.Count > 0 && e2ePlaintextRefusals.ShouldHold(item.RelativePath, Program.aqo(item), e2ePlaintextEpochThisCycle, E2ePlaintextBoundary.HoldContentHash(item)); }
        internal void epf(ServerFileRecord item, E2ePlaintextRefusedException refusal) { e2ePlaintextRefusals.Hold(item.RelativePath, Program.aqo(item), refusal.VerdictEpoch, E2ePlaintextBoundary.HoldContentHash(item)); System.Console.WriteLine($"[sync][BLOCKED] reason=SYNC_E2E_PLAINTEXT_REVISION_REFUSED path={LogValue.Escape(item.RelativePath)} v{item.Version}; waiting for an encrypted version from the sender"); }
        /// <summary>
        /// A relative path that cannot form a valid full path is treated as excluded rather than
        /// synced.
        /// </summary>
        internal bool epg(string relativePath) { try { return Program.asu(System.IO.Path.GetFullPath(System.IO.Path.Combine(folderPath, relativePath.Replace('/', System.IO.Path.DirectorySeparatorChar))), folderPath, excludePatterns); } catch (System.Exception ex) when (ex is System.ArgumentException || ex is System.NotSupportedException || ex is System.IO.PathTooLongException) { return true; } }
        internal void eph() { System.Threading.Volatile.Write(ref statusResendRequested, 1); }
        internal long epi() { return System.Threading.Interlocked.Increment(ref syncStatusSequence); }
        internal void epj() { if (uploadsHeldStatusRelease.OnCoordinationReleased()) eph(); }
        internal System.Threading.Tasks.Task epk(SyncProgressSnapshot snapshot, System.Threading.CancellationToken token) { return Program.axc(serverUrl, httpClient, configuredFolderId, folderPath, Program.awz(folderPath, stateStore, objectsRoot, excludePatterns, maxUploadBytes, serverUrl), snapshot.PendingUploads, snapshot.Facts.SyncableCount, snapshot.Facts.SyncableBytes, snapshot.Facts.ExcludedItems, syncProgressGeneration, snapshot.Sequence, token, snapshot.Facts.OwnerPendingDecisions); }
        internal SyncProgressFacts epl() { return SyncProgressFacts.Current(scanTelemetry, System.Threading.Volatile.Read(ref lastKnownUnauthorizedLocalChanges)); }
        /// <summary>
        /// TryAdd makes each surface and exception-type pair log and capture only once for the
        /// process lifetime.
        /// </summary>
        internal void epm(string surface, System.Exception ex) { string exceptionType = ex.GetType().Name; if (!heartbeatFaultsCaptured.TryAdd(surface + ":" + exceptionType, 0)) return; System.Console.WriteLine($"[sync][PROGRESS] {surface} heartbeat skipped ({exceptionType}); the folder liveness timer keeps reporting."); Telemetry.CaptureNotice($"Folder {surface} heartbeat threw {exceptionType}; status for this folder relies on the liveness timer.", "sync", new string[3] { "sync.heartbeat.skipped", surface, exceptionType }); }
        /// <summary>
        /// CompareExchange allows only one active-upload progress report in flight. The flag is
        /// cleared in finally, so a failed report does not block later ones. Any exception here is
        /// reported once per surface and type through epm.
        /// </summary>
        internal void epn(System.DateTimeOffset completedAtUtc) { try { int pendingUploads = uploadQueue.CountPending(); if (pendingUploads > 0 && uploadsHeldStatusRelease.TryEmitActiveUploadHeartbeat(pendingUploads, completedAtUtc, System.TimeSpan.FromSeconds(15.0))) eph(); if (System.Threading.Interlocked.CompareExchange(ref activeUploadProgressReportInFlight, 1, 0) == 0) { SyncProgressFacts facts = epl(); this.erq(new System.Func<System.Threading.Tasks.Task>(async () => { try { await syncProgressReporter.ReportAsync(facts, syncProgressReportInterval, true, elk.cts.Token, false); } finally { System.Threading.Interlocked.Exchange(ref activeUploadProgressReportInFlight, 0); } })); } } catch (System.Exception ex) { epm("upload", ex); } }
    }
}
