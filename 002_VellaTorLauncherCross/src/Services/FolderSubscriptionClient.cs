using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>One of the account's devices and whether it syncs the folder.</summary>
public sealed record FolderSubDevice(string DeviceId, string? DeviceName, bool Enabled)
{
    public string Name => string.IsNullOrWhiteSpace(DeviceName) ? DeviceId : DeviceName;

    /// <summary>The device can hold the whole folder; the relay sends false only for partial-sync clients.</summary>
    public bool SupportsFullFolderSync { get; init; } = true;

    /// <summary>The platform as the device reported it, and its canonical key when the relay sends one.</summary>
    public string Platform { get; init; } = string.Empty;
    public string? PlatformKey { get; init; }

    public bool Online { get; init; }

    /// <summary>The device's registered public key as hex, when the relay sends it.</summary>
    public string? PublicKeyHex { get; init; }
    public DateTimeOffset? LastSeenAt { get; init; }
}

/// <summary>Which of the account's devices sync one folder.</summary>
public sealed record FolderSubscriptions(string FolderId, IReadOnlyList<FolderSubDevice> Devices);

/// <summary>What deleting a folder for everyone would touch, as the relay counted it (revision-stamped).</summary>
public sealed record FolderDeletionImpact(
    string FolderId,
    string DisplayName,
    string? ImpactRevision,
    int OwnerDeviceCount,
    int ExternalDeviceCount,
    int ActiveExternalAccountCount,
    int PendingInvitationCount,
    int LiveShareLinkCount,
    int ActiveTransferCount,
    IReadOnlyList<FolderDeletionPerson> ExternalPeople,
    bool AffectsOthers,
    bool CanDelete,
    bool CanRemoveEmptyStray,
    bool WillCancelTransfers,
    string? RefusalCode)
{
    /// <summary>The delete must ask the relay to cancel the folder's running transfers.</summary>
    public bool SendsCancelTransfers => WillCancelTransfers && ActiveTransferCount > 0;

    /// <summary>The relay allows the delete and stamped the impact, so the user may confirm it.</summary>
    public bool CanConfirmDelete => CanDelete && !string.IsNullOrWhiteSpace(ImpactRevision);

    /// <summary>The impact revision the delete must carry, so the relay refuses it if the impact changed.</summary>
    public string DeleteRevision => ImpactRevision ?? string.Empty;
}

/// <summary>Someone outside the owner's devices who would lose the folder: id, shown name, role, devices.</summary>
public sealed record FolderDeletionPerson(string UserId, string DisplayName, string Role, int DeviceCount);

