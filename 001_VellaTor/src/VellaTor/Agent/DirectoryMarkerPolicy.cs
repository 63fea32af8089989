namespace VellaTor.Agent;

/// <summary>
/// Rules for ".vellator.dir", the empty marker file that carries an otherwise empty directory
/// through the relay. A marker is matched by its leaf name in any case, with either separator.
/// </summary>
internal static class DirectoryMarkerPolicy
{
    public const string MarkerFileName = ".vellator.dir";

    public static bool IsMarkerPath(string path)
    {
        var slash = path.LastIndexOfAny(['/', '\\']);
        var leaf = slash < 0 ? path : path[(slash + 1)..];
        return string.Equals(leaf, MarkerFileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A scan creates a missing marker unless the marker's state row is a tombstone (recorded
    /// with no synced hash): the directory's marker was deleted on purpose.
    /// </summary>
    public static bool ShouldCreateFromScan(bool markerHasTombstone) => !markerHasTombstone;

    /// <summary>A marker is published when it was just created or was never synced.</summary>
    public static bool ShouldPublish(bool markerExisted, string? lastSyncedHash)
        => !markerExisted || lastSyncedHash is null;

    /// <summary>
    /// A downloaded marker is materialized only for a directory no planned file lies in; a
    /// non-empty directory comes into being with its files.
    /// </summary>
    public static bool ShouldMaterialize(string markerRelativePath, HashSet<string> plannedPaths)
    {
        var normalized = markerRelativePath.Replace('\\', '/');
        var slash = normalized.LastIndexOf('/');
        var prefix = slash < 0 ? string.Empty : normalized[..(slash + 1)];
        return !plannedPaths.Any(path =>
            !IsMarkerPath(path)
            && path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && path.Length > prefix.Length);
    }

    /// <summary>Markers have no content to lose, so a version conflict keeps no conflict copy.</summary>
    public static bool ShouldPreserveVersionConflict(string relativePath) => !IsMarkerPath(relativePath);
}
