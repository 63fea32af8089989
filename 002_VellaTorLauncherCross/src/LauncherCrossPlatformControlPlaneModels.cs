/*
 * Data records exchanged with the control plane: listing pending join requests, consuming an
 * invite (which yields a registered device with its access and refresh tokens), and revoking
 * invites or devices with a reason.
 */
namespace VellaTor.Launcher.Cross;

public sealed record PendingJoinRequestsResponse(
    IReadOnlyList<PendingJoinRequest> Requests);

public sealed record ConsumeInviteDeviceResponse(
    string DeviceId,
    string UserId,
    string DeviceName,
    string Platform,
    DateTimeOffset RegisteredAtUtc,
    DateTimeOffset LastSeenAtUtc,
    bool Revoked,
    string AccessToken,
    DateTimeOffset AccessTokenExpiresAtUtc,
    string RefreshToken,
    DateTimeOffset RefreshTokenExpiresAtUtc);

internal sealed record RevokeInviteRequest(string Reason);

public sealed record RevokeInviteResponse(string Status, string InviteId);

internal sealed record RevokeDeviceRequest(string Reason)
{
    /// <summary>The device to revoke (POST /v1/devices/revoke names it in the body).</summary>
    public RevokeDeviceRequest(string deviceId, string reason) : this(reason) => DeviceId = deviceId;

    /// <summary>
    /// Stays null when built with the single-argument primary constructor; only the two-argument
    /// constructor sets it.
    /// </summary>
    public string? DeviceId { get; init; }
}

/// <summary>
/// The key-rotation and quarantine fields default to false and null, so a response can be built
/// from the first four values alone.
/// </summary>
public sealed record RevokeDeviceResponse(
    string Status,
    string DeviceId,
    string Reason,
    DateTimeOffset Utc,
    bool ContactKeysRotated = false,
    string? ContactKeysRotationRefused = null,
    DateTimeOffset? QuarantineEndsAtUtc = null)
{
    /// <summary>How many devices the revoke removed, when the relay says.</summary>
    public int? Revoked { get; init; }
}
