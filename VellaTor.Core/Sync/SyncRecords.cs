namespace VellaTor.Core.Sync;

/// <summary>Whether the agent may turn a detected local rename into a relay rename, which removes the old shared path on every device.</summary>
public static class AutomaticSharedRemovalPolicy
{
    /// <summary>
    /// Renames are published as renames: a detected rename whose source the relay confirms moves
    /// the shared file instead of leaving the old path beside the new one.
    /// </summary>
    public static readonly bool AllowsRename = true;
}

/// <summary>Why an item the relay could not restore is parked.</summary>
public enum UnrestorableReason
{
    /// <summary>The staged blob expired and no connected device holds the content.</summary>
    DonorWait,
    /// <summary>A donor is known and asked to restage; waiting for its upload.</summary>
    AwaitingDonor,
    /// <summary>The content reached this device but failed its integrity check.</summary>
    TargetIntegrity,
}

/// <summary>The stored tokens of <see cref="UnrestorableReason"/>.</summary>
public static class UnrestorableItemPolicy
{
    public static string ToToken(UnrestorableReason reason) => reason switch
    {
        UnrestorableReason.AwaitingDonor => "awaiting-donor",
        UnrestorableReason.TargetIntegrity => "target-integrity",
        _ => "donor-wait",
    };

    /// <summary>Unknown or missing tokens (older rows) read as <see cref="UnrestorableReason.DonorWait"/>.</summary>
    public static UnrestorableReason ParseReason(string? token) => token switch
    {
        "awaiting-donor" => UnrestorableReason.AwaitingDonor,
        "target-integrity" => UnrestorableReason.TargetIntegrity,
        _ => UnrestorableReason.DonorWait,
    };
}

/// <summary>A durable record of an item version the relay proved unrestorable.</summary>
public sealed record UnrestorableMarker(
    string RelativePath,
    string ItemId,
    int Version,
    string? ContentHash,
    DateTimeOffset MarkedAtUtc,
    DateTimeOffset LastProbeUtc,
    UnrestorableReason Reason,
    string? Detail,
    long? LogicalSizeBytes,
    int FailureCount,
    DateTimeOffset? NextAttemptUtc,
    bool IsTerminal);

/// <summary>One entry of a batch download's manifest: <c>status</c> is "ok" or "missing" (size 0).</summary>
public sealed record BatchDownloadManifestEntry
{
    public string Id { get; init; } = "";
    public string RelativePath { get; init; } = "";
    public string Status { get; init; } = "";
    public long SizeBytes { get; init; }
    public long? LogicalSizeBytes { get; init; }
    public string? LogicalContentHash { get; set; }
    public long? WireSizeBytes { get; init; }
    public string? WireContentHash { get; init; }
}

/// <summary>What a relay-head lookup found for a conflicted upload.</summary>
public enum RelayHeadLookupState
{
    /// <summary>The relay head already holds this content: the upload is satisfied.</summary>
    Holds,
    /// <summary>The head is different content.</summary>
    NoMatch,
    /// <summary>The head matches but its payload must be staged again.</summary>
    RestageRequired,
    /// <summary>Nothing can be decided now (history, authority or the relay unavailable).</summary>
    Unverifiable,
}

/// <summary>Whether a matching relay head was confirmed as really holding the payload.</summary>
public enum RelayHeadConfirmationState
{
    Satisfied,
    RestageRequired,
    Unconfirmed,
}
