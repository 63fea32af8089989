namespace VellaTor.Agent;

/// <summary>
/// Resolves a relative path under a folder root without following links: every existing
/// component below the root must be a real directory (the leaf a real file or directory), so a
/// symlink or reparse point planted in the folder cannot redirect a read or write outside it.
/// </summary>
internal static class RootedPathGuard
{
    /// <summary>The full path of an existing entry; null with NotFound when it is missing, or
    /// with Invalid when the path is malformed or crosses a link.</summary>
    public static string? ResolveExistingPath(string root, string relativePath, out RootedPathResolutionFailure failure)
    {
        var resolved = Walk(root, relativePath, requireLeaf: true, out failure);
        return failure == RootedPathResolutionFailure.None ? resolved : null;
    }

    /// <summary>
    /// The full path at which an entry may be created: existing ancestors must be real directories
    /// and an existing leaf must not be a link. Missing ancestors are allowed (they are created).
    /// </summary>
    public static string? ResolvePathForCreate(string root, string relativePath, out RootedPathResolutionFailure failure)
    {
        var resolved = Walk(root, relativePath, requireLeaf: false, out failure);
        return failure == RootedPathResolutionFailure.None ? resolved : null;
    }

    private static string? Walk(string root, string relativePath, bool requireLeaf, out RootedPathResolutionFailure failure)
    {
        failure = RootedPathResolutionFailure.Invalid;
        if (!RelativeInboundPath.TryParse(relativePath.Replace('\\', '/'), out var parsed))
            return null;
        var current = Path.GetFullPath(root);
        for (var index = 0; index < parsed.Segments.Count; index++)
        {
            current = Path.Combine(current, parsed.Segments[index]);
            var info = new FileInfo(current);
            if (!info.Exists && !Directory.Exists(current))
            {
                if (info.LinkTarget is not null) return null; // a dangling link
                failure = requireLeaf ? RootedPathResolutionFailure.NotFound : RootedPathResolutionFailure.None;
                return requireLeaf ? null : Path.Combine(current, Path.Combine(parsed.Segments.Skip(index + 1).ToArray()));
            }
            var attributes = File.GetAttributes(current);
            var isLast = index == parsed.Segments.Count - 1;
            if ((attributes & FileAttributes.ReparsePoint) != 0 || new FileInfo(current).LinkTarget is not null)
                return null;
            if (!isLast && (attributes & FileAttributes.Directory) == 0)
                return null;
        }
        failure = RootedPathResolutionFailure.None;
        return current;
    }
}
