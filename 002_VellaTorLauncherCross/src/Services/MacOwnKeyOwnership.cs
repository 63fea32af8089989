/*
 * Verifies who owns a Mac device identity, against both the local profile and the relay's
 * /me/devices listing. Each public check reads account-session.json, launcher-settings.json and
 * the .owner marker through ReadBounded and requires them to match the binding. It then calls the
 * relay with the session's bearer token and an X-Device-Id header. VerifyRebindAsync throws unless
 * the device's published key equals the public half of the supplied private key, and returns a
 * digest of that key and the file contents. The two Is... methods return false instead of throwing
 * on mismatches. An empty fresh account is proven in two halves: HasZeroLocalLegacyKeys inspects
 * the keychain and the profile's secret store, and RelayConfirmsEmptyFreshAccountAsync walks
 * devices, folders, clipboard policy and keyset.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Paths;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

internal static partial class MacOwnKeyOwnership
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching to every profile
    /// and relay JSON read in these files.
    /// </summary>
    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    internal static async Task<string> VerifyRebindAsync(
        MacOwnKeyBinding binding,
        string privateDeviceKey,
        string profile,
        CancellationToken cancellationToken,
        HttpMessageHandler? handler = null)
    {
        var sessionText = ReadBounded(Path.Combine(profile, "account-session.json"));
        var settingsText = ReadBounded(Path.Combine(profile, "launcher-settings.json"));
        var session = JsonSerializer.Deserialize<AgentAuthSessionFile>(sessionText, Web);
        var settings = JsonSerializer.Deserialize<LauncherSettings>(settingsText, Web);
        if (!binding.IsValid || session is null || settings is null || session.OwnerUserId != binding.AccountId || session.DeviceId != binding.DeviceId ||
            !binding.AllowsRequestOrigin(session.ServerUrl) || session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddSeconds(20) ||
            string.IsNullOrWhiteSpace(session.AccessToken) || settings.UserId != binding.AccountId || settings.DeviceId != binding.DeviceId ||
            settings.ServerUrl?.Trim().TrimEnd('/') != binding.ServerUrl || settings.SignedOutDeliberately ||
            ReadBounded(Path.Combine(profile, "account-session.json.owner")).Trim() != binding.AccountId)
        {
            throw new InvalidDataException("The new account/session binding is not verified.");
        }
        using var pair = DeviceKeyPair.FromPrivateKeyBase64(privateDeviceKey);
        var publicKey = pair.ExportPublicKeyBase64();
        using var http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        http.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
        // EnsureSuccessStatusCode turns any non-2xx relay reply into an HttpRequestException.
        using var response = await http.GetAsync(RelayEndpointResolver.ResolveApiBaseUrl(binding.ServerUrl) + "/me/devices", cancellationToken);
        response.EnsureSuccessStatusCode();
        var document = await response.Content.ReadFromJsonAsync<AccountDevicesResponse>(Web, cancellationToken);
        // A missing device row throws here. Two rows with this id make SingleOrDefault throw
        // InvalidOperationException instead.
        var device = document?.Devices.SingleOrDefault(item => item.DeviceId == binding.DeviceId)
            ?? throw new InvalidDataException("The new principal does not own this device identity.");
        // The published E2E key must equal the public half of the supplied private key as exact
        // base64 text, so a blank published key fails.
        if (document?.UserId != binding.AccountId || device is null || device.IsRevoked || device.E2ePublicKey != publicKey)
        {
            throw new InvalidDataException("The new principal does not own this device identity.");
        }
        // Only the session and settings texts are re-read after the relay call; the owner marker
        // is checked once, above.
        if (ReadBounded(Path.Combine(profile, "account-session.json")) != sessionText ||
            ReadBounded(Path.Combine(profile, "launcher-settings.json")) != settingsText)
        {
            throw new InvalidDataException("The rebind context changed during verification.");
        }
        // The result binds the partition, the published key and digests of both files. Unlike the
        // enrollment approval, it carries no purpose label.
        return MacOwnKeyActivation.Digest(JsonSerializer.Serialize(new[] { binding.PartitionId, device.E2ePublicKey, MacOwnKeyActivation.Digest(sessionText), MacOwnKeyActivation.Digest(settingsText) }));
    }

    /// <summary>
    /// True only when the profile files match the binding and the relay lists this device unrevoked
    /// with a blank E2E key. Local mismatches and non-success replies return false, but a
    /// ReadBounded failure, invalid JSON or a network error still throws.
    /// </summary>
    internal static async Task<bool> IsCurrentDeviceKeylessAsync(
        MacOwnKeyBinding binding,
        string profile,
        CancellationToken cancellationToken,
        HttpMessageHandler? handler = null)
    {
        if (!binding.IsValid) return false;
        var sessionText = ReadBounded(Path.Combine(profile, "account-session.json"));
        var settingsText = ReadBounded(Path.Combine(profile, "launcher-settings.json"));
        var session = JsonSerializer.Deserialize<AgentAuthSessionFile>(sessionText, Web);
        var settings = JsonSerializer.Deserialize<LauncherSettings>(settingsText, Web);
        if (session is null || settings is null || session.OwnerUserId != binding.AccountId ||
            session.DeviceId != binding.DeviceId || !binding.AllowsRequestOrigin(session.ServerUrl) ||
            session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddSeconds(20) ||
            string.IsNullOrWhiteSpace(session.AccessToken) || settings.UserId != binding.AccountId ||
            settings.DeviceId != binding.DeviceId || settings.ServerUrl?.Trim().TrimEnd('/') != binding.ServerUrl ||
            settings.SignedOutDeliberately ||
            ReadBounded(Path.Combine(profile, "account-session.json.owner")).Trim() != binding.AccountId)
        {
            return false;
        }
        using var http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
        http.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
        using var response = await http.GetAsync(RelayEndpointResolver.ResolveApiBaseUrl(binding.ServerUrl) + "/me/devices", cancellationToken);
        if (!response.IsSuccessStatusCode) return false;
        var document = await response.Content.ReadFromJsonAsync<AccountDevicesResponse>(Web, cancellationToken);
        var device = document?.Devices.SingleOrDefault(item => item.DeviceId == binding.DeviceId);
        return document?.UserId == binding.AccountId && device is not null && !device.IsRevoked &&
            string.IsNullOrWhiteSpace(device.E2ePublicKey);
    }

    /// <summary>
    /// Unlike IsCurrentDeviceKeylessAsync, every failure except cancellation becomes false, so a
    /// missing file or an unreachable relay reads as not proven.
    /// </summary>
    internal static async Task<bool> IsProvenEmptyFreshAccountAsync(
        MacOwnKeyBinding binding,
        string profile,
        CancellationToken cancellationToken,
        HttpMessageHandler? handler = null,
        IMacGenericPasswordApi? keychainOverride = null)
    {
        if (!binding.IsValid) return false;
        try
        {
            var sessionText = ReadBounded(Path.Combine(profile, "account-session.json"));
            var settingsText = ReadBounded(Path.Combine(profile, "launcher-settings.json"));
            var session = JsonSerializer.Deserialize<AgentAuthSessionFile>(sessionText, Web);
            var settings = JsonSerializer.Deserialize<LauncherSettings>(settingsText, Web);
            // The local legacy-key check comes last in this condition, so it runs only after the
            // profile files agree with the binding.
            if (session is null || settings is null || session.OwnerUserId != binding.AccountId ||
                session.DeviceId != binding.DeviceId || !binding.AllowsRequestOrigin(session.ServerUrl) ||
                session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddSeconds(20) ||
                string.IsNullOrWhiteSpace(session.AccessToken) || settings.UserId != binding.AccountId ||
                settings.DeviceId != binding.DeviceId || settings.ServerUrl?.Trim().TrimEnd('/') != binding.ServerUrl ||
                settings.SignedOutDeliberately ||
                ReadBounded(Path.Combine(profile, "account-session.json.owner")).Trim() != binding.AccountId ||
                !HasZeroLocalLegacyKeys(profile, keychainOverride, cancellationToken))
            {
                return false;
            }
            using var http = new HttpClient(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(20) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            http.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
            return await RelayConfirmsEmptyFreshAccountAsync(http, binding, cancellationToken);
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>
    /// With an override, or on macOS, the keychain must report NoExistingKeys; off macOS with no
    /// override, the keychain step is skipped. The profile's file store must then enumerate
    /// successfully to an empty list, so an enumeration error counts as not empty.
    /// </summary>
    private static bool HasZeroLocalLegacyKeys(
        string profile,
        IMacGenericPasswordApi? keychainOverride,
        CancellationToken cancellationToken)
    {
        var keys = keychainOverride ?? (OperatingSystem.IsMacOS() ? new NativeMacNoPromptGenericPasswordApi() : null);
        // The probe delegate reads each service and account through the same API and passes back
        // only the status.
        if (keys is not null && MacKeyAccessRecovery.CheckExistingAccess(
            keys,
            (service, account) => keys.Read(service, account).Status,
            cancellationToken) != MacKeyRecoveryResult.NoExistingKeys)
            return false;
        var secrets = new FileSecureTokenStore(profile);
        var names = secrets.EnumerateSecretNames();
        if (names.State != SecureStoreState.Found || names.Value is null || names.Value.Count != 0)
            return false;
        // These two names are also probed directly. Any state other than NotFound, including an
        // error, fails the check.
        foreach (var name in new[] { "device-e2e-keypair", "clipboard-key" })
        {
            if (secrets.ReadSecretState(name).State != SecureStoreState.NotFound)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Returns false on any non-success reply or failed condition. Malformed JSON makes
    /// JsonDocument.Parse throw, and callers see that unless they catch it, as
    /// IsProvenEmptyFreshAccountAsync does.
    /// </summary>
    private static async Task<bool> RelayConfirmsEmptyFreshAccountAsync(
        HttpClient http,
        MacOwnKeyBinding binding,
        CancellationToken cancellationToken)
    {
        // The trailing slash is trimmed first, so a base ending in '/' still yields single-slash
        // paths.
        var api = RelayEndpointResolver.ResolveApiBaseUrl(binding.ServerUrl).TrimEnd('/');
        using var devicesResponse = await http.GetAsync(api + "/me/devices", cancellationToken);
        if (!devicesResponse.IsSuccessStatusCode) return false;
        var devices = await devicesResponse.Content.ReadFromJsonAsync<AccountDevicesResponse>(Web, cancellationToken);
        // Revoked rows are ignored. Exactly one live device must remain, it must be this device,
        // and it must have no published E2E key. For example, one revoked device plus this unkeyed
        // one passes, while two live devices fail.
        var owned = devices?.Devices.Where(item => !item.IsRevoked).ToArray();
        if (devices?.UserId != binding.AccountId || owned is null || owned.Length != 1 ||
            owned[0] is not { } current || current.DeviceId != binding.DeviceId ||
            !string.IsNullOrWhiteSpace(current.E2ePublicKey)) return false;
        using var foldersResponse = await http.GetAsync(api + "/folders", cancellationToken);
        if (!foldersResponse.IsSuccessStatusCode) return false;
        var folders = await foldersResponse.Content.ReadAsStringAsync(cancellationToken);
        using var foldersJson = JsonDocument.Parse(folders);
        // The folder list must be a JSON array with zero entries; an object or any folder fails.
        if (foldersJson.RootElement.ValueKind != JsonValueKind.Array ||
            foldersJson.RootElement.GetArrayLength() != 0) return false;
        using var policyResponse = await http.GetAsync(
            api + "/me/clipboard-e2e-policy", cancellationToken);
        if (!policyResponse.IsSuccessStatusCode) return false;
        var policy = await policyResponse.Content.ReadAsStringAsync(cancellationToken);
        using var policyJson = JsonDocument.Parse(policy);
        // keyVersion must be present and an integer equal to 0. A missing field, a string or any
        // other number fails.
        if (!policyJson.RootElement.TryGetProperty("keyVersion", out var keyVersion) ||
            !keyVersion.TryGetInt32(out var version) || version != 0) return false;
        using var keysetResponse = await http.GetAsync(
            api + "/contact-clipboard/v1/me/keyset?includeRekey=true", cancellationToken);
        // A 404 keyset counts as empty. Otherwise the state must be "missing" or grantEpoch must
        // be 0; a missing or non-integer grantEpoch becomes -1, so it never matches.
        if (keysetResponse.StatusCode == System.Net.HttpStatusCode.NotFound) return true;
        if (!keysetResponse.IsSuccessStatusCode) return false;
        using var keyset = JsonDocument.Parse(await keysetResponse.Content.ReadAsStringAsync(cancellationToken));
        var state = keyset.RootElement.TryGetProperty("state", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
        var grantEpoch = keyset.RootElement.TryGetProperty("grantEpoch", out var grant) && grant.TryGetInt32(out var epoch)
            ? epoch
            : -1;
        return state == "missing" || grantEpoch == 0;
    }
}
