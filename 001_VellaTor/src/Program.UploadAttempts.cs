using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Core.Sync;

/// <summary>One upload attempt of a queued entry: a single request for small files, an upload session otherwise.</summary>
internal partial class Program
{
    /// <summary>
    /// Sends the staged object of one queued entry and returns the relay's committed record (stamped
    /// with the local operation id), or null when the attempt was deferred, refused or lost a
    /// conflict. Files at or above <c>VELLATOR_CHUNK_UPLOAD_THRESHOLD_BYTES</c> (8 MiB) go through a
    /// resumable upload session; smaller ones through one <c>POST /upload</c> that declares the base
    /// version the local edit was made on. A deferred rename publication calls
    /// <paramref name="onRenameDeferred"/> and ends the attempt.
    /// </summary>
    internal static async Task<ServerFileRecord?> UploadRelativePathBodyAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        DurableUploadQueueEntry entry,
        string? sourcePath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        Action onRenameDeferred,
        string? rootFolder,
        UploadConflictRecoveryScope scope,
        LocalMutationAuthorizationObservation authorization)
    {
        ThrowIfMutationBoundaryChanged(authorization, scope, cancellationToken);
        var root = rootFolder ?? ResolveSyncRoot(entry.ObjectPath);
        if (root is null) return null;
        var source = sourcePath ?? ResolveEntryPath(entry, root);
        try
        {
            var sessionThreshold = ReadBoundedEnvironmentValue("VELLATOR_CHUNK_UPLOAD_THRESHOLD_BYTES", 8L * 1024 * 1024, 1, long.MaxValue);
            if (entry.SizeBytes >= sessionThreshold)
                return await UploadFileAsync(serverUrl, httpClient, uploadQueue, stateStore, entry, source, retryCount, retryBaseDelay,
                    cancellationToken, forceFullUpload: false, sessionRecoveryAttempted: false, root, authorization, scope).ConfigureAwait(false);

            if (ShouldDeferStagedUpload(uploadQueue, entry, source, ObserveStagedSource(serverUrl, uploadQueue, entry, source, root)))
                return null;
            using var snapshot = CaptureUploadSnapshot(uploadQueue, entry, root, cancellationToken);
            if (snapshot is null) return null;

            var declaredBase = int.TryParse(
                UploadOperationConflictRecovery.ResolveRestageBaseVersion(httpClient, serverUrl, uploadQueue, entry,
                    ResolveConflictRecoveryRelativePath(stateStore, entry.RelativePath)),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var restageBase)
                ? restageBase
                : BaseVersionFor(stateStore, entry.RelativePath);
            using var response = await ExecuteIdempotentUploadWriteAsync(
                attemptToken => UploadAttemptTransport.SendSingleAsync(
                    httpClient, serverUrl, snapshot.Path, entry.RelativePath, entry.OperationId, null, declaredBase, attemptToken,
                    preparedDispatch: (request, start) => StartTrackedUploadRequestAsync(uploadQueue, [entry], scope, request, () =>
                    {
                        ThrowIfMutationBoundaryChanged(authorization, scope, attemptToken);
                        return start();
                    }, attemptToken),
                    openRead: snapshot.OpenRead),
                retryCount, retryBaseDelay, cancellationToken, retryConflict: false, retryNotFound: false).ConfigureAwait(false);
            ThrowIfMutationBoundaryChanged(authorization, scope, cancellationToken);

            if (response.IsSuccessStatusCode)
            {
                var committed = await response.Content.ReadFromJsonAsync<ServerFileRecord>(
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, cancellationToken).ConfigureAwait(false);
                if (committed is null) return null;
                UploadProgressReporter.Forget(UploadProgressReporter.KeyFor(entry.RelativePath, entry.ContentHash));
                return KeyedContentIdentity.FromRelay(committed) with { LocalUploadOperationId = entry.OperationId };
            }

            var body = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            ThrowIfUploadAuthorizationRejected(response.StatusCode, body, entry.RelativePath);
            if (IsVersionConflict(response.StatusCode, body) || UploadOperationConflictRecovery.IsOperationConflict(response.StatusCode, body))
            {
                // The relay may already hold this very content (an earlier attempt that was sent);
                // only a head that provably differs makes this device's edit the losing one.
                var lookup = await TryLookupRelayHeadMatchAsync(uploadQueue, serverUrl, httpClient, entry, scope, cancellationToken,
                    forceHeadRead: true, hasCurrentAuthority: () => IsCurrentMutationAuthorization(authorization, cancellationToken)).ConfigureAwait(false);
                if (lookup.HoldingHead is { } head) return ResolveForeignRelayHead(entry, head, "upload-conflict");
                if (lookup.MustDefer || lookup.State == RelayHeadLookupState.RestageRequired) return null;
                if (IsVersionConflict(response.StatusCode, body))
                    HandleVersionConflictRejection(uploadQueue, entry, File.Exists(source) ? source : null);
                else
                    UploadOperationConflictRecovery.TryRemint(uploadQueue, entry, httpClient, serverUrl);
                return null;
            }

            if (TryDeferOnStorageRefusal(response.StatusCode, body, uploadQueue, entry, root, serverUrl, entry.SizeBytes, "upload")
                || IsUploadTooLarge(response.StatusCode, body, entry.RelativePath, entry.SizeBytes))
                return null;
            if (IsPermanentUploadRejection(response.StatusCode, body, entry.RelativePath, entry.SizeBytes))
            {
                uploadQueue.RemovePending(entry.RelativePath, entry.ContentHash);
                RetireDelayedUploadSource(entry, true);
                return null;
            }

            LogUploadBypass(response.StatusCode, body, entry.RelativePath);
            return null;
        }
        catch (RenamePublicationDeferredException)
        {
            onRenameDeferred();
            return null;
        }
    }

    /// <summary>
    /// A shared attempt's result is kept only while the identity form, the scope and the
    /// authorization it ran under are all still the current ones.
    /// </summary>
    internal static bool AttemptHistoryContextRemainsCurrent(
        object? publicationIdentity, UploadConflictRecoveryScope scope, LocalMutationAuthorizationObservation authorization)
        => Equals(HistoryRecoveryPublicationIdentity(), publicationIdentity)
           && UploadOperationConflictRecovery.IsCurrentScope(scope)
           && IsCurrentMutationAuthorization(authorization, CancellationToken.None);

    /// <summary>
    /// Keeps the delta signature of the uploaded content under the file's relative path, so its next
    /// edit can upload as a delta. A failed save only costs that delta.
    /// </summary>
    internal static void StoreUploadSignature(string objectPath, string signaturesRoot, string relativePath)
    {
        try
        {
            DeltaSignatureWriter.SaveWithRetry(objectPath, GetSignatureFilePath(signaturesRoot, relativePath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Console.WriteLine(DeltaSignatureWriter.DescribeSaveFailure(ex, LogValue.Escape(relativePath)));
        }
    }

    /// <summary>
    /// The attempt as a session retry asks for it: a forced full upload or a second session attempt
    /// goes straight to the upload session with those flags; otherwise it is the ordinary attempt.
    /// This agent prepares no payloads ahead of the attempt, so prepared values are refused.
    /// </summary>
    internal static async Task<ServerFileRecord?> UploadRelativePathAttemptAsync(
        string serverUrl,
        HttpClient httpClient,
        DurableUploadQueueStore uploadQueue,
        LocalStateStore stateStore,
        DurableUploadQueueEntry entry,
        string? sourcePath,
        int retryCount,
        TimeSpan retryBaseDelay,
        CancellationToken cancellationToken,
        bool forceFullUpload,
        bool sessionRecoveryAttempted,
        string? rootFolder,
        LocalMutationAuthorizationObservation conflictRecoveryAuthorization,
        UploadConflictRecoveryScope conflictRecoveryScope,
        ValidatedUploadSnapshot? preparedPayload,
        string? preparedWirePath,
        string? preparedContentType,
        long? preparedSizeBytes,
        long? preparedCapabilitiesAuthorityGeneration,
        long? preparedCapabilitiesGeneration,
        int? preparedCapabilitiesResolutionCount)
    {
        if (preparedPayload is not null || preparedWirePath is not null || preparedContentType is not null || preparedSizeBytes is not null
            || preparedCapabilitiesAuthorityGeneration is not null || preparedCapabilitiesGeneration is not null || preparedCapabilitiesResolutionCount is not null)
            throw new ArgumentException("Prepared upload payloads are not produced by this agent.", nameof(preparedPayload));
        if (!forceFullUpload && !sessionRecoveryAttempted)
            return await UploadRelativePathAttemptAsync(serverUrl, httpClient, uploadQueue, stateStore, entry, sourcePath, retryCount, retryBaseDelay,
                cancellationToken, null, rootFolder, conflictRecoveryScope, conflictRecoveryAuthorization).ConfigureAwait(false);
        var root = rootFolder ?? ResolveSyncRoot(entry.ObjectPath);
        if (root is null || !IsCurrentMutationAuthorization(conflictRecoveryAuthorization, cancellationToken)
            || !uploadQueue.ContainsPendingOperation(entry))
            return null;
        return await UploadFileAsync(serverUrl, httpClient, uploadQueue, stateStore, entry, sourcePath ?? ResolveEntryPath(entry, root), retryCount,
            retryBaseDelay, cancellationToken, forceFullUpload, sessionRecoveryAttempted, root, conflictRecoveryAuthorization, conflictRecoveryScope)
            .ConfigureAwait(false);
    }
}
