namespace VellaTor.Agent.Sync;

/// <summary>
/// Applies a synced folder's exclude patterns to a relative path the way the scanner does: a
/// pattern with '*' or '?' matches a whole segment path or a name, a plain pattern matches a
/// name; a path is excluded when it or any folder above it matches. A pattern ending in '/'
/// names folders only, so it never excludes a file itself.
/// </summary>
internal static class FolderPolicyFilter
{
    public static bool IsExcluded(IReadOnlySet<string> excludePatterns, string relativePath, bool isDirectory)
    {
        var segments = relativePath.Replace('\\', '/').Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var depth = 1; depth <= segments.Length; depth++)
        {
            var isFolder = depth < segments.Length || isDirectory;
            var path = string.Join('/', segments.Take(depth));
            var name = segments[depth - 1];
            foreach (var raw in excludePatterns)
            {
                var folderOnly = raw.EndsWith('/');
                if (folderOnly && !isFolder) continue;
                var pattern = raw.TrimEnd('/');
                if (pattern.Length == 0) continue;
                if (pattern.Contains('*') || pattern.Contains('?')
                        ? global::Program.MatchesWildcard(path, pattern) || global::Program.MatchesWildcard(name, pattern)
                        : string.Equals(name, pattern, StringComparison.OrdinalIgnoreCase)
                          || string.Equals(path, pattern, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        return false;
    }
}
