using System.IO;

namespace VellaTor.Launcher.Cross;

/// <summary>Checks made before the launcher changes anything at a folder's local path.</summary>
internal static class FolderPathMutationGuard
{
    /// <summary>
    /// The folder's permission check is passed and confirmed: it exists and the OS lets it be
    /// listed. A refused (permission-blocked), missing or failing path is not confirmed; the
    /// discovered-folder start prepares agent sessions only for confirmed paths.
    /// </summary>
    internal static bool ConfirmedPermissionBlock(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return false;
        try
        {
            using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            entries.MoveNext();
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
