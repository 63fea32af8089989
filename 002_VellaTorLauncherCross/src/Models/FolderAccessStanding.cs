namespace VellaTor.Launcher.Cross.Models;

/// <summary>A contact's standing on one folder, as the scope rows read it.</summary>
public enum FolderAccessStanding
{
    // No relationship to the folder: the row stays hidden.
    None,
    NotShared,
    Member,
    Rejected
}
