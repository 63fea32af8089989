namespace VellaTor.Launcher.Cross.ViewModels;

/// <summary>Path strings are pure display presentation, and <c>StringInfo</c>-boundary
/// safe because we only ever drop whole path segments plus a single-character ellipsis — never cut a
/// character or a grapheme cluster in the middle.</summary>
public static class FolderPathDisplay
{
    public const int DefaultMaxCharacters = 46;
    private const string Ellipsis = "…";

    public static string Shorten(string? path, int maxCharacters = DefaultMaxCharacters)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        var trimmed = path.Trim();
        // A non-positive limit turns shortening off, and the trimmed path is returned.
        if (maxCharacters <= 0 || trimmed.Length <= maxCharacters)
            return trimmed;

        // Backslash is used only for paths that contain backslashes and no forward slash. Mixed
        // paths split on '/'.
        var separator = trimmed.Contains('\\') && !trimmed.Contains('/') ? '\\' : '/';
        var segments = trimmed.Split(separator, StringSplitOptions.RemoveEmptyEntries);
        // A single segment cannot be dropped, so it is returned even when it is over the limit.
        if (segments.Length <= 1)
            return trimmed;

        // Keep whole trailing segments, measuring the exact displayed length (ellipsis + separator
        // + each segment) and advancing the cut point toward the front only while it still fits.
        var cutPoint = segments.Length - 1;
        // Starting length is ellipsis + separator + last segment. For a last segment "report",
        // that is 1 + 1 + 6 = 8.
        var measured = Ellipsis.Length + 1 + segments[^1].Length;
        for (var i = segments.Length - 2; i >= 0; i--)
        {
            var next = measured + 1 + segments[i].Length;
            if (next > maxCharacters)
                break;
            measured = next;
            cutPoint = i;
        }

        // Every segment fits, so nothing would be dropped — show the path as it is.
        if (cutPoint == 0)
            return trimmed;

        ReadOnlySpan<char> prefix = Ellipsis;
        ReadOnlySpan<char> sep = new[] { separator };
        // The result can still exceed maxCharacters when the last segment alone is longer than the
        // limit.
        return $"{prefix}{sep}{string.Join(separator, segments[cutPoint..])}";
    }
}
