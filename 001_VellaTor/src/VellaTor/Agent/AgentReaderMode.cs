using System.IO;
using System.Collections.Concurrent;
using Microsoft.Data.Sqlite;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// Runtime reader-define state and the agent-side authored-mutation quarantine
/// store. The transport refusal detector marks the folder read-only the moment the
/// server refuses an outbound mutation for an insufficient membership role; every
/// detection path consults <see cref="IsOutboundSuppressed"/> (or this type's typed
/// predicates) before performing outbound publication work, so a read-only member's
/// local edits stay on disk and never become pending-upload state, leases, or
/// repeated refusal loops.
/// </summary>
internal static class AgentReaderMode
{
    /// <summary>
    /// The process-wide current state. The runtime and the sync engine share this
    /// instance so marking either place reader-mode immediately gates outbound work
    /// everywhere.
    /// </summary>
    public static ReaderModeState Current { get; } = new();

    public static bool IsOutboundSuppressed => Current.IsOutboundSuppressed;

    /// <summary>
    /// Transport refusal evidence for an outbound authored mutation (upload session
    /// start, a state mutation, or a live watcher message). Retires the observation
    /// epoch and marks the folder read-only; returns true only when this is the first
    /// such refusal since the folder was last writable.
    /// </summary>
    /// <summary>
    /// Serialises role handoffs against role-resting decisions. Without it,
    /// a role read racing a handoff could apply a then-true decision after
    /// marking changed, leaving the suppressed runtime with pending uploads
    /// or with live folder-local authorization state.
    /// </summary>
    private static readonly object CoordinationGate = new();

    /// <summary>
    /// Outstanding authorization observations; any new observation closes the
    /// window and forces the next restoration to fetch the role first.
    /// </summary>
    private static int _outstandingUnauthorizedMutationObservations;
    /// <summary>
    /// 1 while recovery must finish before any writing role may apply; 0 otherwise. It is accessed
    /// with Volatile reads and writes.
    /// </summary>
    private static int _unauthorizedReconciliationPending;
    /// <summary>
    /// The writing role seen while recovery was pending, applied once recovery completes.
    /// </summary>
    private static string? _pendingWritingRole;
    private static AuthorizationMutationQuarantineStore? _mutationQuarantine;
    private static DurableUploadQueueStore? _uploadQueue;
    private static string? _folderId;
    private static string? _userId;
    private static string? _roleHandoffPath;
    private static DateTime? _handoffWriteTimeAtRefusal;
    private static bool _staleWritingRoleAnnounced;
    private static bool _serverRefusedSinceAuthoritativeRole;
    private static DateTimeOffset? _readOnlyEvidenceUtc;
    /// <summary>
    /// -1 means no epoch has been confirmed empty yet, so the first restore pass always runs.
    /// </summary>
    private static int _queuedUploadsArchivedEpoch = -1;
    private static readonly Dictionary<string, AuthorizationQuarantineEntry> InFlightWatcherHolds =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Replaceable clock used only for the revalidation interval.
    /// </summary>
    internal static Func<DateTimeOffset> RevalidationNow { get; set; } = () => DateTimeOffset.UtcNow;
    internal static readonly TimeSpan RefusalRevalidationInterval = TimeSpan.FromMinutes(5);
    private static DateTimeOffset _nextRefusalRevalidation;
    /// <summary>
    /// Grows by one on every denial and is never reset here.
    /// </summary>
    private static long _refusalGeneration;

    /// <summary>
    /// One parsed handoff kept with the exact file shape it was read
    /// under. Path, folder, and member are part of the fact: a ready
    /// download may retarget the folder, and another member's writes
    /// must never answer through this one's cached handoff. Reads
    /// qualify as settled only once the write time is outside the
    /// window where coarse timestamps can hide a rewrite.
    /// </summary>
    private readonly record struct HandoffStamp(
        bool Exists, DateTime WriteTimeUtc, long Length);

    private sealed record RoleHandoffRead(
        string Path, string FolderId, string UserId,
        HandoffStamp Stamp, DateTime ReadAtUtc, string? Role);

    /// <summary>
    /// Takes path, folder id and user id in that order and returns null when no role is available.
    /// It is replaceable, so tests can supply their own reader.
    /// </summary>
    internal static Func<string, string, string, string?> ReadRoleHandoff { get; set; }
        = Core.Folders.FolderRoleHandoff.TryRead;

    /// <remarks>
    /// Sub-second precision makes every distinct writer snapshot its
    /// own observation. On filesystems with coarser stamps, a rewrite
    /// inside this window can only add a rescan, while stamps at rest
    /// age past it and keep the bounded fast path.
    /// </remarks>
    private static readonly TimeSpan RoleHandoffRacyWindow = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Replaceable clock for the racy-window comparison. It has to share a time base with the
    /// file's UTC write times.
    /// </summary>
    internal static Func<DateTime> RoleHandoffClock { get; set; } = () => DateTime.UtcNow;
    private static RoleHandoffRead? _roleHandoffRead;

    public static bool NoteWriteAccessDenied(string? deniedRole)
    {
        // One exclusive critical section: the handoff cannot flip to a
        // writing role between the marking detection and the lease that
        // drains uploads and live state. Handoffs serialise on the same
        // gate, so once a writing role has been applied no later denial
        // can slip in after it -- it runs to completion first.
        lock (CoordinationGate)
        {
            // A denial invalidates the cached handoff read, so the next role check reads the file
            // again.
            ForgetRoleHandoffRead();
            // Close the role-decision window on every denial signal --
            // including mid-conversation ones, which prove the peer's
            // last projection may be stale -- so a fresh role read is
            // performed before the next writing role is believed.
            _serverRefusedSinceAuthoritativeRole = true;
            // Each denial gets a new generation. A role read already in flight in
            // RevalidateRefusedRoleAsync compares this value afterwards and drops its result if a
            // newer denial arrived meanwhile.
            _refusalGeneration++;
            _handoffWriteTimeAtRefusal = HandoffWriteTime();
            // Each denial pushes the next server revalidation a full interval (5 minutes) past the
            // latest refusal, so repeated refusals cannot trigger repeated role reads.
            _nextRefusalRevalidation = RevalidationNow() + RefusalRevalidationInterval;
            // New repository authorization evidence can arrive with no folder
            // snapshot at all. The message that reveals access revocation has
            // already been rejected; fail closed before that
            // rejected batch's operation cursor reaches durability.
            NoteReadOnlyEvidence(DateTimeOffset.UtcNow);
            // The store's unauthorized epoch and the queued-upload quarantine move before the
            // shared state flips. Anything that sees the folder as read-only also sees its uploads
            // already held.
            EnterUnauthorizedEpoch();
            if (!Current.NoteWriteAccessDenied(deniedRole))
            {
                // The folder was already read-only, so the notice is not repeated.
                return false;
            }

            AnnounceSuppressed(deniedRole);
            return true;
        }
    }

