using System.ComponentModel;
using System.Diagnostics;
using VellaTor.Agent;
using VellaTor.Core.Paths;

/// <summary>
/// Folder-root readiness and service-root setup with one deadline armed before
/// any filesystem materialization. Kept free of native storage, credential, and
/// account side effects so lifecycle tests can prove ordering deterministically.
/// </summary>
internal static class AgentRootStartup {
    /// <summary>
    /// Runs the service-directory migration under the startup deadline. On timeout the migration
    /// keeps running in the background and its result is dropped.
    /// </summary>
    internal static StartupStepResult<string> ResolveServiceRoot(
        string folderPath, TimeSpan timeout,
        Func<string, string>? migrateAndResolve = null) {
        // The migrator is injectable so tests can order migration against the deadline without
        // touching disk.
        migrateAndResolve ??= new Func<string, string>(SyncPathSafety.MigrateServiceDirectoryIfNeeded);
        return AgentStartupGate.Run(() => migrateAndResolve(folderPath), timeout);
    }

    /// <summary>
    /// Re-derive the canonical service root after the agent lock resolves any
    /// migration race. A lock-bearing migrator may rename `.vellator` to
    /// `.pelverel` while this process waits; validate and arm that new identity
    /// before service DBs or log cursors touch it.
    /// </summary>
    internal static ServiceRootLockCheck CheckServiceRootAfterLock(string folderPath, string serviceRoot) {
        // The comparison is ordinal, so any difference in spelling, including letter case, counts
        // as MovedAway.
        string current = SyncPathSafety.ResolveServiceDirectoryPath(folderPath);
        return string.Equals(current, serviceRoot, StringComparison.Ordinal)
            ? ServiceRootLockCheck.Held
            : ServiceRootLockCheck.MovedAway;
    }

