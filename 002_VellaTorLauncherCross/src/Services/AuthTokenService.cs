/*
 * Resolves folder-bound access tokens, builds HttpClients that carry either a Bearer header or an
 * X-Api-Token header, and reads and writes the auth-session.json copies kept under a folder's
 * service directory. Reads from a folder go through a bounded runner
 * (FolderPathAccessProbe.Shared.RunAsync, RunUiFolderRead or RunBoundedFolderIo), so a folder that
 * does not answer turns into an empty token, a null session or a degraded client instead of a
 * blocked caller. Writes do a bounded precheck, take the shared auth refresh lock, commit the
 * folder copy under a bound, and persist the account-level session separately; on a stall, denial
 * or refusal they report it and may queue a background recovery. _ownerBackfills holds a
 * per-folder cooldown so at most one owner backfill runs per folder, and the retry loops poll
 * _requestMaterialization until a folder's metadata paths are ready.
 */
using System.Threading;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Core;
using System.Net.Http.Headers;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    /// <summary>
    /// With no active folder, the synchronous lookup runs on the thread pool with no bound.
    /// Otherwise it runs inside the shared probe, keyed per request URL. The probe callback ignores
    /// the path it is given because the inner lookup resolves the current folder itself.
    /// </summary>
    public async Task<string> GetCurrentFolderAccessTokenForRelayAsync(string requestUrl, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        var folderPath = ActiveFolderPath;
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            // The token only stops the work from being scheduled; once the lookup is running,
            // cancelling does not interrupt it.
            return await Task.Run(() => GetCurrentFolderAccessTokenForRelay(requestUrl), cancellationToken).ConfigureAwait(false);
        }

        var outcome = await FolderPathAccessProbe.Shared.RunAsync(
            folderPath,
            _ => GetCurrentFolderAccessTokenForRelay(requestUrl),
            timeout,
            true,
            "folder-current-token:" + requestUrl,
            true,
            true,
            cancellationToken).ConfigureAwait(false);
        // Any state other than Ok, such as a stall or a denial, yields the same empty string as
        // "no token", so callers cannot tell the two apart from this result.
        return outcome.State == FolderPathAccessState.Ok ? outcome.Value ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Unlike the current-folder variant, a blank folder returns empty at once rather than falling
    /// back to an unbounded lookup.
    /// </summary>
    public async Task<string> GetFolderAccessTokenForRelayAsync(string folderPath, string requestUrl, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return string.Empty;
        }

        var outcome = await FolderPathAccessProbe.Shared.RunAsync(
            folderPath,
            path => GetFolderAccessTokenForRelay(path, requestUrl),
            timeout,
            true,
            "folder-token:" + requestUrl,
            true,
            true,
            cancellationToken).ConfigureAwait(false);
        return outcome.State == FolderPathAccessState.Ok ? outcome.Value ?? string.Empty : string.Empty;
    }

    /// <summary>
    /// Forwards ActiveFolderPath as read at call time, so a blank active folder yields null without
    /// probing.
    /// </summary>
    public Task<AgentAuthSessionFile?> ReadAgentAuthSessionAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default, string operationKey = "read-agent-session", bool recordStallCooldown = true)
        => ReadAgentAuthSessionAsync(ActiveFolderPath, timeout, cancellationToken, operationKey, recordStallCooldown);

    public async Task<AgentAuthSessionFile?> ReadAgentAuthSessionAsync(string folderPath, TimeSpan? timeout = null, CancellationToken cancellationToken = default, string operationKey = "read-agent-session", bool recordStallCooldown = true)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return null;
        }

        // operationKey and recordStallCooldown are passed straight to the probe, where the token
        // overloads pass a fixed key prefix and true.
        var outcome = await FolderPathAccessProbe.Shared.RunAsync(
            folderPath,
            ReadAgentAuthSession,
            timeout,
            true,
            operationKey,
            true,
            recordStallCooldown,
            cancellationToken).ConfigureAwait(false);
        // A non-Ok state and an Ok read that found no session both return null.
        return outcome.State == FolderPathAccessState.Ok ? outcome.Value : null;
    }

    /// <summary>
    /// Uses ServerUrl as the request URL, so relay checks compare against the configured server.
    /// </summary>
    public string GetFolderAccessToken(string folderPath) => GetFolderAccessTokenForRelay(folderPath, ServerUrl);

    /// <summary>
    /// Checks three sources in order: the account session, the folder's agent session, then the
    /// clipboard session. Any present session whose verified relay does not allow requestUrl ends
    /// the lookup with empty, even if a later source would allow it. A token is returned only if it
    /// is non-blank and expires strictly after the single "now" captured here.
    /// </summary>
    public string GetFolderAccessTokenForRelay(string folderPath, string requestUrl)
    {
        var now = DateTimeOffset.UtcNow;
        var account = ReadAccountSession();
        // A missing account session (null) does not block the folder lookup; only a present one
        // that rejects the relay does.
        if (account is not null && !VerifiedRelayAllowsRequest(account, requestUrl))
        {
            return string.Empty;
        }

        // This read may queue an owner backfill and adopt the legacy issuer, because it goes
        // through the backfill-enabled path.
        var session = ReadAgentAuthSession(folderPath);
        if (session is not null && !VerifiedRelayAllowsRequest(session, requestUrl))
        {
            return string.Empty;
        }

        // An expired or blank folder token falls through to the clipboard session instead of
        // returning empty. For example, a folder token expiring at 10:00 checked at 10:00 is not
        // returned.
        if (!string.IsNullOrWhiteSpace(session?.AccessToken) &&
            session!.AccessTokenExpiresAtUtc > now)
        {
            return session.AccessToken;
        }

        var clipboardSession = ReadClipboardAuthSession(folderPath);
        if (clipboardSession is not null && !VerifiedRelayAllowsRequest(clipboardSession, requestUrl))
        {
            return string.Empty;
        }

        if (!string.IsNullOrWhiteSpace(clipboardSession?.AccessToken) &&
            clipboardSession!.AccessTokenExpiresAtUtc > now)
        {
            return clipboardSession.AccessToken;
        }

        // No refresh is attempted here; callers get empty when neither source has a fresh token.
        return string.Empty;
    }

    public System.Net.Http.HttpClient BuildFolderScopedClient() => BuildFolderScopedClient(ServerUrl);

    public System.Net.Http.HttpClient BuildFolderScopedClient(string requestUrl)
    {
        // The synchronous path: a current-folder bearer if one exists, otherwise the API token
        // header (see CreateFolderScopedClient).
        return CreateFolderScopedClient(GetCurrentFolderAccessTokenForRelay(requestUrl), GetApiTokenForRelay(requestUrl));
    }

    /// <summary>
    /// The async path reads both tokens inside one bounded UI folder read. If that read is
    /// unusable, it falls back to an account bearer resolved from the other candidate folders, with
    /// no API token.
    /// </summary>
    public async Task<System.Net.Http.HttpClient> BuildFolderScopedClientAsync(string requestUrl, CancellationToken cancellationToken = default, IEnumerable<string>? accountFallbackFolders = null)
    {
        var folderPath = ActiveFolderPath;
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            // A blank active folder uses the synchronous builder directly, so the lookup runs on
            // the calling thread.
            return BuildFolderScopedClient(requestUrl);
        }

        var outcome = await RunUiFolderReadAsync(
            folderPath,
            "folder-scoped-client:" + requestUrl,
            path =>
            {
                var bearer = GetCurrentFolderAccessTokenForRelay(requestUrl);
                if (string.IsNullOrWhiteSpace(bearer))
                {
                    // No fresh folder bearer — distinguish "verified logged out" (Ok,
                    // stable read) from "folder metadata stalled" (throws → degraded
                    // account fallback below) before answering with an anonymous client.
                    ThrowIfFolderSessionUnreadable(path);
                }

                // Both tokens come from the same bounded read, so a stall in either one makes the
                // whole read degrade.
                return (Bearer: bearer, ApiToken: GetApiTokenForRelay(requestUrl));
            },
            cancellationToken).ConfigureAwait(false);
        // When ObserveUiFolderRead rejects the state, outcome.Value is not used at all.
        if (ObserveUiFolderRead(folderPath, outcome.State))
        {
            return CreateFolderScopedClient(outcome.Value.Bearer, outcome.Value.ApiToken);
        }

        // If the degraded resolver returns null, CreateFolderScopedClient sees a blank bearer and
        // a blank API token and returns a plain pooled client with no auth header.
        return CreateFolderScopedClient(await ResolveDegradedAccountBearerAsync(requestUrl, folderPath, accountFallbackFolders).ConfigureAwait(false), string.Empty);
    }

    /// <summary>
    /// Drops blank candidates and the stalled folder itself, then asks the account resolver for a
    /// fresh bearer using the remaining folders. Any failure except OutOfMemoryException is logged
    /// and becomes null, so the caller gets an anonymous client instead of an exception.
    /// </summary>
    private async Task<string?> ResolveDegradedAccountBearerAsync(string requestUrl, string stalledPath, IEnumerable<string>? candidateFolders)
    {
        var stalledKey = FolderPathAccessProbe.NormalizePathKey(stalledPath);
        // Paths compare case-insensitively on Windows and macOS. For example, a candidate
        // "C:\Sync" matches a stalled "c:\sync" there and is excluded, while on Linux they stay
        // distinct.
        var comparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        var fallbacks = (candidateFolders ?? Array.Empty<string>())
            .Where(p => !string.IsNullOrWhiteSpace(p) && !comparer.Equals(FolderPathAccessProbe.NormalizePathKey(p), stalledKey))
            .ToArray();
        try
        {
            return await ResolveFreshAccountAccessTokenAsync(requestUrl, fallbacks).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            DiagLog.Fail("AUTH", "folder-scoped-client-account-fallback", "account bearer unavailable", ex);
            return null;
        }
    }

    /// <summary>
    /// The bearer wins: with a non-blank access token, the client uses the strict pooled factory
    /// and gets no X-Api-Token header even when apiToken is set. Without one, a non-blank API token
    /// selects the strict client plus the header, and neither token gives the plain pooled client.
    /// Every branch sets a 10-second timeout.
    /// </summary>
    private static System.Net.Http.HttpClient CreateFolderScopedClient(string accessToken, string apiToken)
    {
        if (!string.IsNullOrWhiteSpace(accessToken))
        {
            var bearerClient = ClientVersionInfo.CreateStrictPooledRelayClient();
            bearerClient.Timeout = TimeSpan.FromSeconds(10);
            bearerClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            return bearerClient;
        }

        var client = string.IsNullOrWhiteSpace(apiToken) ? ClientVersionInfo.CreatePooledRelayClient() : ClientVersionInfo.CreateStrictPooledRelayClient();
        client.Timeout = TimeSpan.FromSeconds(10);
        if (!string.IsNullOrWhiteSpace(apiToken))
        {
            client.DefaultRequestHeaders.Add("X-Api-Token", apiToken);
        }

        return client;
    }

    /// <summary>
    /// Builds with the 10-second default and then overrides the timeout on the returned client.
    /// </summary>
    public System.Net.Http.HttpClient BuildFolderScopedClient(TimeSpan timeout)
    {
        var client = BuildFolderScopedClient();
        client.Timeout = timeout;
        return client;
    }

    public System.Net.Http.HttpClient BuildFolderScopedClient(string requestUrl, TimeSpan timeout)
    {
        var client = BuildFolderScopedClient(requestUrl);
        client.Timeout = timeout;
        return client;
    }

    /// <summary>
    /// The token is not checked for blank, so an empty token still produces a strict client with an
    /// empty Bearer value.
    /// </summary>
    public System.Net.Http.HttpClient BuildBearerClient(string accessToken, TimeSpan timeout)
    {
        var client = ClientVersionInfo.CreateStrictPooledRelayClient();
        client.Timeout = timeout;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        return client;
    }

    /// <summary>
    /// Never attaches a bearer; the client choice and header logic match the no-bearer branch of
    /// CreateFolderScopedClient, but with the caller's timeout. A null requestUrl uses ServerUrl.
    /// </summary>
    public System.Net.Http.HttpClient BuildBootstrapApiClient(TimeSpan timeout, string? requestUrl = null)
    {
        var apiToken = GetApiTokenForRelay(requestUrl ?? ServerUrl);
        var client = string.IsNullOrWhiteSpace(apiToken) ? ClientVersionInfo.CreatePooledRelayClient() : ClientVersionInfo.CreateStrictPooledRelayClient();
        client.Timeout = timeout;
        if (!string.IsNullOrWhiteSpace(apiToken))
        {
            client.DefaultRequestHeaders.Add("X-Api-Token", apiToken);
        }

        return client;
    }

    public AgentAuthSessionFile? ReadAgentAuthSession()
    {
        return ReadAgentAuthSession(ActiveFolderPath);
    }

    public AgentAuthSessionFile? ReadAgentAuthSession(string folderPath)
    {
        // The public read allows owner backfill; internal callers that must not trigger a repair
        // use the without-backfill variant.
        return ReadAgentAuthSessionCore(folderPath, allowOwnerBackfill: true);
    }

    private AgentAuthSessionFile? ReadAgentAuthSessionWithoutBackfill(string folderPath, bool adoptLegacyIssuer = true)
        => ReadAgentAuthSessionCore(folderPath, allowOwnerBackfill: false, adoptLegacyIssuer);

    /// <summary>
    /// Off the UI thread the read runs directly and unbounded. On the UI thread it runs under a
    /// bounded folder read with backfill and issuer adoption turned off. The backfill is then
    /// queued to the background, and adoption is applied afterwards on the calling thread.
    /// </summary>
    private AgentAuthSessionFile? ReadAgentAuthSessionCore(string folderPath, bool allowOwnerBackfill, bool adoptLegacyIssuer = true)
    {
        if (!IsUiThread())
        {
            return ReadAgentAuthSessionUnbounded(folderPath, allowOwnerBackfill, adoptLegacyIssuer);
        }

        // A null folder becomes empty here and returns null, instead of reaching Trim on null.
        var localFolder = (folderPath ?? string.Empty).Trim();
        if (localFolder.Length == 0)
        {
            return null;
        }

        var outcome = RunUiFolderRead(
            localFolder,
            "ui-agent-session",
            path =>
            {
                // Both options are off so the bounded work only reads the file; repair and
                // adoption happen outside the bound.
                var direct = ReadAgentAuthSessionUnbounded(path, allowOwnerBackfill: false, adoptLegacyIssuer: false);
                if (direct is null)
                {
                    // Null is normal only for "no session file" or a true
                    // materialization refusal; an unanswered folder must stall,
                    // not repair.
                    ThrowIfFolderSessionUnreadable(path);
                }

                return direct;
            });
        // A rejected outcome returns null, the same as "no session", so a stalled folder never
        // triggers a backfill.
        if (!ObserveUiFolderRead(localFolder, outcome.State))
        {
            return null;
        }

        if (allowOwnerBackfill)
        {
            // Value can be null after an Ok read with no session file; QueueLegacyOwnerBackfill
            // returns early for null.
            QueueLegacyOwnerBackfill(localFolder, outcome.Value!);
        }

        return adoptLegacyIssuer ? AdoptLegacyIssuer(outcome.Value!) : outcome.Value;
    }

    /// <summary>
    /// Test hook called with the normalized folder key and whether the repair set an owner, after
    /// the cooldown has been stored.
    /// </summary>
    internal Action<string, bool>? OwnerBackfillFinishedForTests { get; set; }

    /// <summary>
    /// Starts at most one background owner repair per normalized folder. _ownerBackfills maps the
    /// key to the time before which no new repair may start; DateTimeOffset.MaxValue marks a repair
    /// that is still running. Sessions that already have an OwnerUserId are skipped.
    /// </summary>
    private void QueueLegacyOwnerBackfill(string folderPath, AgentAuthSessionFile session)
    {
        if (session is null || !string.IsNullOrWhiteSpace(session.OwnerUserId))
        {
            return;
        }

        var key = FolderPathAccessProbe.NormalizePathKey(folderPath);
        if (_ownerBackfills.TryGetValue(key, out var until))
        {
            // Example: stored until 12:05 and clock 12:03 means skip; at 12:06 the
            // compare-and-swap to MaxValue lets only one concurrent caller through. A running
            // repair (MaxValue) always makes later callers return here.
            if (OwnerBackfillClockForTests() < until ||
                !_ownerBackfills.TryUpdate(key, DateTimeOffset.MaxValue, until))
            {
                return;
            }
        }
        else if (!_ownerBackfills.TryAdd(key, DateTimeOffset.MaxValue))
        {
            return;
        }

        _ = Task.Run(() =>
        {
            var repaired = false;
            try
            {
                // Counts as repaired only if the backfill returns a session with a non-blank
                // OwnerUserId; a null result counts as not repaired.
                repaired = !string.IsNullOrWhiteSpace(BackfillLegacyFolderSessionOwner(folderPath, session)?.OwnerUserId);
            }
            catch (Exception ex)
            {
                // Failures are logged and leave repaired false, so the shorter cooldown is
                // applied.
                DiagLog.Fail("AUTH", "folder-owner-backfill", "background backfill failed", ex);
            }
            finally
            {
                // Cooldown only after the worker completes: stalled drives are
                // not hammered and a successful repair uses the longer cooldown.
                _ownerBackfills[key] = OwnerBackfillClockForTests() +
                    (repaired ? OwnerBackfillRepairedCooldown : OwnerBackfillCooldown);
                OwnerBackfillFinishedForTests?.Invoke(key, repaired);
            }
        });
    }

    /// <summary>
    /// Prefers state/auth-session.json under the service directory and falls back to the root-level
    /// legacy auth-session.json. It returns null while _requestMaterialization reports either path,
    /// or while IsSafeFolderSessionPath rejects the folder. This is the read that the UI path
    /// bounds and that other threads call directly.
    /// </summary>
    private AgentAuthSessionFile? ReadAgentAuthSessionUnbounded(string folderPath, bool allowOwnerBackfill, bool adoptLegacyIssuer)
    {
        try
        {
            // A null folderPath throws here and is caught below, so it returns null with a logged
            // failure.
            folderPath = folderPath.Trim();
            if (string.IsNullOrWhiteSpace(folderPath))
                return null;

            var serviceRootPath = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "state", "auth-session.json");
            var legacyPath = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "auth-session.json");
            if (_requestMaterialization(serviceRootPath) || _requestMaterialization(legacyPath) || !IsSafeFolderSessionPath(folderPath))
                return null;

            if (FolderSessionPathSafety.TryReadTextFile(serviceRootPath, out var serviceRootJson))
            {
                // Property names match case-insensitively. A JSON literal null deserializes to a
                // null session, and that null is then passed on to backfill or adoption.
                var serviceRootSession = JsonSerializer.Deserialize<AgentAuthSessionFile>(serviceRootJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                var allowedServiceRootSession = allowOwnerBackfill
                    ? BackfillLegacyFolderSessionOwner(folderPath, serviceRootSession)
                    : serviceRootSession;
                return adoptLegacyIssuer ? AdoptLegacyIssuer(allowedServiceRootSession) : allowedServiceRootSession;
            }

            // Re-checked before the legacy fallback, so the legacy file is not read while either
            // session path is still reported.
            if (_requestMaterialization(serviceRootPath) || _requestMaterialization(legacyPath))
                return null;

            if (!FolderSessionPathSafety.TryReadTextFile(legacyPath, out var json))
            {
                return null;
            }

            var legacySession = JsonSerializer.Deserialize<AgentAuthSessionFile>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            var allowedLegacySession = allowOwnerBackfill
                ? BackfillLegacyFolderSessionOwner(folderPath, legacySession)
                : legacySession;
            return adoptLegacyIssuer ? AdoptLegacyIssuer(allowedLegacySession) : allowedLegacySession;
        }
        catch (Exception ex)
        {
            // An unreadable/legacy session file degrades to "no folder session
            // found" instead of surfacing an opaque exception.
            DiagLog.Fail("AUTH", "read-agent-session", "read/parse failed -> falling back", ex);
            return null;
        }
    }

    /// <summary>
    /// A non-null but blank explicitFolderPath means "no folder": only the account session is
    /// written, and the call returns false. A null explicitFolderPath means the active folder, or
    /// the default folder if that is blank. The folder route does a bounded precheck, takes the
    /// shared lock, commits the folder copy under a bound, and persists the account principal
    /// itself, separately from the commit.
    /// </summary>
    public bool WriteAgentAuthSession(
        string accessToken,
        DateTimeOffset accessTokenExpiresAtUtc,
        string refreshToken,
        DateTimeOffset refreshTokenExpiresAtUtc,
        string? explicitFolderPath = null,
        string? deviceId = null,
        string? ownerUserId = null,
        bool persistAsAccountPrincipal = true,
        bool scheduleRecovery = true,
        string? serverUrl = null)
    {
        if (explicitFolderPath is not null && string.IsNullOrWhiteSpace(explicitFolderPath))
        {
            // The shared lock is held across the account-only write; if it cannot be taken,
            // nothing is persisted.
            using var noFolderLock = AcquireSharedAuthRefreshLockSynchronously();
            if (noFolderLock is null)
            {
                ReportSessionWriteRefusal(ActiveFolderPath, AuthSessionWriteFailure.SessionBusy);
                return false;
            }

            // The inner write always returns false for a blank explicit folder, even after
            // persisting the account session, and allowQueueRecovery is off so no recovery is
            // queued.
            return WriteAgentAuthSessionUnderSharedLock(
                accessToken,
                accessTokenExpiresAtUtc,
                refreshToken,
                refreshTokenExpiresAtUtc,
                explicitFolderPath: explicitFolderPath,
                deviceId: deviceId,
                ownerUserId: ownerUserId,
                persistAsAccountPrincipal: persistAsAccountPrincipal,
                scheduleRecovery: scheduleRecovery,
                serverUrl: serverUrl,
                allowQueueRecovery: false);
        }

        var localPath = (explicitFolderPath ?? ActiveFolderPath).Trim();
        var usesDefaultFolder = string.IsNullOrWhiteSpace(localPath);
        var folderPath = usesDefaultFolder
            ? LauncherHelpers.GetDefaultFolder()
            : localPath;
        // When the default folder is used, null is passed down so the inner write resolves the
        // folder the same way instead of treating it as explicitly chosen. That keeps its
        // previous-account check and missing-folder rule consistent.
        var targetExplicitFolderPath = usesDefaultFolder ? null : folderPath;
        // A non-blank deviceId argument wins; otherwise DeviceId is used, or null if it is blank.
        var boundDeviceId = !string.IsNullOrWhiteSpace(deviceId) ? deviceId : NullIfBlank(DeviceId);

        var precheck = RunBoundedFolderIo(
            folderPath,
            "folder-session-precheck",
            path =>
            {
                FolderIoHookForTests?.Invoke("folder-session-precheck", path);
                string? note;
                // The probe's note is discarded; only the bounded state decides what happens next.
                return ProbeFolderSessionAccess(path, out note);
            });
        if (precheck.IsStalledOrDenied)
        {
            // A stalled or denied folder still gets the account principal (if requested) and a
            // possible recovery, with the lock taken inside the helper.
            PersistAccountAndQueueRecoveryAfterStall(
                accessToken,
                accessTokenExpiresAtUtc,
                refreshToken,
                refreshTokenExpiresAtUtc,
                folderPath,
                boundDeviceId,
                ownerUserId,
                persistAsAccountPrincipal,
                scheduleRecovery,
                serverUrl,
                precheck.State);
            return false;
        }

        // The shared lock is only requested after the precheck shows the folder answering.
        using var sharedLock = AcquireSharedAuthRefreshLockSynchronously();
        if (sharedLock is null)
        {
            ReportSessionWriteRefusal(folderPath, AuthSessionWriteFailure.SessionBusy);
            return false;
        }

        // Built before the commit and persisted afterwards whatever the commit does, so the
        // account session does not depend on the folder write.
        var principal = persistAsAccountPrincipal
            ? PreserveVerifiedRelayForSameSession(
                new AgentAuthSessionFile(
                accessToken,
                accessTokenExpiresAtUtc,
                refreshToken,
                refreshTokenExpiresAtUtc,
                boundDeviceId,
                NullIfBlank(ownerUserId),
                string.IsNullOrWhiteSpace(serverUrl) ? null : RelayEndpointResolver.ResolveApiBaseUrl(serverUrl)),
                ReadAccountSession())
            : null;

        // Keep the mutation behind the wait-free folder bound. The abandoned
        // flag prevents a late completion from creating an orphaned
        // service-root session once the caller has given up on it.
        var abandoned = 0;
        // The inner write is told not to persist the account principal, because this method does
        // that itself at the next step. allowQueueRecovery mirrors persistAsAccountPrincipal, so a
        // folder-only write never queues recovery from inside the commit.
        var committed = RunBoundedFolderIo(
            folderPath,
            "folder-session-commit",
            path =>
            {
                FolderIoHookForTests?.Invoke("folder-session-commit", path);
                if (Volatile.Read(ref abandoned) != 0)
                {
                    return false;
                }

                return WriteAgentAuthSessionUnderSharedLock(
                    accessToken,
                    accessTokenExpiresAtUtc,
                    refreshToken,
                    refreshTokenExpiresAtUtc,
                    explicitFolderPath: targetExplicitFolderPath,
                    deviceId: deviceId,
                    ownerUserId: ownerUserId,
                    persistAsAccountPrincipal: false,
                    scheduleRecovery: scheduleRecovery,
                    serverUrl: serverUrl,
                    allowQueueRecovery: persistAsAccountPrincipal,
                    isAbandoned: () => Volatile.Read(ref abandoned) != 0);
            },
            false);
        // Runs on this thread, which holds the shared lock, rather than inside the bounded folder
        // work.
        if (principal is not null)
        {
            PersistAccountSessionUnderSharedLock(principal);
        }

        if (committed.State == FolderPathAccessState.Ok)
        {
            // On Ok, the inner write's own true or false is returned, for example false after a
            // materialization refusal.
            return committed.Value;
        }

        // Set before reporting, so a commit still running late sees the flag and skips both its
        // file writes and its recovery queueing.
        Interlocked.Exchange(ref abandoned, 1);
        PersistAccountAndQueueRecoveryAfterStall(
            accessToken,
            accessTokenExpiresAtUtc,
            refreshToken,
            refreshTokenExpiresAtUtc,
            folderPath,
            boundDeviceId,
            ownerUserId,
            persistAsAccountPrincipal: false, // already persisted above
            persistAsAccountPrincipal & scheduleRecovery,
            serverUrl,
            committed.State,
            holdsSharedLock: true,
            allowRecoveryQueueWhenPrincipalSkipped: true);

        return false;
    }

    /// <summary>
    /// Reports the refusal, persists the account principal if asked, and queues a folder recovery.
    /// A PermissionDenied state is diagnosed as a read-only control; every other state is reported
    /// as SessionBusy.
    /// </summary>
    private void PersistAccountAndQueueRecoveryAfterStall(
        string accessToken,
        DateTimeOffset accessTokenExpiresAtUtc,
        string refreshToken,
        DateTimeOffset refreshTokenExpiresAtUtc,
        string folderPath,
        string? boundDeviceId,
        string? ownerUserId,
        bool persistAsAccountPrincipal,
        bool scheduleRecovery,
        string? serverUrl,
        FolderPathAccessState state,
        bool holdsSharedLock = false,
        bool allowRecoveryQueueWhenPrincipalSkipped = false)
    {
        void PersistPrincipal()
        {
            // Rebuilt from the arguments against the current account session, so it matches what
            // the write path would have persisted.
            var principal = PreserveVerifiedRelayForSameSession(
                new AgentAuthSessionFile(
                    accessToken,
                    accessTokenExpiresAtUtc,
                    refreshToken,
                    refreshTokenExpiresAtUtc,
                    boundDeviceId,
                    NullIfBlank(ownerUserId),
                    string.IsNullOrWhiteSpace(serverUrl) ? null : RelayEndpointResolver.ResolveApiBaseUrl(serverUrl)),
                ReadAccountSession());
            PersistAccountSessionUnderSharedLock(principal);
        }

        var diagnosis = state == FolderPathAccessState.PermissionDenied
            ? AuthSessionWriteFailure.Diagnose(null, readOnlyControl: true, localMaterializationCooldown: false, driveMaterializationRefusalPath: false)
            : AuthSessionWriteFailure.SessionBusy;
        ReportSessionWriteRefusal(folderPath, diagnosis);

        // A stalled/denied folder does not give permission to leave the
        // global account behind for later repair.
        if (persistAsAccountPrincipal)
        {
            if (holdsSharedLock)
            {
                PersistPrincipal();
            }
            else
            {
                // If the lock cannot be taken, the principal is not persisted and no further
                // refusal is reported.
                using var principalLock = AcquireSharedAuthRefreshLockSynchronously();
                if (principalLock is not null)
                {
                    PersistPrincipal();
                }
            }
        }

        // Example: persistAsAccountPrincipal false with allowRecoveryQueueWhenPrincipalSkipped
        // true, scheduleRecovery true, owner "u1" and device "d1" queues recovery. A blank owner
        // or device never queues one.
        if ((persistAsAccountPrincipal || allowRecoveryQueueWhenPrincipalSkipped) &&
            scheduleRecovery &&
            !string.IsNullOrWhiteSpace(ownerUserId) &&
            !string.IsNullOrWhiteSpace(boundDeviceId))
        {
            QueueSessionRecovery(folderPath, ownerUserId, boundDeviceId);
        }
    }

    /// <summary>
    /// Callers hold the shared auth refresh lock. The checks run in this order: blank explicit
    /// folder, default folder owned by a previous account, materialization refusal,
    /// IsSafeFolderSessionPath rejection, missing explicit folder, abandonment. Only the
    /// materialization branch and the failed-write branch may queue recovery. Success needs both
    /// session files to be written.
    /// </summary>
    private bool WriteAgentAuthSessionUnderSharedLock(
        string accessToken,
        DateTimeOffset accessTokenExpiresAtUtc,
        string refreshToken,
        DateTimeOffset refreshTokenExpiresAtUtc,
        string? explicitFolderPath = null,
        string? deviceId = null,
        string? ownerUserId = null,
        bool persistAsAccountPrincipal = true,
        bool scheduleRecovery = true,
        string? serverUrl = null,
        bool allowQueueRecovery = false,
        Func<bool>? isAbandoned = null)
    {
        var boundDeviceId = !string.IsNullOrWhiteSpace(deviceId) ? deviceId : NullIfBlank(DeviceId);
        var sessionToWrite = PreserveVerifiedRelayForSameSession(
            new AgentAuthSessionFile(
            accessToken,
            accessTokenExpiresAtUtc,
            refreshToken,
            refreshTokenExpiresAtUtc,
            boundDeviceId,
            NullIfBlank(ownerUserId),
            string.IsNullOrWhiteSpace(serverUrl) ? null : RelayEndpointResolver.ResolveApiBaseUrl(serverUrl)),
            ReadAccountSession());
        // Serialized once, so both folder copies carry identical JSON.
        var json = JsonSerializer.Serialize(sessionToWrite);
        if (explicitFolderPath is not null && string.IsNullOrWhiteSpace(explicitFolderPath))
        {
            if (persistAsAccountPrincipal)
            {
                PersistAccountSessionUnderSharedLock(sessionToWrite);
            }

            return false;
        }

        var folderPath = (explicitFolderPath ?? ActiveFolderPath).Trim();
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            folderPath = LauncherHelpers.GetDefaultFolder();
            // Only applies when falling back to the default folder; an explicit or active folder
            // skips this check.
            if (IsPreviousAccountFolder?.Invoke(folderPath) == true)
            {
                DiagLog.Step("AUTH", "default folder belongs to a signed-out account; session kept account-level only");
                if (persistAsAccountPrincipal)
                {
                    PersistAccountSessionUnderSharedLock(sessionToWrite);
                }
                return false;
            }
        }

        if (_requestMaterialization(folderPath))
        {
            var diagnosis = AuthSessionWriteFailure.Diagnose(null, readOnlyControl: true, localMaterializationCooldown: false, driveMaterializationRefusalPath: true);
            ReportSessionWriteRefusal(folderPath, diagnosis);
            if (persistAsAccountPrincipal)
            {
                PersistAccountSessionUnderSharedLock(sessionToWrite);
            }

            // Queued only when not abandoned, when the caller persists the principal or allows
            // queueing, and when recovery is scheduled.
            if ((isAbandoned?.Invoke() != true && (persistAsAccountPrincipal || allowQueueRecovery)) && scheduleRecovery)
            {
                if (!string.IsNullOrWhiteSpace(sessionToWrite.OwnerUserId) &&
                    !string.IsNullOrWhiteSpace(boundDeviceId))
                {
                    QueueSessionRecovery(folderPath, sessionToWrite.OwnerUserId, boundDeviceId);
                }
            }

            return false;
        }

        // A rejected path never queues recovery, since retrying cannot change the outcome.
        if (!IsSafeFolderSessionPath(folderPath))
        {
            ReportSessionWriteRefusal(folderPath, AuthSessionWriteFailure.UnsafePath);
            if (persistAsAccountPrincipal)
            {
                PersistAccountSessionUnderSharedLock(sessionToWrite);
            }

            return false;
        }

        // A non-null shape is treated as a ready-made failure diagnosis: both writes below are
        // skipped and this result is reported.
        var earlyStorageShape = AuthSessionWriteFailure.InspectStorageShape(folderPath);
        // This rule only applies to a non-blank explicit folder; a folder that came from
        // ActiveFolderPath or the default is not checked for existence here.
        if (earlyStorageShape is null && !string.IsNullOrWhiteSpace(explicitFolderPath) &&
            !Directory.Exists(folderPath))
        {
            // Do not create a missing explicitly chosen folder just to hold the token.
            var diagnosis = AuthSessionWriteFailure.Diagnose(null, readOnlyControl: false, localMaterializationCooldown: false, driveMaterializationRefusalPath: false);
            ReportSessionWriteRefusal(folderPath, diagnosis);
            if (persistAsAccountPrincipal)
            {
                PersistAccountSessionUnderSharedLock(sessionToWrite);
            }
            return false;
        }

        // The last abandonment check before any file is touched.
        if (isAbandoned?.Invoke() == true)
        {
            return false;
        }

        var sessionFilePath = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "state", "auth-session.json");
        var rootLegacyPath = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "auth-session.json");
        // Both writes are attempted even if the first fails, so a partial result can leave one
        // copy updated while the method still returns false.
        var serviceRootWritten = earlyStorageShape is null &&
            FolderSessionPathSafety.TryWriteAtomicFile(sessionFilePath, json);
        var rootLegacyWritten = earlyStorageShape is null &&
            FolderSessionPathSafety.TryWriteAtomicFile(rootLegacyPath, json);
        if (!serviceRootWritten || !rootLegacyWritten)
        {
            // A not-yet-ready path must not fail the sign-in: leave the
            // account-level session intact and queue a background recovery
            // that re-writes the folder-bound copy once the path materializes.
            var diagnosis = earlyStorageShape ?? AuthSessionWriteFailure.Probe(folderPath);
            ReportSessionWriteRefusal(folderPath, diagnosis);
            if (persistAsAccountPrincipal)
            {
                PersistAccountSessionUnderSharedLock(sessionToWrite);
            }
            // An unsafe-path cause from Probe is excluded from recovery just like the earlier path
            // check.
            if (isAbandoned?.Invoke() != true &&
                diagnosis.Cause != AuthSessionWriteFailureCause.UnsafePath &&
                (persistAsAccountPrincipal || allowQueueRecovery) && scheduleRecovery)
            {
                if (!string.IsNullOrWhiteSpace(sessionToWrite.OwnerUserId) &&
                    !string.IsNullOrWhiteSpace(boundDeviceId))
                {
                    QueueSessionRecovery(folderPath, sessionToWrite.OwnerUserId, boundDeviceId);
                }
            }

            return false;
        }

        // Clears any outstanding write notice for this folder's key.
        _sessionWriteNotices.Recovered(SessionWritePathKey(folderPath));
        // Cancel an armed post-release cleanup so a new grant does not race
        // a pending delete for the same folder.
        CancelPendingFolderSessionRemovals(folderPath);
        if (persistAsAccountPrincipal)
        {
            PersistAccountSessionUnderSharedLock(sessionToWrite);
        }
        return true;
    }

    /// <summary>
    /// Polls every interval (default 1 second) until none of the two session paths or
    /// state/folder-key is still reported by _requestMaterialization, then returns isCurrent(). It
    /// returns false on cancellation or once isCurrent() turns false. A blank folder has nothing to
    /// wait for.
    /// </summary>
    internal async Task<bool> WaitForFolderMetadataAsync(string folderPath, Func<bool> isCurrent, CancellationToken cancellationToken, TimeSpan? interval = null)
    {
        if (string.IsNullOrWhiteSpace(folderPath))
        {
            return isCurrent();
        }

        try
        {
            while (isCurrent() && !cancellationToken.IsCancellationRequested)
            {
                if (!_requestMaterialization(Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "state", "auth-session.json")) &&
                    !_requestMaterialization(Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "auth-session.json")) &&
                    !_requestMaterialization(Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "state", "folder-key")))
                {
                    return isCurrent();
                }

                // Cancellation during the delay throws; it is caught below and ends in false.
                await Task.Delay(interval ?? TimeSpan.FromSeconds(1), cancellationToken);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }

        return false;
    }

    /// <summary>
    /// Retries a full WriteAgentAuthSession for one explicit folder. persistAsAccountPrincipal
    /// keeps its default of true, so each attempt also refreshes the account session.
    /// </summary>
    internal Task<bool> WriteAgentAuthSessionWhenAvailableAsync(
        string folderPath,
        AgentAuthSessionFile session,
        Func<bool> isCurrent,
        CancellationToken cancellationToken,
        TimeSpan? interval = null)
        => RunWhenFolderMetadataAvailableAsync(
            [folderPath],
            () => WriteAgentAuthSession(
                session.AccessToken,
                session.AccessTokenExpiresAtUtc,
                session.RefreshToken,
                session.RefreshTokenExpiresAtUtc,
                folderPath,
                session.DeviceId,
                session.OwnerUserId,
                scheduleRecovery: true,
                serverUrl: session.ServerUrl),
            isCurrent,
            cancellationToken,
            interval);

    /// <summary>
    /// Each round waits for every folder's metadata, checks again that the caller is still current,
    /// then runs the operation on the thread pool; true ends the loop. After a failure with no
    /// remaining refusal it retries once more and then gives up. While any refusal remains it keeps
    /// waiting and retrying.
    /// </summary>
    internal async Task<bool> RunWhenFolderMetadataAvailableAsync(
        IReadOnlyList<string> folderPaths,
        Func<bool> operation,
        Func<bool> isCurrent,
        CancellationToken cancellationToken,
        TimeSpan? interval = null)
    {
        var retriedRefusal = false;

        while (isCurrent() && !cancellationToken.IsCancellationRequested)
        {
            foreach (var folderPath in folderPaths)
            {
                if (!await WaitForFolderMetadataAsync(folderPath, isCurrent, cancellationToken, interval))
                {
                    return false;
                }
            }

            if (!isCurrent() || cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // The token only prevents a not-yet-started run; a running operation is not
            // interrupted.
            if (await Task.Run(operation, cancellationToken).ConfigureAwait(false))
            {
                return true;
            }

            // Only the two session-file paths are checked here; folder-key affects the wait but
            // not the retry decision.
            var stillRefusedByMaterialization = folderPaths.Any(folderPath =>
                _requestMaterialization(Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "state", "auth-session.json")) ||
                _requestMaterialization(Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "auth-session.json")));
            // Trace: attempt 1 fails with no refusal, so retriedRefusal becomes true; attempt 2
            // fails with no refusal, so it returns false. If attempt 2 is still refused,
            // retriedRefusal resets to false and the loop waits again.
            if (retriedRefusal && !stillRefusedByMaterialization)
            {
                return false;
            }

            retriedRefusal = !stillRefusedByMaterialization;
        }

        return false;
    }
}
