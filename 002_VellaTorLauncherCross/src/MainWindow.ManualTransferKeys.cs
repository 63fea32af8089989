using System.Net.Http.Json;
using System.Text.Json;
using Avalonia.Threading;
using VellaTor.Core.Crypto;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ContactClipboard;

namespace VellaTor.Launcher.Cross;

// Key reads and publication the encrypted manual-transfer client calls back into.
public partial class MainWindow
{
    /// <summary>The device and public key last seen published for long polling ("device\nkey").</summary>
    private string? _longPollPublishedDeviceKey;

    private ContactKeysReader _contactKeysClient => new(this);

    /// <summary>
    /// Makes sure the relay holds this device's public key before long polling: skipped when it
    /// was already seen published (unless <paramref name="forceCheck"/>), else read back from
    /// /me/devices and published when it differs. Throws when it cannot be ensured.
    /// </summary>
    private async Task PublishDeviceKeyForLongPollAsync(
        string deviceId, DeviceKeyPair localKeys, bool forceCheck, CancellationToken ct)
    {
        var publicKey = localKeys.ExportPublicKeyBase64();
        var marker = deviceId + "\n" + publicKey;
        if (!forceCheck && _longPollPublishedDeviceKey == marker) return;
        var relay = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        var token = await _auth.ResolveFreshAccountAccessTokenAsync(relay, BuildSessionCandidateFolders());
        if (string.IsNullOrWhiteSpace(token) || !IsCurrentForLongPoll())
            throw new ManualTransferE2eException("manual_e2e_session_changed");
        using var http = BuildAccountBearerClient(token, TimeSpan.FromSeconds(20));
        http.DefaultRequestHeaders.Remove("X-Device-Id");
        http.DefaultRequestHeaders.Add("X-Device-Id", deviceId);
        using (var listed = await http.GetAsync(relay + "/me/devices", ct))
        {
            listed.EnsureSuccessStatusCode();
            var devices = await listed.Content.ReadFromJsonAsync<AccountDevicesResponse>(
                new JsonSerializerOptions(JsonSerializerDefaults.Web), ct);
            var mine = devices?.Devices.FirstOrDefault(device =>
                string.Equals(device.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase) && !device.IsRevoked);
            if (mine is null) throw new ManualTransferE2eException("manual_e2e_sign_in_required");
            if (string.Equals(mine.E2ePublicKey, publicKey, StringComparison.Ordinal))
            {
                _longPollPublishedDeviceKey = marker;
                return;
            }
        }
        using var published = await http.PostAsJsonAsync(relay + "/me/device-e2e-key", new { publicKey }, ct);
        published.EnsureSuccessStatusCode();
        if (!IsCurrentForLongPoll()) throw new ManualTransferE2eException("manual_e2e_session_changed");
        _longPollPublishedDeviceKey = marker;
        DiagLog.Ok("MANUAL-E2E", "device public key published for long polling");
    }

    /// <summary>Repaints and re-reports the key-store status while its recorded owner is still current.</summary>
    private void RefreshKeyStoreRecoveryScopeStatusIfCurrent()
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_keyStoreUnavailableOwner is not { } owner
                || _isClosing || _signOutInProgress || !IsCurrentTransferContext(owner))
                return;
            RefreshEncryptionRecoveryStatus();
            ReportKeyStoreStatus(owner);
        });
    }

    /// <summary>This account's own contact key set as the relay holds it; null when it cannot be read.</summary>
    private Task<ContactClipboardKeySetDto?> GetContactSelfIdentityKeysAsync()
        => _contactKeysClient.ReadAsync(client => client.GetOwnKeySetAsync(CancellationToken.None));

    /// <summary>Reads contact key sets from the relay's directory with a fresh account token.</summary>
    private sealed class ContactKeysReader(MainWindow window)
    {
        /// <summary>A participant's published key set; null when the relay has none or cannot be reached.</summary>
        public Task<ContactClipboardKeySetDto?> GetDirectoryAsync(string participant, CancellationToken cancellationToken = default)
            => Guid.TryParse(participant, out var id)
                ? ReadAsync(client => client.GetKeySetAsync(id, cancellationToken))
                : Task.FromResult<ContactClipboardKeySetDto?>(null);

        public async Task<ContactClipboardKeySetDto?> ReadAsync(
            Func<ContactClipboardWireClient, Task<ContactClipboardWireResult<ContactClipboardKeySetDto>>> read)
        {
            var relay = RelayEndpointResolver.ResolveApiBaseUrl(window._auth.ServerUrl.TrimEnd('/'));
            var token = await window._auth.ResolveFreshAccountAccessTokenAsync(relay, window.BuildSessionCandidateFolders());
            if (string.IsNullOrWhiteSpace(token)) return null;
            using var client = new ContactClipboardWireClient(relay, token, window._deviceId, window.BuildAccountBearerClient);
            var result = await read(client);
            return result.Succeeded ? result.Value : null;
        }
    }
}

// The key sets the contacts' devices publish, read for every contact with a participant id.
public partial class MainWindow
{
    /// <summary>
    /// The published key set of each contact that has a participant id, as the relay's directory
    /// holds it now; contacts whose set cannot be read are left out.
    /// </summary>
    private async Task<IReadOnlyList<ContactClipboardKeySetDto>> GetContactDeviceKeyHistoryAsync()
    {
        var participants = await Dispatcher.UIThread.InvokeAsync(() => _contactStore.Current.Contacts
            .Select(contact => contact.ParticipantId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray());
        var keySets = new List<ContactClipboardKeySetDto>();
        foreach (var participant in participants)
            if (await _contactKeysClient.GetDirectoryAsync(participant) is { } keySet)
                keySets.Add(keySet);
        return keySets;
    }

    /// <summary>Lifecycle check of a contact batch receive: false once the window closes, sign-out begins or the account is being torn down.</summary>
    private bool IsLifecycleActive() => !_isClosing && !_signOutInProgress && !_accountTeardownInProgress;
}
