namespace VellaTor.Launcher.Cross;

/// <summary>The folder display names the relay and every platform's file system accept.</summary>
internal static class FolderDisplayNameLimits
{
    public const int MaxLength = 100;

    private static readonly char[] Forbidden = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>1 to 100 characters once trimmed, no control characters, no path or wildcard characters, not "." or "..".</summary>
    public static bool IsValid(string? name)
    {
        var trimmed = name?.Trim();
        return !string.IsNullOrEmpty(trimmed)
            && trimmed.Length <= MaxLength
            && trimmed is not ("." or "..")
            && !trimmed.Any(char.IsControl)
            && trimmed.IndexOfAny(Forbidden) < 0;
    }
}