    /// <summary>
    /// Records that the authenticated repository conversation has closed before
    /// the message currently being processed can retire its durable cursor.
    /// Later role snapshots may restore reading, but no stale granted role may
    /// reopen outbound publication for that already-rejected message.
    /// <summary>
    /// Transport evidence for any task that generously used outbound lease and
    /// live-state authority: records the refusal, marks the same folder read-only
    /// and retires uncommitted observations even when neither a lease nor live
    /// state exists to revoke.
    /// </summary>
    public static void NoteAuthorizationLost(string? reason)
    {
        lock (CoordinationGate)
        {
            ForgetRoleHandoffRead();
            _serverRefusedSinceAuthoritativeRole = true;
            _refusalGeneration++;
            _handoffWriteTimeAtRefusal = HandoffWriteTime();
            _nextRefusalRevalidation = RevalidationNow() + RefusalRevalidationInterval;
            NoteReadOnlyEvidence(DateTimeOffset.UtcNow);
            EnterUnauthorizedEpoch();
            // The return value is ignored, so this path never announces the read-only notice
            // itself.
            Current.NoteWriteAccessDenied(reason);
        }
    }

    /// <summary>
    /// Surfaces the read-only posture once for a folder, loudly enough that a silent
    /// "not syncing" state cannot persist (`viewer-local-edit-warning-surface`).
    /// Always reaches stderr (the operator's console), and every Sentry-enabled agent
    /// process (`sync-cli`, `linux-user-daemon`, `macos-user-daemon`) sends it to
    /// Sentry as a deduplicated fingerprint. `VellaTorHost` disables the SDK when it loads the runtime, so the host never sends.
    /// </summary>
    private static void AnnounceSuppressed(string? role)
    {
        // A null role is reported as "viewer".
        Console.WriteLine(
            $"[sync][ROLE] This folder is read-only for this account (role={role ?? "viewer"}); " +
            "local changes stay on disk and are not published. Incoming updates continue to apply.");
        Telemetry.CaptureNotice(
            "[sync] Folder is read-only for this account; outbound publication suppressed while inbound sync continues. Not a session failure.",
            "sync-role",
            "sync-reader-outbound-suppressed");
    }

    /// <summary>
    /// Gives the least-privileged foreground path one write to refresh a denial-riddled
    /// local role projection; a definitive server refusal immediately closes it again.
    /// </summary>
    public static void AllowRevalidation() => Current.AllowRevalidation();

    /// <summary>
    /// Binds the durable state store. The role quarantine files themselves
    /// stay folder-local under the launcher-private state directory; the
    /// only shared activity is reading the launcher's advisory role value
    /// and re-announcing a model epoch to the other profiles.
    /// </summary>
    public static void Configure(
        string? folderId,
        string? userId,
        string? roleHandoffPath,
        string? initialRole,
        AuthorizationMutationQuarantineStore? mutationQuarantine = null,
        DurableUploadQueueStore? uploadQueue = null)
    {
        // The cached handoff read is keyed by path, folder and user, so rebinding here cannot
        // answer from another folder's or member's cached role.
        _folderId = folderId;
        _userId = userId;
        _roleHandoffPath = roleHandoffPath;
        _mutationQuarantine = mutationQuarantine;
        _uploadQueue = uploadQueue;
        _serverRefusedSinceAuthoritativeRole = false;
        _handoffWriteTimeAtRefusal = null;
        _staleWritingRoleAnnounced = false;
        _readOnlyEvidenceUtc = null;
        _queuedUploadsArchivedEpoch = -1;
        // Recovery pending is derived from the store's durable unauthorized flag, so a restart
        // resumes read-only instead of trusting the last handoff.
        Volatile.Write(ref _unauthorizedReconciliationPending,
            mutationQuarantine?.IsUnauthorized == true ? 1 : 0);
        _pendingWritingRole = null;
        if (Volatile.Read(ref _unauthorizedReconciliationPending) != 0)
        {
            // Do not trust an inherited writing role while the recovery gate
            // is closed. A terminated process's unlocked private handoff may
            // still say writer; every daemon restart must start from healthy
            // evidence failure/reconciliation until a later proof restores it.
            Current.NoteWriteAccessDenied("recovery");
        }

        // Only an unauthenticated fallback may immediately restore publication; a
        // durable server refusal waits for a fresh detector refusal or a successful
        // authoritative role observation.
        ReconcileQueuedAuthorizationUploads();
        // Only a non-blank initial role counts as authoritative. Null or blank goes through the
        // non-authoritative branch.
        ApplyAuthoritativeRole(
            initialRole,
            authoritativeSnapshot: !string.IsNullOrWhiteSpace(initialRole));
    }

    public static void RefreshAuthoritativeRole()
    {
        var role = ReadRoleHandoffCached();
        // A role the launcher wrote before the relay refused this
        // principal predates that refusal: a principal holds exactly one
        // writing role, so believing it would open outbound publication
        // until some later revalidation happened to succeed. Hold the
        // refusal here; an authoritative reading role or a fresh
        // projection after the refusal still applies immediately.
        if (ReaderModeState.IsWritingRole(role) && WritingRolePredatesServerRefusal())
        {
            // The stale-role notice is printed once per refusal. It is re-armed only after a
            // writing role actually applies.
            if (!_staleWritingRoleAnnounced)
            {
                _staleWritingRoleAnnounced = true;
                Console.WriteLine(
                    $"[sync][ROLE] Kept read-only: the launcher's role (role={role}) predates " +
                    "the relay's refusal; waiting for a newer role.");
            }
            return;
        }

        // Evidence that ordered this role read happened no later than the
        // handoff file's last write (the launcher snapshot or a ready
        // claim's retarget folded into it) and strictly before it; an
        // unreadable stamp falls back to now, so no write tick the clock
        // has already passed can hide behind a coarse timestamp later.
        var stampUtc = HandoffWriteTime();
        // File.GetLastWriteTimeUtc returns 1601-01-01 for a missing file, so that value, like a
        // failed read, falls back to the current time as the evidence instant.
        var evidenceUtc = stampUtc is { Year: > 1601 }
            ? new DateTimeOffset(DateTime.SpecifyKind(stampUtc.Value, DateTimeKind.Utc))
            : DateTimeOffset.UtcNow;
        // The evidence instant is the handoff's write time, so an older reading role cannot move
        // the recorded read-only evidence backwards.
        if (ApplyAuthoritativeRole(role, authoritativeSnapshot: role is not null, evidenceUtc)
            && ReaderModeState.IsWritingRole(role))
        {
            _staleWritingRoleAnnounced = false;
        }
    }

