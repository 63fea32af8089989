namespace VellaTor.Core.Sync;

/// <summary>A file that arrived from another member, as the launcher records and shows it.</summary>
public static class InboundFileNotice
{
    private const string Prefix = "[sync][INBOUND] received ";

    /// <summary>
    /// The agent's output line for a file it wrote into the folder from the relay: its version,
    /// sender and path, each URI-escaped so the fields stay apart.
    /// </summary>
    public static string Format(string relativePath, int version, string? sender) =>
        $"{Prefix}v={version} by={(string.IsNullOrWhiteSpace(sender) ? "-" : Uri.EscapeDataString(sender))} path={Uri.EscapeDataString(relativePath)}";

    /// <summary>Reads a line written by <see cref="Format"/>; false for any other line.</summary>
    public static bool TryParse(string? line, out string relativePath, out int version, out string? sender)
    {
        relativePath = string.Empty;
        version = 0;
        sender = null;
        if (line is null) return false;
        var start = line.IndexOf(Prefix, StringComparison.Ordinal);
        if (start < 0) return false;
        var fields = line[(start + Prefix.Length)..].Trim().Split(' ');
        if (fields.Length != 3 || !fields[0].StartsWith("v=", StringComparison.Ordinal)
            || !fields[1].StartsWith("by=", StringComparison.Ordinal) || !fields[2].StartsWith("path=", StringComparison.Ordinal)
            || !int.TryParse(fields[0][2..], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out version))
            return false;
        try
        {
            relativePath = Uri.UnescapeDataString(fields[2][5..]);
            sender = fields[1] == "by=-" ? null : CleanDisplayName(Uri.UnescapeDataString(fields[1][3..]));
        }
        catch (UriFormatException) { return false; }
        return relativePath.Length > 0;
    }

    /// <summary>
    /// The sender's name as it may be shown: control and format characters (bidi overrides,
    /// zero-width marks, line breaks) dropped, runs of whitespace collapsed, trimmed; null when
    /// nothing is left.
    /// </summary>
    public static string? CleanDisplayName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        var sb = new System.Text.StringBuilder(name.Length);
        foreach (var c in name)
        {
            if (char.IsWhiteSpace(c))
            {
                if (sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
            }
            else if (!char.IsControl(c) && System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format)
            {
                sb.Append(c);
            }
        }
        var cleaned = sb.ToString().Trim();
        return cleaned.Length == 0 ? null : cleaned;
    }
}
