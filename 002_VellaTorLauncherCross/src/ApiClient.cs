using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VellaTor.Launcher.Cross;

/// <summary>A folder the user belongs to.</summary>
/// <param name="DisplayName">User-chosen name; nullable because a folder may
/// have been created without one.</param>
/// <param name="CreatedAtUtc">Creation time reported by the server.</param>
internal sealed record FolderListItem(
    string FolderId,
    string UserId,
    string? DisplayName,
    DateTimeOffset CreatedAtUtc)
{
    /// <summary>The relay offered the folder to this account by itself (not created or joined here).</summary>
    public bool AutoDiscovered { get; init; }
    /// <summary>The owner's devices have not been seen for long enough that a pickup would wait on them.</summary>
    public bool OwnerPracticallyIdle { get; init; }
    /// <summary>When a device last synced the folder; null when the relay does not say.</summary>
    public DateTimeOffset? LastSeenAt { get; init; }
    /// <summary>The relay sent no usable name for the folder.</summary>
    public bool NameUnavailable => string.IsNullOrWhiteSpace(DisplayName);
    /// <summary>Folder and owner ids are present and untrimmed-clean, so the folder may be offered for reconnecting.</summary>
    public bool SafeOfferIdentity =>
        !string.IsNullOrWhiteSpace(FolderId) && FolderId == FolderId.Trim()
        && !string.IsNullOrWhiteSpace(UserId) && UserId == UserId.Trim();
}

/// <summary>
/// Response of the agent clipboard device registration, carrying the
/// device's registration details and its access/refresh tokens.
/// </summary>
/// <param name="AccessTokenExpiresAtUtc">UTC ISO-8601 round-trip string from the server.</param>
/// <param name="RegisteredAtUtc">UTC ISO-8601 round-trip string from the server.</param>
/// <param name="LastSeenAtUtc">UTC ISO-8601 round-trip string from the server.</param>
internal sealed record ClipboardRegistrationResponse(
    string DeviceId,
    string UserId,
    string DeviceName,
    string Platform,
    string? RegisteredAtUtc,
    string? LastSeenAtUtc,
    bool Revoked,
    string? AccessToken,
    string? AccessTokenExpiresAtUtc,
    string? RefreshToken,
    string? RefreshTokenExpiresAtUtc);

/// <summary>
/// Response listing the members of a folder.
/// </summary>
public sealed record FolderMembersResponse(List<FolderMemberDto> Members);
