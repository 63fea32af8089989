namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

internal enum ContactClipboardApplyStatus
{
    Applied,
    RequiresActivation,
    RequiresDecision,
}

/// <summary>Where the incoming queue stands after a pull: nothing waiting, or offers waiting for the user.</summary>
internal sealed record ContactClipboardPullOutcome(ContactClipboardApplyStatus Status, IReadOnlyList<ContactClipboardOfferDto> Waiting)
{
    /// <summary>The acknowledgement state (claimed, declined) this pull itself sent, when it sent one.</summary>
    public string? Acknowledgement { get; init; }
}

/// <summary>
/// One pull of incoming offers: the call's status, the queue outcome when it succeeded, and the
/// offers this device copied that the relay now shows claimed (reported once each), the offers that
/// waited for a decision before and no longer do, and whether any offer row changed.
/// </summary>
internal sealed record ContactClipboardPullResult(
    ContactClipboardOperationStatus Status,
    ContactClipboardPullOutcome? Outcome,
    IReadOnlyList<string> ApprovedOfferIds,
    string ErrorCode,
    IReadOnlyList<string>? DecidedOfferIds = null,
    bool Mutated = false)
{
    public IReadOnlyList<string> DecidedOfferIds { get; init; } = DecidedOfferIds ?? [];
}
