namespace VellaTor.Core.RemoteAccess;

/// <summary>Whether an approved remote-browse root can be served right now.</summary>
public enum BrowseRootAccess
{
    Ready,
    Missing,
    Unreadable,
}

/// <summary>Probes the folders approved for remote browse and words their health and errors.</summary>
public static class ApprovedBrowseRoots
{
    /// <summary>Ready when the root is an existing directory whose entries can be listed.</summary>
    public static BrowseRootAccess Probe(string root)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
                return BrowseRootAccess.Missing;
            using var entries = Directory.EnumerateFileSystemEntries(root).GetEnumerator();
            entries.MoveNext();
            return BrowseRootAccess.Ready;
        }
        catch (Exception ex) when (ex is DirectoryNotFoundException)
        {
            return BrowseRootAccess.Missing;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return BrowseRootAccess.Unreadable;
        }
    }

    /// <summary>One status line with the count of roots in each state, e.g. <c>BROWSE_ROOTS ready=1 missing=0 unreadable=1</c>.</summary>
    public static string HealthLine(IReadOnlyCollection<BrowseRootAccess> accesses) =>
        $"BROWSE_ROOTS ready={accesses.Count(a => a == BrowseRootAccess.Ready)} " +
        $"missing={accesses.Count(a => a == BrowseRootAccess.Missing)} " +
        $"unreadable={accesses.Count(a => a == BrowseRootAccess.Unreadable)}";

    /// <summary>The refusal sent to a browsing device when no approved root is ready.</summary>
    public static string Error(BrowseRootAccess access) => access switch
    {
        BrowseRootAccess.Missing =>
            "BROWSE_ROOT_MISSING: The folders approved for remote browse no longer exist on this device. Update the approved folders in Pelverel Settings on the computer.",
        _ =>
            "BROWSE_ROOT_UNREADABLE: This device cannot read the folders approved for remote browse. Check the folder permissions on the computer.",
    };

    /// <summary>Access refusals from the OS: UnauthorizedAccessException, or an IOException carrying EACCES/EPERM or ERROR_ACCESS_DENIED.</summary>
    public static bool IsPermissionDenied(Exception error)
    {
        for (var current = error; current is not null; current = current.InnerException)
        {
            if (current is UnauthorizedAccessException)
                return true;
            if (current is IOException io)
            {
                var code = io.HResult & 0xFFFF;
                if (OperatingSystem.IsWindows() ? code == 5 : code is 1 or 13)
                    return true;
            }
        }
        return false;
    }

    /// <summary>The roots in a saved setting: ';'-separated, trimmed, blanks dropped.</summary>
    public static IReadOnlyList<string> Parse(string? configuration) =>
        (configuration ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>A picked folder as it is stored: full path without a trailing separator; null when it cannot be one (relative, or holding ';').</summary>
    public static string? Canonicalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains(';') || !Path.IsPathFullyQualified(path)) return null;
        try
        {
            var full = Path.GetFullPath(path);
            // A filesystem root keeps its separator ("/", "C:\").
            return string.Equals(full, Path.GetPathRoot(full), StringComparison.Ordinal) ? full : Path.TrimEndingDirectorySeparator(full);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>A setting that can be saved: empty, or every root a fully qualified path.</summary>
    public static bool IsValidConfiguration(string? configuration) =>
        Parse(configuration).All(root => Canonicalize(root) is not null);
}
