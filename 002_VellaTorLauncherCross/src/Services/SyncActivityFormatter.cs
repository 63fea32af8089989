using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The ONE place raw cloud-sync deltas are curated for the recent-activity feed:
/// every other surface keeps the raw `[sync] [IMPORTANT]` line, only the folder
/// activity log speaks human. Pure string work, no IO.
/// </summary>
public static class SyncActivityFormatter
{
    private const string Separator = "  ·  ";

    /// <summary>
    /// Returns a humanized one-line summary for a raw cloud-sync delta line, or
    /// null when the line is not something a user should ever see (no tag, or no
    /// file event) so the caller can hide it entirely.
    /// </summary>
    public static string? TryHumanize(string? rawLine, string? folderDisplayName)
    {
        if (string.IsNullOrWhiteSpace(rawLine))
        {
            return null;
        }

        // Both markers are required; a line with only one of them is hidden.
        string line = rawLine.Trim();
        // Engine delta marker and the event tags below are ENGINE TAGS, compared
        // byte-exact and parsed positionally — they must stay English no matter
        // which UI language is active.
        if (!line.Contains("[sync]", StringComparison.Ordinal)
            || !line.Contains("[IMPORTANT]", StringComparison.Ordinal))
        {
            return null;
        }

        // The first matching tag wins, checked in this order, so a line carrying several tags
        // shows as a single event.
        if (Contains(line, "[DOWNLOAD]"))
        {
            var (path, size) = ParsePathAndSize(AfterTag(line, "[DOWNLOAD]"), pathIsTrailing: true);
            return Compose("↓", Loc.T("Activity_Received"), path, folderDisplayName, size);
        }

        if (Contains(line, "[UPLOAD]"))
        {
            string payload = AfterTag(line, "[UPLOAD]");
            // Either `path=<path>` or the bare `size=<n> <path>` shape.
            var (path, size) = ParsePathAndSize(payload, pathIsTrailing: !payload.Contains("path=", StringComparison.Ordinal));
            return Compose("↑", Loc.T("Activity_Sent"), path, folderDisplayName, size);
        }

        if (Contains(line, "[RENAME-DIR]") || Contains(line, "[RENAME]"))
        {
            string tag = Contains(line, "[RENAME-DIR]") ? "[RENAME-DIR]" : "[RENAME]";
            string path = AfterTag(line, tag).Replace("->", "→").Trim();
            return Compose("✎", Loc.T("Activity_Renamed"), path, folderDisplayName, null);
        }

        if (Contains(line, "[DELETE-DIR]") || Contains(line, "[DELETE]"))
        {
            string tag = Contains(line, "[DELETE-DIR]") ? "[DELETE-DIR]" : "[DELETE]";
            string path = AfterTag(line, tag).Trim();
            return Compose("✕", Loc.T("Activity_Deleted"), path, folderDisplayName, null);
        }

        // Lines without a known file event tag never surface as feed rows.
        return null;
    }

    private static bool Contains(string line, string token) => line.Contains(token, StringComparison.Ordinal);

    private static string AfterTag(string line, string tag)
    {
        int index = line.IndexOf(tag, StringComparison.Ordinal);
        // A missing tag yields an empty payload. Only the first occurrence of the tag counts.
        return index < 0 ? string.Empty : line[(index + tag.Length)..].Trim();
    }

    /// <summary>
    /// Splits a payload into its display path and optional `size=` byte count.
    /// The path is either given as `path=<path>` or, in the bare form, follows
    /// the `size=<n>` token.
    /// </summary>
    private static (string Path, long? Size) ParsePathAndSize(string payload, bool pathIsTrailing)
    {
        long? size = null;
        // The size runs up to the next space. An unparsable size stays null, which also disables
        // the trailing-path form.
        int sizeIndex = payload.IndexOf("size=", StringComparison.Ordinal);
        if (sizeIndex >= 0)
        {
            string rest = payload[(sizeIndex + "size=".Length)..];
            int cut = rest.IndexOf(' ');
            if (long.TryParse(cut < 0 ? rest : rest[..cut], out long parsed))
            {
                size = parsed;
            }
        }

        string path;
        int pathIndex = payload.IndexOf("path=", StringComparison.Ordinal);
        if (pathIndex >= 0)
        {
            // path= runs to the end of the payload, so "path=a.txt size=10" gives path "a.txt
            // size=10" and size 10.
            path = payload[(pathIndex + "path=".Length)..].Trim();
        }
        else if (pathIsTrailing && size.HasValue)
        {
            // `size=<n> <path>`: everything after the size token is the path.
            int sizeStart = payload.IndexOf("size=", StringComparison.Ordinal);
            string tail = payload[(sizeStart + "size=".Length)..];
            int space = tail.IndexOf(' ');
            // A size token with nothing after it gives an empty path, as in "size=2048".
            path = space < 0 ? string.Empty : tail[(space + 1)..].Trim();
        }
        else
        {
            // The fallback keeps the whole payload, size token included.
            path = payload.Trim();
        }

        return (path, size);
    }

    private static string Compose(string glyph, string verb, string path, string? folder, long? size)
    {
        // TrimEnd drops the trailing spaces left by an empty path.
        string row = $"{glyph} {verb}  {path}".TrimEnd();
        if (!string.IsNullOrWhiteSpace(folder))
        {
            row += Separator + Loc.TF("Activity_FolderTag", folder!);
        }

        // A size of zero or below is never shown.
        if (size is > 0)
        {
            row += Separator + LauncherHelpers.FormatBytes(size.Value);
        }

        return row;
    }
}
