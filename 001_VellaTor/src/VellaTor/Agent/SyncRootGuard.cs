namespace VellaTor.Agent;

/// <summary>
/// Keeps the agent from re-creating a synced folder the user removed. State databases live under
/// the folder's service directory (.pelverel, or the legacy .vellator), so creating their parent
/// directory with a plain CreateDirectory would silently bring a deleted folder back.
/// </summary>
internal static class SyncRootGuard
{
    private static readonly string[] ServiceDirectoryNames = [".pelverel", ".vellator"];

    /// <summary>
    /// The synced folder a state database belongs to: the parent of the nearest service directory
    /// above it, or the folder itself for a root-level state file (".pelverel-state.db"). Null
    /// when the path is in no synced folder.
    /// </summary>
    public static string? SyncRootForDb(string dbPath)
    {
        var full = Path.GetFullPath(dbPath);
        for (var directory = Path.GetDirectoryName(full); directory is not null; directory = Path.GetDirectoryName(directory))
        {
            if (ServiceDirectoryNames.Contains(Path.GetFileName(directory), StringComparer.Ordinal))
                return Path.GetDirectoryName(directory);
        }
        var leaf = Path.GetFileName(full);
        return ServiceDirectoryNames.Any(name => leaf.StartsWith(name + "-", StringComparison.Ordinal))
            ? Path.GetDirectoryName(full)
            : null;
    }

    public static bool RootIsGone(string syncRoot) => !Directory.Exists(syncRoot);

    /// <summary>True when the database's synced folder no longer exists.</summary>
    public static bool RootLostWithStateDb(string dbPath)
        => SyncRootForDb(dbPath) is { } root && RootIsGone(root);

    /// <summary>Creates the database's directory, refusing when its synced folder is gone.</summary>
    public static void CreateDirectoryForDb(string dbPath)
    {
        var full = Path.GetFullPath(dbPath);
        if (SyncRootForDb(full) is { } root && RootIsGone(root))
            throw new SyncRootRemovedException(root);
        if (Path.GetDirectoryName(full) is { } directory)
            Directory.CreateDirectory(directory);
    }

    /// <summary>Creates a directory inside the synced folder, refusing when the folder is gone or
    /// the directory lies outside it.</summary>
    public static void CreateDirectoryUnder(string syncRoot, string directory)
    {
        var root = Path.GetFullPath(syncRoot);
        var target = Path.GetFullPath(directory);
        var relative = Path.GetRelativePath(root, target);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new ArgumentException($"The directory is outside the synced folder: {directory}", nameof(directory));
        if (RootIsGone(root))
            throw new SyncRootRemovedException(root);
        Directory.CreateDirectory(target);
    }
}
