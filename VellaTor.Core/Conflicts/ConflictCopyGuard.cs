namespace VellaTor.Core.Conflicts;

/// <summary>Keeps a losing edit from being preserved twice: finds a conflict copy that already holds it.</summary>
public static class ConflictCopyGuard
{
    /// <summary>
    /// The first existing conflict copy of <paramref name="targetPath"/> (same directory, same original
    /// name) whose content hash equals <paramref name="contentHash"/>, or null.
    /// </summary>
    public static string? FindExistingCopyWithContent(
        string targetPath, string contentHash, Func<string, IEnumerable<string>> enumerateFiles, Func<string, string> computeHash)
    {
        var directory = Path.GetDirectoryName(targetPath);
        if (string.IsNullOrEmpty(directory) || string.IsNullOrWhiteSpace(contentHash))
            return null;
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        var targetName = Path.GetFileName(targetPath);
        foreach (var candidate in enumerateFiles(directory))
        {
            if (!ConflictPathBuilder.TryParse(Path.GetFileName(candidate), out var originalName, out _)
                || !string.Equals(originalName, targetName, comparison))
                continue;
            if (string.Equals(computeHash(candidate), contentHash, StringComparison.OrdinalIgnoreCase))
                return candidate;
        }
        return null;
    }
}
