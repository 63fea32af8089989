/*
 * Deletes the contents of a folder's service directory, resolved through SyncPathSafety, and
 * reports failure through an error message instead of throwing. Entries named trash (in any case)
 * are always kept, and folder-id is kept too when keepFolderBinding is set. If any top-level entry
 * chosen for deletion is a link or reparse point, nothing is deleted and the call returns false.
 */
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Local folder-binding and control-state cleanup shared by desktop account flows.</summary>
internal static class AccountLocalFolderState
{
    internal static bool TryWipeControlDirectory(string folderPath, out string? error,
        bool keepFolderBinding = false)
    {
        error = null;
        // A blank path or a missing directory counts as already wiped.
        if (string.IsNullOrWhiteSpace(folderPath)) return true;
        try
        {
            var path = SyncPathSafety.ResolveServiceDirectoryPath(folderPath.Trim());
            if (!Directory.Exists(path)) return true;
            // A linked entry can point into a second filesystem tree.
            // Do not follow it while wiping local control state.
            var entries = Directory.EnumerateFileSystemEntries(path)
                .Where(entry => !string.Equals(Path.GetFileName(entry), "trash",
                    StringComparison.OrdinalIgnoreCase))
                .Where(entry => !keepFolderBinding
                    || !string.Equals(Path.GetFileName(entry), "folder-id", StringComparison.Ordinal))
                .ToArray();
            if (entries.Any(IsLinkOrReparsePoint))
                throw new IOException("Refusing to wipe linked control state.");
            foreach (var entry in entries)
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, recursive: true);
                else File.Delete(entry);
            }

            // The directory itself is removed only when nothing remains, so a kept trash or
            // folder-id entry leaves it in place.
            if (!Directory.EnumerateFileSystemEntries(path).Any())
                Directory.Delete(path, recursive: false);
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Counts a symbolic link, or any reparse point such as a junction, as linked.
    /// </summary>
    private static bool IsLinkOrReparsePoint(string path)
    {
        FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        return info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint);
    }
}