    /// <summary>
    /// Decides whether the launcher would publish a role from before the
    /// relay's last denial evidence. A denial is fresher than any role
    /// that strictly preceded it; if the handoff still carries the exact
    /// timestamp captured at refusal, only the authenticated refresh
    /// action has produced a newer launcher snapshot.
    /// </summary>
    /// <summary>
    /// Runs at most one pre-message authority read that a refused principal
    /// is owed, then releases the monitor at the caller's deliberate
    /// await. A stale result is discarded unless the same account, folder
    /// and denial remain current; same-kind later denials mint a fresh
    /// permit so suspension bounds retry frequency without overwriting
    /// newer evidence or leaving a single-use window to expire.
    /// </summary>
    internal static async Task RevalidateRefusedRoleAsync(
        Func<CancellationToken, Task<string?>> readRole,
        CancellationToken cancellationToken)
    {
        string? evidence;
        string? folder;
        string? user;
        long refusalGeneration;
        // The permit is claimed under the gate and the lock is released before the await, since a
        // lock cannot be held across an await. A concurrent caller inside the interval returns
        // without reading.
        lock (CoordinationGate)
        {
            if (!_serverRefusedSinceAuthoritativeRole
                || RevalidationNow() < _nextRefusalRevalidation)
            {
                return;
            }

            // The interval is consumed before the read runs, so a failed or null read also waits a
            // full interval before the next attempt.
            _nextRefusalRevalidation = RevalidationNow() + RefusalRevalidationInterval;
            folder = _folderId;
            user = _userId;
            refusalGeneration = _refusalGeneration;
        }

        // A null result leaves every flag untouched. The refusal stays in force until a later
        // permit or a fresh handoff.
        evidence = await readRole(cancellationToken);
        if (evidence is null)
        {
            return;
        }

        lock (CoordinationGate)
        {
            // Drops the result if the folder or user was rebound, the refusal was already cleared,
            // or another denial arrived during the await.
            if (_folderId != folder || _userId != user
                || !_serverRefusedSinceAuthoritativeRole
                || _refusalGeneration != refusalGeneration)
            {
                return;
            }

            // Only a recognised writing or read-only role is applied. Any other value is ignored
            // here instead of reaching the unauthorized branch of
            // ApplyAuthoritativeRoleCoordinated.
            if (ReaderModeState.IsWritingRole(evidence) || ReaderModeState.IsReadOnlyRole(evidence))
            {
                ApplyAuthoritativeRoleCoordinated(evidence, authoritativeSnapshot: true);
            }
        }
    }

    private static string? ReadRoleHandoffCached()
    {
        var path = _roleHandoffPath;
        var folderId = _folderId;
        var userId = _userId;
        var stamp = HandoffStampNow();
        var cached = Volatile.Read(ref _roleHandoffRead);
        // Reuses the cached role only when the file still has the same existence, length and write
        // time, and the cached read happened at least RoleHandoffRacyWindow after that write time.
        // Example: a write stamped 12:00:00 and read at 12:00:01 is only 1 s apart, so it is read
        // again; read at 12:00:03 the gap is 3 s and the cached role answers.
        if (stamp is { } current && cached is not null
            && cached.Path == path && cached.FolderId == folderId
            && cached.UserId == userId && cached.Stamp == current
            && cached.ReadAtUtc - current.WriteTimeUtc >= RoleHandoffRacyWindow)
        {
            return cached.Role;
        }

        // The read time is taken before the file is read, so the recorded gap to the write time
        // can never come out longer than the real one.
        var readAt = RoleHandoffClock();
        var role = ReadRoleHandoff(path!, folderId!, userId!);
        // Only a read with a usable stamp is cached, and only if it produced a role or the file
        // was absent. A present file that yields no role is read again on the next call instead of
        // being pinned as null.
        Volatile.Write(ref _roleHandoffRead,
            stamp is { } noted && (role is not null || !noted.Exists)
                ? new RoleHandoffRead(path!, folderId!, userId!, noted, readAt, role)
                : null);
        return role;
    }

    /// <summary>
    /// Discards the settled-read proof, because the launcher is the
    /// reader's only writer of this file. Called before every handoff
    /// write, so a rewrite can never be answered from a stale entry by a
    /// coarse timestamp or an unchanged length.
    /// </summary>
    private static void ForgetRoleHandoffRead() =>
        Volatile.Write(ref _roleHandoffRead, null);

    /// <summary>
    /// The shape the handoff file has right now -- existence, length
    /// and the write time -- or null when the path is not a file at all.
    /// </summary>
    private static HandoffStamp? HandoffStampNow()
    {
        if (string.IsNullOrWhiteSpace(_roleHandoffPath))
        {
            return null;
        }

        try
        {
            var info = new FileInfo(_roleHandoffPath);
            // A missing file stamps as non-existent with length -1, so it never matches a stamp
            // taken while the file existed.
            return info.Exists
                ? new HandoffStamp(true, info.LastWriteTimeUtc, info.Length)
                : new HandoffStamp(false, default, -1);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A null stamp disables both reuse and storing of the cached read.
            return null;
        }
    }

