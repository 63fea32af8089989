using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Which account, device and relay a set of own keys belongs to. Two bindings are the same custody
/// partition exactly when they compare equal.
/// </summary>
internal sealed record MacOwnKeyBinding
{
    public MacOwnKeyBinding(string accountId, string? deviceId, string serverUrl)
    {
        AccountId = accountId?.Trim() ?? "";
        DeviceId = deviceId?.Trim() ?? "";
        ServerUrl = serverUrl?.Trim().TrimEnd('/') ?? "";
    }

    public string AccountId { get; }
    public string DeviceId { get; }
    /// <summary>The server URL as settings hold it, trimmed and without a trailing slash.</summary>
    public string ServerUrl { get; }

    /// <summary>The account id as the relay issues it: lowercase hex.</summary>
    public string AccountIdHex => AccountId.ToLowerInvariant();

    /// <summary>The API base every request of this binding goes to.</summary>
    public string RequestOrigin => RelayEndpointResolver.ResolveApiBaseUrl(ServerUrl);

    public bool IsValid =>
        AccountId.Length > 0 && AccountId.All(Uri.IsHexDigit)
        && DeviceId.Length > 0
        && Uri.TryCreate(RequestOrigin, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";

    /// <summary>The custody partition: a digest of account, device and request origin.</summary>
    public string PartitionId => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes(AccountIdHex + "\n" + DeviceId + "\n" + RequestOrigin))).ToLowerInvariant();

    /// <summary>True when a server URL resolves to this binding's request origin.</summary>
    public bool AllowsRequestOrigin(string? serverUrl)
        => IsValid && string.Equals(RelayEndpointResolver.ResolveApiBaseUrl(serverUrl?.Trim().TrimEnd('/')),
            RequestOrigin, StringComparison.OrdinalIgnoreCase);

    /// <summary>The binding the saved settings give for this account and device, or null when they name another.</summary>
    public static MacOwnKeyBinding? FromSettings(LauncherSettings? settings, string? accountId, string? deviceId)
    {
        if (settings is null || string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(deviceId)
            || settings.UserId != accountId || settings.DeviceId != deviceId)
            return null;
        return new MacOwnKeyBinding(accountId, deviceId, settings.ServerUrl ?? "");
    }
}
