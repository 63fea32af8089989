using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>This device as it introduces itself when it signs in.</summary>
public sealed record EmailVerifyDeviceInfo(
    string DeviceId,
    string? DeviceName,
    string Platform,
    string? PublicKey,
    IReadOnlyList<string>? RebindableEmptyFolderIds);

/// <summary>The account session a successful sign-in returns.</summary>
public sealed class EmailVerifyOutcome
{
    public required string UserId { get; init; }
    public string? Email { get; init; }
    public required string DeviceId { get; init; }
    public required string AccessToken { get; init; }
    public DateTimeOffset AccessTokenExpiresAtUtc { get; init; }
    public required string RefreshToken { get; init; }
    public DateTimeOffset RefreshTokenExpiresAtUtc { get; init; }

    /// <summary>The relay API base the session belongs to.</summary>
    public required string ServerUrl { get; init; }

    /// <summary>The guest account this sign-in absorbed, when the e-mail was linked to one.</summary>
    public string? LinkedFromUserId { get; init; }

    /// <summary>Folders the relay retired for this device while it moved to the account, each with its replacement.</summary>
    public IReadOnlyList<VellaTor.Core.Auth.RetiredFolderMapping> RetiredFolders { get; init; } = [];

    /// <summary>The account has several device folder profiles and the user must pick one.</summary>
    public bool FolderProfileSelectionRequired { get; init; }
}

/// <summary>Whose sign-in link it is, read before the link is used.</summary>
public sealed record AuthLinkPreview(EmailAuthOutcome Outcome, string? Email, int? HttpStatus);

/// <summary>Proof that this device holds its own key.</summary>
public static class DeviceKeyProofClient
{
    /// <summary>Signs <paramref name="payload"/> with the device key (base64), or null when the device has no key pair yet.</summary>
    public delegate string? ProofFactory(string payload);

    /// <summary>The relay asks another device to approve the new key first.</summary>
    internal const string ApprovalPendingCause = "approval-pending";

    /// <summary>ECDSA P-256 / SHA-256 over the payload's UTF-8 bytes, with the device's own key pair.</summary>
    internal static ProofFactory FromKeyPair(Func<VellaTor.Core.Crypto.DeviceKeyPair?> loadKeyPair) => payload =>
    {
        using var pair = loadKeyPair();
        if (pair is null) return null;
        using var ecdsa = System.Security.Cryptography.ECDsa.Create();
        ecdsa.ImportPkcs8PrivateKey(Convert.FromBase64String(pair.ExportPrivateKeyBase64()), out _);
        return Convert.ToBase64String(ecdsa.SignData(
            System.Text.Encoding.UTF8.GetBytes(payload), System.Security.Cryptography.HashAlgorithmName.SHA256));
    };

    /// <summary>True when a key-publish answer carries "custodyProofRequired": true.</summary>
    internal static async Task<bool> ReadCustodyProofRequiredAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return body.RootElement.ValueKind == JsonValueKind.Object
                   && body.RootElement.TryGetProperty("custodyProofRequired", out var required)
                   && required.ValueKind == JsonValueKind.True;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Posts a signature over "device-custody\n{deviceId}". Null when the relay accepts it;
    /// otherwise the cause: "no-key-pair", <see cref="ApprovalPendingCause"/>, the relay's code, or "http-NNN".
    /// </summary>
    internal static async Task<string?> TryProveCustodyAsync(
        HttpClient http, string serverUrl, string deviceId, ProofFactory proofFactory, CancellationToken cancellationToken)
    {
        var proof = proofFactory("device-custody\n" + deviceId);
        if (proof is null) return "no-key-pair";
        using var response = await http.PostAsJsonAsync(
            serverUrl.TrimEnd('/') + "/me/device-e2e-key/custody-proof",
            new { deviceId, deviceKeyProof = proof },
            cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return null;
        string? code = null;
        try
        {
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            if (body.RootElement.ValueKind == JsonValueKind.Object
                && body.RootElement.TryGetProperty("code", out var value) && value.ValueKind == JsonValueKind.String)
                code = value.GetString();
        }
        catch (JsonException)
        {
        }
        if (code == "approval_required") return ApprovalPendingCause;
        return string.IsNullOrWhiteSpace(code) ? "http-" + (int)response.StatusCode : code;
    }

    internal static bool IsExpectedCustodyProofOutcome(string? cause) =>
        string.Equals(cause, ApprovalPendingCause, StringComparison.Ordinal);
}

/// <summary>
/// E-mail sign-in against the relay: POST /auth/email/start {email, accountIntent} sends a code
/// (and a sign-in link); POST /auth/email/verify {email, code, device…} or POST
/// /auth/email/link/verify {authId, secret, device…} answers the account session;
/// GET /auth/email/link/preview?authId&amp;secret names the link's e-mail. Refusals carry
/// {code} (invalid_code, code_expired, plan_device_limit, existing_device, ...).
/// </summary>
public sealed class EmailAuthClient
{
    private const int DefaultResendCooldownSeconds = 30;
    private readonly string _apiBase;
    private readonly HttpMessageHandler? _handler;

