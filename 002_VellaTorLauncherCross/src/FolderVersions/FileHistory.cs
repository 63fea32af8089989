namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>
/// One file's version trail in the versions window: where the file lives now (folder-relative,
/// normalized), whether its latest step was a delete, and whether this device has it on disk.
/// </summary>
public sealed record FileHistory(string CurrentPath, bool IsDeleted, bool ExistsOnDisk)
{
    public string Name => Path.GetFileName(CurrentPath);
}

/// <summary>Path rules the version trails are keyed by.</summary>
public static class FileVersionHistoryBuilder
{
    /// <summary>Folder-relative path with forward slashes, no leading "./" or "/", no trailing slash.</summary>
    public static string Normalize(string? relativePath)
    {
        var path = (relativePath ?? string.Empty).Trim().Replace('\\', '/');
        while (path.StartsWith("./", StringComparison.Ordinal)) path = path[2..];
        return path.Trim('/');
    }
}
