/*
 * Positional immutable records that carry invite, membership and join-request data; trailing
 * optional parameters default to null, so callers may pass only the leading values.
 */
using System;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Device is required here, while the same type is optional in the polling record.
/// </summary>
public sealed record ConsumeInviteResponse(
    string Status,
    string InviteId,
    string FolderId,
    DateTimeOffset? ConsumedAtUtc,
    ConsumeInviteDeviceResponse Device,
    string? E2eFolderKeyCiphertext = null,
    string? E2eFolderKeyNonce = null,
    string? JoinRequestId = null,
    string? PollToken = null,
    string? MembershipStatus = null);

public sealed record AcceptedMembershipResponse(
    string Status,
    string FolderId,
    string UserId,
    string Role,
    bool AlreadyActive);

/// <summary>
/// Only Status and JoinRequestId must be supplied; the device, folder and key values may be absent.
/// </summary>
public sealed record JoinApprovalPollResponse(
    string Status,
    string JoinRequestId,
    ConsumeInviteDeviceResponse? Device = null,
    string? FolderId = null,
    string? E2eFolderKeyCiphertext = null,
    string? E2eFolderKeyNonce = null,
    string? AccountEmail = null);

/// <summary>
/// BearerBound and IsServerAgent are nullable, so an absent value stays distinct from false.
/// </summary>
public sealed record PendingJoinRequest(
    string JoinRequestId,
    string JoiningDeviceId,
    string JoiningDeviceName,
    string JoiningPlatform,
    DateTimeOffset CreatedAtUtc,
    string? JoiningE2ePublicKey = null,
    bool? BearerBound = null,
    string? InviteId = null,
    bool? IsServerAgent = null);
