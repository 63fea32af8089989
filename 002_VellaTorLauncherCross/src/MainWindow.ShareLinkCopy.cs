namespace VellaTor.Launcher.Cross;

// Share-link helpers of the drop and revoke paths.
public partial class MainWindow
{
    /// <summary>How copying a share link to the clipboard ended.</summary>
    internal enum ShareLinkCopyResult
    {
        Copied,
        // Screen-capture protection kept the clipboard closed.
        CaptureBlocked,
        Failed,
    }

    /// <summary>The host of an absolute http(s) URL, lower-cased; null for anything else.</summary>
    internal static string? TryGetHostnameFromUrl(string? url) =>
        Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
        && !string.IsNullOrWhiteSpace(uri.Host)
            ? uri.IdnHost.ToLowerInvariant()
            : null;
}
