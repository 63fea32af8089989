using System.Collections.Concurrent;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    private readonly ISettingsService _settings;
    private readonly string _accountSessionPath;
    private readonly Action<string>? _log;

    // Folder-session removals that could not finish yet, keyed by path and kind; retried on a timer.
    private readonly ConcurrentDictionary<string, PendingFolderSessionRemoval> _pendingSessionRemovals = new(StringComparer.Ordinal);
    private readonly object _pendingRemovalStoreGate = new();
    private Timer? _pendingRemovalTimer;

    /// <summary>
    /// Tokens for the relay the settings name, the account session stored at
    /// <paramref name="accountSessionPath"/>, and user-facing notes through <paramref name="log"/>.
    /// </summary>
    public AuthTokenService(ISettingsService settings, string accountSessionPath, Action<string>? log = null)
    {
        _settings = settings;
        _accountSessionPath = Path.GetFullPath(accountSessionPath);
        _log = log;
        _authRefreshLockPath = DefaultAuthRefreshLockPath(_accountSessionPath);
        _usesProductionCustodyProfile = IsProductionProfile(_accountSessionPath);
    }

    /// <summary>The configured relay, trimmed; empty when none is set.</summary>
    public string ServerUrl => (_settings.Raw?.ServerUrl ?? string.Empty).Trim();

    /// <summary>This install's device id from the settings; empty before registration.</summary>
    public string DeviceId => _settings.Raw?.DeviceId ?? string.Empty;

    /// <summary>The relay API token kept in the settings for <see cref="ServerUrl"/>.</summary>
    public string ApiToken => _settings.Raw?.Token ?? string.Empty;

    /// <summary>The folder whose agent session the window currently works with; empty when none.</summary>
    public string ActiveFolderPath { get; set; } = string.Empty;

    public string AccountSessionPath => _accountSessionPath;

    /// <summary>The stored API token belongs to the configured relay, so it may go to <paramref name="requestUrl"/> only on that origin.</summary>
    internal bool StoredSessionAllowsRelay(string? requestUrl)
    {
        var configured = RelayOrigin(ServerUrl);
        return configured is not null && string.Equals(configured, RelayOrigin(requestUrl), StringComparison.OrdinalIgnoreCase);
    }

    internal string GetApiTokenForRelay(string? requestUrl) => StoredSessionAllowsRelay(requestUrl) ? ApiToken : string.Empty;

    /// <summary>
    /// The account session's access token when it was issued by <paramref name="requestUrl"/>'s
    /// relay, is still valid and was not refused by the relay; otherwise empty. No refresh here.
    /// </summary>
    public string GetAccountAccessTokenForRelay(string? requestUrl)
    {
        var account = ReadAccountSession();
        if (account is null || IsSessionEndedByServerAction(account) || !VerifiedRelayAllowsRequest(account, requestUrl))
            return string.Empty;
        return !string.IsNullOrWhiteSpace(account.AccessToken)
            && account.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
            && !IsAccessTokenRefusedByRelay(account.AccessToken)
                ? account.AccessToken
                : string.Empty;
    }
}
