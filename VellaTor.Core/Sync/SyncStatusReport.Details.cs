namespace VellaTor.Core.Sync;

/// <summary>What the agent knows about why it waits for a donor device.</summary>
public enum DonorWaitEvidence
{
    None,
    /// <summary>No other device is configured for the folder.</summary>
    NoPeersConfigured,
    /// <summary>Devices that hold the content are known but not reachable.</summary>
    DonorUnreachable,
    /// <summary>The relay's view of which device holds the content is stale.</summary>
    CommittedProviderProjectionStale,
}

/// <summary>A burst of incoming changes worth a banner ("bulk-overwrite", or "truncated" when the list was cut).</summary>
public sealed record IncomingChangeNotice(string Id, string Kind, int Count, DateTimeOffset ObservedUtc, IReadOnlyList<string> Paths);

/// <summary>Two relay paths that collide on this device (same name up to case or composition).</summary>
public sealed record PathCollisionPair(string FirstPath, string SecondPath);

/// <summary>The per-file detail a status report can carry for the launcher's diagnosis.</summary>
public sealed partial record SyncStatusReport
{
    /// <summary>How many affected paths a bounded list shows.</summary>
    public const int MaxAffectedPaths = 20;

    public string? CurrentFile { get; init; }
    public int Conflicts { get; init; }
    public int ConflictDecisionsRequired { get; init; }
    public int OwnerPendingDecisions { get; init; }
    public int BlockedFiles { get; init; }
    public int FilesInUse { get; init; }
    public int ExcludedItems { get; init; }
    public string? ExcludedSummary { get; init; }
    public int PathCollisions { get; init; }
    public IReadOnlyList<PathCollisionPair>? ManifestPathCollisionPairs { get; init; }
    public int CaseVariantHoldCount { get; init; }
    public IReadOnlyList<string>? CaseVariantHeldPaths { get; init; }
    public IReadOnlyList<string>? IncompatibleInboundPaths { get; init; }
    public int IntegrityFailures { get; init; }
    public IReadOnlyList<string>? IntegrityFailureCauses { get; init; }
    public IReadOnlyList<string>? IntegrityFailurePaths { get; init; }
    public bool IntegrityFailurePathsTruncated { get; init; }
    public int UnreadableLocalFiles { get; init; }
    public IReadOnlyList<string>? UnreadableLocalPaths { get; init; }
    public bool UnreadableLocalPathsTruncated { get; init; }
    public int OverRelayLimitFiles { get; init; }
    public long RelayUploadLimitBytes { get; init; }
    public IReadOnlyList<string>? OverRelayLimitPaths { get; init; }
    public bool OverRelayLimitPathsTruncated { get; init; }
    public IReadOnlyList<string>? OverRelayLimitUnattributedPaths { get; init; }
    public int TwoSidedEditConflicts { get; init; }
    public IReadOnlyList<string>? TwoSidedEditPaths { get; init; }
    public int RemoteDeleteDivergences { get; init; }
    public IReadOnlyList<string>? RemoteDeletePaths { get; init; }
    public int LocalChangesNotSharedCount { get; init; }
    public IReadOnlyList<string>? LocalChangesNotShared { get; init; }
    public int WaitingForDonorFiles { get; init; }
    public IReadOnlyList<string>? WaitingForDonorPaths { get; init; }
    public int DonorWaitHours { get; init; }
    public DonorWaitEvidence? DonorEvidence { get; init; }
    public IReadOnlyList<string>? DonorDeviceNames { get; init; }
    public bool KnownDonorNeedsAccess { get; init; }
    public IReadOnlyList<string>? MissingPeerDeviceIds { get; init; }
    public IReadOnlyList<PeerProgressGap>? PeerProgressGaps { get; init; }
    public bool FleetCoverageIncomplete { get; init; }
    public IReadOnlyList<IncomingChangeNotice>? IncomingChangeNotices { get; init; }
    public string? Digest { get; init; }
    public int DigestFiles { get; init; }
    public long DigestBytes { get; init; }
    public DateTimeOffset? LastVerifiedUtc { get; init; }

    /// <summary>
    /// The affected paths fit to show: folder-relative, without control characters, rooted or
    /// ".." paths, each once; a bounded list keeps the first <see cref="MaxAffectedPaths"/>.
    /// </summary>
    public static IReadOnlyList<string> SanitizeAffectedPaths(IReadOnlyList<string>? paths, bool bounded)
    {
        if (paths is null) return [];
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<string>();
        foreach (string? path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl) || Path.IsPathRooted(path)) continue;
            string normalized = path.Replace('\\', '/').Trim('/');
            if (normalized.Split('/').Any(segment => segment is "" or "." or "..") || !seen.Add(normalized)) continue;
            result.Add(normalized);
            if (bounded && result.Count == MaxAffectedPaths) break;
        }
        return result;
    }
}
