using System.IO.Enumeration;

namespace VellaTor.Agent.Sync;

/// <summary>
/// A folder's exclude patterns applied to a folder-relative path. A path is excluded when it or any ancestor
/// matches: a plain pattern names a path segment or a leading path ("cache", "build/out"), a wildcard pattern is
/// matched against the whole path and against each segment ("*.tmp"), and a pattern ending in '/' matches
/// directories only. Matching ignores case.
/// </summary>
internal static class FolderPolicyFilter
{
    public static bool IsExcluded(IReadOnlySet<string> patterns, string relativePath, bool isDirectory)
    {
        var segments = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var index = 0; index < segments.Length; index++)
        {
            var segmentIsDirectory = index < segments.Length - 1 || isDirectory;
            var prefix = string.Join('/', segments, 0, index + 1);
            foreach (var raw in patterns)
            {
                var directoryOnly = raw.EndsWith('/');
                var pattern = raw.Trim('/');
                if (pattern.Length == 0 || (directoryOnly && !segmentIsDirectory))
                {
                    continue;
                }

                if (pattern.Contains('*') || pattern.Contains('?')
                        ? FileSystemName.MatchesSimpleExpression(pattern, prefix, ignoreCase: true)
                          || FileSystemName.MatchesSimpleExpression(pattern, segments[index], ignoreCase: true)
                        : string.Equals(pattern, prefix, StringComparison.OrdinalIgnoreCase)
                          || string.Equals(pattern, segments[index], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        return false;
    }
}
