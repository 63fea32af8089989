/*
 * Finds or mints a usable account session for relay requests. It prefers the stored account
 * session with a live access token, then a live folder session promoted into the account slot,
 * then a refresh with the account's refresh token, then a refresh with a folder's refresh token.
 * Refreshes run through a single-flight keyed by server and refresh token, POST to /auth/refresh,
 * and persist under an exclusive lock file plus two nested in-process locks. Under those locks the
 * store is re-read so that a session another writer committed meanwhile is adopted rather than
 * overwritten. Context checks are repeated after every await, so a result from a superseded
 * context comes back as null or default. The same lock file backs custody quiescence, which sets a
 * pause flag that makes later lock waits give up.
 */
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    /// <summary>
    /// Tries sources in a fixed order: live account token, then live folder candidate, then account
    /// refresh, then folder refresh. Returns null as soon as the context stops being current or
    /// every source is exhausted. observeMintFailure only ever sees the outcome of the
    /// account-refresh attempt, and that outcome is often a null reason.
    /// </summary>
    private async Task<AgentAuthSessionFile?> ResolveFreshAccountSessionAsync(
        string? apiServerUrl,
        IEnumerable<string> candidateFolderPaths,
        CancellationToken cancellationToken,
        Func<Func<bool>, bool> contextMutationGuard,
        Action<InviteFailureReason?>? observeMintFailure = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var now = DateTimeOffset.UtcNow;
        // One snapshot is read here and handed to the folder probe, so the candidates are judged
        // against the same store state that picked the account.
        var initialStore = ReadAccountStoreSnapshot();
        var account = initialStore.UsableSession;
        // A session the server ended is treated as absent, so neither its access token nor its
        // refresh token is used further down.
        if (IsSessionEndedByServerAction(account))
            account = null;
        // An access token the relay refused is not live, whatever expiry it states (as for the
        // folder candidates below): a folder's rotated session then takes the account slot.
        if (account is not null
            && !string.IsNullOrWhiteSpace(account.AccessToken)
            && account.AccessTokenExpiresAtUtc > now
            && !IsAccessTokenRefusedByRelay(account.AccessToken)
            && VerifiedRelayAllowsRequest(account, apiServerUrl))
        {
            // No await has run yet, but the guard is still consulted, so a caller whose context
            // changed gets null instead of a session for the old context.
            return ContextIsCurrent(cancellationToken, contextMutationGuard) ? account : null;
        }

        // Folders are probed only when the account slot cannot serve a request directly.
        var candidates = await ProbeCandidateFolderSessionsAsync(
            candidateFolderPaths,
            apiServerUrl,
            initialStore,
            cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        // Among folder candidates with an unexpired, unrefused access token, the one expiring last
        // wins.
        var bestLive = PickLiveAccessSession(candidates, now);
        if (bestLive is not null)
        {
            // The folder session is handed out only after it has become the account session; a
            // failed promotion or a stale guard returns null rather than a session the account
            // slot does not hold.
            if (!ExecuteContextMutation(
                    cancellationToken,
                    contextMutationGuard,
                    () => TryPromoteFolderSessionToAccount(bestLive.Session)))
                return null;
            return bestLive.Session;
        }

        // Both refresh paths need a server, so without a URL only the no-network paths above can
        // produce a result.
        if (string.IsNullOrWhiteSpace(apiServerUrl))
            return null;

        // This account may be one whose access token expired or was refused by the relay; its
        // refresh token can still mint a new pair.
        if (account is not null
            && !string.IsNullOrWhiteSpace(account.RefreshToken)
            && account.RefreshTokenExpiresAtUtc > now)
        {
            var refreshed = await TryRefreshAccountSessionAttemptAsync(
                apiServerUrl,
                account,
                cancellationToken,
                contextMutationGuard);
            // Called whether or not the refresh succeeded, so an observer can record a transport
            // failure reason or a cleared one.
            observeMintFailure?.Invoke(refreshed.Failure);
            var minted = refreshed.Session;
            // A minted session without an access token falls through to the folder-refresh path
            // instead of being returned.
            if (minted is not null && !string.IsNullOrWhiteSpace(minted.AccessToken))
                return minted;
        }

        // The folder with the latest refresh-token expiry is refreshed; its access token is not
        // checked here.
        var refreshable = PickRefreshableSession(candidates, now);
        if (refreshable is not null)
        {
            var refreshed = await TryRefreshSessionAsync(
                apiServerUrl,
                refreshable.FolderPath,
                cancellationToken,
                contextMutationGuard);
            if (refreshed is not null && !string.IsNullOrWhiteSpace(refreshed.AccessToken))
            {
                AgentAuthSessionFile? published = null;
                // The result is returned only if, read back under the guard, the account slot now
                // equals the folder's refreshed session. This ties the answer to the account slot
                // rather than to the folder alone.
                return ExecuteContextMutation(
                    cancellationToken,
                    contextMutationGuard,
                    () =>
                    {
                        published = ReadAccountSession();
                        return published == refreshed;
                    })
                    ? published
                    : null;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns an account session only when it belongs to expectedOwner and expectedDevice and
    /// holds a live access token. It refreshes when forced, when the owner is unknown, or when the
    /// access token has expired. Folder recovery is tried only for an empty account slot without
    /// forceRefresh.
    /// </summary>
    internal async Task<AgentAuthSessionFile?> PrepareManualTransferAccountSessionAsync(
        string? apiServerUrl,
        IEnumerable<string> candidateFolders,
        string expectedOwner,
        string expectedDevice,
        bool forceRefresh,
        CancellationToken cancellationToken,
        Func<Func<bool>, bool> mutationGuard)
    {
        // The guard is required because every write below runs through it.
        if (mutationGuard is null)
            throw new ArgumentNullException(nameof(mutationGuard));
        if (string.IsNullOrWhiteSpace(expectedOwner) || string.IsNullOrWhiteSpace(expectedDevice)
            || !Current())
            return null;
        if (!RelayAccountTransportIsCurrent())
            return null;
        var initialStore = ReadAccountStoreSnapshot();
        // An unreadable store stops here so it is not mistaken for an empty slot and overwritten
        // by a folder recovery.
        if (initialStore.Unreadable)
            return null;
        var account = initialStore.UsableSession;
        if (account is null)
        {
            if (forceRefresh)
                return null;
            var candidatesForRecovery = await ProbeCandidateFolderSessionsAsync(
                candidateFolders,
                apiServerUrl,
                initialStore,
                cancellationToken).ConfigureAwait(false);
            // Recovery accepts only a candidate whose access token is live now; a refresh-only
            // folder session cannot fill the empty slot on this path.
            var recovery = PickLiveAccessSession(candidatesForRecovery
                .Where(candidate => IsCandidateCompatibleWithAccount(candidate.Session, null)).ToArray(),
                DateTimeOffset.UtcNow);
            if (recovery is null || !ExecuteContextMutation(
                    cancellationToken,
                    mutationGuard,
                    () => TryPromoteFolderSessionToAccount(recovery.Session)))
                return null;
            // Re-read so the device and owner checks below apply to what was actually persisted,
            // not to the folder copy.
            account = ReadAccountSession();
        }
        // The device has to match exactly (ordinal). The owner is compared only when the account
        // has one; an ownerless account is sent to the refresh below.
        if (account is null || !VerifiedRelayAllowsRequest(account, apiServerUrl)
            || !string.Equals(account.DeviceId, expectedDevice, StringComparison.Ordinal))
            return null;
        if (!string.IsNullOrWhiteSpace(account.OwnerUserId)
            && !SameIdentity(account.OwnerUserId, expectedOwner))
            return null;
        // A missing owner forces a refresh: BindRefreshedAccountSession takes the owner from the
        // response first, and the final check demands a matching owner.
        if (forceRefresh || string.IsNullOrWhiteSpace(account.OwnerUserId)
            || string.IsNullOrWhiteSpace(account.AccessToken)
            || account.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            if (string.IsNullOrWhiteSpace(account.RefreshToken)
                || account.RefreshTokenExpiresAtUtc <= DateTimeOffset.UtcNow)
                return null;
            var refreshed = await TryRefreshAccountSessionAsync(
                apiServerUrl,
                account,
                cancellationToken,
                mutationGuard).ConfigureAwait(false);
            if (refreshed is null)
                return null;
            // If another writer replaced the slot after this refresh, the stored session no longer
            // equals the refreshed one, and null is returned instead of a session the store no
            // longer holds.
            account = ReadAccountSession();
            if (account != refreshed)
                return null;
        }
        // Re-checked after the awaits, because the context, the transport or the token lifetime
        // may have changed while the refresh ran.
        return Current() && RelayAccountTransportIsCurrent()
               && SameIdentity(account!.OwnerUserId, expectedOwner)
               && !string.IsNullOrWhiteSpace(account.AccessToken)
               && account.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
            ? account
            : null;
    }

    /// <summary>
    /// Public entry that checks the stored refresh token and the relay before spending a refresh,
    /// then runs under the token and guard returned by CaptureRefreshContext.
    /// </summary>
    public Task<AgentAuthSessionFile?> TryRefreshAccountSessionAsync(string? apiServerUrl)
    {
        var account = ReadAccountSession();
        var now = DateTimeOffset.UtcNow;
        if (account is null || string.IsNullOrWhiteSpace(account.RefreshToken) ||
            account.RefreshTokenExpiresAtUtc <= now
            || !VerifiedRelayAllowsRequest(account, apiServerUrl))
            return Task.FromResult<AgentAuthSessionFile?>(null);
        var pass = CaptureRefreshContext();
        return TryRefreshAccountSessionAsync(
            apiServerUrl,
            account,
            pass.CancellationToken,
            pass.MutationGuard);
    }

    /// <summary>
    /// Proof recovery must revalidate the current server principal before using its saved origin.
    /// Keep that origin with the refreshed credentials only after this server proves the same owner.
    /// </summary>
    public Task<AgentAuthSessionFile?> TryRefreshAccountSessionForProofAsync(string? apiServerUrl)
    {
        // Besides the usual refresh checks, requires a saved ServerUrl. strictEndpoint selects the
        // strict client and a separate single-flight key, so this refresh never shares a result
        // with an ordinary one.
        var account = ReadAccountSession();
        var now = DateTimeOffset.UtcNow;
        if (account is null || string.IsNullOrWhiteSpace(account.RefreshToken) ||
            account.RefreshTokenExpiresAtUtc <= now
            || !VerifiedRelayAllowsRequest(account, apiServerUrl)
            || string.IsNullOrWhiteSpace(account.ServerUrl))
            return Task.FromResult<AgentAuthSessionFile?>(null);
        var pass = CaptureRefreshContext();
        return TryRefreshAccountSessionAsync(
            apiServerUrl,
            account,
            pass.CancellationToken,
            pass.MutationGuard,
            strictEndpoint: true);
    }

    /// <summary>
    /// Takes the caller's own cancellation and guard. Unlike the public entries it does not test
    /// the relay itself; TryRefreshAccountSessionAttemptAsync does that before any request.
    /// </summary>
    internal Task<AgentAuthSessionFile?> TryRefreshAccountSessionAsync(
        string? apiServerUrl,
        CancellationToken cancellationToken,
        Func<Func<bool>, bool> contextMutationGuard)
    {
        if (contextMutationGuard is null)
            throw new ArgumentNullException(nameof(contextMutationGuard));
        var account = ReadAccountSession();
        var now = DateTimeOffset.UtcNow;
        if (account is null || string.IsNullOrWhiteSpace(account.RefreshToken)
                            || account.RefreshTokenExpiresAtUtc <= now)
            return Task.FromResult<AgentAuthSessionFile?>(null);
        return TryRefreshAccountSessionAsync(
            apiServerUrl,
            account,
            cancellationToken,
            contextMutationGuard);
    }

    /// <summary>
    /// Convenience overload that runs with the service's captured refresh context.
    /// </summary>
    private Task<AgentAuthSessionFile?> TryRefreshAccountSessionAsync(string? apiServerUrl, AgentAuthSessionFile account)
    {
        var pass = CaptureRefreshContext();
        return TryRefreshAccountSessionAsync(
            apiServerUrl,
            account,
            pass.CancellationToken,
            pass.MutationGuard);
    }

    /// <summary>
    /// Drops the failure reason and keeps only the session, or null.
    /// </summary>
    private async Task<AgentAuthSessionFile?> TryRefreshAccountSessionAsync(
        string? apiServerUrl,
        AgentAuthSessionFile account,
        CancellationToken cancellationToken,
        Func<Func<bool>, bool> contextMutationGuard,
        bool strictEndpoint = false)
        => (await TryRefreshAccountSessionAttemptAsync(
            apiServerUrl,
            account,
            cancellationToken,
            contextMutationGuard,
            strictEndpoint)).Session;

    /// <summary>
    /// Wraps the shared refresh with per-caller checks. Concurrent callers with the same server,
    /// refresh token and strictness share one request. WaitAsync lets this caller stop waiting on
    /// its own token while the shared run goes on under the persistence context picked by
    /// SelectFinalizationContext.
    /// </summary>
    private async Task<AccountTokenMintAttempt> TryRefreshAccountSessionAttemptAsync(
        string? apiServerUrl,
        AgentAuthSessionFile account,
        CancellationToken cancellationToken,
        Func<Func<bool>, bool> contextMutationGuard,
        bool strictEndpoint = false)
    {
        if (!VerifiedRelayAllowsRequest(account, apiServerUrl))
            return default;
        // A refresh token already known to be rejected, or a session the server ended, is not sent
        // again.
        if (IsRefreshTokenKnownRejected(account.RefreshToken) || IsSessionEndedByServerAction(account))
            return default;
        var persistenceContext = SelectFinalizationContext(cancellationToken, contextMutationGuard);
        var refreshRequestContext = CaptureRefreshRequestContext();
        var attempt = await AccountRefreshSingleFlight.RunAsync(
            AccountRefreshKey(apiServerUrl, account.RefreshToken) + (strictEndpoint ? ":strict" : ""),
            () => RefreshAccountSessionCoreAsync(
                apiServerUrl,
                account,
                refreshRequestContext,
                persistenceContext.CancellationToken,
                persistenceContext.MutationGuard,
                strictEndpoint)).WaitAsync(cancellationToken);
        // The shared run may have finished for a context this caller no longer owns, so its result
        // is discarded here.
        if (!RefreshRequestContextMatches(refreshRequestContext)
            || !RefreshContextIsCurrent(cancellationToken, contextMutationGuard))
            return default;
        // A failure reason is passed on only while the stored refresh credentials still match this
        // attempt's; if another writer rotated them, the failure is stale and nothing is reported.
        if (attempt.Failure is not null
            && !SameRefreshCredentialSnapshot(ReadAccountSession(), account))
            return default;
        return attempt;
    }

    /// <summary>
    /// Performs one refresh and persists it. transportPending is true only between sending the POST
    /// and getting a response, so the catch block reports unreachable or timeout reasons only for
    /// errors raised during the network exchange.
    /// </summary>
    private async Task<AccountTokenMintAttempt> RefreshAccountSessionCoreAsync(
        string? apiServerUrl,
        AgentAuthSessionFile account,
        RefreshRequestContext refreshRequestContext,
        CancellationToken persistenceCancellationToken,
        Func<Func<bool>, bool> contextMutationGuard,
        bool strictEndpoint)
    {
        var transportPending = false;
        try
        {
            if (!RefreshRequestContextMatches(refreshRequestContext))
                return default;
            var latestBeforeRequest = ReadAccountSession();
            if (!VerifiedRelayAllowsRequest(latestBeforeRequest, apiServerUrl))
                return default;
            // Same refresh source but a different access token means someone already refreshed. If
            // that token has more than five minutes left it is reused without a request. Example:
            // 20 minutes left returns the stored session, 3 minutes left goes on to refresh.
            if (SameRefreshSource(latestBeforeRequest, account)
                && !string.Equals(latestBeforeRequest!.AccessToken, account.AccessToken, StringComparison.Ordinal))
            {
                if (latestBeforeRequest.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(5))
                {
                    if (RefreshContextIsCurrent(persistenceCancellationToken, contextMutationGuard)
                        && RefreshRequestContextMatches(refreshRequestContext))
                    {
                        return new AccountTokenMintAttempt(latestBeforeRequest);
                    }
                    return default;
                }
            }
            // The stored refresh source changed, so this attempt's token is stale and is not sent.
            // The stored session is accepted only when it has the same owner, more than five
            // minutes of access left, and a current context.
            if (!SameRefreshSource(latestBeforeRequest, account))
            {
                if (!SameSessionOwner(latestBeforeRequest, account)
                    || latestBeforeRequest!.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow.AddMinutes(5)
                    || !RefreshContextIsCurrent(persistenceCancellationToken, contextMutationGuard)
                    || !RefreshRequestContextMatches(refreshRequestContext))
                {
                    return default;
                }
                return new AccountTokenMintAttempt(latestBeforeRequest);
            }
            // From here on the latest snapshot is used, since it shares the refresh source and may
            // carry newer fields.
            account = latestBeforeRequest!;
            if (IsRefreshTokenKnownRejected(account.RefreshToken) || IsSessionEndedByServerAction(account))
                return default;
            var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(apiServerUrl);
            var handlerFactory = RefreshHandlerFactoryForTests;
            // A non-null RefreshHandlerFactoryForTests supplies the handler. Otherwise strict mode
            // or a saved ServerUrl selects the strict relay client, and the pooled client is used
            // only for a session without an origin.
            using var refreshClient = handlerFactory is not null
                ? EmailAuthClient.CreateStrictRelayClient(handlerFactory())
                : strictEndpoint || !string.IsNullOrWhiteSpace(account.ServerUrl)
                    ? EmailAuthClient.CreateStrictRelayClient()
                    : ClientVersionInfo.CreatePooledRelayClient();
            refreshClient.Timeout = RefreshRequestTimeout;
            // Set just before the POST, so a throw from the request itself is classified as a
            // transport failure.
            transportPending = true;
            using var resp = await refreshClient.PostAsJsonAsync(
                apiBase + "/auth/refresh",
                new { deviceId = ResolveRefreshDeviceId(account.DeviceId, DeviceId), refreshToken = account.RefreshToken });
            // A response arriving after the request context changed is dropped without being
            // persisted.
            if (!RefreshRequestContextMatches(refreshRequestContext))
                return default;
            if (!resp.IsSuccessStatusCode)
            {
                // A response arrived, so later exceptions are no longer classified as network
                // failures.
                transportPending = false;
                var relayRefusal = await ReadRelayRefreshRefusalAsync(resp);
                if (relayRefusal is not null)
                {
                    // After a device revocation, or when no folder holds a newer rotation, control
                    // reaches NoteRefreshTokenRejected. The user message and telemetry are emitted
                    // only when that call returns true.
                    if (relayRefusal.DeviceRevoked)
                        NoteRefreshTokenDeviceRevoked(account.RefreshToken);
                    // A folder's agent already rotated this pair (the relay refuses the spent
                    // refresh token, as for a folder refresh whose disk token a peer rotated): the
                    // folder's later pair becomes the account's, and the session goes on.
                    else if (PromoteFolderRotationOf(account, apiServerUrl) is { } rotated)
                    {
                        DiagLog.Ok("AUTH", "account refresh 401 but a folder agent rotated the session — taking its pair");
                        return new AccountTokenMintAttempt(rotated);
                    }
                    if (NoteRefreshTokenRejected(account.RefreshToken))
                    {
                        _log?.Invoke("Your sign-in session is no longer valid — sign in again to restore sync.");
                        DiagLog.Warn("AUTH",
                            $"account refresh token rejected (HTTP {(int)resp.StatusCode}) — retiring it and " +
                            "waiting for sign-in instead of retrying");
                        Telemetry.CaptureNotice(
                            "Account refresh token was rejected by the relay; the launcher stopped retrying " +
                            "and needs a fresh sign-in. Sync, clipboard and incoming transfers are stopped until then.",
                            "auth",
                            "account-refresh-token-rejected");
                    }
                }
                else
                {
                    // A non-success that is not a recognised relay refusal is logged with its
                    // status code, and its token is not marked rejected.
                    if (IsUnexpectedRefreshStatus(resp.StatusCode))
                        NoteUnexpectedRefreshStatus(resp.StatusCode);
                    _log?.Invoke($"Account session refresh failed: HTTP {(int)resp.StatusCode}");
                }
                return default;
            }
            // The body is read without a cancellation token; it is bounded by the client's
            // RefreshRequestTimeout.
            var refreshed = await resp.Content.ReadFromJsonAsync<AgentAuthSessionFile>(cancellationToken: default);
            if (refreshed is null || string.IsNullOrWhiteSpace(refreshed.AccessToken))
                return default;
            transportPending = false;
            // Merges the response with the prior session: device and owner fall back to the prior
            // values, and the origin is kept from the prior session.
            var persisted = BindRefreshedAccountSession(refreshed, account, DeviceId);
            // If the relay no longer accepts this account for the URL, the saved origin is removed
            // rather than kept with the new credentials.
            if (!VerifiedRelayAllowsRequest(account, apiServerUrl))
                persisted = persisted with { ServerUrl = null };
            // A response naming a different principal than expected is discarded before anything
            // is written.
            if (!RefreshedPrincipalMatchesExpected(persisted, account, refreshRequestContext))
            {
                return default;
            }
            // Serialize successful responses while they race profile custody. A loser re-reads
            // under the gate and adopts the winner's session instead of writing a stale one-time
            // refresh token from the account-file, .pelverel, and sys-user mirrors.
            using var sharedLockFile = await AcquireSharedAuthRefreshLockAsync(
                persistenceCancellationToken);
            // A null lock means quiescence, cancellation, a 20 s timeout or an I/O error, and the
            // refreshed pair is not persisted.
            if (sharedLockFile is null)
                return default;
            // Starts as this attempt's result; it is replaced by the stored session when another
            // writer's newer credentials are adopted.
            var committedSession = persisted;
            if (!TryExecuteRefreshPersistence(persistenceCancellationToken, contextMutationGuard, () =>
            {
                if (!RefreshRequestContextMatches(refreshRequestContext))
                    return false;
                // Both gates are held, nested in this order, while the store is re-read and
                // written, so the compare and the write see one state.
                lock (AccountSessionGate)
                {
                    lock (AccountOwnerAnchorGate)
                    {
                        var latestStore = ReadAccountStoreSnapshot();
                        var latest = latestStore.UsableSession;
                        // A replacement login/custody adoption which changed the credentials
                        // wins; this older request must not overwrite or revoke it. But a
                        // just-issued access-only promotion has the same refresh snapshot and
                        // is a valid no-rotation result for THIS owner.
                        if (!VerifiedRelayAllowsRequest(latest, apiServerUrl))
                            return false;
                        // Credentials changed under the lock: the newer session is adopted if it
                        // has the same owner and a live access token, otherwise the attempt fails
                        // without writing.
                        if (!SameRefreshCredentialSnapshot(latest, account))
                        {
                            if (latest is null || !SameSessionOwner(latest, account)
                                || latest.AccessTokenExpiresAtUtc <= DateTimeOffset.UtcNow)
                                return false;
                            committedSession = latest;
                            return true;
                        }
                        // Written only when the stored credentials still equal the ones this
                        // request spent.
                        if (!PersistAccountSessionLocked(persisted)) return false;
                    }
                }
            // Copies the new pair to every folder after both gates are released. This runs only on
            // the path that wrote; the adoption path returns before it.
            FanOutAgentAuthSessionToAllFolders(persisted, persisted.DeviceId);
            return true;
            }))
                return default;
            return new AccountTokenMintAttempt(committedSession);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("AUTH", "refresh-account-session", "exception", ex);
            // A failure reason is reported only if the context and the stored credentials still
            // belong to this attempt and the error happened during transport.
            var sourceIsCurrent = RefreshRequestContextMatches(refreshRequestContext)
                                  && RefreshContextIsCurrent(persistenceCancellationToken, contextMutationGuard)
                                  && SameRefreshCredentialSnapshot(ReadAccountSession(), account);
            return new AccountTokenMintAttempt(
                null,
                ClassifyAccountMintTransportFailure(
                    ex,
                    sourceIsCurrent && transportPending,
                    persistenceCancellationToken.IsCancellationRequested));
        }
    }

    /// <summary>
    /// Maps an exception to a reason only for a current source without cancellation. A request
    /// error without a status code means unreachable, and a timeout (HttpClient reports one as
    /// TaskCanceledException) means ServerTimeout. Example: a 30 s client timeout with no caller
    /// cancellation gives ServerTimeout; any error after the caller cancelled gives null.
    /// </summary>
    internal static InviteFailureReason? ClassifyAccountMintTransportFailure(
        Exception error,
        bool sourceIsCurrent,
        bool cancellationRequested)
        => !sourceIsCurrent || cancellationRequested
               ? null
               : error switch
               {
                   HttpRequestException e
                       when e.StatusCode is null => InviteFailureReason.ServerUnreachable,
                   TaskCanceledException => InviteFailureReason.ServerTimeout,
                   TimeoutException => InviteFailureReason.ServerTimeout,
                   _ => null,
               };

    /// <summary>
    /// Merges the refresh response over the prior session. Each identity field takes the first
    /// non-blank value in order. Example: response DeviceId "" and prior "d1" gives "d1"; both
    /// blank falls back to configuredDeviceId.
    /// </summary>
    internal static AgentAuthSessionFile BindRefreshedAccountSession(
        AgentAuthSessionFile response,
        AgentAuthSessionFile prior,
        string? configuredDeviceId)
    {
        var deviceId = NullIfBlank(response.DeviceId)
                       ?? NullIfBlank(prior.DeviceId)
                       ?? NullIfBlank(configuredDeviceId);
        var ownerUserId = NullIfBlank(response.OwnerUserId) ?? NullIfBlank(prior.OwnerUserId);
        return response with
        {
            DeviceId = deviceId,
            OwnerUserId = ownerUserId,
            // Relay endpoint identity is durable owner proof, not token-rotation response data.
            // Refresh success establishes current control, but it must never become origin.
            ServerUrl = prior.ServerUrl
        };
    }

    // Folder authority is shared transport custody. The server/owner fields decide eligibility;
    // expecting every token-file's DeviceId to equal the login account file can orphan otherwise
    // valid live/refresh credentials and make sync-required modes stop saving.
    internal static bool IsCandidateCompatibleWithAccount(
        AgentAuthSessionFile candidate,
        AgentAuthSessionFile? account)
    {
        // Without an account every candidate is compatible.
        if (account is null)
            return true;
        // The server check applies only when the account has an origin; AdoptLegacyIssuer is
        // applied to both sessions before they are compared.
        if (!string.IsNullOrWhiteSpace(account.ServerUrl)
            && !VerifiedRelayAllowsRequest(AdoptLegacyIssuer(candidate), AdoptLegacyIssuer(account).ServerUrl))
            return false;
        var accountOwner = NullIfBlank(account?.OwnerUserId);
        var candidateOwner = NullIfBlank(candidate.OwnerUserId);
        // When both sessions name an owner, an ordinal owner match decides on its own.
        if (accountOwner is not null && candidateOwner is not null)
            return string.Equals(candidateOwner, accountOwner, StringComparison.Ordinal);
        // Ownerless enrollment/legacy folders remain usable only as exact set members.
        if (string.Equals(candidate.RefreshToken, account?.RefreshToken, StringComparison.Ordinal))
            return string.Equals(NullIfBlank(candidate.DeviceId), NullIfBlank(account?.DeviceId), StringComparison.Ordinal);
        // Example: an ownerless candidate whose refresh token differs from the account's is
        // rejected even if its device matches.
        return false;
    }

    /// <summary>
    /// Sets the pause flag before waiting, so any lock wait already running gives up at its next
    /// check. The lock is then taken with the quiesce bypass, and the pause flag is not cleared
    /// here.
    /// </summary>
    internal async Task<IDisposable> QuiesceForCustodyAsync(CancellationToken cancellationToken)
    {
        Interlocked.Exchange(ref _custodyWritesPaused, 1);
        return await AcquireSharedAuthRefreshLockAsync(cancellationToken, allowDuringCustodyQuiesce: true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Acquires an exclusive lock by opening the file with FileShare.None; the open stream is the
    /// lock, released on dispose. An IOException is treated as contention and retried every 250 ms
    /// for up to 20 s. Cancellation, a pause, timeout or any other error returns null.
    /// </summary>
    private async Task<IDisposable?> AcquireSharedAuthRefreshLockAsync(
        CancellationToken cancellationToken = default,
        bool allowDuringCustodyQuiesce = false)
    {
        // Re-check every poll. A transfer/proof waiter which started before quiescence would
        // otherwise inherit this 20 s lock loop and write after custody shutdown returned.
        if (!allowDuringCustodyQuiesce
            && (Volatile.Read(ref _custodyWritesPaused) != 0 || !CustodyReadCurrent))
            return null;
        var lockPath = _authRefreshLockPath;
        try
        {
            // The lock's directory may not exist yet; if it cannot be created, no lock is
            // attempted.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lockPath))!);
        }
        catch
        {
            return null;
        }

        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (DateTime.UtcNow < deadline)
        {
            if (cancellationToken.IsCancellationRequested
                || (!allowDuringCustodyQuiesce
                    && (Volatile.Read(ref _custodyWritesPaused) != 0 || !CustodyReadCurrent)))
                return null;
            try
            {
                var stream = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                // The pause may have been set while this call waited, so the freshly opened handle
                // is released instead of returned.
                if (!allowDuringCustodyQuiesce
                    && (Volatile.Read(ref _custodyWritesPaused) != 0 || !CustodyReadCurrent))
                {
                    stream.Dispose();
                    return null;
                }
                return stream;
            }
            catch (IOException)
            {
                try { await Task.Delay(250, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException) { return null; }
            }
            catch { return null; }
        }
        return null;
    }

    /// <summary>
    /// Replacement custody completes only after every existing REFRESH_AUTH owner observes the
    /// tombstone/generation and exits (or proves there is no verified file left to replace).
    /// Keep the returned writer on the per-profile replacement mutex while adopting files.
    /// </summary>
    internal static async Task<IDisposable?> AcquireReplacementWriterAsync(
        string profile,
        CancellationToken token)
    {
        // Polls every 100 ms for up to 20 s. Returns null when the custody files cannot be opened,
        // on access denial, or on timeout. Cancellation throws rather than returning null.
        var until = DateTimeOffset.UtcNow.AddSeconds(20);
        while (DateTimeOffset.UtcNow < until)
        {
            token.ThrowIfCancellationRequested();
            if (MacOwnKeyCustodyFiles.Open(profile) is null)
                return null;
            try { return MacOwnKeyCustodyFiles.RetainReplacementAuthLock(profile); }
            catch (IOException) { await Task.Delay(100, token).ConfigureAwait(false); }
            catch (UnauthorizedAccessException) { return null; }
        }
        return null;
    }

    /// <summary>
    /// Same wait without reporting why it failed.
    /// </summary>
    private IDisposable? AcquireSharedAuthRefreshLockSynchronously()
        => AcquireSharedAuthRefreshLockSynchronously(out _);

    /// <summary>
    /// Blocking variant with its own deadline, SharedLockWaitForQa, and no cancellation token.
    /// lockFault is true only for a directory or unexpected open error; a pause, stale custody or
    /// timeout returns null with lockFault false.
    /// </summary>
    private IDisposable? AcquireSharedAuthRefreshLockSynchronously(out bool lockFault)
    {
        lockFault = false;
        // Re-check every attempt. The QA waiter below may legitimately wait for the rotating
        // refresh lock; a request that queued before shutdown must not start custody writes
        // after a profile change has been reported complete.
        if (Volatile.Read(ref _custodyWritesPaused) != 0 || !CustodyReadCurrent)
            return null;
        var lockPath = _authRefreshLockPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lockPath))!);
        }
        catch
        {
            lockFault = true;
            return null;
        }

        // QA/data-integrity is allowed to wait for the rotating refresh credential. No shutdown
        // token here and no best-effort write: the caller either owns this writer or fails closed.
        var deadline = DateTime.UtcNow + SharedLockWaitForQa;
        while (DateTime.UtcNow < deadline)
        {
            if (Volatile.Read(ref _custodyWritesPaused) != 0 || !CustodyReadCurrent)
                return null;
            try
            {
                var stream = new FileStream(
                    lockPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
                if (Volatile.Read(ref _custodyWritesPaused) != 0 || !CustodyReadCurrent)
                {
                    stream.Dispose();
                    return null;
                }
                return stream;
            }
            catch (IOException)
            {
                // Blocks the calling thread between attempts.
                Thread.Sleep(250);
            }
            catch
            {
                lockFault = true;
                return null;
            }
        }
        return null;
    }

    /// <summary>
    /// The latest rotation of <paramref name="account"/>'s pair a configured folder holds (same owner
    /// and device, another refresh token: its agent refreshed the session), promoted to the account;
    /// null when no folder holds one.
    /// </summary>
    private AgentAuthSessionFile? PromoteFolderRotationOf(AgentAuthSessionFile account, string? apiServerUrl)
    {
        // Reads each configured folder's session and keeps those with the same owner, a different
        // refresh token that is unexpired and not rejected, and a relay that allows it. The one
        // with the latest access expiry is promoted. Example: folders expiring at 10:00 and 10:30
        // promote the 10:30 one. The re-read account slot is returned, or null if promotion fails.
        var now = DateTimeOffset.UtcNow;
        var rotated = (_settings.Raw?.Folders ?? [])
            .Select(folder => string.IsNullOrWhiteSpace(folder.LocalPath) ? null : ReadAgentAuthSession(folder.LocalPath))
            .Where(session => session is not null
                && SameSessionOwner(session, account)
                && !string.Equals(session.RefreshToken, account.RefreshToken, StringComparison.Ordinal)
                && session.RefreshTokenExpiresAtUtc > now
                && !IsRefreshTokenKnownRejected(session.RefreshToken)
                && VerifiedRelayAllowsRequest(session, apiServerUrl))
            .OrderByDescending(session => session!.AccessTokenExpiresAtUtc)
            .FirstOrDefault();
        return rotated is not null && TryPromoteFolderSessionToAccount(rotated) ? ReadAccountSession() : null;
    }

    /// <summary>
    /// Skips blank, expired and relay-refused access tokens, then picks the latest expiry; an empty
    /// list gives null.
    /// </summary>
    internal static AccountSessionCandidate? PickLiveAccessSession(
        IReadOnlyList<AccountSessionCandidate> candidates,
        DateTimeOffset now)
    {
        // A candidate merely older relative to another local snapshot is still usable when the
        // relay authenticates it. Peer-refusal caching is keyed by exact token/error instead.
        return candidates
            .Where(c => !string.IsNullOrWhiteSpace(c.Session.AccessToken)
                        && c.Session.AccessTokenExpiresAtUtc > now
                        && !IsAccessTokenRefusedByRelay(c.Session.AccessToken))
            .OrderByDescending(c => c.Session.AccessTokenExpiresAtUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Picks the candidate with the latest unexpired refresh token, regardless of its access token.
    /// </summary>
    internal static AccountSessionCandidate? PickRefreshableSession(
        IReadOnlyList<AccountSessionCandidate> candidates,
        DateTimeOffset now)
    {
        return candidates
            .Where(c => !string.IsNullOrWhiteSpace(c.Session.RefreshToken)
                        && c.Session.RefreshTokenExpiresAtUtc > now)
            .OrderByDescending(c => c.Session.RefreshTokenExpiresAtUtc)
            .FirstOrDefault();
    }

    /// <summary>
    /// Trims each path, skips blanks and null entries, and removes ordinal duplicates in first-seen
    /// order. Example: " a", "a", "", "b" yields "a", "b".
    /// </summary>
    private static IEnumerable<string> DistinctNonEmpty(IEnumerable<string> paths)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in paths)
        {
            var t = (p ?? string.Empty).Trim();
            if (t.Length > 0 && seen.Add(t))
                yield return t;
        }
    }

    /// <summary>
    /// Clipboard ownership follows the currently selected sync folder. This deliberately
    /// reads that exact session even if its token is expired or the account slot is empty.
    /// Falling back to a sibling workspace or the leader slot would make one folder publish
    /// another folder's mailbox code.
    /// </summary>
    private AgentAuthSessionFile? ReadClipboardAuthSession()
        => ReadClipboardAuthSession(ActiveFolderPath);

    /// <summary>
    /// Off the UI thread the folder is read directly. On the UI thread the read goes through
    /// RunUiFolderRead, and the result is used only if ObserveUiFolderRead accepts the probe state.
    /// A blank path returns null only on the UI-thread branch.
    /// </summary>
    private AgentAuthSessionFile? ReadClipboardAuthSession(string? folderPath)
    {
        if (!IsUiThread())
            return ReadClipboardAuthSessionUnbounded(folderPath);
        var resolved = (folderPath ?? string.Empty).Trim();
        if (resolved.Length == 0) return null;
        var probe = RunUiFolderRead(resolved, "ui-clipboard-session", path =>
        {
            var session = ReadClipboardAuthSessionUnbounded(path);
            // Preserve ordinary exact-folder presentation, but classify a present-but-unusable
            // or protected token as unavailable rather than as a stable absence.
            if (session is null)
                ThrowIfFolderSessionUnreadable(path);
            return session;
        });
        if (!ObserveUiFolderRead(resolved, probe.State))
            return null;
        // Reached only when the probe state was accepted; its value may still be null for a folder
        // with no session.
        return probe.Value;
    }
}
