using System.Globalization;
using System.Text.RegularExpressions;

namespace VellaTor.Core.Conflicts;

/// <summary>
/// Names conflict copies as siblings of the file they preserve, keeping the extension so the copy
/// still opens in its application: <c>report.conflict-20261213174500.docx</c>, then
/// <c>report.conflict-20261213174500-2.docx</c> and so on while a name is taken. The stamp is the
/// UTC save time, one-second resolution. The agent's built-in exclusion <c>*.conflict-*</c> keeps
/// these copies local: they are never uploaded as new files.
/// </summary>
public static partial class ConflictPathBuilder
{
    public const string StampFormat = "yyyyMMddHHmmss";

    [GeneratedRegex(@"^(?<stem>.+)\.conflict-(?<stamp>\d{14})(?:-(?<n>[2-9]|[1-9]\d+))?(?<ext>\.[^.]+)?$", RegexOptions.CultureInvariant)]
    private static partial Regex ConflictName();

    public static string Build(string targetPath, string stamp, Func<string, bool> exists)
    {
        var directory = Path.GetDirectoryName(targetPath) ?? string.Empty;
        var (stem, extension) = Split(Path.GetFileName(targetPath));
        for (var n = 1; ; n++)
        {
            var name = n == 1 ? $"{stem}.conflict-{stamp}{extension}" : $"{stem}.conflict-{stamp}-{n}{extension}";
            var candidate = Path.Combine(directory, name);
            if (!exists(candidate))
                return candidate;
        }
    }

    /// <summary>Reads a conflict-copy file name back into the original name and its save time.</summary>
    public static bool TryParse(string fileName, out string originalName, out DateTimeOffset? savedAtUtc)
    {
        originalName = string.Empty;
        savedAtUtc = null;
        var match = ConflictName().Match(fileName);
        if (!match.Success)
            return false;
        originalName = match.Groups["stem"].Value + match.Groups["ext"].Value;
        if (DateTime.TryParseExact(match.Groups["stamp"].Value, StampFormat, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var stamp))
            savedAtUtc = new DateTimeOffset(stamp, TimeSpan.Zero);
        return true;
    }

    /// <summary>Dot-files keep their whole name as the stem: <c>.env.conflict-…</c>.</summary>
    private static (string Stem, string Extension) Split(string fileName)
    {
        var extension = Path.GetExtension(fileName);
        var stem = Path.GetFileNameWithoutExtension(fileName);
        return stem.Length == 0 ? (fileName, string.Empty) : (stem, extension);
    }
}
