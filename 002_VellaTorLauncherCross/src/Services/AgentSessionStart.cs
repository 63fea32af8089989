namespace VellaTor.Launcher.Cross.Services;

/// <summary>Whether a stored session may be the one a folder agent starts with.</summary>
internal static class AgentSessionStartReadiness
{
    /// <summary>
    /// A candidate carries an access token, has a refresh token still valid at <paramref name="now"/>,
    /// belongs to <paramref name="ownerUserId"/> and, when it names a device, to <paramref name="deviceId"/>.
    /// </summary>
    public static bool IsIntendedCandidate(AgentAuthSessionFile? session, string deviceId, string ownerUserId, DateTimeOffset now)
        => session is not null
           && !string.IsNullOrWhiteSpace(session.AccessToken)
           && session.RefreshTokenExpiresAtUtc > now
           && !string.IsNullOrWhiteSpace(ownerUserId)
           && string.Equals(session.OwnerUserId?.Trim(), ownerUserId.Trim(), StringComparison.OrdinalIgnoreCase)
           && (string.IsNullOrWhiteSpace(session.DeviceId)
               || string.Equals(session.DeviceId.Trim(), deviceId.Trim(), StringComparison.OrdinalIgnoreCase));
}

/// <summary>The folders a start may run, once each has a session for the relay.</summary>
internal sealed record AgentSessionSeedResult(IReadOnlyList<FolderEntry> Ready, IReadOnlyList<FolderEntry> Unseeded);

/// <summary>Writes the intended session into the folders of a start set that have none for the relay.</summary>
internal static class AgentSessionSeeder
{
    /// <summary>
    /// Paused or blocked folders are left out. Refused or rebinding folders are left out unless
    /// the account-link rehome covers them. A folder whose own session already serves the relay is
    /// ready; otherwise it is seeded with <paramref name="session"/>, but only when the relay is
    /// known to hold the folder. A folder that could not be seeded has its pending start cancelled.
    /// </summary>
    public static AgentSessionSeedResult PrepareStartSetOrBlockMissing(
        AuthTokenService auth,
        AgentAuthSessionFile? session,
        string serverUrl,
        string deviceId,
        IReadOnlyList<FolderEntry> scope,
        IReadOnlySet<string> liveServerFolderIds,
        Action<FolderEntry> cancelPendingStart,
        bool allowAccountLinkRehome,
        IReadOnlySet<string>? accountLinkRehomeFolderIds,
        IReadOnlySet<string> seedRefusedFolderIds,
        IReadOnlySet<string> pausedOrBlockedFolderIds)
    {
        var ready = new List<FolderEntry>();
        var unseeded = new List<FolderEntry>();
        foreach (var folder in scope)
        {
            if (pausedOrBlockedFolderIds.Contains(folder.FolderId) || folder.AccessRemovalReason != FolderAccessRemovalReason.None)
                continue;
            var rehome = allowAccountLinkRehome && accountLinkRehomeFolderIds?.Contains(folder.FolderId) == true;
            if (seedRefusedFolderIds.Contains(folder.FolderId) && !rehome)
                continue;
            AgentAuthSessionFile? own;
            try { own = auth.ReadAgentAuthSession(folder.LocalPath); }
            catch (Exception ex) when (FolderHealthProbe.IsDenialOrStall(ex)) { own = null; }
            if (own is not null && auth.SessionAllowsRelay(own, serverUrl) && !rehome)
            {
                ready.Add(folder);
                continue;
            }
            var seeded = session is not null
                && liveServerFolderIds.Contains(folder.ServerFolderId)
                && auth.WriteAgentAuthSession(
                    session.AccessToken, session.AccessTokenExpiresAtUtc, session.RefreshToken, session.RefreshTokenExpiresAtUtc,
                    explicitFolderPath: folder.LocalPath, deviceId: deviceId, ownerUserId: session.OwnerUserId,
                    persistAsAccountPrincipal: false, scheduleRecovery: false, serverUrl: serverUrl);
            if (seeded)
            {
                ready.Add(folder);
            }
            else
            {
                cancelPendingStart(folder);
                unseeded.Add(folder);
            }
        }
        return new AgentSessionSeedResult(ready, unseeded);
    }

    /// <summary>
    /// A repair-only folder that already holds the live retry session for this relay needs no
    /// agent process: the desktop poller serves it.
    /// </summary>
    public static bool IsDesktopReady(
        AuthTokenService auth,
        FolderEntry folder,
        AgentAuthSessionFile? folderSession,
        AgentAuthSessionFile? liveRetrySession,
        string serverUrl,
        bool canRepairOnly)
        => canRepairOnly
           && folderSession is not null
           && liveRetrySession is not null
           && string.Equals(folderSession.RefreshToken, liveRetrySession.RefreshToken, StringComparison.Ordinal)
           && liveRetrySession.ResolvesFolder(folder) == (folder.FolderId, folder.LocalPath)
           && auth.SessionAllowsRelay(folderSession, serverUrl);
}

