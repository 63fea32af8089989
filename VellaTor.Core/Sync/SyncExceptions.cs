namespace VellaTor.Core.Sync;

/// <summary>The durable upload-identity history could not be read or written, so a send cannot be proven unique.</summary>
public sealed class UploadIdentityHistoryUnavailableException(string message) : Exception(message);

/// <summary>The cross-process device upload budget could not be coordinated.</summary>
public sealed class DeviceUploadCoordinationException(Exception inner)
    : Exception("Device upload coordination failed: " + inner.Message, inner);

/// <summary>The device upload ledger's bootstrap gate is held by another process.</summary>
public sealed class DeviceUploadBootstrapBusyException(IOException inner)
    : Exception("The upload ledger bootstrap is busy in another process.", inner);

/// <summary>Other agent processes appeared while the upload ledger was being bootstrapped.</summary>
public sealed class DeviceUploadBootstrapPeersException(string message) : Exception(message);

/// <summary>The upload ledger's identity files disagree.</summary>
public sealed class DeviceUploadLedgerInconsistentException(string message) : IOException(message);

/// <summary>The upload ledger has not been bootstrapped yet.</summary>
public sealed class DeviceUploadLedgerNotBootstrappedException()
    : Exception("The local upload reservation ledger has not been bootstrapped.");

/// <summary>The local scan snapshot no longer matches the folder, so its decisions must not be applied.</summary>
public sealed class LocalScanSnapshotStaleException() : Exception("The local scan snapshot is stale.");

/// <summary>The relay's upload session can no longer take this upload (expired, aborted, content changed...).</summary>
public sealed class UploadSessionUnusableException(string relativePath, string sessionId, string state)
    : Exception($"Upload session {sessionId} for {relativePath} is unusable ({state}).")
{
    public string RelativePath { get; } = relativePath;
    public string SessionId { get; } = sessionId;
    public string State { get; } = state;
}

/// <summary>The relay no longer holds the delta base an upload was built against; a full upload follows.</summary>
public sealed class DeltaBaseUnavailableException(string relativePath, int statusCode, string status)
    : Exception($"Delta base for {relativePath} is unavailable (HTTP {statusCode}, {status}).")
{
    public string RelativePath { get; } = relativePath;
    public int StatusCode { get; } = statusCode;
    public string Status { get; } = status;
}

/// <summary>The remote browse request is gone from the relay (expired or withdrawn).</summary>
public sealed class BrowseRequestGoneException(string message) : Exception(message);

/// <summary>The auth session that accepted a browse upload changed while it ran.</summary>
public sealed class BrowseUploadSessionChangedException(string message) : Exception(message);

/// <summary>The relay refused an upload for capacity (storage full or the account's staging cap).</summary>
public sealed class RelayCapacityRefusal(RelayCapacityFailure failure)
    : Exception($"The relay refused the upload for capacity ({failure.Reason}).")
{
    public RelayCapacityFailure Failure { get; } = failure;
}

/// <summary>The relay's head for a path could not be read, so a conflict recovery cannot decide.</summary>
public sealed class RelayHeadUnreadableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>Thrown inside a chunk send to abort the current upload cycle; the queue retries later.</summary>
public sealed class UploadChunkAbortCycleSignal(string message) : Exception(message);

/// <summary>The relay holds the operation id for different content.</summary>
public sealed class UploadOperationIdentityConflictException()
    : Exception("The relay holds this upload operation id for different content.");

/// <summary>The local mutation authorization changed before the upload was sent, so nothing was sent.</summary>
public sealed class UploadMutationAuthorizationChangedException()
    : Exception("The local mutation authorization changed before the upload was sent.");

/// <summary>The relay's staging budget refused a chunk; the chunk goes back to the queue.</summary>
public sealed class UploadStagingRefusedException(int chunkIndex)
    : Exception($"The relay's staging budget refused chunk {chunkIndex}.")
{
    public int ChunkIndex { get; } = chunkIndex;
}

/// <summary>A rename's publication is deferred until its source is confirmed.</summary>
public sealed class RenamePublicationDeferredException(string message) : Exception(message);

/// <summary>An end-to-end encrypted folder refused a plaintext revision at the given verdict epoch.</summary>
public sealed class E2ePlaintextRefusedException(string relativePath, long verdictEpoch)
    : Exception($"Plaintext revision of {relativePath} refused by the encrypted folder's policy.")
{
    public string RelativePath { get; } = relativePath;
    public long VerdictEpoch { get; } = verdictEpoch;
}
