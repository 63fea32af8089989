/*
 * Saves a device auth session under a file lock and refuses to overwrite a saved session that
 * changed since the caller read it. It then copies the new session into other folder and
 * managed-control session files that share its origin, user and device. It also downloads a file
 * as a delta against a local base: the delta is fetched from the relay and applied into staging
 * files, and the result goes to the download finalizer. It returns false, without throwing, when
 * the relay offers no usable delta. Helpers set the bearer token, capture the target snapshot, key
 * progress reporters, check SHA-256 hex digests and pick the endpoint that decides the transfer
 * budget. State is shared through environment variables, the shared persistence instance and the
 * static relay fallback state.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using FastRsync.Delta;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Core.Crypto;
using VellaTor.Agent;
using VellaTor.Core.Devices;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Sync;
using Microsoft.Data.Sqlite;

internal partial class Program
{
    /// <summary>
    /// The lock is held for both the re-read and the write. With no expected source (a fresh
    /// registration), an identical saved session is returned as already done, and any other saved
    /// file is a 409 conflict. With an expected source, a saved file whose owner or device no
    /// longer matches is returned only if IsExactAuthSession accepts it against the expected
    /// source. Otherwise it is a conflict.
    /// </summary>
    internal static async Task<AgentAuthSession?> PersistAuthSessionWithOwnershipRecheckAsync(
        string authSessionPath,
        AgentAuthSession session,
        AgentAuthSession? expectedSource,
        CancellationToken cancellationToken,
        string? lockPathOverride = null)
    {
        // Taking the lock before reading keeps another writer from slipping in between the check
        // and the write.
        using (await AcquireAuthSessionFileLockAsync(cancellationToken, lockPathOverride))
        {
            // Cancellation is checked again after waiting for the lock, so a cancelled caller
            // writes nothing.
            cancellationToken.ThrowIfCancellationRequested();
            var current = ReadAuthSessionFile(authSessionPath);
            if (expectedSource is null)
            {
                if (current is not null)
                {
                    // A session with no ServerUrl is compared using an empty string.
                    if (IsExactAuthSession(current, session, session.ServerUrl ?? string.Empty))
                    {
                        // The saved instance is returned rather than the argument, so a repeated
                        // registration of the same session is not an error.
                        return current;
                    }

                    throw new HttpRequestException(
                        "Saved device session changed during registration; refusing to overwrite it.",
                        null,
                        HttpStatusCode.Conflict);
                }

                // Here the file exists but was not read as a session, so it cannot be checked and
                // is left untouched.
                if (File.Exists(authSessionPath))
                {
                    throw new HttpRequestException(
                        "Saved device session could not be validated after registration; refusing to overwrite it.",
                        null,
                        HttpStatusCode.Conflict);
                }
            }
            else if (!AuthSessionMatchesOwnerAndDevice(current, expectedSource))
            {
                // The check uses the expected source rather than the new session, against the new
                // session's server URL.
                if (IsExactAuthSession(current, expectedSource, session.ServerUrl ?? string.Empty))
                {
                    return current;
                }

                throw new HttpRequestException(
                    "Saved device session changed during registration; refusing to overwrite it.",
                    null,
                    HttpStatusCode.Conflict);
            }

            // Reached only when no session file existed before registration, or when the saved one
            // still has the expected owner and device.
            PersistAuthSessionOwned(authSessionPath, session, expectedSource);
            return session;
        }
    }

    /// <summary>
    /// Writes the session through the shared persistence with MatchesPersistedAuthSession as its
    /// check. When a source session is known, it is passed on to the managed-control files. The
    /// session is then copied to every listed active sync root whose existing session has the same
    /// origin, user and device.
    /// </summary>
    internal static void PersistAuthSessionOwned(string authSessionPath, AgentAuthSession session, AgentAuthSession? expectedSource)
    {
        AgentSessionPersistence.Shared.Persist(
            authSessionPath,
            session,
            MatchesPersistedAuthSession);
        if (expectedSource is not null)
        {
            PropagateManagedControlSessionIfOwned(session, expectedSource);
        }

        // Refresh every active folder session that still shares the exact
        // origin/user/device identity of the new session.
        string? activeSyncRoots = Environment.GetEnvironmentVariable("VELLATOR_ACTIVE_SYNC_ROOTS");
        // With no list of active roots there are no other folders to refresh.
        if (string.IsNullOrWhiteSpace(activeSyncRoots))
        {
            return;
        }

        // Each trimmed, non-empty line is one root, so "A\n\n B " yields "A" and "B".
        foreach (var rawActiveRoot in activeSyncRoots.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            try
            {
                // Each root's session lives at <service directory>/state/auth-session.json.
                string activeSessionPath = Path.Combine(
                    SyncPathSafety.ResolveServiceDirectoryPath(rawActiveRoot),
                    "state",
                    "auth-session.json");
                // The file just written is skipped. Full paths are compared ordinally, so paths
                // differing only in letter case count as different files.
                if (string.Equals(
                    Path.GetFullPath(activeSessionPath),
                    Path.GetFullPath(authSessionPath),
                    StringComparison.Ordinal))
                {
                    continue;
                }

                var current = ReadAuthSessionFile(activeSessionPath);
                // IsPeerRefreshFanoutCandidate requires the same origin, owner user and device.
                if (current is not null && !IsPeerRefreshFanoutCandidate(current, session))
                {
                    continue;
                }

                // When a source is known, the folder's session must also match either the source
                // or the new session by owner and device.
                if (current is not null && expectedSource is not null
                    && !AuthSessionMatchesOwnerAndDevice(current, expectedSource)
                    && !AuthSessionMatchesOwnerAndDevice(current, session))
                {
                    continue;
                }

                // Folders without a readable session are skipped, so fan-out only replaces
                // existing sessions and never creates new ones.
                if (current is null)
                {
                    continue;
                }

                AgentSessionPersistence.Shared.Persist(
                    activeSessionPath,
                    session,
                    MatchesPersistedAuthSession);
            }
            catch (Exception ex)
            {
                // Only the exception type is logged, not its message or the folder path.
                Console.WriteLine($"[sync][AUTH] Session fan-out skipped for another folder; type={ex.GetType().Name}");
                // A failure for one folder does not stop the others.
            }
        }
    }

    /// <summary>
    /// Returns null unless VELLATOR_MANAGED_HOME is set. VELLATOR_MANAGED_CONTROL_SESSION_FILE is
    /// used first, then VELLATOR_SESSION_FILE. With neither set and the home at /m, the result is
    /// /m/auth-session.json.
    /// </summary>
    internal static string? ResolveExplicitManagedControlHomeSessionFile()
    {
        string? managedHome = Environment.GetEnvironmentVariable("VELLATOR_MANAGED_HOME");
        if (string.IsNullOrWhiteSpace(managedHome))
        {
            return null;
        }
        string? explicitSessionFile = Environment.GetEnvironmentVariable("VELLATOR_MANAGED_CONTROL_SESSION_FILE");
        if (string.IsNullOrWhiteSpace(explicitSessionFile))
        {
            explicitSessionFile = Environment.GetEnvironmentVariable("VELLATOR_SESSION_FILE");
        }

        return string.IsNullOrWhiteSpace(explicitSessionFile)
            ? Path.Combine(managedHome, "auth-session.json")
            : explicitSessionFile;
    }

    /// <summary>
    /// Does nothing unless a managed home is set, the replacement passes IsExactAuthSession against
    /// its own server URL, and source and replacement share origin, user and device. Targets are
    /// the managed session file plus one folder session file per matching binding row. Each target
    /// is rewritten only where its saved session matches the source's owner and device.
    /// </summary>
    internal static void PropagateManagedControlSessionIfOwned(AgentAuthSession replacement, AgentAuthSession source)
    {
        string? managedHome = Environment.GetEnvironmentVariable("VELLATOR_MANAGED_HOME");
        var managedSessionFile = ResolveExplicitManagedControlHomeSessionFile();
        if (string.IsNullOrWhiteSpace(managedHome) || managedSessionFile is null
            || !IsExactAuthSession(replacement, replacement.ServerUrl ?? string.Empty)
            || !IsPeerRefreshFanoutCandidate(source, replacement))
        {
            return;
        }

        // The ordinal set collapses duplicate paths, so a file named twice is written only once.
        HashSet<string> targets = new(StringComparer.Ordinal)
        {
            managedSessionFile,
        };
        try
        {
            string bindings = Path.Combine(managedHome, "bindings.json");
            // bindings.json is read case-insensitively. A failed read or a null list leaves only
            // the managed session file as a target.
            if (FolderSessionPathSafety.TryReadTextFile(bindings, out var contents)
                && JsonSerializer.Deserialize<List<ManagedBindingSupervisor.ManagedBinding>>(contents, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                    is { } rows)
            {
                foreach (var row in rows)
                {
                    // A row from a different service origin,
                    // account, or relative cwd is unrelated
                    // authority and is never auto-logged in.
                    if (row.UserId == replacement.OwnerUserId
                        && IsSameOrigin(row.ServerUrl, replacement.ServerUrl)
                        && Path.IsPathFullyQualified(row.ResolvedPath))
                    {
                        // Bound folders keep their session at <service
                        // directory>/state/auth-session.json, the same layout as active roots.
                        targets.Add(Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(row.ResolvedPath), "state", "auth-session.json"));
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            // A missing or malformed bindings list is only logged, and the managed session file is
            // still processed.
            Console.WriteLine($"[serve][AUTH] Managed session candidate list unavailable; type={ex.GetType().Name}");
        }

        foreach (var target in targets)
        {
            try
            {
                // A target that now holds another owner's or device's session is left alone.
                if (AuthSessionMatchesOwnerAndDevice(ReadAuthSessionFile(target), source))
                {
                    AgentSessionPersistence.Shared.Persist(
                        target,
                        replacement,
                        MatchesPersistedAuthSession);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // A failure on one target is logged by type, and the loop goes on to the rest.
                Console.WriteLine($"[serve][AUTH] Managed session target unavailable; type={ex.GetType().Name}");
            }
        }
    }

    /// <summary>
    /// Both URLs must be non-blank and the same origin. User and device ids are compared ordinally,
    /// so ids that differ only in case do not match.
    /// </summary>
    internal static bool IsPeerRefreshFanoutCandidate(AgentAuthSession left, AgentAuthSession right)
    {
        return !string.IsNullOrWhiteSpace(left.ServerUrl)
            && !string.IsNullOrWhiteSpace(right.ServerUrl)
            && IsSameOrigin(left.ServerUrl, right.ServerUrl)
            && string.Equals(left.OwnerUserId, right.OwnerUserId, StringComparison.Ordinal)
            && string.Equals(left.DeviceId, right.DeviceId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Retries persisting the current session under the auth-session
    /// lock, unless a session for another owner or device has been
    /// saved in the meantime.
    /// </summary>
    internal static async Task RetryCurrentAuthSessionPersistenceAsync(
        string authSessionPath,
        AgentAuthSession current,
        CancellationToken cancellationToken)
    {
        // The same lock that protects registration prevents a delayed
        // retry from overwriting a newer login or refresh.
        using (await AcquireAuthSessionFileLockAsync(cancellationToken, null))
        {
            // Checked after the lock is acquired, so a retry cancelled while waiting writes
            // nothing.
            cancellationToken.ThrowIfCancellationRequested();
            var latest = ReadAuthSessionFile(authSessionPath);
            // If a different owner or device has been saved meanwhile, the retry is dropped
            // without error.
            if (latest is not null && !AuthSessionMatchesOwnerAndDevice(latest, current))
            {
                return;
            }

            AgentSessionPersistence.Shared.RetryCurrent(
                current,
                MatchesPersistedAuthSession,
                pendingPath =>
                {
                    // A pending file is accepted only if it is absent or matches the current owner
                    // and device. A pending file that exists but cannot be read blocks the retry.
                    var pending = ReadAuthSessionFile(pendingPath);
                    return pending is not null
                        ? AuthSessionMatchesOwnerAndDevice(pending, current)
                        : !File.Exists(pendingPath);
                });
        }
    }

    internal static void SetBearerToken(HttpClient httpClient, string? accessToken)
    {
        // This sets the client's default header, so every later request from the same HttpClient
        // carries this token.
        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
    }

    internal static string DetectPlatform()
    {
        // Forwards to the shared device-platform helper.
        return VellaTor.Core.Devices.DevicePlatform.Current();
    }

    internal static Task<DownloadTargetSnapshot> CaptureDownloadTargetAsync(
        string targetPath,
        string? folderRoot,
        CancellationToken cancellationToken)
    {
        // Without a folder root, the target's own directory becomes the root. For example,
        // /a/b/c.txt gives the root /a/b and the relative path "c.txt".
        var resolvedFolderRoot = string.IsNullOrWhiteSpace(folderRoot)
            ? Path.GetDirectoryName(Path.GetFullPath(targetPath))
            : Path.GetFullPath(folderRoot);
        if (string.IsNullOrWhiteSpace(resolvedFolderRoot))
        {
            // A target with no parent directory, such as a bare filesystem root, cannot be rooted
            // and is refused.
            throw new UnsafeInboundMutationPathException(targetPath);
        }
        // Relative paths always use forward slashes, so root /data and target /data/x/y.bin give
        // "x/y.bin" on every platform.
        var relativePath = Path.GetRelativePath(resolvedFolderRoot, Path.GetFullPath(targetPath))
            .Replace('\\', '/');
        return DownloadTargetCommitGuard.CaptureAsync(resolvedFolderRoot, relativePath, cancellationToken);
    }

    internal static void ReleaseDownloadProgress(string? progressRelativePath, string? expectedContentHash)
    {
        if (!string.IsNullOrEmpty(progressRelativePath))
        {
            // The key must be built exactly as in CreateDownloadProgressReporter, a "download"
            // line followed by KeyFor, or the entry is not found.
            UploadProgressReporter.Forget(
                "download\n" + UploadProgressReporter.KeyFor(progressRelativePath, expectedContentHash));
        }
    }

    internal static UploadProgressReporter? CreateDownloadProgressReporter(
        string? progressRelativePath,
        string? expectedContentHash,
        long logicalSize,
        long? wireSize,
        out string? key)
    {
        key = null;
        // No reporter is made when the path is empty, the wire size is null or not positive, or
        // the logical size is not positive. The key then stays null.
        if (string.IsNullOrEmpty(progressRelativePath) || wireSize is not > 0 || logicalSize <= 0)
        {
            return null;
        }
        key = "download\n" + UploadProgressReporter.KeyFor(progressRelativePath, expectedContentHash);
        return new UploadProgressReporter(
            key,
            progressRelativePath,
            logicalSize,
            wireSize.Value,
            value => Console.WriteLine(value));
    }

    /// <summary>
    /// Returns false, before writing anything, when the request fails, no delta is offered, its
    /// headers are invalid, or it is over the size cap. It throws when a delta was accepted but
    /// downloading, applying or checking it fails. On success the reconstructed file is finalized
    /// into targetPath and true is returned.
    /// </summary>
    internal static async Task<bool> TryDownloadDeltaAsync(
        HttpClient httpClient,
        string serverUrl,
        string id,
        string targetPath,
        string downloadsRoot,
        string expectedContentHash,
        long expectedSizeBytes,
        string deltaBaseHash,
        string localBasePath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        string? encFolderRoot = null,
        string? encFolderId = null,
        DownloadTargetSnapshot? expectedTarget = null,
        InboundMoveSuppressionRegistry? inboundMoveSuppression = null,
        long? expectedLogicalSizeBytes = null,
        long? expectedWireSizeBytes = null,
        string? expectedWireContentHash = null,
        string? progressRelativePath = null,
        Func<string?>? materializeLocalBase = null)
    {
        // The target snapshot is taken before the request. The root is the encrypted-folder root
        // if given, otherwise the sync root of downloadsRoot.
        var targetSnapshot = expectedTarget ?? await CaptureDownloadTargetAsync(targetPath, encFolderRoot ?? ResolveSyncRoot(downloadsRoot), cancellationToken);
        using var response = await ValidateAndSendDownloadRequestAsync(
            ct =>
            {
                // A new request is built on each call, because an HttpRequestMessage can be sent
                // only once.
                var request = new HttpRequestMessage(HttpMethod.Get, $"{serverUrl}/download/{id}");
                request.Headers.TryAddWithoutValidation("X-Delta-Base-Hash", deltaBaseHash);
                // ResponseHeadersRead lets the delta headers be checked before any of the body is
                // read.
                return httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            },
            retryCount,
            retryBaseDelay,
            cancellationToken,
            false,
            false);

        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        // A missing X-Transfer-Type header, or any value other than "delta" (case ignored), means
        // the relay has no delta for this base.
        if (!string.Equals(
            response.Headers.TryGetValues("X-Transfer-Type", out var transferTypeValues)
                ? transferTypeValues.FirstOrDefault()
                : null,
            "delta",
            StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"[sync][DELTA][DOWNLOAD] Relay has no delta from this base id={id}; downloading in full");
            return false;
        }

        var deltaWireSizeValue = response.Headers.TryGetValues("X-Delta-Wire-Size", out var deltaWireSizeValues)
            ? deltaWireSizeValues.FirstOrDefault()
            : null;
        var deltaWireContentHash = response.Headers.TryGetValues("X-Delta-Wire-Content-Hash", out var deltaWireContentHashValues)
            ? deltaWireContentHashValues.FirstOrDefault()
            : null;
        // The declared delta size must parse as a non-negative number, and the wire hash must be
        // 64 hex characters.
        if (!long.TryParse(deltaWireSizeValue, out var deltaWireSize) || deltaWireSize < 0
            || !TryValidateSha256Digest(deltaWireContentHash))
        {
            return false;
        }
        // If a Content-Length is present, it must equal the declared delta size.
        if (response.Content.Headers.ContentLength is >= 0
            && response.Content.Headers.ContentLength.Value != deltaWireSize)
        {
            return false;
        }

        var deltaPath = Path.Combine(downloadsRoot, $"{id}.delta-dl");
        var reconstructedPath = Path.Combine(downloadsRoot, $"{id}.delta-reconstructed");
        var deltaRelativePath = Path.GetRelativePath(downloadsRoot, deltaPath);
        var reconstructedRelativePath = Path.GetRelativePath(downloadsRoot, reconstructedPath);

        long deltaSize;
        try
        {
            // The cap is the larger of 50 MiB and the expected full size. A 10 MiB file gets a 50
            // MiB cap, and a 200 MiB file gets 200 MiB.
            var maxDeltaWireBytes = Math.Max(50L * 1024 * 1024, expectedWireSizeBytes ?? expectedSizeBytes);
            if (deltaWireSize > maxDeltaWireBytes)
            {
                return false;
            }

            await using (var deltaStream = RootedInboundMutation.OpenPartialFile(downloadsRoot, deltaRelativePath))
            {
                // Truncating first drops leftover bytes from an earlier partial attempt at the
                // same id.
                deltaStream.SetLength(0);
                deltaStream.Position = 0;
                // The copy is bounded by the cap and the declared length and is checked against
                // the declared wire hash.
                await DownloadTransportContract.CopyBoundedResponseBodyAsync(
                    id, response.Content, deltaStream, maxDeltaWireBytes, deltaWireSize, cancellationToken, deltaWireContentHash);
                await deltaStream.FlushAsync(cancellationToken);
                deltaSize = deltaStream.Length;
            }

            // The base is opened relative to a root, so a snapshot without a folder root cannot be
            // used here.
            var localRoot = targetSnapshot.FolderRoot
                ?? throw new InvalidOperationException("A rooted target snapshot is required for delta reconstruction.");
            // When a materializer is given, its path replaces localBasePath. A null result aborts
            // with an IOException, which is cleaned up below.
            if (materializeLocalBase is not null)
            {
                localBasePath = materializeLocalBase()
                    ?? throw new IOException($"The encrypted delta base could not be rebuilt id={id}.");
            }
            var localBaseRelativePath = Path.GetRelativePath(localRoot, Path.GetFullPath(localBasePath))
                .Replace('\\', '/');

            // Applying the patch never replaces the base file;
            // the result is staged before finalization.
            long reconstructedSize;
            // The base is opened as an existing file, the delta as the staged file just written,
            // and the output as a fresh partial file.
            await using (var localBaseStream = RootedInboundMutation.OpenExistingFile(localRoot, localBaseRelativePath))
            await using (var deltaPatchStream = RootedInboundMutation.OpenStagedFile(downloadsRoot, deltaRelativePath))
            await using (var outputStream = RootedInboundMutation.OpenPartialFile(downloadsRoot, reconstructedRelativePath))
            {
                outputStream.SetLength(0);
                outputStream.Position = 0;
                // The same size is passed as both logical and wire size, so progress counts
                // reconstructed bytes.
                var progressReporter = CreateDownloadProgressReporter(
                    progressRelativePath,
                    expectedContentHash,
                    expectedLogicalSizeBytes ?? expectedSizeBytes,
                    expectedLogicalSizeBytes ?? expectedSizeBytes,
                    out _);
                Stream applyTarget = progressReporter is not null
                    ? new ProgressWriteStream(outputStream, progressReporter.AddWireBytes)
                    : outputStream;
                new DeltaApplier().Apply(
                    localBaseStream,
                    new BinaryDeltaReader(deltaPatchStream, null),
                    applyTarget);
                await outputStream.FlushAsync(cancellationToken);
                reconstructedSize = outputStream.Length;
            }

            // An encrypted result is checked against the expected wire size, and a plain one
            // against the logical size. A missing or negative expectation skips the check.
            var expectedReconstructedSize = ObjectCrypto.IsEncryptedFile(reconstructedPath)
                ? expectedWireSizeBytes
                : expectedLogicalSizeBytes;
            if (expectedReconstructedSize is >= 0 && reconstructedSize != expectedReconstructedSize.Value)
            {
                throw new IOException($"Delta download size mismatch id={id} expected={expectedReconstructedSize.Value} actual={reconstructedSize}");
            }
        }
        catch
        {
            // Any failure, including cancellation, removes the delta staging files before the
            // exception is rethrown.
            if (!DownloadCandidateFinalizer.CleanupDeltaStagingArtifacts(downloadsRoot, id))
            {
                Console.WriteLine($"[sync][DELTA][DOWNLOAD] Stage cleanup failed id={id}");
            }
            throw;
        }

        // The finalizer receives the reconstructed file, the delta file as an extra artifact to
        // clear, the target snapshot and the expected hashes.
        await DownloadCandidateFinalizer.FinalizeAsync(
            new DownloadCandidate(
                id,
                reconstructedPath,
                new[] { deltaPath },
                downloadsRoot,
                targetPath,
                targetSnapshot,
                expectedContentHash,
                encFolderRoot,
                encFolderId,
                inboundMoveSuppression,
                expectedContentHash,
                expectedLogicalSizeBytes,
                expectedWireContentHash,
                DownloadPayloadRepresentation.AutoDetect,
                expectedWireSizeBytes),
            cancellationToken);
        // The progress entry is released only after finalization succeeds.
        ReleaseDownloadProgress(progressRelativePath, expectedContentHash);
        Console.WriteLine($"[sync][DELTA][DOWNLOAD] Applied delta for {LogValue.Escape(Path.GetFileName(targetPath))}: {FormatBytes(deltaSize)} instead of {FormatBytes(expectedLogicalSizeBytes ?? expectedSizeBytes)}");
        Console.WriteLine($"[sync][METRICS] delta-download wire={deltaSize} full={expectedWireSizeBytes ?? expectedSizeBytes} logical={expectedLogicalSizeBytes ?? expectedSizeBytes} id={id}");
        return true;
    }

    /// <summary>
    /// The value must be exactly 64 hex characters. Uri.IsHexDigit accepts both upper and lower
    /// case, and null fails the length test.
    /// </summary>
    internal static bool TryValidateSha256Digest(string? value)
    {
        if (value is not { Length: 64 })
        {
            return false;
        }

        return value.All(Uri.IsHexDigit);
    }

    internal static async Task DownloadViaRelayAwaited(
        HttpClient httpClient,
        string serverUrl,
        string id,
        string targetPath,
        string downloadsRoot,
        string expectedContentHash,
        long expectedSizeBytes,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        int parallelStreams = 1,
        long parallelMinSizeBytes = 4L * 1024 * 1024,
        string? deltaBaseHash = null,
        string? localBasePath = null,
        string? encFolderRoot = null,
        string? encFolderId = null,
        DownloadTargetSnapshot? expectedTarget = null,
        InboundMoveSuppressionRegistry? inboundMoveSuppression = null,
        long? expectedLogicalSizeBytes = null,
        long? expectedWireSizeBytes = null,
        string? expectedWireContentHash = null,
        string? progressRelativePath = null,
        Func<string?>? materializeLocalBase = null)
    {
        try
        {
            await DownloadViaRelayCoreAwaited(httpClient, serverUrl, id, targetPath, downloadsRoot, expectedContentHash, expectedSizeBytes, retryCount, retryBaseDelay, cancellationToken, parallelStreams, parallelMinSizeBytes, deltaBaseHash, localBasePath, encFolderRoot, encFolderId, expectedTarget, inboundMoveSuppression, expectedLogicalSizeBytes, expectedWireSizeBytes, expectedWireContentHash, progressRelativePath, materializeLocalBase);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // A 404 means the staged blob is missing. It is logged and rethrown, so the caller
            // still sees the failure.
            Console.WriteLine($"[sync][RECOVERY] staged blob unavailable id={id}; server queued donor restage, retrying next cycle.");
            throw;
        }
    }

    /// <summary>
    /// Returns null for a URL that is not absolute. The URL is rewritten to the fallback only when
    /// it is the primary official relay, fallback is active and the mirror is available. Every
    /// other case returns the configured URI unchanged.
    /// </summary>
    internal static Uri? ResolveTransferEndpointForDeltaBudget(string configuredServerUrl)
    {
        if (!Uri.TryCreate(configuredServerUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        if (!RelayFallbackEndpoints.IsPrimaryOfficialRelayUri(uri)
            || !RelayFallbackState.Shared.IsActive(TimeProvider.System)
            || !RelayFallbackState.Shared.IsMirrorAvailable(TimeProvider.System))
        {
            return uri;
        }

        return RelayFallbackEndpoints.RewriteToFallback(uri);
    }

    internal static bool IsTspuTransferBudgetActive(string configuredServerUrl)
    {
        var endpoint = ResolveTransferEndpointForDeltaBudget(configuredServerUrl);
        // On a fallback endpoint, only the budget for that endpoint counts. Elsewhere, the global
        // budget flag also counts, unless the endpoint is an official relay peer.
        return RelayFallbackEndpoints.IsSyncFallbackUri(endpoint)
            ? TspuTransportBudget.IsActiveFor(endpoint)
            : TspuTransportBudget.IsActiveFor(endpoint)
              || (!RelayFallbackEndpoints.IsOfficialRelayPeerUri(endpoint) && TspuTransportBudget.IsActive);
    }
}
