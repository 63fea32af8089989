using Avalonia.Media;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>
/// One person row in the folder-access drawer: a member, or (with an InviteId) an invitation.
/// Role edits and removals are staged on the row until the drawer saves.
/// </summary>
public sealed class FolderAccessPersonViewModel
{
    public required string ContactUserId { get; init; }
    public string InviteId { get; init; } = string.Empty;
    public required string DisplayName { get; init; }
    public string Email { get; init; } = string.Empty;
    public bool IsKnownContact { get; init; }
    public bool IsSelfInvite { get; init; }
    public required string Initials { get; init; }
    public ContactStatus ContactStatus { get; init; }
    public bool IsHighlighted { get; init; }
    public bool CanEditRole { get; init; }
    public bool CanRevoke { get; init; }
    public bool RoleUpgradeRequested { get; init; }
    public bool TriedToAcceptWhenFull { get; init; }
    public IBrush? AvatarColor { get; init; }
    public MembershipState State { get; init; }

    /// <summary>The role picker offers Editor (0) and Reader (1); it starts at the current role.</summary>
    public FolderRole Role
    {
        get => _role;
        init
        {
            _role = value;
            StagedRoleIndex = RoleIndex(value);
        }
    }

    private readonly FolderRole _role;

    public int StagedRoleIndex { get; set; }

    public bool IsPendingRemoval { get; set; }

    public bool IsInvitation => !string.IsNullOrEmpty(InviteId);

    public bool IsPending => State == MembershipState.Pending;

    public bool HasStagedRoleChange => CanEditRole && StagedRoleIndex != RoleIndex(Role);

    /// <summary>The name shown for the row; an invitation without a name shows its address.</summary>
    public string DisplayLabel => string.IsNullOrWhiteSpace(DisplayName) ? Email : DisplayName;

    private static int RoleIndex(FolderRole role) => role == FolderRole.Reader ? 1 : 0;
}
