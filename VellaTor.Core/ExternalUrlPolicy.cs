using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Core;

/// <summary>
/// Which links the app opens in the user's browser: https URLs of trusted hosts (the product's
/// relay once it is in use, registered through <see cref="TrustHost"/>) and loopback http.
/// </summary>
public static class ExternalUrlPolicy
{
    private static readonly ConcurrentDictionary<string, byte> TrustedHosts = new(StringComparer.OrdinalIgnoreCase);

    public static void TrustHost(string host)
    {
        if (!string.IsNullOrWhiteSpace(host)) TrustedHosts[host.Trim().TrimEnd('.')] = 0;
    }

    /// <summary>An absolute https URL without user info, with a host name.</summary>
    public static bool IsStructurallySafeHttps(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && uri.Scheme == Uri.UriSchemeHttps
        && string.IsNullOrEmpty(uri.UserInfo)
        && !string.IsNullOrEmpty(uri.Host);

    public static bool IsTrustedHttpsUrl(string? url) =>
        IsStructurallySafeHttps(url)
        && TrustedHosts.ContainsKey(new Uri(url!).Host.TrimEnd('.'));

    public static bool IsLoopbackHttpUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri)
        && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
        && string.IsNullOrEmpty(uri.UserInfo)
        && (uri.IsLoopback || (IPAddress.TryParse(uri.Host, out var ip) && IPAddress.IsLoopback(ip)));

    /// <summary>Opens an allowed URL in the default browser; refused or failed opens are logged as breadcrumbs.</summary>
    public static bool TryOpen(string url, string context)
    {
        if (!IsTrustedHttpsUrl(url) && !IsLoopbackHttpUrl(url))
        {
            Telemetry.AddBreadcrumb($"external link refused ({context})", "external-url", BreadcrumbLevel.Warning);
            return false;
        }
        try
        {
            var start = OperatingSystem.IsWindows() ? new ProcessStartInfo(url) { UseShellExecute = true }
                : new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { url }, UseShellExecute = false };
            using var _ = Process.Start(start);
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or PlatformNotSupportedException)
        {
            Telemetry.AddBreadcrumb($"external link could not open ({context}): {ex.GetType().Name}", "external-url", BreadcrumbLevel.Warning);
            return false;
        }
    }
}
