namespace VellaTor.Launcher.Cross.Services;

/// <summary>Where the delivery acknowledgement of a received file stands.</summary>
public enum ReceivedTransferAckState
{
    /// <summary>The file is saved and the relay must still be acked.</summary>
    AckOwed,
    /// <summary>The ack was sent and its result is not known yet.</summary>
    AckPending,
    /// <summary>The relay confirmed the ack.</summary>
    AckComplete,
}

/// <summary>
/// Durable receipt of one received file: what arrived, where it was saved and which relay,
/// account, device and account generation it was received under.
/// </summary>
public sealed record ReceivedTransferRecord(
    string Id,
    string OriginalFileName,
    string? SenderName,
    long SizeBytes,
    string ReceivedAtUtc,
    string LocalPath,
    string? OwnerAccountId,
    string? OwnerRelay,
    ReceivedTransferAckState AckState,
    string? NoteText,
    string? OwnerDeviceId,
    long? OwnerAccountGeneration,
    string? ContentHash)
{
    public string FileName => OriginalFileName;

    public ReceivedTransferAckState Ack => AckState;

    public string? RelayBaseUrl => OwnerRelay;

    public long? OwnerGeneration
    {
        get => OwnerAccountGeneration;
        init => OwnerAccountGeneration = value;
    }

    public string FilePath => LocalPath;

    public string? SenderDisplayName => SenderName;

    /// <summary>The sender's account and device, when the relay named them.</summary>
    public string? SenderAccountId { get; init; }

    public string? SenderDeviceId { get; init; }

    /// <summary>The share link the file arrived through, if any.</summary>
    public string? ShareLinkId { get; init; }

    /// <summary>The batch and slot the file belongs to, when it came in a batch.</summary>
    public string? BatchId { get; init; }

    public int? BatchIndex { get; init; }

    /// <summary>The saved file no longer matches what was received (edited, moved or replaced).</summary>
    public bool LocalCopyChanged { get; init; }

    /// <summary>The preview digest and sequence the sender's line was verified against at commit.</summary>
    public string? Digest { get; init; }

    public string? Sion { get; init; }

    /// <summary>True once the saved file was checked against the relay's metadata; false when it was found not to match.</summary>
    public bool? Materialized { get; init; }

    public bool HasMaterializedProof => Materialized == true && !string.IsNullOrWhiteSpace(ContentHash);

    /// <summary>When the relay's advisory moderation looked at the file, if it did.</summary>
    public DateTimeOffset? AdvisoryModeratedAtUtc { get; init; }

    /// <summary>The idempotency key after the relay's transform, and the version it delivered.</summary>
    public string? TransformedIdempotencyKey { get; init; }

    public long? DeliveredVersion { get; init; }

    /// <summary>The bytes were verified and committed under their final name.</summary>
    public bool TrustedCommitted { get; init; }

    /// <summary>The sender has not confirmed the delivery yet.</summary>
    public bool AwaitingPeerConfirmation { get; init; }

    /// <summary>How many times this receipt was finalized; the first finalization is 1.</summary>
    public long FinalizationEpoch { get; init; }

    // The manual-save form: names as that caller writes them (internal, so JSON reads through the primary constructor).
    internal ReceivedTransferRecord(
        string TransferId, string FileName, string? SenderDeviceName, long SizeBytes, string ReceivedAt,
        string LocalPath, string? OwnerAccountId, string? OwnerRelay, ReceivedTransferAckState AckState,
        string? NoteText, string? DeviceId, long? AccountGeneration, string? ContentHash,
        string? TransformedIdempotencyKey, long? DeliveredVersion, bool TrustedCommitted,
        bool AwaitingPeerConfirmation, long FinalizationEpoch)
        : this(TransferId, FileName, SenderDeviceName, SizeBytes, ReceivedAt, LocalPath, OwnerAccountId, OwnerRelay,
            AckState, NoteText, DeviceId, AccountGeneration, ContentHash)
    {
        this.TransformedIdempotencyKey = TransformedIdempotencyKey;
        this.DeliveredVersion = DeliveredVersion;
        this.TrustedCommitted = TrustedCommitted;
        this.AwaitingPeerConfirmation = AwaitingPeerConfirmation;
        this.FinalizationEpoch = FinalizationEpoch;
    }

    // The received-offer form, which also carries the moderation time and whether the local copy changed.
    internal ReceivedTransferRecord(
        string Id, string OriginalFileName, string? SenderName, long SizeBytes, string ReceivedAtUtc,
        string LocalPath, string? OwnerAccountId, string? OwnerRelay, ReceivedTransferAckState AckState,
        string? NoteText, string? OwnerDeviceId, long? OwnerAccountGeneration, string? ContentHash,
        DateTimeOffset? AdvisoryModeratedAtUtc, string? TransformedIdempotencyKey, bool TrustedCommitted,
        bool AwaitingPeerConfirmation, bool LocalCopyChanged, long FinalizationEpoch)
        : this(Id, OriginalFileName, SenderName, SizeBytes, ReceivedAtUtc, LocalPath, OwnerAccountId, OwnerRelay,
            AckState, NoteText, OwnerDeviceId, OwnerAccountGeneration, ContentHash)
    {
        this.AdvisoryModeratedAtUtc = AdvisoryModeratedAtUtc;
        this.TransformedIdempotencyKey = TransformedIdempotencyKey;
        this.TrustedCommitted = TrustedCommitted;
        this.AwaitingPeerConfirmation = AwaitingPeerConfirmation;
        this.LocalCopyChanged = LocalCopyChanged;
        this.FinalizationEpoch = FinalizationEpoch;
    }
}

