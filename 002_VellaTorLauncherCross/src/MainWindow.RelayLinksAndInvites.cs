/*
 * Lists this device's relay share links into a bound collection, checks whether a bound device
 * still lacks an end-to-end public key, accepts a pending folder membership, and creates reader
 * invite links. The share-link and invite paths read the server URL from the text box, trim a
 * trailing slash, resolve an API base URL and obtain an account token before calling the server;
 * the key probe uses the binding's own request origin instead. Most failures become return values,
 * null results or log lines rather than exceptions.
 */
using Avalonia.Controls;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.ViewModels;
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow : Window, IFolderUpdatesActions, IIncomingChangeActions
{
    private async Task RefreshManageRelayLinksAsync()
    {
        // Clearing first means every early return below leaves the list empty, and each exit still
        // calls SyncManageRelayLinkChrome so the surrounding controls match that state.
        _manageRelayLinks.Clear();
        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (string.IsNullOrWhiteSpace(serverUrl) || !Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
        {
            SyncManageRelayLinkChrome();
            return;
        }

        try
        {
            var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            var bearer = await ResolveAccountBearerAsync(apiBaseUrl);
            if (string.IsNullOrWhiteSpace(bearer))
            {
                SyncManageRelayLinkChrome();
                return;
            }

            using var client = BuildAccountBearerClient(bearer, TimeSpan.FromSeconds(10), serverUrl);
            // The device id is escaped because it goes into the query string; at most 100 links
            // are requested per refresh.
            var url = $"{serverUrl}/share-links?deviceId={Uri.EscapeDataString(_deviceId)}&limit=100";
            var response = await client.GetAsync(url);
            if (!response.IsSuccessStatusCode)
            {
                SyncManageRelayLinkChrome();
                return;
            }

            var payload = await response.Content.ReadFromJsonAsync<ShareLinksResponse>(
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // One timestamp is shared by the filter and the row builder, so each link's listing
            // decision and displayed state are judged against the same instant.
            var now = DateTimeOffset.UtcNow;
            var links = payload?.Links ?? Array.Empty<ShareLinkSummary>();
            foreach (var link in links.Where(l => IsManageRelayLinkListed(l, now)))
            {
                // The local-store lookup and custody check are passed as delegates, so the row
                // builder receives them as arguments rather than calling them directly.
                _manageRelayLinks.Add(BuildManageRelayLinkRow(
                    link,
                    now,
                    ShareLinkLocalStore.TryGet,
                    MacOwnKeyCustody.IsCurrentProcessCustody));
            }

            SyncManageRelayLinkChrome();
        }
        catch (Exception ex)
        {
            // Errors are logged by message only and not rethrown, leaving the list empty or partly
            // filled before the chrome sync.
            AppendUserLog("Could not list share links: " + ex.Message);
            SyncManageRelayLinkChrome();
        }
    }

    /// <summary>
    /// Returns null when no custody account session is available, the parent <paramref name="current"/> stops
    /// being true, or the device list cannot be read; false when the bound device is not a single live device
    /// of the bound account; otherwise whether that device still lacks an end-to-end public key.
    /// </summary>
    private async Task<bool?> ProbeBoundDeviceMissingE2eKeyAsync(
        MacOwnKeyBinding binding,
        long generation,
        Func<bool> current,
        CancellationToken cancellationToken)
    {
        try
        {
            // Pending settings writes are drained first, so the session resolution below starts
            // only after they finish.
            if (_settingsService is ISettingsWriteBarrier barrier)
                await barrier.DrainWritesAsync();

            var session = await EnsureFreshCustodyAccountSessionAsync(binding, generation, current, cancellationToken);
            // The current() check is repeated after each await because the parent state can stop
            // being true while a request is in flight.
            if (session == null || !current())
                return null;

            using var client = MacOwnKeyReplacement.RecoveryClient(session.AccessToken, TimeSpan.FromSeconds(20));
            // The request carries the bound device's id in the X-Device-Id header alongside the
            // session token.
            client.DefaultRequestHeaders.Add("X-Device-Id", binding.DeviceId);
            using var response = await client.GetAsync(
                binding.RequestOrigin + "/me/devices",
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            if (!response.IsSuccessStatusCode)
                return null;

            var body = await MacOwnKeyReplacement.ReadReplyAsync(response, cancellationToken);
            var devices = JsonSerializer.Deserialize<AccountDevicesResponse>(
                body,
                new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var matches = devices?.Devices
                .Where(d => string.Equals(d.DeviceId, binding.DeviceId, StringComparison.Ordinal))
                .ToArray();
            // A stale parent, a different account id, no match, or two entries with the same
            // device id (Length 2) all yield false, as does a revoked single match.
            if (!current() ||
                devices?.UserId != binding.AccountId ||
                matches == null ||
                matches.Length != 1 ||
                matches[0].IsRevoked)
            {
                return false;
            }

            // A null, empty or whitespace-only key on the single live device counts as missing and
            // returns true.
            return string.IsNullOrWhiteSpace(matches[0].E2ePublicKey);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it, while every other exception maps to
            // null.
            throw;
        }
        catch
        {
            return null;
        }
    }

    private async Task<(bool Ok, string? Error)> TryAcceptPendingMembershipAsync()
    {
        var userId = _verifiedUserId;
        if (string.IsNullOrWhiteSpace(userId))
            return (false, "no verified userId (device not fully signed in)");

        var staged = PendingFolderStagingStore.All();
        // A staged folder takes precedence; with nothing staged and one incoming invitation, that
        // invitation's folder id is used instead.
        var folderId = staged is { Count: >= 1 } && staged[0] is { } first
            ? first.FolderId
            : _contactStore.Current.IncomingFolderInvitations.FirstOrDefault()?.FolderId;
        if (string.IsNullOrWhiteSpace(folderId))
            return (false, "no pending membership to accept");

        return await AcceptMembershipWithSingleFlightAsync(folderId, userId, true, true, null, null, null)
            ? (true, null)
            : (false, "accept failed for folder " + folderId);
    }

    private async Task<(bool Ok, string? Error, string? JoinUrl)> CreateReaderInviteLinkAsync(string folderId)
    {
        var id = (folderId ?? string.Empty).Trim();
        // The trimmed id must match a registered folder by exact ordinal comparison, so case
        // differences are rejected.
        if (string.IsNullOrWhiteSpace(id) ||
            _folders.All(f => !string.Equals(f.FolderId, id, StringComparison.Ordinal)))
        {
            return (false, "folder is not registered on this device", null);
        }

        var serverUrl = (ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/');
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out _))
            return (false, "server URL is invalid", null);

        var apiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        var accessToken = await _auth.ResolveFreshAccountAccessTokenAsync(apiBaseUrl, BuildSessionCandidateFolders());
        if (string.IsNullOrWhiteSpace(accessToken))
            return (false, "account session is unavailable", null);

        var inviteService = new InviteService(apiBaseUrl, string.Empty, AppendLog, null);
        var created = await inviteService.CreateInviteAsync(
            id,
            _deviceId,
            EnsureLocalDeviceName(),
            10080,
            null,
            null,
            accessToken,
            ContactFolderVocabulary.ToShareableWireRole(FolderRole.Reader),
            default,
            false);
        // The error text falls back to the failure reason's name when the service gives no
        // message.
        if (!created.IsSuccess || created.Value == null)
            return (false, created.ErrorMessage ?? created.FailureReason.ToString(), null);

        // Without a wrap secret the method reports failure, even though the invite was already
        // created on the server.
        var wrapSecret = await TryUploadInviteEnvelopeAsync(inviteService, id, created.Value, accessToken);
        if (string.IsNullOrWhiteSpace(wrapSecret))
            return (false, "folder key envelope was not uploaded", null);

        // The wrap secret is attached to the returned join URL, so the link alone carries what the
        // reader needs to unwrap the envelope.
        return (true, null, AppendWrapSecretToJoinUrl(created.Value.JoinUrl, wrapSecret));
    }
}
