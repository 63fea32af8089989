using VellaTor.Agent;

/// <summary>
/// Small shared helpers over the daemon's in-memory local state: the known-hash cache and the
/// self-write suppression window (both keyed by full path and guarded by the shared state gate),
/// and path containment under the folder root.
/// </summary>
internal partial class Program
{
    internal static void RememberKnownHash(string fullPath, string? contentHash, Dictionary<string, string> knownHashes, object gate)
    {
        lock (gate)
        {
            if (string.IsNullOrWhiteSpace(contentHash)) knownHashes.Remove(fullPath);
            else knownHashes[fullPath] = contentHash;
        }
    }

    internal static void SetKnownHash(string fullPath, string contentHash, Dictionary<string, string> knownHashes, object gate)
        => RememberKnownHash(fullPath, contentHash, knownHashes, gate);

    internal static void ForgetKnownHash(string fullPath, Dictionary<string, string> knownHashes, object gate)
    {
        lock (gate) knownHashes.Remove(fullPath);
    }

    internal static void RemoveKnownHash(string fullPath, Dictionary<string, string> knownHashes, object gate)
        => ForgetKnownHash(fullPath, knownHashes, gate);

    internal static bool TryGetKnownHash(string fullPath, Dictionary<string, string> knownHashes, object gate, out string? contentHash)
    {
        lock (gate) return knownHashes.TryGetValue(fullPath, out contentHash);
    }

    /// <summary>
    /// True while the path is inside the window in which the agent's own write to it is still
    /// echoing back through the watcher. An expired window is dropped.
    /// </summary>
    internal static bool IsSuppressed(string fullPath, Dictionary<string, DateTimeOffset> suppressUntilUtc, object gate)
    {
        lock (gate)
        {
            if (!suppressUntilUtc.TryGetValue(fullPath, out var until)) return false;
            if (DateTimeOffset.UtcNow < until) return true;
            suppressUntilUtc.Remove(fullPath);
            return false;
        }
    }

    /// <summary>The '/'-separated path of fullPath below rootFolder; false for the root itself or a
    /// path outside it.</summary>
    internal static bool TryGetRelativePath(string rootFolder, string fullPath, out string relativePath)
    {
        relativePath = Path.GetRelativePath(Path.GetFullPath(rootFolder), Path.GetFullPath(fullPath)).Replace('\\', '/');
        return relativePath != "."
            && relativePath != ".."
            && !relativePath.StartsWith("../", StringComparison.Ordinal)
            && !Path.IsPathRooted(relativePath);
    }

    /// <summary>True when path is the root or lies inside it.</summary>
    internal static bool IsContainedPath(string rootFolder, string path)
        => TryGetRelativePath(rootFolder, path, out _)
           || string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder)),
               Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)),
               OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);

    private static readonly string[] InternalNamePrefixes =
        [".vellator-inbound-", ".pelverel-inbound-", ".vellator-copy-"];

    private static readonly string[] StateDatabasePrefixes = [".vellator-state.db", ".pelverel-state.db"];

    /// <summary>
    /// Paths the agent itself owns and never syncs: the service directory, write probes, and the
    /// temporary names inbound installs and conflict copies are staged under.
    /// </summary>
    internal static bool IsInternalSyncPath(string relativePath)
    {
        var leaf = Path.GetFileName(relativePath.Replace('\\', '/'));
        return IsServiceRelativePath(relativePath)
            || InternalSyncArtifact.IsWriteProbe(relativePath)
            || InternalNamePrefixes.Any(prefix => leaf.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>Internal sync paths plus the root-level state database and its sidecars.</summary>
    internal static bool IsServiceArtifactPath(string relativePath)
        => IsInternalSyncPath(relativePath)
           || (!relativePath.Contains('/') && StateDatabasePrefixes.Any(prefix => relativePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)));

    internal static async Task<string> ComputeFileHashAsync(string path, CancellationToken cancellationToken)
        => (await FileContentHasher.ComputeAsync(path, cancellationToken))!;
}
