namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The relay's answer to POST /share-links: the link id, the public token of its URL and when it
/// expires. The end-to-end key stays client-side in <see cref="E2eFragment"/> (the URL fragment).
/// </summary>
internal sealed record ShareLinkResponse(string Id, string Token, DateTimeOffset ExpiresAtUtc)
{
    /// <summary>The "#k=…" fragment carrying the file key; never sent to the relay.</summary>
    public string? E2eFragment { get; init; }

    /// <summary>The shared file's own name and plain size (the relay only knows the sealed copy).</summary>
    public string? OriginalFileName { get; init; }

    public long SizeBytes { get; init; }

    /// <summary>The one address the link was made for, or null for a public link.</summary>
    public string? RecipientEmail { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }
}
