/*
 * Removes stored folder agent session files and the account session, and keeps folder removals
 * that cannot run now in a queue that is saved to disk and retried on a timer. A removal attempt
 * takes the shared session lock and runs the file work through RunBoundedFolderIo;
 * DeferFolderSessionRemoval records a removal that did not happen, saves the queue and starts the
 * timer. Each sweep retires entries that are too old or whose folder is configured again, retries
 * the rest, saves the queue when it changed and disposes the timer once the queue is empty. Sweeps
 * are serialized by _pendingRemovalRetryGate, while the store file and the timer field share
 * _pendingRemovalStoreGate. The account clear records the session owner in an anchor file before
 * it moves the session aside, and the file ends with device-id and token helpers and static
 * caches.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Launcher.Cross.Diagnostics;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.ViewModels;
using VellaTor.Core.Sync;
using VellaTor.Core.Paths;

namespace VellaTor.Launcher.Cross.Services;

public sealed partial class AuthTokenService
{
    /// <summary>
    /// Returns null when the removal succeeded, or a short reason when it did not. A missing lock
    /// gives "lock-unavailable", and only a first attempt (retryOf null) logs it, so retries of a
    /// queued entry stay quiet.
    /// </summary>
    private string? TryRemoveFolderSessionFilesBounded(
        string folderPath,
        FolderSessionRemovalKind kind,
        PendingFolderSessionRemoval? retryOf,
        bool coalesceInFlight)
    {
        using var sharedLock = AcquireSharedAuthRefreshLockSynchronously();
        if (sharedLock is null)
        {
            if (retryOf is null)
                DiagLog.Warn("AUTH", "folder session " + KindName(kind)
                    + " deferred because the shared session lock could not be acquired");
            return "lock-unavailable";
        }

        var operationKey = kind == FolderSessionRemovalKind.Delete
            ? "folder-session-delete"
            : "folder-session-clear";
        // Set to 1 once the bounded probe reports a state other than Ok or Missing. If the
        // callback runs after this method has returned, it sees the flag and returns "abandoned"
        // without touching any files.
        var abandoned = 0;
        var probe = RunBoundedFolderIo(folderPath, operationKey, path =>
        {
            FolderIoHookForTests?.Invoke(operationKey, path);
            if (Volatile.Read(ref abandoned) != 0)
                return "abandoned";
            // A first attempt drops the in-memory recovery entries for this folder. A retry
            // instead checks that its pending entry still exists. If the entry was retired or
            // completed meanwhile, the callback returns null, and the sweep's value-matched
            // TryRemove then finds nothing to count.
            if (retryOf is null)
            {
                foreach (var key in _sessionRecovery.Keys.Where(key => key.Path == folderPath).ToArray())
                    _sessionRecovery.TryRemove(key, out _);
            }
            else if (!IsStillPending(retryOf))
            {
                return null;
            }
            return RemoveFolderSessionFilesUnderSharedLock(path, kind);
        }, coalesceInFlight);
        // An unreachable root maps to RootMissingReason, which the deferral and retirement paths
        // handle without user notices.
        if (probe.State == FolderPathAccessState.Missing)
            return RootMissingReason;
        // Any other non-Ok state (for example a stall) abandons the callback and turns the state's
        // name into the failure reason.
        if (probe.State != FolderPathAccessState.Ok)
        {
            Interlocked.Exchange(ref abandoned, 1);
            return probe.State.ToString();
        }
        // For Ok, the value is the callback's own result: null on success, or a reason such as
        // "io-failed (...)".
        return probe.Value;
    }

    private static string KindName(FolderSessionRemovalKind kind) =>
        kind == FolderSessionRemovalKind.Delete ? "delete" : "clear";

    private void DeferFolderSessionRemoval(
        string path,
        FolderSessionRemovalKind kind,
        DateTimeOffset requestedUtc,
        string reason)
    {
        // Set to false only when the update delegate runs for an existing key, so notices below
        // fire once per path and kind.
        var isNew = true;
        _pendingSessionRemovals.AddOrUpdate(
            PendingRemovalKey(path, kind),
            _ => new PendingFolderSessionRemoval(path, kind, requestedUtc),
            (_, existing) =>
            {
                isNew = false;
                // Keeps the later of the two request times, so the maximum-age clock counts from
                // the newest request. For example, an existing 10:05 entry stays 10:05 when a
                // 10:00 request arrives, but moves to 10:10 when a 10:10 one does.
                return existing with
                {
                    RequestedUtc = existing.RequestedUtc > requestedUtc ? existing.RequestedUtc : requestedUtc,
                };
            });
        // The last reason is replaced on every deferral, including repeats. The retirement notice
        // quotes it later.
        _pendingRemovalLastReason[PendingRemovalKey(path, kind)] = reason;
        // The save and the timer check run before the early return, so a repeated deferral still
        // persists the updated time and keeps the timer alive.
        SavePendingRemovals();
        EnsurePendingRemovalTimer();
        if (!isNew)
            return;
        // A missing root is expected to clear up by itself, so it gets a diagnostic step instead
        // of a user notice.
        if (reason == RootMissingReason)
        {
            DiagLog.Step("AUTH", "folder session " + KindName(kind)
                + " pending until the folder root is reachable again");
            return;
        }
        // The fingerprint depends only on the kind, not the path, so deferrals for different
        // folders share it.
        var fingerprint = "folder-session-" + KindName(kind) + "-deferred";
        var message =
            $"Folder session {KindName(kind)} deferred ({reason}); the stored agent session stays on disk until the folder is accessible again.";
        RaiseSessionRemovalNotice(fingerprint, message);
    }

    private void RaiseSessionRemovalNotice(string fingerprint, string message)
    {
        // Read once into a local so a concurrent reset between the null check and the call cannot
        // invoke null. When set, the override replaces the DiagLog notice entirely.
        var notice = SessionRemovalNoticeOverride;
        if (notice is not null)
        {
            notice(fingerprint, message);
            return;
        }
        DiagLog.Notice("AUTH", message, fingerprint);
    }

    /// <summary>
    /// Blocks until any running sweep finishes, then sweeps and returns how many removals
    /// completed.
    /// </summary>
    internal int RetryPendingFolderSessionRemovals()
    {
        lock (_pendingRemovalRetryGate)
            return RetryPendingFolderSessionRemovalsCore();
    }

    /// <summary>
    /// Runs the retry sweep immediately on the thread pool instead of waiting out
    /// the periodic timer.
    /// </summary>
    internal void RequestPendingFolderSessionRemovalRetry()
    {
        if (_pendingSessionRemovals.IsEmpty)
            return;
        // The sweep runs through the timer handler, so it skips itself if a sweep is already in
        // progress.
        ThreadPool.QueueUserWorkItem(_ => OnPendingRemovalTimer(null));
    }

    private void OnPendingRemovalTimer(object? state)
    {
        // TryEnter drops this tick when another sweep holds the gate instead of queuing behind it.
        // The catch keeps exceptions from escaping the timer callback.
        if (!Monitor.TryEnter(_pendingRemovalRetryGate))
            return;
        try { RetryPendingFolderSessionRemovalsCore(); }
        catch (Exception ex) { DiagLog.Warn("AUTH", "deferred folder session removal retry failed (" + ex.GetType().Name + ")"); }
        finally { Monitor.Exit(_pendingRemovalRetryGate); }
    }

    private bool RetirePendingRemoval(PendingFolderSessionRemoval pending, string why)
    {
        // Removes only if the stored value still equals this snapshot, so a record whose
        // RequestedUtc was bumped by a concurrent deferral survives. In that case nothing is
        // logged and the side tables stay intact.
        if (!_pendingSessionRemovals.TryRemove(new KeyValuePair<string, PendingFolderSessionRemoval>(
                PendingRemovalKey(pending), pending)))
            return false;
        _pendingRemovalRetryLogged.TryRemove(PendingRemovalKey(pending), out _);
        _pendingRemovalLastReason.TryRemove(PendingRemovalKey(pending), out _);
        DiagLog.Step("AUTH", "deferred folder session " + KindName(pending.Kind) + " dropped: " + why);
        return true;
    }

    private int RetryPendingFolderSessionRemovalsCore()
    {
        var completed = 0;
        var changed = false;
        // Iterates a snapshot ordered by descending Kind value, so entries of one kind are
        // attempted before the other. Deferrals made during the sweep do not disturb the loop.
        foreach (var entry in _pendingSessionRemovals.Values
            .OrderByDescending(entry => entry.Kind)
            .ToArray())
        {
            // An entry past PendingSessionRemovalMaxAge is retired. Its last reason is read first,
            // because retirement removes it. No notice follows when that reason was a missing
            // root, and "unknown" stands in when no reason was recorded.
            if (DateTimeOffset.UtcNow - entry.RequestedUtc > PendingSessionRemovalMaxAge)
            {
                _pendingRemovalLastReason.TryGetValue(PendingRemovalKey(entry), out var lastReason);
                if (RetirePendingRemoval(entry, "retired after the maximum pending age"))
                {
                    changed = true;
                    if (lastReason != RootMissingReason)
                    {
                        var abandonedFingerprint = "folder-session-" + KindName(entry.Kind) + "-abandoned";
                        RaiseSessionRemovalNotice(
                            abandonedFingerprint,
                            $"Folder session {KindName(entry.Kind)} gave up after {PendingSessionRemovalMaxAge.TotalDays:0} days " +
                            $"({lastReason ?? "unknown"}); the stored agent session may remain in the folder.");
                    }
                }
                continue;
            }
            // With no IsFolderPathConfigured delegate, configured stays null and the entry
            // proceeds. With a delegate that returns null, the entry is kept for a later sweep.
            var configured = IsFolderPathConfigured?.Invoke(entry.Path);
            if (IsFolderPathConfigured is not null && !configured.HasValue)
                continue; // classification unprovable right now; keep the pending entry
            if (entry.Kind == FolderSessionRemovalKind.Delete && configured == true)
            {
                // The folder is configured again: a deferred delete must never
                // remove the agent session it now holds.
                changed |= RetirePendingRemoval(entry, "the folder is configured again");
                continue;
            }
            // A folder blocked by permissions or a stall is skipped without an attempt, and its
            // last reason is left as it was.
            if (FolderAccessProbe.IsBlockedByPermissionOrStall(entry.Path))
                continue;

            // Passing the entry as retryOf makes the callback confirm the entry is still pending
            // before it removes anything.
            var failure = TryRemoveFolderSessionFilesBounded(entry.Path, entry.Kind, entry, coalesceInFlight: true);
            if (failure is not null)
            {
                // Only the first failure per key is logged. The marker stays until the entry is
                // removed, so later failures only update the stored reason.
                _pendingRemovalLastReason[PendingRemovalKey(entry)] = failure;
                if (_pendingRemovalRetryLogged.TryAdd(PendingRemovalKey(entry), 0))
                    DiagLog.Step("AUTH", $"deferred folder session {KindName(entry.Kind)} still pending ({failure}); retrying quietly");
                continue;
            }

            // A value-matched removal: if a newer deferral replaced the entry during the attempt,
            // it stays queued and is not counted as completed.
            if (_pendingSessionRemovals.TryRemove(new KeyValuePair<string, PendingFolderSessionRemoval>(
                    PendingRemovalKey(entry), entry)))
            {
                _pendingRemovalRetryLogged.TryRemove(PendingRemovalKey(entry), out _);
                _pendingRemovalLastReason.TryRemove(PendingRemovalKey(entry), out _);
                completed++;
                changed = true;
                DiagLog.Ok("AUTH", "deferred folder session " + KindName(entry.Kind) + " completed");
            }
        }

        // Failures alone do not rewrite the store. Only the entries are saved, and the last-reason
        // and logged-marker tables stay in memory.
        if (changed)
            SavePendingRemovals();
        // Taken under the same gate as EnsurePendingRemovalTimer, so an empty-check-and-dispose
        // cannot interleave with a check-and-create.
        lock (_pendingRemovalStoreGate)
        {
            if (_pendingSessionRemovals.IsEmpty && _pendingRemovalTimer is not null)
            {
                _pendingRemovalTimer.Dispose();
                _pendingRemovalTimer = null;
            }
        }
        return completed;
    }

    private void EnsurePendingRemovalTimer()
    {
        lock (_pendingRemovalStoreGate)
        {
            // Idempotent, and never starts a timer for an empty queue. The due time equals the
            // period, so the first sweep comes one interval after creation.
            if (_pendingRemovalTimer is not null || _pendingSessionRemovals.IsEmpty)
                return;
            TimeSpan interval = PendingSessionRemovalRetryInterval;
            _pendingRemovalTimer = new Timer(OnPendingRemovalTimer, null, interval, interval);
        }
    }

    private void SavePendingRemovals()
    {
        lock (_pendingRemovalStoreGate)
        {
            // The whole queue is written each time. An empty queue deletes the store file, and
            // otherwise the JSON goes to a ".tmp" sibling that is then moved over the store.
            // Errors are logged, not thrown, so the in-memory queue is unaffected.
            try
            {
                var path = PendingRemovalStorePath;
                var entries = _pendingSessionRemovals.Values.ToArray();
                if (entries.Length == 0)
                {
                    if (File.Exists(path))
                        File.Delete(path);
                    return;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var tempPath = path + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(entries));
                File.Move(tempPath, path, overwrite: true);
            }
            catch (Exception ex)
            {
                DiagLog.Warn("AUTH", "deferred folder session removals could not be saved (" + ex.GetType().Name + ")");
            }
        }
    }

    internal void LoadPendingFolderSessionRemovals()
    {
        try
        {
            var path = PendingRemovalStorePath;
            if (!File.Exists(path))
                return;
            // A null deserialization result counts as an empty list. A malformed file throws into
            // the catch, which logs it and returns before the timer starts.
            var loaded = JsonSerializer.Deserialize<PendingFolderSessionRemoval[]>(File.ReadAllText(path)) ?? Array.Empty<PendingFolderSessionRemoval>();
            foreach (var entry in loaded)
            {
                // Entries with a null or blank path are dropped, and paths are trimmed. TryAdd
                // keeps any entry already in memory under the same key.
                if (string.IsNullOrWhiteSpace(entry?.Path))
                    continue;
                var normalized = entry with { Path = entry.Path.Trim() };
                _pendingSessionRemovals.TryAdd(PendingRemovalKey(normalized), normalized);
            }
        }
        catch (Exception ex)
        {
            DiagLog.Warn("AUTH", "deferred folder session removals could not be loaded (" + ex.GetType().Name + ")");
            return;
        }

        EnsurePendingRemovalTimer();
    }

    private void ClearFolderAuthSessionsUnderSharedLock(string folderPath)
    {
        // Matches recovery keys against the trimmed path, because the removal below also trims.
        foreach (var key in _sessionRecovery.Keys.Where(key => key.Path == folderPath.Trim()).ToArray())
            _sessionRecovery.TryRemove(key, out _);

        var failure = RemoveFolderSessionFilesUnderSharedLock(
            folderPath,
            FolderSessionRemovalKind.Clear);
        // A missing root is not reported as a failure here, and nothing is queued for a retry.
        if (failure is not null && failure != RootMissingReason)
            DiagLog.Fail("AUTH", "clear-folder-session", failure);
    }

    /// <summary>
    /// A clear moves the folder's session files aside as <c>*.invalid-{utcStamp}</c>
    /// siblings; a delete removes the session files together with those siblings.
    /// Returns null on success, otherwise the reason the removal did not happen.
    /// </summary>
    private string? RemoveFolderSessionFilesUnderSharedLock(
        string folderPath,
        FolderSessionRemovalKind kind)
    {
        try
        {
            // A blank path and a path that fails the safety check both return null. Callers
            // therefore treat them as done and queue no retry.
            folderPath = folderPath.Trim();
            if (string.IsNullOrWhiteSpace(folderPath))
                return null;
            if (!Directory.Exists(folderPath))
                return RootMissingReason;
            if (!IsSafeFolderSessionPath(folderPath))
                return null;
            if (kind == FolderSessionRemovalKind.Clear)
            {
                // One 14-digit stamp (yyyyMMddHHmmss) per call, so all the files cleared together
                // share it. Overwrite means a second clear within the same second replaces the
                // earlier copy.
                var stamp = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
                foreach (var path in GetAuthSessionPaths(folderPath))
                {
                    if (!File.Exists(path))
                        continue;
                    var backupPath = path + ".invalid-" + stamp;
                    File.Move(path, backupPath, overwrite: true);
                    DiagLog.Warn("AUTH", "cleared rejected local auth session: " + path);
                }
                return null;
            }
            // A delete removes each session file and every "*.invalid-*" copy beside it. An
            // exception partway returns "io-failed (...)" with earlier files already gone. A retry
            // then repeats safely, because missing files are skipped.
            foreach (var path in GetAuthSessionPaths(folderPath))
            {
                if (File.Exists(path))
                    File.Delete(path);
                var directoryPath = Path.GetDirectoryName(path);
                if (directoryPath is not null && Directory.Exists(directoryPath))
                {
                    foreach (var backupPath in Directory.GetFiles(directoryPath, Path.GetFileName(path) + ".invalid-*"))
                        File.Delete(backupPath);
                }
            }
            return null;
        }
        catch (Exception ex)
        {
            return "io-failed (" + ex.GetType().Name + ")";
        }
    }

    /// <summary>
    /// The service directory is resolved lazily for each path, so a resolution error surfaces
    /// during enumeration, inside the caller's try.
    /// </summary>
    private static IEnumerable<string> GetAuthSessionPaths(string folderPath)
    {
        yield return Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "state", "auth-session.json");
        yield return Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "auth-session.json");
        yield return Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "clipboard-session.json");
    }

    public void ClearAccountSession()
    {
        // Serialized with every other session mutation through the shared lock;
        // when the lock cannot be acquired the clear is skipped.
        using var lease = AcquireSharedAuthRefreshLockSynchronously();
        if (lease is null)
        {
            DiagLog.Warn("AUTH", "account session clear skipped because the shared session lock could not be acquired");
            return;
        }
        ClearAccountSessionUnderSharedLock();
    }

    internal bool TryClearAccountSession(Func<Func<bool>, bool> mutationGuard)
    {
        using var lease = AcquireSharedAuthRefreshLockSynchronously();
        // When the lock cannot be taken, the guard is never called and the result is false.
        // Otherwise the guard receives the clear as a delegate and decides whether to run it.
        return lease is not null && mutationGuard(ClearAccountSessionUnderSharedLock);
    }

    /// <summary>
    /// Holds only the most recent invalid account session backups.
    /// Retention is newest first by embedded timestamp.
    /// </summary>
    internal static void PruneInvalidAccountSessionCopies(string accountSessionPath, int keep)
    {
        try
        {
            // Only names exactly 14 characters longer than the prefix count, which are the
            // timestamped copies. Because the stamps are fixed-width digits, an ordinal descending
            // sort puts the newest first. keep is clamped to at least 1. For example, with keep 3
            // and five copies, the two oldest are deleted.
            var directory = Path.GetDirectoryName(accountSessionPath);
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return;
            var prefix = Path.GetFileName(accountSessionPath) + ".invalid-";
            var outdated = Directory.GetFiles(directory, prefix + "*")
                .Where(path => Path.GetFileName(path).Length == prefix.Length + 14)
                .OrderByDescending(path => path, StringComparer.Ordinal)
                .Skip(Math.Max(keep, 1));
            foreach (var path in outdated)
                File.Delete(path);
        }
        catch (Exception ex)
        {
            DiagLog.Warn("AUTH", "could not prune old invalid account session copies: " + ex.Message);
        }
    }

    private bool ClearAccountSessionUnderSharedLock()
    {
        // In-memory recovery and write-notice state is dropped first, even if the file clear below
        // fails.
        _sessionRecovery.Clear();
        _sessionWriteNotices.Clear();
        try
        {
            // Both gates are taken session first, then anchor. Any code taking both must use the
            // same order.
            lock (AccountSessionGate)
            lock (AccountOwnerAnchorGate)
            {
                AccountStoreSnapshot snapshot = ReadAccountStoreSnapshot();
                // With no session file there is nothing to clear, and the anchor is left as it
                // was.
                if (snapshot.Session.State == StoreReadState.Missing)
                    return true;
                // Refuses when the anchor cannot be read, or when the snapshot is unreadable while
                // the session itself read fine. The throw lands in the catch, which logs it and
                // returns false.
                if (snapshot.OwnerAnchor.State == StoreReadState.Unreadable || (snapshot.Unreadable && snapshot.Session.State == StoreReadState.Readable))
                    throw new IOException("The account owner witness is unreadable; refusing an unanchored clear.");

                // Record the session's owner in the anchor before the session is
                // moved aside; a session without an owner only creates an empty anchor.
                var ownerUserId = NullIfBlank(snapshot.Session.Value?.OwnerUserId);
                // The anchor is rewritten only when the owner differs from what it already holds.
                // An empty anchor is written only when no anchor exists, so an existing anchor
                // survives an ownerless session.
                if (ownerUserId is not null
                    && !string.Equals(snapshot.OwnerAnchor.Value, ownerUserId, StringComparison.Ordinal))
                    AtomicWriteAllText(AccountOwnerAnchorPath, ownerUserId);
                else if (ownerUserId is null && snapshot.OwnerAnchor.State == StoreReadState.Missing)
                    AtomicWriteAllText(AccountOwnerAnchorPath, string.Empty);

                var backupSuffix = DateTimeOffset.UtcNow.ToString("yyyyMMddHHmmss");
                // The session is renamed aside, not deleted, and the prune then keeps the three
                // newest copies, this one included.
                File.Move(_accountSessionPath, _accountSessionPath + ".invalid-" + backupSuffix, overwrite: true);
                PruneInvalidAccountSessionCopies(_accountSessionPath, 3);
                DiagLog.Warn("AUTH", "cleared account session store on sign-out");
            }
            return true;
        }
        catch (Exception ex)
        {
            DiagLog.Fail("AUTH", "clear-account-session", "failed", ex);
            return false;
        }
    }

    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    // Folder session cleanup deletes files from the user's chosen sync root;
    // FolderSessionPathSafety decides which roots are safe for that.
    internal static bool IsSafeFolderSessionPath(string? folderPath) =>
        FolderSessionPathSafety.IsSafeFolderSessionPath(folderPath);

    // One gate per target path, not one for the whole service: each call still
    // gets its own random temp (see AtomicWriteAllText), so two writers
    // racing on a *different* path never merge writes into — and rename
    // away from under each other — a single shared ".tmp" file.
    private static readonly ConcurrentDictionary<string, object> AtomicWriteGates =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    /// <summary>
    /// Gates are keyed by full path, compared case-insensitively on Windows, so two spellings of
    /// one file share a gate.
    /// </summary>
    private static object AtomicGate(string path) => AtomicWriteGates.GetOrAdd(Path.GetFullPath(path), _ => new());

    internal static void AtomicWriteAllText(string path, string content)
    {
        var fullPath = Path.GetFullPath(path);
        lock (AtomicGate(fullPath))
        {
            // The temp file is created in the target's own directory. On any failure it is removed
            // on a best-effort basis and the original exception is rethrown.
            var tempPath = Path.Combine(Path.GetDirectoryName(fullPath)!, Path.GetRandomFileName());
            try
            {
                File.WriteAllText(tempPath, content);
                ReplaceAtomicFile(tempPath, fullPath);
            }
            catch
            {
                try { File.Delete(tempPath); } catch { }
                throw;
            }
        }
    }

    /// <summary>
    /// Trim an API token and treat well-known placeholder values as absent.
    /// </summary>
    internal static string NormalizeApiToken(string? token)
    {
        // Null becomes empty. Placeholders must match exactly and with the same case after
        // trimming, so " dev-token " yields "" while "Dev-Token" is kept.
        var trimmed = (token ?? string.Empty).Trim();
        return IsPlaceholderApiToken(trimmed) ? string.Empty : trimmed;
    }

    internal static bool IsPlaceholderApiToken(string? token) =>
        string.Equals(token, "dev-token", StringComparison.Ordinal)
        || string.Equals(token, "test-token", StringComparison.Ordinal)
        || string.Equals(token, "demo-token", StringComparison.Ordinal)
        || string.Equals(token, "default-token", StringComparison.Ordinal);

    internal static bool IsPlaceholderDeviceId(string? deviceId)
    {
        var trimmed = (deviceId ?? string.Empty).Trim();
        // Unlike the token check, the device placeholder comparison ignores case, and blank counts
        // as a placeholder.
        return string.IsNullOrEmpty(trimmed)
            || string.Equals(trimmed, "demo-device-id", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The committed session's device wins over settings; the settings device is
    /// a fallback used only when the session device is blank or a placeholder.
    /// </summary>
    internal static string ResolveRefreshDeviceId(string? sessionDeviceId, string? settingsDeviceId) =>
        ResolveRefreshDeviceId(sessionDeviceId, agentFileDeviceId: null, settingsDeviceId);

    /// <summary>
    /// Order: the session device, then the agent file's device, then settings.
    /// </summary>
    internal static string ResolveRefreshDeviceId(
        string? sessionDeviceId,
        string? agentFileDeviceId,
        string? settingsDeviceId)
    {
        // The first non-placeholder wins, trimmed. For example, a session "demo-device-id", an
        // agent file " abc " and settings "xyz" resolve to "abc". If all three are placeholders,
        // the result is empty.
        if (!IsPlaceholderDeviceId(sessionDeviceId))
            return sessionDeviceId!.Trim();

        if (!IsPlaceholderDeviceId(agentFileDeviceId))
            return agentFileDeviceId!.Trim();

        if (!IsPlaceholderDeviceId(settingsDeviceId))
            return settingsDeviceId!.Trim();

        return string.Empty;
    }

    /// <summary>
    /// Device identity for account sign-in (not the folder session refresh path).
    /// Explicit settings override the active folder agent; the default folder
    /// agent is the last fallback.
    /// </summary>
    internal static string ResolveSignInDeviceId(
        string? activeFolderAgentId,
        string? defaultFolderAgentId,
        string? settingsDeviceId)
    {
        // Settings come first here, which is the reverse of the refresh order above.
        if (!IsPlaceholderDeviceId(settingsDeviceId))
            return settingsDeviceId!.Trim();

        if (!IsPlaceholderDeviceId(activeFolderAgentId))
            return activeFolderAgentId!.Trim();

        if (!IsPlaceholderDeviceId(defaultFolderAgentId))
            return defaultFolderAgentId!.Trim();

        return string.Empty;
    }

    internal static string? TryReadAgentDeviceId(string? folderPath)
    {
        try
        {
            folderPath = (folderPath ?? string.Empty).Trim();
            if (folderPath.Length == 0)
                return null;
            // Reads the device-id file under the service directory's "state" folder. Any exception
            // yields null, while an empty file yields an empty string, not null.
            var deviceIdPath = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "state", "device-id");
            return File.Exists(deviceIdPath) ? File.ReadAllText(deviceIdPath).Trim() : null;
        }
        catch
        {
            return null;
        }
    }

    // Refresh tokens the relay has already refused, keyed on the token value
    // (never logged), so a known-bad token is not presented again.
    private static readonly ConcurrentDictionary<string, byte> RejectedRefreshTokens = new(StringComparer.Ordinal);

    private static readonly ConcurrentDictionary<string, byte> DeviceRevokedRefreshTokens = new(StringComparer.Ordinal);
    private static readonly AuthRefreshSingleFlight<AgentAuthSessionFile?> RefreshSingleFlight = new();
    private static readonly AuthRefreshSingleFlight<AccountTokenMintAttempt> AccountRefreshSingleFlight = new();
    private static readonly object TransientAuthLogGate = new();
    private static RepeatLogThrottle _transientAuthLogThrottle = NewTransientAuthLogThrottle();
    // First report of each classified transient refresh status.
    private static readonly ConcurrentDictionary<int, byte> ReportedRefreshStatuses = new();

    // Account ends recorded on this machine, keyed by (account id, device id).
    private static readonly ConcurrentDictionary<(string AccountId, string DeviceId), byte> EndedAccountDevices = new();

    // Access tokens the relay refused, keyed by value (never logged); a rotated
    // token has a new value and is still attempted.
    private static readonly ConcurrentDictionary<string, byte> RelayRefusedAccessTokens = new(StringComparer.Ordinal);

    private static readonly TimeSpan RefreshRequestTimeout = TimeSpan.FromSeconds(25);
    internal static readonly TimeSpan OwnerBackfillCooldown = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan OwnerBackfillRepairedCooldown = TimeSpan.FromHours(1);

    /// <summary>
    /// Failure defaults to null, so a successful mint needs only the session.
    /// </summary>
    internal readonly record struct AccountTokenMintAttempt(AgentAuthSessionFile? Session, InviteFailureReason? Failure = null);

    internal readonly partial record struct AccountAccessTokenAttempt(string? AccessToken, InviteFailureReason? Failure);
}
