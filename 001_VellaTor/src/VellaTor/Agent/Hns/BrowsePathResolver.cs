namespace VellaTor.Agent.Hns;

/// <summary>
/// Opens a browsed file through its root without following links, and only when the file opened
/// is the one the request resolved (by full path); the upload then reads from that handle, so a
/// path swapped afterwards cannot change what is sent.
/// </summary>
internal static class BrowsePathResolver
{
    /// <summary>
    /// The opened file, or null with openError: null for a file that is gone, an
    /// UnsafeInboundMutationPathException for a path that became a link or left the root, an
    /// InboundMutationIOException (with its cause) for an ordinary open failure.
    /// </summary>
    public static FileStream? OpenFile(IReadOnlyList<string> roots, string relativePath, string? expectedFullPath, out Exception? openError)
    {
        openError = null;
        if (!global::VellaTor.Agent.Program.TrySplitBrowsePath(roots, relativePath, out var root, out var rootRelative) || rootRelative.Length == 0)
            return null;
        var fullPath = Path.GetFullPath(Path.Combine(root, rootRelative.Replace('/', Path.DirectorySeparatorChar)));
        if (expectedFullPath is not null && !string.Equals(fullPath, Path.GetFullPath(expectedFullPath), StringComparison.Ordinal))
        {
            openError = new UnsafeInboundMutationPathException(relativePath);
            return null;
        }
        try
        {
            return RootedInboundMutation.OpenExistingFile(root, rootRelative);
        }
        catch (FileNotFoundException)
        {
            return null;
        }
        catch (UnsafeInboundMutationPathException unsafePath)
        {
            openError = unsafePath;
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            openError = new InboundMutationIOException(relativePath, ex.GetType().Name, ex);
            return null;
        }
    }
}
