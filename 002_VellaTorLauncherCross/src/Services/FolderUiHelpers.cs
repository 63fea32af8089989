using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Quick checks of a folder the user picked.</summary>
public static class FolderUiHelpers
{
    /// <summary>The folder exists and its entries can be listed.</summary>
    public static bool IsFolderAccessible(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return false;
            using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            entries.MoveNext();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Nothing in the folder but, at most, its own service directory. An unreadable folder is not empty.</summary>
    public static bool IsEmptyFolder(string path)
    {
        try
        {
            return !Directory.EnumerateFileSystemEntries(path)
                .Any(entry => !SyncPathSafety.IsServiceDirectorySegment(Path.GetFileName(entry)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }
}
