using System.Text.Json;
using VellaTor.Agent;
using VellaTor.Core;
using VellaTor.Core.FolderLifecycle;
using VellaTor.Core.Paths;
using VellaTor.Core.Volume;

/// <summary>
/// Startup steps of the folder daemon: the folder and its run lock, the maintenance-only hold,
/// the Fk8 apply snapshot, the legacy connection-generation import, the folder listing, and the
/// local signal files the idle loop watches.
/// </summary>
internal partial class Program
{
    /// <summary>A held lock file; released when the run ends.</summary>
    internal sealed class HeldLockFile(FileStream stream) : IDisposable
    {
        /// <summary>The open lock file: the instance lease start-up recovery runs under.</summary>
        public FileStream Stream => stream;

        public void Release() => stream.Dispose();

        public void Dispose() => Release();
    }

    /// <summary>Opens path exclusively (FileShare.None) and writes this process id into it; null
    /// when another process holds it.</summary>
    private static HeldLockFile? TryHoldLockFile(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            stream.SetLength(0);
            using (var writer = new StreamWriter(stream, leaveOpen: true))
                writer.WriteLine(Environment.ProcessId);
            stream.Flush(flushToDisk: true);
            return new HeldLockFile(stream);
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>The folder's run lock (state/agent.lock in its service directory), or null while
    /// another process syncs this folder.</summary>
    internal static HeldLockFile? TryAcquireSyncFolderRunLock(string rootFolder)
        => TryHoldLockFile(Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "state", "agent.lock"));

    /// <summary>
    /// VELLATOR_STARTUP_HOLD_LOCK names a lock file the launcher uses to run one maintenance-only
    /// startup; the run holds it until startup maintenance ends. Null when no hold is asked for or
    /// another process holds it.
    /// </summary>
    internal static HeldLockFile? ResolveStartupHoldLock()
        => ReadEnv("VELLATOR_STARTUP_HOLD_LOCK") is { } path ? TryHoldLockFile(path) : null;

