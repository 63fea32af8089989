using VellaTor.Agent;
using VellaTor.Core.Sync;

/// <summary>
/// Short decompiled names the closure classes (fq, gc, gy, kl, kr, lp and the drain helpers of
/// Program.Closures.FolderSync.cs/Program.Closures.UploadDrain.cs) call. Where a named helper exists each forwards to it.
/// </summary>
internal partial class Program
{
    /// <summary>The identity a download hold is keyed by: the record's id, version and content.</summary>
    internal static string aqo(ServerFileRecord item) => $"{item.Id}@{item.Version}:{item.ContentHash}";

    /// <summary>
    /// A watcher path worth handling: not inside the agent's service directory and not one of the
    /// agent's own temporary names.
    /// </summary>
    internal static bool aqp(string fullPath)
    {
        var segments = fullPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length > 0
            && !segments.Any(VellaTor.Core.Paths.SyncPathSafety.IsServiceDirectorySegment)
            && !IsInternalSyncPath(segments[^1]);
    }

    /// <summary>Disk-full failures (ENOSPC/ERROR_DISK_FULL) anywhere in the exception chain.</summary>
    internal static bool asr(Exception ex)
    {
        for (var current = ex; current != null; current = current.InnerException)
            if (IsDiskFullDownloadException(current)) return true;
        return false;
    }

    internal static Task atn(RenamedEventArgs e, string folderPath, string serverUrl, HttpClient httpClient, LocalStateStore stateStore,
        Dictionary<string, string> knownHashes, Dictionary<string, DateTimeOffset> suppressUntilUtc, object gate, PathLockRegistry pathLocks,
        IReadOnlySet<string> excludePatterns, DurableUploadQueueStore uploadQueue, RenameIntentCoordinator renameIntents, string objectsRoot,
        long maxUploadBytes, int retryCount, TimeSpan retryBaseDelay, PendingLocalRenameEchoRegistry pendingLocalRenameEchoes,
        LocalMarkerSelfWriteSuppression markerSelfWriteSuppression, LocalMutationAuthorizationObservation authorizationObservation,
        bool renameJournaled, FullScanScheduler fullScanScheduler, CancellationToken cancellationToken)
        => OnWatcherRenamedAsync(e, folderPath, serverUrl, httpClient, stateStore, knownHashes, suppressUntilUtc, gate, pathLocks, excludePatterns,
            uploadQueue, objectsRoot, maxUploadBytes, retryCount, retryBaseDelay, fullScanScheduler, renameIntents, renameJournaled,
            markerSelfWriteSuppression, pendingLocalRenameEchoes, authorizationObservation, cancellationToken);

    internal static string aub(DurableUploadQueueEntry entry) => RestageEntryKey(entry);

    internal static string auc(DurableUploadQueueEntry entry) => QueueEntryKey(entry);

    internal static bool auo(LocalMutationAuthorizationObservation expected, CancellationToken cancellationToken)
        => IsCurrentMutationAuthorization(expected, cancellationToken);

    internal static Task<HttpResponseMessage> auq(DurableUploadQueueStore queue, IReadOnlyList<DurableUploadQueueEntry> entries,
        UploadConflictRecoveryScope scope, HttpRequestMessage request, Func<Task<HttpResponseMessage>> start,
        CancellationToken cancellationToken, string? completionSessionId)
        => StartTrackedUploadRequestAsync(queue, entries, scope, request, start, cancellationToken, completionSessionId);

    /// <summary>Rechecks, right before a send, that the mutation authorization and the conflict scope still hold.</summary>
    internal static void aup(LocalMutationAuthorizationObservation authorization, UploadConflictRecoveryScope scope, CancellationToken cancellationToken)
        => ValidateMutationAuthorization(authorization, scope, cancellationToken);

    internal static void auy(DurableUploadQueueEntry entry, bool final) => EmitUploadAbandoned(entry, final);

