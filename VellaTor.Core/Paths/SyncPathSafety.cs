namespace VellaTor.Core.Paths;

/// <summary>
/// Rules for paths inside a synced folder: its hidden service directory (".pelverel", formerly
/// ".vellator") never syncs, and no relative path may name the root itself or leave it.
/// </summary>
public static class SyncPathSafety
{
    public const string ServiceDirectoryName = ".pelverel";
    public const string LegacyServiceDirectoryName = ".vellator";

    public static bool IsServiceDirectorySegment(string? segment) =>
        string.Equals(segment, ServiceDirectoryName, StringComparison.OrdinalIgnoreCase)
        || string.Equals(segment, LegacyServiceDirectoryName, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when a folder-relative path is the service directory or lies inside it.</summary>
    public static bool IsServiceRelativePath(string? relativePath)
    {
        if (string.IsNullOrEmpty(relativePath)) return false;
        var first = relativePath.Replace('\\', '/').TrimStart('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(s => s != ".");
        return IsServiceDirectorySegment(first);
    }

    /// <summary>True when <paramref name="relativePath"/> resolves to the root itself or outside it.</summary>
    public static bool IsRootOrEscapes(string rootPath, string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath)) return true;
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
        string full;
        try { full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(root, relativePath))); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return true; }
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        if (string.Equals(full, root, comparison)) return true;
        return !full.StartsWith(root + Path.DirectorySeparatorChar, comparison);
    }

    /// <summary>The folder's service directory: the current name when present, else a legacy one that exists, else the current name.</summary>
    public static string ResolveServiceDirectoryPath(string folderPath)
    {
        var current = Path.Combine(folderPath, ServiceDirectoryName);
        if (Directory.Exists(current)) return current;
        var legacy = Path.Combine(folderPath, LegacyServiceDirectoryName);
        return Directory.Exists(legacy) ? legacy : current;
    }

    /// <summary>
    /// Renames a legacy service directory to the current name when only the legacy one exists and is
    /// a real directory; returns the service directory in effect afterwards. A failed rename (a legacy
    /// agent still holds files in it) leaves the legacy directory in use.
    /// </summary>
    public static string MigrateServiceDirectoryIfNeeded(string folderPath)
    {
        var current = Path.Combine(folderPath, ServiceDirectoryName);
        var legacy = new DirectoryInfo(Path.Combine(folderPath, LegacyServiceDirectoryName));
        if (!Directory.Exists(current) && legacy.Exists && legacy.LinkTarget is null
            && (legacy.Attributes & FileAttributes.ReparsePoint) == 0)
        {
            try { legacy.MoveTo(current); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return ResolveServiceDirectoryPath(folderPath);
    }
}
