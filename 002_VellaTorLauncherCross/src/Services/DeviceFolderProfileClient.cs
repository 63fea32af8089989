using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using VellaTor.Core;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Another device of the account and how many folders it syncs: a selection this device can copy.</summary>
public sealed record DeviceFolderProfile(
    string DeviceId, string? DeviceName, string? Platform, int EnabledFolderCount, DateTimeOffset? UpdatedAtUtc);

/// <summary>The listing of the account's device folder profiles, or the relay's refusal status.</summary>
public sealed record DeviceFolderProfileListResponse(bool Succeeded, int? FailureStatusCode, IReadOnlyList<DeviceFolderProfile> Profiles);

/// <summary>What copying a device's folder selection did.</summary>
public sealed record DeviceFolderProfileApplyResult(int EnabledFolderCount);

/// <summary>The apply answer: the result, or the relay's refusal (status and code).</summary>
public sealed record DeviceFolderProfileApplyResponse(
    bool Succeeded, int? FailureStatusCode, string? FailureCode, DeviceFolderProfileApplyResult Result)
{
    public string Describe() => Succeeded
        ? $"applied enabled={Result.EnabledFolderCount}"
        : $"status={FailureStatusCode?.ToString() ?? "none"} code={FailureCode ?? "none"}";
}

/// <summary>
/// Folder selection templates of the account's devices: GET /me/device-folder-profiles →
/// {profiles:[{deviceId, deviceName, platform, enabledFolderCount, updatedAtUtc}]}, and
/// POST /me/device-folder-profiles/apply {sourceDeviceId} → {enabledFolderCount}, which gives this
/// device the source device's folder selection. Transport failures throw (the caller reports them).
/// </summary>
public sealed class DeviceFolderProfileClient(string relayBase)
{
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    private readonly string _apiBase = RelayEndpointResolver.ResolveApiBaseUrl(relayBase);

    private sealed record ListBody(List<DeviceFolderProfile>? Profiles);

    public async Task<DeviceFolderProfileListResponse> ListAsync(string accessToken, TimeSpan timeout)
    {
        using var http = Client(accessToken, timeout);
        using var response = await http.GetAsync(_apiBase + "/me/device-folder-profiles");
        if (!response.IsSuccessStatusCode) return new(false, (int)response.StatusCode, []);
        var body = await response.Content.ReadFromJsonAsync<ListBody>(Web);
        return new(true, null, body?.Profiles?.Where(p => !string.IsNullOrWhiteSpace(p.DeviceId)).ToArray() ?? []);
    }

    public async Task<DeviceFolderProfileApplyResponse> ApplyAsync(string accessToken, string sourceDeviceId, TimeSpan timeout)
    {
        using var http = Client(accessToken, timeout);
        using var response = await http.PostAsJsonAsync(_apiBase + "/me/device-folder-profiles/apply", new { sourceDeviceId });
        var text = await response.Content.ReadAsStringAsync();
        JsonElement body = default;
        try { if (text.Length > 0) body = JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { }
        if (!response.IsSuccessStatusCode)
        {
            var code = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("code", out var c) ? c.GetString() : null;
            return new(false, (int)response.StatusCode, code, new DeviceFolderProfileApplyResult(0));
        }
        var enabled = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("enabledFolderCount", out var e) && e.TryGetInt32(out var n) ? n : 0;
        return new(true, null, null, new DeviceFolderProfileApplyResult(enabled));
    }

    private static HttpClient Client(string accessToken, TimeSpan timeout)
    {
        var http = ClientVersionInfo.CreateStrictPooledRelayClient();
        http.Timeout = timeout;
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return http;
    }
}