    internal static bool aud(DurableUploadQueueStore uploadQueue, LocalStateStore stateStore, string rootFolder, DurableUploadQueueEntry entry,
        int version, string contentHash, Action<DateTimeOffset> onUploadSucceeded, ScanDrainOwnership scanDrainOwnership,
        string? localUploadOperationId, ServerFileRecord uploadedRecord)
        => CompleteUpload(uploadQueue, stateStore, rootFolder, entry, version, contentHash, onUploadSucceeded, scanDrainOwnership,
            localUploadOperationId, uploadedRecord);

    internal static Stream auh(ValidatedUploadSnapshot snapshot, DurableUploadQueueEntry entry, string rootFolder)
        => OpenValidatedSnapshot(snapshot, entry, rootFolder);

    internal static string auk(DurableUploadQueueEntry entry, string rootFolder) => ResolveEntryPath(entry, rootFolder);

    internal static Task<ServerFileRecord?> avg(string serverUrl, HttpClient httpClient, DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore, DurableUploadQueueEntry entry, string? sourcePath, int retryCount, TimeSpan retryBaseDelay,
        CancellationToken cancellationToken, Action? onRenameDeferred, string? rootFolder, UploadConflictRecoveryScope conflictRecoveryScope,
        LocalMutationAuthorizationObservation conflictRecoveryAuthorization)
        => UploadRelativePathAttemptAsync(serverUrl, httpClient, uploadQueue, stateStore, entry, sourcePath, retryCount, retryBaseDelay,
            cancellationToken, onRenameDeferred, rootFolder, conflictRecoveryScope, conflictRecoveryAuthorization);

    internal static bool avr(string rootFolder) => VellaTor.Agent.Program.IsEncryptedSyncEnabled(rootFolder);

    internal static IReadOnlyList<LocalStateEntry> awa(LocalStateStore stateStore, string prefix) => VellaTor.Agent.Program.ListHeldStateByPrefix(stateStore, prefix);

    /// <summary>
    /// Sends scanned renames as one batch. Reconciled is false when the relay has no batch rename
    /// endpoint, so the caller falls back to single renames.
    /// </summary>
    internal static async Task<(bool Reconciled, Dictionary<string, ChangesBatchResult>? BatchByOld)> awn(
        List<(string OldRelativePath, string NewRelativePath)> renames, string serverUrl, HttpClient httpClient, int retryCount,
        TimeSpan retryBaseDelay, CancellationToken cancellationToken, Func<bool> canMutate)
    {
        var (supported, resultsByOldPath) = await SendBatchRenamesAsync(
            renames.Select(r => (r.OldRelativePath, r.NewRelativePath)).ToList(), serverUrl, httpClient, retryCount, retryBaseDelay,
            cancellationToken, canMutate);
        return (supported, supported ? resultsByOldPath : null);
    }

    internal static bool awv(string relativePath) => IsServiceArtifactPath(relativePath);

    /// <summary>The bytes the relay sends for a record: its wire size when it reports one, else its size.</summary>
    internal static long axk(ServerFileRecord record) => record.WireSizeBytes ?? record.Size;

    /// <summary>
    /// The shared-copy probe of a watcher update: the path has a synced version on the relay
    /// and the changed file is still present.
    /// </summary>
    internal static Func<string, bool> baa(LocalStateStore stateStore, string fullPath)
        => relativePath => stateStore.Get(relativePath) is { Version: > 0, LastSyncedHash: not null } && File.Exists(fullPath);

    /// <summary>
    /// Consumes the launcher's full-scan request file: true when one was waiting (it is removed so
    /// one request asks for one scan).
    /// </summary>
    internal static bool bab(string fullScanRequestPath)
    {
        if (!File.Exists(fullScanRequestPath)) return false;
        try
        {
            File.Delete(fullScanRequestPath);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
        return true;
    }

    internal static Task<VellaTor.Agent.RemoteAccess.RemoteSessionRenewal> are(HttpClient httpClient, SemaphoreSlim gate,
        RemoteConnectRenewalBackoff backoff, string serverUrl, string? rejectedToken, bool launcherOwned, CancellationToken cancellationToken,
        bool reportRefusal)
        => RenewRemoteSessionAsync(httpClient, gate, backoff, serverUrl, rejectedToken, launcherOwned, cancellationToken, reportRefusal);
}
