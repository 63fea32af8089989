using System.Net;
using System.Net.Http.Json;
using VellaTor.Agent;
using VellaTor.Core.Sync;

/// <summary>
/// Scan candidates and path rules of the scan, the rename bookkeeping entry points, and the
/// watcher's rename helpers.
/// </summary>
internal partial class Program
{
    internal static IReadOnlyList<string> EnumerateScanCandidates(
        string rootFolder, IReadOnlySet<string> excludePatterns, ScanTraversalTelemetry telemetry, CancellationToken cancellationToken)
        => GetScannableFiles(rootFolder, excludePatterns, telemetry, cancellationToken);

    internal static bool ShouldIgnorePath(string fullPath, string rootFolder, IReadOnlySet<string> excludePatterns)
        => IsExcluded(fullPath, rootFolder, excludePatterns);

    /// <summary>Directory markers carry empty folders, so exclude patterns never drop them; only
    /// an excluded parent folder does.</summary>
    internal static bool IsAlwaysIncludedPath(string relativePath) => DirectoryMarkerPolicy.IsMarkerPath(relativePath);

    /// <summary>
    /// Build output that tools regenerate on every machine: Python bytecode caches and the
    /// Gradle cache. kind names the tool.
    /// </summary>
    internal static bool TryGetGeneratedArtifactKind(string relativePath, out string kind)
    {
        var segments = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        kind = segments.Any(segment => segment.Equals("__pycache__", StringComparison.OrdinalIgnoreCase))
               || (segments.Length > 0 && (segments[^1].EndsWith(".pyc", StringComparison.OrdinalIgnoreCase)
                                           || segments[^1].EndsWith(".pyo", StringComparison.OrdinalIgnoreCase)))
            ? "python-bytecode"
            : segments.Any(segment => segment.Equals(".gradle", StringComparison.OrdinalIgnoreCase))
                ? "gradle-cache"
                : string.Empty;
        return kind.Length > 0;
    }

    internal static Task<CommittedRenameBookkeepingResult> CommitRenameBookkeepingAsync(
        LocalStateStore stateStore, PathLockRegistry pathLocks, LocalStateEntry oldSnapshotEntry, string newRelativePath,
        int committedVersion, string contentHash, long? sizeBytes, long? lastWriteTicks, string oldFullPath, string newFullPath,
        Dictionary<string, string> knownHashes, object gate, bool sourceNotFound, CancellationToken cancellationToken)
        => ApplyCommittedRenameBookkeepingAsync(stateStore, pathLocks, oldSnapshotEntry, newRelativePath, committedVersion, contentHash,
            sizeBytes, lastWriteTicks, oldFullPath, newFullPath, knownHashes, gate, sourceNotFound, cancellationToken);

    internal static Task<CommittedRenameBookkeepingResult> RecordUnconfirmedRenameAsync(
        LocalStateStore stateStore, PathLockRegistry pathLocks, LocalStateEntry oldSnapshotEntry, string newRelativePath,
        string oldFullPath, string newFullPath, Dictionary<string, string> knownHashes, object gate, CancellationToken cancellationToken)
        => ApplyUnconfirmedRenameBookkeepingAsync(stateStore, pathLocks, oldSnapshotEntry, newRelativePath, oldFullPath, newFullPath,
            knownHashes, gate, cancellationToken);

    internal static Task<HttpResponseMessage> SendScanRenameAsync(
        HttpClient httpClient, string serverUrl, string oldRelativePath, string newRelativePath,
        int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken)
        => SendWithRetryAsync(
            ct => httpClient.PostAsJsonAsync($"{serverUrl}/rename", new { oldRelativePath, newRelativePath }, ct),
            retryCount, retryBaseDelay, cancellationToken);

    internal static async Task<(bool Sent, Dictionary<string, ChangesBatchResult> Results)> SendScanRenameBatchAsync(
        HttpClient httpClient, string serverUrl, IReadOnlyList<ScanRenameMatch> matches,
        int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken)
        => await SendBatchRenamesAsync(
            matches.Select(match => (match.OldRelativePath, match.NewRelativePath)).ToList(),
            serverUrl, httpClient, retryCount, retryBaseDelay, cancellationToken);

