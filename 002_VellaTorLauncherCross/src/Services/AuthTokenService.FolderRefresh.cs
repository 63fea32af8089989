/*
 * Refreshes a folder's stored agent auth session against the relay's /auth/refresh endpoint and
 * writes the result back to disk. It also handles refusals, fans the new session out to other
 * folders, and tracks folder session removals. A refresh starts with a bounded read of the folder
 * session. Concurrent refreshes for the same key are joined through RefreshSingleFlight, and
 * RefreshSessionCoreAsync then re-reads the disk, reuses any usable session a peer already
 * rotated, and otherwise calls the relay. Every commit runs under the shared auth refresh lock,
 * inside a cancellation-aware mutation guard, and only after checking that the on-disk credentials
 * still match the ones that were refreshed. A snapshot of server URL, device id and user id is
 * taken before the request and re-checked after each await, so results are dropped if the service
 * switched identity meanwhile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core;
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    /// <summary>
    /// Reads clipboard-session.json from the folder's resolved service directory and parses it
    /// case-insensitively. The file read is done directly, not through the probe or bounded-IO
    /// wrappers used elsewhere in this class. The parsed session goes through AdoptLegacyIssuer. A
    /// blank path or an unreadable file returns null without logging; any exception is logged as a
    /// fallback and also returns null.
    /// </summary>
    private AgentAuthSessionFile? ReadClipboardAuthSessionUnbounded(string folderPath)
    {
        try
        {
            // A null path throws here and is caught below, so it yields null with a failure log
            // rather than silently.
            folderPath = folderPath.Trim();
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                return null;
            }

            var serviceDir = SyncPathSafety.ResolveServiceDirectoryPath(folderPath);
            var path = Path.Combine(serviceDir, "clipboard-session.json");
            if (!FolderSessionPathSafety.TryReadTextFile(path, out var json))
            {
                return null;
            }

            var session = JsonSerializer.Deserialize<AgentAuthSessionFile>(
                json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return AdoptLegacyIssuer(session);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("AUTH", "read-clipboard-session", "read/parse failed -> falling back", ex);
            return null;
        }
    }

    /// <summary>
    /// Public entry point. It captures the process lifecycle token and the account-generation guard
    /// now, so a refresh that finishes after a sign-out or account switch cannot persist.
    /// </summary>
    public Task<AgentAuthSessionFile?> TryRefreshSessionAsync(string serverUrl, string folderPath)
    {
        var context = CaptureRefreshContext();
        return TryRefreshSessionAsync(serverUrl, folderPath,
            context.CancellationToken, context.MutationGuard);
    }

    /// <summary>
    /// Probes each distinct non-empty candidate folder in parallel, each limited to 2 seconds. It
    /// keeps only sessions that have a refresh token, are allowed for the API server and are
    /// matched by the snapshot. An empty input returns an empty list without probing.
    /// </summary>
    private async Task<List<AccountSessionCandidate>> ProbeCandidateFolderSessionsAsync(
        IEnumerable<string> candidateFolderPaths,
        string apiServerUrl,
        AccountStoreSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var paths = DistinctNonEmpty(candidateFolderPaths).ToArray();
        if (paths.Length == 0)
        {
            return new List<AccountSessionCandidate>();
        }

        // Task.WhenAll returns results in input order, so the filtered list keeps the order of the
        // distinct paths.
        var candidates = (await Task.WhenAll(paths
            .Select(async folderPath =>
            {
                var probe = await FolderPathAccessProbe.Shared.RunAsync<AgentAuthSessionFile?>(
                    folderPath,
                    path => ReadAgentAuthSession(path),
                    TimeSpan.FromSeconds(2),
                    true,
                    null,
                    true,
                    true,
                    cancellationToken).ConfigureAwait(false);
                // A probe that timed out or was refused counts as absent; it does not fail the
                // whole batch.
                if (probe.State != FolderPathProbeState.Available ||
                    probe.Value is not { } session ||
                    string.IsNullOrWhiteSpace(session.RefreshToken) ||
                    !VerifiedRelayAllowsRequest(session, apiServerUrl))
                {
                    return null;
                }

                // Only sessions that the snapshot matches to an account produce a candidate; the
                // rest become null and are filtered out below.
                return snapshot.TryMatchSession(folderPath, session, apiServerUrl, out var candidate)
                    ? candidate
                    : null;
            })).ConfigureAwait(false));

        return candidates
            .Where(candidate => candidate is not null)
            .Select(candidate => candidate!)
            .ToList();
    }

    /// <summary>
    /// Reads the source session with a 2-second bounded probe and rejects it if it is missing, has
    /// no refresh token, is disallowed for this relay, or has an expired refresh token. It then
    /// joins or starts a single-flight refresh keyed on server, folder and session. Task.WaitAsync
    /// lets this caller stop waiting when its own token is cancelled, without cancelling the shared
    /// refresh.
    /// </summary>
    private async Task<AgentAuthSessionFile?> TryRefreshSessionAsync(
        string serverUrl,
        string folderPath,
        CancellationToken cancellationToken,
        Func<Func<bool>, bool>? contextMutationGuard)
    {
        var readOutcome = await FolderPathAccessProbe.Shared.RunAsync<AgentAuthSessionFile?>(
            folderPath,
            path => ReadAgentAuthSession(path),
            TimeSpan.FromSeconds(2),
            true,
            null,
            true,
            true,
            cancellationToken).ConfigureAwait(false);
        var sourceSession = readOutcome.State == FolderPathProbeState.Available
            ? readOutcome.Value
            : null;
        if (sourceSession is null || string.IsNullOrWhiteSpace(sourceSession.RefreshToken) ||
            !VerifiedRelayAllowsRequest(sourceSession, serverUrl))
        {
            return null;
        }

        // The comparison is <=, so a refresh token expiring exactly now is already treated as
        // expired and no request is sent.
        if (sourceSession.RefreshTokenExpiresAtUtc <= DateTimeOffset.UtcNow)
        {
            _log?.Invoke("Refresh token is expired; sign in again with your email.");
            return null;
        }

        return await RefreshSingleFlight.RunAsync(
            FolderRefreshKey(serverUrl, folderPath, sourceSession),
            () =>
            {
                // Finalization and request context are captured when the flight factory runs, not
                // when TryRefreshSessionAsync was called.
                var finalizationContext = SelectFinalizationContext(cancellationToken, contextMutationGuard);
                // This snapshot of server, device and user is compared again after each await in
                // RefreshSessionCoreAsync.
                var callerRequestContext = CaptureRefreshRequestContext();
                return RefreshSessionCoreAsync(serverUrl, folderPath, sourceSession, callerRequestContext,
                    finalizationContext.CancellationToken, finalizationContext.MutationGuard);
            }).WaitAsync(cancellationToken);
    }

    /// <summary>
    /// Performs one refresh. It re-reads the disk session, returns a peer-rotated session when that
    /// is still usable, posts the refresh token otherwise, and commits the response under the
    /// shared lock. Any mismatch, refusal, timeout or error returns null.
    /// </summary>
    private async Task<AgentAuthSessionFile?> RefreshSessionCoreAsync(
        string serverUrl,
        string folderPath,
        AgentAuthSessionFile sourceSession,
        RefreshRequestContext requestContext,
        CancellationToken persistenceCancellationToken,
        Func<Func<bool>, bool>? contextMutationGuard)
    {
        // Context may have changed while the flight was queued; in that case no disk read or
        // network call happens.
        if (!RefreshRequestContextMatches(requestContext))
        {
            return null;
        }

        // This is a direct re-read, because another refresher may have rotated the tokens since
        // the probe read the source.
        var current = ReadAgentAuthSession(folderPath);
        if (!VerifiedRelayAllowsRequest(current, serverUrl))
        {
            return null;
        }

        // Example: source has access A and refresh R, and the disk now has access B and refresh R,
        // expiring in 20 minutes. A peer already refreshed, so B is returned without a network
        // call, provided both contexts are still current.
        if (SameRefreshSource(current, sourceSession) &&
            !string.Equals(current.AccessToken, sourceSession.AccessToken, StringComparison.Ordinal) &&
            current.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(5))
        {
            return RefreshContextIsCurrent(persistenceCancellationToken, contextMutationGuard)
                && RefreshRequestContextMatches(requestContext)
                ? current
                : null;
        }

        // If the disk holds a different refresh token, the stale source token is never sent. The
        // disk session is reused only if it has the same owner and device and more than 5 minutes
        // of access time.
        if (!SameRefreshSource(current, sourceSession))
        {
            return SameSessionOwner(current, sourceSession) &&
                current.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow.AddMinutes(5) &&
                RefreshContextIsCurrent(persistenceCancellationToken, contextMutationGuard) &&
                RefreshRequestContextMatches(requestContext)
                ? current
                : null;
        }

        // From here on, the disk session has the same refresh token as the source, and that disk
        // copy is what gets sent.
        var refreshSession = current;
        if (IsSessionEndedByServerAction(refreshSession))
        {
            return null;
        }
        // This is kept so a refusal can tell whether the disk still holds the exact credentials
        // that were refused.
        var tokenBeforeRefresh = refreshSession.AccessToken;
        try
        {
            var strictApiBaseUrl = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
            // A test handler factory takes precedence. Otherwise a strict relay client is used
            // when the session records a server URL, and the pooled relay client when it does not.
            var refreshHandlerFactory = RefreshHandlerFactoryForTests;
            using var client = refreshHandlerFactory is not null
                ? EmailAuthClient.CreateStrictRelayClient(refreshHandlerFactory())
                : !string.IsNullOrWhiteSpace(refreshSession.ServerUrl)
                ? EmailAuthClient.CreateStrictRelayClient()
                : ClientVersionInfo.CreatePooledRelayClient();
            client.Timeout = RefreshRequestTimeout;
            // The device id comes from ResolveRefreshDeviceId, given the session's id, the id in
            // the folder's agent file and the service's own id.
            var refreshResponse = await client.PostAsJsonAsync(
                strictApiBaseUrl + "/auth/refresh",
                new
                {
                    deviceId = ResolveRefreshDeviceId(refreshSession.DeviceId, TryReadAgentDeviceId(folderPath), DeviceId),
                    refreshToken = refreshSession.RefreshToken
                });
            // After the network await, the result is discarded if the service switched server,
            // device or user while the request was in flight.
            if (!RefreshRequestContextMatches(requestContext)) return null;

            // Every non-success status returns null. Only a parsed refusal body can additionally
            // clear the folder session or hand back a peer-rotated session.
            if (!refreshResponse.IsSuccessStatusCode)
            {
                _log?.Invoke($"Token refresh failed: HTTP {(int)refreshResponse.StatusCode}");
                var refusal = await ReadRelayRefreshRefusalAsync(refreshResponse);
                if (refusal is not null)
                {
                    if (refusal.DeviceRevoked)
                    {
                        NoteRefreshTokenDeviceRevoked(refreshSession.RefreshToken);
                    }

                    // Before touching the disk, this confirms within bounded IO that the folder
                    // path is still accessible with no refusal; otherwise it gives up.
                    var refusalPathOutcome = this.RunBoundedFolderIo(folderPath,
                        "folder-refresh-refusal-precheck",
                        path =>
                        {
                            FolderIoHookForTests?.Invoke("folder-refresh-refusal-precheck", path);
                            return ProbeFolderSessionAccess(path, out _)
                                == FolderSessionPathRefusal.None;
                        },
                        true);
                    if (refusalPathOutcome.State != FolderPathProbeState.Available
                        || !refusalPathOutcome.Value)
                    {
                        return null;
                    }

                    // If the shared lock cannot be acquired, nothing is cleared.
                    using (var refusalLock = await AcquireSharedAuthRefreshLockAsync(
                               persistenceCancellationToken))
                    {
                        if (refusalLock is null)
                        {
                            return null;
                        }

                        var committedOutcome = this.RunBoundedFolderIo(folderPath,
                            "folder-refresh-refusal-read",
                            path =>
                            {
                                FolderIoHookForTests?.Invoke("folder-refresh-refusal-read", path);
                                return ReadAgentAuthSessionWithoutBackfill(path);
                            });
                        if (committedOutcome.State != FolderPathProbeState.Available)
                        {
                            return null;
                        }

                        var committedRefusalSession = committedOutcome.Value;
                        // The disk still has the same principal, the same refresh token and the
                        // access token from before the request, so the refused credential is still
                        // stored. It is cleared only through the guarded persistence path.
                        if (SameRefreshSource(committedRefusalSession, sourceSession)
                            && string.Equals(
                                committedRefusalSession?.AccessToken,
                                tokenBeforeRefresh,
                                StringComparison.Ordinal))
                        {
                            if (TryExecuteRefreshPersistence(
                                    persistenceCancellationToken,
                                    contextMutationGuard,
                                    () =>
                                    {
                                        if (!RefreshRequestContextMatches(requestContext))
                                        {
                                            return false;
                                        }

                                        // If the bounded IO times out, the flag is set below so
                                        // that a still-running delegate skips the clear. It is
                                        // checked both before and after the disk read, because the
                                        // read itself may be what ran long.
                                        var refusalClearAbandoned = 0;
                                        var outcome = this.RunBoundedFolderIo(folderPath,
                                            "folder-refresh-clear-commit",
                                            path =>
                                            {
                                                FolderIoHookForTests?.Invoke("folder-refresh-clear-commit", path);
                                                if (Volatile.Read(ref refusalClearAbandoned) != 0)
                                                {
                                                    return false;
                                                }

                                                if (!SameRefreshSource(
                                                        ReadAgentAuthSessionWithoutBackfill(path),
                                                        sourceSession))
                                                {
                                                    return false;
                                                }

                                                if (Volatile.Read(ref refusalClearAbandoned) != 0)
                                                {
                                                    return false;
                                                }

                                                ClearFolderAuthSessionsUnderSharedLock(path);
                                                return true;
                                            });
                                        // A timed-out or refused IO marks the work abandoned and
                                        // reports that nothing was cleared.
                                        if (outcome.State != FolderPathProbeState.Available)
                                        {
                                            Interlocked.Exchange(ref refusalClearAbandoned, 1);
                                            return false;
                                        }

                                        return outcome.Value;
                                    }))
                            {
                                _log?.Invoke(
                                    "Local auth session was rejected by the server and has been cleared. "
                                    + "Re-join or sign in to create a fresh session.");
                            }
                        }
                        else if (committedRefusalSession is not null
                            && VerifiedRelayAllowsRequest(committedRefusalSession, serverUrl)
                            && SameSessionOwner(committedRefusalSession, sourceSession))
                        {
                            // The server refused, but a peer has meanwhile stored a different
                            // session for the same owner and device. That session is returned
                            // instead of clearing it, as long as both contexts are still current.
                            DiagLog.Ok("AUTH", "refresh 401 but disk token rotated by peer — skipping clear, returning new session");
                            return RefreshRequestContextMatches(requestContext)
                                && RefreshContextIsCurrent(persistenceCancellationToken, contextMutationGuard)
                                ? committedRefusalSession
                                : null;
                        }
                    }
                }

                return null;
            }

            // A success response without an access token is treated as a failed refresh.
            var json = await refreshResponse.Content.ReadFromJsonAsync<AgentAuthSessionFile>();
            if (json is null || string.IsNullOrWhiteSpace(json.AccessToken))
            {
                return null;
            }

            // Device id precedence is response, then source session, then agent file, then
            // service; blanks are skipped. Example: response "" and session "d1" gives "d1".
            var boundDeviceId = NullIfBlank(json.DeviceId)
                ?? NullIfBlank(refreshSession.DeviceId)
                ?? NullIfBlank(TryReadAgentDeviceId(folderPath))
                ?? NullIfBlank(DeviceId);
            // The refreshed session must keep the source's device and a compatible owner. If the
            // source had no owner, the new owner must equal the user captured in the request
            // context.
            var persisted = BindRefreshedAccountSession(json, refreshSession, boundDeviceId);
            if (!RefreshedPrincipalMatchesExpected(persisted, sourceSession, requestContext))
            {
                return null;
            }

            // The using declaration holds the shared lock until the method returns, covering the
            // whole commit below.
            using var refreshLock = await AcquireSharedAuthRefreshLockAsync(persistenceCancellationToken);
            if (refreshLock is null)
            {
                return null;
            }

            // This starts as the refreshed session and may be replaced by a concurrent writer's
            // session found under the lock.
            var committedSession = persisted;
            if (!TryExecuteRefreshPersistence(persistenceCancellationToken, contextMutationGuard, () =>
            {
                if (!RefreshRequestContextMatches(requestContext))
                {
                    return false;
                }

                // Same abandonment pattern as the refusal clear: set on timeout, and checked
                // before the disk read and again before the write.
                var refreshCommitAbandoned = 0;
                var outcome = this.RunBoundedFolderIo(folderPath,
                    "folder-refresh-commit",
                    path =>
                    {
                        FolderIoHookForTests?.Invoke("folder-refresh-commit", path);
                        if (Volatile.Read(ref refreshCommitAbandoned) != 0)
                        {
                            return (InSharedLockCommitSucceeded: false,
                                FolderSessionWritten: false,
                                ConcurrentAccountSession: null);
                        }

                        // This is read again under the lock; the earlier read happened before the
                        // network call.
                        var onDiskSession = ReadAgentAuthSessionWithoutBackfill(path);
                        if (!VerifiedRelayAllowsRequest(onDiskSession, serverUrl))
                        {
                            return (InSharedLockCommitSucceeded: false,
                                FolderSessionWritten: false,
                                ConcurrentAccountSession: null);
                        }

                        // If either token changed on disk, the refreshed tokens are not written. A
                        // usable replacement from another writer is adopted instead; anything else
                        // fails the commit.
                        if (!SameRefreshCredentialSnapshot(onDiskSession, sourceSession))
                        {
                            return !IsUsableReplacementSession(onDiskSession, sourceSession, serverUrl)
                                ? (InSharedLockCommitSucceeded: false,
                                    FolderSessionWritten: false,
                                    ConcurrentAccountSession: null)
                                : (InSharedLockCommitSucceeded: true,
                                    FolderSessionWritten: false,
                                    ConcurrentAccountSession: onDiskSession);
                        }

                        if (Volatile.Read(ref refreshCommitAbandoned) != 0)
                        {
                            return (InSharedLockCommitSucceeded: false,
                                FolderSessionWritten: false,
                                ConcurrentAccountSession: null);
                        }

                        // The abandonment check is passed as a callback, so the writer can also
                        // see a timeout that happens during the write.
                        var written = WriteAgentAuthSessionUnderSharedLock(
                            persisted.AccessToken,
                            persisted.AccessTokenExpiresAtUtc,
                            persisted.RefreshToken,
                            persisted.RefreshTokenExpiresAtUtc,
                            path,
                            boundDeviceId,
                            persisted.OwnerUserId,
                            false,
                            true,
                            persisted.ServerUrl,
                            false,
                            () => Volatile.Read(ref refreshCommitAbandoned) != 0);
                        // The commit counts as succeeded even if the write returned false; the
                        // written flag only decides whether recovery is queued for this folder.
                        return (InSharedLockCommitSucceeded: true,
                            FolderSessionWritten: written,
                            ConcurrentAccountSession: null);
                    });
                // On an IO timeout, the refreshed session is still promoted to the account with
                // folderSessionWritten false. That queues recovery for this folder, and the
                // refresh reports success.
                if (outcome.State != FolderPathProbeState.Available)
                {
                    Interlocked.Exchange(ref refreshCommitAbandoned, 1);
                    CompleteRefreshedFolderSessionUnderSharedLock(
                        persisted,
                        boundDeviceId,
                        folderPath,
                        folderSessionWritten: false);
                    return true;
                }

                if (!outcome.Value.InSharedLockCommitSucceeded)
                {
                    return false;
                }

                // An adopted concurrent session skips promotion and fan-out, since the other
                // writer produced it.
                if (outcome.Value.ConcurrentAccountSession is not null)
                {
                    committedSession = outcome.Value.ConcurrentAccountSession;
                    return true;
                }

                // This promotes the session to the account, queues recovery if the folder write
                // failed, and fans out to the other folders.
                CompleteRefreshedFolderSessionUnderSharedLock(
                    persisted,
                    boundDeviceId,
                    folderPath,
                    outcome.Value.FolderSessionWritten);
                return true;
            }))
            {
                // Persistence was refused because of cancellation, the guard or a failed commit,
                // so the refreshed tokens are not returned.
                return null;
            }

            _log?.Invoke("Access token refreshed successfully.");
            return committedSession;
        }
        catch (Exception ex) when (TransientNetworkError.Is(ex))
        {
            // Transient network failures reach the user log only when ShouldLogTransientAuthLine
            // allows it; other exceptions always log their message. Both kinds fall through to
            // null.
            if (ShouldLogTransientAuthLine(TransientRefreshTimeoutMessage))
            {
                _log?.Invoke(TransientRefreshTimeoutMessage);
            }

            DiagLog.Fail("AUTH", "refresh-session", "exception", ex);
        }
        catch (Exception ex)
        {
            _log?.Invoke("Token refresh error: " + ex.Message);
            DiagLog.Fail("AUTH", "refresh-session", "exception", ex);
        }

        return null;
    }

    /// <summary>
    /// Throwing variant: a cancelled token raises OperationCanceledException instead of returning
    /// false as RefreshContextIsCurrent does.
    /// </summary>
    private static bool ContextIsCurrent(
        CancellationToken cancellationToken,
        Func<Func<bool>, bool>? contextMutationGuard)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return contextMutationGuard is null
            || contextMutationGuard(() => !cancellationToken.IsCancellationRequested);
    }

    private RefreshRequestContext CaptureRefreshRequestContext() => new(
        NormalizeServerUrlForKey(ServerUrl),
        NullIfBlank(DeviceId),
        NullIfBlank(_settings.Raw?.UserId));

    /// <summary>
    /// The server URL is compared case-insensitively after normalization, device and user
    /// ordinally. NullIfBlank makes an empty value and null compare equal.
    /// </summary>
    private bool RefreshRequestContextMatches(RefreshRequestContext expected)
    {
        return string.Equals(NormalizeServerUrlForKey(ServerUrl), expected.ServerUrl, StringComparison.OrdinalIgnoreCase)
            && string.Equals(NullIfBlank(DeviceId), expected.DeviceId, StringComparison.Ordinal)
            && string.Equals(NullIfBlank(_settings.Raw?.UserId), expected.UserId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Without a generation gate, a guard exists only when the lifecycle token can be cancelled;
    /// with CancellationToken.None the guard is null and mutations run unguarded. With a gate, the
    /// current generation is captured and actions run only while that generation is current and the
    /// token is not cancelled.
    /// </summary>
    private RefreshContext CaptureRefreshContext()
    {
        var cancellationToken = _captureLifecycleToken?.Invoke() ?? CancellationToken.None;
        if (_accountGenerationGate is null)
        {
            return new(cancellationToken, cancellationToken.CanBeCanceled
                ? action => !cancellationToken.IsCancellationRequested && action()
                : null);
        }

        var generation = _accountGenerationGate.Capture();
        return new(cancellationToken,
            action => _accountGenerationGate.TryExecuteIfCurrent(generation,
                () => !cancellationToken.IsCancellationRequested && action()));
    }

    /// <summary>
    /// Both sessions must be present and their device ids must be equal after blank-to-null, so two
    /// blank ids match. Owners must be equal unless either is missing. Example: "u1" and blank are
    /// compatible; "u1" and "u2" are not.
    /// </summary>
    private static bool CompatibleSessionPrincipal(
        AgentAuthSessionFile? left,
        AgentAuthSessionFile? right)
    {
        if (left is null || right is null
            || !string.Equals(NullIfBlank(left.DeviceId), NullIfBlank(right.DeviceId), StringComparison.Ordinal))
        {
            return false;
        }

        var leftOwner = NullIfBlank(left.OwnerUserId);
        var rightOwner = NullIfBlank(right.OwnerUserId);
        return leftOwner is null || rightOwner is null
            || string.Equals(leftOwner, rightOwner, StringComparison.Ordinal);
    }

    private static bool RefreshedPrincipalMatchesExpected(
        AgentAuthSessionFile persisted,
        AgentAuthSessionFile source,
        RefreshRequestContext requestContext)
    {
        if (!CompatibleSessionPrincipal(persisted, source))
        {
            return false;
        }

        // A source with an owner is already covered by the compatibility check. An ownerless
        // source instead takes the expected owner from the caller's user id.
        return !string.IsNullOrWhiteSpace(source.OwnerUserId)
            || string.Equals(
                NullIfBlank(persisted.OwnerUserId),
                requestContext.UserId,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// This is stricter than CompatibleSessionPrincipal: the owners must match exactly, although
    /// two blank owners still count as equal.
    /// </summary>
    private static bool SameSessionOwner(
        AgentAuthSessionFile? left,
        AgentAuthSessionFile? right)
    {
        return left is not null && right is not null
            && string.Equals(
                NullIfBlank(left.OwnerUserId),
                NullIfBlank(right.OwnerUserId),
                StringComparison.Ordinal)
            && string.Equals(
                NullIfBlank(left.DeviceId),
                NullIfBlank(right.DeviceId),
                StringComparison.Ordinal);
    }

    /// <summary>
    /// The candidate must belong to the same owner and device, differ from the source in at least
    /// one token, and have both expiries strictly in the future.
    /// </summary>
    private static bool IsUsableReplacementSession(
        AgentAuthSessionFile? candidate,
        AgentAuthSessionFile source,
        string serverUrl)
    {
        var now = DateTimeOffset.UtcNow;
        return candidate is not null
            && VerifiedRelayAllowsRequest(candidate, serverUrl)
            && SameSessionOwner(candidate, source)
            && (!string.Equals(candidate.AccessToken, source.AccessToken, StringComparison.Ordinal)
                || !string.Equals(candidate.RefreshToken, source.RefreshToken, StringComparison.Ordinal))
            && candidate.AccessTokenExpiresAtUtc > now
            && candidate.RefreshTokenExpiresAtUtc > now;
    }

    /// <summary>
    /// The null-forgiving operators are reached only after CompatibleSessionPrincipal has returned
    /// false for any null input.
    /// </summary>
    private static bool SameRefreshSource(
        AgentAuthSessionFile? left,
        AgentAuthSessionFile? right)
    {
        return CompatibleSessionPrincipal(left, right)
            && string.Equals(left!.RefreshToken, right!.RefreshToken, StringComparison.Ordinal);
    }

    private static bool SameRefreshCredentialSnapshot(
        AgentAuthSessionFile? left,
        AgentAuthSessionFile? right)
    {
        return SameRefreshSource(left, right)
            && string.Equals(left!.AccessToken, right!.AccessToken, StringComparison.Ordinal);
    }

    /// <summary>
    /// Without a gate or lifecycle source, the caller's context is used unchanged. Otherwise the
    /// returned token is the process lifecycle token, and the process guard wraps the caller's
    /// guard, so a mutation runs only if both allow it.
    /// </summary>
    private RefreshContext SelectFinalizationContext(
        CancellationToken callerCancellationToken,
        Func<Func<bool>, bool>? callerMutationGuard)
    {
        if (_accountGenerationGate is null && _captureLifecycleToken is null)
        {
            return new RefreshContext(callerCancellationToken, callerMutationGuard);
        }

        var processContext = CaptureRefreshContext();
        if (callerMutationGuard is null)
        {
            return processContext;
        }

        return new RefreshContext(
            processContext.CancellationToken,
            action => processContext.MutationGuard is not null
                ? processContext.MutationGuard(() => callerMutationGuard(action))
                : callerMutationGuard(action));
    }

    /// <summary>
    /// Non-throwing check: it returns false on cancellation or when the guard refuses.
    /// </summary>
    private static bool RefreshContextIsCurrent(
        CancellationToken cancellationToken,
        Func<Func<bool>, bool>? contextMutationGuard)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return false;
        }

        return contextMutationGuard is null
            || contextMutationGuard(() => !cancellationToken.IsCancellationRequested);
    }

    /// <summary>
    /// Cancellation is checked before entering the guard and again inside it, just before the
    /// mutation runs. The result is the mutation's own bool, or false if it never ran.
    /// </summary>
    private static bool TryExecuteRefreshPersistence(
        CancellationToken cancellationToken,
        Func<Func<bool>, bool>? contextMutationGuard,
        Func<bool> mutation)
    {
        return !cancellationToken.IsCancellationRequested
            && (contextMutationGuard is not null
                ? contextMutationGuard(() => !cancellationToken.IsCancellationRequested && mutation())
                : mutation());
    }

    /// <summary>
    /// Throwing counterpart of TryExecuteRefreshPersistence: cancellation raises instead of
    /// returning false.
    /// </summary>
    private static bool ExecuteContextMutation(
        CancellationToken cancellationToken,
        Func<Func<bool>, bool>? contextMutationGuard,
        Func<bool> mutation)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return contextMutationGuard is not null
            ? contextMutationGuard(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                return mutation();
            })
            : mutation();
    }

    /// <summary>
    /// Synchronous entry for callers not already holding the shared lock. If the lock cannot be
    /// acquired, it returns without promoting or fanning out.
    /// </summary>
    internal void CompleteRefreshedFolderSession(
        AgentAuthSessionFile persisted,
        string boundDeviceId,
        string folderPath,
        bool folderSessionWritten)
    {
        using var lockHandle = AcquireSharedAuthRefreshLockSynchronously();
        if (lockHandle is null)
        {
            return;
        }

        CompleteRefreshedFolderSessionUnderSharedLock(
            persisted,
            boundDeviceId,
            folderPath,
            folderSessionWritten);
    }

    /// <summary>
    /// The caller must hold the shared lock. If promotion to the account fails, nothing else
    /// happens. Otherwise, when the folder write did not happen and both owner and device are
    /// known, recovery is queued for this folder, and the session is then fanned out to every other
    /// folder.
    /// </summary>
    private void CompleteRefreshedFolderSessionUnderSharedLock(
        AgentAuthSessionFile persisted,
        string boundDeviceId,
        string folderPath,
        bool folderSessionWritten)
    {
        if (!TryPromoteFolderSessionToAccountUnderSharedLock(persisted))
        {
            return;
        }

        if (!folderSessionWritten
            && !string.IsNullOrWhiteSpace(persisted.OwnerUserId)
            && !string.IsNullOrWhiteSpace(boundDeviceId))
        {
            QueueSessionRecovery(folderPath, persisted.OwnerUserId!, boundDeviceId);
        }

        FanOutAgentAuthSessionToAllFolders(persisted, boundDeviceId, folderPath);
    }

    /// <summary>
    /// Queues a session recovery for each configured folder except the one already written. It then
    /// raises SessionFanOutPending, even when no folders remain. It returns without raising when
    /// settings have no folder list or the owner or device id is blank.
    /// </summary>
    internal void FanOutAgentAuthSessionToAllFolders(
        AgentAuthSessionFile session,
        string boundDeviceId,
        string alreadyWrittenFolderPath = "")
    {
        var folderEntries = _settings.Raw?.Folders;
        if (folderEntries is null)
        {
            return;
        }

        var folderPaths = new List<string>(folderEntries.Count);
        foreach (var entry in folderEntries)
        {
            folderPaths.Add(entry.LocalPath);
        }

        var userId = session.OwnerUserId;
        var deviceId = NullIfBlank(boundDeviceId) ?? NullIfBlank(session.DeviceId);
        if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(deviceId))
        {
            return;
        }

        foreach (var folder in ResolveFanOutFolderPaths(folderPaths, alreadyWrittenFolderPath))
        {
            QueueSessionRecovery(folder, userId, deviceId);
        }

        SessionFanOutPending?.Invoke();
    }

    /// <summary>
    /// Trims each path and drops blanks, the already-written path and duplicates, all compared
    /// ordinally and therefore case-sensitively. First-seen order is kept. Example: [" a ", "a",
    /// "b", ""] with written "b" gives ["a"].
    /// </summary>
    internal static IReadOnlyList<string> ResolveFanOutFolderPaths(
        IEnumerable<string>? folderPaths,
        string? alreadyWrittenFolderPath)
    {
        var paths = new List<string>();
        if (folderPaths is null)
        {
            return paths;
        }

        var written = (alreadyWrittenFolderPath ?? string.Empty).Trim();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in folderPaths)
        {
            var path = (raw ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(path)
                && !string.Equals(path, written, StringComparison.Ordinal)
                && seen.Add(path))
            {
                paths.Add(path);
            }
        }

        return paths;
    }

    public void ClearFolderAuthSessions(string folderPath)
    {
        RemoveFolderAuthSessions(folderPath, FolderSessionRemovalKind.Clear);
    }

    public void DeleteFolderAuthSessions(string folderPath)
    {
        RemoveFolderAuthSessions(folderPath, FolderSessionRemovalKind.Delete);
    }

    internal Action<string, string>? SessionRemovalNoticeOverride { get; set; }

    internal Func<string, bool?>? IsFolderPathConfigured { get; set; }

    /// <summary>
    /// This returns an array snapshot, so callers can enumerate it while entries are added or
    /// removed concurrently.
    /// </summary>
    internal IReadOnlyCollection<PendingFolderSessionRemoval> PendingFolderSessionRemovals =>
        _pendingSessionRemovals.Values.ToArray();

    /// <summary>
    /// A key such as "1|path" allows one pending entry per path and removal kind.
    /// </summary>
    private static string PendingRemovalKey(string path, FolderSessionRemovalKind kind) =>
        $"{(int)kind}|{path}";

    private static string PendingRemovalKey(PendingFolderSessionRemoval pending) =>
        PendingRemovalKey(pending.Path, pending.Kind);

    /// <summary>
    /// The store path is computed once and cached, and lives next to the account session file.
    /// </summary>
    private string PendingRemovalStorePath =>
        _pendingRemovalStorePath ??= Path.Combine(
            Path.GetDirectoryName(Path.GetFullPath(_accountSessionPath)) ?? ".",
            "pending-folder-session-removals.json");

    /// <summary>
    /// First drops queued recoveries for the exact trimmed path; this happens before the blank
    /// check, so it runs even for an empty path. It then attempts a bounded removal. On success it
    /// drops the matching pending entry, and for Delete also the pending Clear, saving the store
    /// only if something was removed. On failure it defers the removal with the reason returned.
    /// </summary>
    private void RemoveFolderAuthSessions(string folderPath, FolderSessionRemovalKind kind)
    {
        var trimmed = (folderPath ?? string.Empty).Trim();
        foreach (var key in _sessionRecovery.Keys
            .Where(key => key.FolderPath == trimmed)
            .ToArray())
        {
            _sessionRecovery.TryRemove(key, out _);
        }

        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return;
        }

        // The time is captured before the attempt, so a deferred entry records when the removal
        // was first requested.
        var queuedAtUtc = DateTimeOffset.UtcNow;
        var reason = TryRemoveFolderSessionFilesBounded(trimmed, kind, retryOf: null, coalesceInFlight: false);
        if (reason is null)
        {
            var removedPending =
                _pendingSessionRemovals.TryRemove(PendingRemovalKey(trimmed, kind), out _);
            if (kind == FolderSessionRemovalKind.Delete)
            {
                removedPending |= _pendingSessionRemovals.TryRemove(
                    PendingRemovalKey(trimmed, FolderSessionRemovalKind.Clear), out _);
            }

            if (removedPending)
            {
                SavePendingRemovals();
            }

            return;
        }

        DeferFolderSessionRemoval(trimmed, kind, queuedAtUtc, reason);
    }

    /// <summary>
    /// Drops every pending removal whose path SamePath matches the given folder. It also clears
    /// each dropped entry's retry-log and last-reason bookkeeping, then saves the store once if
    /// anything changed.
    /// </summary>
    private void CancelPendingFolderSessionRemovals(string folderPath)
    {
        if (_pendingSessionRemovals.IsEmpty)
        {
            return;
        }

        var normalized = (folderPath ?? string.Empty).Trim();
        var changed = false;
        foreach (var item in _pendingSessionRemovals.ToArray())
        {
            var pending = item.Value;
            // The KeyValuePair overload of TryRemove removes an entry only if its value is
            // unchanged, so an entry replaced concurrently is left in place.
            if (!StarterFolderPlacement.SamePath(pending.Path, normalized)
                || !_pendingSessionRemovals.TryRemove(item))
            {
                continue;
            }

            _pendingRemovalRetryLogged.TryRemove(item.Key, out _);
            _pendingRemovalLastReason.TryRemove(item.Key, out _);
            changed = true;
            DiagLog.Step("AUTH",
                "deferred folder session " + KindName(pending.Kind)
                + " dropped: a new session was written for the folder");
        }

        if (changed)
        {
            SavePendingRemovals();
        }
    }

    /// <summary>
    /// The entry under this pending item's key must still equal it by ==, so an item that was
    /// removed or replaced under the same key reports false.
    /// </summary>
    private bool IsStillPending(PendingFolderSessionRemoval pending)
    {
        return _pendingSessionRemovals.TryGetValue(
                   PendingRemovalKey(pending), out var current)
               && current == pending;
    }
}
