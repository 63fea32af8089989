namespace VellaTor.Agent;

/// <summary>
/// A local rename the agent intends to announce: the source path with the version and hash the
/// relay should still hold for it, and the destination path.
/// </summary>
internal sealed record RenameIntent(string OldPath, string NewPath, string SourceHash, int SourceVersion);

/// <summary>
/// The relay's answer to a rename hint. A conditional reply proves nothing (the relay was not
/// asked, or could not prove the rename), so the caller falls back to an ordinary upload and
/// delete. A proof names the rename it covers.
/// </summary>
internal sealed record RenameHintReply(RenameHintOutcome Outcome, string? OldPath, string? NewPath)
{
    public bool IsConditional => OldPath is null;

    public static RenameHintReply Conditional() => new(RenameHintOutcome.Ambiguous, null, null);

    /// <summary>
    /// Maps the relay receipt: a relay without the rename capability is Unsupported; "accepted" or
    /// "renamed" is Accepted, "retry" Retry, "refused" Refused; anything else stays Ambiguous.
    /// </summary>
    public static RenameHintReply FromConditionalProof(string oldPath, string newPath, bool capabilityAccepted, string? status)
    {
        var outcome = !capabilityAccepted
            ? RenameHintOutcome.Unsupported
            : status?.Trim().ToLowerInvariant() switch
            {
                "accepted" or "renamed" => RenameHintOutcome.Accepted,
                "retry" => RenameHintOutcome.Retry,
                "refused" => RenameHintOutcome.Refused,
                _ => RenameHintOutcome.Ambiguous,
            };
        return outcome is RenameHintOutcome.Accepted or RenameHintOutcome.Refused or RenameHintOutcome.Retry
            ? new RenameHintReply(outcome, oldPath, newPath)
            : new RenameHintReply(outcome, null, null);
    }
}
