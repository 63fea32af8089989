using System.IO;

namespace VellaTor.Launcher.Cross;

/// <summary>Checks made before the launcher changes anything at a folder's local path.</summary>
internal static class FolderPathMutationGuard
{
    /// <summary>
    /// The folder exists and the OS refuses to list it: a real permission block, not a missing
    /// or merely slow path.
    /// </summary>
    internal static bool ConfirmedPermissionBlock(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            entries.MoveNext();
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