    /// <summary>False when the sync folder is missing: it is reported removed and not created
    /// again (the launcher makes a new folder's root before it starts the agent, and never brings
    /// back an established one that was moved away or deleted).</summary>
    internal static Task<bool> EnsureSyncFolderExistsOrReportAsync(string rootFolder, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!SyncRootGuard.RootIsGone(rootFolder)) return Task.FromResult(true);
        Console.WriteLine($"[sync][REMOVED] reason=SYNC_FOLDER_REMOVED Sync root missing ({VellaTor.Core.Sync.LogValue.Escape(rootFolder)}); stopping sync for this folder.");
        return Task.FromResult(false);
    }

    /// <summary>The arguments that identify this owner instance to restage harnesses and owner
    /// test hooks: instance id, owner pid, folder and device.</summary>
    internal static string[] BuildRestageInstanceMetadataArgs(string[] args)
    {
        var metadata = new List<string>();
        foreach (var name in new[] { "--agent-instance-id", "--owner-pid", "--owner-created-at", "--folder-id", "--device-id" })
            if (Arg(args, name) is { } value) metadata.AddRange([name, value]);
        return metadata.ToArray();
    }

    private static string Fk8ApplySnapshotDirectory(string rootFolder)
        => Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "state", "fk8-apply");

    /// <summary>Drops every queued Fk8 apply snapshot of the folder (a partition reset starts
    /// over).</summary>
    internal static void DeleteFolderServerPartitionFk8ApplySnapshot(string rootFolder)
    {
        var directory = Fk8ApplySnapshotDirectory(rootFolder);
        if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true);
    }

    /// <summary>Queues the server-accepted apply snapshot of a folder (written atomically, one
    /// file per folder id) for the next run to apply.</summary>
    internal static void EnqueueFk8ServerAcceptedApplySnapshot<TSnapshot>(string rootFolder, string folderId, TSnapshot snapshot)
    {
        var path = Path.Combine(Fk8ApplySnapshotDirectory(rootFolder), Uri.EscapeDataString(folderId) + ".json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!FolderSessionPathSafety.TryWriteAtomicFile(path, JsonSerializer.Serialize(snapshot, JsonSerializerOptions.Web)))
            throw new IOException("Refusing unsafe apply-snapshot path.");
    }

    /// <summary>
    /// Folders set up before connection contexts lived beside the cache kept theirs in the
    /// service directory's state folder. A legacy context of the same folder and account is
    /// copied beside the cache and its generation returned; null when there is none.
    /// </summary>
    internal static long? ImportFk10LegacyConfigurationGeneration(string[] args, string? folderId, string? deviceId, string serverUrl, string rootFolder, string? cachePath, string? userId, LocalStateStore localStateStore)
    {
        var legacyDirectory = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(rootFolder), "state");
        var legacy = LocalConnectionContext.Persisted(legacyDirectory);
        if (legacy is null || string.IsNullOrWhiteSpace(cachePath)
            || (folderId is not null && legacy.FolderId is not null && legacy.FolderId != folderId)
            || (userId is not null && legacy.UserId is not null && legacy.UserId != userId))
            return null;
        Directory.CreateDirectory(cachePath);
        File.Copy(Path.Combine(legacyDirectory, LocalConnectionContext.FileName), Path.Combine(cachePath, LocalConnectionContext.FileName), overwrite: true);
        Console.WriteLine("[sync] Imported the legacy connection generation " + legacy.Generation + ".");
        return legacy.Generation;
    }

    /// <summary>The requested folder among the listed ones (by id, and belonging to or shared with
    /// the user when one is known).</summary>
    internal static bool TryGetRequestedFolder(SelectedFolder[] sessions, string folderId, string? userId, out SelectedFolder? folder)
    {
        folder = sessions.FirstOrDefault(s => string.Equals(s.FolderId, folderId, StringComparison.Ordinal)
            && (string.IsNullOrWhiteSpace(userId) || s.UserId == userId || s.Role is not null));
        return folder is not null;
    }

    /// <summary>The folder lives on volumes: its listing comes from the first volume (or replica)
    /// that names a server, else from the configured relay.</summary>
    internal static Task<RelayFolderSessionsClient> ResolveServersClientForSelectedFolderAsync(string serverUrl, HttpClient httpClient, string folderId, long applicationId, IReadOnlyList<SelectedFolderVolume> volumes)
    {
        var volumeServer = volumes.Select(v => v.ServerUrl).Concat(volumes.SelectMany(v => v.Replicas ?? []).Select(r => r.ServerUrl))
            .FirstOrDefault(url => !string.IsNullOrWhiteSpace(url));
        return Task.FromResult(new RelayFolderSessionsClient(volumeServer ?? serverUrl, httpClient, null));
    }

    /// <summary>VELLATOR_PROGRESS_SCAN_HARNESS=1: the conflict poll runs its scans in the progress
    /// harness mode.</summary>
    internal static bool IsProgressScanHarnessMode() => ReadEnv("VELLATOR_PROGRESS_SCAN_HARNESS") == "1";

    /// <summary>The stop file of the relay upload pause: while it exists uploads stay paused.</summary>
    internal static string RelayUploadPauseStopPath() => Path.Combine(CoreProductConstants.LocalData.StateRoot, "relay-upload-pause.stop");

    /// <summary>The relay upload pause as this machine recorded it; a state file that cannot be
    /// read counts as no pause, so an unreadable signal never holds a boundary wait.</summary>
    internal static RelayUploadPause.State QuiesceReadUnavailableRelayUploadPauseSignals()
        => RelayUploadPause.Read(Path.Combine(CoreProductConstants.LocalData.StateRoot, CoreProductConstants.RelayUploadPauseStateFileName));

    /// <summary>The owner inbox of relay upload pause signals (resume / discard).</summary>
    internal static string RelayUploadPauseSignalInbox() => Path.Combine(CoreProductConstants.LocalData.StateRoot, "relay-upload-pause-signals");

    /// <summary>The inbox of server-authoritative incoming-work signals.</summary>
    internal static string RelayIncomingWorkSignalInbox() => Path.Combine(CoreProductConstants.LocalData.StateRoot, "relay-incoming-work-signals");

    /// <summary>Where a signal consumer keeps its checkpoint (agents/signal-consumers/NAME); null
    /// when local data storage is not configured.</summary>
    internal static string? OptionalSignalInboxStateDirectory(string consumerName)
    {
        try
        {
            return Path.Combine(CoreProductConstants.AgentsDir.FullPath, "signal-consumers", consumerName);
        }
        catch (InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// Runs the idle wait, but returns as soon as the user edits the workspace (a change under the
    /// folder outside its service files) or the agent is stopped, so the next pass starts at once.
    /// </summary>
    internal static async Task WaitForRestageOrWorkspaceEditAsync(Func<Task> idleWait, string serverUrl, HttpClient httpClient, LocalStateStore localStateStore, string folderId, string? agentInstanceId, string deviceId, string folderPath, CancellationToken cancellationToken, CancellationToken idleToken)
    {
        var edited = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var watcher = new FileSystemWatcher(folderPath) { IncludeSubdirectories = true };
        FileSystemEventHandler onChange = (_, e) =>
        {
            if (TryGetRelativePath(folderPath, e.FullPath, out var relativePath) && !IsInternalSyncPath(relativePath))
                edited.TrySetResult();
        };
        watcher.Created += onChange;
        watcher.Changed += onChange;
        watcher.Deleted += onChange;
        watcher.Renamed += (sender, e) => onChange(sender, e);
        watcher.EnableRaisingEvents = true;
        var wait = idleWait();
        // A stop ends the wait quietly; the next pass sees the cancellation and shuts down.
        await Task.WhenAny(wait, edited.Task, Task.Delay(Timeout.Infinite, cancellationToken));
    }

    /// <summary>A local store that failed its openability check: a status line names the store
    /// (file name only) and why; the notice keeps the reason kind, never the path.</summary>
    internal static void ReportEncryptedStoreStartupFailure(EncryptedStoreStartupFailure failure)
    {
        AppConsoleRenderer.WriteStatus($"Local store {Path.GetFileName(failure.StorePath)} could not be opened at startup ({failure.Reason}); sync continues without it.");
        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice("Local store failed its startup openability check: " + failure.Reason, "agent-startup", ["agent-store-startup-unopenable"]);
    }

    /// <summary>
    /// Enrols this device's connection for the folder and stamps the connection context beside
    /// the cache. With a bootstrap token (VELLATOR_BOOTSTRAP_TOKEN) the user and folder are first
    /// created at the relay. A context for another account or folder (or none) is replaced by one a
    /// generation further: the connection is then seeded. With auto backup the cache database and
    /// the agent configuration are copied into the agent's claim directory. A signed-in session
    /// emits the account banner; without a session nothing is enrolled.
    /// </summary>
    internal static async Task<(bool ConnectionSeeded, bool SessionBannerEmitted)> EnrollAndStampConnectionContextAsync(
        bool autoBackupEnabled,
        string backupPath,
        string serverUrl,
        HttpClient httpClient,
        AgentAuthSession? session,
        string backupDatabasePath,
        string cachePath,
        string? authSessionPath,
        string? folderId,
        string? deviceId,
        string? userId,
        LocalDataPaths childAgentPaths)
    {
        if (session is null) return (false, false);
        if (ReadEnv("VELLATOR_BOOTSTRAP_TOKEN") is { } bootstrapToken && userId is not null && folderId is not null)
        {
            // Only the bootstrap token may authenticate these calls: a client without the session's bearer.
            using var bootstrapClient = CreateHttpClient(null);
            await EnsureUserAndFolderExistAsync(bootstrapClient, serverUrl, bootstrapToken, userId, folderId, deviceId ?? session.DeviceId, CancellationToken.None);
        }
        var previous = LocalConnectionContext.Persisted(cachePath);
        var seeded = previous is null || previous.UserId != userId || previous.FolderId != folderId;
        var current = seeded ? new LocalConnectionContext((previous?.Generation ?? 0) + 1, userId, folderId, DateTimeOffset.UtcNow) : previous!;
        if (seeded)
        {
            Directory.CreateDirectory(cachePath);
            if (!FolderSessionPathSafety.TryWriteAtomicFile(Path.Combine(cachePath, LocalConnectionContext.FileName), JsonSerializer.Serialize(current, JsonSerializerOptions.Web)))
                throw new IOException("Refusing unsafe connection-context path.");
        }
        if (autoBackupEnabled)
        {
            Directory.CreateDirectory(childAgentPaths.RootPath);
            var database = Path.Combine(cachePath, CoreProductConstants.LocalData.LocalStateDatabaseFileName);
            if (File.Exists(database)) File.Copy(database, backupDatabasePath, overwrite: true);
            FolderSessionPathSafety.TryWriteAtomicFile(backupPath, JsonSerializer.Serialize(
                new { serverUrl, folderId, deviceId, userId, authSessionPath, generation = current.Generation }, JsonSerializerOptions.Web));
        }
        return (seeded, true);
    }

    /// <summary>Startup found no persisted control checkpoint of this channel (the current one
    /// holds only the relay's confirmed epoch): reported once, sync continues from that epoch.</summary>
    internal static void ReportRecoveryCheckpointWarnings()
    {
        if (ConnectionControlCheckpoint.Current is null or { ChannelId: "" })
            AppConsoleRenderer.WriteSecondaryWarning("No connection control checkpoint was recovered for this channel; continuing from the relay's confirmed epoch (control_checkpoint=fresh).");
    }

    /// <summary>
    /// Moves this process's owner-signal cursor to the newest sequence now in the owner
    /// session-signal inbox (--owner-session-signals; JSON lines with a "sequence"), so signals
    /// recorded before this start are not replayed. Nothing happens without an inbox.
    /// </summary>
    internal static async Task EstablishOwnerSignalStartBaselineAsync(string reason)
    {
        var inbox = Arg(Environment.GetCommandLineArgs(), CoreProductConstants.FlagOwnerSessionSignals);
        if (inbox is null || !File.Exists(inbox)) return;
        long newest = 0;
        foreach (var line in await File.ReadAllLinesAsync(inbox))
        {
            try
            {
                using var signal = JsonDocument.Parse(line);
                if (signal.RootElement.TryGetProperty("sequence", out var sequence) && sequence.TryGetInt64(out var value))
                    newest = Math.Max(newest, value);
            }
            catch (JsonException)
            {
            }
        }
        var stateDirectory = CoreProductConstants.AgentsDir.FullPath;
        Directory.CreateDirectory(stateDirectory);
        await File.WriteAllTextAsync(SignalCursorPath(stateDirectory, inbox), newest.ToString(System.Globalization.CultureInfo.InvariantCulture));
        Console.WriteLine($"[sync][OWNER] owner-signal start baseline at sequence {newest} ({reason}).");
    }

    /// <summary>Where conflict copies of a folder are stashed: per folder id (default without
    /// one) under the folder's conflict stash.</summary>
    internal static string ResolveConflictStashRoot(string? folderId, SyncStatePaths statePaths)
        => Path.Combine(statePaths.ConflictStashRoot, string.IsNullOrWhiteSpace(folderId) ? "default" : Uri.EscapeDataString(folderId));
}
