namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A validated legacy source ready to stage: the generation built from it, the digest the
/// activation approves, and how many items were adopted (device identity included) or quarantined.
/// </summary>
internal sealed record MacCustodyOwnedInventory(
    MacOwnKeyGenerationState State,
    string ApprovalSha256,
    int OwnedCount,
    int QuarantinedCount);
