using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>The relay's answer to a membership accept: the member's role in the folder.</summary>
public sealed record MembershipAcceptResponse(string FolderId, string Role);

/// <summary>
/// Folder invites and memberships on the relay:
/// POST /api/invites/create-v3 (<see cref="CreateInviteRequest"/>),
/// GET /api/invites/{id}/preview → {scope, folderDisplayName, createdByDeviceName},
/// POST /folders/{id}/members/{userId}/accept → {folderId, role},
/// DELETE /folders/{id}/members/{userId} (leave),
/// POST /v1/devices/revoke {deviceId, reason};
/// GET /api/invites/{id}?secret= (resolve), POST /api/invites/{id}/consume|envelope|revoke,
/// GET /folders/{id}/invites|devices, PUT /folders/{id}/members/{userId}/role, GET /me/devices,
/// PUT /devices/{id}/clipboard, and the account-link requests under /api/join-requests.
/// Every call answers an <see cref="InviteResult{T}"/>; refusals map to <see cref="InviteFailureReason"/>.
/// </summary>
public sealed class InviteService
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly string _apiBase;
    private readonly string _defaultToken;
    private readonly Action<string> _log;
    private readonly string? _deviceId;

    /// <param name="serverUrl">The relay the calls go to.</param>
    /// <param name="defaultToken">The bearer used when a call is given none (empty: calls must pass one).</param>
    /// <param name="log">User log lines about refusals.</param>
    /// <param name="deviceId">Sent as X-Device-Id when given.</param>
    public InviteService(string serverUrl, string defaultToken, Action<string> log, string? deviceId = null)
    {
        _apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        _defaultToken = defaultToken;
        _log = log;
        _deviceId = deviceId;
    }

    /// <summary>The relay API base the calls go to.</summary>
    public string ServerUrl => _apiBase;

    /// <summary>
    /// Creates an invite link for a folder (scope "folder", or "account" for linking a device).
    /// <paramref name="role"/> is a shareable folder role (ContactFolderVocabulary.ToShareableWireRole);
    /// it goes out in the invite's own vocabulary (<see cref="ToInviteWireRole"/>).
    /// </summary>
    public Task<InviteResult<CreateInviteResponse>> CreateInviteAsync(
        string folderId, string deviceId, string deviceName, int expiresInMinutes, string? email = null, string? scope = null,
        string accessToken = "", string? role = null, CancellationToken cancellationToken = default, bool forceRefresh = false)
        => SendAsync<CreateInviteResponse>(HttpMethod.Post, "/api/invites/create-v3",
            new CreateInviteRequest(folderId, deviceId, deviceName, expiresInMinutes, email, Scope: scope, Role: ToInviteWireRole(role)),
            accessToken, cancellationToken, noCache: forceRefresh);

    /// <summary>
    /// The invite's role (`downloader | sender`, CreateInviteRequest.Role) for a shareable folder role:
    /// an editor ("member") sends, a reader ("viewer") downloads; null stays null (the relay's default).
    /// </summary>
    internal static string? ToInviteWireRole(string? shareableRole)
        => ContactFolderVocabulary.ParseRole(shareableRole ?? string.Empty) switch
        {
            FolderRole.Editor => "sender",
            FolderRole.Reader => "downloader",
            _ => shareableRole,
        };

    /// <summary>
    /// Creates an invite of a grant type ("account" links a device) for the account bearer, or for
    /// a bootstrap token when no bearer is given. forceRefresh asks the relay for a fresh issue.
    /// </summary>
    public Task<InviteResult<CreateInviteResponse>> CreateInviteAsync(
        string folderId, string deviceId, string deviceName, int expiresInMinutes, string? bootstrapToken,
        string grantType, string accessToken, bool forceRefresh, CancellationToken cancellationToken = default)
        => CreateInviteAsync(folderId, deviceId, deviceName, expiresInMinutes, scope: grantType,
            accessToken: string.IsNullOrWhiteSpace(accessToken) ? bootstrapToken ?? string.Empty : accessToken,
            cancellationToken: cancellationToken, forceRefresh: forceRefresh);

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

    /// <summary>
    /// Reads an invite link before it is spent. A link already used answers status "already_used"
    /// (with the relay's reason code) rather than a failure, so a timed-out consume can be replayed.
    /// </summary>
    public async Task<InviteResult<ResolveInviteResponse>> ResolveInviteAsync(
        string inviteId, string inviteSecret, CancellationToken cancellationToken = default, string? deviceId = null)
    {
        var path = "/api/invites/" + Uri.EscapeDataString(inviteId) + "?secret=" + Uri.EscapeDataString(inviteSecret ?? string.Empty)
            + (string.IsNullOrWhiteSpace(deviceId) ? string.Empty : "&deviceId=" + Uri.EscapeDataString(deviceId));
        var result = await SendAsync<ResolveInviteResponse>(HttpMethod.Get, path, null, null, cancellationToken);
        return !result.IsSuccess && result.FailureReason == InviteFailureReason.InviteConsumed
            ? InviteResult<ResolveInviteResponse>.Ok(new ResolveInviteResponse("already_used", inviteId, ReasonCode: result.ReasonCode))
            : result;
    }

    /// <summary>
    /// Spends the invite: this device joins the folder (or the inviter's account). A joining
    /// account's bearer is sent when known; without it the relay makes a new account.
    /// </summary>
    public Task<InviteResult<ConsumeInviteResponse>> ConsumeInviteAsync(
        string inviteId, string inviteSecret, string deviceName, string deviceId, string? e2ePublicKey,
        string? joiningUserId, string? accessToken, CancellationToken cancellationToken = default)
        => SendAsync<ConsumeInviteResponse>(HttpMethod.Post, "/api/invites/" + Uri.EscapeDataString(inviteId) + "/consume",
            new { secret = inviteSecret, deviceId, deviceName, platform = ClientPlatformName(), e2ePublicKey, userId = joiningUserId },
            string.IsNullOrWhiteSpace(accessToken) ? null : accessToken, cancellationToken);

    /// <summary>Attaches the sealed folder key to an invite created before the key was wrapped.</summary>
    public Task<InviteResult<JsonElement>> SetInviteEnvelopeAsync(
        string inviteId, string ciphertext, string nonce, string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/invites/" + Uri.EscapeDataString(inviteId) + "/envelope",
            new SetInviteEnvelopeRequest(ciphertext, nonce), accessToken, cancellationToken);

    /// <summary>Withdraws an invite that was not used yet.</summary>
    public Task<InviteResult<JsonElement>> RevokeInviteAsync(
        string inviteId, string reason, string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/invites/" + Uri.EscapeDataString(inviteId) + "/revoke",
            new RevokeInviteRequest(reason), accessToken, cancellationToken);

    /// <summary>The folder's invites still open.</summary>
    public Task<InviteResult<PendingInvitesResponse>> ListPendingInvitesAsync(
        string folderId, string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<PendingInvitesResponse>(HttpMethod.Get, "/folders/" + Uri.EscapeDataString(folderId) + "/invites",
            null, accessToken, cancellationToken);

    /// <summary>The devices syncing the folder; <paramref name="forceRefresh"/> asks past any cache.</summary>
    public Task<InviteResult<FolderDevicesResponse>> GetFolderDevicesAsync(
        string folderId, string accessToken, CancellationToken cancellationToken = default, bool forResync = false, bool forceRefresh = false)
        => SendAsync<FolderDevicesResponse>(HttpMethod.Get,
            "/folders/" + Uri.EscapeDataString(folderId) + "/devices" + (forResync ? "?purpose=resync" : string.Empty),
            null, accessToken, cancellationToken, noCache: forceRefresh);

    /// <summary>This account's devices; <paramref name="forceRefresh"/> asks past any cache.</summary>
    public Task<InviteResult<AccountDevicesResponse>> GetMyDevicesAsync(
        string accessToken, CancellationToken cancellationToken = default, bool forceRefresh = false)
        => SendAsync<AccountDevicesResponse>(HttpMethod.Get, "/me/devices", null, accessToken, cancellationToken, noCache: forceRefresh);

    /// <summary>Changes a member's role in a folder the caller owns.</summary>
    public Task<InviteResult<JsonElement>> UpdateFolderMemberRoleAsync(
        string folderId, string userId, string role, string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Put,
            "/folders/" + Uri.EscapeDataString(folderId) + "/members/" + Uri.EscapeDataString(userId) + "/role",
            new { role }, accessToken, cancellationToken);

    /// <summary>
    /// Turns clipboard sharing on or off for one of the account's devices; the answer is the
    /// relay's time of the change (ms). With <paramref name="requireE2eReady"/>, switching on is
    /// refused while the device has no published encryption key.
    /// </summary>
    public async Task<InviteResult<long>> SetDeviceClipboardAsync(
        string deviceId, bool enabled, string accessToken, CancellationToken cancellationToken, bool requireE2eReady)
    {
        var result = await SendAsync<JsonElement>(HttpMethod.Put, "/devices/" + Uri.EscapeDataString(deviceId) + "/clipboard",
            new { enabled, requireE2eReady }, accessToken, cancellationToken);
        if (!result.IsSuccess) return Relay<long>(result);
        return InviteResult<long>.Ok(result.Value.ValueKind == JsonValueKind.Object
            && result.Value.TryGetProperty("updatedAtMs", out var stamp) && stamp.TryGetInt64(out var ms) ? ms : 0);
    }

    /// <summary>
    /// Reads an invite link: a vellator:// or pelverel:// link, or a web link, carrying the invite id
    /// and secret in its query (<c>id</c>, <c>secret</c>) and an optional wrap secret as <c>k=</c>.
    /// </summary>
    public static bool TryParseInviteLink(string? input, out ParsedInviteLink? parsed)
    {
        parsed = null;
        var text = (input ?? string.Empty).Trim();
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme is not ("vellator" or "pelverel" or "https" or "http")) return false;
        var fields = ParseFields(uri.Query.TrimStart('?'));
        foreach (var (key, value) in ParseFields(uri.Fragment.TrimStart('#'))) fields.TryAdd(key, value);
        if (!fields.TryGetValue("id", out var id) || !fields.TryGetValue("secret", out var secret)
            || string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(secret))
            return false;
        parsed = new ParsedInviteLink(id, secret, fields.TryGetValue("k", out var wrap) && wrap.Length > 0 ? wrap : null);
        return true;
    }

    /// <summary>An "already used" answer that means the join request was declined, not spent.</summary>
    public static bool IsDeclinedResolve(ResolveInviteResponse resolved) =>
        resolved.ReasonCode is "declined" or "request_declined" or "join_request_denied";

    /// <summary>The membership the consume created still waits for this account to accept it.</summary>
    public static bool NeedsImmediateMembershipAccept(string? membershipStatus) =>
        string.Equals(membershipStatus, "pending", StringComparison.OrdinalIgnoreCase);

    /// <summary>The relay lists this device among the folder's live devices.</summary>
    public static bool JoinLandedServerSide(InviteResult<FolderDevicesResponse> folderDevices, string deviceId) =>
        folderDevices.IsSuccess && folderDevices.Value?.Devices.Any(device =>
            !device.IsRevoked && string.Equals(device.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)) == true;

    /// <summary>Account-link requests waiting for this account's decision.</summary>
    public Task<InviteResult<PendingJoinRequestsResponse>> ListPendingJoinRequestsAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<PendingJoinRequestsResponse>(HttpMethod.Get, "/api/join-requests", null, accessToken, cancellationToken, noCache: true);

    /// <summary>The joining device's view of its request; an approved one carries the device session.</summary>
    public Task<InviteResult<JoinApprovalPollResponse>> PollJoinRequestAsync(string joinRequestId, string pollToken, CancellationToken cancellationToken = default)
        => SendAsync<JoinApprovalPollResponse>(HttpMethod.Get,
            "/api/join-requests/" + Uri.EscapeDataString(joinRequestId) + "?pollToken=" + Uri.EscapeDataString(pollToken ?? string.Empty),
            null, null, cancellationToken, noCache: true);

    public async Task<InviteResult<bool>> ApproveJoinRequestAsync(string joinRequestId, string accessToken, CancellationToken cancellationToken = default)
        => AsDone(await SendAsync<JsonElement>(HttpMethod.Post, "/api/join-requests/" + Uri.EscapeDataString(joinRequestId) + "/approve",
            new { }, accessToken, cancellationToken));

    public async Task<InviteResult<bool>> DenyJoinRequestAsync(string joinRequestId, string accessToken, CancellationToken cancellationToken = default)
        => AsDone(await SendAsync<JsonElement>(HttpMethod.Post, "/api/join-requests/" + Uri.EscapeDataString(joinRequestId) + "/deny",
            new { }, accessToken, cancellationToken));

    /// <summary>Withdraws this device's request; the answer is the request's status after it ("cancelled", or "approved" when approval came first).</summary>
    public async Task<InviteResult<string>> CancelJoinRequestAsync(string joinRequestId, string pollToken, string deviceId, CancellationToken cancellationToken = default)
    {
        var result = await SendAsync<JsonElement>(HttpMethod.Post, "/api/join-requests/" + Uri.EscapeDataString(joinRequestId) + "/cancel",
            new { pollToken, deviceId }, null, cancellationToken);
        if (!result.IsSuccess) return Relay<string>(result);
        return InviteResult<string>.Ok(result.Value.ValueKind == JsonValueKind.Object && result.Value.TryGetProperty("status", out var status)
            ? status.GetString() ?? string.Empty
            : string.Empty);
    }

    /// <summary>Withdraws a device the relay registered on approval but this device never adopted.</summary>
    public Task<InviteResult<bool>> AbandonJoinDeviceAsync(string joinRequestId, string pollToken, string deviceId, string ownerUserId, CancellationToken cancellationToken = default)
        => SendAsync<JsonElement>(HttpMethod.Post, "/api/join-requests/" + Uri.EscapeDataString(joinRequestId) + "/abandon-device",
            new { pollToken, deviceId, ownerUserId }, null, cancellationToken).ContinueWith(task => AsDone(task.Result), TaskScheduler.Default);

    /// <summary>
    /// This device asks the account's other devices for its keys (a key request, made with its own
    /// session); an open request of the same device and key comes back with reused true.
    /// </summary>
    public Task<InviteResult<KeyRequestCreated>> CreateKeyRequestAsync(string accessToken, string folderId, string deviceId,
        string deviceName, string platform, string e2ePublicKey, CancellationToken cancellationToken = default)
        => SendAsync<KeyRequestCreated>(HttpMethod.Post, "/api/join-requests/key-request",
            new { folderId, deviceId, deviceName, platform, e2ePublicKey }, accessToken, cancellationToken);

    /// <summary>A one-time nonce that binds a following own-request read to this moment.</summary>
    public Task<InviteResult<ApprovalNonce>> GetApprovalNonceAsync(string accessToken, CancellationToken cancellationToken = default)
        => SendAsync<ApprovalNonce>(HttpMethod.Post, "/api/join-requests/nonce", new { }, accessToken, cancellationToken);

    /// <summary>
    /// Denies a join request; with a <paramref name="withdrawal"/> it is this device withdrawing its
    /// own key request (matched by device or key), else the account's decision with an optional reason.
    /// </summary>
    internal async Task<InviteResult<bool>> DenyAsync(string joinRequestId, string accessToken, string? reason, string? deviceId,
        ContactClipboard.OwnKeyRequestWithdrawal? withdrawal, CancellationToken cancellationToken = default)
        => withdrawal is null
            ? AsDone(await SendAsync<JsonElement>(HttpMethod.Post, "/api/join-requests/" + Uri.EscapeDataString(joinRequestId) + "/deny",
                new { reason }, accessToken, cancellationToken))
            : AsDone(await SendAsync<JsonElement>(HttpMethod.Post, "/api/join-requests/" + Uri.EscapeDataString(joinRequestId) + "/withdraw",
                new { deviceId = deviceId ?? withdrawal.DeviceId, e2ePublicKey = withdrawal.E2ePublicKey }, accessToken, cancellationToken));

    /// <summary>This device's own key request as the relay holds it: pending, approved, denied or cancelled.</summary>
    public Task<InviteResult<OwnKeyRequestStatus>> GetOwnKeyRequestAsync(string joinRequestId, string accessToken, CancellationToken cancellationToken = default,
        string? nonce = null)
        => SendAsync<OwnKeyRequestStatus>(HttpMethod.Get, "/api/join-requests/" + Uri.EscapeDataString(joinRequestId) + "/own"
            + (nonce is null ? string.Empty : "?nonce=" + Uri.EscapeDataString(nonce)),
            null, accessToken, cancellationToken, noCache: true);

    /// <summary>Withdraws one of this device's own key requests.</summary>
    public async Task<InviteResult<bool>> WithdrawOwnKeyRequestAsync(string joinRequestId, string deviceId, string accessToken,
        CancellationToken cancellationToken = default)
        => AsDone(await SendAsync<JsonElement>(HttpMethod.Post, "/api/join-requests/" + Uri.EscapeDataString(joinRequestId) + "/withdraw",
            new { deviceId }, accessToken, cancellationToken));

    private static InviteResult<bool> AsDone(InviteResult<JsonElement> result) =>
        result.IsSuccess ? InviteResult<bool>.Ok(true) : Relay<bool>(result);

    private static InviteResult<T> Relay<T>(InviteResult<JsonElement> failed) =>
        failed.ReasonCode is { } code
            ? InviteResult<T>.Fail(failed.FailureReason, failed.ErrorMessage ?? code, code)
            : InviteResult<T>.Fail(failed.FailureReason, failed.ErrorMessage);

    /// <summary>The device whose join request was dismissed because it was removed from the account.</summary>
    public static string RequesterRevokedMessage(string? joiningDeviceName) =>
        Loc.TF("Invite_RequesterRevoked", DeviceLabel(joiningDeviceName));

    public static string LinkExpiredMessage(string? joiningDeviceName) => Loc.TF("Invite_LinkExpired", DeviceLabel(joiningDeviceName));

    public static string LinkGoneMessage(string? joiningDeviceName) => Loc.TF("Invite_LinkGone", DeviceLabel(joiningDeviceName));

    public static string DeviceStillActiveMessage(string? joiningDeviceName) =>
        Loc.TF("Invite_DeviceStillActive", DeviceLabel(joiningDeviceName));

    /// <summary>An approval refused because the request's link is spent, withdrawn or expired: it can never succeed again.</summary>
    public static bool IsLinkGoneApproveRefusal(InviteFailureReason reason) =>
        reason is InviteFailureReason.InviteExpired or InviteFailureReason.InviteConsumed
            or InviteFailureReason.InviteRevoked or InviteFailureReason.InviteNotFound;

    /// <summary>What the approve panel says when an approve or deny did not go through.</summary>
    public static string JoinDecisionFailureMessage(InviteFailureReason reason, bool approve, string? joiningDeviceName) => reason switch
    {
        InviteFailureReason.ServerUnreachable or InviteFailureReason.TransportUnavailable => Loc.T("Main_CannotReachServer"),
        InviteFailureReason.RateLimited => Loc.T("Main_TooManyAttempts"),
        InviteFailureReason.ServerBusy => Loc.T("Main_ServerBusyTryAgain"),
        _ when IsLinkGoneApproveRefusal(reason) => LinkGoneMessage(joiningDeviceName),
        _ => Loc.T(approve ? "Main_ApproveFailed" : "Invite_DenyFailed"),
    };

    /// <summary>A relay code as a telemetry tag: lower-case letters, digits, '-' and '_' only, at most 48 characters.</summary>
    public static string BoundedTelemetryCode(string? code)
    {
        var cleaned = new string((code ?? string.Empty).Trim().ToLowerInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());
        if (cleaned.Length > 48) cleaned = cleaned[..48];
        return cleaned.Length == 0 ? "none" : cleaned;
    }

    private static string DeviceLabel(string? deviceName) =>
        string.IsNullOrWhiteSpace(deviceName) ? Loc.T("Invite_UnnamedDevice") : deviceName.Trim();

    private static Dictionary<string, string> ParseFields(string text)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = pair.Split('=', 2);
            fields.TryAdd(Uri.UnescapeDataString(parts[0]), parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty);
        }
        return fields;
    }

    private static string ClientPlatformName() =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsLinux() ? "linux" : "unknown";

    private async Task<InviteResult<T>> SendAsync<T>(
        HttpMethod method, string path, object? payload, string? accessToken, CancellationToken ct, bool noCache = false)
    {
        if (!Uri.TryCreate(_apiBase + path, UriKind.Absolute, out var uri))
            return InviteResult<T>.Fail(InviteFailureReason.TransportUnavailable, "The relay address is not valid.");
        var bearer = string.IsNullOrWhiteSpace(accessToken) ? _defaultToken : accessToken;
        using var http = ClientVersionInfo.CreateGuardedClient();
        http.Timeout = RequestTimeout;
        using var request = new HttpRequestMessage(method, uri);
        if (!string.IsNullOrWhiteSpace(bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (!string.IsNullOrWhiteSpace(_deviceId)) request.Headers.TryAddWithoutValidation("X-Device-Id", _deviceId);
        if (noCache) request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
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
        "clipboard_e2e_device_not_ready" => InviteFailureReason.ClipboardE2eDeviceNotReady,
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

public sealed record KeyRequestCreated(string JoinRequestId, bool Reused);

public sealed record OwnKeyRequestStatus(string JoinRequestId, string Status, string? DeviceId, string? E2ePublicKey);

public sealed record ApprovalNonce(string? Nonce);
