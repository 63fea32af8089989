namespace VellaTor.Core.NetworkFallback;

/// <summary>
/// Session files name the relay that issued them. Files from builds that did not record it, or
/// written while failed over to the mirror, are adopted to the official primary relay when one is
/// configured.
/// </summary>
public static class LegacySessionIssuer
{
    public static string AdoptedIssuer =>
        Environment.GetEnvironmentVariable(RelayFallbackEndpoints.PrimaryOriginVariable)?.Trim().TrimEnd('/') ?? string.Empty;

    public static bool NeedsAdoption(string? issuer)
    {
        if (!Uri.TryCreate(AdoptedIssuer, UriKind.Absolute, out _)) return false;
        return string.IsNullOrWhiteSpace(issuer)
            || (Uri.TryCreate(issuer, UriKind.Absolute, out var uri) && RelayFallbackEndpoints.IsSyncFallbackUri(uri));
    }
}
