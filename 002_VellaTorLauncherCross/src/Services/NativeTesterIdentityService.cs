using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Relay reads and file hashes behind the native tester identity proofs.</summary>
internal static class NativeTesterIdentityService
{
    // Files larger than this are never hashed for a proof.
    private const long SmallFileLimitBytes = 64L * 1024 * 1024;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);

    internal static HttpClient CreateClient(string accessToken)
    {
        var client = new HttpClient { Timeout = RequestTimeout };
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    /// <summary>
    /// GETs a JSON document; a non-success status or a body that is not JSON gives null. The
    /// device id, when given, goes in X-Device-Id.
    /// </summary>
    internal static async Task<JsonDocument?> FetchJsonAsync(
        HttpClient client, Uri uri, CancellationToken cancellationToken, string? deviceId)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        if (!string.IsNullOrWhiteSpace(deviceId))
            request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) return null;
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        try { return await JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Reads the account from /me/quota and this device from /me/devices. Null when either read
    /// fails, the device is not listed as this device (or is revoked), or stillCurrent turns false.
    /// </summary>
    internal static async Task<(string AccountId, string DeviceId, DateTimeOffset QuotaFetchedAtUtc, DateTimeOffset DevicesFetchedAtUtc)?> FetchAsync(
        string endpoint, string accessToken, string deviceId, Func<bool> stillCurrent, CancellationToken cancellationToken)
    {
        using var client = CreateClient(accessToken);
        var baseUrl = endpoint.TrimEnd('/');
        using var quota = await FetchJsonAsync(client, new Uri(baseUrl + "/me/quota"), cancellationToken, deviceId);
        var quotaAt = DateTimeOffset.UtcNow;
        if (quota is null || !stillCurrent()) return null;
        var accountId = OptionalString(quota.RootElement, "userId");
        if (string.IsNullOrWhiteSpace(accountId)) return null;

        using var devices = await FetchJsonAsync(client, new Uri(baseUrl + "/me/devices"), cancellationToken, deviceId);
        var devicesAt = DateTimeOffset.UtcNow;
        if (devices is null || !stillCurrent()) return null;
        var root = devices.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !string.Equals(OptionalString(root, "userId"), accountId, StringComparison.Ordinal) ||
            !root.TryGetProperty("devices", out var list) || list.ValueKind != JsonValueKind.Array)
            return null;
        foreach (var device in list.EnumerateArray())
        {
            if (!string.Equals(OptionalString(device, "deviceId"), deviceId, StringComparison.Ordinal)) continue;
            var isThis = device.TryGetProperty("isThisDevice", out var t) && t.ValueKind == JsonValueKind.True;
            var revoked = device.TryGetProperty("isRevoked", out var r) && r.ValueKind == JsonValueKind.True;
            return isThis && !revoked ? (accountId, deviceId, quotaAt, devicesAt) : null;
        }
        return null;
    }

    internal static string? OptionalString(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    internal static long? OptionalInt64(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object &&
        element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt64(out var number)
            ? number
            : null;

    /// <summary>Lowercase-hex SHA-256 and length of a regular file up to the small-file limit; null otherwise.</summary>
    internal static async Task<(string Hash, long Size)?> HashSmallFileAsync(string path, CancellationToken cancellationToken)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.LinkTarget is not null || info.Length > SmallFileLimitBytes) return null;
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
            return (Convert.ToHexStringLower(hash), stream.Length);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Hashes the selected canary file only when its length is exactly the expected one, so a
    /// large file is never read under the guard's lock.
    /// </summary>
    internal static NativeTesterCanaryFileBinding? HashCanaryFileSynchronously(string? path, long expectedSizeBytes)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.LinkTarget is not null || info.Length != expectedSizeBytes) return null;
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = SHA256.HashData(stream);
            return stream.Length == expectedSizeBytes
                ? new NativeTesterCanaryFileBinding(info.Name, stream.Length, Convert.ToHexStringLower(hash))
                : null;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// True when path is an existing regular file strictly under root, with no symbolic link on
    /// the way from root to the file.
    /// </summary>
    internal static bool IsPhysicalChildFile(string? root, string? path)
    {
        if (string.IsNullOrWhiteSpace(root) || string.IsNullOrWhiteSpace(path)) return false;
        try
        {
            var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            var fullPath = Path.GetFullPath(path);
            var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            if (!fullPath.StartsWith(fullRoot + Path.DirectorySeparatorChar, comparison)) return false;
            var file = new FileInfo(fullPath);
            if (!file.Exists || file.LinkTarget is not null) return false;
            for (var dir = file.Directory; dir is not null && dir.FullName.Length > fullRoot.Length; dir = dir.Parent)
                if (dir.LinkTarget is not null) return false;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }
}
