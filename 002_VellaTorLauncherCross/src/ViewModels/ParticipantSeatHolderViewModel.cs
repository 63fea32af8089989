using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>A person holding a participant seat in one of my folders whom no contact card names.</summary>
public sealed class ParticipantSeatHolderViewModel
{
    public required string FolderId { get; init; }
    public required string UserId { get; init; }
    public required string DisplayName { get; init; }
    public required string FolderDisplayName { get; init; }
    public FolderRole Role { get; init; }
    public MembershipState State { get; init; }
}
