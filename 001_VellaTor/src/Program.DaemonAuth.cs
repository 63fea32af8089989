using System.Net;
using System.Text.Json;
using VellaTor.Agent;

/// <summary>
/// The daemon's sign-in at startup: which session it runs with (hand-off file, auth-session
/// file, token from the command line or VELLATOR_TOKEN, else none), the recovery of a rejected
/// token, and the HTTP client every relay call goes through.
/// </summary>
internal partial class Program
{
    private static readonly JsonSerializerOptions StrictAuthSessionJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The session the daemon starts with. A hand-off that adopts incoming work prefers the new
    /// session file; a session still carrying the old identity marker is passed over. A file that
    /// exists but cannot be read or parsed throws (the daemon exits). Without any file session, a
    /// token given with --token or VELLATOR_TOKEN becomes a session without refresh; without a
    /// token the daemon runs unauthenticated (null).
    /// </summary>
    internal static AgentAuthSession? ResolveAuthSession(string[] args, string? newAuthSessionPath, string? authSessionPath, string? oldAuthIdentityMarker, bool adoptIncomingWork)
    {
        foreach (var path in new[] { adoptIncomingWork ? newAuthSessionPath : null, authSessionPath })
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) continue;
            var fileSession = JsonSerializer.Deserialize<AgentAuthSession>(File.ReadAllText(path), StrictAuthSessionJson)
                ?? throw new JsonException("Empty auth session file.");
            if (oldAuthIdentityMarker is not null && AuthIdentityMarker(fileSession) == oldAuthIdentityMarker) continue;
            return fileSession;
        }
        var token = Arg(args, "--token") ?? ReadEnv("VELLATOR_TOKEN");
        return token is null
            ? null
            : new AgentAuthSession(token, DateTimeOffset.MaxValue, "", DateTimeOffset.MinValue, Arg(args, "--device-id") ?? ReadEnv("VELLATOR_DEVICE_ID") ?? "",
                Arg(args, "--user-id"), ResolveServerUrl(args));
    }

    /// <summary>The owner and device a session was issued for, as the launcher names an identity
    /// it hands off.</summary>
    internal static string AuthIdentityMarker(AgentAuthSession session) => (session.OwnerUserId ?? session.UserId) + ":" + session.DeviceId;

    /// <summary>
    /// On the first attempt of an adopted hand-off, an access token that has already expired (or
    /// expires within a minute) is treated as rejected, so the rejected-token recovery refreshes it
    /// before any relay call. Null when the token is still usable.
    /// </summary>
    internal static Task<string?> TryArmFirstAttemptMaterialRecoveryAsync(string? agentInstanceId, AgentAuthSession session)
    {
        if (session.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(1)) return Task.FromResult<string?>(null);
        Console.WriteLine("[sync][AUTH] Adopted session expired before the first attempt; refreshing it (instance=" + (agentInstanceId ?? "none") + ").");
        return Task.FromResult<string?>(session.AccessToken);
    }

    /// <summary>
    /// The durable file still holds the rejected token: it is refreshed with the file's refresh
    /// token and the result written back (compare-and-write against the file). Null when the file
    /// holds another token (the caller decides) or the refresh did not complete.
    /// </summary>
    internal static async Task<AgentAuthSession?> ReconcileRejectedAuthSessionFromFile(string? authSessionPath, AgentAuthSession fileSession, string rejectedToken, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(authSessionPath) || string.IsNullOrWhiteSpace(fileSession.ServerUrl)
            || !string.Equals(fileSession.AccessToken, rejectedToken, StringComparison.Ordinal))
            return null;
        using var httpClient = CreateHttpClient(null);
        try
        {
            var (refreshed, _, _) = await TryRefreshAuthSessionAsync(httpClient, fileSession.ServerUrl, fileSession.DeviceId,
                fileSession.RefreshToken, cancellationToken, authSessionPath, fileSession, true);
            return refreshed;
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
        {
            // Another process rewrote the file meanwhile; its session is the one to use.
            return TryReadAuthSession(authSessionPath) is { } current && current.AccessToken != rejectedToken ? current : null;
        }
    }

    /// <summary>Refreshes an in-memory session (no file) at the relay that issued it; null when
    /// the relay refused or could not be reached.</summary>
    internal static async Task<AgentAuthSession?> RefreshAuthSession(AgentAuthSession session, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(session.ServerUrl)) return null;
        using var httpClient = CreateHttpClient(null);
        var (refreshed, _, _) = await TryRefreshAuthSessionAsync(httpClient, session.ServerUrl, session.DeviceId, session.RefreshToken, cancellationToken, session);
        return refreshed;
    }

    /// <summary>
    /// A folder agent started without a session: with the relay's bootstrap token
    /// (VELLATOR_BOOTSTRAP_TOKEN, a dev relay) this device registers itself and keeps the session
    /// in the session file; otherwise it waits for the launcher's sign-in to write that file.
    /// </summary>
    internal static async Task<AgentAuthSession> AwaitStartSessionAsync(string serverUrl, string authSessionPath, string? deviceId, string? userId, string? folderId, CancellationToken cancellationToken)
    {
        if (ReadEnv("VELLATOR_BOOTSTRAP_TOKEN") is not { } bootstrapToken || string.IsNullOrWhiteSpace(userId))
            return await WaitForLauncherLoginAuthSessionAsync(authSessionPath, cancellationToken);
        using var bootstrapClient = CreateHttpClient(null);
        var registered = await RegisterDeviceAsSessionAsync(bootstrapClient, serverUrl, bootstrapToken, deviceId ?? "", userId, folderId ?? "", cancellationToken);
        Console.WriteLine("[sync][AUTH] Registered this device with the relay's bootstrap token.");
        return await PersistRegisteredAuthSessionAsync(authSessionPath, registered, null, cancellationToken, null);
    }

    /// <summary>
    /// The running daemon's session refresh, when the relay refused the access token
    /// (<paramref name="refused"/>: due now, as an expired one) or it expires within five minutes:
    /// a newer session on disk is adopted, else the refresh token is spent, else a bootstrap token
    /// registers the device again; the client's bearer follows. Null when the session has no
    /// refresh token or the refresh did not complete (the caller keeps the session it has).
    /// </summary>
    internal static async Task<AgentAuthSession?> RefreshDaemonSessionAsync(HttpClient httpClient, string serverUrl, string? authSessionPath, AgentAuthSession session, bool refused, string? deviceId, string? userId, string? folderId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(authSessionPath) || string.IsNullOrWhiteSpace(session.RefreshToken)) return null;
        var bootstrapToken = ReadEnv("VELLATOR_BOOTSTRAP_TOKEN");
        try
        {
            return await RefreshSessionAgainstDiskAsync(httpClient, serverUrl, bootstrapToken ?? "", deviceId ?? session.DeviceId, userId ?? "", folderId ?? "",
                authSessionPath, refused ? session with { AccessTokenExpiresAtUtc = DateTimeOffset.MinValue } : session, bootstrapToken is not null, cancellationToken);
        }
        catch (HttpRequestException ex)
        {
            AppConsoleRenderer.WriteSecondaryWarning("Session refresh did not complete (auth=pending_refresh, status=" + ((int?)ex.StatusCode)?.ToString(System.Globalization.CultureInfo.InvariantCulture) + ").");
            return null;
        }
    }

    /// <summary>The agent's relay client: Happy-Eyeballs sockets, redirects not followed, the
    /// bearer token when there is one.</summary>
    internal static HttpClient CreateHttpClient(string? accessToken)
    {
        var handler = AgentHttpConnectionPolicy.CreateHandler(TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(90));
        handler.AllowAutoRedirect = false;
        var httpClient = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        if (!string.IsNullOrWhiteSpace(accessToken)) SetBearerToken(httpClient, accessToken);
        return httpClient;
    }

    /// <summary>
    /// Every read names the folder and device it is for (X-Folder-Id, X-Device-Id from the
    /// launcher's environment).
    /// </summary>
    internal static void ConfigureReadWireContract(HttpClient httpClient)
    {
        var headers = httpClient.DefaultRequestHeaders;
        if (ReadEnv("VELLATOR_FOLDER_ID") is { } folderId) headers.TryAddWithoutValidation("X-Folder-Id", folderId);
        if (ReadEnv("VELLATOR_DEVICE_ID") is { } deviceId) headers.TryAddWithoutValidation("X-Device-Id", deviceId);
    }

    /// <summary>
    /// The authentication status line for the launcher. Skipped when the session's user differs
    /// from the folder's cached owner, so one account's state is never shown under another.
    /// </summary>
    internal static void WriteAuthenticationStatusIfSafe(AgentAuthSession? session, string? cachedUserId)
    {
        if (session is null)
        {
            AppConsoleRenderer.WriteStatus("Not signed in; syncing without an account (auth=none).");
            return;
        }
        if (TryGetUserId(session, out var userId) && !string.IsNullOrWhiteSpace(cachedUserId)
            && !string.Equals(userId, cachedUserId, StringComparison.Ordinal))
            return;
        AppConsoleRenderer.WriteStatus(session.RefreshTokenExpiresAtUtc <= DateTimeOffset.UtcNow && session.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow
            ? "Authentication needs attention before sync can continue (auth=expired)."
            : "Signed in (auth=ok).");
    }

    private static DateTimeOffset _lastChangeWaitAuthRefreshUtc = DateTimeOffset.MinValue;

    /// <summary>Set when a change-wait poll was refused for authentication; the session refresh
    /// consumes it.</summary>
    internal static readonly BackgroundAuthRefreshSignal ChangeWaitAuthRefresh = new();

    /// <summary>
    /// A change-wait poll refused with 401 asks for a session refresh, at most once a minute; true
    /// when it did (the wait ends and change-wait stays enabled).
    /// </summary>
    internal static bool RequestAuthRefreshForChangeWait(ChangeWaitResult changeWait, DateTimeOffset failedAtUtc)
    {
        if (changeWait.StatusCode != HttpStatusCode.Unauthorized || failedAtUtc - _lastChangeWaitAuthRefreshUtc < TimeSpan.FromMinutes(1))
            return false;
        _lastChangeWaitAuthRefreshUtc = failedAtUtc;
        ChangeWaitAuthRefresh.Request();
        return true;
    }
}
