namespace VellaTor.Launcher.Cross.Services;

// Account-lifetime guards and token reads for work that must not outlive the account it began under.
public sealed partial class AuthTokenService
{
    /// <summary>The pre-read of an account access pass: whose it is, its account epoch, and whether the device credential stands in.</summary>
    internal sealed record AccountAccessPreRead(string ContextKey, long ActivityEpoch, bool UsesDeviceCredential);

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
    {
        var context = CaptureRefreshContext();
        Func<Func<bool>, bool>? guard = context.MutationGuard;
        return ResolveFreshAccountAccessTokenAsync(
            RelayEndpointResolver.ResolveApiBaseUrl(ServerUrl.TrimEnd('/')),
            [],
            cancellationToken,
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