    private static DateTime? HandoffWriteTime()
    {
        if (string.IsNullOrWhiteSpace(_roleHandoffPath))
        {
            return null;
        }

        try
        {
            return File.GetLastWriteTimeUtc(_roleHandoffPath);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private static bool WritingRolePredatesServerRefusal()
    {
        DateTime? refusalAt;
        lock (CoordinationGate)
        {
            if (!_serverRefusedSinceAuthoritativeRole)
            {
                return false;
            }

            refusalAt = _handoffWriteTimeAtRefusal;
        }

        // An empty handoff path, or a failed stamp read at refusal time, leaves nothing to compare
        // against, so the role is not treated as stale.
        if (refusalAt is not { } refusal)
        {
            // No handoff stamp at refusal time: there is nothing the
            // current role could be shown to predate.
            return false;
        }

        var now = HandoffWriteTime();
        if (now is null)
        {
            return false;
        }

        // A newer launcher snapshot wrote the same handoff path (via the
        // refresh action or a ready claim) after the refusal; the
        // timestamp can only match when nothing replaced the file since.
        return now.Value == refusal;
    }

    public static bool RefreshAndIsOutboundSuppressed()
    {
        RefreshAuthoritativeRole();
        return IsOutboundSuppressed;
    }

    public static bool ApplyAuthoritativeRole(string? role) =>
        ApplyAuthoritativeRole(role, authoritativeSnapshot: !string.IsNullOrWhiteSpace(role));

    private static bool ApplyAuthoritativeRole(
        string? role, bool authoritativeSnapshot, DateTimeOffset? evidenceUtc = null)
    {
        lock (CoordinationGate)
        {
        return ApplyAuthoritativeRoleCoordinated(role, authoritativeSnapshot, evidenceUtc);
        }
    }

    /// <summary>
    /// Only a later instant replaces the recorded evidence. For example, 10:05 then 10:03 leaves
    /// 10:05.
    /// </summary>
    private static void NoteReadOnlyEvidence(DateTimeOffset evidenceUtc)
    {
        // Keep every read-only losing path aged. The unauthorized epoch, not this
        // timestamp, closes live upload admission; deferral only bounds work.
        if (_readOnlyEvidenceUtc is null || evidenceUtc > _readOnlyEvidenceUtc.Value)
        {
            _readOnlyEvidenceUtc = evidenceUtc;
        }
    }

    private static bool ApplyAuthoritativeRoleCoordinated(
        string? role, bool authoritativeSnapshot, DateTimeOffset? evidenceUtc = null)
    {
        // Order matters in this branch. The refusal flag is cleared first. The role is then
        // deferred while reconciliation is pending, refused while unauthorized observations are
        // outstanding, and deferred again if the store cannot durably restore. Only after all that
        // are queued uploads restored and the shared state opened.
        if (ReaderModeState.IsWritingRole(role))
        {
            _serverRefusedSinceAuthoritativeRole = false;
            if (Volatile.Read(ref _unauthorizedReconciliationPending) != 0)
            {
                // Kept so TryCompleteUnauthorizedReconciliation can apply this writing role once
                // the recovery gate opens.
                _pendingWritingRole = role;
                return false;
            }

            // A role observation predates its own validation. An uncommitted
            // authorization holder proves a newer epoch boundary than this
            // stale writing role, so it must never restore its old enablement.
            if (Volatile.Read(ref _outstandingUnauthorizedMutationObservations) > 0)
            {
                // The role is dropped, not deferred. A later handoff or revalidation has to supply
                // it again once the outstanding leases end.
                return false;
            }

            if (_mutationQuarantine is not null
                && !_mutationQuarantine.TryRestoreAuthorizationDurably(out _))
            {
                // A failed durable restore closes the recovery gate again, and the folder stays
                // read-only until reconciliation completes.
                Volatile.Write(ref _unauthorizedReconciliationPending, 1);
                _pendingWritingRole = role;
                Current.NoteWriteAccessDenied("recovery");
                return false;
            }

            // Publication below still resumes even if this pass defers on a storage error. Held
            // uploads stay quarantined until a later writing role retries.
            RestoreQueuedAuthorizationUploads();

            // A restored writer must be able to allow one role refresh; stale
            // read-only evidence must not make its next card-rest confirmation
            // idempotently ignored.
            _readOnlyEvidenceUtc = null;

            if (!Current.ApplyAuthoritativeRole(role))
            {
                return false;
            }

            // Mirror the suppression announcement so the resumed state is equally
            // visible (`viewer-local-edit-warning-surface`). Console + stderr ⇒
            // Sentry on every Sentry-enabled agent process (`VellaTorHost` disables it).
            Console.WriteLine(
                $"[sync][ROLE] Write access confirmed for this account (role={role}); " +
                "outbound publication resumed.");
            return true;
        }

        // An authoritative read-only role supersedes a pending refusal and discards any writing
        // role deferred for recovery.
        if (ReaderModeState.IsReadOnlyRole(role))
        {
            _serverRefusedSinceAuthoritativeRole = false;
            _pendingWritingRole = null;
            NoteReadOnlyEvidence(evidenceUtc ?? DateTimeOffset.UtcNow);
            EnterUnauthorizedEpoch();

            if (!Current.SuppressForAuthoritativeReaderRole(role))
            {
                return false;
            }

            AnnounceSuppressed(role);
            return true;
        }

        // An authoritative snapshot that names neither a writing nor a read-only role is treated
        // as loss of access.
        if (authoritativeSnapshot)
        {
            _serverRefusedSinceAuthoritativeRole = false;
            _pendingWritingRole = null;
            NoteReadOnlyEvidence(evidenceUtc ?? DateTimeOffset.UtcNow);
            EnterUnauthorizedEpoch();

            if (Current.NoteWriteAccessDenied("unauthorized"))
            {
                AnnounceSuppressed("unauthorized");
                return true;
            }

            return false;
        }

        // A non-authoritative snapshot (no role) changes nothing while leases or recovery hold the
        // gate closed.
        if (Volatile.Read(ref _outstandingUnauthorizedMutationObservations) > 0
            || Volatile.Read(ref _unauthorizedReconciliationPending) != 0)
        {
            return false;
        }

        // With no open refusal, a role-less snapshot still tries the durable restore. If it fails,
        // the recovery gate closes just as in the writing-role path.
        if (!_serverRefusedSinceAuthoritativeRole
            && _mutationQuarantine is not null
            && !_mutationQuarantine.TryRestoreAuthorizationDurably(out _))
        {
            Volatile.Write(ref _unauthorizedReconciliationPending, 1);
            Current.NoteWriteAccessDenied("recovery");
            return false;
        }

        // A non-authoritative role snapshot may be a stale UI/cache projection. Do not
        // refresh its age here: a one-shot observation restores nothing, and repeated
        // foreground card-rest calls must not keep a separately seeded server-refusal
        // lock warm. The authenticated authorization-lost hook is the only path that
        // reopens the post-refusal write window without a writer-controlled snapshot.
        if (!_serverRefusedSinceAuthoritativeRole)
        {
            // The foreground revalidation window is opened only when no server refusal is
            // outstanding.
            Current.AllowRevalidation();
        }

        return false;
    }

    /// <summary>
    /// The agent half of the device-local authored-mutation quarantine: the
    /// store's existence is the suppression and its content the reason, so
    /// reader suppression survives daemon restart inside the existing
    /// detect-hold-redownload-compare-retirement-confirm-cursor order instead
    /// of handing deletion authority to the relay. Held paths stay out of
    /// watcher transition caches, remote projections, pending upload state,
    /// and leases until covering authorization, true reauthoring, or one
    /// confirmed quarantined shared-copy restore. Shared copies themselves
    /// stay untouched and never suppress during reconciliation; outbound
    /// publication remains separately bound to authoritative writing-role
    /// evidence.
    /// </summary>
    /// <summary>The local changes held back from publication (reader mode or a denied epoch), for the status report.</summary>
    public static IReadOnlyList<AuthorizationQuarantineEntry> ListMutationQuarantine() =>
        _mutationQuarantine?.List() ?? [];

    public static bool IsMutationQuarantined(string relativePath) =>
        _mutationQuarantine?.IsQuarantined(relativePath) == true;

    public static AuthorizationQuarantineEntry? GetMutationQuarantine(string relativePath) =>
        _mutationQuarantine?.Get(relativePath);

    public static bool HasSharedCopyRestore(AuthorizationQuarantineEntry expected) =>
        _mutationQuarantine?.HasSharedCopyRestore(expected) == true;

    public static void QuarantineFileMutation(
        string relativePath, string? contentHash, long sizeBytes, long? lastWriteTicks,
        string mutationKind = "content")
    {
        lock (CoordinationGate)
        {
            _mutationQuarantine?.RecordFile(relativePath, contentHash, sizeBytes, lastWriteTicks, mutationKind);
        }
    }

    public static void QuarantineDeleteMutation(string relativePath, bool pathWasSynced = false)
    {
        lock (CoordinationGate)
        {
            _mutationQuarantine?.RecordDelete(relativePath, pathWasSynced);
        }
    }

    /// <summary>
    /// Runs a recovery-completion receipt with the same handoff critical
    /// section as watcher holds.  The receipt has already read its bounded
    /// local snapshot; this lets an all-entry revalidation publish removal
    /// of its ignored/oversized quarantine as one ordinary authorized
    /// delete.  Outbound admission still reads live role evidence at its own
    /// gate and immediately suppresses the completion if access no longer
    /// allows publication.  Fail closed when the authoritative handoff shows
    /// a writing role and time cannot advance until the side marker's
    /// nanosecond coarse mtime -- whichever is later -- has been strictly
    /// passed.  That must finish before the revalidation receipt reads its
    /// local snapshot; sleeping only after completion leaves an ordinary
    /// same-second accepted full scan indistinguishable from a fresh post-
    /// scan edit.
    /// </summary>
    /// <devdoc>
    /// The follow-up reconciliation sleeps after completion so that unchanged
    /// full files can later prove that an equal mtime bypass was still
    /// conservative.  That timing barrier cannot combine with
    /// the completion-task lock or overlap scan-producing work.
    /// </devdoc>
    /// <devdoc>
    /// Local-file snapshotting occurs before entering this critical section.
    /// Any file scan that overlaps the marker-write/authorization order is
    /// non-authoritative; the post-revalidation reconciliation still scans
    /// new unprotected files under normal watcher authorization.
    /// </devdoc>
    internal static void WithFreshMutationAuthorization(Action completeReceipt)
    {
        // RefreshAuthoritativeRole takes CoordinationGate again inside, which is allowed because
        // Monitor locks are reentrant on the same thread. A handoff therefore cannot interleave
        // between the refresh and the receipt.
        lock (CoordinationGate)
        {
            // Read the launcher's current handoff even when its file is
            // missing.  Claim completion legitimately precedes a separate
            // writable handoff flush; an unproven missing file is not a
            // writing role and must not make the post-Ready fence impossible.
            RefreshAuthoritativeRole();
            completeReceipt();
        }
    }

    public static bool QuarantineLocalDirectoryRenameSourceOnce(
        string oldRoot, string newRoot, string rootObservation,
        string relativePath, string observation)
    {
        lock (CoordinationGate)
        {
            return _mutationQuarantine?.TryRecordLocalDirectoryRenameSourceOnce(
                oldRoot, newRoot, rootObservation, relativePath, observation) == true;
        }
    }

    /// <summary>
    /// Exact source-side proof for a movement FileSystemWatcher delivered
    /// independently from anything else. It is deliberately one-shot: a
    /// later delivery must never refresh the source or hide repeated moves,
    /// and its concurrent destination/delete signals fail closed instead.
    /// </summary>
    public static bool QuarantineLocalRenameSourceOnce(string relativePath, string observation)
    {
        lock (CoordinationGate)
        {
            return _mutationQuarantine?.TryRecordLocalRenameSourceOnce(relativePath, observation) == true;
        }
    }

    public static bool MarkLocalRenameAnnounced(string oldRelativePath, string newRelativePath)
    {
        lock (CoordinationGate)
        {
            var hold = _mutationQuarantine?.Get(oldRelativePath);
            // Only a case-only rename of a held path clears the hold. For example, "a.txt" to
            // "A.txt" is equal ignoring case but differs ordinally, while any other rename leaves
            // the hold in place.
            return hold is not null
                && string.Equals(oldRelativePath, newRelativePath, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(oldRelativePath, newRelativePath, StringComparison.Ordinal)
                && _mutationQuarantine!.ClearAfterAuthoritativeApply(hold);
        }
    }

    public static bool QuarantineRemoteRenameEdit(string source, string destination, string currentHash)
    {
        lock (CoordinationGate)
        {
            return _mutationQuarantine?.TryRecordRemoteRenameEdit(source, destination, currentHash) == true;
        }
    }

    /// <summary>
    /// Consumes an owned, durable copy.  A concurrent local edit still wins
    /// because the store refuses the authorization after that source changes.
    /// </summary>
    public static bool RemoteRenameEditWasShared(
        string source, string destination, long relayVersion)
    {
        lock (CoordinationGate)
        {
            return _mutationQuarantine?.TryConsumeSharedRemoteRenameEdit(source, destination, relayVersion) == true;
        }
    }

    /// <summary>
    /// Per-file half of quarantining a freshly received rename: only paths the
    /// remote tier confirmed as file-shaped are marked suppressed, so a
    /// same-name file inside a moved directory is never frozen as a false file
    /// hold. Quarantined sources retract watcher queues and never fold remote
    /// state through a live transition; a preserving copy or an earlier
    /// committed event remains an explicit prior-value candidate whose own
    /// identity and transition authority are intact. A source-only marker is
    /// preserving proof, not a forced update. Equality before authorization, or
    /// a transition with no prior cached value, is parked until its fate is
    /// known.
    /// </summary>
    public static bool QuarantineRemoteRenameSource(
        string oldRelativePath, string newRelativePath) =>
        QuarantineRemoteRenameSource(oldRelativePath, newRelativePath, preserveExisting: false);

    public static bool QuarantineRemoteRenameSource(
        string oldRelativePath, string newRelativePath, bool preserveExisting)
    {
        lock (CoordinationGate)
        {
            return _mutationQuarantine?.RecordRemoteRenameSource(
                oldRelativePath, newRelativePath, preserveExisting) == true;
        }
    }

    /// <summary>
    /// First authoritative removal of a nonempty remote directory. New
    /// sightings only establish an exact device-local prefix barrier; the
    /// second distinct signal enters the ordinary hold/redownload/deletion
    /// order that no-ops for an empty subtree. If the agent missed an
    /// intermediate signal, an identical post-restart signal is that second
    /// signal. Before covering authorization, one distinct first signal that
    /// names a shared client-owned witness establishes a private source-first
    /// chain. No authority-free literal marks, claim cursor, watcher delivery,
    /// wakeup, or grant time can consume the last witness.
    /// </summary>
    public static bool TryBeginRemoteDirectoryRetirement(
        string source, string destination, string observation,
        bool emptySource, out bool firstObservation,
        out AuthorizationQuarantineEntry? hold,
        bool sourceAbsent = false)
    {
        lock (CoordinationGate)
        {
            firstObservation = false;
            hold = null;
            return _mutationQuarantine?.TryBeginRemoteDirectoryRetirement(
                source, destination, observation, emptySource,
                out firstObservation, out hold,
                sourceAbsent) == true;
        }
    }

    public static bool ReleaseRemoteDirectoryRetirement(
        AuthorizationQuarantineEntry expected)
    {
        lock (CoordinationGate)
        {
            return _mutationQuarantine?.ReleaseRemoteDirectoryRetirement(expected) == true;
        }
    }

    /// <summary>
    /// True for a live watcher mutation that is not authorized, not
    /// local-originated and not on an announced hold, so neither a fresh
    /// hold nor a prior one exists for it. Such a path is the unreconciled
    /// ordinary-file-line gap: remote folds and release bookkeeping must
    /// not wait for a file that may never receive one, while an announced
    /// hold is held in place until its authorization arrives.
    /// </summary>
    internal static bool WatcherMutationNeedsReconciliation(
        LocalMutationAuthorizationObservation observation,
        Func<bool> isSelfWriteSuppressed,
        Func<bool> tryHold) =>
        !observation.Authorized && !isSelfWriteSuppressed() && !tryHold();

    /// <remarks>
    /// The caller has already recorded the exact in-flight reconciliation
    /// mutation (atomic same-second rewrites intentionally cannot be told
    /// apart by timestamp alone).  Publish the live quarantine entry's
    /// private identity/timestamp snapshot under the same retirement fence
    /// used by remote folds; the next watcher event that observes this
    /// precise publication releases the parked remote state.  A different
    /// same-length/same-second rewrite advances the quarantine revision
    /// and therefore cannot release the newer in-flight hold.
    /// </remarks>
    internal static AuthorizationQuarantineEntry? CaptureOwnWatcherHold(
        AuthorizationQuarantineEntry? prior,
        string relativePath)
    {
        // Uses its own lock, not CoordinationGate. A caller holding a prior capture of the same
        // incarnation gets a new one only while its own revision is still the published entry.
        lock (InFlightWatcherHolds)
        {
            var current = GetMutationQuarantine(relativePath);
            if (current is not { MutationKind: "watcher-create" or "watcher-update" }
                || (prior is not null
                    && current.Incarnation == prior.Incarnation
                    && (!InFlightWatcherHolds.TryGetValue(
                            relativePath, out var published)
                        || published.Revision != prior.Revision
                        || published.Incarnation != prior.Incarnation)))
            {
                return null;
            }

            InFlightWatcherHolds[relativePath] = current;
            return current;
        }
    }

    internal static void ReleaseOwnWatcherHold(
        AuthorizationQuarantineEntry? own)
    {
        if (own is null)
        {
            return;
        }

        lock (InFlightWatcherHolds)
        {
            // Removes the entry only if it is still the one this caller published. A newer capture
            // for the same path is left in place.
            if (InFlightWatcherHolds.TryGetValue(own.RelativePath, out var current)
                && current == own)
            {
                InFlightWatcherHolds.Remove(own.RelativePath);
            }
        }
    }

    /// <summary>
    /// Ordinary-watcher quarantine that consults current shared-copy incarnation
    /// evidence before the reauthor/teardown fork. The probe runs outside the
    /// coordination gate, only for a watcher-announced mutation that reaches the
    /// fork: an update/create with no surviving same-path evidence. The decision
    /// lives wholly in the store and fails closed to the ordinary hold. Opaque
    /// check, not authority, relay state, or folder content.
    /// </summary>
    public static bool QuarantineObservedMutation(
        string relativePath,
        string mutationKind,
        LocalMutationAuthorizationObservation observation,
        Func<string, bool>? hasSharedCopy = null)
    {
        // The probe runs only for watcher update or create kinds, and only when a probe was
        // supplied. Other kinds pass no predicate to the store.
        bool? heldSharedCopy = null;
        if (hasSharedCopy is not null
            && mutationKind is "watcher-update" or "watcher-create")
        {
            // Probe the shared copy before taking the gate; a failed lookup
            // falls back to the ordinary hold.
            try
            {
                heldSharedCopy = hasSharedCopy(relativePath);
            }
            catch (Exception ex)
            {
                Telemetry.CaptureNotice(
                    "held-create shared-copy lookup failed: " + ex.GetType().Name,
                    "agent.quarantine",
                    "held-create-shared-copy-lookup-failed", ex.GetType().Name);
                // A throwing probe counts as no shared copy, which leads to the ordinary hold.
                heldSharedCopy = false;
            }
        }

        lock (CoordinationGate)
        {
            return _mutationQuarantine?.TryRecordObservedMutation(
                relativePath,
                mutationKind,
                observation,
                heldSharedCopy is null ? null : _ => heldSharedCopy.Value) == true;
        }
    }

    /// <summary>
    /// Holds a disk-observed live movement only if its destination, and its
    /// source while present, still match this same marker-authorized
    /// observation. Durable creation order makes concurrent destination
    /// signals safe: one failure cannot erase or desynchronize the other.
    /// </summary>
    public static bool QuarantineObservedRename(
        string oldRelativePath,
        string newRelativePath,
        LocalMutationAuthorizationObservation observation)
    {
        lock (CoordinationGate)
        {
            return _mutationQuarantine?.TryRecordObservedRename(
                oldRelativePath, newRelativePath, observation) == true;
        }
    }

    public static void QuarantineRenameMutation(
        string oldRelativePath,
        string newRelativePath,
        string? contentHash,
        long sizeBytes,
        long? lastWriteTicks,
        bool oldPathWasSynced = false)
    {
        lock (CoordinationGate)
        {
            _mutationQuarantine?.RecordRename(
                oldRelativePath,
                newRelativePath,
                contentHash,
                sizeBytes,
                lastWriteTicks,
                oldPathWasSynced);
        }
    }

    /// <summary>
    /// Samples the authoritative role immediately before a disk observation is
    /// made. A caller must publish this exact opaque token only if its
    /// ignore/self-write/suppression checks and its stabilized live-state
    /// snapshot remain true after the observation and before acting. Any role
    /// or suppression transition in between changes the corresponding epoch
    /// and fails closed. The token intentionally lets callers issue one
    /// thread-safe quarantine query on that exact epoch.
    /// </summary>
    public static LocalMutationAuthorizationObservation ObserveMutationAuthorization()
    {
        // The role is refreshed first, so the returned token reflects the current handoff and not
        // an earlier projection.
        RefreshAuthoritativeRole();
        // Without a configured store, the token uses epoch 0 and is authorized exactly when
        // publication is not suppressed.
        return _mutationQuarantine?.ObserveAuthorization()
            // No store (never Configure()d) is the ungoverned generous state,
            // matching HoldMutation's fallback.
            ?? new LocalMutationAuthorizationObservation(0, !IsOutboundSuppressed);
    }

    /// <summary>
    /// Samples the role-derived authorization observation without requiring
    /// the caller to make a foreground role refresh before an optimization-only
    /// probe (for example a watcher create waiting for an authenticated shared
    /// copy). Non-authorizing public callers still use
    /// <see cref="ObserveMutationAuthorization"/>; a stale writing observation
    /// fails the later identity-epoch check before quarantine.
    /// </summary>
    public static LocalMutationAuthorizationObservation PeekMutationAuthorization() =>
        _mutationQuarantine?.PeekAuthorization()
        ?? new LocalMutationAuthorizationObservation(0, !IsOutboundSuppressed);

    /// <summary>
    /// Combines an evidence refresh, observation, and immediate hold in one
    /// critical section. A concurrent handoff therefore cannot publish a
    /// writing role and invalidate this observation between the refresh and
    /// the quarantine lookup. The store's own observation-epoch guard remains
    /// the defense for rename and direct store callers.
    /// </summary>
    public static MutationAuthorizationLease BeginMutationAuthorization()
    {
        lock (CoordinationGate)
        {
            RefreshAuthoritativeRole();
            var observation = _mutationQuarantine?.ObserveAuthorization()
                ?? new LocalMutationAuthorizationObservation(0, !IsOutboundSuppressed);
            // Only unauthorized observations are counted. While the count is above zero, no
            // writing role can restore publication and recovery cannot complete.
            if (!observation.Authorized)
            {
                Interlocked.Increment(ref _outstandingUnauthorizedMutationObservations);
            }

            // The lease carries the matching decrement. The counter stays raised until that
            // callback runs.
            return new MutationAuthorizationLease(
                observation,
                observation.Authorized
                    ? null
                    : () => Interlocked.Decrement(
                        ref _outstandingUnauthorizedMutationObservations));
        }
    }

    public static bool IsUnauthorizedReconciliationPending =>
        Volatile.Read(ref _unauthorizedReconciliationPending) != 0;

    /// <summary>
    /// Forces at least one startup scan after restore had to leave an
    /// uncommitted authorization epoch in force. That advances the observed
    /// bounded-snapshot generation before an unchanged later proof may drain.
    /// </summary>
    public static void RequireUnauthorizedReconciliation()
    {
        lock (CoordinationGate)
        {
            Volatile.Write(ref _unauthorizedReconciliationPending, 1);
            // The gate closes and the folder turns read-only in one critical section, so no
            // writing role can slip between the two steps.
            Current.NoteWriteAccessDenied("recovery");
        }
    }

    /// <summary>
    /// Restores ordinary authored publication only after an authenticated post-
    /// protection bounded snapshot has completed with no newer holder transition
    /// and the watcher queue has drained. Recovery is deliberately legal without
    /// a role refresh: its restore receipt already proved unchanged authority.
    /// </summary>
    public static bool TryCompleteUnauthorizedReconciliation(
        bool snapshotComplete,
        long snapshotGeneration,
        long currentGeneration,
        bool watcherDeliveryDrained)
    {
        lock (CoordinationGate)
        {
            // Without pending recovery, the answer is simply whether publication is currently
            // open.
            if (Volatile.Read(ref _unauthorizedReconciliationPending) == 0)
            {
                return !Current.IsOutboundSuppressed;
            }

            // A matching generation means no holder transition happened after the snapshot began.
            // Any outstanding unauthorized lease also keeps the gate shut.
            if (!snapshotComplete
                || snapshotGeneration != currentGeneration
                || !watcherDeliveryDrained
                || Volatile.Read(ref _outstandingUnauthorizedMutationObservations) > 0)
            {
                return false;
            }

            // The gate is opened before the deferred role is applied, so
            // ApplyAuthoritativeRoleCoordinated takes the restore path and does not defer the role
            // again.
            Volatile.Write(ref _unauthorizedReconciliationPending, 0);
            var deferredRole = _pendingWritingRole;
            _pendingWritingRole = null;
            if (ReaderModeState.IsWritingRole(deferredRole))
            {
                ApplyAuthoritativeRoleCoordinated(deferredRole, authoritativeSnapshot: true);
            }

            return !Current.IsOutboundSuppressed;
        }
    }

    /// <summary>
    /// Without a store, the mutation is allowed only if the observation was authorized and
    /// publication is open now.
    /// </summary>
    public static bool AllowExplicitMutation(
        string relativePath, LocalMutationAuthorizationObservation observation) =>
        _mutationQuarantine?.ReleaseForExplicitAuthorizedMutation(
            relativePath, observation) ?? (observation.Authorized && !IsOutboundSuppressed);

    public static bool AllowExplicitSubtreeMutation(
        string relativePath, LocalMutationAuthorizationObservation observation) =>
        _mutationQuarantine?.ReleaseSubtreeForExplicitAuthorizedMutation(
            relativePath, observation) ?? (observation.Authorized && !IsOutboundSuppressed);

    /// <summary>
    /// Fully releases every suppression surface after local content is
    /// confirmed authored. An explicit authorized hashing probe passes the
    /// observation captured immediately before authored syncing became
    /// authorized; stale work cannot clear a later refusal.
    /// </summary>
    public static bool AllowExplicitRename(
        string oldRelativePath, string newRelativePath,
        LocalMutationAuthorizationObservation observation) =>
        _mutationQuarantine?.ReleaseRenameForExplicitAuthorizedMutation(
            oldRelativePath, newRelativePath, observation) ?? (observation.Authorized && !IsOutboundSuppressed);

    public static bool AllowExplicitSubtreeRename(
        string oldRelativePath, string newRelativePath,
        LocalMutationAuthorizationObservation observation) =>
        _mutationQuarantine?.ReleaseSubtreeRenameForExplicitAuthorizedMutation(
            oldRelativePath, newRelativePath, observation) ?? (observation.Authorized && !IsOutboundSuppressed);

    /// <summary>
    /// Releases only a true local reauthor -- a real content change whose settle
    /// window elapsed, or a burst that ended back on the pristine holder
    /// -- and refreshes the held observation otherwise. A remote edit "restore"
    /// that lands on a later filesystem second returns the same bytes but
    /// never moves the held observation, so it stays suppressed until one
    /// of the restore attempts below wins rather than being shared, then
    /// counted as a local edit (`viewer-mutation-restore-residue`). A
    /// presence-only holder is always a true reauthor once it reappears:
    /// there is no authored observation left to mistake for the remote
    /// marker, so the settle window does not apply and the suppression can
    /// never pin permanently for want of a later distinguishing edit. Safe
    /// no-op while the directory authorization is paused: this runs from
    /// watcher event handlers, whose relative paths the agent-wide
    /// independent gate deliberately leaves outside.
    /// </summary>
    public static bool ReleaseMutationIfReauthored(
        string relativePath,
        string? currentContentHash,
        bool pathWasSyncedDirectory = false)
    {
        return _mutationQuarantine?.ReleaseIfReauthoredWhileAuthorized(
            relativePath,
            currentContentHash,
            ObserveMutationAuthorization(),
            pathWasSyncedDirectory) == true;
    }

    /// <summary>
    /// The held watcher event is disposable only when the completed
    /// authorized material restore has byte-for-byte equal authoritative and
    /// local snapshots. The caller supplies the expected per-path entry, and
    /// the store commits release under the same lock and directory fence that
    /// every remote marker, prefix, and materialization uses. Safe no-op
    /// while the directory authorization is paused.
    /// </summary>
    public static bool ClearMutationIfAuthoritativeContentMatches(
        string authoritativeContentHash,
        string localContentHash,
        AuthorizationQuarantineEntry expected) =>
        _mutationQuarantine?.ClearIfAuthoritativeContentMatches(
            authoritativeContentHash,
            localContentHash,
            expected) == true;

    /// <summary>
    /// A pristine bounded local publication may release a directory hold only
    /// after reauthoring it and the complete authoritative remote state
    /// exists.  Conflict renames are an explicit exception: one that has
    /// already reappeared, while its original did not physically publish,
    /// stops preserving the older shared file. A present source is never
    /// stolen.  All filesystem, marker and transition evidence is loaded under
    /// one fence.
    /// </summary>
    /// <devdoc>
    /// The state adapters MUST supply this directory-origin predicate, can
    /// never finish it back into a true file upload, and never clear an
    /// ordinary local rename witness.  Its file and original
    /// conflict-snapshot components, not general directory pristine-ness,
    /// permit release.
    /// </devdoc>
    public static int ClearReappearedDirectoryHolds(
        Func<string, bool> hasSyncedState,
        Func<string, bool> directoryExists) =>
        _mutationQuarantine?.ClearReappearedDirectoryHolds(
            hasSyncedState,
            directoryExists) ?? 0;

    /// <summary>
    /// A null entry is refused without touching the store.
    /// </summary>
    public static bool ClearMutationAfterAuthoritativeApply(
        AuthorizationQuarantineEntry expected) =>
        expected is not null
        && (_mutationQuarantine?.ClearAfterAuthoritativeApply(expected) == true);

    /// <summary>
    /// Advances the store's quarantined-epoch while the role handoff file
    /// still carries a writing role. Callers follow the transition with
    /// <see cref="NoteWriteAccessDenied"/>, so the model is announced before
    /// the transition can be observed -- decision-model-first.
    /// </summary>
    private static void EnterUnauthorizedEpoch()
    {
        // Clearing the archived epoch forces the next restore pass to re-read the queue even when
        // it looks empty.
        _queuedUploadsArchivedEpoch = -1;
        var transition = _mutationQuarantine?.EnterUnauthorized();
        if (transition is not { } advance)
        {
            return;
        }

        // Uploads already queued are moved into this epoch's quarantine and mirrored into the
        // store, so they cannot publish under the denied epoch.
        var pending = _uploadQueue?.QuarantineForAuthorizationEpoch(advance.Epoch);
        if (pending is { Count: > 0 })
        {
            // The store is non-null here, because a transition is only produced by a configured
            // store.
            _mutationQuarantine!.RecordQueuedUploads(pending.Select(entry => new AuthorizationEpochQuarantinedUpload(
                entry, advance.Epoch)).ToList());
        }
    }

    /// <summary>
    /// Fail-closed coverage for upload intent queued before a denied
    /// authorization epoch. Partition decisions owned by the same holder are
    /// left untouched; ordinary snapshots, watcher observations, explicit
    /// sync, confirmed local edits and claim retries are candidate intent.
    /// </summary>
    private static void ReconcileQueuedAuthorizationUploads()
    {
        // With either store missing there is nothing to mirror, and queued uploads are not
        // examined.
        if (_mutationQuarantine is null || _uploadQueue is null)
        {
            return;
        }

        _mutationQuarantine.RecordQueuedUploads(
            _uploadQueue.ListAuthorizationEpochQuarantine());
    }

    private static void RestoreQueuedAuthorizationUploads()
    {
        if (_mutationQuarantine is null || _uploadQueue is null)
        {
            return;
        }

        // Fail closed while a newly sampled authorization could still
        // revoke; otherwise this durable proof could readmit an upload
        // observed under the previous epoch before the relay has spoken.
        if (Volatile.Read(ref _outstandingUnauthorizedMutationObservations) > 0)
        {
            return;
        }

        // An empty archiving pass evaluates the exact sampled epoch,
        // including evidence discovered by a model-open update. It is
        // bounded by the small durable held set, cannot resurrect records
        // from earlier authority epochs, and does not strand a late upload
        // quarantined with no metadata mapped at the transition instant.
        // These work items deliberately never enter the held-path cache,
        // so repeating the filtered read is the available observation point.
        try
        {
            // The epoch is sampled before listing, so an empty pass is recorded against the epoch
            // actually observed.
            var sampled = _mutationQuarantine.PeekAuthorization().Epoch;
            var pending = _uploadQueue.ListAuthorizationEpochQuarantine();
            // Skips the pass only when the queue has nothing held and this exact epoch was already
            // archived empty.
            if (pending.Count == 0 && _queuedUploadsArchivedEpoch == sampled)
            {
                return;
            }

            var restored = new List<DurableUploadQueueEntry>();
            var directoryRetired = new List<DurableUploadQueueEntry>();
            foreach (var candidate in pending)
            {
                var hold = _mutationQuarantine.Get(candidate.Entry.RelativePath);
                // Entries with no hold, or held only as queued uploads, go back to the queue. Any
                // other hold on the path retires the queued entry.
                if (hold is null || string.Equals(
                    hold.MutationKind, "queued-upload", StringComparison.Ordinal))
                {
                    restored.Add(candidate.Entry);
                }
                else
                {
                    // Never resurrect the exempt holder's own queued mutation.
                    // Retire it once the hold retires its whole path authority,
                    // or a reconnect could revive a cleanup of an older or
                    // same-named directory while the hold remains protected.
                    directoryRetired.Add(candidate.Entry);
                }
            }

            if (restored.Count > 0 || directoryRetired.Count > 0)
            {
                // Allow-list archive and delete a queued delete uniformly.
                // Directory-retirement has its own attempt-lease mode and never
                // advances queued-upload observation evidence.
                _uploadQueue.ResolveAuthorizationEpochQuarantine(restored, directoryRetired);
            }

            var remaining = _uploadQueue.ListAuthorizationEpochQuarantine();
            var staleIntentArchived =
                _mutationQuarantine.ArchiveResolvedQueuedUploads(remaining);
            // The epoch is marked archived only once the held queue is fully empty, so leftovers
            // are examined again next time.
            if (remaining.Count == 0)
            {
                _queuedUploadsArchivedEpoch = sampled;
            }

            // Recovery may still have to materialize markers/downloads or
            // retire a transition transaction. Allow bounded foreground
            // refreshes to force that work without cancelling the authority
            // window; a normal pre-exhaustion role observation remains gated.
            if (staleIntentArchived > 0)
            {
                Console.WriteLine(
                    $"[sync][ROLE] Restored {staleIntentArchived} upload(s) that were queued before write access was denied.");
            }
        }
        catch (SqliteException exception)
        {
            // A storage failure defers the whole pass and leaves the archived epoch unchanged. The
            // next writing-role restore repeats it.
            Console.WriteLine(
                "[sync][STATE] Deferred restoration of pre-denial uploads (" +
                $"{exception.GetType().Name}); retrying after local storage recovers.");
        }
    }
}
