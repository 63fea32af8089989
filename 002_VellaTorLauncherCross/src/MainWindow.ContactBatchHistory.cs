using System.Net.Http.Headers;
using VellaTor.Core.Transfers;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>
    /// A contact batch client over a freshly prepared encrypted-transfer session, and a request
    /// executor bound to it: the account bearer, renewed once after a 401. Throws when no account
    /// bearer is available.
    /// </summary>
    private async Task<(ManualContactBatchE2eClient Contact, AuthenticatedRequestExecutor Executor)> GetFreshContactBatchE2eClientAsync(
        CancellationToken ct)
    {
        var server = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        var prepared = await PrepareManualTransferE2eAsync(server, ct);
        var contact = prepared.CreateContactBatchClient();
        HttpClient CreateClient(string bearer)
        {
            var http = TransferProgressDeadlineHandler.CreateGuardedClient(
                new ManualContactBatchE2eHttpHandler(contact), TimeSpan.FromSeconds(30));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            http.DefaultRequestHeaders.Add("X-Device-Id", prepared.DeviceId);
            // Contact history pages are requested by path on this relay.
            http.BaseAddress = new Uri(server.TrimEnd('/') + "/");
            return http;
        }
        var executor = await AuthenticatedRequestExecutor.CreateAsync(
            () => _auth.ResolveFreshAccountAccessTokenAsync(server, BuildSessionCandidateFolders()),
            CreateClient,
            async _ => (await _auth.TryRefreshAccountSessionAsync(server))?.AccessToken);
        ct.ThrowIfCancellationRequested();
        return (contact, executor ?? throw new ManualTransferE2eException("manual_e2e_sign_in_required"));
    }

    /// <summary>A fresh account bearer for <paramref name="contact"/>'s history reads about <paramref name="recipientUserId"/>; null when none.</summary>
    private async Task<string?> RefreshContactBatchBearerAsync(ManualContactBatchE2eClient contact, string? recipientUserId, CancellationToken ct)
    {
        var server = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        var token = await _auth.ResolveFreshAccountAccessTokenAsync(server, BuildSessionCandidateFolders());
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(token)) return null;
        contact.UseAuthentication(token, recipientUserId);
        return token;
    }

    /// <summary>After a 401: the account session is refreshed and its bearer recorded for the same recipient; null when it cannot be.</summary>
    private async Task<string?> RefreshContactBatchBearerAsync(ManualContactBatchE2eClient contact, CancellationToken ct)
    {
        var server = RelayEndpointResolver.ResolveApiBaseUrl(_auth.ServerUrl.TrimEnd('/'));
        var token = (await _auth.TryRefreshAccountSessionAsync(server))?.AccessToken;
        ct.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(token)) return null;
        var (_, recipient) = await contact.LoadCheckedAuthenticationAsync();
        contact.UseAuthentication(token, recipient);
        return token;
    }
}
