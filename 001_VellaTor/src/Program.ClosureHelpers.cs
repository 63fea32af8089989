using VellaTor.Agent;
using VellaTor.Core.Sync;

/// <summary>
/// Helpers that the closure classes (FolderRunLocals, WatcherChangeState, WatcherRenameState, ScannedFileEntry, UploadDrainState, QueuedEntryUpload and the drain helpers of
/// Program.Closures.FolderSync.cs/Program.Closures.UploadDrain.cs) call. Where a named helper exists each forwards to it.
/// </summary>
internal partial class Program
{
    /// <summary>The identity a download hold is keyed by: the record's id, version and content.</summary>
    internal static string DownloadHoldKey(ServerFileRecord item) => $"{item.Id}@{item.Version}:{item.ContentHash}";

    /// <summary>
    /// A watcher path worth handling: not inside the agent's service directory and not one of the
    /// agent's own temporary names.
    /// </summary>
    internal static bool IsWatcherCandidatePath(string fullPath)
    {
        var segments = fullPath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return segments.Length > 0
            && !segments.Any(VellaTor.Core.Paths.SyncPathSafety.IsServiceDirectorySegment)
            && !IsInternalSyncPath(segments[^1]);
    }

    /// <summary>Disk-full failures (ENOSPC/ERROR_DISK_FULL) anywhere in the exception chain.</summary>
    internal static bool IsDiskFullFailure(Exception ex)
    {
        for (var current = ex; current != null; current = current.InnerException)
            if (IsDiskFullDownloadException(current)) return true;
        return false;
    }

    internal static Task ProcessWatcherRenameAsync(RenamedEventArgs e, string folderPath, string serverUrl, HttpClient httpClient, LocalStateStore stateStore,
        Dictionary<string, string> knownHashes, Dictionary<string, DateTimeOffset> suppressUntilUtc, object gate, PathLockRegistry pathLocks,
        IReadOnlySet<string> excludePatterns, DurableUploadQueueStore uploadQueue, RenameIntentCoordinator renameIntents, string objectsRoot,
        long maxUploadBytes, int retryCount, TimeSpan retryBaseDelay, PendingLocalRenameEchoRegistry pendingLocalRenameEchoes,
        LocalMarkerSelfWriteSuppression markerSelfWriteSuppression, LocalMutationAuthorizationObservation authorizationObservation,
        bool renameJournaled, FullScanScheduler fullScanScheduler, CancellationToken cancellationToken)
        => OnWatcherRenamedAsync(e, folderPath, serverUrl, httpClient, stateStore, knownHashes, suppressUntilUtc, gate, pathLocks, excludePatterns,
            uploadQueue, objectsRoot, maxUploadBytes, retryCount, retryBaseDelay, fullScanScheduler, renameIntents, renameJournaled,
            markerSelfWriteSuppression, pendingLocalRenameEchoes, authorizationObservation, cancellationToken);

    internal static bool IsEncryptedSyncEnabled(string rootFolder) => VellaTor.Agent.Program.IsEncryptedSyncEnabled(rootFolder);

    internal static IReadOnlyList<LocalStateEntry> ListHeldStateByPrefix(LocalStateStore stateStore, string prefix) => VellaTor.Agent.Program.ListHeldStateByPrefix(stateStore, prefix);

    /// <summary>
    /// Sends scanned renames as one batch. Reconciled is false when the relay has no batch rename
    /// endpoint, so the caller falls back to single renames.
    /// </summary>
    internal static async Task<(bool Reconciled, Dictionary<string, ChangesBatchResult>? BatchByOld)> SendScannedRenameBatchAsync(
        List<(string OldRelativePath, string NewRelativePath)> renames, string serverUrl, HttpClient httpClient, int retryCount,
        TimeSpan retryBaseDelay, CancellationToken cancellationToken, Func<bool> canMutate)
    {
        var (supported, resultsByOldPath) = await SendBatchRenamesAsync(
            renames.Select(r => (r.OldRelativePath, r.NewRelativePath)).ToList(), serverUrl, httpClient, retryCount, retryBaseDelay,
            cancellationToken, canMutate);
        return (supported, supported ? resultsByOldPath : null);
    }

    /// <summary>The bytes the relay sends for a record: its wire size when it reports one, else its size.</summary>
    internal static long TransferSizeBytes(ServerFileRecord record) => record.WireSizeBytes ?? record.Size;

    /// <summary>
    /// The shared-copy probe of a watcher update: the path has a synced version on the relay
    /// and the changed file is still present.
    /// </summary>
    internal static Func<string, bool> SharedCopyProbe(LocalStateStore stateStore, string fullPath)
        => relativePath => stateStore.Get(relativePath) is { Version: > 0, LastSyncedHash: not null } && File.Exists(fullPath);

    /// <summary>
    /// Consumes the launcher's full-scan request file: true when one was waiting (it is removed so
    /// one request asks for one scan).
    /// </summary>
    internal static bool ConsumeFullScanRequestFile(string fullScanRequestPath)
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
