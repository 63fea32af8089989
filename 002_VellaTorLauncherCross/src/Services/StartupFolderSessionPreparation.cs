/*
 * Reads each folder's startup session on a background worker and collects written session files,
 * folders to rejoin, and folders whose probe stalled or was denied. PrepareAsync snapshots its
 * inputs and runs Prepare on a long-running task. Prepare sends each eligible folder through a
 * time-bounded access probe that calls the caller's read delegate. It stops early when the current
 * callback turns false or a read gives no shared session. Ready folders that are still eligible
 * then go to the optional key-handoff callback.
 */
using System.Linq;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

internal static class StartupFolderSessionPreparation
{
    internal static Task<Result> PrepareAsync(
        IReadOnlyList<FolderEntry> folders,
        IReadOnlySet<string> membership,
        string owner,
        string device,
        string relay,
        Func<bool> current,
        Func<string, bool> eligible,
        Func<FolderEntry, string, string, string, bool, Func<bool>, StartupFolderSessionRead> read,
        Action<IReadOnlyList<FolderEntry>>? prepareKeyHandoffs = null,
        TimeSpan? perFolderTimeout = null,
        FolderPathAccessProbe? accessProbe = null)
    {
        // The list and membership are copied up front, so later changes by the caller do not
        // affect the background run; membership is rebuilt with ordinal comparison to match the
        // folder-id lookups in Prepare.
        var snapshot = folders.ToArray();
        var verifiedMembership = new HashSet<string>(membership, StringComparer.Ordinal);
        // Keep slow/synchronous filesystem probes off the UI thread.
        return Task.Factory.StartNew(
            () => Prepare(snapshot, verifiedMembership, owner, device, relay, current, eligible, read,
                prepareKeyHandoffs, perFolderTimeout, accessProbe),
            CancellationToken.None,
            TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
            TaskScheduler.Default);
    }

    internal static Result Prepare(
        IReadOnlyList<FolderEntry> folders,
        IReadOnlySet<string> membership,
        string owner,
        string device,
        string relay,
        Func<bool> current,
        Func<string, bool> eligible,
        Func<FolderEntry, string, string, string, bool, Func<bool>, StartupFolderSessionRead> read,
        Action<IReadOnlyList<FolderEntry>>? prepareKeyHandoffs = null,
        TimeSpan? perFolderTimeout = null,
        FolderPathAccessProbe? accessProbe = null)
    {
        // Ready is keyed by both folder id and local path, so one id at two paths gets two
        // entries, and a repeated pair keeps the last written file.
        var ready = new Dictionary<(string FolderId, string LocalPath), AgentAuthSessionFile>();
        var rejoin = new HashSet<string>(StringComparer.Ordinal);
        var permissionBlocked = new HashSet<string>(StringComparer.Ordinal);
        AgentAuthSessionFile? session = null;
        var probe = accessProbe ?? FolderPathAccessProbe.Shared;
        var timeout = perFolderTimeout ?? TimeSpan.FromSeconds(25);
        foreach (var folder in folders)
        {
            // Each early return when the run is no longer current gives a null session and no
            // handoffs, but keeps what was gathered so far.
            if (!current()) return new Result(null, ready, rejoin, false, permissionBlocked);
            if (!eligible(folder.LocalPath)) continue;
            // Mounted storage can stall for far longer than the remaining-folder budget. Probe the
            // same folder on bounded daemon workers so one slow mount cannot stop every later folder.
            StartupFolderSessionRead? item = null;
            // The read callback gets its own staleness check that also re-tests eligibility, and
            // when no timeout is given each folder is allowed 25 seconds.
            var probeResult = probe.RunBounded(
                folder.LocalPath,
                _ => read(folder, owner, device, relay, membership.Contains(folder.FolderId),
                    () => current() && eligible(folder.LocalPath)),
                timeout,
                requirePathRoot: true,
                operation: "startup-session-read",
                allowOneShotRepresentative: true,
                retainRepresentativeOnTimeout: true);
            if (probeResult.IsStalledOrDenied)
            {
                permissionBlocked.Add(folder.LocalPath);
                DiagLog.Warn("AUTH", $"startup folder session probe stalled/denied ({probeResult.State}); continuing without blocking UI or remaining folders");
                continue;
            }
            // Any other non-success state or a null value skips the folder without recording it
            // anywhere.
            if (probeResult.State != FolderPathProbeState.Succeeded || probeResult.Value is null) continue;
            item = probeResult.Value;
            if (!current()) return new Result(null, ready, rejoin, false, permissionBlocked);
            if (item.PermissionBlocked)
            {
                permissionBlocked.Add(folder.LocalPath);
                continue;
            }
            // A successful read with no shared session defers the whole batch, so folders after
            // this one are not read at all.
            if (item.Session is null)
            {
                DiagLog.Step("AGENT-START", $"batch-deferred reason=shared-session-unavailable prepared-count={ready.Count}");
                return new Result(null, ready, rejoin, false, permissionBlocked);
            }
            // Each later folder overwrites this, so the returned session comes from the last
            // folder read; eligibility is checked again because it can change while the read runs.
            session = item.Session;
            if (!eligible(folder.LocalPath)) continue;
            if (item.Rejoin) rejoin.Add(folder.LocalPath);
            if (item.Written is not null) ready[(folder.FolderId, folder.LocalPath)] = item.Written;
        }
        if (!current()) return new Result(null, ready, rejoin, false, permissionBlocked);
        // Handoffs are passed in the original folder order and only for ready folders that are
        // still eligible; KeyHandoffsPrepared is true exactly when this callback ran.
        if (ready.Count > 0 && prepareKeyHandoffs is not null)
            prepareKeyHandoffs(folders.Where(folder => ready.ContainsKey((folder.FolderId, folder.LocalPath)) && eligible(folder.LocalPath)).ToArray());
        return new Result(current() ? session : null, ready, rejoin, prepareKeyHandoffs is not null && ready.Count > 0, permissionBlocked);
    }

    internal sealed record Result(
        AgentAuthSessionFile? Session,
        Dictionary<(string FolderId, string LocalPath), AgentAuthSessionFile> Ready,
        HashSet<string> Rejoin,
        bool KeyHandoffsPrepared = false,
        HashSet<string>? PermissionBlocked = null);
}