    public EmailAuthClient(string serverUrl, HttpMessageHandler? handler = null)
    {
        _apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        _handler = handler;
    }

    /// <summary>The relay's refusal code of the last failed call.</summary>
    public string? LastErrorCode { get; private set; }

    /// <summary>The HTTP status of the last failed call (null when no answer came).</summary>
    public HttpStatusCode? LastFailureStatus { get; private set; }

    /// <summary>How long the relay asked to wait after the last 429/503.</summary>
    public TimeSpan? LastRetryAfter { get; private set; }

    /// <summary>A relay client that never follows redirects, so a bearer token cannot leave for another host.</summary>
    public static HttpClient CreateStrictRelayClient(HttpMessageHandler? handler = null)
        => handler is null ? ClientVersionInfo.CreateStrictPooledRelayClient() : ClientVersionInfo.CreateGuardedClient(handler);

    /// <summary>Asks for a code. Returns the outcome, the verification id the relay named (if any) and the resend cooldown.</summary>
    public async Task<(EmailAuthOutcome Outcome, string? VerificationId, int CooldownSeconds)> StartAsync(
        string email, TimeSpan timeout, CancellationToken ct, string? accountIntent = null, string? priorOwnerBearer = null)
    {
        var (outcome, body) = await SendAsync(HttpMethod.Post, "/auth/email/start",
            new { email, accountIntent }, priorOwnerBearer, timeout, ct);
        if (outcome != EmailAuthOutcome.Success)
            return (outcome, null, (int)(LastRetryAfter?.TotalSeconds ?? 0));
        var id = Str(body, "verificationId") ?? Str(body, "authId");
        var cooldown = body.TryGetProperty("resendAfterSeconds", out var c) && c.TryGetInt32(out var s) ? s : DefaultResendCooldownSeconds;
        return (EmailAuthOutcome.Success, id, cooldown);
    }

    public Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Value)> VerifyAsync(
        string email, string code, EmailVerifyDeviceInfo device, TimeSpan timeout, CancellationToken ct,
        string? priorOwnerBearer = null, DeviceKeyProofClient.ProofFactory? keyProof = null, string? accountIntent = null)
        => VerifyCoreAsync("/auth/email/verify", email, code, null, null, device, timeout, ct, priorOwnerBearer, keyProof, accountIntent);

