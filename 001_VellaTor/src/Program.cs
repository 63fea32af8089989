/*
 * Manages the sync agent's device auth session: it reads and writes the session JSON file,
 * refreshes tokens against the relay, registers the device with a bootstrap token, and waits for a
 * launcher sign-in. Every write of the shared session file goes through a cross-process file lock
 * and a compare-and-swap check. The check compares the file against the session the caller started
 * from, so concurrent agent processes neither overwrite each other's rotated tokens nor register a
 * duplicate device. Network refreshes run outside the lock, and only the commit step holds it.
 * Callers get the winning session back, and its access token is applied to the shared HttpClient.
 */
using System.Runtime.InteropServices;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FastRsync.Delta;
using FastRsync.Hash;
using FastRsync.Signature;
using FastRsync.Diagnostics;
using Sentry;
using VellaTor.Core.Chunks;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;
using System.Linq;
using VellaTor.Core.NetworkFallback;
using VellaTor.Core.Tunnels;
using VellaTor.Agent.RemoteAccess;

internal partial class Program
{
    /// <summary>
    /// When AgentProductIdentity.TryRunCommand recognises the arguments as a command, Main awaits
    /// an already-completed task holding that command's output. Otherwise it runs the normal
    /// ProgramMainAsync path.
    /// </summary>
    private static async Task Main(string[] args) => await (AgentProductIdentity.TryRunCommand(args, out _, out string commandOutput) ? Task.FromResult(commandOutput) : ProgramMainAsync(args));

    internal static string StableSignatureIdentity(ServerFileRecord item) =>
        $"{item.Id}\u001F{item.Version}\u001F{ManifestSha256(item)}";

    /// <summary>
    /// Null, empty and whitespace-only paths are rejected. No other validation of the path happens
    /// here.
    /// </summary>
    internal static bool IsUsableAgentPath(string? path) => !string.IsNullOrWhiteSpace(path);

    internal static bool IsServerUnreachable(Exception ex) => VellaTor.Agent.SyncStatusFailureClassifier.IsServerUnreachable(ex);

