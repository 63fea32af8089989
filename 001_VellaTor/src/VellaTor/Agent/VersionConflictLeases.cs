namespace VellaTor.Agent;

/// <summary>
/// A queued upload that lost a version conflict and waits for the winning remote version to be
/// applied locally. The lease pins the exact queue row (its custody); scope and root are either
/// both bound or both absent.
/// </summary>
internal sealed record VersionConflictPendingApplyLease(
    string LeaseId,
    DurableUploadQueueEntry Entry,
    string? ScopeKey,
    string? RootIdentity);

/// <summary>
/// Which remote version won against the complete set of losing leases held for one path, as
/// recorded under one account/relay/folder/device scope and folder root.
/// </summary>
internal sealed record VersionConflictWinnerObservation(
    string RelativePath,
    string ScopeKey,
    string RootIdentity,
    IReadOnlyList<VersionConflictPendingApplyLease> LosingLeases,
    string WinnerId,
    int WinnerVersion,
    string WinnerHash,
    long WinnerSize,
    string WinnerFileIdentity);
