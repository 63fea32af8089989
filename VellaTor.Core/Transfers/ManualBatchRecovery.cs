namespace VellaTor.Core.Transfers;

/// <summary>One slot (file) of a relay batch as the relay's lookup and history report it.</summary>
public sealed record ManualBatchRecoverySlot(
    int Index,
    string ClientTransferId,
    string? TransferId,
    string FileName,
    long WireLength,
    string? WireHash,
    string? EnvelopeDigest,
    string State,
    long StateRevision,
    string? DeliveryEvidence,
    DateTimeOffset? VerifiedAtUtc);

/// <summary>
/// The relay's record of one batch, looked up by the sender's client batch id (Outcome "found" or
/// "not_found") or listed in the account history.
/// </summary>
public sealed record ManualBatchRecoveryLookup(
    int SchemaVersion,
    string Outcome,
    string ClientBatchId,
    string Route,
    string? ReceiverDeviceId,
    string? BatchId,
    string? ManifestIdentity,
    int ItemCount,
    DateTimeOffset? CreatedAtUtc,
    DateTimeOffset? CommittedAtUtc,
    DateTimeOffset? ExpiresAtUtc,
    DateTimeOffset? RetainUntilUtc,
    long? ManifestRevision,
    string? Status,
    IReadOnlyList<ManualBatchRecoverySlot> Slots);

/// <summary>One page (at most 100 batches) of the account's batch history; NextCursor is null on the last page.</summary>
public sealed record ManualBatchRecoveryHistoryPage(IReadOnlyList<ManualBatchRecoveryLookup> Batches, string? NextCursor);
