/*
 * Supports the sync agent's upload path and local bookkeeping. It reads a file's last synced hash
 * from the SQLite state database. It builds a binary delta of a changed file against its stored
 * signature and opens a "delta" upload session for it, and a null from either step tells the
 * caller to send the whole file. It stages verified, content-addressed copies of files under the
 * objects root. It also resolves artifact and conflict paths, parses retry hints and environment
 * overrides, and guards the folder with a single-instance lock file whose first line holds the
 * owner's PID.
 */
using System.Buffers;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using VellaTor.Agent;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Sync;
using VellaTor.Core.Trash;
using FastRsync.Core;
using FastRsync.Delta;
using FastRsync.Signature;

/// <summary>
/// Program partial: helpers for state files (snapshot/queue/signatures), trash
/// naming, retry pacing, instance locking and server-busy handling.
/// </summary>
partial class Program
{
    /// <summary>
    /// Gives a hash only when a signature file exists for the path and a state database can be
    /// found near signaturesRoot; any exception, such as a locked or corrupt database, also yields
    /// null, so callers cannot tell "never synced" from "unreadable".
    /// </summary>
    internal static string? TryGetSignatureHash(string signaturesRoot, string relativePath)
    {
        try
        {
            var sigPath = GetSignatureFilePath(signaturesRoot, relativePath);
            if (!File.Exists(sigPath)) return null;

            // The database is looked up from the parent of signaturesRoot and from that parent's
            // parent; GetDirectoryName returns null at a filesystem root, which ends the lookup.
            var signaturesDir = Path.GetDirectoryName(signaturesRoot);
            if (signaturesDir is null) return null;

            var syncDir = Path.GetDirectoryName(signaturesDir);
            if (syncDir is null) return null;

            // Prefer state/local-state.db; fall back to the legacy and
            // pre-rename database files.
            var dbPath = Path.Combine(signaturesDir, "state", "local-state.db");
            if (!File.Exists(dbPath))
            {
                dbPath = File.Exists(Path.Combine(syncDir, ".pelverel-state.db"))
                    ? Path.Combine(syncDir, ".pelverel-state.db")
                    : Path.Combine(syncDir, ".vellator-state.db");
                if (!File.Exists(dbPath)) return null;
            }

            // Read-only mode keeps this lookup from creating or writing the database.
            var connectionString = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadOnly,
            }.ToString();
            using var conn = new SqliteConnection(connectionString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT last_synced_hash FROM file_state WHERE relative_path = $path LIMIT 1;";
            cmd.Parameters.AddWithValue("$path", relativePath);
            var result = cmd.ExecuteScalar() as string;
            // An empty or whitespace hash stored in the row is treated the same as a missing row.
            return result is not null && !string.IsNullOrWhiteSpace(result) ? result : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Writes the delta to a uniquely named temp file under serviceRoot/downloads, hashing it as it
    /// is written, and returns its path, size and hash; the caller then owns that file. Null means
    /// a full upload should be used: no signature, no downloads directory, a delta too large, or
    /// any non-cancellation error. Cancellation deletes the partial file and rethrows.
    /// </summary>
    internal static (string deltaPath, long deltaSizeBytes, string deltaContentHash)? TryCreateUploadDelta(
        string signaturesRoot,
        string relativePath,
        string newFilePath,
        string serviceRoot,
        long fileSize,
        Func<Stream> openRead,
        CancellationToken cancellationToken)
    {
        var signatureFile = GetSignatureFilePath(signaturesRoot, relativePath);
        if (!File.Exists(signatureFile)) return null;
        var downloadsRoot = Path.Combine(serviceRoot, "downloads");
        if (!Directory.Exists(downloadsRoot)) return null;

        // The GUID in "N" form (32 hex digits, no dashes) keeps concurrent delta computations from
        // sharing a temp name.
        var deltaTempName = $"delta-{Guid.NewGuid():N}.tmp";
        var deltaPath = Path.Combine(downloadsRoot, deltaTempName);

        try
        {
            FileOpenReporter.NoteAgentAccess(newFilePath);
            using var signatureInput = DeltaSignatureWriter.OpenForRead(signatureFile);
            using var newFile = openRead();
            using var deltaOutput = RootedInboundMutation.OpenPartialFile(downloadsRoot, deltaTempName);
            // Every delta byte passes through the digest wrapper, so Complete reports the length
            // and hash of exactly what reached the file.
            using var deltaDigest = new ProducedUploadDigestStream(deltaOutput, ownsInner: true);
            var signatureReader = new SignatureReader(signatureInput, null);
            var deltaWriter = new BinaryDeltaWriter(deltaDigest, 1024 * 1024);
            // The decorator merges consecutive copy operations before they reach the writer, which
            // keeps the delta smaller.
            var copyOps = new AggregateCopyOperationsDecorator(deltaWriter);
            UploadDeltaBuilder.Build(newFile, signatureReader, copyOps, cancellationToken);

            // Flushed before Complete so buffered bytes are counted in the reported length.
            deltaOutput.Flush();
            var artifact = deltaDigest.Complete();
            var deltaSize = artifact.Length;

            var threshold = ReadEnvInt64("VELLATOR_DELTA_THRESHOLD_PERCENT", 50, 1, 100);
            // Integer percentage of the full size, threshold 50 by default and clamped to 1..100.
            // For a 1000-byte file, a 499-byte delta gives 49 and is kept, while 500 gives 50 and
            // is discarded. With fileSize 0 the divisor becomes 1, so any non-empty delta is
            // discarded.
            if (deltaSize * 100 / Math.Max(fileSize, 1) >= threshold)
            {
                // A failure to delete here escapes to the general catch below, which logs it,
                // retries deletion through TryDeleteDeltaArtifact and still returns null.
                DeleteStagedDeltaArtifact(deltaPath);
                Console.WriteLine($"[sync][DELTA] Delta too large ({deltaSize}/{fileSize} bytes, {threshold}% threshold) for {LogValue.Escape(relativePath)}, using full upload");
                return null;
            }

            Console.WriteLine($"[sync][DELTA] Computed delta for {LogValue.Escape(relativePath)}: {deltaSize} bytes (full={fileSize})");
            return (deltaPath, deltaSize, artifact.ContentHash);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            TryDeleteDeltaArtifact(deltaPath);
            throw;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[sync][DELTA] Delta computation failed for {LogValue.Escape(relativePath)}: {LogValue.Escape(ex.Message)}");
            TryDeleteDeltaArtifact(deltaPath);
            return null;
        }
    }

    /// <summary>
    /// Cleanup errors become a telemetry notice instead of an exception, so cleanup inside catch
    /// blocks cannot replace the outcome already chosen.
    /// </summary>
    internal static void TryDeleteDeltaArtifact(string deltaPath)
    {
        try
        {
            DeleteStagedDeltaArtifact(deltaPath);
        }
        catch (Exception)
        {
            Telemetry.CaptureNotice(
                "Could not remove a temporary upload delta artifact.",
                "agent-sync",
                new[] { "agent-upload-delta-cleanup-failed" });
        }
    }

    internal static void DeleteStagedDeltaArtifact(string deltaPath)
    {
        var directory = Path.GetDirectoryName(deltaPath);
        var fileName = Path.GetFileName(deltaPath);
        // A path missing its directory or file name is ignored without error.
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName)) return;
        RootedInboundMutation.DeleteStagedFile(directory, fileName);
    }

