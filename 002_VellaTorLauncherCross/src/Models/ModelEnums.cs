namespace VellaTor.Launcher.Cross.Models;

/// <summary>A person's role in a folder.</summary>
public enum FolderRole
{
    Unknown,
    Admin,
    Applicant,
    Editor,
    Member,
    Owner,
    Read,
    Reader,
    Readonly,
    // Other names the callers give the two shareable roles: the writer (ContactListItem.IsWriter)
    // and the reader, the roles an owner may change (FolderPersonAccess.CanEditRole).
    Illuminator = Editor,
    Manager = Reader,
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
