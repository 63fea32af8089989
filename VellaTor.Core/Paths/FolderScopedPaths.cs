namespace VellaTor.Core.Paths;

/// <summary>
/// Removes a directory tree inside a synced folder without following links out of it: a link found
/// in the tree is removed as a link, never entered.
/// </summary>
public static class FolderScopedRecursivePathDeletion
{
    /// <summary>Deletes the tree at <paramref name="path"/> when it exists; a link at the top is removed itself.</summary>
    public static void DeleteExisting(string path)
    {
        var top = new DirectoryInfo(path);
        if (!top.Exists && top.LinkTarget is null) return;
        if (IsLink(top))
        {
            top.Delete();
            return;
        }
        foreach (var entry in top.EnumerateFileSystemInfos())
        {
            if (entry is DirectoryInfo directory && !IsLink(directory)) DeleteExisting(directory.FullName);
            else
            {
                if (entry is FileInfo file && file.IsReadOnly) file.IsReadOnly = false;
                entry.Delete();
            }
        }
        top.Delete();
    }

    internal static bool IsLink(FileSystemInfo entry) =>
        entry.LinkTarget is not null || (entry.Attributes & FileAttributes.ReparsePoint) != 0;
}

/// <summary>Local state files kept at a folder's root by earlier builds.</summary>
public static class FolderScopedLocalPathReader
{
    /// <summary>
    /// Resets a state file at the folder root: the file and its SQLite journal companions are
    /// removed. Only plain files directly in the root are touched; a link of that name is removed as a link.
    /// </summary>
    public static void ResetAtFolderRoot(string folderRoot, string fileName)
    {
        if (fileName.Length == 0 || fileName != Path.GetFileName(fileName)) throw new ArgumentException("A root file name is expected.", nameof(fileName));
        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
        {
            var file = new FileInfo(Path.Combine(folderRoot, fileName + suffix));
            if (!file.Exists && file.LinkTarget is null) continue;
            if (!FolderScopedRecursivePathDeletion.IsLink(file) && file.IsReadOnly) file.IsReadOnly = false;
            file.Delete();
        }
    }
}
