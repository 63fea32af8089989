namespace VellaTor.Agent;

/// <summary>
/// Upload features a relay advertises on <c>/version</c>. A feature counts only once the relay named it;
/// an unknown or silent relay gets plain uploads.
/// </summary>
internal static class RelayServerCapabilities
{
    /// <summary>Delta frames against an end-to-end encrypted lineage base.</summary>
    internal static bool SupportsE2eLineageDelta(string serverUrl) => Advertises(serverUrl, "e2e-lineage-delta");

    /// <summary>Chunked upload sessions carrying an end-to-end encrypted payload.</summary>
    internal static bool SupportsEncryptedSessionUpload(string serverUrl) => Advertises(serverUrl, "encrypted-session-upload");

    private static bool Advertises(string serverUrl, string capability)
        => RelayUploadLimitDiscovery.Capabilities(serverUrl)?.Contains(capability) == true;
}
