namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The expired-licence line: a translated description, then the separator, then the technical
/// detail, so the description can be re-translated while the detail is kept.
/// </summary>
internal static class LicenseTokenErrorCopy
{
    internal const string ExpiredDetailSeparator = " — ";

    internal static string Compose(string description, string detail) =>
        string.IsNullOrWhiteSpace(detail) ? description : description + ExpiredDetailSeparator + detail.Trim();

    /// <summary>The text after the first separator, or null when there is none or it is blank.</summary>
    internal static string? TryExtractDetail(string text, string separator)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(separator)) return null;
        var at = text.IndexOf(separator, StringComparison.Ordinal);
        if (at < 0) return null;
        var detail = text[(at + separator.Length)..].Trim();
        return detail.Length == 0 ? null : detail;
    }
}
