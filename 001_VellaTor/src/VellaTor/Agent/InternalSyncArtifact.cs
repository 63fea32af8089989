namespace VellaTor.Agent;

/// <summary>
/// Files that exist only as side effects and are never synced outward: Office owner ("~$...")
/// lock files, and the write probes the agent and launcher drop to test that a folder is
/// writable.
/// </summary>
internal static class InternalSyncArtifact
{
    /// <summary>Office owner files are a few hundred bytes; larger "~$" files are user data.</summary>
    public const long OfficeOwnerFileMaxBytes = 1024;

    private static readonly string[] WriteProbePrefixes = [".pelverel-write-probe-", ".vellator-write-probe-"];

    public static bool IsOfficeOwnerFile(string relativePath)
        => LeafOf(relativePath).StartsWith("~$", StringComparison.Ordinal);

    /// <summary>An Office owner name whose file is missing or no larger than an owner file.</summary>
    public static bool IsOfficeOwnerFileAt(string relativePath, string fullPath)
    {
        if (!IsOfficeOwnerFile(relativePath)) return false;
        try
        {
            var info = new FileInfo(fullPath);
            return !info.Exists || info.Length <= OfficeOwnerFileMaxBytes;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return true;
        }
    }

    public static bool IsWriteProbe(string relativePath)
    {
        var leaf = LeafOf(relativePath);
        return WriteProbePrefixes.Any(prefix => leaf.StartsWith(prefix, StringComparison.Ordinal));
    }

    private static string LeafOf(string relativePath)
    {
        var slash = relativePath.LastIndexOfAny(['/', '\\']);
        return slash < 0 ? relativePath : relativePath[(slash + 1)..];
    }
}
