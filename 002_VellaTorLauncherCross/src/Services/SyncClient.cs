namespace VellaTor.Launcher.Cross.Services;

/// <summary>The relay's change feed for one account and device.</summary>
internal sealed class SyncClient
{
    private SyncClient(Uri itemsUrl, string? ownerUserId, string deviceId)
    {
        ItemsUrl = itemsUrl;
        OwnerUserId = ownerUserId;
        DeviceId = deviceId;
    }

    public Uri ItemsUrl { get; }
    public string? OwnerUserId { get; }
    public string DeviceId { get; }

    /// <summary>A client for the feed at <paramref name="itemsUrl"/>; throws when it is not an http(s) address or no device is given.</summary>
    public static Task<SyncClient> CreateClientAsync(string itemsUrl, string? ownerUserId, string? deviceId)
    {
        if (!Uri.TryCreate(itemsUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            throw new ArgumentException("The sync feed address is not an http(s) address.", nameof(itemsUrl));
        if (string.IsNullOrWhiteSpace(deviceId))
            throw new ArgumentException("A sync client needs this device's id.", nameof(deviceId));
        return Task.FromResult(new SyncClient(uri, string.IsNullOrWhiteSpace(ownerUserId) ? null : ownerUserId.Trim(), deviceId.Trim()));
    }
}

/// <summary>Relay addresses built from a server URL as settings hold it.</summary>
internal static class ServerUrlBuilder
{
    /// <summary>The relay's change feed (GET /changes).</summary>
    public static string SyncItemsUrl(string server) =>
        RelayEndpointResolver.ResolveApiBaseUrl((server ?? string.Empty).Trim().TrimEnd('/')) + "/changes";
}
