namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Snapshot of the counts and freshness stamps gathered for the current
/// account: confirmation state, local and account folders, contacts, other
/// active devices, share links and sent transfers.
/// </summary>
public sealed record GuestEmptinessEvidence(
    bool AccountEmailProvenFresh,
    string? AccountEmail,
    int FoldersRegistered,
    bool ContactsHealthFresh,
    System.DateTimeOffset? ContactsFreshAt,
    int FrozenContacts,
    int FrozenServerFolders,
    bool RosterFreshForAccount,
    System.DateTimeOffset? RosterFreshAtUtc,
    int RosterNonCurrentUsableDevices,
    System.DateTimeOffset? ShareLinkSuccessAnchorUtc,
    int TransfersRetained,
    System.DateTimeOffset? ManualSuccessAnchorUtc,
    int ManualRetained);
