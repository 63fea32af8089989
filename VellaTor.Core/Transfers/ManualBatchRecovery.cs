namespace VellaTor.Core.Transfers;

/// <summary>One slot (file) of a relay batch as the relay's lookup and history report it.</summary>
public sealed record ManualBatchRecoverySlot
{
    [System.Text.Json.Serialization.JsonConstructor]
    public ManualBatchRecoverySlot(int Index, string ClientTransferId, string? TransferId, string FileName, long WireLength,
        string? WireHash, string? EnvelopeDigest, string State, long StateRevision, string? DeliveryEvidence, DateTimeOffset? VerifiedAtUtc)
    {
        this.Index = Index; this.ClientTransferId = ClientTransferId; this.TransferId = TransferId; this.FileName = FileName;
        this.WireLength = WireLength; this.WireHash = WireHash; this.EnvelopeDigest = EnvelopeDigest; this.State = State;
        this.StateRevision = StateRevision; this.DeliveryEvidence = DeliveryEvidence; this.VerifiedAtUtc = VerifiedAtUtc;
    }

    /// <summary>A contact-batch slot as its manifest reports it; no envelope digest or state revision applies.</summary>
    public ManualBatchRecoverySlot(int slotId, string sourceItemClientId, string fileName, string? mediaType, long declaredByteLength,
        string? declaredSha256Base64, string state, string? userState, IReadOnlyList<string>? allowedActions, string? admittedDevice,
        DateTimeOffset? handoffExpiresAtUtc, DateTimeOffset? leaseExpiresAtUtc, string? stateText, string? currentTransferId)
        : this(slotId, sourceItemClientId, currentTransferId, fileName, declaredByteLength, declaredSha256Base64, null, state, 0, null, null)
    {
        MediaType = mediaType; UserState = userState; AllowedActions = allowedActions; AdmittedDevice = admittedDevice;
        HandoffExpiresAtUtc = handoffExpiresAtUtc; LeaseExpiresAtUtc = leaseExpiresAtUtc; StateText = stateText;
    }

    public int Index { get; init; }
    public string ClientTransferId { get; init; }
    public string? TransferId { get; init; }
    public string FileName { get; init; }
    public long WireLength { get; init; }
    public string? WireHash { get; init; }
    public string? EnvelopeDigest { get; init; }
    public string State { get; init; }
    public long StateRevision { get; init; }
    public string? DeliveryEvidence { get; init; }
    public DateTimeOffset? VerifiedAtUtc { get; init; }
    public string? MediaType { get; init; }
    public string? UserState { get; init; }
    public IReadOnlyList<string>? AllowedActions { get; init; }
    public string? AdmittedDevice { get; init; }
    public DateTimeOffset? HandoffExpiresAtUtc { get; init; }
    public DateTimeOffset? LeaseExpiresAtUtc { get; init; }
    public string? StateText { get; init; }
}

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