/// <summary>First received-batch journal format: the batch's folders and one receipt per item.</summary>
public sealed record ReceivedBatchRecordV1
{
    public string ReceivedRoot { get; init; } = string.Empty;
    public string FinalFolder { get; init; } = string.Empty;
    public string WorkFolder { get; init; } = string.Empty;
    public ReceivedTransferRecord?[]? Items { get; init; }
}

/// <summary>
/// Second received-batch journal format: the batch's folders (and the staging folder a first-format
/// journal used, when migrated) and one local slot per batch item.
/// </summary>
public sealed record ReceivedBatchRecordV2
{
    public string ReceivedRoot { get; init; } = string.Empty;
    public string FinalFolder { get; init; } = string.Empty;
    public string WorkFolder { get; init; } = string.Empty;
    public string? LegacyStagingFolder { get; init; }
    public ReceivedBatchLocalSlot?[]? LocalSlots { get; init; }
}

/// <summary>One item of a second-format batch; the receipt exists once the item is saved.</summary>
public sealed record ReceivedBatchLocalSlot
{
    public ReceivedTransferRecord? MaterializedReceipt { get; init; }
}

/// <summary>Journal of a batch received from a contact: its folders and one slot per item.</summary>
public sealed partial record ReceivedContactBatchRecord
{
    public string ReceivedRoot { get; init; } = string.Empty;
    public string FinalFolder { get; init; } = string.Empty;
    public string WorkFolder { get; init; } = string.Empty;
    public ReceivedContactBatchSlot?[]? Slots { get; init; }

    /// <summary>How the receive ended ("complete", "partial", ...).</summary>
    public string Outcome { get; init; } = string.Empty;

    public string? SenderLabel { get; init; }

    /// <summary>Items saved and checked on this device.</summary>
    public int LocalVerifiedCount { get; init; }

    /// <summary>The final folder was published, with its proof file named after <see cref="PublishToken"/>.</summary>
    public bool Published { get; init; }

    public string PublishToken { get; init; } = string.Empty;

    public string? OwnerAccountId { get; init; }

    public string? RelayBaseUrl { get; init; }

    public string? OwnerDeviceId { get; init; }
}

/// <summary>One item of a contact batch; the receipt exists once the item is saved.</summary>
public sealed record ReceivedContactBatchSlot
{
    public ReceivedTransferRecord? Receipt { get; init; }

    /// <summary>The item as the sender described it, once verified.</summary>
    public ContactBatchLogicalItem? Logical { get; init; }

    /// <summary>The relay's state for the item.</summary>
    public string? Status { get; init; }

    public bool Failed { get; init; }

    public string? Error { get; init; }
}
