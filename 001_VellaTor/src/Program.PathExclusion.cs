/*
 * Decides which paths under a synced root are in scope. RelativePathEscapesFolder and
 * IsInsideFolder reject the root itself, paths outside it, service paths and names that cannot be
 * expressed in the forward-slash wire form. IsExcluded runs an ordered chain of exclusion rules
 * and reports the first matching reason. BuildExcludePatterns produces the case-insensitive
 * pattern set that the chain consults last.
 */
using VellaTor.Agent;

partial class Program
{
    /// <summary>
    /// Returns true only when fullPath lies strictly inside rootFolder, is not a service path and
    /// has a native name that is not blocked. The forward-slash relative path is output in every
    /// case.
    /// </summary>
    internal static bool RelativePathEscapesFolder(
        string rootFolder,
        string fullPath,
        out string relativePath)
    {
        var rootNative = Path.GetRelativePath(rootFolder, fullPath);
        // Wire paths always use '/': "docs\a.txt" becomes "docs/a.txt".
        relativePath = rootNative.Replace('\\', '/');
        if (VellaTor.Core.Paths.SyncPathSafety.IsRootOrEscapes(rootFolder, relativePath) || IsServiceRelativePath(relativePath))
        {
            return false;
        }

        // The check runs on the native name, and Observe records it for rootFolder before the path
        // is refused.
        if (LocalBackslashNames.IsBlocked(rootNative))
        {
            // A valid Windows relative name may be unrepresentable in the canonical
            // POSIX wire path.
            LocalBackslashNames.Observe(rootFolder, rootNative);
            return false;
        }
        return true;
    }

    internal static bool IsInsideFolder(
        string rootFolder,
        string fullPath)
    {
        // The same decision as RelativePathEscapesFolder, with the relative path discarded.
        return RelativePathEscapesFolder(rootFolder, fullPath, out _);
    }

    internal static bool IsExcluded(
        string fullPath,
        string rootFolder,
        IReadOnlySet<string> excludePatterns)
    {
        return IsExcluded(fullPath, rootFolder, excludePatterns, out _);
    }

    internal static bool IsSyncableLocalFile(
        string rootFolder,
        IReadOnlySet<string> excludePatterns,
        string relativePath)
    {
        // Turns the wire path back into a native one, and is true only for an existing regular
        // file that is not excluded.
        var fullPath = Path.Combine(rootFolder, relativePath.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(fullPath) && !IsExcluded(fullPath, rootFolder, excludePatterns);
    }

    /// <summary>
    /// The first matching rule wins and sets reason. With inbound set, the Office owner-file check
    /// is skipped.
    /// </summary>
    internal static bool IsExcluded(
        string fullPath,
        string rootFolder,
        IReadOnlySet<string> excludePatterns,
        out string reason,
        bool inbound = false)
    {
        var relativePath = Path.GetRelativePath(rootFolder, fullPath).Replace('\\', '/');
        if (!inbound && InternalSyncArtifact.IsOfficeOwnerFileAt(relativePath, fullPath))
        {
            reason = "pattern:~$*" + Path.GetExtension(relativePath);
            return true;
        }

        if (IsServiceRelativePath(relativePath) || InternalSyncArtifact.IsWriteProbe(relativePath))
        {
            reason = "internal:vellator";
            return true;
        }

        // The profile rule runs before reason is reset; when it matches, its own reason is
        // returned.
        if (ProfileSyncExclusion.Current.TryGetReason(fullPath, rootFolder, out reason, true))
        {
            return true;
        }

        // Every remaining path that returns false leaves reason empty.
        reason = string.Empty;
        if (AppBundleExclusion.TryGetReason(relativePath, out var bundleReason))
        {
            reason = "protected:" + bundleReason;
            return true;
        }

        // Always-included paths skip the generated-artifact and pattern rules. They are excluded
        // only when the recursive check finds their parent directory excluded, and that check
        // applies the full chain to the parent.
        if (IsAlwaysIncludedPath(relativePath))
        {
            // Only an excluded parent directory can still exclude such a path.
            var parentDirectory = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrWhiteSpace(parentDirectory)
                && IsExcluded(parentDirectory, rootFolder, excludePatterns, out var parentReason))
            {
                reason = parentReason;
                return true;
            }

            return false;
        }

        if (TryGetGeneratedArtifactKind(relativePath, out var generatedKind))
        {
            reason = "generated:" + generatedKind;
            return true;
        }

        foreach (var pattern in excludePatterns)
        {
            if (pattern.Contains('*'))
            {
                // Wildcards are tried on both the full relative path and the file name, so "*.log"
                // matches "logs/app.log" through its name.
                if (MatchesWildcard(relativePath, pattern) || MatchesWildcard(Path.GetFileName(relativePath), pattern))
                {
                    reason = "pattern:" + pattern;
                    return true;
                }

                continue;
            }

            // A plain pattern matches whole segments: "bin" excludes "bin", "bin/x", "src/bin/x"
            // or a file named "bin", but not "binary/x". Multi-segment patterns such as
            // "tests/screenshots" match through the prefix and infix tests.
            if (relativePath.Equals(pattern, StringComparison.OrdinalIgnoreCase)
                || relativePath.StartsWith(pattern + "/", StringComparison.OrdinalIgnoreCase)
                || relativePath.Contains("/" + pattern + "/", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(relativePath).Equals(pattern, StringComparison.OrdinalIgnoreCase))
            {
                reason = "pattern:" + pattern;
                return true;
            }
        }

        return false;
    }

    internal static bool IsServiceRelativePath(
        string relativePath)
    {
        return VellaTor.Core.Paths.SyncPathSafety.IsServiceRelativePath(relativePath);
    }

    // Built-in exclude patterns plus the semicolon-separated extra patterns in raw.
    internal static HashSet<string> BuildExcludePatterns(
        string raw)
    {
        // OrdinalIgnoreCase means an extra pattern that differs only in case from a built-in one
        // adds nothing new.
        var patterns = new HashSet<string>(
            new[]
            {
                ".git", ".claude", ".codex", ".nuget", ".dotnet", ".dotnet_cli_home", ".tools", ".appdata",
                ".azurite", ".minio.sys", ".pelverel", ".vellator", "artifacts", "publish", "bin", "obj",
                "node_modules", ".vs", ".idea", ".vscode", ".pelverel-state.db*", ".pelverel-inbound-*",
                ".vellator-state.db*", ".vellator-inbound-*", "*.user", "*.suo", "*.log", "*.tmp", "*.temp",
                ".svn", ".hg", ".bzr", "*.swp", "*.swo", "*.bak", "*.cache", "Thumbs.db", "Desktop.ini",
                "autorun.inf", "$RECYCLE.BIN", "System Volume Information", ".DS_Store", "*.conflict-*",
                "*.dmg", "*.pkg", "*.app", "*.appimage", "*.msi", "*.deb", "*.rpm", "tests/screenshots"
            },
            StringComparer.OrdinalIgnoreCase);

        if (!string.IsNullOrWhiteSpace(raw))
        {
            // Entries are split on ';' and trimmed, and empty ones are dropped: " *.iso ; ;dist"
            // adds "*.iso" and "dist".
            foreach (var pattern in raw.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                patterns.Add(pattern);
            }
        }

        return patterns;
    }
}
