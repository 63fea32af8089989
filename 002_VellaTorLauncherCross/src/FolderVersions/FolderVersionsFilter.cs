namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>Which files the folder history lists (the radio row above the list).</summary>
public enum FolderVersionsFilter
{
    All,
    /// <summary>Files with at least one earlier version.</summary>
    WithHistory,
    /// <summary>Files a contact changed.</summary>
    ChangedByContacts,
    /// <summary>Files deleted from the folder whose versions are kept.</summary>
    Deleted,
}