    public Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Value)> VerifyByLinkAsync(
        string authId, string secret, EmailVerifyDeviceInfo device, TimeSpan timeout, CancellationToken ct,
        string? priorOwnerBearer = null, DeviceKeyProofClient.ProofFactory? keyProof = null, string? accountIntent = null)
        => VerifyCoreAsync("/auth/email/link/verify", null, null, authId, secret, device, timeout, ct, priorOwnerBearer, keyProof, accountIntent);

    /// <summary>
    /// First-run guest account for this device: POST /auth/anonymous with the device fields. A new
    /// session answers Ok; a device id the relay already knows answers ExistingDevice.
    /// </summary>
    public async Task<(EmailAuthOutcome Outcome, EmailVerifyOutcome? Value)> AnonymousAsync(EmailVerifyDeviceInfo device, TimeSpan timeout)
    {
        var (outcome, value) = await VerifyCoreAsync("/auth/anonymous", null, null, null, null, device, timeout,
            CancellationToken.None, null, null, null);
        return outcome == EmailAuthOutcome.Success ? (EmailAuthOutcome.Ok, value) : (outcome, value);
    }

    public async Task<AuthLinkPreview> PreviewLinkAsync(string authId, string secret, TimeSpan timeout)
    {
        var path = "/auth/email/link/preview?authId=" + Uri.EscapeDataString(authId) + "&secret=" + Uri.EscapeDataString(secret);
        var (outcome, body) = await SendAsync(HttpMethod.Get, path, null, null, timeout, CancellationToken.None);
        return outcome == EmailAuthOutcome.Success
            ? new AuthLinkPreview(Str(body, "email") is not null ? EmailAuthOutcome.Success : EmailAuthOutcome.InvalidResponse, Str(body, "email"), 200)
            : new AuthLinkPreview(outcome, null, (int?)LastFailureStatus);
    }

    private async Task<(EmailAuthOutcome, EmailVerifyOutcome?)> VerifyCoreAsync(
        string path, string? email, string? code, string? authId, string? secret, EmailVerifyDeviceInfo device,
        TimeSpan timeout, CancellationToken ct, string? priorOwnerBearer, DeviceKeyProofClient.ProofFactory? keyProof,
        string? accountIntent)
    {
        // The proof binds this request to the device key: device id and the e-mail or link id.
        var proof = keyProof?.Invoke("email-verify\n" + device.DeviceId + "\n" + (email ?? authId));
        var (outcome, body) = await SendAsync(HttpMethod.Post, path, new
        {
            email, code, authId, secret,
            deviceId = device.DeviceId,
            deviceName = device.DeviceName,
            platform = device.Platform,
            devicePublicKey = device.PublicKey,
            rebindableEmptyFolderIds = device.RebindableEmptyFolderIds,
            deviceKeyProof = proof,
            accountIntent,
        }, priorOwnerBearer, timeout, ct);
        if (outcome != EmailAuthOutcome.Success) return (outcome, null);
        var userId = Str(body, "userId") ?? Str(body, "ownerUserId");
        var access = Str(body, "accessToken");
        var refresh = Str(body, "refreshToken");
        if (userId is null || access is null || refresh is null) return (EmailAuthOutcome.InvalidResponse, null);
        return (EmailAuthOutcome.Success, new EmailVerifyOutcome
        {
            UserId = userId,
            Email = Str(body, "email") ?? email,
            DeviceId = Str(body, "deviceId") ?? device.DeviceId,
            AccessToken = access,
            AccessTokenExpiresAtUtc = Time(body, "accessTokenExpiresAtUtc"),
            RefreshToken = refresh,
            RefreshTokenExpiresAtUtc = Time(body, "refreshTokenExpiresAtUtc"),
            ServerUrl = _apiBase,
            LinkedFromUserId = Str(body, "linkedFromUserId"),
            RetiredFolders = body.TryGetProperty("retiredFolders", out var r) && r.ValueKind == JsonValueKind.Array
                ? r.EnumerateArray()
                    .Where(e => e.ValueKind == JsonValueKind.Object && Str(e, "folderId") is not null && Str(e, "replacedByFolderId") is not null)
                    .Select(e => new VellaTor.Core.Auth.RetiredFolderMapping(Str(e, "folderId")!, Str(e, "displayName") ?? Str(e, "folderId")!, Str(e, "replacedByFolderId")!))
                    .ToArray()
                : [],
            FolderProfileSelectionRequired = body.TryGetProperty("folderProfileSelectionRequired", out var f) && f.ValueKind == JsonValueKind.True,
        });
    }

    private async Task<(EmailAuthOutcome, JsonElement)> SendAsync(
        HttpMethod method, string path, object? payload, string? bearer, TimeSpan timeout, CancellationToken ct)
    {
        LastErrorCode = null;
        LastFailureStatus = null;
        LastRetryAfter = null;
        if (!Uri.TryCreate(_apiBase + path, UriKind.Absolute, out var uri)) return (EmailAuthOutcome.BadRequest, default);
        using var client = CreateStrictRelayClient(_handler);
        client.Timeout = Timeout.InfiniteTimeSpan;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        using var request = new HttpRequestMessage(method, uri);
        if (payload is not null) request.Content = JsonContent.Create(payload);
        if (!string.IsNullOrWhiteSpace(bearer)) request.Headers.Authorization = new("Bearer", bearer);
        try
        {
            using var response = await client.SendAsync(request, deadline.Token);
            var text = await response.Content.ReadAsStringAsync(deadline.Token);
            JsonElement body = default;
            if (text.Length > 0)
            {
                try { body = JsonDocument.Parse(text).RootElement.Clone(); }
                catch (JsonException) when (!response.IsSuccessStatusCode) { }
            }
            if (response.IsSuccessStatusCode)
                return body.ValueKind == JsonValueKind.Object ? (EmailAuthOutcome.Success, body) : (EmailAuthOutcome.InvalidResponse, default);
            LastFailureStatus = response.StatusCode;
            LastErrorCode = body.ValueKind == JsonValueKind.Object ? Str(body, "code") ?? Str(body, "reasonCode") : null;
            LastRetryAfter = response.Headers.RetryAfter?.Delta;
            return (Classify(response.StatusCode, LastErrorCode), body);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (EmailAuthOutcome.TimedOut, default);
        }
        catch (HttpRequestException)
        {
            return (EmailAuthOutcome.ServerUnreachable, default);
        }
        catch (JsonException)
        {
            return (EmailAuthOutcome.InvalidResponse, default);
        }
    }

    /// <summary>The relay's refusal as the sign-in view tells it.</summary>
    internal static EmailAuthOutcome Classify(HttpStatusCode status, string? code) => code switch
    {
        "invalid_code" => EmailAuthOutcome.InvalidCode,
        "code_expired" => EmailAuthOutcome.CodeExpired,
        "link_expired" or "invalid_link" => EmailAuthOutcome.LinkExpired,
        "too_many_attempts" => EmailAuthOutcome.TooManyAttempts,
        "plan_device_limit" => EmailAuthOutcome.PlanDeviceLimit,
        "device_limit" => EmailAuthOutcome.DeviceLimit,
        "existing_device" => EmailAuthOutcome.ExistingDevice,
        "email_already_registered" => EmailAuthOutcome.EmailAlreadyRegistered,
        "email_delivery_failed" => EmailAuthOutcome.EmailDeliveryFailed,
        "guest_workspace_attach_failed" => EmailAuthOutcome.GuestWorkspaceAttachFailed,
        _ => status switch
        {
            HttpStatusCode.TooManyRequests => EmailAuthOutcome.TooManyAttempts,
            HttpStatusCode.ServiceUnavailable => EmailAuthOutcome.ServerBusy,
            HttpStatusCode.Gone => EmailAuthOutcome.CodeExpired,
            >= HttpStatusCode.InternalServerError => EmailAuthOutcome.ServerError,
            HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => EmailAuthOutcome.BadRequest,
            _ => EmailAuthOutcome.Error,
        },
    };

    private static string? Str(JsonElement body, string name)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    private static DateTimeOffset Time(JsonElement body, string name)
        => Str(body, name) is { } s && DateTimeOffset.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : DateTimeOffset.MinValue;
}
