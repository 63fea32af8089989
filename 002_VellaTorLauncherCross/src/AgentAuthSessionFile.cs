using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Stored identity context of the agent clipboard-sync service: its access
/// and refresh tokens with their expiry times, plus the optional device,
/// owning account and server the session belongs to.
/// </summary>
/// <param name="OwnerUserId">
/// The account that owns this credential, or <c>null</c> when it is not known.
/// </param>
/// <param name="ServerUrl">The server the credential was issued by, or
/// <c>null</c> when it is not recorded.</param>
public sealed record AgentAuthSessionFile(
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc,
    string? DeviceId = null,
    string? OwnerUserId = null,
    string? ServerUrl = null);
