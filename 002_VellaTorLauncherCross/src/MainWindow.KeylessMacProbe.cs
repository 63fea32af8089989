using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Whether the relay lists this Mac's device without a published key.
public partial class MainWindow
{
    /// <summary>
    /// True when the relay lists this device (once, not revoked) with no end-to-end key, false
    /// when it lists a key, null when that cannot be told: no matching session, a failed read,
    /// another account's answer, or the account or caller stopped being current.
    /// </summary>
    private async Task<bool?> ProbeKeylessMacDeviceOnRelayAsync(
        MacOwnKeyBinding binding, long generation, Func<bool> stillCurrent, CancellationToken cancellationToken)
    {
        bool Current() => _accountGeneration.IsCurrent(generation) && stillCurrent();
        if (!binding.IsValid || !Current()) return null;
        var session = _auth.ReadAccountSession();
        if (session is null || string.IsNullOrWhiteSpace(session.AccessToken)
            || session.DeviceId != binding.DeviceId || session.OwnerUserId != binding.AccountId
            || !binding.AllowsRequestOrigin(session.ServerUrl))
            return null;
        try
        {
            using var http = BuildAccountBearerClient(session.AccessToken, TimeSpan.FromSeconds(20));
            http.DefaultRequestHeaders.Remove("X-Device-Id");
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Device-Id", binding.DeviceId);
            using var response = await http.GetAsync(binding.RequestOrigin + "/me/devices", cancellationToken);
            if (!Current() || !response.IsSuccessStatusCode) return null;
            var document = await response.Content.ReadFromJsonAsync<AccountDevicesResponse>(cancellationToken);
            if (!Current() || document is null
                || (document.UserId is { } userId && userId != binding.AccountId))
                return null;
            var rows = document.Devices.Where(device => device.DeviceId == binding.DeviceId).ToList();
            if (rows.Count != 1 || rows[0].IsRevoked) return null;
            return string.IsNullOrWhiteSpace(rows[0].E2ePublicKey);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }
}
