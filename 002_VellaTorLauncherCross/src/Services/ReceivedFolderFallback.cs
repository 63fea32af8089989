namespace VellaTor.Launcher.Cross.Services;

/// <summary>Where received files go: the configured folder, or the default one when it cannot be used.</summary>
internal static class ReceivedFolderFallback
{
    /// <summary>The folder to use; <see cref="UnavailableConfigured"/> names the configured folder it replaced.</summary>
    internal sealed record Choice(string Path, bool FellBack, string? UnavailableConfigured);

    /// <summary>
    /// A blank setting, or the default folder itself, uses the default without counting as a
    /// fallback. A configured folder that does not exist, or lies in the temp directory (unless
    /// the QA profile keeps its storage isolated there), falls back to the default.
    /// </summary>
    internal static Choice Resolve(string? configured, string defaultFolder, Func<string, bool> directoryExists, bool isolatedQaStorage)
    {
        if (string.IsNullOrWhiteSpace(configured) || string.Equals(configured.Trim(), defaultFolder, StringComparison.Ordinal))
            return new Choice(defaultFolder, false, null);
        var full = System.IO.Path.GetFullPath(configured.Trim());
        if (directoryExists(full) && (isolatedQaStorage || !IsUnderTemp(full)))
            return new Choice(full, false, null);
        return new Choice(defaultFolder, true, full);
    }

    private static bool IsUnderTemp(string path)
    {
        var temp = System.IO.Path.GetFullPath(System.IO.Path.GetTempPath()).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return path.Equals(temp, comparison)
               || path.StartsWith(temp + System.IO.Path.DirectorySeparatorChar, comparison);
    }
}
