using System.IO;

namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>What a scope row's toggle does to the contact's assignment on the folder.</summary>
public enum MemberAssignmentAction
{
    /// <summary>Nothing can be changed from this row.</summary>
    None,
    Share,
    Remove,
}

/// <summary>The one mapping from a member's standing on a folder to the action its row offers.</summary>
public static class MemberAssignmentStanding
{
    /// <summary>An admin is not removed from the scope rows; any other member (writer or reader) can be.</summary>
    public static MemberAssignmentAction ActionFor(bool isAdmin, bool isWriter) =>
        isAdmin ? MemberAssignmentAction.None : MemberAssignmentAction.Remove;
}

/// <summary>How a contact's avatar is shown: its image when one is on this device, else the initial.</summary>
public sealed record AccountAvatarDisplayState(string? ImagePath)
{
    public bool HasImage => ImagePath is not null;

    /// <summary>A local image file that exists gives its path; anything else (none, a URL, a missing file) shows the initial.</summary>
    public static AccountAvatarDisplayState Resolve(string? avatar) =>
        new(!string.IsNullOrWhiteSpace(avatar) && Path.IsPathFullyQualified(avatar) && File.Exists(avatar) ? avatar : null);
}
