using VellaTor.Core.Paths;

namespace VellaTor.Core.Conflicts;

/// <summary>A conflict copy found in a synced folder, next to the file it preserves an edit of.</summary>
/// <param name="RelativePath">The original file's path under the folder root, '/'-separated.</param>
/// <param name="ConflictSizeBytes">Size of the copy, or -1 when it could not be read.</param>
public sealed record ConflictCopy(string RelativePath, string ConflictCopyPath, DateTimeOffset? SavedAtUtc, long ConflictSizeBytes);

/// <summary>Finds the conflict copies of a synced folder for review, without following links out of it.</summary>
public static class ConflictReview
{
    public static bool IsConflictFileName(string fileName) => ConflictPathBuilder.TryParse(fileName, out _, out _);

    /// <summary>
    /// True when <paramref name="path"/> is the existing directory <paramref name="root"/> or lies under
    /// it, and neither the root nor any component between them is a link or reparse point.
    /// </summary>
    public static bool IsSafeLocalPath(string root, string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(root))
                return false;
            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            var fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
            var rootInfo = new DirectoryInfo(fullRoot);
            if (!rootInfo.Exists || IsLink(rootInfo))
                return false;
            var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            if (string.Equals(fullRoot, fullPath, comparison))
                return true;
            if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, comparison))
                return false;
            for (var current = Path.GetDirectoryName(fullPath); current is not null && current.Length > fullRoot.Length;
                 current = Path.GetDirectoryName(current))
            {
                if (IsLink(new DirectoryInfo(current)))
                    return false;
            }
            var leaf = new FileInfo(fullPath);
            return !leaf.Exists || !IsLink(leaf);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Every conflict copy under <paramref name="root"/>, skipping service directories and links.</summary>
    public static IReadOnlyList<ConflictCopy> Scan(string root)
    {
        var found = new List<ConflictCopy>();
        if (!IsSafeLocalPath(root, root))
            return found;
        var fullRoot = Path.GetFullPath(root);
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(fullRoot));
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            IEnumerable<FileSystemInfo> entries;
            try { entries = directory.EnumerateFileSystemInfos().ToArray(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var entry in entries)
            {
                if (IsLink(entry))
                    continue;
                if (entry is DirectoryInfo child)
                {
                    if (!SyncPathSafety.IsServiceDirectorySegment(child.Name))
                        pending.Push(child);
                    continue;
                }
                if (!ConflictPathBuilder.TryParse(entry.Name, out var originalName, out var savedAtUtc))
                    continue;
                var original = Path.Combine(Path.GetDirectoryName(entry.FullName)!, originalName);
                long size;
                try { size = ((FileInfo)entry).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { size = -1; }
                found.Add(new ConflictCopy(
                    Path.GetRelativePath(fullRoot, original).Replace('\\', '/'), entry.FullName, savedAtUtc, size));
            }
        }
        found.Sort((a, b) => string.CompareOrdinal(a.RelativePath, b.RelativePath));
        return found;
    }

    public static int Count(string root) => Scan(root).Count;

    private static bool IsLink(FileSystemInfo info) =>
        info.LinkTarget is not null || info.Attributes.HasFlag(FileAttributes.ReparsePoint);
}
