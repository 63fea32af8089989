namespace VellaTor.Launcher.Cross.Models;

/// <summary>
/// One person as seen at one folder: the folder, the person's role and membership state there,
/// and the person's contact state.
/// </summary>
public sealed record FolderPersonAccess(string FolderId, string FolderDisplayName, string ContactUserId,
    FolderRole Role, MembershipState State, bool IsFolderOwner = false,
    string? DisplayName = null,
    string? SourceInvitationId = null,
    ContactStatus ContactStatus = ContactStatus.Unknown,
    bool RoleUpgradeRequested = false,
    // UTC time an accept was refused because the workspace was full, or null when none was refused.
    string? SeatRefusedAtUtc = null)
{
    /// <summary>The person is still pending and an accept was refused because the workspace
    /// was full.</summary>
    public bool TriedToAcceptWhenFull => State == MembershipState.Pending && SeatRefusedAtUtc is not null;

    /// <summary>In the workspace as themselves (Active) or as me (OwnerMirror).</summary>
    public bool IsGranted =>
        State is MembershipState.Active or MembershipState.OwnerMirror;

    /// <summary>The role can be edited only for an Active member with an editable role.</summary>
    public bool CanEditRole =>
        State == MembershipState.Active && Role is FolderRole.Illuminator or FolderRole.Manager;

    /// <summary>A pending row is withdrawn as an invitation rather than revoked as a
    /// membership.</summary>
    public bool RevokeIsInvitation => State == MembershipState.Pending;
}