    /// <summary>A delete-as-rename: every attempt first re-checks that the vanished file's delete
    /// is still safe, so a snapshot gone stale meanwhile sends nothing.</summary>
    internal static Task<HttpResponseMessage> SendDeleteAsRenameRequestAsync(
        HttpClient httpClient, string serverUrl, ScanRenameMatch match, Func<bool> deleteIsSafe, CancellationToken cancellationToken)
    {
        if (!deleteIsSafe())
        {
            throw new LocalScanSnapshotStaleException();
        }

        return httpClient.PostAsJsonAsync(
            $"{serverUrl}/rename",
            new { oldRelativePath = match.OldRelativePath, newRelativePath = match.NewRelativePath },
            cancellationToken);
    }

    /// <summary>
    /// Notes a file larger than the relay's per-upload ceiling and reports it once: a log line,
    /// and a notice when asked for.
    /// </summary>
    internal static void ReportOversizedFile(string fullPath, string rootFolder, long length, long maxUploadBytes, string serverUrl, bool captureNotice)
    {
        var ceiling = RelayUploadSizeGate.RequestCeiling(maxUploadBytes, serverUrl);
        if (length <= ceiling || !RelayUploadSizeRefusals.Note(fullPath, length, length, ceiling))
        {
            return;
        }

        var shown = TryGetRelativePath(rootFolder, fullPath, out var relativePath) ? relativePath : Path.GetFileName(fullPath);
        Console.WriteLine($"[sync][OVER-RELAY-LIMIT] File not uploaded: the relay accepts at most {FormatBytes(ceiling)} per upload. path={LogValue.Escape(shown)} fileSize={FormatBytes(length)} limit={ceiling}");
        if (captureNotice)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "A synced file is larger than the relay's per-upload limit; it is not uploaded.",
                "agent-sync",
                new[] { "sync-file-over-relay-limit" });
        }
    }

    /// <summary>An unauthorized local rename is held, not published.</summary>
    internal static Task ApplyLocalRenameAsync(string oldFullPath, string newFullPath, string oldRelativePath, string newRelativePath,
        LocalStateStore stateStore, CancellationToken cancellationToken)
        => VellaTor.Agent.Program.ApplyLocalRenameAsync(oldFullPath, newFullPath, oldRelativePath, newRelativePath, stateStore, cancellationToken);

    /// <summary>An unauthorized local removal is held, not published.</summary>
    internal static void QuarantineLocalRemoval(string relativePath, LocalStateStore stateStore)
        => VellaTor.Agent.Program.QuarantineLocalRemoval(relativePath, stateStore);

    internal static Task EnsureLocalDirectoryMarkerAsync(string directoryPath, string rootFolder, string serverUrl, HttpClient httpClient, LocalStateStore stateStore,
        Dictionary<string, string> knownHashes, Dictionary<string, DateTimeOffset> suppressUntilUtc, object gate, PathLockRegistry pathLocks,
        IReadOnlySet<string> excludePatterns, DurableUploadQueueStore uploadQueue, string objectsRoot, long maxUploadBytes, int retryCount,
        TimeSpan retryBaseDelay, LocalMarkerSelfWriteSuppression markerSelfWriteSuppression,
        LocalMutationAuthorizationObservation authorizationObservation, CancellationToken cancellationToken)
        => VellaTor.Agent.Program.EnsureLocalDirectoryMarkerAsync(directoryPath, rootFolder, serverUrl, httpClient, stateStore, knownHashes,
            suppressUntilUtc, gate, pathLocks, excludePatterns, uploadQueue, objectsRoot, maxUploadBytes, retryCount, retryBaseDelay,
            markerSelfWriteSuppression, authorizationObservation, cancellationToken);

    internal static Task RenameDirectoryFromWatcherAsync(string oldFullPath, string newFullPath, string rootFolder, string serverUrl, HttpClient httpClient,
        LocalStateStore stateStore, Dictionary<string, string> knownHashes, Dictionary<string, DateTimeOffset> suppressUntilUtc, object gate,
        PathLockRegistry pathLocks, IReadOnlySet<string> excludePatterns, DurableUploadQueueStore uploadQueue, string objectsRoot,
        long maxUploadBytes, int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken)
        => RenameDirectoryOnRelayAsync(oldFullPath, newFullPath, rootFolder, serverUrl, httpClient, stateStore, knownHashes, pathLocks,
            excludePatterns, gate, retryCount, retryBaseDelay, cancellationToken);

    /// <summary>
    /// Publishes a local directory rename as one rename per synced file below it (a single
    /// /changes-batch where the relay has it). Committed files move their bookkeeping to the new
    /// path; a file the relay did not confirm is released and stays untracked at its new path, so
    /// the next scan uploads it.
    /// </summary>
    internal static async Task RenameDirectoryOnRelayAsync(
        string oldFullPath, string newFullPath, string rootFolder, string serverUrl, HttpClient httpClient, LocalStateStore stateStore,
        Dictionary<string, string> knownHashes, PathLockRegistry pathLocks, IReadOnlySet<string> excludePatterns, object gate,
        int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken)
    {
        if (!TryGetRelativePath(rootFolder, oldFullPath, out var oldRelative) || !TryGetRelativePath(rootFolder, newFullPath, out var newRelative))
        {
            return;
        }

        var moves = new List<(LocalStateEntry Entry, string NewRelativePath, string OldFull, string NewFull)>();
        foreach (var entry in stateStore.ListByPrefix(oldRelative.TrimEnd('/') + "/"))
        {
            var childNew = newRelative.TrimEnd('/') + "/" + entry.RelativePath[(oldRelative.TrimEnd('/').Length + 1)..];
            var childNewFull = Path.Combine(rootFolder, childNew.Replace('/', Path.DirectorySeparatorChar));
            if (entry.LastSyncedHash is not null && File.Exists(childNewFull) && !IsExcluded(childNewFull, rootFolder, excludePatterns))
            {
                moves.Add((entry, childNew, Path.Combine(rootFolder, entry.RelativePath.Replace('/', Path.DirectorySeparatorChar)), childNewFull));
            }
        }

        if (moves.Count == 0)
        {
            return;
        }

        var (batched, results) = ChangesBatchCapability.Supported
            ? await SendBatchRenamesAsync(moves.Select(move => (move.Entry.RelativePath, move.NewRelativePath)).ToList(),
                serverUrl, httpClient, retryCount, retryBaseDelay, cancellationToken)
            : (false, new Dictionary<string, ChangesBatchResult>(StringComparer.Ordinal));
        foreach (var move in moves)
        {
            cancellationToken.ThrowIfCancellationRequested();
            int committedVersion;
            bool committed;
            if (batched)
            {
                results.TryGetValue(move.Entry.RelativePath, out var result);
                committed = RenameResponseCommitPolicy.ClassifyBatchAcknowledgement(
                    result != null, result?.Ok ?? false, result?.Status, result?.Version, out committedVersion)
                    == RenameAcknowledgementDisposition.Committed;
            }
            else
            {
                using var response = await SendScanRenameAsync(httpClient, serverUrl, move.Entry.RelativePath, move.NewRelativePath,
                    retryCount, retryBaseDelay, cancellationToken);
                var renamed = response.IsSuccessStatusCode
                    ? await ReadJsonResponseAsync<RenameResponse>(response.Content, "directory rename", cancellationToken)
                    : null;
                committedVersion = 0;
                committed = RenameResponseCommitPolicy.TryGetCommittedVersion(renamed?.Version, out committedVersion);
                if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.NotFound)
                {
                    throw new HttpRequestException($"Directory rename failed: HTTP {(int)response.StatusCode}", null, response.StatusCode);
                }
            }

            if (committed)
            {
                await CommitRenameBookkeepingAsync(stateStore, pathLocks, move.Entry, move.NewRelativePath, committedVersion,
                    move.Entry.LastSyncedHash!, move.Entry.SizeBytes, new FileInfo(move.NewFull).LastWriteTimeUtc.Ticks,
                    move.OldFull, move.NewFull, knownHashes, gate, false, cancellationToken);
            }
            else
            {
                await RecordUnconfirmedRenameAsync(stateStore, pathLocks, move.Entry, move.NewRelativePath, move.OldFull, move.NewFull,
                    knownHashes, gate, cancellationToken);
            }
        }
    }
}
