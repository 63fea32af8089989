using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>Remote connect currency, the add-device link mint and the bootstrap session forms its callers use.</summary>
public partial class MainWindow
{
    private static readonly JsonSerializerOptions DeviceLinkJson = new(JsonSerializerDefaults.Web);

    /// <summary>Neither the account nor the remote-connect generation moved since the connect began.</summary>
    private bool IsCurrentRemoteConnect(long accountGeneration, long connectGeneration)
        => !_isClosing
           && _accountGeneration.IsCurrent(accountGeneration)
           && _remoteAccess.CaptureConnectGeneration() == connectGeneration;

    /// <summary>
    /// Shows the add-device overlay with a still-valid account-link invite, or a device link and
    /// code minted now; a relay that mints no device links gets an account-link invite instead.
    /// A result for an account that changed meanwhile is dropped.
    /// </summary>
    private async Task MintAndShowAddDeviceLinkAsync()
    {
        ShowAddDevicePlaceholder();
        AddDeviceOverlay.IsVisible = true;
        var generation = _accountGeneration.Capture();
        bool Current() => !_isClosing && _accountGeneration.IsCurrent(generation);
        var rawServerUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl(rawServerUrl);
        if (_lastAccountLinkInvite is { } invite && invite.ExpiresAtUtc > DateTimeOffset.UtcNow)
        {
            var reuse = await VerifyCachedAccountLinkInviteAsync(serverUrl, invite);
            if (!Current() || reuse == AccountLinkInviteReuseResult.HandledFailure)
                return;
            if (reuse == AccountLinkInviteReuseResult.Reused)
            {
                PublishAccountLinkInvite(invite.ShareUrl, invite.ExpiresAtUtc, reused: true);
                return;
            }
        }
        var paths = _folders.Select(folder => folder.LocalPath).Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(serverUrl, paths);
        if (!Current())
            return;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            FailAddDeviceMint(Loc.T("Main_DeviceNotSignedIn"));
            return;
        }
        try
        {
            async Task<HttpResponseMessage> MintAsync(string token)
            {
                using var client = _auth.BuildBearerClient(token, TimeSpan.FromSeconds(30));
                return await client.PostAsync(serverUrl + "/auth/device-link", null);
            }
            var response = await MintAsync(accessToken);
            // A token the relay refuses (a relay may drop one before its stated expiry) is noted as
            // refused, and the link is minted again once with the renewed session.
            if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized && Current())
            {
                AuthTokenService.NoteSessionRefusedByRelay(accessToken);
                var renewed = await _auth.ResolveFreshAccountAccessTokenAsync(serverUrl, paths);
                if (Current() && !string.IsNullOrWhiteSpace(renewed) && renewed != accessToken)
                {
                    response.Dispose();
                    accessToken = renewed;
                    response = await MintAsync(accessToken);
                }
            }
            using var answer = response;
            if (!Current())
                return;
            if (response.IsSuccessStatusCode
                && await response.Content.ReadFromJsonAsync<DeviceLinkValue>(DeviceLinkJson) is { AuthUrl.Length: > 0 } value)
            {
                if (Current())
                    PublishAddDeviceMint(value, reused: false);
                return;
            }
            DiagLog.Warn("AUTH", $"device-link mint HTTP {(int)response.StatusCode}; trying an account-link invite");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            DiagLog.Warn("AUTH", "device-link mint failed: " + ex.GetType().Name);
            if (Current())
                FailAddDeviceMint(Loc.T("Main_CannotReachServer"));
            return;
        }
        var fallback = await TryPopulateAccountLinkInviteAsync(serverUrl, accessToken);
        if (Current() && fallback == AccountLinkInviteFallbackResult.NotAvailable)
            FailAddDeviceMint(Loc.T("Main_CouldNotCreateDeviceLink"));
    }

    /// <summary>
    /// The bootstrap session for <paramref name="rawServerUrl"/>; with <paramref name="requireAccountSession"/>
    /// a session that belongs to no account does not count.
    /// </summary>
    private async Task<AgentAuthSessionFile?> EnsureBootstrapSessionAsync(string rawServerUrl, bool requireAccountSession)
    {
        var session = await EnsureBootstrapSessionAsync(rawServerUrl);
        return requireAccountSession && string.IsNullOrWhiteSpace(session?.OwnerUserId) ? null : session;
    }

    /// <summary>
    /// The bootstrap session, tried again (waits growing to 30 s) until one is there; a superseded
    /// request, a mint the relay refused, remaining folders or a closing window end the retries. The last failure is left in <paramref name="failureOut"/>.
    /// </summary>
    private async Task<AgentAuthSessionFile?> EnsureBootstrapSessionAsync(
        string rawServerUrl,
        bool retryUntilSuccess,
        StrongBox<BootstrapSessionFailure> failureOut)
    {
        for (var attempt = 1; ; attempt++)
        {
            var session = await EnsureBootstrapSessionAsync(rawServerUrl, failure: failureOut);
            if (session is not null || !retryUntilSuccess || _isClosing
                || failureOut.Value is BootstrapSessionFailure.Superseded or BootstrapSessionFailure.MintFailed or BootstrapSessionFailure.FoldersRemain)
                return session;
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(2 * attempt, 30)));
        }
    }
}