    /// <summary>
    /// Deletes the tree only if it holds nothing but directories and the files state/agent.lock or
    /// state/device-id. Any other entry, link or reparse point returns false before anything is
    /// deleted. Any exception also returns false, even one raised after some files were already
    /// removed.
    /// </summary>
    internal static bool TryRemoveStrayServiceTree(string serviceRoot) {
        try {
            var rootInfo = new DirectoryInfo(serviceRoot);
            if (!rootInfo.Exists || rootInfo.LinkTarget is not null) return false;

            var canonicalFiles = new List<string>();
            var canonicalDirs = new List<string>();
            // The whole tree is walked and vetted before the first delete, so a disallowed entry
            // found late leaves everything in place.
            var pending = new Stack<DirectoryInfo>();
            pending.Push(rootInfo);
            while (pending.Count > 0) {
                var dir = pending.Pop();
                canonicalDirs.Add(dir.FullName);
                foreach (var entry in dir.EnumerateFileSystemInfos()) {
                    // Links abort the walk, so deletion never follows into another tree.
                    if (entry.LinkTarget is not null
                        || (entry.Attributes & FileAttributes.ReparsePoint) != 0)
                        return false;
                    if (entry is DirectoryInfo d) {
                        pending.Push(d);
                        continue;
                    }
                    bool inState = string.Equals(
                        Path.GetDirectoryName(entry.FullName),
                        Path.Combine(serviceRoot, "state"),
                        StringComparison.Ordinal);
                    // Only files directly inside serviceRoot/state qualify. A file named
                    // agent.lock anywhere else is rejected.
                    bool known = inState && entry.Name is "agent.lock" or "device-id";
                    if (!known) return false;
                    canonicalFiles.Add(entry.FullName);
                }
            }
            // Opening with FileShare.None throws if a live agent holds the lock, which makes the
            // method return false.
            string lockPath = Path.Combine(serviceRoot, "state", "agent.lock");
            FileStream? ownedLock = File.Exists(lockPath)
                ? new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)
                : null;
            try {
                // Windows cannot delete a file that has an open handle, so the lock is released
                // first there. Other platforms keep holding it through the delete.
                if (OperatingSystem.IsWindows()) {
                    ownedLock?.Dispose();
                    ownedLock = null;
                }
                foreach (var file in canonicalFiles) File.Delete(file);
            } finally {
                ownedLock?.Dispose();
            }
            // A parent path sorts before its children, so walking backwards removes the deepest
            // directories first. A non-recursive delete throws if anything new appeared, and the
            // method then returns false.
            canonicalDirs.Sort(StringComparer.Ordinal);
            for (int i = canonicalDirs.Count - 1; i >= 0; i--)
                Directory.Delete(canonicalDirs[i], recursive: false);
            return true;
        } catch { return false; }
    }

    /// <summary>
    /// Hold an upgraded install's retired hidden-root lock while this process
    /// restores derived service state. Without it, two agents can migrate and
    /// seed the same queue/log paths while only the canonical lock is shared.
    /// </summary>
    internal static LegacyServiceLock HoldLegacyServiceLock(
        string folderPath, string serviceRoot, out FileStream? legacyLock,
        Func<string, FileStream>? openLock = null) {
        // The default opener is exclusive, so a running legacy agent shows up as a sharing
        // violation.
        openLock ??= path => new FileStream(
            path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        legacyLock = null;
        string legacyRoot = Path.Combine(folderPath, ".vellator");
        // When the canonical root is the legacy folder, the canonical lock already covers it.
        if (string.Equals(serviceRoot, legacyRoot, StringComparison.Ordinal))
            return LegacyServiceLock.NoLegacyTree;
        if (!Directory.Exists(legacyRoot)) return LegacyServiceLock.NoLegacyTree;

        string legacyLockPath = Path.Combine(legacyRoot, "state", "agent.lock");
        try {
            // On Held, the caller owns legacyLock and must dispose it.
            legacyLock = openLock(legacyLockPath);
            return LegacyServiceLock.Held;
        } catch (Exception ex) when (ex is FileNotFoundException
                                      or DirectoryNotFoundException) {
            return LegacyServiceLock.NoLegacyLock;
        } catch (UnauthorizedAccessException) {
            return LegacyServiceLock.NoLegacyLock;
        } catch (IOException ex) when (OneShotFolderLock.IsSharingViolation(ex)) {
            return LegacyServiceLock.HeldByLegacyAgent;
        } catch (IOException ex) {
            // A malformed leftover is not proof an agent is live; surface it
            // and let the canonical lock/trees decide this boot.
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                $"Legacy .vellator agent lock could not be opened ({ex.GetType().Name}); " +
                "not treated as a live agent",
                "sync", ["service-dir-migration", "legacy-lock-open-failed"]);
            return LegacyServiceLock.NoLegacyLock;
        }
    }

    /// <summary>
    /// Run root readiness off the startup path with a deadline armed before the
    /// first filesystem call. The worker may outlive the deadline and stop at
    /// its next metadata/materialization boundary. Successful native
    /// materialization must leave the root at its existing path; the caller
    /// owns any install-root rename after this enrolled, lock-held phase.
    /// </summary>
    internal static RootStartupResult Prepare(
        string folderPath, string serviceRoot, string stateRoot,
        IReadOnlyList<string> serviceDirectories, IReadOnlyList<string> servicePaths,
        bool rootWasEstablished, string? configuredDeviceId,
        RootStartupIo io, TimeSpan timeout) {
        ArgumentNullException.ThrowIfNull(io);
        ArgumentNullException.ThrowIfNull(serviceDirectories);
        ArgumentNullException.ThrowIfNull(servicePaths);
        // A non-positive timeout is clamped to 1 ms, the same rule the gate applies.
        if (timeout <= TimeSpan.Zero) timeout = TimeSpan.FromMilliseconds(1);
        // The clock starts before the gate, so the worker's own deadline checks include time spent
        // queued.
        Stopwatch clock = Stopwatch.StartNew();

        var step = AgentStartupGate.Run(() => PrepareWithinDeadline(
            folderPath, serviceRoot, stateRoot, serviceDirectories,
            servicePaths, rootWasEstablished, configuredDeviceId, io, timeout, clock),
            timeout);
        // After a timeout no device id is returned, even if the worker later finishes.
        if (step.TimedOut) return new(RootStartupStatus.TimedOut, null, null);
        if (step.Error is not null) return new(RootStartupStatus.Failed, null, step.Error);
        return step.Value!;
    }

    internal static RootStartupResult PrepareWithinDeadline(
        string folderPath, string serviceRoot, string stateRoot,
        IReadOnlyList<string> serviceDirectories, IReadOnlyList<string> servicePaths,
        bool rootWasEstablished, string? configuredDeviceId, RootStartupIo io,
        TimeSpan timeout, Stopwatch clock) {

        // Records that this call created the root, so the second creation pass skips it.
        bool createdRoot = false;
        // Native validation runs only when a validator is configured. Otherwise this is
        // metadata-only mode.
        if (io.ValidateNativeRoot is not null) {
            bool preExisted = io.DirectoryExists(folderPath);
            // An established root that has vanished is reported as Removed and is not recreated.
            if (rootWasEstablished && !preExisted)
                return new(RootStartupStatus.Removed, null, null);
            if (!io.IsSafeFolderSessionPath(folderPath))
                return new(RootStartupStatus.UnsafePath, null, null);
            if (clock.Elapsed >= timeout) return new(RootStartupStatus.TimedOut, null, null);
            // A missing root is established by native materialization. Creating
            // metadata first would make the next equal decision look persisted.
            if (!preExisted) {
                io.CreateDirectory(folderPath);
                createdRoot = true;
                // The path is checked again after creation, because the new entry could resolve
                // somewhere unsafe.
                if (!io.IsSafeFolderSessionPath(folderPath))
                    return new(RootStartupStatus.UnsafePath, null, null);
            }
            var preflight = Preflight(folderPath, timeout, clock, io);
            if (preflight is not null) return preflight;
        }

        // A service path that is still dataless after materialization fails startup instead of
        // being read as a placeholder.
        foreach (var path in servicePaths) {
            if (!io.IsDataless(path)) continue;
            // iCloud placeholder hydration is startup I/O, not cancellable
            // request work; the caller-owned root gate remains held here.
            if (!io.TryMaterialize(path) || io.IsDataless(path))
                return new(RootStartupStatus.DatalessServiceState, null, null);
        }

        // Hydration can take time, so removal and safety are checked again afterwards.
        if (rootWasEstablished && !io.DirectoryExists(folderPath))
            return new(RootStartupStatus.Removed, null, null);
        if (!io.IsSafeFolderSessionPath(folderPath))
            return new(RootStartupStatus.UnsafePath, null, null);
        // Native materialization owns the missing-root case; metadata-only
        // mode, or a just-created sibling root, must be present before service.
        if (!createdRoot) io.CreateDirectory(folderPath);
        if (!io.IsSafeFolderSessionPath(folderPath))
            return new(RootStartupStatus.UnsafePath, null, null);
        var afterMaterialize = Preflight(folderPath, timeout, clock, io);
        if (afterMaterialize is not null) return afterMaterialize;
        if (!io.IsSafeFolderSessionPath(serviceRoot) || !io.IsSafeFolderSessionPath(stateRoot))
            return new(RootStartupStatus.UnsafePath, null, null);
        foreach (var dir in serviceDirectories) {
            if (!io.IsSafeFolderSessionPath(dir))
                return new(RootStartupStatus.UnsafePath, null, null);
            io.CreateDirectory(dir);
            if (!io.IsSafeFolderSessionPath(dir))
                return new(RootStartupStatus.UnsafePath, null, null);
        }
        // The device-id path is vetted before LoadOrCreateDeviceId may write it.
        if (!io.IsSafeFolderSessionPath(serviceRoot)
            || !io.IsSafeFolderSessionPath(stateRoot)
            || !io.IsSafeFolderSessionPath(Path.Combine(stateRoot, "device-id")))
            return new(RootStartupStatus.UnsafePath, null, null);
        // Set/verify the service hidden-root attribute before deriving the
        // account identity. First-run state otherwise tries to persist a new
        // device-id file inside a service root that is not yet hidden.
        io.SetHiddenServiceRoot(serviceRoot);
        // A configured id wins, and then the device-id file is neither read nor created.
        string deviceId = configuredDeviceId ?? io.LoadOrCreateDeviceId(stateRoot);
        return new(RootStartupStatus.Ready, deviceId, null);
    }

    private static RootStartupResult? Preflight(
        string folderPath, TimeSpan timeout, Stopwatch clock,
        RootStartupIo io) {
        // With no validator, preflight never reports a failure or a timeout.
        if (io.ValidateNativeRoot is null) return null;
        if (clock.Elapsed >= timeout) return new(RootStartupStatus.TimedOut, null, null);
        try {
            io.ValidateNativeRoot(folderPath);
        } catch (Win32Exception ex) when (ex.NativeErrorCode == 4395) {
            return new(RootStartupStatus.UnsafePath, null, null);
        } catch (UnsafeInboundMutationPathException) {
            return new(RootStartupStatus.UnsafePath, null, null);
        }
        // Validation itself can be slow, so the deadline is checked again after it.
        return clock.Elapsed >= timeout ? new(RootStartupStatus.TimedOut, null, null) : null;
    }
}
