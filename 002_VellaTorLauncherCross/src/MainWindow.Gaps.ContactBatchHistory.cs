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
            return http;
        }
        var executor = await AuthenticatedRequestExecutor.CreateAsync(
            () => _auth.ResolveFreshAccountAccessTokenAsync(server, BuildSessionCandidateFolders()),
            CreateClient,
            async _ => (await _auth.TryRefreshAccountSessionAsync(server))?.AccessToken);
        ct.ThrowIfCancellationRequested();
        return (contact, executor ?? throw new ManualTransferE2eException("manual_e2e_sign_in_required"));
    }
}