    /// <summary>
    /// Adopts the auth session written by the launcher's login bridge,
    /// waiting for the operator to sign in if no session exists yet.
    /// </summary>
    internal static async Task<AgentAuthSession> WaitForLauncherLoginAuthSessionAsync(string authSessionPath, CancellationToken cancellationToken)
    {
        // The loop ends only by returning a session read from disk or by throwing on cancellation.
        // It never gives up on its own.
        int attempt = 0;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var fromDisk = ReadAuthSessionFromDisk(authSessionPath);
            if (fromDisk != null)
            {
                Console.WriteLine("[sync][AUTH] Adopted the auth session written by a launcher sign-in; resuming sync for this folder.");
                return fromDisk;
            }

            attempt++;
            // Logs on the first attempt and then on every 30th attempt, which keeps the console
            // quiet during a long wait.
            if (attempt == 1 || attempt % 30 == 0)
            {
                Console.WriteLine(
                    "[sync][AUTH] Still waiting for sign-in: no auth session at "
                    + LogValue.Escape(authSessionPath)
                    + ". Sign in via the launcher (email login) to resume this folder.");
            }

            // The back-off grows by one second per attempt and is capped at 30 seconds. Attempt 5
            // waits 5 s, and attempt 40 waits 30 s. Cancellation also interrupts the delay itself.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, attempt)), cancellationToken);
        }
    }

    /// <summary>
    /// The steps run in a fixed order: adopt a newer session from disk, validate it, fan it out,
    /// and use it as-is if it still has more than five minutes left. If not, refresh it with
    /// compare-and-swap. If that fails, adopt a session another process rotated on disk. Only as
    /// the last step, and only when allowReRegister is true, register the device again with the
    /// bootstrap token.
    /// </summary>
    internal static async Task<AgentAuthSession> RefreshSessionAgainstDiskAsync(
        HttpClient httpClient,
        string serverUrl,
        string bootstrapToken,
        string deviceId,
        string userId,
        string folderId,
        string authSessionPath,
        AgentAuthSession current,
        bool allowReRegister,
        CancellationToken cancellationToken)
    {
        // A sibling folder profile may have refreshed (rotated) this persisted session while our
        // attempt failed; adopt any NEWER persisted session before deciding whether to re-register.
        var onDisk = ReadAuthSessionFromDisk(authSessionPath);
        // A disk session is adopted only if its token differs and it also expires later. A
        // different token with an earlier expiry is ignored.
        if (onDisk != null
            && !string.Equals(onDisk.AccessToken, current.AccessToken, StringComparison.Ordinal)
            && onDisk.AccessTokenExpiresAtUtc > current.AccessTokenExpiresAtUtc)
        {
            current = onDisk;
        }

        // Throws 403 before any fan-out or network call if the session lacks any identity field or
        // was issued by a different relay endpoint.
        ValidateSessionServerIdentity(current, serverUrl);
        await FanOutSessionToActiveRootsAsync(authSessionPath, current, cancellationToken);

        // The five-minute margin means a token with four minutes left is refreshed now rather than
        // used.
        if (current.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(5))
        {
            ApplyBearerToken(httpClient, current.AccessToken);
            return current;
        }

        var refreshDeviceId = ResolveRequestDeviceId(current.DeviceId, deviceId);
        // Passing current as the source session makes the commit conditional. The refreshed tokens
        // are written only if the file still holds current, and fanOutToActiveRoots is true.
        var (refreshed, _, _) = await TryRefreshAuthSessionAsync(
            httpClient,
            serverUrl,
            refreshDeviceId,
            current.RefreshToken,
            cancellationToken,
            authSessionPath,
            current,
            true,
            null);
        if (refreshed is not null)
        {
            ApplyBearerToken(httpClient, refreshed.AccessToken);
            Console.WriteLine("[sync][AUTH] Refreshed or adopted the current device session.");
            return refreshed;
        }

        // Before falling through, see whether a sibling agent process already refreshed the
        // persisted session in the meantime; self-registering in that window would mint a second,
        // separate device for the very same folder.
        AgentAuthSession? siblingSession = ReadAuthSessionFromDisk(authSessionPath);
        // Only the access token is compared here, not expiry. Any differing on-disk session is
        // preferred to registering a second device.
        if (siblingSession is not null
            && !string.Equals(siblingSession.AccessToken, current.AccessToken, StringComparison.Ordinal))
        {
            // Throws 403 if the sibling's session belongs to another relay endpoint, so a foreign
            // session is never applied to this client.
            ValidateSessionServerIdentity(siblingSession, serverUrl);
            Console.WriteLine("[sync][AUTH] Adopted refreshed session from disk (rotated by another process).");
            // A sibling session close to expiry gets one refresh attempt. If that attempt fails,
            // the sibling session is still applied as-is below.
            if (siblingSession.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(5))
            {
                var (siblingRefreshed, _, _) = await TryRefreshAuthSessionAsync(
                    httpClient,
                    serverUrl,
                    ResolveRequestDeviceId(siblingSession.DeviceId, deviceId),
                    siblingSession.RefreshToken,
                    cancellationToken,
                    authSessionPath,
                    siblingSession,
                    true,
                    null);
                if (siblingRefreshed is not null)
                {
                    ApplyBearerToken(httpClient, siblingRefreshed.AccessToken);
                    Console.WriteLine("[sync][AUTH] Refreshed or adopted the current device session.");
                    return siblingRefreshed;
                }
            }

            ApplyBearerToken(httpClient, siblingSession.AccessToken);
            return siblingSession;
        }

        // When re-registering is not allowed, the caller receives a 403 whose message marks the
        // device as parked until a new sign-in.
        if (!allowReRegister)
        {
            throw new HttpRequestException(
                "Device session parked (device_revoked); awaiting re-sign-in.",
                null,
                HttpStatusCode.Forbidden);
        }

        // Registration uses the bootstrap token, and the result is persisted with current as the
        // expected source. A concurrent change to the file therefore makes the persistence step
        // throw 409 or return the other process's session instead of overwriting it.
        var registered = await RegisterDeviceAsSessionAsync(httpClient, serverUrl, bootstrapToken, deviceId, userId, folderId, cancellationToken);
        var newSession = await PersistRegisteredAuthSessionAsync(
            authSessionPath,
            registered,
            current,
            cancellationToken,
            null);
        ApplyBearerToken(httpClient, newSession.AccessToken);
        Console.WriteLine("[sync][AUTH] Re-registered device session.");
        return newSession;
    }

    /// <summary>
    /// Opaque local lock for every CAS writer of the shared device session file. Failure to enter
    /// it fails closed with no account write.
    /// </summary>
    internal static async Task<IDisposable> AcquireSessionCommitLockAsync(
        CancellationToken cancellationToken,
        string? lockPathOverride = null)
    {
        // The lock path is resolved inside a try block so that any setup failure, such as a
        // missing profile folder or an I/O error, surfaces as a 503 instead of an unexpected
        // exception type.
        String lockPath;
        try
        {
            // Resolution order is the explicit override, then VELLATOR_AUTH_REFRESH_LOCK, then a
            // lock file under the shared app-data root. Blank or whitespace-only values fall
            // through to the next source.
            lockPath = lockPathOverride?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(lockPath))
            {
                lockPath = Environment.GetEnvironmentVariable("VELLATOR_AUTH_REFRESH_LOCK")?.Trim() ?? string.Empty;
            }
            if (string.IsNullOrWhiteSpace(lockPath))
            {
                var appData = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR")?.Trim();
                if (string.IsNullOrWhiteSpace(appData))
                {
                    // .NET's ApplicationData is ~/.config on Linux; retain VellaTor's native Apple
                    // Application Support root instead of diverging the shared lock and stores.
                    appData = OperatingSystem.IsMacOS()
                        ? (Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                            is { } userProfile && !string.IsNullOrWhiteSpace(userProfile)
                            ? Path.Combine(userProfile, "Library", "Application Support")
                            : throw new DirectoryNotFoundException(
                                "The shared VellaTor app-data directory is unavailable."))
                        : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                }

                // The macOS branch throws on its own. This check catches an empty ApplicationData
                // folder path on the other platforms, or a blank VELLATOR_APPDATA_DIR that fell
                // through.
                if (string.IsNullOrWhiteSpace(appData))
                {
                    throw new DirectoryNotFoundException("The shared VellaTor app-data directory is unavailable.");
                }

                lockPath = ProductAppDataPaths.ResolveProductDataPath(appData, "auth-refresh.lock");
            }

            // Creates the lock file's parent directory up front, so that the FileStream open below
            // fails only on contention or permissions, not on a missing folder.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lockPath))!);
        }
        catch (Exception ex)
        {
            // Without a reliable shared write lock NO session file may be written. Fail closed; the
            // caller's existing transient backoff retries once the app-data directory is reachable again.
            throw new HttpRequestException(
                "Could not prepare the shared auth-session commit lock; refusing to write credentials.",
                ex,
                HttpStatusCode.ServiceUnavailable);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // 20 s total / 250 ms poll, no cross-process TTL. The deadline starts after lock-path setup
        // so an app-data I/O stall cannot consume the wait budget.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes the open exclusive across processes. The returned stream is
                // the lock itself, and disposing it releases the lock.
                var stream = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                // If cancellation arrives right after the open succeeds, the stream is disposed
                // before throwing, so the lock is not left held by an abandoned caller.
                if (cancellationToken.IsCancellationRequested)
                {
                    stream.Dispose();
                    cancellationToken.ThrowIfCancellationRequested();
                }
                return stream;
            }
            catch (IOException)
            {
                try
                {
                    await Task.Delay(250, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
            }
            catch (Exception ex)
            {
                throw new HttpRequestException(
                    "Could not acquire the shared auth-session commit lock; refusing to write credentials.",
                    ex,
                    HttpStatusCode.ServiceUnavailable);
            }
        }

        throw new HttpRequestException(
            "Timed out waiting for the shared auth-session commit lock; refusing to write credentials.",
            null,
            HttpStatusCode.ServiceUnavailable);
    }

    /// <summary>
    /// Registers this machine as an agent device and turns the server's response into a session
    /// bound to serverUrl. The response must contain both tokens.
    /// </summary>
    internal static async Task<AgentAuthSession> RegisterDeviceAsSessionAsync(
        HttpClient httpClient,
        string serverUrl,
        string bootstrapToken,
        string deviceId,
        string userId,
        string folderId,
        CancellationToken cancellationToken)
    {
        // Clears any bearer token on the shared client so this request authenticates only with the
        // X-Api-Token header. Callers apply the new session's token afterwards.
        httpClient.DefaultRequestHeaders.Authorization = null;
        using var request = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/devices/register");
        request.Headers.TryAddWithoutValidation("X-Api-Token", bootstrapToken);
        request.Content = JsonContent.Create(new
        {
            deviceId,
            userId,
            deviceName = Environment.MachineName,
            devicePlatform = DevicePlatformName(),
            deviceFingerprint = StableDeviceFingerprint(deviceId),
            isAgent = true
        });

        using var response = await httpClient.SendAsync(request, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // The HTTP status is carried on the exception, so callers can tell a rejection such as
            // 403 apart from other failures.
            throw new HttpRequestException($"Device registration failed: HTTP {(int)response.StatusCode}: {body}", null, response.StatusCode);
        }

        var registration = await response.Content.ReadFromJsonAsync<AgentDeviceRegistrationResponse>(cancellationToken);
        if (registration is null
            || string.IsNullOrWhiteSpace(registration.AccessToken)
            || string.IsNullOrWhiteSpace(registration.RefreshToken))
        {
            throw new InvalidOperationException("Device registration did not return session tokens.");
        }

        // DateTimeOffset.Parse throws FormatException on a missing or malformed expiry. If the
        // server returns a blank DeviceId, the requested one is kept.
        return new AgentAuthSession(
            registration.AccessToken,
            DateTimeOffset.Parse(registration.AccessTokenExpiresAtUtc),
            registration.RefreshToken,
            DateTimeOffset.Parse(registration.RefreshTokenExpiresAtUtc),
            string.IsNullOrWhiteSpace(registration.DeviceId) ? deviceId : registration.DeviceId,
            registration.UserId,
            serverUrl);
    }

    /// <summary>
    /// Creates the user and then the folder with the bootstrap token. A failed user upsert throws
    /// before the folder request is sent.
    /// </summary>
    internal static async Task EnsureUserAndFolderExistAsync(
        HttpClient httpClient,
        string serverUrl,
        string bootstrapToken,
        string userId,
        string folderId,
        string sourceDeviceId,
        CancellationToken cancellationToken)
    {
        using var userRequest = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/users/upsert");
        userRequest.Headers.TryAddWithoutValidation("X-Api-Token", bootstrapToken);
        userRequest.Content = JsonContent.Create(new
        {
            id = userId,
            email = userId + "@local.vellator",
            name = userId,
            tier = "starter"
        });

        using var userResponse = await httpClient.SendAsync(userRequest, cancellationToken);
        if (!userResponse.IsSuccessStatusCode)
        {
            var userBody = await userResponse.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"User bootstrap failed: HTTP {(int)userResponse.StatusCode}: {userBody}", null, userResponse.StatusCode);
        }

        using var folderRequest = new HttpRequestMessage(HttpMethod.Post, serverUrl + "/folders/create");
        folderRequest.Headers.TryAddWithoutValidation("X-Api-Token", bootstrapToken);
        folderRequest.Content = JsonContent.Create(new
        {
            id = folderId,
            ownerUserId = userId,
            name = folderId,
            sourceDeviceId
        });

        using var folderResponse = await httpClient.SendAsync(folderRequest, cancellationToken);
        if (!folderResponse.IsSuccessStatusCode)
        {
            var folderBody = await folderResponse.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"Folder bootstrap failed: HTTP {(int)folderResponse.StatusCode}: {folderBody}", null, folderResponse.StatusCode);
        }
    }

    /// <summary>
    /// Resolves which device identity to authenticate a request with.
    ///
    /// <paramref name="sessionDeviceId"/> — the device id the loaded
    /// session belongs to — wins whenever it names an actual device;
    /// <paramref name="configuredDeviceId"/> is only the fallback
    /// for when that session has no real identity of its own
    /// (<c>demo-device-id</c>, or empty).
    /// </summary>
    internal static string ResolveRequestDeviceId(string? sessionDeviceId, string configuredDeviceId)
    {
        // Examples: " dev-7 " returns "dev-7"; "Demo-Device-Id" returns configuredDeviceId because
        // the comparison ignores case; null or whitespace also returns configuredDeviceId. The
        // fallback value itself is returned untrimmed.
        var sessionDevice = (sessionDeviceId ?? string.Empty).Trim();
        if (sessionDevice.Length > 0
            && !string.Equals(sessionDevice, "demo-device-id", StringComparison.OrdinalIgnoreCase))
        {
            return sessionDevice;
        }

        return configuredDeviceId;
    }

    internal static bool RelayEndpointsMatch(string first, string second) =>
        RelayFallbackEndpoints.AreSameRelayEndpoint(first, second);

    /// <summary>
    /// All five identity fields must be non-blank, and the issuer must be the same relay endpoint
    /// as the configured URL.
    /// </summary>
    internal static bool SessionMatchesConfiguredRelayEndpoint(AgentAuthSession session, string serverUrl) =>
        !string.IsNullOrWhiteSpace(session.ServerUrl)
        && !string.IsNullOrWhiteSpace(session.OwnerUserId)
        && !string.IsNullOrWhiteSpace(session.DeviceId)
        && !string.IsNullOrWhiteSpace(session.AccessToken)
        && !string.IsNullOrWhiteSpace(session.RefreshToken)
        && RelayEndpointsMatch(session.ServerUrl, serverUrl);

    internal static void ValidateSessionServerIdentity(AgentAuthSession session, string serverUrl)
    {
        if (SessionMatchesConfiguredRelayEndpoint(session, serverUrl))
        {
            return;
        }

        throw new HttpRequestException(
            "Saved device session cannot be used with the configured relay endpoint.",
            null,
            HttpStatusCode.Forbidden);
    }

    /// <summary>
    /// Returns the issuer recorded in the session, not actualServerUrl, and only when the session
    /// is complete, belongs to the same device and refresh token, and was issued by a matching
    /// endpoint. Any mismatch returns null.
    /// </summary>
    internal static string? GetSessionRefreshServerUrl(
        AgentAuthSession? sourceSession,
        string actualServerUrl,
        string deviceId,
        string refreshToken)
    {
        if (sourceSession is null
            || string.IsNullOrWhiteSpace(sourceSession.ServerUrl)
            || string.IsNullOrWhiteSpace(sourceSession.OwnerUserId)
            || string.IsNullOrWhiteSpace(sourceSession.DeviceId)
            || string.IsNullOrWhiteSpace(sourceSession.AccessToken)
            || string.IsNullOrWhiteSpace(sourceSession.RefreshToken)
            || !string.Equals(sourceSession.DeviceId, deviceId, StringComparison.Ordinal)
            || !string.Equals(sourceSession.RefreshToken, refreshToken, StringComparison.Ordinal)
            || !RelayEndpointsMatch(sourceSession.ServerUrl, actualServerUrl))
        {
            return null;
        }

        return sourceSession.ServerUrl;
    }

    /// <summary>
    /// The result tuple has three shapes. A session means success. A status and body mean the
    /// server answered with a non-success code. All three null means no request was made, the
    /// response was empty, or the call threw. With the default null sourceSession, this overload
    /// always returns all nulls without sending anything.
    /// </summary>
    internal static async Task<(AgentAuthSession? Session, HttpStatusCode? FailureStatus, string? FailureBody)> TryRefreshAuthSessionAsync(
        HttpClient httpClient,
        string serverUrl,
        string deviceId,
        string refreshToken,
        CancellationToken cancellationToken,
        AgentAuthSession? sourceSession = null)
    {
        var verifiedServerUrl = GetSessionRefreshServerUrl(sourceSession, serverUrl, deviceId, refreshToken);
        if (verifiedServerUrl is null)
        {
            // A persisted/injected session cannot authorize a refresh unless it proves which issuer
            // accepted it. Reject before any request or rotating-token mutation.
            return (null, null, null);
        }

        try
        {
            // The request goes to serverUrl. It has already been shown to match the session's
            // issuer via RelayEndpointsMatch.
            using var response = await httpClient.PostAsJsonAsync(serverUrl + "/auth/refresh", new
            {
                deviceId,
                refreshToken
            }, cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                string? failureBody = null;
                try
                {
                    failureBody = await response.Content.ReadAsStringAsync(cancellationToken);
                }
                catch
                {
                    // Unreadable body is non-disclosable detail only; status remains.
                }

                return (null, response.StatusCode, failureBody);
            }

            var envelope = await response.Content.ReadFromJsonAsync<AgentAuthSessionResponse>(cancellationToken);
            if (envelope is null)
            {
                return (null, null, null);
            }

            // The new session keeps the requested deviceId and the source's owner and issuer.
            // verifiedServerUrl is non-null at this point, so OwnerUserId always comes from
            // sourceSession.
            return (new AgentAuthSession(
                envelope.AccessToken,
                DateTimeOffset.Parse(envelope.AccessTokenExpiresAtUtc),
                envelope.RefreshToken,
                DateTimeOffset.Parse(envelope.RefreshTokenExpiresAtUtc),
                deviceId,
                sourceSession is null || verifiedServerUrl is null ? null : sourceSession.OwnerUserId,
                verifiedServerUrl), null, null);
        }
        catch (Exception ex) when (IsServerUnreachable(ex))
        {
            // Transient (DNS/connect/TLS/timeout): caller retries with backoff on the
            // same URL. Never report a revocation for a network hiccup.
            return (null, null, null);
        }
        catch (Exception ex)
        {
            // A non-network failure here means the device can no longer renew: it
            // falls through to re-registration, which can orphan its session.
            Telemetry.CaptureError(
                "Agent session refresh failed with a non-network error; the device cannot renew its token and will fall back to re-registration (permanent-401 / auth-orphan risk).",
                ex);
            return (null, null, null);
        }
    }

    /// <summary>
    /// A new RemoteSessionRenewer is built on every call around the shared gate and backoff. Its
    /// refresh delegate uses the persisting refresh overload with fan-out and reduces the outcome
    /// to a success flag plus the failure status and body.
    /// </summary>
    internal static Task<VellaTor.Agent.RemoteAccess.RemoteSessionRenewal> RenewRemoteSessionAsync(
        HttpClient httpClient,
        SemaphoreSlim gate,
        RemoteConnectRenewalBackoff backoff,
        string serverUrl,
        string? rejectedToken,
        bool launcherOwned,
        CancellationToken cancellationToken,
        bool reportRefusal = true)
    {
        return new VellaTor.Agent.RemoteAccess.RemoteSessionRenewer(
                gate,
                backoff,
                () => VellaTor.Agent.RemoteAccess.RemoteAccessContext.SessionFileForRenewal(serverUrl),
                ReadAuthSessionFromDisk,
                async (path, session, ct) =>
                {
                    var (refreshed, status, body) = await TryRefreshAuthSessionAsync(
                            httpClient,
                            serverUrl,
                            session.DeviceId,
                            session.RefreshToken,
                            ct,
                            path,
                            session,
                            true,
                            null);
                    return new VellaTor.Agent.RemoteAccess.RemoteRefreshAttempt(refreshed is not null, status, body);
                },
                launcherOwned,
                reportRefusal: reportRefusal)
            .EnsureFreshAsync(rejectedToken, cancellationToken);
    }

    /// <summary>
    /// The network refresh runs before the lock is taken, so a slow server does not hold other
    /// writers off the lock. Only the read-compare-write commit runs under it.
    /// </summary>
    internal static async Task<(AgentAuthSession? Session, HttpStatusCode? FailureStatus, string? FailureBody)> TryRefreshAuthSessionAsync(
        HttpClient httpClient,
        string serverUrl,
        string deviceId,
        string refreshToken,
        CancellationToken cancellationToken,
        string authSessionPath,
        AgentAuthSession? sourceSession,
        bool fanOutToActiveRoots,
        string? lockPathOverride = null)
    {
        var refreshResult = await TryRefreshAuthSessionAsync(
            httpClient, serverUrl, deviceId, refreshToken, cancellationToken, sourceSession);
        var refreshed = refreshResult.Session;
        if (refreshed is null)
        {
            // Failures are returned as-is and nothing is written. A non-null session also implies
            // sourceSession was non-null, which makes the null-forgiving uses below sound.
            return refreshResult;
        }

        using (await AcquireSessionCommitLockAsync(cancellationToken, lockPathOverride))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = ReadAuthSessionFromDisk(authSessionPath);
            // Compare-and-swap: the refreshed session is written only while the file still holds
            // exactly the session the refresh started from.
            if (PersistedSessionMatchesSource(current, sourceSession!))
            {
                if (fanOutToActiveRoots)
                {
                    // Fan-out writes the session to each active root, passing the source session
                    // along. Without fan-out, only authSessionPath is written, through the
                    // materialization-aware writer.
                    FanOutSessionToActiveRootsCore(authSessionPath, refreshed, sourceSession);
                }
                else
                {
                    AgentSessionPersistence.Shared.Persist(authSessionPath, refreshed, WriteAuthSessionSafelyIfNoMaterialization);
                }

                return refreshResult;
            }

            // Another process already persisted the same device session while this request was in flight.
            // Accept that exact completed snapshot instead of rejecting it as a conflict or overwriting it.
            if (PersistedSessionIsAnotherProcessRefresh(current, sourceSession!, serverUrl))
            {
                return (current, null, null);
            }

            // Any other change to the file, such as a different device, owner or issuer, or an
            // expired session, gives 409 and leaves the file untouched.
            throw new HttpRequestException(
                "Saved device session changed during refresh; refusing to overwrite it.",
                null,
                HttpStatusCode.Conflict);
        }
    }

    /// <summary>
    /// Matches on issuer endpoint, owner, device and both tokens. Expiry times are not compared, so
    /// a rewrite with the same tokens but different expiries still counts as unchanged.
    /// </summary>
    internal static bool PersistedSessionMatchesSource(AgentAuthSession? onDisk, AgentAuthSession sourceSession) =>
        onDisk is not null
        && !string.IsNullOrWhiteSpace(onDisk.ServerUrl)
        && !string.IsNullOrWhiteSpace(sourceSession.ServerUrl)
        && RelayEndpointsMatch(onDisk.ServerUrl, sourceSession.ServerUrl)
        && string.Equals(onDisk.OwnerUserId, sourceSession.OwnerUserId, StringComparison.Ordinal)
        && string.Equals(onDisk.DeviceId, sourceSession.DeviceId, StringComparison.Ordinal)
        && string.Equals(onDisk.AccessToken, sourceSession.AccessToken, StringComparison.Ordinal)
        && string.Equals(onDisk.RefreshToken, sourceSession.RefreshToken, StringComparison.Ordinal);

    /// <summary>
    /// Counts as a refresh by another process when the candidate is a complete session for the
    /// configured endpoint, has the same issuer, owner and device as the source, differs in at
    /// least one token, and has both tokens unexpired at this moment.
    /// </summary>
    internal static bool PersistedSessionIsAnotherProcessRefresh(AgentAuthSession? candidate, AgentAuthSession sourceSession, string serverUrl)
    {
        var now = DateTimeOffset.UtcNow;
        return candidate is not null
            && SessionMatchesConfiguredRelayEndpoint(candidate, serverUrl)
            && !string.IsNullOrWhiteSpace(sourceSession.ServerUrl)
            && RelayEndpointsMatch(candidate.ServerUrl, sourceSession.ServerUrl)
            && string.Equals(candidate.OwnerUserId, sourceSession.OwnerUserId, StringComparison.Ordinal)
            && string.Equals(candidate.DeviceId, sourceSession.DeviceId, StringComparison.Ordinal)
            && (!string.Equals(candidate.AccessToken, sourceSession.AccessToken, StringComparison.Ordinal)
                || !string.Equals(candidate.RefreshToken, sourceSession.RefreshToken, StringComparison.Ordinal))
            && candidate.AccessTokenExpiresAtUtc > now
            && candidate.RefreshTokenExpiresAtUtc > now;
    }

    internal static AgentAuthSession? ReadAuthSessionFromDisk(string authSessionPath)
    {
        try
        {
            // A path that FolderSessionPathSafety declines to read returns null with no telemetry,
            // and so does a missing file.
            if (!FolderSessionPathSafety.TryReadTextFile(authSessionPath, out var json))
            {
                return null;
            }

            var session = JsonSerializer.Deserialize<AgentAuthSession>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // Sessions from a legacy issuer are returned with ServerUrl replaced by
            // LegacySessionIssuer.AdoptedIssuer. The file itself is not rewritten here.
            if (session is null || !LegacySessionIssuer.NeedsAdoption(session.ServerUrl))
            {
                return session;
            }

            return session with { ServerUrl = LegacySessionIssuer.AdoptedIssuer };
        }
        catch (Exception ex)
        {
            Telemetry.CaptureNotice(
                "Agent auth-session file exists but could not be read/parsed (" + ex.GetType().Name + "); treating the device as signed-out will re-register it and can orphan its session/folder membership.",
                "agent-auth",
                new[] { "agent-auth-session-unreadable" });
            return null;
        }
    }

    internal static void WriteAuthSession(string authSessionPath, AgentAuthSession session)
    {
        // The write is atomic through FolderSessionPathSafety. A refused path throws IOException,
        // and the file is left as it was.
        if (!FolderSessionPathSafety.TryWriteAtomicFile(authSessionPath, JsonSerializer.Serialize(session)))
        {
            throw new IOException("Refusing unsafe auth-session path: " + authSessionPath);
        }
    }

    /// <summary>
    /// Writes session only when the file still holds expectedSource. A null expectedSource means no
    /// session file should exist yet. An identical session, or a valid refresh of the same device
    /// by another process, is returned in place of the write. Anything else throws 409.
    /// </summary>
    internal static async Task<AgentAuthSession> PersistAuthSessionIfSourceUnchangedAsync(
        string authSessionPath,
        AgentAuthSession session,
        AgentAuthSession? expectedSource,
        CancellationToken cancellationToken,
        string? lockPathOverride = null)
    {
        using (await AcquireSessionCommitLockAsync(cancellationToken, lockPathOverride))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = ReadAuthSessionFromDisk(authSessionPath);
            if (expectedSource is null)
            {
                if (current is not null)
                {
                    // For a first-time write, the comparison uses the new session as the
                    // reference, so a sibling's later tokens for the same device are accepted.
                    if (current == session || PersistedSessionIsAnotherProcessRefresh(current, session, session.ServerUrl ?? string.Empty))
                    {
                        return current;
                    }

                    throw new HttpRequestException(
                        "Saved device session changed during profile creation; refusing to overwrite it.",
                        null,
                        HttpStatusCode.Conflict);
                }

                // Nothing could be parsed, yet a file exists, for example one that is unreadable
                // or corrupt. It is kept rather than overwritten.
                if (File.Exists(authSessionPath))
                {
                    throw new HttpRequestException(
                        "Saved device session could not be validated after profile creation; refusing to overwrite it.",
                        null,
                        HttpStatusCode.Conflict);
                }
            }
            else if (current != expectedSource)
            {
                if (current == session || PersistedSessionIsAnotherProcessRefresh(current, expectedSource, session.ServerUrl ?? string.Empty))
                {
                    // current cannot be null here. A null current equals no non-null session and
                    // fails the refresh check, so the null-forgiving operator holds.
                    return current!;
                }

                throw new HttpRequestException(
                    "Saved device session changed during profile enrollment; refusing to overwrite it.",
                    null,
                    HttpStatusCode.Conflict);
            }

            WriteAuthSession(authSessionPath, session);
            if (expectedSource is not null)
            {
                // The sequence floor is stored only when replacing a known source, not on first
                // creation.
                StoreSessionValidationSequenceFloor(session, expectedSource);
            }

            return session;
        }
    }

    /// <summary>
    /// Returns false and skips the write when FolderSessionPathSafety reports a materialization
    /// request for the path. Otherwise it writes atomically, but only into an existing parent
    /// directory, and returns whether that write succeeded.
    /// </summary>
    internal static bool WriteAuthSessionSafelyIfNoMaterialization(string authSessionPath, AgentAuthSession session)
    {
        if (FolderSessionPathSafety.TryRequestMaterialization(authSessionPath))
        {
            return false;
        }

        return FolderSessionPathSafety.TryWriteAtomicFileExistingParent(
            authSessionPath,
            JsonSerializer.Serialize(session));
    }
}
