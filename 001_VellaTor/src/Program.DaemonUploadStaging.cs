using VellaTor.Agent;
using VellaTor.Core.Crypto;
using VellaTor.Core.Sync;

/// <summary>
/// The staging steps of one changed file (authorization, size gate, stable snapshot, object
/// store copy, signature) and the upload of a staged queue entry.
/// </summary>
internal partial class Program
{
    /// <summary>Reader-mode authorization still at the observed epoch, and the relay/folder/account
    /// scope (once captured) still the current one.</summary>
    internal static bool IsUploadStillAuthorized(LocalMutationAuthorizationObservation authorization, UploadStabilityScope? scope)
        => IsCurrentMutationAuthorization(authorization, CancellationToken.None)
           && (scope is not UploadConflictRecoveryScope recoveryScope || UploadOperationConflictRecovery.IsCurrentScope(recoveryScope));

    /// <summary>True when the file must not be uploaded: the relay size gate refused (and
    /// reported) it.</summary>
    internal static bool ShouldSkipUpload(string filePath, string rootFolder, long plaintextBytes, long maxUploadBytes, string serverUrl, bool? encryptUploads)
        => VellaTor.Agent.Program.TryProcessFile(filePath, rootFolder, plaintextBytes, maxUploadBytes, serverUrl, encryptUploads);

    /// <summary>A path held back while a case variant of it is still syncing or a pending removal
    /// awaits adoption of its destination.</summary>
    internal static bool ShouldDeferForPendingRemoval(string rootFolder, string relativePath, LocalStateStore stateStore, DurableUploadQueueStore uploadQueue, DateTime? freshAfter, Func<bool>? hasCurrentAuthority)
        => HoldCaseVariantIfNeeded(rootFolder, relativePath, stateStore, uploadQueue, freshAfter, hasCurrentAuthority!);

    /// <summary>
    /// The file holds the last-synced content: its fingerprint (size, mtime, sample) is refreshed
    /// on the state row, the verification epoch stamped, and the hash remembered.
    /// </summary>
    internal static void RecordUnchangedContent(
        string filePath,
        string relativePath,
        LocalStateEntry? currentState,
        LocalStateStore stateStore,
        Dictionary<string, string> knownHashes,
        object gate,
        int? fingerprintVerificationEpoch,
        List<string>? verifiedFingerprintPaths,
        long sizeBytes,
        long lastWriteTicks,
        string? contentSample,
        string contentHash)
    {
        // Same bytes under a new size or write time (touched, recreated): the synced fingerprint
        // follows, so later scans see the file as unchanged.
        if (currentState is { LastSyncedHash: { } syncedHash } && (currentState.SizeBytes != sizeBytes || currentState.LastWriteTicks != lastWriteTicks))
            stateStore.TryBackfillSyncedFingerprint(relativePath, currentState.Version, syncedHash, sizeBytes, lastWriteTicks, contentSample, fingerprintVerificationEpoch);
        else if (currentState is not null)
            stateStore.RecordVerifiedMatchIfUnchanged(currentState, sizeBytes, lastWriteTicks, contentSample, fingerprintVerificationEpoch);
        if (fingerprintVerificationEpoch.HasValue)
            verifiedFingerprintPaths?.Add(relativePath);
        RememberKnownHash(filePath, contentHash, knownHashes, gate);
    }

    internal static Task<FileSnapshot> WaitForStableSnapshotAsync(string filePath, CancellationToken cancellationToken, bool waitForStability, object scope, string observedPath)
        => CaptureStableSnapshotAsync(filePath, cancellationToken, waitForStability, scope, observedPath);

    internal static bool IsSnapshotCurrent(string filePath, FileSnapshot snapshot) => SnapshotStillMatches(filePath, snapshot);

    /// <summary>Paths inside the folder's service directory (agent metadata, never user
    /// content).</summary>
    internal static bool IsServiceMetadataPath(string relativePath) => IsServiceRelativePath(relativePath);

    internal static Task<T?> ReadJsonAsync<T>(HttpContent content, string context, CancellationToken cancellationToken) where T : class
        => ReadJsonResponseAsync<T>(content, context, cancellationToken);

    /// <summary>POST /rename {oldRelativePath, newRelativePath}: asks the relay to move a tracked
    /// path's history to its new name.</summary>
    internal static Task<HttpResponseMessage> PostRenameAsync(HttpClient httpClient, string serverUrl, string oldRelativePath, string newRelativePath, CancellationToken cancellationToken)
        => httpClient.PostAsync(serverUrl + "/rename", System.Net.Http.Json.JsonContent.Create(new { oldRelativePath, newRelativePath }), cancellationToken);

    /// <summary>
    /// Copies the file into the object store under its content hash, in the one object layout
    /// (<see cref="EnsureObjectArtifact"/>: <c>objects/ab/12/ab12….ext</c>, which the overwrite
    /// capture and the object GC read), and returns the object path.
    /// </summary>
    internal static Task<string> StageObjectAsync(string filePath, string contentHash, string objectsRoot)
    {
        FileOpenReporter.NoteAgentAccess(filePath);
        return EnsureObjectArtifact(filePath, contentHash, objectsRoot);
    }

    internal static Task<ServerFileRecord?> UploadStagedFileAsync(string serverUrl, HttpClient httpClient, DurableUploadQueueStore uploadQueue, LocalStateStore stateStore, DurableUploadQueueEntry entry, string? sourcePath, int retryCount, TimeSpan retryBaseDelay, CancellationToken cancellationToken, Action? onRenameDeferred, string? rootFolder)
        => UploadRelativePathAsync(serverUrl, httpClient, uploadQueue, stateStore, entry, sourcePath, retryCount, retryBaseDelay, cancellationToken, onRenameDeferred, rootFolder);

    /// <summary>The delta signature of the uploaded file, saved beside the folder's other
    /// signatures so the next edit can upload a delta.</summary>
    internal static Task WriteSignatureAsync(string filePath, string signaturesDirectory, string relativePath, CancellationToken cancellationToken)
    {
        FileOpenReporter.NoteAgentAccess(filePath);
        return DeltaSignatureWriter.SaveWithRetryAsync(filePath, GetSignatureFilePath(signaturesDirectory, relativePath), cancellationToken: cancellationToken);
    }

    /// <summary>
    /// The upload encryption decision for a staged object: the folder's key (none without a real
    /// folder id) and the E2E policy decide it; Encrypt is true only for an explicit Encrypt.
    /// </summary>
    internal static (EncryptionPolicy.UploadDecision Decision, FolderKey? FolderKey, bool Encrypt) DecideUploadEncryption(string objectPath, string? folderId, bool assumePolicy)
    {
        var folderKey = string.IsNullOrWhiteSpace(folderId) || folderId == "default-folder"
            ? null
            : UploadEncryptionKeyProbe.Read(ResolveRootFromObjectPath(objectPath) ?? "");
        var decision = E2ePolicyState.DecideUpload(
            assumePolicy || VellaTor.Agent.Program.ReadRequiredBool("VELLATOR_E2E_ASSUME_POLICY", false),
            VellaTor.Agent.Program.ReadRequiredBool("VELLATOR_E2E_ENABLED", false),
            folderKey is not null);
        return (decision, folderKey, decision == EncryptionPolicy.UploadDecision.Encrypt);
    }
}