/// <summary>Which session a ready folder's agent starts with.</summary>
internal static class AgentSessionCurrentness
{
    /// <summary>
    /// The live retry session when the folder asked for a session repair; otherwise the folder's
    /// own session, when it serves the relay and belongs to the account. A foreign session is
    /// taken only for a folder the account-link rehome covers, with authoritative sources. A
    /// refused folder starts only when it is being repaired.
    /// </summary>
    public static AgentAuthSessionFile? SelectForStart(
        AuthTokenService auth,
        FolderEntry folder,
        AgentAuthSessionFile? folderSession,
        string serverUrl,
        AgentAuthSessionFile? liveRetrySession,
        bool repairFromLiveRetry,
        bool allowAccountLinkRehome,
        IReadOnlySet<string>? accountLinkRehomeFolderIds,
        IReadOnlySet<string> seedRefusedFolderIds,
        bool linkRehomeSourcesAuthoritative,
        bool canRepairOnly)
    {
        // The admitted session is stamped with the folder's relay id, so a start can tell the
        // folder was not rebound in the meantime.
        AgentAuthSessionFile Admit(AgentAuthSessionFile session) => session with { ServerFolderId = folder.ServerFolderId };
        if (repairFromLiveRetry && liveRetrySession is not null && auth.SessionAllowsRelay(liveRetrySession, serverUrl))
            return Admit(liveRetrySession);
        if (folderSession is null || !auth.SessionAllowsRelay(folderSession, serverUrl))
            return null;
        if (seedRefusedFolderIds.Contains(folder.FolderId) && !canRepairOnly)
            return null;
        if (auth.IsFolderSessionUsableForAccount(folderSession))
            return Admit(folderSession);
        return allowAccountLinkRehome && linkRehomeSourcesAuthoritative
               && accountLinkRehomeFolderIds?.Contains(folder.FolderId) == true
            ? Admit(folderSession)
            : null;
    }
}

/// <summary>A folder's claimed transfer state, as it bears on starting its agent.</summary>
internal static class ProtectedTransferringState
{
    /// <summary>Claim of a protected transfer that still holds the folder's content.</summary>
    public const string Protected = "protected";

    /// <summary>No claim, or any claim but a protected transfer, lets the agent start.</summary>
    public static bool CanStartAgentForClaimedState(string? claimedState)
        => string.IsNullOrWhiteSpace(claimedState)
           || !string.Equals(claimedState.Trim(), Protected, StringComparison.OrdinalIgnoreCase);
}

/// <summary>Folder I/O failures that mean "blocked", not "broken".</summary>
internal static class FolderHealthProbe
{
    /// <summary>An operating-system refusal or a read that did not answer in time.</summary>
    public static bool IsDenialOrStall(Exception ex)
        => ex is UnauthorizedAccessException or TimeoutException or OperationCanceledException
           || ex is AggregateException { InnerException: { } inner } && IsDenialOrStall(inner)
           || ex is IOException { HResult: 13 or unchecked((int)0x80070005) };
}

/// <summary>Folder states that keep a folder's agent from starting.</summary>
internal static class SyncFolderStartBarrier
{
    public static bool IsBlockingStatus(FolderSyncState status) => status is
        FolderSyncState.Missing or FolderSyncState.NoPermission or FolderSyncState.PermissionRequired
        or FolderSyncState.NoLongerShared or FolderSyncState.Revoked or FolderSyncState.PausedByUser
        or FolderSyncState.Stopped or FolderSyncState.StorageFull or FolderSyncState.DiskError;
}

/// <summary>What the last relaunch of a folder's agent reported.</summary>
internal sealed record FolderRelaunchOutcome(bool RequiresSessionRepair);

/// <summary>
/// Which folders a relaunch may admit, the one-time live retry grants and the last relaunch
/// outcome of each folder.
/// </summary>
internal sealed class FolderRelaunchAdmissionGate
{
    private readonly object _gate = new();
    private readonly Dictionary<string, (string ServerFolderId, string DeviceId, string UserId, string Relay, string AccessToken)> _liveRetryGrants = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, FolderRelaunchOutcome> _outcomes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The user added the folder here, or the relay is known to hold it.</summary>
    public static bool IsExplicitOrHydratableAdmission(FolderEntry folder, IReadOnlySet<string> knownLiveServerFolderIds)
        => folder.RootEstablished || knownLiveServerFolderIds.Contains(folder.ServerFolderId);

    /// <summary>An admission that is not parked for a missing root or ended by an access change.</summary>
    public static bool IsAdmittable(FolderEntry folder, IReadOnlySet<string> knownLiveServerFolderIds)
        => !folder.RootMissingParked
           && folder.AccessRemovalReason == FolderAccessRemovalReason.None
           && IsExplicitOrHydratableAdmission(folder, knownLiveServerFolderIds);

    /// <summary>Takes the folder's live retry grant when it was given for exactly these parts; a stale grant is dropped too.</summary>
    public bool ConsumeLiveRetryGrantIfCurrent(string folderId, string? serverFolderId, string? deviceId, string? userId, string relay, string? accessToken)
    {
        lock (_gate)
        {
            if (!_liveRetryGrants.Remove(folderId, out var grant))
                return false;
            return string.Equals(grant.ServerFolderId, serverFolderId, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(grant.DeviceId, deviceId, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(grant.UserId, userId, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(grant.Relay.TrimEnd('/'), relay.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
                   && string.Equals(grant.AccessToken, accessToken, StringComparison.Ordinal);
        }
    }

    public FolderRelaunchOutcome? LastKnownOutcome(string folderId)
    {
        lock (_gate) return _outcomes.GetValueOrDefault(folderId);
    }
}
