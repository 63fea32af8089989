using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http.Json;
using System.Collections;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    internal event Action? SessionFanOutPending;

    internal void QueueSessionRecovery(string path, string owner, string device)
    { _sessionRecovery.TryAdd((path.Trim(), owner, device), 0); }

    internal void RetryPendingSessionRecovery(Func<bool> isCurrent, Func<string, bool> containsFolder)
    {
        RetryPendingSessionRecovery(isCurrent, containsFolder, ReadAccountSession, (path, latest) =>
        {
            if (_fanOutWriterOverride == null)
            {
                var precheck = RunBoundedFolderIo(path,
                    "session-recovery-precheck",
                    targetPath =>
                    {
                        FolderIoHookForTests?.Invoke("session-recovery-precheck", targetPath);
                        return ProbeFolderSessionAccess(targetPath, out _) == FolderSessionPathRefusal.None;
                    }, true);
                if (precheck.State != FolderPathProbeState.Completed || !precheck.Value)
                    return false;
            }
            using var sharedLock = AcquireSharedAuthRefreshLockSynchronously();
            if (sharedLock == null || !isCurrent() || !containsFolder(path))
                return false;
            var fresh = ReadAccountSession();
            if (fresh == null || fresh.OwnerUserId != latest.OwnerUserId || fresh.DeviceId != latest.DeviceId
                || !SessionAllowsRelay(fresh, latest.ServerUrl ?? ServerUrl) || !isCurrent() || !containsFolder(path))
                return false;
            if (_fanOutWriterOverride != null)
            {
                _fanOutWriterOverride(fresh, fresh.DeviceId, path);
                return true;
            }
            int recoveryAbandoned = 0;
            var recovery = RunBoundedFolderIo(path,
                "session-recovery-commit",
                targetPath =>
                {
                    FolderIoHookForTests?.Invoke("session-recovery-commit", targetPath);
                    if (Volatile.Read(ref recoveryAbandoned) != 0)
                        return false;
                    return WriteAgentAuthSessionUnderSharedLock(
                        fresh.AccessToken, fresh.AccessTokenExpiresAtUtc, fresh.RefreshToken, fresh.RefreshTokenExpiresAtUtc,
                        targetPath, fresh.DeviceId, fresh.OwnerUserId, false, false, fresh.ServerUrl, false,
                        () => Volatile.Read(ref recoveryAbandoned) != 0);
                }, false);
            if (recovery.State != FolderPathProbeState.Completed)
            {
                Interlocked.Exchange(ref recoveryAbandoned, 1);
                return false;
            }
            return recovery.Value;
        });
    }

    // Recovery pass: a failed write leaves that entry queued and the drain
    // continues; only a context loss (isCurrent false) or a missing session
    // stops the pass.
    internal void RetryPendingSessionRecovery(
        Func<bool> isCurrent,
        Func<string, bool> containsFolder,
        Func<AgentAuthSessionFile?> readCurrent,
        Func<string, AgentAuthSessionFile, bool> writeCurrent)
    {
        foreach (var entry in _sessionRecovery.Keys)
        {
            if (!isCurrent())
                break;
            var (path, owner, device) = entry;
            if (!containsFolder(path))
            {
                _sessionRecovery.TryRemove(entry, out _);
                continue;
            }
            var latest = readCurrent();
            if (latest == null)
                break; // no usable session
            if (latest.OwnerUserId != owner || latest.DeviceId != device)
            {
                _sessionRecovery.TryRemove(entry, out _);
                continue;
            }
            if (!isCurrent())
                break;
            if (writeCurrent(path, latest))
                _sessionRecovery.TryRemove(entry, out _);
            // failure: leave queued, keep draining
        }
    }

    public void PersistAccountSession(AgentAuthSessionFile session)
    {
        using var sharedLock = AcquireSharedAuthRefreshLockSynchronously();
        if (sharedLock == null)
        {
            DiagLog.Warn("AUTH", "account session write skipped because the shared session lock could not be acquired");
            return;
        }
        PersistAccountSessionUnderSharedLock(session);
    }

    // QA-injectable IO fault for account session writes.
    internal Func<Exception?>? AccountSessionWriteFaultForQa { get; set; }

    private static bool IsStorableAccountSession(AgentAuthSessionFile session)
    {
        if (string.IsNullOrWhiteSpace(session.AccessToken))
            return false;
        var owner = NullIfBlank(session.OwnerUserId);
        return owner == null || ParseOwnerAnchor(owner) != null;
    }

    // Writes are inert while custody writes are paused or this process does
    // not hold custody.
    internal bool AccountSessionWritesSuperseded
        => Volatile.Read(ref _custodyWritesPaused) != 0
            || !CustodyReadCurrent;

    internal bool TryPersistAccountSession(
        AgentAuthSessionFile session,
        Func<Func<bool>, bool> mutationGuard,
        bool fanOut,
        out AccountSessionPersistRefusal refusal)
    {
        IDisposable? sharedLock = AcquireSharedAuthRefreshLockSynchronously(out bool lockTimedOut);
        try
        {
            if (sharedLock == null)
            {
                refusal = AccountSessionWritesSuperseded
                    ? AccountSessionPersistRefusal.Superseded
                    : lockTimedOut
                        ? AccountSessionPersistRefusal.LockUnavailable
                        : AccountSessionPersistRefusal.LockFault;
                return false;
            }
            var rejected = false;
            var invalid = false;
            bool applied = mutationGuard(() =>
            {
                if (!IsStorableAccountSession(session))
                {
                    invalid = true;
                    return false;
                }
                if (!PersistAccountSessionUnderSharedLock(session))
                {
                    rejected = true;
                    return false;
                }
                if (fanOut)
                    FanOutAgentAuthSessionToAllFolders(session, session.DeviceId, string.Empty);
                return true;
            });
            refusal = applied
                ? AccountSessionPersistRefusal.None
                : invalid
                    ? AccountSessionPersistRefusal.InvalidSession
                    : rejected
                        ? AccountSessionPersistRefusal.Rejected
                        : AccountSessionPersistRefusal.Superseded;
            return applied;
        }
        finally
        {
            sharedLock?.Dispose();
        }
    }

    private bool PersistAccountSessionUnderSharedLock(AgentAuthSessionFile session)
    {
        try
        {
            lock (AccountSessionGate)
            lock (AccountOwnerAnchorGate)
            {
                var injected = AccountSessionWriteFaultForQa?.Invoke();
                if (injected != null)
                    throw injected;
                return PersistAccountSessionLocked(session);
            }
        }
        catch (Exception ex)
        {
            DiagLog.Fail("AUTH", "persist-account-session", "write failed", ex);
            return false;
        }
    }

    // Only the same session already pinned to a concrete relay may inherit it;
    // a changed refresh token is a new identity and cannot borrow the
    // previous host.
    private static AgentAuthSessionFile PreserveVerifiedRelayForSameSession(
        AgentAuthSessionFile session,
        AgentAuthSessionFile? previous)
    {
        if (!string.IsNullOrWhiteSpace(session.ServerUrl)
            || string.IsNullOrWhiteSpace(previous?.ServerUrl)
            || string.IsNullOrWhiteSpace(session.OwnerUserId)
            || string.IsNullOrWhiteSpace(session.DeviceId)
            || !string.Equals(session.OwnerUserId, previous!.OwnerUserId, StringComparison.Ordinal)
            || !string.Equals(session.DeviceId, previous.DeviceId, StringComparison.Ordinal)
            || !string.Equals(session.AccessToken, previous.AccessToken, StringComparison.Ordinal)
            || !string.Equals(session.RefreshToken, previous.RefreshToken, StringComparison.Ordinal))
            return session;
        return session with { ServerUrl = previous!.ServerUrl };
    }

    /// <summary>
    /// The account store's own atomic-write gates: one for the session file and
    /// one for the owner anchor beside it.
    /// </summary>
    private object AccountSessionGate => AtomicGate(_accountSessionPath);
    private object AccountOwnerAnchorGate => AtomicGate(AccountOwnerAnchorPath);

    private bool PersistAccountSessionLocked(AgentAuthSessionFile session)
    {
        if (string.IsNullOrWhiteSpace(session.AccessToken)) return false;
        session = PreserveVerifiedRelayForSameSession(session, ReadAccountStoreSnapshot().UsableSession);
        var text = JsonSerializer.Serialize(session);
        Directory.CreateDirectory(Path.GetDirectoryName(_accountSessionPath)!);
        if (NullIfBlank(session.OwnerUserId) is { } owner)
        {
            if (ParseOwnerAnchor(owner) == null)
                return false;
            var currentAnchor = ReadStore(AccountOwnerAnchorPath, ParseOwnerAnchor);
            // Only rewrite the anchor when it changed.
            if (!string.Equals(currentAnchor.Value, owner, StringComparison.Ordinal))
                AtomicWriteAllText(AccountOwnerAnchorPath, owner); // permanent principal anchor
        }
        AtomicWriteAllText(_accountSessionPath, text);
        return true;
    }


    private static StoreRead<T> ReadStore<T>(string path, Func<string, T?> parse) where T : class
    {
        try
        {
            var value = parse(ReadAllTextShared(path));
            return new StoreRead<T>(value == null ? StoreReadState.Unreadable : StoreReadState.Readable, value, false);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return new StoreRead<T>(StoreReadState.Missing, null, false);
        }
        catch (Exception ex)
        {
            DiagLog.Fail("AUTH", "read-account-store", "read/parse failed", ex);
            return new StoreRead<T>(StoreReadState.Unreadable, null, ex is IOException or UnauthorizedAccessException);
        }
    }

    private static string? ParseOwnerAnchor(string text)
        => text.Any(char.IsControl) ? null : NullIfBlank(text);

    private AccountStoreSnapshot ReadAccountStoreSnapshot()
    {
        // Read the pair atomically under both store gates. Lock order matches
        // PersistAccountSession/TryPromote (account store → anchor).
        lock (AccountSessionGate)
        lock (AccountOwnerAnchorGate)
        {
            var account = ReadStore(_accountSessionPath, json =>
            {
                var loaded = AdoptLegacyIssuer(JsonSerializer.Deserialize<AgentAuthSessionFile>(json,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }));
                return string.IsNullOrWhiteSpace(loaded?.AccessToken) ? null : loaded;
            });
            var anchor = ReadStore(AccountOwnerAnchorPath, ParseOwnerAnchor);
            return new AccountStoreSnapshot(account, anchor);
        }
    }

    /// <summary>
    /// False when the production custody profile is in use and this process is
    /// not the current key custodian. Reads then fail closed to "no session".
    /// </summary>
    private bool CustodyReadCurrent
        => !_usesProductionCustodyProfile || MacOwnKeyCustody.IsCurrentProcessCustody();

    /// <summary>
    /// Fail-closed account session read: not the current custodian, or a stored
    /// session that cannot be read, means "no session".
    /// </summary>
    public AgentAuthSessionFile? ReadAccountSession()
    {
        if (!CustodyReadCurrent)
            return null;
        return ReadAccountStoreSnapshot().UsableSession;
    }

    /// <summary>
    /// Agent-admission read. Requires this process to hold custody regardless of
    /// the custody profile, and also reports whether the stored session is
    /// unreadable.
    /// </summary>
    internal AgentAuthSessionFile? ReadCustodyBoundAccountSession()
        => ReadCustodyBoundAccountContext().Session;

    internal (AgentAuthSessionFile? Session, bool Unreadable) ReadCustodyBoundAccountContext()
    {
        if (!MacOwnKeyCustody.IsCurrentProcessCustody())
            return (null, true);
        var snapshot = ReadAccountStoreSnapshot();
        return (snapshot.UsableSession, snapshot.Unreadable);
    }

    private string AccountOwnerAnchorPath => _accountSessionPath + ".owner";

    // The permanent user-principal anchor, written only when an account session
    // is persisted or a folder session is promoted to the account.
    internal string? ReadAccountOwnerAnchor()
        => ReadAccountStoreSnapshot().OwnerAnchor.Value;

    /// <summary>
    /// Principal refusal as a pure first-match decision: a stored account must be
    /// compatible with the candidate; without one, a trusted owner anchor must
    /// equal the candidate's owner.
    /// </summary>
    internal static AccountPrincipalRefusal EvaluateAccountPrincipalCandidate(
        AgentAuthSessionFile candidate, AgentAuthSessionFile? account, string? ownerAnchor)
    {
        if (account != null)
            return IsCandidateCompatibleWithAccount(candidate, account)
                ? AccountPrincipalRefusal.None
                : AccountPrincipalRefusal.ForeignAccount;
        // No stored session and no anchor: nothing foreign can be concluded.
        var anchor = NullIfBlank(ownerAnchor);
        if (anchor is null)
            return AccountPrincipalRefusal.None;
        // Anchor-only: switching accounts must still be refused when the
        // account store is missing or corrupt.
        return string.Equals(NullIfBlank(candidate.OwnerUserId), anchor, StringComparison.Ordinal)
            ? AccountPrincipalRefusal.None
            : AccountPrincipalRefusal.ForeignToAnchoredAccount;
    }

    private AccountPrincipalRefusal EvaluateAccountPrincipalCandidate(AgentAuthSessionFile candidate)
        => EvaluateAccountPrincipalCandidate(candidate, ReadAccountStoreSnapshot());

    /// <summary>
    /// Storage verdict first: an unreadable account store refuses with
    /// StoreUnreadable.
    /// </summary>
    private static AccountPrincipalRefusal EvaluateAccountPrincipalCandidate(
        AgentAuthSessionFile candidate, AccountStoreSnapshot snapshot)
    {
        if (snapshot.Unreadable)
            return AccountPrincipalRefusal.StoreUnreadable;
        // A legacy account session with no owner binding is compared against
        // the owner anchor instead.
        var account = snapshot.Session.Value;
        if (account != null && NullIfBlank(account.OwnerUserId) == null)
        {
            if (snapshot.OwnerAnchor.Value is { } anchorOwner)
            {
                var candidateOwner = NullIfBlank(candidate.OwnerUserId);
                if (candidateOwner != null && !string.Equals(candidateOwner, anchorOwner, StringComparison.Ordinal))
                    return AccountPrincipalRefusal.ForeignToAnchoredAccount;
            }
        }
        return EvaluateAccountPrincipalCandidate(candidate, snapshot.Session.Value, snapshot.OwnerAnchor.Value);
    }

    // Locked against concurrent PersistAccountSession.
    public bool TryPromoteFolderSessionToAccount(AgentAuthSessionFile session)
    {
        using var sharedLock = AcquireSharedAuthRefreshLockSynchronously();
        if (sharedLock == null)
            return false;
        return TryPromoteFolderSessionToAccountUnderSharedLock(session);
    }

    private bool TryPromoteFolderSessionToAccountUnderSharedLock(AgentAuthSessionFile session)
    {
        lock (AccountSessionGate)
        lock (AccountOwnerAnchorGate)
        {
            try
            {
                return TryPromoteFolderSessionToAccountLocked(session);
            }
            catch (Exception ex)
            {
                DiagLog.Fail("AUTH", "promote-account-session", "write failed", ex);
                return false;
            }
        }
    }

    private bool TryPromoteFolderSessionToAccountLocked(AgentAuthSessionFile session)
    {
        if (string.IsNullOrWhiteSpace(session.AccessToken))
            return false;
        // Never widen a foreign or owner-contradicting session into account
        // scope, and refuse while the account store is unreadable. Checked
        // BEFORE persisting.
        switch (EvaluateAccountPrincipalCandidate(session))
        {
            case AccountPrincipalRefusal.StoreUnreadable:
                DiagLog.Warn("AUTH", "refusing to promote a folder session while the account session store is unreadable");
                Telemetry.CaptureNotice(
                    "refused folder-session promotion: account session store exists but could not be read",
                    "launcher-auth", "auth-promote-account-store-unreadable");
                return false;
            case AccountPrincipalRefusal.ForeignAccount:
                DiagLog.Warn("AUTH", "refusing to promote a folder session that belongs to a different account");
                Telemetry.CaptureNotice(
                    "refused folder-session promotion: session belongs to a different account",
                    "launcher-auth", "auth-promote-foreign-account-session");
                return false;
            case AccountPrincipalRefusal.ForeignToAnchoredAccount:
                DiagLog.Warn("AUTH", "refusing to promote a folder session that belongs to a different account than this device is anchored to");
                Telemetry.CaptureNotice(
                    "refused folder-session promotion: no account session, and the session belongs to a different account than this device's owner anchor",
                    "launcher-auth", "auth-promote-foreign-to-anchored-account");
                return false;
        }
        return PersistAccountSessionLocked(session);
    }

    /// <summary>
    /// A folder holding a later rotation of <paramref name="seed"/> (same owner and device, a later
    /// access expiry: its agent refreshed it) keeps it, and it is promoted to the account. True
    /// tells the caller not to seed the older pair over it.
    /// </summary>
    internal bool PromoteNewerFolderSession(AgentAuthSessionFile? folderSession, AgentAuthSessionFile seed)
        => folderSession is not null
           && SameSessionOwner(folderSession, seed)
           && folderSession.AccessTokenExpiresAtUtc > seed.AccessTokenExpiresAtUtc
           && TryPromoteFolderSessionToAccount(folderSession);

    // True when the folder session is not refused as foreign to the account.
    public bool IsFolderSessionUsableForAccount(AgentAuthSessionFile session)
        => EvaluateAccountPrincipalCandidate(session) == AccountPrincipalRefusal.None;

    /// <summary>
    /// Repair-on-read for legacy folder sessions that carry no OwnerUserId. When
    /// the folder session's refresh token and device match the account session's,
    /// the owner binding is provable: rewrite the on-disk folder session files that
    /// exist and return the repaired snapshot. Any refusal or stalled folder IO
    /// returns the original snapshot.
    /// </summary>
    private AgentAuthSessionFile? BackfillLegacyFolderSessionOwner(string folderPath, AgentAuthSessionFile? session)
    {
        if (session == null) return null;
        if (!string.IsNullOrWhiteSpace(session.OwnerUserId)) return session; // already bound
        var account = ReadAccountSession();
        if (account != null
            && !string.IsNullOrWhiteSpace(account.OwnerUserId)
            && !string.IsNullOrWhiteSpace(account.RefreshToken)
            // With the legacy issuer absent, (device, refresh) is the identity.
            && string.Equals(account.RefreshToken, session.RefreshToken, StringComparison.Ordinal)
            && string.Equals(account.DeviceId?.Trim(), session.DeviceId?.Trim(), StringComparison.Ordinal)
            && VerifiedRelayAllowsRequest(AdoptLegacyIssuer(session), account.ServerUrl))
        {
            var repaired = session with { OwnerUserId = account.OwnerUserId!.Trim() };
            var precheck = RunBoundedFolderIo(folderPath,
                "folder-owner-backfill-precheck",
                probePath =>
                {
                    FolderIoHookForTests?.Invoke("folder-owner-backfill-precheck", probePath);
                    // Only a path with no refusal may be mutated.
                    return FolderSessionPathSafety.ClassifyFolderSessionPath(probePath) == FolderSessionPathRefusal.None;
                }, true);
            if (precheck.State != FolderPathProbeState.Completed || !precheck.Value)
                return session;
            // The migration write shares the access/refresh custody lock.
            using var sharedLock = AcquireSharedAuthRefreshLockSynchronously();
            if (sharedLock == null)
                return session;
            int backfillAbandoned = 0;
            var backfill = RunBoundedFolderIo(folderPath,
                "folder-owner-backfill",
                p =>
                {
                    FolderIoHookForTests?.Invoke("folder-owner-backfill", p);
                    if (Volatile.Read(ref backfillAbandoned) != 0)
                        return session;
                    var fresh = ReadAgentAuthSessionWithoutBackfill(p, false);
                    if (fresh is null)
                        return session;
                    if (!string.IsNullOrWhiteSpace(fresh.OwnerUserId))
                        return fresh;
                    if (fresh != session)
                        return fresh;
                    var currentAccount = ReadAccountSession();
                    if (currentAccount is null
                        || currentAccount != account
                        || !VerifiedRelayAllowsRequest(AdoptLegacyIssuer(fresh), currentAccount.ServerUrl))
                        return fresh;
                    if (Volatile.Read(ref backfillAbandoned) != 0)
                        return session;
                    var text = JsonSerializer.Serialize(repaired);
                    // Backfill both the state-scoped and the owner-scoped session
                    // files when present.
                    var outboxScope = SyncPathSafety.ResolveServiceDirectoryPath(p);
                    var scopedSession = Path.Combine(outboxScope, "state", "auth-session.json");
                    var ownerScopedSession = Path.Combine(outboxScope, "auth-session.json");
                    if (File.Exists(scopedSession))
                        FolderSessionPathSafety.TryWriteAtomicFile(scopedSession, text);
                    if (File.Exists(ownerScopedSession))
                        FolderSessionPathSafety.TryWriteAtomicFile(ownerScopedSession, text);
                    DiagLog.Ok("AUTH", "backfilled legacy folder-session owner from matching account session");
                    return repaired;
                }, false);
            if (backfill.State != FolderPathProbeState.Completed || backfill.Value == null)
            {
                Interlocked.Exchange(ref backfillAbandoned, 1);
                return session;
            }
            return backfill.Value;
        }
        return session;
    }

    public string GetAccountAccessToken()
    {
        var session = ReadAccountSession();
        if (string.IsNullOrWhiteSpace(session?.AccessToken)
            // An untrusted relay refuses the bound credential.
            || !VerifiedRelayAllowsRequest(session, ServerUrl))
            return string.Empty;
        // An expired access token does not satisfy this getter.
        return session!.AccessTokenExpiresAtUtc > DateTimeOffset.UtcNow
            ? session.AccessToken ?? string.Empty
            : string.Empty;
    }

    public string GetAccountOrApiAccessToken()
    {
        var accountToken = GetAccountAccessToken();
        return string.IsNullOrWhiteSpace(accountToken) ? ApiToken : accountToken;
    }

    public bool HasLiveAccountSession()
    {
        return IsLiveAccountSession(ReadAccountSession());
    }

    internal bool? ReadLiveAccountSessionForPresentation()
    {
        // Null when this process does not hold custody or the store is unreadable.
        if (!CustodyReadCurrent)
            return null;
        var read = ReadAccountStoreSnapshot();
        return read.Unreadable ? null : IsLiveAccountSession(read.UsableSession);
    }

    private static bool IsLiveAccountSession(AgentAuthSessionFile? session)
    {
        if (session is null)
        {
            return false;
        }

        var now = DateTimeOffset.UtcNow;
        return (!string.IsNullOrWhiteSpace(session.AccessToken) && session.AccessTokenExpiresAtUtc > now) ||
               (!string.IsNullOrWhiteSpace(session.RefreshToken) && session.RefreshTokenExpiresAtUtc > now);
    }

    public async Task<string?> ResolveFreshAccountAccessTokenAsync(
        string apiServerUrl,
        IEnumerable<string> candidateFolderPaths)
        => (await ResolveFreshAccountSessionAsync(apiServerUrl, candidateFolderPaths))?.AccessToken;

    /// <summary>
    /// Cancellation-aware overload; the caller's mutation guard is required.
    /// </summary>
    internal async Task<string?> ResolveFreshAccountAccessTokenAsync(
        string apiServerUrl,
        IEnumerable<string> candidateFolderPaths,
        CancellationToken cancellationToken,
        Func<Func<bool>, bool> contextMutationGuard)
    {
        ArgumentNullException.ThrowIfNull(contextMutationGuard);
        return (await ResolveFreshAccountSessionAsync(apiServerUrl, candidateFolderPaths, cancellationToken,
            contextMutationGuard, null))?.AccessToken;
    }

    internal async Task<AccountAccessTokenAttempt> ResolveFreshAccountAccessTokenAttemptAsync(
        string apiServerUrl,
        IEnumerable<string> candidateFolderPaths,
        CancellationToken cancellationToken,
        Func<Func<bool>, bool> contextMutationGuard)
    {
        var session = await ResolveFreshAccountSessionAsync(apiServerUrl, candidateFolderPaths,
            cancellationToken, contextMutationGuard, null);
        string accountToken = session?.AccessToken ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(accountToken))
            return new AccountAccessTokenAttempt(accountToken, null);
        // Reflect the relay refusal actually in force: a bound account session
        // whose relay is not trusted names the untrusted relay rather than
        // "not signed in".
        return new AccountAccessTokenAttempt("",
            session is not null && !VerifiedRelayAllowsRequest(session, apiServerUrl)
                ? InviteFailureReason.UntrustedRelay
                : InviteFailureReason.NotSignedIn);
    }

    public Task<AgentAuthSessionFile?> ResolveFreshAccountSessionAsync(
        string apiServerUrl,
        IEnumerable<string> candidateFolderPaths)
    {
        var context = CaptureRefreshContext();
        return ResolveFreshAccountSessionAsync(
            apiServerUrl, candidateFolderPaths, context.CancellationToken, context.MutationGuard, null);
    }
}
