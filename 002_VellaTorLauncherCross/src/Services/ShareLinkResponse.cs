namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The relay's answer to POST /share-links: the link id, the public token of its URL and when it
/// expires. The end-to-end key stays client-side in <see cref="E2eFragment"/> (the URL fragment).
/// </summary>
internal sealed record ShareLinkResponse(string Id, string Token, DateTimeOffset ExpiresAtUtc)
{
    /// <summary>The "#k=…" fragment carrying the file key; never sent to the relay.</summary>
    public string? E2eFragment { get; init; }
}
