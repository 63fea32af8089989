namespace VellaTor.Launcher.Cross.Services;

internal enum ClipboardApplyProofState
{
    /// <summary>Stored before the native write; the write may or may not have happened.</summary>
    Started,
    /// <summary>The readback matched the event's content.</summary>
    Applied,
    /// <summary>The event is settled without a (confirmed) write; see the terminal reason.</summary>
    Terminal,
}

internal enum ClipboardApplyTerminalReason
{
    None,
    LocalNewerContent,
    Unverified,
}

internal enum ClipboardApplyRecoveryAction
{
    /// <summary>No proof: the event may be written.</summary>
    Apply,
    AcknowledgeOnly,
    SkipLocalNewer,
    SkipUnverified,
    /// <summary>An earlier write may have happened: read back, never write again.</summary>
    ReverifyOnly,
}

/// <summary>
/// The durable record that this device started (and how it ended) the native write of one clipboard
/// event's content, so a restart never writes the same event twice.
/// </summary>
internal sealed record ClipboardApplyProof(
    string Scope,
    long EventId,
    string ContentType,
    string ContentHash,
    DateTime StartedAtUtc)
{
    public ClipboardApplyProofState State { get; init; } = ClipboardApplyProofState.Started;
    public ClipboardApplyTerminalReason TerminalReason { get; init; }
    public int FailedReadbacks { get; init; }
    public DateTime UpdatedAtUtc { get; init; } = StartedAtUtc;
}

/// <summary>Decides what a run does with an event given its stored proof, and how a readback moves the proof on.</summary>
internal static class ClipboardApplyRecovery
{
    /// <summary>Readbacks that may fail before a started write is given up as unverified.</summary>
    internal const int MaxFailedReadbacks = 3;

    /// <summary>How long after its start an unconfirmed write is still worth reading back.</summary>
    internal static readonly TimeSpan ReverifyWindow = TimeSpan.FromMinutes(10);

    public static ClipboardApplyProof Start(string scope, long eventId, string contentType, string contentHash, DateTime nowUtc)
        => new(scope, eventId, contentType, contentHash, nowUtc);

    public static ClipboardApplyRecoveryAction Decide(
        ClipboardApplyProof? proof, string scope, long eventId, string contentType, string contentHash, DateTime nowUtc)
    {
        if (proof is null)
            return ClipboardApplyRecoveryAction.Apply;
        // A proof of other content than asked for cannot vouch for this write either way.
        if (proof.Scope != scope || proof.EventId != eventId
            || proof.ContentType != contentType || proof.ContentHash != contentHash)
            return ClipboardApplyRecoveryAction.SkipUnverified;
        return proof.State switch
        {
            ClipboardApplyProofState.Applied => ClipboardApplyRecoveryAction.AcknowledgeOnly,
            ClipboardApplyProofState.Terminal => proof.TerminalReason == ClipboardApplyTerminalReason.LocalNewerContent
                ? ClipboardApplyRecoveryAction.SkipLocalNewer
                : ClipboardApplyRecoveryAction.SkipUnverified,
            _ => nowUtc - proof.StartedAtUtc > ReverifyWindow
                ? ClipboardApplyRecoveryAction.SkipUnverified
                : ClipboardApplyRecoveryAction.ReverifyOnly,
        };
    }

    /// <summary>
    /// A matching readback proves the write. Otherwise a newer local copy ends the event for good, and
    /// a plain mismatch stays open for another readback until too many have failed.
    /// </summary>
    public static ClipboardApplyProof ObserveReadback(ClipboardApplyProof proof, bool readbackMatches, bool localNewer, DateTime nowUtc)
    {
        if (readbackMatches)
            return proof with { State = ClipboardApplyProofState.Applied, TerminalReason = ClipboardApplyTerminalReason.None, UpdatedAtUtc = nowUtc };
        if (localNewer)
            return proof with { State = ClipboardApplyProofState.Terminal, TerminalReason = ClipboardApplyTerminalReason.LocalNewerContent, UpdatedAtUtc = nowUtc };
        var failed = proof.FailedReadbacks + 1;
        return failed >= MaxFailedReadbacks
            ? proof with { State = ClipboardApplyProofState.Terminal, TerminalReason = ClipboardApplyTerminalReason.Unverified, FailedReadbacks = failed, UpdatedAtUtc = nowUtc }
            : proof with { FailedReadbacks = failed, UpdatedAtUtc = nowUtc };
    }
}
