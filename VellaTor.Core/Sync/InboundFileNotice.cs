namespace VellaTor.Core.Sync;

/// <summary>A file that arrived from another member, as the launcher records and shows it.</summary>
public static class InboundFileNotice
{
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
