namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Snapshot of the counts and freshness stamps gathered for the current
/// account: confirmation state, local and account folders, contacts, other
/// active devices, share links and sent transfers.
/// </summary>
public sealed record GuestEmptinessEvidence(
    bool EmailConfirmed,
    string CurrentAccountEmail,
    int LocalFolderCount,
    bool ContactsFresh,
    System.DateTimeOffset? ContactsFreshAtUtc,
    int ContactCount,
    int AccountFolderCount,
    bool RosterLoaded,
    System.DateTimeOffset? RosterAtUtc,
    int OtherActiveDeviceCount,
    System.DateTimeOffset? ShareLinksAtUtc,
    int ShareLinkCount,
    System.DateTimeOffset? SentTransfersAtUtc,
    int SentTransferCount);
