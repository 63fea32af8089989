namespace VellaTor.Launcher.Cross.Services;

/// <summary>An offered contact batch whose manifest and item descriptions were verified.</summary>
public sealed record VerifiedContactBatch(ManualContactBatchManifest Manifest, IReadOnlyList<VerifiedContactBatchItem> Items);

/// <summary>
/// A contact batch offered to this account, as the polling service publishes it: the relay's
/// summary, the verified manifest when it checked out, and why not (<see cref="Error"/>) otherwise.
/// </summary>
public sealed record ContactBatchIncoming(
    ManualContactBatchOfferSummary Summary,
    VerifiedContactBatch? Verified,
    string? Error,
    bool RetryPending,
    string? SenderParticipant,
    string? SenderLabel);

public sealed partial record ReceivedContactBatchRecord
{
    /// <summary>The verified manifest the batch was received under.</summary>
    public ManualContactBatchManifest Manifest { get; init; } = null!;
}
