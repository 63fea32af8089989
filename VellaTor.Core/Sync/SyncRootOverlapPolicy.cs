namespace VellaTor.Core.Sync;

/// <summary>How a candidate folder relates to an existing sync root.</summary>
public enum SyncRootRelation
{
    None,
    /// <summary>The same folder (another spelling of the same path counts).</summary>
    Same,
    SamePath = Same,
    /// <summary>The candidate lies inside the existing root.</summary>
    Inside,
    /// <summary>The candidate contains the existing root.</summary>
    Contains,
}

/// <summary>Whether a folder can serve as a sync root right now.</summary>
public enum SyncRootAccess
{
    Present,
    Missing,
    Denied,
}

/// <summary>A candidate root that collides with an existing one; <see cref="Index"/> is its position in the list it came from.</summary>
public sealed record SyncRootConflict(string Path, string ExistingRoot, SyncRootRelation Relation, int Index);

/// <summary>Roots that may start, and the conflicts that block the others.</summary>
public sealed record SyncRootPartition(IReadOnlyList<string> Startable, IReadOnlyList<SyncRootConflict> Conflicts);

/// <summary>
/// Two sync roots may never be the same folder or nested in each other: one agent would see the
/// other's files (and service directory) as its own. Paths compare case-sensitively only where
/// the file system does (Linux).
/// </summary>
public static class SyncRootOverlapPolicy
{
    public static bool PathsAreCaseSensitive => OperatingSystem.IsLinux();

    private static StringComparison Comparison => PathsAreCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    private static string Normalize(string path, Func<string, string>? normalize)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
        return normalize is null ? full : Path.TrimEndingDirectorySeparator(normalize(full));
    }

    /// <summary>How <paramref name="candidate"/> relates to <paramref name="existingRoot"/>.</summary>
    public static SyncRootRelation Relate(string existingRoot, string candidate, Func<string, string>? normalize)
    {
        if (string.IsNullOrWhiteSpace(existingRoot) || string.IsNullOrWhiteSpace(candidate)) return SyncRootRelation.None;
        string root = Normalize(existingRoot, normalize), path = Normalize(candidate, normalize);
        if (string.Equals(root, path, Comparison)) return SyncRootRelation.Same;
        if (IsUnder(path, root)) return SyncRootRelation.Inside;
        if (IsUnder(root, path)) return SyncRootRelation.Contains;
        return SyncRootRelation.None;
    }

    private static bool IsUnder(string path, string root) =>
        path.StartsWith(root.EndsWith(System.IO.Path.DirectorySeparatorChar) ? root : root + System.IO.Path.DirectorySeparatorChar, Comparison);

    public static SyncRootRelation Classify(string currentRoot, string candidate) => Relate(currentRoot, candidate, null);

    /// <summary>The first root the candidate collides with (same, inside or containing), or null.</summary>
    public static SyncRootConflict? FindConflict(string candidate, IEnumerable<string> roots, Func<string, string>? normalize = null)
    {
        int index = 0;
        foreach (string root in roots)
        {
            var relation = Relate(root, candidate, normalize);
            if (relation != SyncRootRelation.None) return new SyncRootConflict(candidate, root, relation, index);
            index++;
        }
        return null;
    }

    /// <summary>A root the candidate nests in or around; the same folder is not an overlap here.</summary>
    public static SyncRootConflict? FindOverlapping(string candidate, IEnumerable<string> roots) =>
        FindConflict(candidate, roots.Where(root => Relate(root, candidate, null) != SyncRootRelation.Same));

    /// <summary>A collision with another active root, leaving out the folder's own current root.</summary>
    public static SyncRootConflict? FindActiveRootConflict(string candidate, string? currentRoot, IEnumerable<string> activeRoots) =>
        FindConflict(candidate, activeRoots.Where(root => currentRoot is null || Relate(currentRoot, root, null) != SyncRootRelation.Same));

    /// <summary>
    /// Which registered roots may start: a root nested in another is blocked (the outer one keeps
    /// running), and of two equal roots the later one is blocked.
    /// </summary>
    public static SyncRootPartition Partition(IReadOnlyList<string> roots)
    {
        var startable = new List<string>();
        var conflicts = new List<SyncRootConflict>();
        for (int i = 0; i < roots.Count; i++)
        {
            SyncRootConflict? conflict = null;
            for (int j = 0; j < roots.Count && conflict is null; j++)
            {
                if (i == j) continue;
                var relation = Relate(roots[j], roots[i], null);
                if (relation == SyncRootRelation.Inside || (relation == SyncRootRelation.Same && j < i))
                    conflict = new SyncRootConflict(roots[i], roots[j], relation, i);
            }
            if (conflict is null) startable.Add(roots[i]);
            else conflicts.Add(conflict);
        }
        return new SyncRootPartition(startable, conflicts);
    }

    /// <summary>Whether the folder exists and can be listed now.</summary>
    public static SyncRootAccess ProbeAccess(string path)
    {
        try
        {
            if (!Directory.Exists(path)) return SyncRootAccess.Missing;
            using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
            entries.MoveNext();
            return SyncRootAccess.Present;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return SyncRootAccess.Denied;
        }
    }

    public static string Describe(SyncRootConflict conflict) => conflict.Relation switch
    {
        SyncRootRelation.Same => $"\"{conflict.Path}\" is already synced as another folder.",
        SyncRootRelation.Inside => $"\"{conflict.Path}\" is inside the synced folder \"{conflict.ExistingRoot}\"; synced folders cannot be nested.",
        SyncRootRelation.Contains => $"\"{conflict.Path}\" contains the synced folder \"{conflict.ExistingRoot}\"; synced folders cannot be nested.",
        _ => $"\"{conflict.Path}\" overlaps the synced folder \"{conflict.ExistingRoot}\".",
    };
}
