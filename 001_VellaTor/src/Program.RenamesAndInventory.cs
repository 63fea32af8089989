/*
 * Helpers for the sync agent's Program class. They cover rename bookkeeping under ordered path
 * locks, batched renames sent to the relay, startup inventory seeding, removal of a rename's
 * emptied source directory, the relay quota probe, and the inventory held back by the upload size
 * limit. The rename methods keep the caller's knownHashes map (guarded by gate) in step with the
 * state-store rows they change. Batch renames, the /metrics probe and the directory removal also
 * change process-wide flags or reporting state (ChangesBatchCapability, RelayStatsProbeState,
 * effects' failure tracking), so their results depend on earlier calls in the same run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Agent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;

internal partial class Program
{
    /// <summary>
    /// Locks both the old and the new path, lets CommittedScanRenameBookkeeper.Apply rewrite the
    /// rows, then changes the known-hash cache only for the rows it reports as updated: the old
    /// path is forgotten and the new path gets contentHash. Both locks are held until the cache
    /// updates finish, because the using declarations only release them when the method returns.
    /// </summary>
    internal static async Task<CommittedRenameBookkeepingResult> ApplyCommittedRenameBookkeepingAsync(
        LocalStateStore stateStore,
        PathLockRegistry pathLocks,
        LocalStateEntry oldSnapshotEntry,
        string newRelativePath,
        int committedVersion,
        string contentHash,
        long? sizeBytes,
        long? lastWriteTicks,
        string oldFullPath,
        string newFullPath,
        Dictionary<string, string> knownHashes,
        object gate,
        bool sourceNotFound,
        CancellationToken cancellationToken)
    {
        // Locks are always taken in case-insensitive ordinal order, so two renames over the same
        // pair of paths queue in the same order and cannot each hold one lock while waiting for
        // the other. For example, old "C:\A\b.txt" and new "c:\a\C.txt" compare as "c:\a\b.txt" <
        // "c:\a\c.txt", so the old path is locked first.
        var firstPath = string.Compare(oldFullPath, newFullPath, StringComparison.OrdinalIgnoreCase) <= 0 ? oldFullPath : newFullPath;
        var secondPath = string.Equals(firstPath, oldFullPath, StringComparison.OrdinalIgnoreCase) ? newFullPath : oldFullPath;

        using IDisposable firstLock = await pathLocks.AcquireAsync(firstPath, cancellationToken);
        using IDisposable? secondLock = string.Equals(firstPath, secondPath, StringComparison.OrdinalIgnoreCase)
            ? null
            : await pathLocks.AcquireAsync(secondPath, cancellationToken);

        var result = CommittedScanRenameBookkeeper.Apply(
            stateStore,
            oldSnapshotEntry,
            newRelativePath,
            committedVersion,
            contentHash,
            sizeBytes,
            lastWriteTicks,
            sourceNotFound,
            null);
        // The cache follows the bookkeeper's result rather than the request, so a row left
        // unchanged keeps whatever hash it already had.
        if (result.OldPathUpdated)
        {
            ForgetKnownHash(oldFullPath, knownHashes, gate);
        }
        if (result.NewPathUpdated)
        {
            RememberKnownHash(newFullPath, contentHash, knownHashes, gate);
        }
        return result;
    }

    /// <summary>
    /// Takes the same ordered locks as the committed variant, but calls ApplyUnconfirmed, which is
    /// given no version or hash. The new path is therefore never added to the cache; only the old
    /// path's hash is dropped when its row changed.
    /// </summary>
    internal static async Task<CommittedRenameBookkeepingResult> ApplyUnconfirmedRenameBookkeepingAsync(
        LocalStateStore stateStore,
        PathLockRegistry pathLocks,
        LocalStateEntry oldSnapshotEntry,
        string newRelativePath,
        string oldFullPath,
        string newFullPath,
        Dictionary<string, string> knownHashes,
        object gate,
        CancellationToken cancellationToken)
    {
        var firstPath = string.Compare(oldFullPath, newFullPath, StringComparison.OrdinalIgnoreCase) <= 0 ? oldFullPath : newFullPath;
        var secondPath = string.Equals(firstPath, oldFullPath, StringComparison.OrdinalIgnoreCase) ? newFullPath : oldFullPath;

        using IDisposable firstLock = await pathLocks.AcquireAsync(firstPath, cancellationToken);
        using IDisposable? secondLock = string.Equals(firstPath, secondPath, StringComparison.OrdinalIgnoreCase)
            ? null
            : await pathLocks.AcquireAsync(secondPath, cancellationToken);

        var result = CommittedScanRenameBookkeeper.ApplyUnconfirmed(stateStore, oldSnapshotEntry, newRelativePath);
        if (result.OldPathUpdated)
        {
            ForgetKnownHash(oldFullPath, knownHashes, gate);
        }
        return result;
    }

    /// <summary>
    /// Returns the parsed acknowledgement, or null when RenameResponseCommitPolicy cannot read a
    /// complete one. In that case it logs a line naming the calling operation via context, and the
    /// caller decides what a null means.
    /// </summary>
    internal static async Task<T?> ReadAcknowledgementAsync<T>(HttpContent content, string context, CancellationToken cancellationToken)
        where T : class
    {
        var acknowledgement = await RenameResponseCommitPolicy.TryReadAcknowledgementAsync<T>(content, cancellationToken);
        if (acknowledgement == null)
        {
            Console.WriteLine("[sync] " + context + " returned an incomplete acknowledgement; using upload fallback.");
        }
        return acknowledgement;
    }

    /// <summary>
    /// Posts renames to /changes-batch in chunks and collects each returned result by its old
    /// relative path (ordinal match). A 404 marks the relay as lacking the endpoint for the rest of
    /// the run and returns Supported=false. Any other failure throws, and chunks already sent stay
    /// applied on the relay. If canMutate turns false before a chunk, the method stops and returns
    /// the results gathered so far with Supported=true.
    /// </summary>
    internal static async Task<(bool Supported, Dictionary<string, ChangesBatchResult> ResultsByOldPath)> SendBatchRenamesAsync(
        IReadOnlyList<(string, string)> renames,
        string serverUrl,
        HttpClient httpClient,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        Func<bool>? canMutate = null)
    {
        // With 250 renames the loop sends three requests: items 0–99, 100–199 and 200–249.
        const int batchSize = 100;
        var byOldPath = new Dictionary<string, ChangesBatchResult>(StringComparer.Ordinal);
        for (var i = 0; i < renames.Count; i += batchSize)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (canMutate != null && !canMutate())
            {
                return (true, byOldPath);
            }

            var batch = renames.Skip(i).Take(batchSize).ToList();
            var opsPayload = batch
                .Select(r => new BatchOperation<string, string, string>("rename", r.Item1, r.Item2))
                .ToList();

            // The request body is rebuilt inside the delegate, so every retry attempt posts a
            // fresh StringContent. canMutate is also checked again through
            // LocalSnapshotReconcileGuard right before each attempt, not just once per chunk.
            using var response = await SendWithRetryAsync(async ct =>
            {
                if (canMutate != null)
                {
                    LocalSnapshotReconcileGuard.EnsureCurrent(canMutate);
                }
                var requestContent = new StringContent(
                    JsonSerializer.Serialize(new BatchRequest<List<BatchOperation<string, string, string>>>(opsPayload)),
                    Encoding.UTF8,
                    "application/json");
                return await httpClient.PostAsync(serverUrl + "/changes-batch", requestContent, ct);
            }, retryCount, retryBaseDelay, cancellationToken, false, false);

            // The results map is returned on a 404 too, so results from earlier chunks still reach
            // the caller.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                ChangesBatchCapability.Supported = false;
                Console.WriteLine("[sync][BATCH] Relay has no /changes-batch — reverting to per-file rename for this run.");
                return (false, byOldPath);
            }
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new HttpRequestException(
                    $"changes-batch rename failed: HTTP {(int)response.StatusCode}: {body}",
                    null,
                    response.StatusCode);
            }

            var acknowledgement = await ReadAcknowledgementAsync<ChangesBatchResponse>(response.Content, "changes-batch rename", cancellationToken);
            // A missing acknowledgement adds nothing for this chunk. Results without an old path
            // are skipped, and a later result for the same old path replaces the earlier one.
            foreach (var result in acknowledgement?.Results ?? new List<ChangesBatchResult>())
            {
                if (!string.IsNullOrEmpty(result.OldRelativePath))
                {
                    byOldPath[result.OldRelativePath] = result;
                }
            }
        }
        return (true, byOldPath);
    }

    /// <summary>
    /// Counts state rows that carry a LastSyncedHash and logs that number; nothing is printed when
    /// the count is zero.
    /// </summary>
    internal static void LogDeferredKnownHashes(LocalStateStore stateStore)
    {
        var deferred = stateStore.ListAll().Count(entry => entry.LastSyncedHash != null);
        if (deferred > 0)
        {
            Console.WriteLine($"[sync][STARTUP] Deferred {deferred} known-hash row(s) until after the relay handshake.");
        }
    }

    /// <summary>
    /// Gives StartupInventorySeeder the stored path/hash pairs, the directory-marker test and the
    /// ignore rules, then stores the seeded file and byte totals in scanTelemetry. The size ceiling
    /// is computed once. The callback reports only files strictly longer than it, so a file exactly
    /// at the ceiling is not reported.
    /// </summary>
    internal static void SeedStartupInventory(
        string folderPath,
        IReadOnlyList<LocalStateEntry> initialState,
        IReadOnlySet<string> excludePatterns,
        ScanTelemetry scanTelemetry,
        long maxUploadBytes,
        string serverUrl)
    {
        var ceiling = RelayUploadSizeGate.RequestCeiling(maxUploadBytes, serverUrl);
        var result = StartupInventorySeeder.Seed(
            folderPath,
            initialState.Select(entry => (entry.RelativePath, entry.LastSyncedHash)),
            IsDirectoryMarkerPath,
            fullPath => ShouldIgnorePath(fullPath, folderPath, excludePatterns),
            null,
            default,
            (fullPath, length) =>
            {
                if (length > ceiling)
                {
                    ReportOversizedFile(fullPath, folderPath, length, maxUploadBytes, serverUrl, false);
                }
            });
        scanTelemetry.SeededLocalFiles = result.Files;
        scanTelemetry.SeededLocalBytes = result.Bytes;
    }

    /// <summary>
    /// Returns the current length of an existing file. A missing file, or an IOException or
    /// UnauthorizedAccessException while reading it, yields fallbackBytes instead.
    /// </summary>
    internal static long GetFileLengthOrFallback(string targetPath, long fallbackBytes)
    {
        try
        {
            var info = new FileInfo(targetPath);
            return info.Exists ? info.Length : fallbackBytes;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            return fallbackBytes;
        }
    }

    /// <summary>
    /// A rename's source directory qualifies for removal only when the destination resolves inside
    /// folderPath, lies in a different parent directory, and neither the marker nor the destination
    /// is excluded.
    /// </summary>
    internal static bool IsEligibleForDirectoryRetirement(
        string folderPath,
        string sourceMarkerPath,
        string destinationRelativePath,
        IReadOnlySet<string> excludePatterns)
    {
        // GetFullPath resolves ".." segments first, so a destination such as "../other/x" resolves
        // outside folderPath and fails the prefix check below.
        var destinationFullPath = Path.GetFullPath(
            Path.Combine(folderPath, destinationRelativePath.Replace('/', Path.DirectorySeparatorChar)));
        // The trailing separator keeps a sibling such as "C:\syncX" from passing as inside
        // "C:\sync", and the check is case-sensitive ordinal.
        if (!destinationFullPath.StartsWith(folderPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return false;
        }
        // A rename within the same directory leaves that directory in use, so there is nothing to
        // retire.
        if (string.Equals(
                Path.GetDirectoryName(sourceMarkerPath),
                Path.GetDirectoryName(destinationFullPath),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return !IsExcluded(sourceMarkerPath, folderPath, excludePatterns, out _, false)
            && !IsExcluded(destinationFullPath, folderPath, excludePatterns, out _, false);
    }

    /// <summary>
    /// Tries to delete the directory that held markerPath after a remote rename, but only when it
    /// holds nothing except a zero-length marker. It returns false when the preparation is missing
    /// or stale, or when reader mode refuses to begin. It returns true when the directory was
    /// removed or deliberately kept. Paths that hold a receipt return the result of releasing it.
    /// </summary>
    internal static bool TryRetireRenamedSourceDirectory(
        string folderPath,
        string markerPath,
        string folderId,
        string sourceRelativePath,
        string destinationRelativePath,
        string observation,
        RemoteDirectoryRetirementEffects effects,
        long? preparedGeneration)
    {
        // The marker's directory must be a strict descendant of folderPath, so the folder root and
        // anything outside it are never deleted; such cases count as finished.
        var directory = Path.GetDirectoryName(markerPath);
        if (string.IsNullOrEmpty(directory)
            || !directory.StartsWith(folderPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return true;
        }

        // Without native retirement support the directory is always kept. The log line and notice
        // are emitted only when effects.TryReportFailure allows it for this directory.
        if (!effects.CanRetireNativeDirectory)
        {
            if (effects.TryReportFailure(directory))
            {
                Console.WriteLine("[sync][REMOTE-RENAME-DIR-KEPT] cause=native-lifetime-order-unproven; automatic source cleanup skipped.");
                Telemetry.CaptureNotice(
                    "Automatic rename-source cleanup was skipped because this filesystem watcher cannot prove causal directory lifetimes. Existing contents were left unchanged; no cleanup deletion was performed.",
                    "agent-sync",
                    new[] { "agent-renamed-directory-native-order-unproven" });
            }
            return true;
        }

        // A missing or outdated preparation generation returns false without touching the
        // filesystem.
        if (!preparedGeneration.HasValue || !effects.IsPreparationCurrent(preparedGeneration.Value))
        {
            return false;
        }

        AuthorizationQuarantineEntry? receipt = null;
        var markerDeleted = false;
        try
        {
            // A directory counts as occupied when it is missing, lies outside the folder, holds
            // any entry other than the marker, or has a marker with content. For example, a
            // directory containing only a 0-byte marker is not occupied and can be retired.
            var directoryExists = Directory.Exists(directory);
            var outsideFolder = !IsContainedPath(folderPath, directory) || !IsContainedPath(folderPath, markerPath);
            var entries = directoryExists && !outsideFolder
                ? Directory.EnumerateFileSystemEntries(directory).ToList()
                : new List<string>();
            var occupied = outsideFolder
                || !directoryExists
                || entries.Any(entry => !string.Equals(entry, markerPath, StringComparison.Ordinal))
                || (File.Exists(markerPath) && new FileInfo(markerPath).Length != 0L);

            // Reader mode is told whether the directory is an empty candidate and whether it is
            // missing. It decides shouldRetire and may hand back a receipt that must later be
            // released or consumed.
            if (!AgentReaderMode.TryBeginRemoteDirectoryRetirement(
                    sourceRelativePath,
                    destinationRelativePath,
                    observation,
                    !occupied && !outsideFolder,
                    out var shouldRetire,
                    out receipt,
                    !directoryExists))
            {
                return false;
            }

            // When retirement is declined, an existing directory is recorded as created, so
            // effects tracks it as still present.
            if (!shouldRetire)
            {
                if (directoryExists)
                {
                    effects.ObserveCreated(directory, null);
                }
                return true;
            }

            // Even when retirement is allowed, an occupied, outside or missing directory, or a
            // missing receipt, ends here without deleting anything.
            if (occupied || outsideFolder || !directoryExists || receipt == null)
            {
                return true;
            }

            // Containment and contents are checked again after the receipt is granted, since the
            // directory may have changed after the first enumeration. Any change releases the
            // receipt instead of deleting.
            if (!IsContainedPath(folderPath, directory) || !IsContainedPath(folderPath, markerPath))
            {
                return AgentReaderMode.ReleaseRemoteDirectoryRetirement(receipt);
            }

            entries = Directory.EnumerateFileSystemEntries(directory).ToList();
            if (entries.Any(entry => !string.Equals(entry, markerPath, StringComparison.Ordinal))
                || (File.Exists(markerPath) && new FileInfo(markerPath).Length != 0L))
            {
                return AgentReaderMode.ReleaseRemoteDirectoryRetirement(receipt);
            }

            // TryBegin ties the deletion to the prepared generation. If a newer observation wins,
            // the receipt is released and nothing is removed.
            if (!effects.TryBegin(directory, markerPath, preparedGeneration.Value))
            {
                var released = AgentReaderMode.ReleaseRemoteDirectoryRetirement(receipt);
                Console.WriteLine("[sync][REMOTE-RENAME-DIR-KEPT] cause=newer-native-observation; one-shot receipt retained.");
                if (effects.TryReportFailure(directory))
                {
                    Telemetry.CaptureNotice(
                        "A rename source directory was preserved after a newer filesystem observation raced retirement; the one-shot receipt was retained. Its contents were not deleted; a repeated remote observation will not remove it.",
                        "agent-sync",
                        new[] { "agent-renamed-directory-retire-observation-race" });
                }
                return released;
            }

            // The marker is removed first so the non-recursive Directory.Delete can succeed. If
            // anything else appeared in the directory meanwhile, Directory.Delete throws
            // IOException and the catch below keeps the directory.
            if (File.Exists(markerPath))
            {
                File.Delete(markerPath);
                markerDeleted = true;
            }
            Directory.Delete(directory, false);
            effects.ClearFailure(directory);
            Console.WriteLine("[sync][IMPORTANT][REMOTE-RENAME-DIR-RETIRED] " + Path.GetRelativePath(folderPath, directory).Replace('\\', '/'));
            return true;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // markerDeleted tells effects whether the marker was already gone when the failure
            // happened.
            effects.KeepOnlyDeletedMarker(directory, markerPath, markerDeleted);
            // With no receipt there is nothing to release, so this counts as released.
            var released = receipt == null || AgentReaderMode.ReleaseRemoteDirectoryRetirement(receipt);
            Console.WriteLine($"[sync] Old directory of a rename kept: {Path.GetRelativePath(folderPath, directory)}; cause={ex.GetType().Name}.");
            if (effects.TryReportFailure(directory))
            {
                Telemetry.CaptureNotice(
                    "The source directory of a rename was kept after an incomplete retirement in folder " + folderId + ".",
                    "agent-sync",
                    new[] { "agent-renamed-directory-retire-failed", ex.GetType().Name });
            }
            return released;
        }
    }

    /// <summary>
    /// Matches the marker name at the root or as the final path segment, ignoring case.
    /// "a/b.vellator.dir" does not match, because the name must follow a slash.
    /// </summary>
    internal static bool IsDirectoryMarkerPath(string relativePath)
    {
        return relativePath.EndsWith("/.vellator.dir", StringComparison.OrdinalIgnoreCase)
            || relativePath.Equals(".vellator.dir", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fetches quota figures from the relay's /metrics endpoint with the bootstrap token. Any
    /// non-success status returns null. The first 401 or 403 sets ProbeUnauthorized and sends one
    /// notice; later refusals return null without another notice.
    /// </summary>
    internal static async Task<RelayStats?> FetchRelayStatsAsync(
        string serverUrl,
        HttpClient httpClient,
        string bootstrapToken,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken)
    {
        using var response = await SendWithRetryAsync(ct =>
        {
            var request = new HttpRequestMessage(HttpMethod.Get, serverUrl + "/metrics");
            request.Headers.TryAddWithoutValidation("X-Api-Token", bootstrapToken);
            return httpClient.SendAsync(request, ct);
        }, retryCount, retryBaseDelay, cancellationToken, false, false);

        if (!response.IsSuccessStatusCode)
        {
            if ((response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                && !RelayStatsProbeState.ProbeUnauthorized)
            {
                RelayStatsProbeState.ProbeUnauthorized = true;
                Telemetry.CaptureNotice(
                    $"Relay /metrics quota probe unauthorized (HTTP {(int)response.StatusCode}) — disabling probe; uploads proceed without soft quota pre-gate",
                    "relay-stats",
                    new[] { "relay-metrics-probe-unauthorized" });
            }
            return null;
        }

        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var document = await JsonDocument.ParseAsync(stream, default, cancellationToken);
            var root = document.RootElement;
            // Both figures must be present, valid and non-negative in a JSON object; otherwise no
            // stats are returned.
            if (root.ValueKind != JsonValueKind.Object
                || !TryReadNonNegativeInt64(root, "relayQuotaBytes", out var relayQuotaBytes)
                || !TryReadNonNegativeInt64(root, "stagedBytes", out var stagedBytes))
            {
                return ReportInvalidRelayStats();
            }
            return new RelayStats(relayQuotaBytes, stagedBytes);
        }
        catch (JsonException)
        {
            // A body that is not valid JSON is treated the same as JSON with unusable fields.
            return ReportInvalidRelayStats();
        }
    }

    /// <summary>
    /// Finds a property by name, ignoring case, and accepts it only if it appears once as a
    /// non-negative number that fits in Int64. A duplicate, a fraction such as 1.5, an out-of-range
    /// value, a negative value or an absent name all return false. For example,
    /// {"stagedBytes":5,"StagedBytes":6} fails because both names match.
    /// </summary>
    internal static bool TryReadNonNegativeInt64(JsonElement root, string name, out long value)
    {
        value = 0L;
        var found = false;
        foreach (var property in root.EnumerateObject())
        {
            if (!string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (found
                || property.Value.ValueKind != JsonValueKind.Number
                || !property.Value.TryGetInt64(out value)
                || value < 0L)
            {
                return false;
            }
            found = true;
        }
        return found;
    }

    /// <summary>
    /// Always returns null. The notice is sent only when RetryExhaustionNoticeGate allows this key.
    /// </summary>
    internal static RelayStats? ReportInvalidRelayStats()
    {
        if (RetryExhaustionNoticeGate.ShouldCapture("relay-metrics-invalid-payload"))
        {
            Telemetry.CaptureNotice(
                "Relay quota probe returned unusable metadata; uploads proceed without the soft quota pre-gate.",
                "relay-stats",
                new[] { "relay-metrics-invalid-payload" });
        }
        return null;
    }

    /// <summary>
    /// Builds the withheld scope from the ignore rules, the relay's request ceiling and a callback
    /// that works out what a refused file withholds.
    /// </summary>
    internal static RelayUploadSizeRefusals.WithheldScope CreateWithheldScope(
        string folderRoot,
        LocalStateStore stateStore,
        string objectsRoot,
        IReadOnlySet<string> excludePatterns,
        long maxUploadBytes,
        string serverUrl)
    {
        return new RelayUploadSizeRefusals.WithheldScope(
            path => ShouldIgnorePath(path, folderRoot, excludePatterns),
            RelayUploadSizeGate.RequestCeiling(maxUploadBytes, serverUrl),
            (fullPath, refusedBytes) => ComputeWithheldInventory(folderRoot, stateStore, objectsRoot, fullPath, refusedBytes));
    }

    /// <summary>
    /// A refused file with no synced row counts as one withheld file and its refused size, with a
    /// negative size treated as 0. A file already synced withholds no file, only the growth over
    /// its synced size. For example, 300 refused bytes against a 120-byte synced copy gives 180
    /// withheld bytes. The synced size comes from the row or, failing that, from the object store;
    /// if neither is known, 0 bytes are withheld.
    /// </summary>
    internal static SyncableInventory ComputeWithheldInventory(
        string folderRoot,
        LocalStateStore stateStore,
        string objectsRoot,
        string fullPath,
        long refusedBytes)
    {
        var entry = TryGetRelativePath(folderRoot, fullPath, out var relativePath) ? stateStore.Get(relativePath) : null;
        if (entry == null || string.IsNullOrWhiteSpace(entry.LastSyncedHash))
        {
            return new SyncableInventory(1, Math.Max(0L, refusedBytes));
        }

        long? syncedBytes = entry.SyncedSizeBytes ?? TryGetObjectSize(objectsRoot, entry.LastSyncedHash, fullPath);
        var withheldBytes = syncedBytes.HasValue
            ? refusedBytes - Math.Max(0L, syncedBytes.Value)
            : 0L;
        return new SyncableInventory(0, withheldBytes);
    }

    /// <summary>
    /// Passes the scan's effective local file and byte counts, together with the withheld scope, to
    /// RelayUploadSizeRefusals.Shareable to get the inventory that can be shared.
    /// </summary>
    internal static SyncableInventory ComputeShareableInventory(
        ScanTelemetry scanTelemetry,
        string folderPath,
        RelayUploadSizeRefusals.WithheldScope withheldScope)
    {
        return RelayUploadSizeRefusals.Shareable(
            scanTelemetry.EffectiveLocalFiles,
            scanTelemetry.EffectiveLocalBytes,
            folderPath,
            withheldScope);
    }
}
