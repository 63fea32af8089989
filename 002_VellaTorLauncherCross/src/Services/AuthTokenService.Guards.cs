using VellaTor.Core.Transfers;

namespace VellaTor.Launcher.Cross.Services;

// Account-lifetime guards and token reads for work that must not outlive the account it began under.
public sealed partial class AuthTokenService
{
    /// <summary>The pre-read of an account access pass: whose it is, its account epoch, and whether the device credential stands in.</summary>
    internal sealed record AccountAccessPreRead(string ContextKey, long ActivityEpoch, bool UsesDeviceCredential);

    /// <summary>How the current account access was had: still valid, just refreshed, a cached token after a failed refresh, or none.</summary>
    internal enum TokenStatus
    {
        Valid,
        RefreshedValid,
        AttentionRequired,
        SignedOut,
    }

    /// <summary>
    /// The account access for one relay: the token, how it was had, and whether this process holds
    /// custody of the account's keys (without custody, end-to-end work cannot be prepared).
    /// </summary>
    internal sealed record CurrentAccess(
        TokenStatus Status,
        string AccessToken,
        bool OwnerCustodyVerified,
        ManualTransferPreparationCode? FailureCode = null,
        string DisplayMessage = "",
        string? ServerMessage = null);

    /// <summary>
    /// The account access for <paramref name="server"/>: the stored token while valid, else a
    /// refreshed one; when refreshing fails while the session stands, its cached token with
    /// AttentionRequired; SignedOut without a session for that relay.
    /// </summary>
    internal async Task<CurrentAccess> ResolveCurrentAccessAsync(string server, CancellationToken cancellationToken = default)
    {
        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl((server ?? string.Empty).Trim().TrimEnd('/'));
        var session = ReadAccountSession();
        var custody = CustodyReadCurrent && !string.IsNullOrWhiteSpace(session?.OwnerUserId);
        CurrentAccess Access(TokenStatus status, string token) => new(status, token, custody,
            custody ? null : ManualTransferPreparationCode.E2eUnavailable,
            custody ? string.Empty : "This device does not hold the account's keys right now.");

        var stored = GetAccountAccessTokenForRelay(apiBase);
        if (!string.IsNullOrWhiteSpace(stored)) return Access(TokenStatus.Valid, stored);
        if (session is null || !VerifiedRelayAllowsRequest(session, apiBase)) return Access(TokenStatus.SignedOut, string.Empty);
        var refreshed = await EnsureValidTokenForRelayAsync(apiBase, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(refreshed)) return Access(TokenStatus.RefreshedValid, refreshed);
        return string.IsNullOrWhiteSpace(session.AccessToken) || IsAccessTokenRefusedByRelay(session.AccessToken)
            ? Access(TokenStatus.SignedOut, string.Empty)
            : Access(TokenStatus.AttentionRequired, session.AccessToken);
    }

    /// <summary>True while the account lifetime captured now lasts (same generation, lifecycle not ended).</summary>
    internal Func<bool> CaptureAccountLifecycleGuard()
    {
        var context = CaptureRefreshContext();
        var token = context.CancellationToken;
        Func<Func<bool>, bool>? guard = context.MutationGuard;
        return guard is null ? () => !token.IsCancellationRequested : () => guard(static () => true);
    }

    /// <summary>Runs an account-session mutation only inside the account lifetime captured now; null when none is wired.</summary>
    internal Func<Func<bool>, bool>? CaptureAccountSessionMutationGuard() => CaptureRefreshContext().MutationGuard;

    /// <summary>The configured account id, or null when signed out.</summary>
    internal string? GetConfiguredUserId() => NullIfBlank(_settings.Raw?.UserId)?.Trim();

    /// <summary>A valid account access token for the configured relay, refreshed when it expired; null when none can be had.</summary>
    internal Task<string?> EnsureValidTokenAsync(CancellationToken cancellationToken)
        => EnsureValidTokenForRelayAsync(RelayEndpointResolver.ResolveApiBaseUrl(ServerUrl.TrimEnd('/')), cancellationToken);

    private Task<string?> EnsureValidTokenForRelayAsync(string apiBase, CancellationToken cancellationToken)
    {
        var context = CaptureRefreshContext();
        Func<Func<bool>, bool>? guard = context.MutationGuard;
        return ResolveFreshAccountAccessTokenAsync(apiBase, [], cancellationToken,
            guard ?? (action => !cancellationToken.IsCancellationRequested && action()));
    }

    /// <summary>The folder's own relay credential, read from its session; empty when the folder is not configured here.</summary>
    internal Task<string> ResolveFolderApiTokenAsync(string folderId)
    {
        var folder = _settings.Raw?.Folders?.FirstOrDefault(entry =>
            string.Equals(entry.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
        return folder is null
            ? Task.FromResult(string.Empty)
            : GetFolderAccessTokenForRelayAsync(folder.LocalPath, RelayEndpointResolver.ResolveApiBaseUrl(ServerUrl.TrimEnd('/')));
    }

    /// <summary>
    /// What an account pass may run under right now: the live account session, or else the
    /// device's own credential; null when neither exists (signed out, no session).
    /// </summary>
    internal AccountAccessPreRead? TryPreReadLatestAccountAccessContext()
    {
        var epoch = _accountGenerationGate?.Capture() ?? 0;
        if (HasLiveAccountSession()) return new AccountAccessPreRead(CurrentProfileKey, epoch, false);
        return string.IsNullOrWhiteSpace(ApiToken) ? null : new AccountAccessPreRead(CurrentProfileKey, epoch, true);
    }
}
