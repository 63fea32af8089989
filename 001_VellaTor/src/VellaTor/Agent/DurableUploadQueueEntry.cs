namespace VellaTor.Agent;

/// <summary>
/// One row of the durable upload queue. Sequence is the queue rowid when the SELECT reads it and 0
/// otherwise. LocalXxHash is the local fast hash the scan recorded for the queued content, when one
/// is known; the queue itself does not store it.
/// </summary>
internal sealed record DurableUploadQueueEntry(
    string OperationId,
    string RelativePath,
    string ContentHash,
    long SizeBytes,
    string ObjectPath,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? UploadedAtUtc,
    string? UploadSessionId,
    long Sequence)
{
    public string? LocalXxHash { get; init; }
}

/// <summary>A queued upload set aside because it was queued under an authorization epoch that
/// later turned unauthorized.</summary>
internal sealed record AuthorizationEpochQuarantinedUpload(DurableUploadQueueEntry Entry, int AuthorizationEpoch);
