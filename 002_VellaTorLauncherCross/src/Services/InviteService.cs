using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The relay's answer to a membership accept: the member's role in the folder.</summary>
public sealed record MembershipAcceptResponse(string FolderId, string Role);

/// <summary>
/// Folder invites and memberships on the relay:
/// POST /api/invites/create-v3 (<see cref="CreateInviteRequest"/>),
/// GET /api/invites/{id}/preview → {scope, folderDisplayName, createdByDeviceName},
/// POST /folders/{id}/members/{userId}/accept → {folderId, role},
/// DELETE /folders/{id}/members/{userId} (leave),
/// POST /v1/devices/revoke {deviceId, reason}.
/// Every call answers an <see cref="InviteResult{T}"/>; refusals map to <see cref="InviteFailureReason"/>.
/// </summary>
public sealed class InviteService
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly string _apiBase;
    private readonly string _defaultToken;
    private readonly Action<string> _log;

    /// <param name="serverUrl">The relay the calls go to.</param>
    /// <param name="defaultToken">The bearer used when a call is given none (empty: calls must pass one).</param>
    /// <param name="log">User log lines about refusals.</param>
    public InviteService(string serverUrl, string defaultToken, Action<string> log)
    {
        _apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        _defaultToken = defaultToken;
        _log = log;
    }

    /// <summary>Creates an invite link for a folder (scope "folder", or "account" for linking a device).</summary>
    public Task<InviteResult<CreateInviteResponse>> CreateInviteAsync(
        string folderId, string deviceId, string deviceName, int expiresInMinutes, string? email, string? scope,
        string accessToken, string? role = null, CancellationToken cancellationToken = default)
        => SendAsync<CreateInviteResponse>(HttpMethod.Post, "/api/invites/create-v3",
            new CreateInviteRequest(folderId, deviceId, deviceName, expiresInMinutes, email, Scope: scope, Role: role),
            accessToken, cancellationToken);

    /// <summary>What an invite opens, read before it is accepted.</summary>
    public Task<InviteResult<InvitePreviewResponse>> GetInvitePreviewAsync(string inviteId, CancellationToken cancellationToken)
        => SendAsync<InvitePreviewResponse>(HttpMethod.Get, "/api/invites/" + Uri.EscapeDataString(inviteId) + "/preview",
            null, null, cancellationToken);

    /// <summary>Accepts this account's pending membership of a folder; the answer names the granted role.</summary>
    public Task<InviteResult<MembershipAcceptResponse>> AcceptMembershipAsync(
        string folderId, string userId, string accessToken, CancellationToken cancellationToken)
        => SendAsync<MembershipAcceptResponse>(HttpMethod.Post,
            "/folders/" + Uri.EscapeDataString(folderId) + "/members/" + Uri.EscapeDataString(userId) + "/accept",
            new { }, accessToken, cancellationToken);

    /// <summary>Leaves a folder someone else owns.</summary>
    public Task<InviteResult<JsonElement>> LeaveFolderAsync(
        string folderId, string userId, string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Delete,
            "/folders/" + Uri.EscapeDataString(folderId) + "/members/" + Uri.EscapeDataString(userId),
            null, accessToken, cancellationToken);

    /// <summary>Removes a device from the account (sign-out, re-home).</summary>
    public Task<InviteResult<JsonElement>> RevokeDeviceAsync(
        string deviceId, string reason, string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/v1/devices/revoke", new { deviceId, reason }, accessToken, cancellationToken);

    private async Task<InviteResult<T>> SendAsync<T>(
        HttpMethod method, string path, object? payload, string? accessToken, CancellationToken ct)
    {
        if (!Uri.TryCreate(_apiBase + path, UriKind.Absolute, out var uri))
            return InviteResult<T>.Fail(InviteFailureReason.TransportUnavailable, "The relay address is not valid.");
        var bearer = string.IsNullOrWhiteSpace(accessToken) ? _defaultToken : accessToken;
        using var http = ClientVersionInfo.CreateGuardedClient();
        http.Timeout = RequestTimeout;
        using var request = new HttpRequestMessage(method, uri);
        if (!string.IsNullOrWhiteSpace(bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (payload is not null) request.Content = JsonContent.Create(payload, options: Web);
        try
        {
            using var response = await http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            if (response.IsSuccessStatusCode)
            {
                var value = JsonSerializer.Deserialize<T>(text.Length == 0 ? "{}" : text, Web);
                return value is null
                    ? InviteResult<T>.Fail(InviteFailureReason.UnexpectedError, "The relay answered without a body.")
                    : InviteResult<T>.Ok(value);
            }
            string? code = null, message = null;
            try
            {
                using var doc = JsonDocument.Parse(text);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    code = doc.RootElement.TryGetProperty("code", out var c) ? c.GetString() : null;
                    message = doc.RootElement.TryGetProperty("error", out var m) ? m.GetString() : null;
                }
            }
            catch (JsonException) { }
            var reason = Classify(response.StatusCode, code);
            _log($"Invite call {method} {path.Split('?')[0]} refused: HTTP {(int)response.StatusCode} {code}");
            return code is null
                ? InviteResult<T>.Fail(reason, message)
                : InviteResult<T>.Fail(reason, message ?? code, code);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return InviteResult<T>.Fail(InviteFailureReason.RequestTimedOut, "The relay did not answer in time.");
        }
        catch (HttpRequestException ex)
        {
            return InviteResult<T>.Fail(InviteFailureReason.ServerUnreachable, ex.Message);
        }
        catch (JsonException ex)
        {
            return InviteResult<T>.Fail(InviteFailureReason.UnexpectedError, ex.Message);
        }
    }

    internal static InviteFailureReason Classify(HttpStatusCode status, string? code) => code switch
    {
        "invite_not_found" => InviteFailureReason.InviteNotFound,
        "invite_expired" => InviteFailureReason.InviteExpired,
        "invite_consumed" => InviteFailureReason.InviteConsumed,
        "invite_revoked" => InviteFailureReason.InviteRevoked,
        "owner_only" => InviteFailureReason.InviteOwnerOnly,
        "folder_not_found" or "folder_gone" => InviteFailureReason.FolderNotFound,
        "not_a_member" or "read_only_member" => InviteFailureReason.FolderAccessDenied,
        "device_owned_by_other_account" => InviteFailureReason.DeviceOwnedByOtherAccount,
        "too_many_active_invites" => InviteFailureReason.TooManyActiveInvites,
        "owner_out_of_seats" => InviteFailureReason.OwnerOutOfSeats,
        _ => status switch
        {
            HttpStatusCode.Unauthorized => InviteFailureReason.AuthRejected,
            HttpStatusCode.Forbidden => InviteFailureReason.RequestDenied,
            HttpStatusCode.NotFound => InviteFailureReason.NotFound,
            HttpStatusCode.Conflict => InviteFailureReason.Conflict,
            HttpStatusCode.Gone => InviteFailureReason.Expired,
            HttpStatusCode.TooManyRequests => InviteFailureReason.RateLimited,
            HttpStatusCode.ServiceUnavailable => InviteFailureReason.ServerBusy,
            HttpStatusCode.GatewayTimeout or HttpStatusCode.RequestTimeout => InviteFailureReason.ServerTimeout,
            _ => InviteFailureReason.HttpFailure,
        },
    };
}