/// <summary>
/// The account's folder subscriptions and folder deletion on the relay:
/// GET /me/folder-subscriptions; PUT /folders/{id}/devices/{deviceId}/enabled {enabled};
/// PUT /folders/{id}/scope {scope}; GET /folders/{id}/deletion-impact;
/// DELETE /folders/{id}?emptyStrayOnly=true | ?impactRevision=R&amp;cancelTransfers=B;
/// POST /folders/{id}/reset.
/// </summary>
public sealed class FolderSubscriptionClient(string serverUrl)
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);
    private readonly string _apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);

    public async Task<(SubscriptionOutcome Outcome, FolderSubscriptions? Subscriptions)> GetSubscriptionsAsync(
        string accessToken, string folderId, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        var (outcome, subscriptions, _) = await GetSubscriptionsWithErrorAsync(accessToken, folderId, timeout, cancellationToken);
        return (outcome, subscriptions);
    }

    /// <summary>Like <see cref="GetSubscriptionsAsync"/>, with the relay's refusal text or the transport error.</summary>
    public async Task<(SubscriptionOutcome Outcome, FolderSubscriptions? Subscriptions, string? Error)> GetSubscriptionsWithErrorAsync(
        string accessToken, string folderId, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        var (outcome, body, error) = await SendAsync(HttpMethod.Get, "/me/folder-subscriptions", null, accessToken, timeout, cancellationToken);
        if (outcome != SubscriptionOutcome.Ok) return (outcome, null, error);
        if (!body.TryGetProperty("subscriptions", out var list) || list.ValueKind != JsonValueKind.Array)
            return (SubscriptionOutcome.Error, null, "The relay answered without a subscription list.");
        var devices = list.EnumerateArray()
            .Where(e => string.Equals(Str(e, "folderId"), folderId, StringComparison.Ordinal) && Str(e, "deviceId") is not null)
            .Select(e => new FolderSubDevice(Str(e, "deviceId")!, Str(e, "deviceName"),
                e.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True)
                {
                    SupportsFullFolderSync = !(e.TryGetProperty("supportsFullFolderSync", out var full) && full.ValueKind == JsonValueKind.False),
                    Platform = Str(e, "platform") ?? string.Empty,
                    PlatformKey = Str(e, "platformKey"),
                    PublicKeyHex = Str(e, "publicKeyHex"),
                    Online = e.TryGetProperty("online", out var online) && online.ValueKind == JsonValueKind.True,
                    LastSeenAt = e.TryGetProperty("lastSeenAtUtc", out var seen) && seen.ValueKind == JsonValueKind.String
                                 && seen.TryGetDateTimeOffset(out var seenAt) ? seenAt : null,
                })
            .ToArray();
        return (SubscriptionOutcome.Ok, new FolderSubscriptions(folderId, devices), null);
    }

    /// <summary>Turns syncing of the folder on or off for one of the account's devices.</summary>
    public async Task<SubscriptionOutcome> SetDeviceEnabledAsync(
        string accessToken, string folderId, string deviceId, bool enabled, TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        var path = "/folders/" + Uri.EscapeDataString(folderId) + "/devices/" + Uri.EscapeDataString(deviceId) + "/enabled";
        return (await SendAsync(HttpMethod.Put, path, new { enabled }, accessToken, timeout, cancellationToken)).Outcome;
    }

    /// <summary>Sends one scope drawer change: the device's sync switch for the folder.</summary>
    public Task<SubscriptionOutcome> ApplyAsync(string accessToken, string folderId, FolderScopeChange change, TimeSpan timeout,
        CancellationToken cancellationToken = default) =>
        SetDeviceEnabledAsync(accessToken, folderId, change.DeviceId, change.Enabled, timeout, cancellationToken);

    /// <summary>"all" (every device of the account syncs it) or "selected" (only the enabled ones).</summary>
    public async Task<SubscriptionOutcome> SetScopeAsync(
        string accessToken, string folderId, string scope, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        => (await SendAsync(HttpMethod.Put, "/folders/" + Uri.EscapeDataString(folderId) + "/scope", new { scope },
            accessToken, timeout, cancellationToken)).Outcome;

    public async Task<(SubscriptionOutcome Outcome, FolderDeletionImpact? Impact)> GetDeletionImpactAsync(
        string accessToken, string folderId, TimeSpan? operationTimeout = null, CancellationToken cancellationToken = default)
    {
        var (outcome, body, _) = await SendAsync(HttpMethod.Get, "/folders/" + Uri.EscapeDataString(folderId) + "/deletion-impact",
            null, accessToken, operationTimeout, cancellationToken);
        if (outcome != SubscriptionOutcome.Ok) return (outcome, null);
        // A person is either a bare name or {userId, displayName, role, deviceCount}.
        var people = body.TryGetProperty("externalPeople", out var p) && p.ValueKind == JsonValueKind.Array
            ? p.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.String
                    ? new FolderDeletionPerson(e.GetString()!, e.GetString()!, string.Empty, 0)
                    : e.ValueKind == JsonValueKind.Object && Str(e, "displayName") is { } name
                        ? new FolderDeletionPerson(Str(e, "userId") ?? name, name, Str(e, "role") ?? string.Empty, Int(e, "deviceCount"))
                        : null)
                .OfType<FolderDeletionPerson>().ToArray()
            : [];
        var external = Int(body, "activeExternalAccountCount");
        var refusal = Str(body, "refusalCode");
        return (SubscriptionOutcome.Ok, new FolderDeletionImpact(
            Str(body, "folderId") ?? folderId,
            Str(body, "displayName") ?? folderId,
            Str(body, "impactRevision"),
            Int(body, "ownerDeviceCount"),
            Int(body, "externalDeviceCount"),
            external,
            Int(body, "pendingInvitationCount"),
            Int(body, "liveShareLinkCount"),
            Int(body, "activeTransferCount"),
            people,
            external > 0 || people.Length > 0,
            refusal is null,
            body.TryGetProperty("canRemoveEmptyStray", out var stray) && stray.ValueKind == JsonValueKind.True,
            body.TryGetProperty("willCancelTransfers", out var cancel) && cancel.ValueKind == JsonValueKind.True,
            refusal));
    }

    /// <summary>Removes a folder nobody else uses and that holds no files (the relay re-checks that).</summary>
    public async Task<SubscriptionOutcome> DeleteEmptyStrayAsync(
        string accessToken, FolderDeletionImpact impact, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        if (!impact.CanRemoveEmptyStray) return SubscriptionOutcome.Denied;
        return (await SendAsync(HttpMethod.Delete, "/folders/" + Uri.EscapeDataString(impact.FolderId) + "?emptyStrayOnly=true",
            null, accessToken, timeout, cancellationToken)).Outcome;
    }

    /// <summary>Deletes the folder for every member, under the impact revision the user confirmed.</summary>
    public async Task<SubscriptionOutcome> DeleteFolderForEveryoneAsync(
        string accessToken, string folderId, string impactRevision, TimeSpan timeout, bool cancelTransfers)
    {
        var path = "/folders/" + Uri.EscapeDataString(folderId) + "?impactRevision=" + Uri.EscapeDataString(impactRevision ?? string.Empty)
                   + "&cancelTransfers=" + (cancelTransfers ? "true" : "false");
        return (await SendAsync(HttpMethod.Delete, path, null, accessToken, timeout, CancellationToken.None)).Outcome;
    }

    /// <summary>Wipes the folder's sync state on the relay for everyone; files are kept.</summary>
    public async Task<SubscriptionOutcome> ResetFolderAsync(string accessToken, string folderId, TimeSpan operationTimeout)
        => (await SendAsync(HttpMethod.Post, "/folders/" + Uri.EscapeDataString(folderId) + "/reset", new { },
            accessToken, operationTimeout, CancellationToken.None)).Outcome;

    private async Task<(SubscriptionOutcome Outcome, JsonElement Body, string? Error)> SendAsync(
        HttpMethod method, string path, object? payload, string accessToken, TimeSpan? timeout, CancellationToken ct)
    {
        if (!Uri.TryCreate(_apiBase + path, UriKind.Absolute, out var uri))
            return (SubscriptionOutcome.Error, default, "The relay address is not valid.");
        using var http = ClientVersionInfo.CreateGuardedClient();
        http.Timeout = timeout ?? DefaultTimeout;
        using var request = new HttpRequestMessage(method, uri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        if (payload is not null) request.Content = JsonContent.Create(payload);
        try
        {
            using var response = await http.SendAsync(request, ct);
            var text = await response.Content.ReadAsStringAsync(ct);
            JsonElement body = default;
            if (text.Length > 0)
            {
                try { body = JsonDocument.Parse(text).RootElement.Clone(); }
                catch (JsonException) { }
            }
            if (response.IsSuccessStatusCode) return (SubscriptionOutcome.Ok, body, null);
            var error = body.ValueKind == JsonValueKind.Object ? Str(body, "error") ?? Str(body, "code") : null;
            var code = body.ValueKind == JsonValueKind.Object ? Str(body, "code") : null;
            return (response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => SubscriptionOutcome.Unauthorized,
                HttpStatusCode.Forbidden => SubscriptionOutcome.Denied,
                HttpStatusCode.NotFound => SubscriptionOutcome.NotFound,
                HttpStatusCode.Gone => SubscriptionOutcome.NotFound,
                HttpStatusCode.BadRequest => SubscriptionOutcome.BadRequest,
                HttpStatusCode.Conflict when code == "device_cannot_full_folder_sync" => SubscriptionOutcome.DeviceCannotFullFolderSync,
                HttpStatusCode.Conflict => SubscriptionOutcome.Conflict,
                HttpStatusCode.TooManyRequests => SubscriptionOutcome.Busy,
                HttpStatusCode.ServiceUnavailable => SubscriptionOutcome.ServerBusy,
                _ => SubscriptionOutcome.Error,
            }, body, error ?? "HTTP " + (int)response.StatusCode);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return (SubscriptionOutcome.RequestTimedOut, default, "The relay did not answer in time.");
        }
        catch (HttpRequestException ex)
        {
            return (SubscriptionOutcome.ServerUnreachable, default, ex.Message);
        }
    }

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static int Int(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : 0;
}
