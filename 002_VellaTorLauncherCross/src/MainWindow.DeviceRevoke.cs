using System.Net.Http;
using System.Net.Http.Json;
using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

// The account-authenticated relay calls of the Devices page (revoke) and their account and lifecycle scope.
public partial class MainWindow
{
    /// <summary>Shown when transfer could not be stopped before a revoke, so the revoke was not sent.</summary>
    private static string RevokeMacSyncStopFailed => Loc.T("Main_RevokeTransferStopFailed");

    /// <summary>A client carrying this account's relay token for <paramref name="apiBaseUrl"/> (folder credentials without one), and the token.</summary>
    private (HttpClient Http, string? AccessToken) BuildAuthenticatedApiClient(string apiBaseUrl)
    {
        var token = _auth.GetAccountAccessTokenForRelay(apiBaseUrl);
        return (BuildAccountBearerClient(token ?? string.Empty, RelayRequestTimeout, apiBaseUrl), token);
    }

    private static Task<HttpResponseMessage> SendJsonAsync<T>(
        HttpClient http, HttpMethod method, string url, T body, CancellationToken cancellationToken)
    {
        var request = new HttpRequestMessage(method, url) { Content = JsonContent.Create(body) };
        return http.SendAsync(request, cancellationToken);
    }

    /// <summary>
    /// Client work tied to the account captured as <paramref name="accountGeneration"/>: its token
    /// is cancelled when the account lifecycle moves on (switch, sign-out) or when the scope ends.
    /// </summary>
    private AccountScopedClientWork BeginAccountScopedClientWork(long accountGeneration)
    {
        var work = new AccountScopedClientWork(CaptureFolderE2eLifecycleToken());
        if (_isClosing || !_accountGeneration.IsCurrent(accountGeneration)) work.Cancel();
        return work;
    }

    /// <summary>Work under <paramref name="lifecycleToken"/> (a captured folder E2E lifecycle) may still apply its result.</summary>
    private bool IsCurrentFolderE2eLifecycle(CancellationToken lifecycleToken) =>
        !_isClosing && !lifecycleToken.IsCancellationRequested;

    /// <summary>The page scope a lifecycle token was captured for has not ended.</summary>
    private static bool IsCurrentE2ePageScope(CancellationToken lifecycleToken) => !lifecycleToken.IsCancellationRequested;

    private sealed class AccountScopedClientWork : IDisposable
    {
        private readonly CancellationTokenSource _cts;

        public AccountScopedClientWork(CancellationToken lifecycle) =>
            _cts = CancellationTokenSource.CreateLinkedTokenSource(lifecycle);

        public CancellationToken Token => _cts.Token;

        public void Cancel() => _cts.Cancel();

        public void Dispose() => _cts.Dispose();
    }
}
