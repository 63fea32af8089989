using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>One share link as the relay lists it (GET /share-links), plus this device's resolved local content.</summary>
public sealed record ShareLinkSummary
{
    public string Id { get; init; } = string.Empty;
    /// <summary>The relay's copy of the name; "encrypted-file" for end-to-end encrypted links.</summary>
    public string? OriginalFileName { get; init; }
    public string? Url { get; init; }
    public long SizeBytes { get; init; }
    public bool? HasPrivacySecret { get; init; }
    public DateTimeOffset CreatedAtUtc { get; init; }
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public DateTimeOffset? RevokedAtUtc { get; init; }
    public int DownloadCount { get; init; }
    public int? MaxDownloads { get; init; }
    public string? RecipientEmail { get; init; }
    public string? NoteText { get; init; }
    /// <summary>This account created the link, so an owner copy of its content may exist.</summary>
    public bool CreatorEntry { get; init; }
    /// <summary>The public URL the link was published under, the key the owner copy is sealed to.</summary>
    public string? ExpectedUrl { get; init; }

    /// <summary>Content recovered from the owner copy on this device; never sent by the relay.</summary>
    [JsonIgnore]
    public ShareLinkLocalContent? OwnerCopy { get; init; }
}
