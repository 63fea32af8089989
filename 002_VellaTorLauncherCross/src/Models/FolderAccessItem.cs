namespace VellaTor.Launcher.Cross.Models;

/// <summary>
/// One folder in the contacts/access view: who owns it, this account's role and state in it,
/// and the people it is shared with.
/// </summary>
public sealed record FolderAccessItem
{
    public FolderAccessItem(
        string folderId,
        string displayName,
        string localPath,
        string? ownerUserId,
        string? ownerDisplayName,
        bool isOwner,
        int enabledOwnDeviceCount,
        IReadOnlyList<FolderPersonAccess> people,
        FolderRole? myRole = null,
        MembershipState? myState = null,
        bool roleUpgradeRequested = false,
        string? mySeatRefusedAtUtc = null)
    {
        FolderId = folderId;
        DisplayName = displayName;
        LocalPath = localPath;
        OwnerUserId = ownerUserId;
        OwnerDisplayName = ownerDisplayName;
        IsOwner = isOwner;
        EnabledOwnDeviceCount = enabledOwnDeviceCount;
        People = people;
        // The owner holds the folder by definition; anyone else is unknown until told.
        MyRole = myRole ?? (isOwner ? FolderRole.Owner : FolderRole.Unknown);
        MyState = myState ?? (isOwner ? MembershipState.Active : MembershipState.None);
        RoleUpgradeRequested = roleUpgradeRequested;
        MySeatRefusedAtUtc = mySeatRefusedAtUtc;
    }

    public string FolderId { get; init; }
    public string DisplayName { get; init; }
    public string LocalPath { get; init; }
    public string? OwnerUserId { get; init; }
    public string? OwnerDisplayName { get; init; }
    public bool IsOwner { get; init; }
    public int EnabledOwnDeviceCount { get; init; }
    public IReadOnlyList<FolderPersonAccess> People { get; init; }

    /// <summary>The people the folder is shared with (same list as <see cref="People"/>).</summary>
    public IReadOnlyList<FolderPersonAccess> GrantedPeople => People;
    public FolderRole MyRole { get; init; }
    public MembershipState MyState { get; init; }
    public bool RoleUpgradeRequested { get; init; }

    /// <summary>UTC time this account's accept was refused because the workspace was full.</summary>
    public string? MySeatRefusedAtUtc { get; init; }

    /// <summary>This account was invited and has not accepted yet.</summary>
    public bool IsMyMembershipPending => !IsOwner && MyState == MembershipState.Pending;

    /// <summary>Only the owner, or an active admin, may share the folder further.</summary>
    public bool CanGrantAccess => IsOwner
        || MyState == MembershipState.Active && MyRole is FolderRole.Admin;
}
