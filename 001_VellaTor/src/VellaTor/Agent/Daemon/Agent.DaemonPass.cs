using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using VellaTor.Core.Volume;
using VellaTor.Core.Trash;
using VellaTor.AgentHost;

namespace VellaTor.Agent;

/// <summary>
/// Folders of one process share how often their local fingerprints (blocked download retries,
/// hash checks) are revisited: a folder is due again only after the interval since its last visit.
/// </summary>
internal sealed class LocalFingerprintTimelinessGroup(TimeSpan interval)
{
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastVisit = new(StringComparer.Ordinal);

    public static LocalFingerprintTimelinessGroup Shared { get; } = new(TimeSpan.FromMinutes(1));

    public bool TryBeginVisit(string folderId, DateTimeOffset nowUtc)
    {
        var last = _lastVisit.GetOrAdd(folderId, DateTimeOffset.MinValue);
        return nowUtc - last >= interval && _lastVisit.TryUpdate(folderId, nowUtc, last);
    }
}

/// <summary>The presence the daemon publishes while a pass runs (a <c>[presence]</c> line on stdout every interval, read by the launcher).</summary>
internal sealed class PresenceHeartbeat
{
    private readonly string _folderId;
    private readonly string? _deviceId;
    private readonly string? _deviceName;
    private readonly CancellationTokenSource _stop;
    private readonly Task _loop;

