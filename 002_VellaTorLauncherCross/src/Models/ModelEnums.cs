namespace VellaTor.Launcher.Cross.Models;

/// <summary>A person's role in a folder.</summary>
public enum FolderRole
{
    Unknown,
    Admin,
    Applicant,
    Editor,
    Illuminator,
    Manager,
    Member,
    Owner,
    Read,
    Reader,
    Readonly,
}

/// <summary>Where a folder membership stands.</summary>
public enum MembershipState
{
    None,
    Unknown,
    Active,
    KeepersOff,
    Member,
    OwnerMirror,
    Pending,
}

/// <summary>Where a contact relationship stands.</summary>
public enum ContactStatus
{
    Unknown,
    Active,
    Blocked,
    Member,
    Removed,
}
