namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A folder invitation accepted before its local folder exists: the destination chosen for it (empty
/// while none is chosen) and whether an existing directory there may be used as is.
/// </summary>
public sealed record PendingFolderStagingRecord(
    string FolderId,
    string LocalPath,
    string DisplayName,
    bool AllowExistingDirectory);