    public PresenceHeartbeat(string folderId, string? deviceId, string? deviceName, string?[] state, int intervalSeconds, CancellationToken cancellationToken)
    {
        (_folderId, _deviceId, _deviceName) = (folderId, deviceId, deviceName);
        _stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _loop = Task.Run(async () =>
        {
            try
            {
                while (!_stop.IsCancellationRequested)
                {
                    Publish(state);
                    await Task.Delay(TimeSpan.FromSeconds(Math.Max(1, intervalSeconds)), _stop.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
        });
    }

    private void Publish(string?[] state) => Console.WriteLine("[presence] " + JsonSerializer.Serialize(new
    {
        folderId = _folderId, deviceId = _deviceId, deviceName = _deviceName,
        presence = state[0], activity = state[1], receive = state[2], admission = state[3], detail = state[4], reason = state[5],
        atUtc = DateTimeOffset.UtcNow,
    }));

    /// <summary>Stops the periodic line (a newer heartbeat of the folder took over).</summary>
    public void Stop() => _stop.Cancel();

    /// <summary>Stops the periodic line and publishes the final presence once.</summary>
    public async Task PublishFinalAsync(string presence, string activity, string receive, string admission, string? detail, string? reason)
    {
        _stop.Cancel();
        await _loop;
        Publish([presence, activity, receive, admission, detail, reason]);
    }
}

internal static partial class Agent
{
    private static string PartitionResetIntentPath(string rootFolder) => Path.Combine(FolderStateDirectory(rootFolder), "partition-reset.intent");

    /// <summary>Set when a drained partition reset leaves the folder key to be rebound on the new partition.</summary>
    public static string PartitionResetFolderKeyRebindMarkerPath => Path.Combine(CoreProductConstants.LocalData.StateRoot, "partition-reset.folder-key-rebind");

    public static void ClearPartitionResetMarkerForFolderKeyRebind()
    {
        if (File.Exists(PartitionResetFolderKeyRebindMarkerPath)) File.Delete(PartitionResetFolderKeyRebindMarkerPath);
    }

    /// <summary>
    /// Finishes a partition reset an earlier run opened (<c>partition-reset.intent</c> in the folder
    /// state) before ordinary sync: the working-tree staging is repaired, the intent removed and the
    /// folder key marked for rebinding. An intent of another folder or state database needs attention;
    /// staging that cannot be removed yet is retried.
    /// </summary>
    public static Task<ConsumeRestageCleanupJournalResult> DrainOpenedPartitionResetIntentBeforeOrdinarySyncAsync(
        string serverUrl, HttpClient httpClient, string rootFolder, string? deviceId, string? folderId, long stateDatabaseApplicationId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var intentPath = PartitionResetIntentPath(rootFolder);
        if (!FolderSessionPathSafety.TryReadTextFile(intentPath, out var text)) return Task.FromResult(ConsumeRestageCleanupJournalResult.Complete);
        try
        {
            var intent = JsonDocument.Parse(text).RootElement;
            string? Text(string name) => intent.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            var applicationId = intent.TryGetProperty("applicationId", out var a) && a.TryGetInt64(out var n) ? n : stateDatabaseApplicationId;
            if (!string.Equals(Text("folderId"), folderId, StringComparison.Ordinal) || applicationId != stateDatabaseApplicationId
                || (Text("deviceId") is { } intentDevice && !string.Equals(intentDevice, deviceId, StringComparison.Ordinal)))
                return Task.FromResult(ConsumeRestageCleanupJournalResult.NeedsAttention);
        }
        catch (JsonException)
        {
            return Task.FromResult(ConsumeRestageCleanupJournalResult.NeedsAttention);
        }
        try
        {
            ReconcilePartitionResetWorkingTreeArtifacts(rootFolder);
        }
        catch (PartitionResetStagingPreflightException)
        {
            return Task.FromResult(ConsumeRestageCleanupJournalResult.Retryable);
        }
        File.Delete(intentPath);
        Directory.CreateDirectory(Path.GetDirectoryName(PartitionResetFolderKeyRebindMarkerPath)!);
        FolderSessionPathSafety.TryWriteAtomicFile(PartitionResetFolderKeyRebindMarkerPath, folderId ?? "");
        return Task.FromResult(ConsumeRestageCleanupJournalResult.Complete);
    }

    /// <summary>
    /// Ingests the committed state-capsec journal (<c>capsec-jws.journal</c> beside the cache): each
    /// compact JWS whose payload names this folder is kept in <c>capsec-state.jsonl</c>; malformed or
    /// foreign entries go to the dead-letter pool. A state that cannot be written is recorded as a
    /// persistence failure and retried.
    /// </summary>
    public static async Task<ConsumeRestageCleanupJournalResult> IngestClientFirstStateCapsecAsync(
        string serverUrl, HttpClient httpClient, string cachePath, string? folderId, LocalStateStore stateStore, CancellationToken cancellationToken)
    {
        var journal = Path.Combine(cachePath, "capsec-jws.journal");
        if (!File.Exists(journal)) return ConsumeRestageCleanupJournalResult.Complete;
        try
        {
            stateStore.ProbeWritable();
            var accepted = new List<string>();
            foreach (var line in (await File.ReadAllLinesAsync(journal, cancellationToken)).Where(l => l.Length > 0))
            {
                if (CapsecFolder(line) is { } entryFolder && string.Equals(entryFolder, folderId, StringComparison.Ordinal))
                {
                    accepted.Add(line);
                    continue;
                }
                Directory.CreateDirectory(ArtifactCapsecWriter.PoolDirectory);
                await File.WriteAllTextAsync(Path.Combine(ArtifactCapsecWriter.PoolDirectory, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.jws"), line, cancellationToken);
            }
            await File.AppendAllLinesAsync(Path.Combine(cachePath, "capsec-state.jsonl"), accepted, cancellationToken);
            File.Delete(journal);
            global::Program.config_file_writer.LastPersistFailureForStateDatabase = false;
            return ConsumeRestageCleanupJournalResult.Complete;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            global::Program.config_file_writer.LastPersistFailureForStateDatabase = true;
            return ConsumeRestageCleanupJournalResult.Retryable;
        }
    }

    private static string? CapsecFolder(string compactJws)
    {
        var parts = compactJws.Split('.');
        if (parts.Length != 3) return null;
        try
        {
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return doc.RootElement.TryGetProperty("folderId", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    private static readonly ConcurrentDictionary<string, PresenceHeartbeat> Heartbeats = new(StringComparer.Ordinal);

    /// <summary>Starts the folder's presence heartbeat; one runs per folder, so a new one stops the one before it.</summary>
    public static PresenceHeartbeat BeginPresenceHeartbeat(
        string serverUrl, HttpClient httpClient, string folderId, string? deviceId, string? deviceName, string folderPath,
        string presence, string activity, string receive, string admission, string? detail, string? reason, int intervalSeconds, CancellationToken cancellationToken)
    {
        var heartbeat = new PresenceHeartbeat(folderId, deviceId, deviceName, [presence, activity, receive, admission, detail, reason], intervalSeconds, cancellationToken);
        Heartbeats.AddOrUpdate(folderId ?? "", heartbeat, (_, previous) =>
        {
            previous.Stop();
            return heartbeat;
        });
        return heartbeat;
    }

    /// <summary>
    /// Publishes the folder's status line after a pass: counts from the local state, the conflict
    /// copies beside the files, the files the relay refused for size, the local changes reader mode
    /// holds, the files held back for a case-variant name, a relay capacity refusal still held
    /// against uploads, and the incoming-change notices of the last day.
    /// </summary>
    public static Task UpdateFolderStatus(
        FolderSyncService sync, SelectedFolder? folder, string? folderId, string serverUrl, HttpClient httpClient, LocalStateStore stateStore,
        string deviceName, string? deviceId, string connectionDeviceLabel, DaemonState state, string? detail)
    {
        var entries = stateStore.ListAll();
        var blocked = stateStore.ListBlockedDownloads().Count;
        var root = sync.RootFolder;
        var overLimit = RelayUploadSizeRefusals.ForFolder(root);
        var held = AgentReaderMode.ListMutationQuarantine();
        var caseHeld = stateStore.CountCaseVariantHolds();
        var capacity = RelayDeliveryRefusalFeedback.Current("sync-capacity");
        var now = DateTimeOffset.UtcNow;
        var cause = capacity is not null ? SyncCause.RelayCapacityExceeded
            : caseHeld > 0 ? SyncCause.CaseVariantConflict
            : held.Count > 0 ? SyncCause.LocalChangesNotShared
            : overLimit.Paths.Count > 0 ? SyncCause.FileOverRelayLimit
            : SyncCause.Ok;
        var report = new SyncStatusReport
        {
            FolderId = folderId ?? folder?.FolderId ?? "",
            AgentInstanceId = $"{Environment.ProcessId}",
            ReportSequence = stateStore.NextSyncProgressGeneration(),
            ReportedAtUtc = now,
            Phase = capacity is not null || held.Count > 0 ? SyncPhase.Blocked : blocked > 0 || overLimit.Paths.Count > 0 || caseHeld > 0 ? SyncPhase.SyncPending : SyncPhase.Synced,
            Cause = cause,
            FilesDone = entries.Count,
            FilesTotal = entries.Count + blocked,
            BytesDone = entries.Sum(e => e.SizeBytes ?? 0),
            BytesTotal = entries.Sum(e => e.SizeBytes ?? 0),
            // Free space of the folder's volume; 0 when it cannot be measured.
            DiskFreeBytes = folder?.Root is { Length: > 0 } folderRoot ? Math.Max(0, VellaTor.Core.Diagnostics.VolumeFreeSpace.ReadAvailableFreeBytes(folderRoot)) : 0,
            Conflicts = VellaTor.Core.Conflicts.ConflictReview.Count(root),
            OverRelayLimitFiles = overLimit.Paths.Count + RelayUploadSizeRefusals.OverflowCountFor(root),
            RelayUploadLimitBytes = overLimit.MinimumLimit,
            OverRelayLimitPaths = SyncStatusReport.SanitizeAffectedPaths(overLimit.Paths, bounded: true),
            OverRelayLimitPathsTruncated = overLimit.Paths.Count > SyncStatusReport.MaxAffectedPaths,
            OverRelayLimitUnattributedPaths = overLimit.UnattributedPaths.Count > 0 ? SyncStatusReport.SanitizeAffectedPaths(overLimit.UnattributedPaths, bounded: true) : null,
            LocalChangesNotSharedCount = held.Count,
            LocalChangesNotShared = held.Count > 0 ? SyncStatusReport.SanitizeAffectedPaths(held.Select(h => h.RelativePath).ToList(), bounded: true) : null,
            CaseVariantHoldCount = caseHeld,
            CaseVariantHeldPaths = caseHeld > 0 ? SyncStatusReport.SanitizeAffectedPaths(stateStore.ListCaseVariantHolds(SyncStatusReport.MaxAffectedPaths), bounded: true) : null,
            IncomingChangeNotices = IncomingChangeNotices.Current(folderId ?? "", now),
        };
        report = report with
        {
            Issues = SyncStatusIssueProjection.FromReport(report, report.AgentInstanceId, report.ReportSequence, report.AssignmentGeneration, now,
                false, false, false, false, false, capacity?.Failure.Reason, capacity?.Failure.Capacity),
            IssuesComplete = true,
        };
        Console.WriteLine(SyncStatusInvariant.Normalize(report).ToLogLine());
        return Task.CompletedTask;
    }

    /// <summary>The upload hold last said, so a pass repeats it only when the hold's reason changed.</summary>
    private static string? _announcedUploadHold;

    /// <summary>
    /// One local mutation pass after the scan: pending download acknowledgements are delivered,
    /// held (folder-key blocked) downloads are counted and, when the folder is due in its timeliness
    /// group, requested again with their stale inbound temporaries swept; a quota-blocked pass only
    /// reports why uploads wait. The pass asks for a restart when the folder's account, partition or
    /// connection generation moved while it ran. An unavailable folder is left untouched.
    /// </summary>
    public static async Task<LocalMutationPassResult> RunLocalMutationPassAsync(
        (HashSet<string> Exclude, IReadOnlyList<string>? Isolated) exclusion,
        FolderSyncService sync,
        LocalFingerprintTimelinessGroup timeliness,
        bool pullsEnabled,
        bool pushesEnabled,
        string? storedDeviceName,
        string serverUrl,
        string rootFolder,
        string? deviceId,
        HttpClient httpClient,
        string? folderId,
        string cachePath,
        int ackRetryCount,
        SyncStatePaths statePaths,
        LocalStateStore stateStore,
        string smartHashCache,
        HttpClient? sharedHttpClient = null,
        FolderScopePromotionGate? scopePromotion = null,
        bool quotaBlockedPendingUploads = false,
        string? relayQuotaPauseDetail = null,
        FolderLocalAvailabilityResult? currentFolderLiveness = null,
        InboundMoveSuppressionRegistry? inboundMoves = null)
    {
        if (currentFolderLiveness is { Available: false }) return new(false, false, false, 0, 0, 0);
        var connectionBefore = stateStore.LoadFolderConnectionContext();
        var partitionBefore = stateStore.ReadCachedPartitionIdentity();
        var quarantinedBefore = stateStore.CountIncompatibleInboundPaths();
        bool Excluded(string path) => exclusion.Exclude.Contains(path)
            || (exclusion.Isolated ?? []).Any(p => path == p || path.StartsWith(p.TrimEnd('/') + "/", StringComparison.Ordinal));

        var blocked = 0;
        var retryRequested = 0;
        long cleanedBytes = 0;
        if (pullsEnabled)
        {
            // Feed: deletes and renames published past the stored cursor are applied first, so the
            // heads below see the moved paths as synced.
            var trash = VersionHistoryContext.Trash ?? new LocalTrashStore(Path.Combine(statePaths.ServiceRoot, "trash"));
            var lineageHashes = new Dictionary<string, string>(StringComparer.Ordinal);
            // A relay that cannot be reached is left to the next pass, as a failed download is.
            var relayUnreachable = false;
            async Task<HttpResponseMessage?> ReadRelayAsync(string url)
            {
                if (relayUnreachable) return null;
                try { return await httpClient.GetAsync(url); }
                catch (HttpRequestException ex)
                {
                    relayUnreachable = true;
                    Console.WriteLine($"[sync] Relay read failed ({ex.GetType().Name}: {LogValue.Escape(ex.Message)}); retrying next cycle.");
                    return null;
                }
            }
            for (var more = true; more;)
            {
                using var feedResponse = await ReadRelayAsync(ChangeFeedReader.BuildRequestUrl(serverUrl, stateStore.GetSyncCursor(), 500));
                if (feedResponse is not { IsSuccessStatusCode: true }) break;
                var page = await JsonSerializer.DeserializeAsync<ServerChangesEnvelope>(await feedResponse.Content.ReadAsStreamAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (page is null) break;
                foreach (var change in page.Changes.Where(c => !Excluded(c.RelativePath)))
                    await ApplyRemoteRemovalAsync(change, rootFolder, stateStore, trash, inboundMoves, lineageHashes);
                stateStore.SetSyncCursor(page.Cursor);
                more = page.HasMore;
            }
            // Pull: every live relay head newer than the version the local state holds is downloaded
            // into the folder and recorded, so the next scan sees it as synced.
            using (var response = await ReadRelayAsync(serverUrl + "/files"))
            {
                var heads = response is { IsSuccessStatusCode: true }
                    ? await JsonSerializer.DeserializeAsync<List<ServerFileRecord>>(await response.Content.ReadAsStreamAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? []
                    : [];
                // Downloads never bring a removed folder back: its directories go through SyncRootGuard.
                var downloadsRoot = Path.GetFullPath(Path.Combine(statePaths.ServiceRoot, "downloads"));
                SyncRootGuard.CreateDirectoryUnder(rootFolder, downloadsRoot);
                List<string> overwritten = [], truncated = [];
                foreach (var head in heads.Where(h => !h.IsDeleted && !Excluded(h.RelativePath) && IsNewerThanLocal(h, stateStore.Get(h.RelativePath))))
                {
                    var target = Path.Combine(rootFolder, head.RelativePath.Replace('/', Path.DirectorySeparatorChar));
                    var replaced = stateStore.Get(head.RelativePath) is { LastSyncedHash: not null } synced && File.Exists(target) ? synced : null;
                    // A file that already holds the head's bytes (this device's own upload, its state
                    // not yet recorded) is recorded as synced, not downloaded back.
                    if (File.Exists(target) && string.Equals(await global::Program.ComputeFileHashAsync(target, CancellationToken.None), head.ContentHash, StringComparison.OrdinalIgnoreCase))
                    {
                        var present = new FileInfo(target);
                        stateStore.Upsert(head.RelativePath, head.Version, head.ContentHash, present.Length, present.LastWriteTimeUtc.Ticks);
                        continue;
                    }
                    SyncRootGuard.CreateDirectoryUnder(rootFolder, Path.GetDirectoryName(target)!);
                    FileOpenReporter.NoteAgentWrite(target);
                    try
                    {
                        // The agent's own write into the folder is not a local change for the watcher.
                        using var inbound = inboundMoves?.Register(downloadsRoot, target);
                        // The synced version the pull replaces is kept with its attribution as an earlier version.
                        var expected = await DownloadTargetCommitGuard.CaptureAsync(rootFolder, head.RelativePath, CancellationToken.None) with
                        {
                            ResolveRetainedVersion = hash => (VersionAttribution.ToTrashInfo(replaced, hash, "remote-replace"), replaced?.Version),
                        };
                        await global::Program.DownloadViaRelayAwaited(httpClient, serverUrl, head.Id, target, downloadsRoot, head.ContentHash, head.Size,
                            3, TimeSpan.FromSeconds(1), CancellationToken.None, expectedTarget: expected, progressRelativePath: head.RelativePath);
                    }
                    catch (Exception ex) when (ex is HttpRequestException or IOException)
                    {
                        // Left to the next pass, which lists the heads again.
                        Console.WriteLine($"[sync] Download of {LogValue.Escape(head.RelativePath)} failed ({ex.GetType().Name}); retrying next cycle.");
                        continue;
                    }
                    // The size and write time are read before the bytes are checked against the head: an edit made
                    // since the install (the watcher drops it as the install's echo) leaves none recorded, so the next scan sees it.
                    var written = new FileInfo(target);
                    written.Refresh();
                    var intact = string.Equals(await global::Program.ComputeFileHashAsync(target, CancellationToken.None), head.ContentHash, StringComparison.OrdinalIgnoreCase);
                    stateStore.Upsert(head.RelativePath, head.Version, head.ContentHash, intact ? written.Length : null, intact ? written.LastWriteTimeUtc.Ticks : null);
                    // The pulled version is kept in the object store as an uploaded one is, so a later
                    // local edit keeps it as an earlier version (bytes that do not match the hash are not kept),
                    // and its signature replaces the replaced version's, the base a later edit's delta names.
                    DeltaSignatureWriter.DropStale(global::Program.GetSignatureFilePath(statePaths.SignaturesRoot, head.RelativePath));
                    try { global::Program.StoreUploadSignature(await global::Program.StageObjectAsync(target, head.ContentHash, statePaths.ObjectsRoot), statePaths.SignaturesRoot, head.RelativePath); }
                    catch (IOException) { }
                    Console.WriteLine(InboundFileNotice.Format(head.RelativePath, head.Version, head.UploadedBy));
                    if (replaced is null) continue;
                    overwritten.Add(head.RelativePath);
                    if (IncomingChangeNotices.IsTruncation(replaced.SizeBytes, written.Length)) truncated.Add(head.RelativePath);
                }
                IncomingChangeNotices.RecordPass(folderId ?? "", overwritten, truncated, DateTimeOffset.UtcNow);
            }
            var acks = stateStore.ListPendingDownloadAcks();
            if (acks.Count > 0)
                await global::Program.DeliverDownloadAckOutboxAsync(sharedHttpClient ?? httpClient, serverUrl, stateStore, acks, ackRetryCount, TimeSpan.FromSeconds(1), CancellationToken.None);
            blocked = stateStore.ListBlockedDownloads().Count(b => !Excluded(b.RelativePath));
            if (blocked > 0 && timeliness.TryBeginVisit(folderId ?? rootFolder, DateTimeOffset.UtcNow))
            {
                retryRequested = blocked;
                long StagedBytes() => Directory.Exists(rootFolder)
                    ? Directory.EnumerateFiles(rootFolder, "*", SearchOption.AllDirectories).Where(f => InboundTempSweep.IsCandidateName(Path.GetFileName(f))).Sum(f => new FileInfo(f).Length)
                    : 0;
                var before = StagedBytes();
                InboundTempSweep.SweepOrphans(rootFolder, DateTime.UtcNow.AddHours(-1));
                cleanedBytes = before - StagedBytes();
            }
        }
        // Why uploads wait is said once a hold, and again when the reason changes.
        var uploadHold = pushesEnabled && quotaBlockedPendingUploads ? "[sync] uploads wait for capacity" + (relayQuotaPauseDetail is null ? "." : ": " + relayQuotaPauseDetail) : null;
        if (uploadHold is not null && Interlocked.Exchange(ref _announcedUploadHold, uploadHold) != uploadHold)
            Console.WriteLine(uploadHold);
        else if (uploadHold is null)
            Volatile.Write(ref _announcedUploadHold, null);

        var quarantinedAfter = stateStore.CountIncompatibleInboundPaths();
        var connectionAfter = stateStore.LoadFolderConnectionContext();
        var restart = connectionBefore?.UserId != connectionAfter?.UserId
            || connectionBefore?.FolderId != connectionAfter?.FolderId
            || connectionBefore?.Generation != connectionAfter?.Generation
            || partitionBefore != stateStore.ReadCachedPartitionIdentity();
        return new LocalMutationPassResult(restart, blocked > 0, quarantinedAfter > quarantinedBefore, cleanedBytes, quarantinedAfter, retryRequested);
    }

    /// <summary>
    /// Whether a live relay head is not yet what the local state holds: newer than the local
    /// version, or a different file at a path this device holds a removal of (a live head older
    /// than the local tombstone cannot be the lineage that tombstone removed).
    /// </summary>
    internal static bool IsNewerThanLocal(ServerFileRecord head, LocalStateEntry? local)
        => local is null || local.Version < head.Version || (local.LastSyncedHash is null && head.Version < local.Version);

    /// <summary>
    /// One feed record that removes a path this device holds. The record removes the file it names
    /// (its content identity), so it applies only while the local state at the path holds that
    /// content: a file another lineage put at the same path since (this device's own upload of an
    /// edit made while a peer renamed the old one) is a different file and stays. A rename moves the
    /// unchanged local file to its new path (both states at the record's version); a delete turns
    /// the state into a tombstone and moves the unchanged bytes to the local trash. A local edit at
    /// the old name stays where it is (both copies kept, listed for the launcher) and is shared by the scan.
    /// </summary>
    private static async Task ApplyRemoteRemovalAsync(ServerFileRecord change, string rootFolder, LocalStateStore stateStore, LocalTrashStore trash,
        InboundMoveSuppressionRegistry? inboundMoves, Dictionary<string, string> lineageHashes)
    {
        var removedHash = change.LogicalContentHash ?? change.ContentHash;
        if (!change.IsDeleted && change.RenamedToRelativePath is null)
        {
            // A live record newer than the local state tells which content the path's lineage holds
            // by now (not yet pulled), for the removals after it.
            if (stateStore.Get(change.RelativePath) is { } held && change.Version > held.Version) lineageHashes[change.RelativePath] = removedHash;
            return;
        }
        if (stateStore.Get(change.RelativePath) is not { LastSyncedHash: { } syncedHash }) return;
        var sameFile = string.Equals(syncedHash, removedHash, StringComparison.OrdinalIgnoreCase)
            || string.Equals(lineageHashes.GetValueOrDefault(change.RelativePath), removedHash, StringComparison.OrdinalIgnoreCase);
        string FullPath(string relativePath) => Path.Combine(rootFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));
        var source = FullPath(change.RelativePath);
        if (change.RenamedToRelativePath is { } renamedTo && !change.IsDeleted)
        {
            var target = FullPath(renamedTo);
            if (!File.Exists(source) || File.Exists(target)) return;
            if (!sameFile || !string.Equals(await global::Program.ComputeFileHashAsync(source, CancellationToken.None), syncedHash, StringComparison.OrdinalIgnoreCase))
            {
                // Changed here while renamed elsewhere: this device's copy stays under the old name,
                // recorded for the launcher's folder detail.
                RenamePreservedCopiesListing.Record(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder),
                    new RenamePreservedCopyEntry(change.RelativePath, renamedTo, change.RelativePath, false, DateTimeOffset.UtcNow));
                Console.WriteLine($"[sync] Kept this device's changed copy of {LogValue.Escape(change.RelativePath)}; a peer renamed it to {LogValue.Escape(renamedTo)} v{change.Version}");
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using (inboundMoves?.Register(source, target)) File.Move(source, target);
            var moved = new FileInfo(target);
            stateStore.Upsert(change.RelativePath, change.Version, null, null, null, false, null, null);
            stateStore.Upsert(renamedTo, change.Version, syncedHash, moved.Length, moved.LastWriteTimeUtc.Ticks);
            Console.WriteLine($"[sync] Renamed by a peer: {LogValue.Escape(change.RelativePath)} -> {LogValue.Escape(renamedTo)} v{change.Version}");
            RemoveEmptiedFolders(rootFolder, source);
            return;
        }
        if (!sameFile) return;
        stateStore.Upsert(change.RelativePath, change.Version, null, null, null, false, null, null);
        if (File.Exists(source) && await RemoteDeleteCommitGuard.TryDeleteIfUnchangedAsync(rootFolder, change.RelativePath, syncedHash, change.Version, trash, CancellationToken.None))
        {
            Console.WriteLine($"[sync] Deleted by a peer: {LogValue.Escape(change.RelativePath)} v{change.Version} (kept in the local trash)");
            RemoveEmptiedFolders(rootFolder, source);
        }
    }

    /// <summary>The folders a peer's delete or rename left empty go too, up to (not including) the synced folder.</summary>
    private static void RemoveEmptiedFolders(string rootFolder, string removedPath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder)) + Path.DirectorySeparatorChar;
        for (var directory = Path.GetDirectoryName(removedPath); directory is not null && directory.StartsWith(root, StringComparison.Ordinal)
                 && Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any(); directory = Path.GetDirectoryName(directory))
        {
            try { Directory.Delete(directory); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }
        }
    }
}