    internal static async Task<UploadSessionDto?> CreateDeltaUploadSessionAsync(
        string serverUrl, HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        UploadConflictRecoveryScope sessionScope,
        DurableUploadQueueEntry entry,
        long chunkSizeBytes, long deltaSizeBytes, string baseBlobHash,
        int retryCount, TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        LocalMutationAuthorizationObservation? expectedAuthorization = null,
        string? sessionWireHash = null,
        long? sessionWireSize = null,
        string? logicalContentHashHeader = null)
    {
        // Authorization is observed once, or taken from the caller, and the same observation is
        // checked before the request is built, before every send and after the response arrives.
        var authorization = expectedAuthorization ?? AgentReaderMode.ObserveMutationAuthorization();
        RequireAuthorizedUploadSessionCreation(authorization, sessionScope, cancellationToken);

        // The session declares the delta size as its transfer size, while LogicalSizeBytes carries
        // the full file size unless sessionWireSize overrides it.
        var createReq = new CreateUploadSessionRequest(
            entry.OperationId,
            entry.RelativePath,
            Path.GetFileName(entry.RelativePath),
            sessionWireHash ?? entry.ContentHash,
            deltaSizeBytes,
            chunkSizeBytes,
            PatchKind: "delta",
            BaseBlobHash: baseBlobHash,
            LogicalSizeBytes: sessionWireSize ?? entry.SizeBytes);

        var response = await ExecuteWithRetryAsync(async (ct) =>
        {
            // The request message is rebuilt inside the lambda on each attempt, because an
            // HttpRequestMessage can be sent only once.
            var serializedBody = JsonSerializer.Serialize(createReq);
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{serverUrl}/upload-sessions")
            {
                Content = new StringContent(serializedBody, Encoding.UTF8, "application/json"),
            };
            // The logical-hash header and the size header are sent only together; the size is
            // formatted with the invariant culture so no locale grouping is added.
            if (!string.IsNullOrWhiteSpace(logicalContentHashHeader))
            {
                request.Headers.TryAddWithoutValidation("X-Logical-Content-Hash", logicalContentHashHeader);
                request.Headers.TryAddWithoutValidation(
                    "X-Logical-Size-Bytes",
                    entry.SizeBytes.ToString(CultureInfo.InvariantCulture));
            }
            return await StartTrackedUploadRequestAsync(
                uploadQueue,
                [entry],
                sessionScope,
                request,
                () =>
                {
                    // Checking inside the send delegate stops a send if authorization changed
                    // during earlier attempts or backoff.
                    RequireAuthorizedUploadSessionCreation(authorization, sessionScope, ct);
                    return httpClient.SendAsync(request, ct);
                },
                ct);
        }, retryCount, retryBaseDelay, cancellationToken);

        using (response)
        {
            // Rechecked after the response so no outcome is acted on under changed authorization.
            RequireAuthorizedUploadSessionCreation(authorization, sessionScope, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                // The order matters: an operation-identity conflict is tested before the
                // stale-base 409, so a conflict that is not delta_base_not_found never falls back
                // silently.
                if (UploadOperationConflictRecovery.IsOperationConflict(
                        response.StatusCode, body))
                    throw new UploadOperationIdentityConflictException();
                ThrowIfContentRefused(response.StatusCode, body, entry.RelativePath);
                // HTTP 409 delta_base_not_found means the server no longer has
                // the blob the signature was computed against. Returning null
                // lets the caller fall back to a full upload.
                if (response.StatusCode == System.Net.HttpStatusCode.Conflict
                    && TryGetJsonStringField(body, "status") == "delta_base_not_found")
                {
                    // Only the first 300 characters of the body go into the recovery log line; the
                    // generic failure log below prints the whole body.
                    var excerpt = body.Length > 300 ? body[..300] : body;
                    Console.WriteLine($"[sync][DELTA][RECOVER] Stale delta base for upload operation={entry.OperationId} path={LogValue.Escape(entry.RelativePath)} relay={LogValue.Escape(excerpt)}; re-sending the full file.");
                    return null;
                }
                Console.WriteLine($"[sync][DELTA] Delta upload session creation failed for {LogValue.Escape(entry.RelativePath)}: HTTP {(int)response.StatusCode}: {body}");
                return null;
            }

            var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            try
            {
                // Case-insensitive binding lets camelCase JSON fill the DTO; a body of JSON null
                // returns a null session to the caller.
                var session = await JsonSerializer.DeserializeAsync<UploadSessionDto>(
                    stream,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
                    cancellationToken);
                // Reject sessions that cannot be reused before issuing any
                // chunk request.
                if (session is not null && !UploadSessionGuard.IsReusable(session.State))
                {
                    throw new UploadSessionUnusableException(
                        entry.RelativePath, session.SessionId, session.State);
                }

                return session;
            }
            finally
            {
                if (stream is not null) await stream.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// FileShare.None keeps other handles off the temp file while it is being written.
    /// </summary>
    internal static FileStream CreateStagedFile(string tempPath, string targetDirectory)
    {
        try
        {
            return new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
        }
        catch (DirectoryNotFoundException)
        {
            // A missing target directory is created and the open is tried once more; a second
            // failure propagates. CreateNew fails rather than overwriting if a temp name repeats.
            // A synced folder removed meanwhile is not brought back.
            SyncRootGuard.CreateDirectoryForDb(tempPath);
            return new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
        }
    }

    /// <summary>
    /// Objects live at objectsRoot/first two hash chars/next two/hash plus the source extension;
    /// for hash "3fa9c0…" and "a.txt" that is objectsRoot/3f/a9/3fa9c0….txt. A hash shorter than
    /// four characters throws from the range slicing. An existing object with a matching hash is
    /// reused, and a mismatching one is renamed aside first.
    /// </summary>
    internal static async Task<string> EnsureObjectArtifact(string sourcePath, string contentHash, string objectsRoot)
    {
        // Apply the profile denylist on every source open, before writing a
        // destination temp stream.
        var stagingRoot = GetStoreRootForObjects(objectsRoot);
        // A null staging root is refused the same way as an excluded profile source.
        if (stagingRoot is null || ProfileSyncExclusion.Current.TryGetReason(
            sourcePath, stagingRoot, out _, allowUtilityOwnership: true))
        {
            throw new IOException("Protected profile source cannot be staged for synchronization.");
        }

        var shard1 = contentHash[..2];
        var shard2 = contentHash[2..4];
        var targetDirectory = Path.Combine(objectsRoot, shard1, shard2);
        SyncRootGuard.CreateDirectoryUnder(stagingRoot, targetDirectory);

        var ext = Path.GetExtension(sourcePath);
        var targetPath = Path.Combine(targetDirectory, string.IsNullOrWhiteSpace(ext) ? contentHash : contentHash + ext);
        if (File.Exists(targetPath))
        {
            // Hashing runs with CancellationToken.None, so this check cannot be cancelled.
            var existingHash = await ComputeSha256Async(targetPath, CancellationToken.None);

            if (existingHash.Equals(contentHash, StringComparison.OrdinalIgnoreCase))
            {
                // The snapshot is created and disposed at once; if Create throws, the exception
                // propagates and the existing object is neither reused nor moved aside.
                using (ValidatedUploadSnapshot.Create(
                           GetStoreRootForObjects(targetPath),
                           targetPath,
                           contentHash,
                           new FileInfo(targetPath).Length))
                {
                    return targetPath;
                }
            }

            // Move the mismatching artifact aside before publishing this object.
            var invalidPath = $"{targetPath}.invalid-{DateTimeOffset.UtcNow:yyyyMMddHHmmssfff}";
            File.Move(targetPath, invalidPath, overwrite: true);
        }

        // Prevent concurrent writers from colliding on final path.
        var tempPath = Path.Combine(targetDirectory, $"{Guid.NewGuid():N}.tmp");
        try
        {
            long sourceLength;
            // The source is opened with Write and Delete sharing so other programs can keep using
            // the file; the length and hash checks after the copy detect any change made during
            // it.
            await using (var source = new FileStream(
                       sourcePath,
                       FileMode.Open,
                       FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete))
            await using (var temp = CreateStagedFile(tempPath, targetDirectory))
            {
                // Length is read before copying so a file that grows or shrinks mid-copy fails the
                // comparison below.
                sourceLength = source.Length;
                await source.CopyToAsync(temp);
            }

            var tempInfo = new FileInfo(tempPath);
            if (tempInfo.Length != sourceLength)
            {
                throw new IOException($"File changed while staging object. expected={sourceLength} actual={tempInfo.Length}");
            }

            var tempHash = await ComputeSha256Async(tempPath, CancellationToken.None);
            if (!tempHash.Equals(contentHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("File hash changed while staging object (the file was modified during the copy).");
            }

            using var validatedObject = ValidatedUploadSnapshot.Create(
                GetStoreRootForObjects(targetPath),
                tempPath,
                contentHash,
                sourceLength);

            // Re-check shortly before publishing the object.
            if (ProfileSyncExclusion.Current.TryGetReason(
                    sourcePath, stagingRoot!, out _, allowUtilityOwnership: true))
            {
                throw new IOException("Protected profile source cannot be staged for synchronization.");
            }

            try
            {
                // overwrite: false means a concurrent writer that already published this hash is
                // not replaced.
                File.Move(tempPath, targetPath, overwrite: false);
            }
            catch (IOException)
            {
                // If the move failed but the target now exists, another writer won the race; that
                // file is validated against the expected hash and length, and on success the
                // method falls through and returns targetPath.
                if (!File.Exists(targetPath))
                {
                    throw;
                }

                using var existingSnapshot = ValidatedUploadSnapshot.Create(
                    GetStoreRootForObjects(targetPath),
                    targetPath,
                    contentHash,
                    sourceLength);
            }
        }
        finally
        {
            // The temp file is removed in every case, including after a successful move, when it
            // no longer exists.
            try
            {
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch
            {
                // Best effort.
            }
        }

        return targetPath;
    }

    internal static long? ResolveExistingObjectSizeByHash(string objectsRoot, string? contentHash, string originalPath)
    {
        // Null for a null hash, for no matching object, or for IO and access errors; other
        // exceptions propagate.
        try
        {
            if (contentHash is null)
                return null;

            var objectPath = ResolveObjectPathByHash(objectsRoot, contentHash, originalPath);
            return objectPath is null ? null : new FileInfo(objectPath).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    internal static string? ResolveObjectPathByHash(string objectsRoot, string contentHash, string originalPath)
        => LocalOverwriteCapture.FindObjectPath(objectsRoot, contentHash, originalPath);


    /// <summary>
    /// Known reasons map to fixed kebab-case strings; any other value falls back to Enum.ToString,
    /// which gives the member name or, for an undefined value, the number.
    /// </summary>
    internal static string MapTrashReasonToCanonicalString(TrashReason reason) => reason switch
    {
        TrashReason.LocalDelete => "local-delete",
        TrashReason.RemoteDelete => "remote-delete",
        TrashReason.RemoteDeleteLocalDivergence => "remote-delete-local-divergence",
        TrashReason.RemoteRename => "remote-rename",
        TrashReason.RemoteOverwriteConflict => "remote-overwrite-conflict",
        TrashReason.RestoreReplacedExisting => "restore-replaced-existing",
        _ => reason.ToString()
    };

    internal static long GetAvailableFreeBytes(string folderPath)
    {
        // When the disk-full seam is forced, zero free bytes are reported without touching the
        // volume.
        if (DiskFullTestSeam.IsForced())
            return 0;
        return VolumeFreeSpace.ReadAvailableFreeBytes(folderPath);
    }

    internal static string GetConflictPath(string targetPath)
    {
        // The timestamp is UTC to the second, and File.Exists is handed to the builder as its
        // existence probe.
        return VellaTor.Core.Conflicts.ConflictPathBuilder.Build(
            targetPath,
            DateTime.UtcNow.ToString("yyyyMMddHHmmss"),
            File.Exists);
    }

    /// <summary>
    /// Recovers the sync root by removing one directory level per relative segment, then proves the
    /// result by rebuilding the path. For targetPath "/r/a/b.txt" and "a/b.txt", two steps up give
    /// "/r", and "/r" + "a/b.txt" equals the target, so "/r" is returned. Any mismatch, or running
    /// out of parents, throws UnsafeInboundMutationPathException.
    /// </summary>
    internal static string ResolveSafeArtifactPath(string targetPath, string relativePath)
    {
        var parsedRelative = RelativeInboundPath.Parse(relativePath);

        // Walk up one directory per relative segment to find the root.
        var directory = Path.GetFullPath(targetPath);
        for (var index = 0; index < parsedRelative.Segments.Count; index++)
        {
            directory = Path.GetDirectoryName(directory)
                ?? throw new UnsafeInboundMutationPathException(relativePath, null);
        }

        var expectedPath = Path.GetFullPath(Path.Combine(
            directory,
            parsedRelative.Canonical.Replace('/', Path.DirectorySeparatorChar)));
        // Paths compare case-insensitively only on Windows.
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (!string.Equals(expectedPath, Path.GetFullPath(targetPath), comparison))
        {
            throw new UnsafeInboundMutationPathException(relativePath, null);
        }

        return directory;
    }

    /// <summary>
    /// Treats an HTTP 503 whose body carries a server_busy status as a
    /// retryable transport error; other 503 responses are left untouched.
    /// </summary>
    internal static async Task ThrowIfServerBusyAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Only 503 responses are examined; every other status returns without reading the body.
        if (response.StatusCode != HttpStatusCode.ServiceUnavailable) return;

        string body;
        try
        {
            body = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch
        {
            // An unreadable body becomes empty, which matches neither marker, so the response is
            // left to the caller.
            body = string.Empty;
        }

        if (!body.Contains("\"server_busy\"", StringComparison.OrdinalIgnoreCase)
            && !body.Contains("'server_busy'", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The response is disposed before the throw, so the caller must not use it once this
        // method throws.
        response.Dispose();
        throw new HttpRequestException($"Server temporarily busy: {body}", null, HttpStatusCode.ServiceUnavailable);
    }

    /// <summary>
    /// Exponential backoff with ±12.5% jitter, capped at 30 seconds.
    /// </summary>
    internal static TimeSpan ComputeRetryDelay(TimeSpan baseDelay, int attempt)
    {
        // Attempt 1 uses the base delay, and each later attempt doubles it; with a 1s base,
        // attempt 3 gives 4s times a jitter in [0.875, 1.125), so 3.5–4.5s. Attempt 0 gives half
        // the base.
        var exponent = Math.Pow(2, attempt - 1);
        var jitter = Random.Shared.NextDouble() * 0.25 + 0.875;
        return TimeSpan.FromMilliseconds(Math.Min(baseDelay.TotalMilliseconds * exponent * jitter, 30_000));
    }

    /// <summary>
    /// Network failures (no status code), 408/425/429 and all 5xx responses
    /// are worth another attempt.
    /// </summary>
    internal static bool IsRetryableStatus(HttpStatusCode? statusCode)
    {
        if (statusCode is null) return true;
        var code = (int)statusCode.Value;
        // 4xx codes other than 408, 425 and 429 (for example 404) are final.
        return code is 408 or 425 or 429 || code >= 500;
    }

    /// <summary>Reports an unusable environment override at most once per variable.</summary>
    internal static void ReportInvalidEnvOverride(string key, string raw, string resolution)
    {
        // The latch is per key, so different invalid variables are each reported once.
        if (!EnvOverrideReportLatch.ShouldReport(key)) return;

        var message = $"[sync] {key}='{raw}' is not usable — {resolution}. Sync continues with the corrected value.";
        Console.WriteLine(message);
        Telemetry.CaptureNotice(message, "agent-config", new[] { "agent-config-invalid-env", key });
    }

    /// <summary>Reads an integer environment value, falling back to the default or clamping into range.</summary>
    internal static int ReadEnvInt32(string key, int defaultValue, int min, int max)
    {
        var raw = Environment.GetEnvironmentVariable(key);
        // An unset or whitespace-only value returns the default without any report.
        if (string.IsNullOrWhiteSpace(raw)) return defaultValue;

        // Parsing uses the current culture; "abc" falls back to the default with a report.
        if (!int.TryParse(raw, out var value))
        {
            ReportInvalidEnvOverride(key, raw, $"expected an integer, using the default {defaultValue}");
            return defaultValue;
        }

        if (value < min || value > max)
        {
            // An out-of-range value is clamped instead of rejected: with min 1, "0" becomes 1 and
            // is reported.
            var clamped = Math.Clamp(value, min, max);
            ReportInvalidEnvOverride(key, raw, $"expected {min}..{max}, clamped to {clamped}");
            return clamped;
        }

        return value;
    }

    /// <summary>
    /// Makes up to 40 attempts 500 ms apart (about 20s) to open the lock file exclusively, then
    /// makes one last try. The returned stream holds the lock for as long as the caller keeps it
    /// open; null means another live agent owns the folder.
    /// </summary>
    internal static async Task<FileStream?> AcquireInstanceLockAsync(string instanceLockPath, string folderPath, CancellationToken cancellationToken)
    {
        const int maxAttempts = 40;
        var retryDelay = TimeSpan.FromMilliseconds(500);
        Exception? lastError = null;

        for (var attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var lockStream = TryTakeLock();
            // lastError keeps only the most recent open failure, set by TryTakeLock.
            if (lockStream is not null) return lockStream;

            // A lock whose recorded owner PID is no longer running is deleted, and the loop
            // continues without waiting; that attempt still counts toward the 40.
            if (TryReadInstanceLockOwnerPid(instanceLockPath, out var ownerPid) && ownerPid > 0 && !IsProcessAlive(ownerPid))
            {
                try
                {
                    File.Delete(instanceLockPath);
                    Console.WriteLine($"[sync] Removed stale instance lock: {LogValue.Escape(instanceLockPath)} (owner PID {ownerPid} is not running)");
                    continue;
                }
                catch
                {
                    // Fall through to the regular retry delay.
                }
            }

            if (attempt < maxAttempts)
            {
                await Task.Delay(retryDelay, cancellationToken);
            }
        }

        // One more pause after the loop gives an exiting owner a last chance to release the file.
        await Task.Delay(retryDelay, cancellationToken);
        var hasOwner = TryReadInstanceLockOwnerPid(instanceLockPath, out var finalOwnerPid) && finalOwnerPid > 0;
        // The final retake is attempted when the owner is dead or unknown; only a known dead
        // owner's file is deleted, and an unreadable PID leaves the file in place.
        if (!(hasOwner && IsProcessAlive(finalOwnerPid)))
        {
            if (hasOwner)
            {
                try
                {
                    File.Delete(instanceLockPath);
                    Console.WriteLine($"[sync] Removed stale instance lock: {LogValue.Escape(instanceLockPath)} (owner PID {finalOwnerPid} is not running)");
                }
                catch
                {
                    // Best effort.
                }
            }

            var retaken = TryTakeLock();
            if (retaken is not null)
            {
                Console.WriteLine($"[sync] Instance lock acquired on the final retake: the previous owner released it as the ~{maxAttempts * retryDelay.TotalSeconds:0}s budget expired.");
                return retaken;
            }
        }

        Console.WriteLine($"[sync] Another agent is already running for folder: {LogValue.Escape(folderPath)}");
        Console.WriteLine($"[sync] Instance lock path: {LogValue.Escape(instanceLockPath)}");
        if (TryReadInstanceLockOwnerPid(instanceLockPath, out var reportedPid) && reportedPid > 0)
        {
            Console.WriteLine($"[sync] Lock owner PID from file: {reportedPid} (alive={IsProcessAlive(reportedPid).ToString().ToLowerInvariant()})");
        }

        if (lastError is not null)
        {
            Console.WriteLine($"[sync] Lock acquisition failed after retries: {lastError.GetType().Name}: {lastError.Message}");
        }

        // Owner state is "unknown" when no PID can be read, which includes a file that is absent
        // or cannot be opened.
        var ownerState = TryReadInstanceLockOwnerPid(instanceLockPath, out var statePid) && statePid > 0
            ? (IsProcessAlive(statePid) ? "alive" : "gone")
            : "unknown";
        Telemetry.CaptureNotice(
            $"[sync] Instance-lock acquisition gave up after ~20s and a final retake; another agent still holds the folder lock, so this instance exits and the folder stops syncing (owner={ownerState}).",
            "agent-instance-lock",
            new[] { $"agent-instance-lock-giveup-owner-{ownerState}" });
        return null;

        FileStream? TryTakeLock()
        {
            try
            {
                // OpenOrCreate followed by SetLength(0) clears any previous owner's contents, and
                // FileShare.None is what makes the handle an exclusive lock.
                var stream = new FileStream(instanceLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                stream.SetLength(0);
                // leaveOpen keeps the lock stream open after the writer is disposed; null encoding
                // and -1 buffer size select the writer defaults.
                using var writer = new StreamWriter(stream, null, -1, leaveOpen: true);
                // Line one is the PID read back by TryReadInstanceLockOwnerPid, and line two is
                // the UTC acquisition time in round-trip format.
                writer.WriteLine($"{Environment.ProcessId}");
                writer.WriteLine($"{DateTimeOffset.UtcNow:O}");
                writer.Flush();
                return stream;
            }
            catch (Exception ex)
            {
                lastError = ex;
                return null;
            }
        }
    }

    /// <summary>
    /// Reads the owning PID from the first line of the lock file. False when
    /// the file is absent or unparsable.
    /// </summary>
    internal static bool TryReadInstanceLockOwnerPid(string instanceLockPath, out int pid)
    {
        pid = 0;
        try
        {
            if (!File.Exists(instanceLockPath)) return false;

            // While an owner holds the file with FileShare.None, this open can fail, which also
            // returns false.
            using var reader = new StreamReader(new FileStream(
                instanceLockPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete));
            // A zero or negative PID counts as unparsable.
            return int.TryParse(reader.ReadLine(), out pid) && pid > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads retryAfterSeconds from a response body, clamped to 5..300, or
    /// returns the fallback.
    /// </summary>
    internal static int ReadRetryAfterSeconds(string body, int fallbackSeconds)
    {
        if (string.IsNullOrWhiteSpace(body)) return fallbackSeconds;

        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.TryGetProperty("retryAfterSeconds", out var element)
                && element.TryGetInt32(out var seconds))
            {
                // Values outside the range are clamped: 1 becomes 5 and 1000 becomes 300.
                return Math.Clamp(seconds, 5, 300);
            }
        }
        catch (JsonException)
        {
        }

        return fallbackSeconds;
    }

    /// <summary>
    /// Reads the top-level "status" string, with the same null rules as TryGetJsonStringField.
    /// </summary>
    internal static string? GetJsonStatus(string body) => TryGetJsonStringField(body, "status");

    /// <summary>
    /// Returns a top-level string field of a JSON object body, or null when
    /// the body is absent, unparsable, not an object or the field is not a string.
    /// </summary>
    internal static string? TryGetJsonStringField(string body, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;

        try
        {
            using var document = JsonDocument.Parse(body);
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty(fieldName, out var element)
                && element.ValueKind == JsonValueKind.String)
            {
                return element.GetString();
            }
        }
        catch (JsonException)
        {
        }

        return null;
    }

    /// <summary>
    /// Same rules as ReadEnvInt32 over a 64-bit range; the delta size threshold is read through
    /// this method.
    /// </summary>
    internal static long ReadEnvInt64(string key, long defaultValue, long min, long max)
    {
        var raw = Environment.GetEnvironmentVariable(key);
        if (string.IsNullOrWhiteSpace(raw)) return defaultValue;

        if (!long.TryParse(raw, out var value))
        {
            ReportInvalidEnvOverride(key, raw, $"expected an integer, using the default {defaultValue}");
            return defaultValue;
        }

        if (value < min || value > max)
        {
            var clamped = Math.Clamp(value, min, max);
            ReportInvalidEnvOverride(key, raw, $"expected {min}..{max}, clamped to {clamped}");
            return clamped;
        }

        return value;
    }
}
