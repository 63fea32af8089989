namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// Opens a remotely fetched file for reading only after resolving its path again through the browse roots,
/// without following links, and checking that it is still the path the request was answered for.
/// </summary>
internal static class BrowsePathResolver
{
    /// <summary>
    /// The opened file, or null with <paramref name="openError"/>: an <see cref="UnsafeInboundMutationPathException"/>
    /// when the path now crosses a link or no longer leads to <paramref name="expectedPath"/>, an
    /// <see cref="InboundMutationIOException"/> for an ordinary I/O failure, the permission failure itself, or null
    /// when the file is simply gone.
    /// </summary>
    public static FileStream? OpenFile(IReadOnlyList<string> roots, string relativePath, string expectedPath, out Exception? openError)
    {
        openError = null;
        var resolved = Program.ResolveBrowsePath(roots, relativePath, out var resolveError);
        if (resolved is null)
        {
            openError = resolveError is null ? null : new UnsafeInboundMutationPathException(relativePath);
            return null;
        }

        if (!string.Equals(resolved, expectedPath, StringComparison.Ordinal))
        {
            openError = new UnsafeInboundMutationPathException(relativePath);
            return null;
        }

        try
        {
            var stream = new FileStream(resolved, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete,
                81920, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // The path may have been swapped for a link between the check and the open.
            if (new FileInfo(resolved).LinkTarget is not null)
            {
                stream.Dispose();
                openError = new UnsafeInboundMutationPathException(relativePath);
                return null;
            }

            return stream;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
        catch (UnauthorizedAccessException exception)
        {
            openError = exception;
            return null;
        }
        catch (IOException exception)
        {
            openError = new InboundMutationIOException(relativePath, exception.GetType().Name, exception);
            return null;
        }
    }
}
