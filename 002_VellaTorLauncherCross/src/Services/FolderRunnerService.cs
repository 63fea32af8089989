using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Folders;
using VellaTor.Core.Paths;
using VellaTor.Core.StorageIdentity;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Counts from one start pass: agents started, folders held back, folders another process runs.</summary>
public readonly record struct FolderProcessStartOutcome(int Started, int Deferred, int ExternallyOwned);

/// <summary>
/// Runs one VellaTor.Agent process per synced folder. It starts them with the folder, relay, member
/// and role hand-off path, stops and pauses them, keeps per-folder holds (paused, access parked,
/// not synced here) and writes the files the agent reads: the auth session in the folder's
/// service directory and the member's role hand-off.
/// Agent start: <c>--server URL --folder DIR --folder-id ID --user-id UID --device-id ID
/// --parent-pid PID --parent-created-at UTC --owner-pid PID --owner-created-at UTC --agent-instance-id ID</c>
/// (the launcher is the agent's owner: the agent stops when it exits); environment
/// VELLATOR_SERVER_URL, VELLATOR_FOLDER_ID, VELLATOR_DEVICE_ID, VELLATOR_DEVICE_NAME, VELLATOR_TOKEN,
/// VELLATOR_ROLE_HANDOFF_PATH, VELLATOR_FOLDER_KEY_PATH, VELLATOR_LAUNCHER_SETTINGS_PATH,
/// VELLATOR_ACTIVE_SYNC_ROOTS (newline separated), VELLATOR_POLL_SECONDS, VELLATOR_EXCLUDE_PATTERNS.
/// </summary>
public sealed class FolderRunnerService
{
    private sealed record Run(string FolderId, string FolderPath, Process Process, string RunId, long Generation)
    {
        public bool Stopping { get; set; }
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, Run> _runs = new(StringComparer.Ordinal);
    private readonly HashSet<string> _paused = new(StringComparer.Ordinal);
    private readonly HashSet<string> _accessParked = new(StringComparer.Ordinal);
    private readonly HashSet<string> _subscriptionDisabled = new(StringComparer.Ordinal);
    private readonly HashSet<string> _pendingStarts = new(StringComparer.Ordinal);
    // Folders a start pass held back, with the path and account generation of that pass.
    private readonly Dictionary<string, (string Path, long Generation)> _deferredStarts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _folderPaths = new(StringComparer.Ordinal);
    private readonly List<Process> _custodySurvivors = new();
    private string[] _quiescedCustodyPaths = [];
    private bool _custodyParkHeld;
    private bool _closed;
    // The account generation of the latest start; a stop of every agent is reported under it.
    private long _lastStartGeneration;

    /// <summary>Agent start, output, exit and stop, raised on the thread that saw them.</summary>
    public event Action<AgentUiEvent>? AgentUiEventReceived;

    /// <summary>
    /// A folder a start pass held back is free to start now that its hold is gone: the folder id,
    /// its path and the account generation of that pass, raised on the thread that lifted the hold.
    /// </summary>
    public event Action<string, string, long>? DeferredStartReleased;

    public bool IsRunning
    {
        get { lock (_gate) return _runs.Values.Any(r => IsAlive(r.Process)); }
    }

    public int LiveProcessCount
    {
        get { lock (_gate) return _runs.Values.Count(r => IsAlive(r.Process)); }
    }

    /// <summary>A folder was admitted for start but its agent has not been started yet.</summary>
    public bool HasPendingStart
    {
        get { lock (_gate) return _pendingStarts.Count > 0; }
    }

    public bool HasCustodySurvivor
    {
        get { lock (_gate) return _custodySurvivors.Any(IsAlive); }
    }

    public bool IsRunningFor(string folderId)
    {
        lock (_gate) return _runs.TryGetValue(folderId, out var run) && IsAlive(run.Process);
    }

    /// <summary>The root the folder's live agent runs at; null when none runs.</summary>
    public string? RunningPathFor(string folderId)
    {
        lock (_gate) return _runs.TryGetValue(folderId, out var run) && IsAlive(run.Process) ? run.FolderPath : null;
    }

    public bool IsPaused(string folderId) { lock (_gate) return _paused.Contains(folderId); }

    public bool IsAccessParked(string folderId) { lock (_gate) return _accessParked.Contains(folderId); }

    public bool IsSubscriptionDisabled(string folderId) { lock (_gate) return _subscriptionDisabled.Contains(folderId); }

    /// <summary>Pausing stops the folder's agent; resuming only lifts the hold (the next start pass starts it).</summary>
    public void SetPaused(string folderId, bool paused)
    {
        if (SetFlag(_paused, folderId, paused) && paused) StopProcessForFolder(folderId);
        if (!paused) RaiseReleasedDeferredStarts();
    }

    /// <summary>A folder whose access was lost is parked: its agent stops and does not restart.</summary>
    public void SetAccessParked(string folderId, bool parked)
    {
        if (SetFlag(_accessParked, folderId, parked) && parked) StopProcessForFolder(folderId);
        if (!parked) RaiseReleasedDeferredStarts();
    }

    /// <summary>"Not synced here": the folder stays subscribed elsewhere but no agent runs on this device.</summary>
    public void SetSubscriptionDisabled(string folderId, bool disabled)
    {
        if (SetFlag(_subscriptionDisabled, folderId, disabled) && disabled) StopProcessForFolder(folderId);
        if (!disabled) RaiseReleasedDeferredStarts();
    }

    /// <summary>A folder whose server removal was cleared is no longer parked; the next start pass starts it.</summary>
    public Task ResumeAfterServerRemovalAsync(string? folderId)
    {
        if (!string.IsNullOrWhiteSpace(folderId)) SetAccessParked(folderId, false);
        return Task.CompletedTask;
    }

    public void CancelPendingStart(string folderId) { lock (_gate) _pendingStarts.Remove(folderId); }

    /// <summary>Forgets the folder's holds and pending start (the folder was removed or re-added).</summary>
    public void ClearFolderRuntimeState(string folderId)
    {
        lock (_gate)
        {
            _paused.Remove(folderId);
            _accessParked.Remove(folderId);
            _subscriptionDisabled.Remove(folderId);
            _pendingStarts.Remove(folderId);
            _deferredStarts.Remove(folderId);
        }
    }

    /// <summary>Forgets every hold, for a sign-out or account switch. Running agents are not touched.</summary>
    public void ForgetAll()
    {
        lock (_gate)
        {
            _paused.Clear();
            _accessParked.Clear();
            _subscriptionDisabled.Clear();
            _pendingStarts.Clear();
            _deferredStarts.Clear();
        }
    }

    /// <summary>
    /// Starts an agent for each folder that has none. Folders paused, parked, not synced here,
    /// waiting for the upload budget or held by a custody park are deferred; a folder whose
    /// agent lock another process holds counts as externally owned.
    /// </summary>
    public FolderProcessStartOutcome StartProcessesWithOutcome(
        IReadOnlyList<FolderEntry> folders,
        string serverUrl,
        string accessToken,
        int pollSeconds,
        string excludes,
        string deviceId,
        string? deviceName,
        string? ownerUserId,
        string extraArguments,
        Action<string> log,
        long accountGeneration)
    {
        int started = 0, deferred = 0, external = 0;
        _lastStartGeneration = accountGeneration;
        var activeRoots = string.Join('\n', folders.Select(f => f.LocalPath));
        foreach (var folder in folders)
        {
            lock (_gate)
            {
                if (_closed) break;
                if (_runs.TryGetValue(folder.FolderId, out var existing) && IsAlive(existing.Process)) continue;
                if (IsHeld(folder.FolderId))
                {
                    _deferredStarts[folder.FolderId] = (folder.LocalPath, accountGeneration);
                    deferred++;
                    continue;
                }
                _pendingStarts.Add(folder.FolderId);
            }
            NoteFolderPath(folder.FolderId, folder.LocalPath);
            if (IsLockHeldElsewhere(folder.LocalPath))
            {
                CancelPendingStart(folder.FolderId);
                external++;
                log($"Folder '{folder.DisplayName}' is already synced by another VellaTor process; not starting a second agent.");
                continue;
            }
            if (TryStart(folder, serverUrl, accessToken, pollSeconds, excludes, deviceId, deviceName, ownerUserId,
                    extraArguments, activeRoots, log, accountGeneration))
                started++;
            else
                deferred++;
        }
        return new FolderProcessStartOutcome(started, deferred, external);
    }

    private bool TryStart(FolderEntry folder, string serverUrl, string accessToken, int pollSeconds, string excludes,
        string deviceId, string? deviceName, string? ownerUserId, string extraArguments, string activeRoots,
        Action<string> log, long generation)
    {
        var runId = Guid.NewGuid().ToString("N");
        using var self = Process.GetCurrentProcess();
        var selfPid = self.Id.ToString(CultureInfo.InvariantCulture);
        var selfCreatedAt = Quote(self.StartTime.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture));
        var arguments = string.Join(' ',
            "--server", Quote(serverUrl),
            "--folder", Quote(folder.LocalPath),
            "--folder-id", Quote(folder.FolderId),
            "--device-id", Quote(deviceId),
            "--parent-pid", selfPid,
            "--parent-created-at", selfCreatedAt,
            "--owner-pid", selfPid,
            "--owner-created-at", selfCreatedAt,
            "--agent-instance-id", AgentInstanceIdFor(folder));
        if (!string.IsNullOrWhiteSpace(ownerUserId)) arguments += " --user-id " + Quote(ownerUserId);
        if (!string.IsNullOrWhiteSpace(extraArguments)) arguments += " " + extraArguments;

        var info = AgentProcessFactory.BuildStartInfo(arguments);
        if (info is null)
        {
            CancelPendingStart(folder.FolderId);
            log("VellaTor.Agent executable not found — folder '" + folder.DisplayName + "' not started.");
            return false;
        }
        var env = info.Environment;
        env["VELLATOR_SERVER_URL"] = serverUrl;
        env["VELLATOR_FOLDER_ID"] = folder.FolderId;
        env["VELLATOR_DEVICE_ID"] = deviceId;
        if (!string.IsNullOrWhiteSpace(deviceName)) env["VELLATOR_DEVICE_NAME"] = deviceName;
        if (!string.IsNullOrWhiteSpace(accessToken)) env["VELLATOR_TOKEN"] = accessToken;
        env["VELLATOR_ROLE_HANDOFF_PATH"] = GetFolderRoleHandoffPath(folder.FolderId);
        env["VELLATOR_FOLDER_KEY_PATH"] = GetFolderKeyHandoffPath(folder.FolderId);
        env["VELLATOR_LAUNCHER_SETTINGS_PATH"] = Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), "launcher-settings.json");
        env["VELLATOR_ACTIVE_SYNC_ROOTS"] = activeRoots;
        env["VELLATOR_POLL_SECONDS"] = Math.Max(1, pollSeconds).ToString(CultureInfo.InvariantCulture);
        env["VELLATOR_EXCLUDE_PATTERNS"] = excludes ?? string.Empty;

        var process = new Process { StartInfo = info, EnableRaisingEvents = true };
        var run = new Run(folder.FolderId, folder.LocalPath, process, runId, generation);
        process.OutputDataReceived += (_, e) => OnLine(run, e.Data, critical: false, log);
        process.ErrorDataReceived += (_, e) => OnLine(run, e.Data, critical: true, log);
        process.Exited += (_, _) => Raise(run, AgentUiEventKind.Exited, "exit code " + SafeExitCode(process), false);
        try
        {
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            CancelPendingStart(folder.FolderId);
            process.Dispose();
            log($"Agent for '{folder.DisplayName}' failed to start ({ex.GetType().Name}).");
            DiagLog.Warn("AGENT", "start failed folder=" + folder.FolderId + ": " + ex.Message);
            return false;
        }
        lock (_gate)
        {
            _pendingStarts.Remove(folder.FolderId);
            _deferredStarts.Remove(folder.FolderId);
            _runs[folder.FolderId] = run;
        }
        DiagLog.Ok("AGENT", $"started pid={process.Id} folder={folder.FolderId}");
        Raise(run, AgentUiEventKind.Started, null, false);
        return true;
    }

    /// <summary>
    /// The agent instance id of a folder: the same on every start of this folder at this path, so
    /// the agent's local state keyed by it outlives launcher restarts (a run's own id is RunId).
    /// </summary>
    internal static string AgentInstanceIdFor(FolderEntry folder)
    {
        var key = folder.FolderId + "\n" + Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder.LocalPath));
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..32];
    }

    private void OnLine(Run run, string? line, bool critical, Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        log(critical ? "agent ERR: " + line : line);
        Telemetry.IngestAgentLine(line);
        Raise(run, critical ? AgentUiEventKind.Error : AgentUiEventKind.Output, line, critical);
    }

    private void Raise(Run run, AgentUiEventKind kind, string? line, bool critical)
        => AgentUiEventReceived?.Invoke(new AgentUiEvent
        {
            Kind = kind,
            FolderId = run.FolderId,
            RunId = run.RunId,
            Line = line,
            Critical = critical,
            Manual = run.Stopping,
            AccountGeneration = run.Generation,
            ObservedUtc = DateTimeOffset.UtcNow,
            SourcePath = run.FolderPath,
        });

    /// <summary>Stops the folder's agent (kills its process tree) and forgets its run.</summary>
    public void StopProcessForFolder(string folderId)
    {
        Run? run;
        lock (_gate)
        {
            _pendingStarts.Remove(folderId);
            if (!_runs.Remove(folderId, out run)) return;
            run.Stopping = true;
        }
        Raise(run, AgentUiEventKind.Stopping, null, false);
        Kill(run.Process);
    }

    /// <summary>
    /// Stops every agent. <paramref name="stopSyncAfter"/> also announces that sync is off;
    /// <paramref name="cancelPendingStart"/> drops starts admitted but not yet running.
    /// </summary>
    public void StopProcesses(bool stopSyncAfter = true, bool cancelPendingStart = false)
    {
        string[] ids;
        lock (_gate)
        {
            ids = _runs.Keys.ToArray();
            if (cancelPendingStart) _pendingStarts.Clear();
        }
        foreach (var id in ids) StopProcessForFolder(id);
        if (stopSyncAfter)
            AgentUiEventReceived?.Invoke(new AgentUiEvent { Kind = AgentUiEventKind.AllStopped, Manual = true, AccountGeneration = _lastStartGeneration, ObservedUtc = DateTimeOffset.UtcNow });
    }

    /// <summary>Stops every agent and waits for their processes to exit.</summary>
    public async Task StopAsync()
    {
        Process[] processes;
        lock (_gate) processes = _runs.Values.Select(r => r.Process).ToArray();
        StopProcesses();
        foreach (var process in processes) await WaitExitAsync(process, CancellationToken.None);
    }

    /// <summary>
    /// Stops one folder's agent and waits for it to exit. With <paramref name="allowJoinTimeout"/>
    /// the wait gives up after <see cref="StopJoinTimeout"/> (the process was killed regardless).
    /// </summary>
    public async Task StopAsync(string folderId, string reason, bool allowJoinTimeout = false)
    {
        Process? process;
        lock (_gate) process = _runs.TryGetValue(folderId, out var run) ? run.Process : null;
        DiagLog.Step("AGENT", $"stop folder={folderId} reason={reason}");
        StopProcessForFolder(folderId);
        if (process is null) return;
        using var cts = allowJoinTimeout ? new CancellationTokenSource(StopJoinTimeout) : new CancellationTokenSource();
        await WaitExitAsync(process, cts.Token);
    }

    /// <summary>How long a stop that allows a join timeout waits for the agent to exit.</summary>
    public static readonly TimeSpan StopJoinTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Waits until no agent process of this runner is alive, or the timeout passes. True when none is.</summary>
    public async Task<bool> WaitForExitAsync(TimeSpan timeout)
    {
        Process[] processes;
        lock (_gate) processes = _runs.Values.Select(r => r.Process).Concat(_custodySurvivors).ToArray();
        using var cts = timeout == Timeout.InfiniteTimeSpan ? new CancellationTokenSource() : new CancellationTokenSource(timeout);
        foreach (var process in processes)
            if (!await WaitExitAsync(process, cts.Token)) return false;
        return true;
    }

    /// <summary>Drops runs whose agent has exited; their folders can start again.</summary>
    public void ReapExitedProcesses()
    {
        lock (_gate)
        {
            foreach (var run in _runs.Values.Where(r => !IsAlive(r.Process)).ToArray())
            {
                _runs.Remove(run.FolderId);
                run.Process.Dispose();
            }
            _custodySurvivors.RemoveAll(p => !IsAlive(p));
        }
    }

    /// <summary>Records where a configured folder lives, so its agent lock can be checked by id.</summary>
    public void NoteFolderPath(string folderId, string localPath)
    {
        lock (_gate) _folderPaths[folderId] = localPath;
    }

    /// <summary>Another process (an agent not started here) holds the folder's agent lock.</summary>
    public bool IsExternallyOwnedFor(string folderId)
    {
        string? path;
        lock (_gate)
        {
            if (_runs.ContainsKey(folderId) || !_folderPaths.TryGetValue(folderId, out path)) return false;
        }
        return IsLockHeldElsewhere(path);
    }

    private static bool IsLockHeldElsewhere(string folderPath)
    {
        var lockPath = Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderPath), "state", "agent.lock");
        if (!File.Exists(lockPath)) return false;
        try
        {
            using var probe = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    /// <summary>Agents running now, for the custody hand-off (pid + start time, never a reused pid).</summary>
    public MacCustodyProcessIdentity[] CaptureCustodyProcesses()
    {
        lock (_gate)
            return _runs.Values.Where(r => IsAlive(r.Process)).Select(r =>
                new MacCustodyProcessIdentity(r.Process.Id, r.Process.StartTime.ToUniversalTime(), r.FolderPath)).ToArray();
    }

    /// <summary>
    /// Stops the agents of <paramref name="folderPaths"/> (all when empty) and waits for them to exit.
    /// True only when every one exited before cancellation; the quiesced paths are kept for the hand-off.
    /// </summary>
    public async Task<bool> QuiesceForCustodyAsync(CancellationToken cancellationToken, IReadOnlyCollection<string> folderPaths)
    {
        Run[] runs;
        lock (_gate)
            runs = _runs.Values.Where(r => folderPaths.Count == 0
                || folderPaths.Any(p => string.Equals(Path.GetFullPath(p), Path.GetFullPath(r.FolderPath), StringComparison.OrdinalIgnoreCase))).ToArray();
        foreach (var run in runs) StopProcessForFolder(run.FolderId);
        foreach (var run in runs)
            if (!await WaitExitAsync(run.Process, cancellationToken)) return false;
        lock (_gate)
            _quiescedCustodyPaths = folderPaths.Count == 0 ? runs.Select(r => r.FolderPath).ToArray() : folderPaths.ToArray();
        return true;
    }

    public string[] CaptureQuiescedCustodyFolderPaths() { lock (_gate) return _quiescedCustodyPaths.ToArray(); }

    /// <summary>Holds every start until <see cref="ReleaseCustodyParkHold"/> (local stores are moving).</summary>
    public void HoldCustodyPark() { lock (_gate) _custodyParkHeld = true; }

    public void ReleaseCustodyParkHold()
    {
        lock (_gate) _custodyParkHeld = false;
        RaiseReleasedDeferredStarts();
    }

    /// <summary>
    /// Takes the custody park hold and stops every agent, waiting up to <paramref name="budget"/>.
    /// Agents still alive then are kept as survivors. True when all exited in time.
    /// </summary>
    public async Task<bool> PauseForCustodyParkAsync(TimeSpan budget)
    {
        Process[] processes;
        lock (_gate)
        {
            _custodyParkHeld = true;
            processes = _runs.Values.Select(r => r.Process).ToArray();
        }
        StopProcesses(stopSyncAfter: false);
        using var cts = new CancellationTokenSource(budget);
        var survivors = new List<Process>();
        foreach (var process in processes)
            if (!await WaitExitAsync(process, cts.Token)) survivors.Add(process);
        lock (_gate) _custodySurvivors.AddRange(survivors);
        return survivors.Count == 0;
    }

    /// <summary>Waits until every custody survivor exited, polling; stops early when <paramref name="abandon"/> says so.</summary>
    public async Task WaitForCustodySurvivorsExitAsync(Func<bool> abandon)
    {
        while (HasCustodySurvivor && !abandon()) await Task.Delay(250);
        lock (_gate) _custodySurvivors.RemoveAll(p => !IsAlive(p));
    }

    /// <summary>Stops everything for good; later start passes do nothing.</summary>
    public void Close()
    {
        lock (_gate) _closed = true;
        StopProcesses(stopSyncAfter: false);
    }

    // Under _gate: a hold keeps the folder from starting (paused, parked, not synced here, a custody
    // park, the upload budget not ready).
    private bool IsHeld(string folderId)
        => _paused.Contains(folderId) || _accessParked.Contains(folderId)
           || _subscriptionDisabled.Contains(folderId) || _custodyParkHeld
           || !AgentProcessFactory.UploadBudgetReady;

    /// <summary>Raises <see cref="DeferredStartReleased"/> once for each held-back folder no hold keeps any longer.</summary>
    private void RaiseReleasedDeferredStarts()
    {
        List<(string FolderId, string Path, long Generation)> released;
        lock (_gate)
        {
            released = _deferredStarts.Where(d => !IsHeld(d.Key)).Select(d => (d.Key, d.Value.Path, d.Value.Generation)).ToList();
            foreach (var folder in released) _deferredStarts.Remove(folder.FolderId);
        }
        foreach (var folder in released) DeferredStartReleased?.Invoke(folder.FolderId, folder.Path, folder.Generation);
    }

    private bool SetFlag(HashSet<string> set, string folderId, bool on)
    {
        lock (_gate) return on ? set.Add(folderId) : set.Remove(folderId);
    }

    // ---- files the agent reads ----

    /// <summary>The member's role hand-off for a folder, in the launcher profile: role-handoffs/&lt;id&gt;.json.</summary>
    public static string GetFolderRoleHandoffPath(string folderId)
        => Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), "role-handoffs", SafeFileName(folderId) + ".json");

    /// <summary>The folder key hand-off for a folder, in the launcher profile: folder-keys/&lt;id&gt;.key.</summary>
    public static string GetFolderKeyHandoffPath(string folderId)
        => Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), "folder-keys", SafeFileName(folderId) + ".key");

    /// <summary>Publishes the role the relay reported for this member.</summary>
    public static bool TryPublishAuthoritativeRole(string path, string folderId, string? userId, string? role)
        => !string.IsNullOrWhiteSpace(userId) && !string.IsNullOrWhiteSpace(role)
           && FolderRoleHandoff.TryWrite(path, folderId, userId, role);

    /// <summary>The creator of a folder owns it: published before its agent first starts.</summary>
    public static bool TryPublishCreatedFolderOwnerRole(string path, string folderId, string? userId)
        => TryPublishAuthoritativeRole(path, folderId, userId, "owner");

    /// <summary>
    /// Publishes the member's role from a member list the relay returned. A list without the member
    /// publishes nothing (the last authoritative role stays).
    /// </summary>
    public static bool TryPublishAuthoritativeRoleSnapshot(string path, string folderId, string? userId, IEnumerable<FolderMemberDto>? members)
    {
        if (members is null || string.IsNullOrWhiteSpace(userId)) return false;
        var mine = members.FirstOrDefault(m => string.Equals(m.FolderId, folderId, StringComparison.Ordinal)
                                               && string.Equals(m.UserId, userId.Trim(), StringComparison.OrdinalIgnoreCase));
        return mine is not null && TryPublishAuthoritativeRole(path, folderId, userId, mine.Role);
    }

    /// <summary>
    /// Writes the agent auth session into the folder's service directory (state/auth-session.json),
    /// atomically, as the agent reads it.
    /// </summary>
    public static void WriteAgentAuthSessionToRoot(
        string root, string accessToken, DateTimeOffset accessTokenExpiresAtUtc, string refreshToken,
        DateTimeOffset refreshTokenExpiresAtUtc, string? deviceId, string? ownerUserId, string? serverUrl)
    {
        var session = new AgentAuthSessionFile(accessToken, accessTokenExpiresAtUtc, refreshToken,
            refreshTokenExpiresAtUtc, deviceId, ownerUserId, serverUrl);
        var path = AgentAuthSessionPath(root);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (!FolderSessionPathSafety.TryWriteAtomicFile(path, JsonSerializer.Serialize(session)))
            throw new IOException("The agent auth session could not be written under " + root + ".");
    }

    /// <summary>The agent auth session of a folder root, or null when it is missing or unreadable.</summary>
    public static AgentAuthSessionFile? ReadAgentAuthSessionFileFromRoot(string root)
    {
        var path = AgentAuthSessionPath(root);
        if (!FolderSessionPathSafety.TryReadTextFile(path, out var text)) return null;
        try
        {
            return JsonSerializer.Deserialize<AgentAuthSessionFile>(text);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Full local roots of the configured folders, except <paramref name="excludeFolderId"/>'s.</summary>
    public static IReadOnlyList<string> ClaimedRootPaths(IEnumerable<FolderEntry> folders, string? excludeFolderId)
        => folders.Where(f => !string.Equals(f.FolderId, excludeFolderId, StringComparison.Ordinal)
                              && !string.IsNullOrWhiteSpace(f.LocalPath))
            .Select(f => Path.TrimEndingDirectorySeparator(Path.GetFullPath(f.LocalPath)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static string AgentAuthSessionPath(string root)
        => Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(root), "state", "auth-session.json");

    private static string SafeFileName(string folderId)
    {
        var invalid = Path.GetInvalidFileNameChars();
        return new string(folderId.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
    }

    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    private static bool IsAlive(Process process)
    {
        try { return !process.HasExited; }
        catch (InvalidOperationException) { return false; }
    }

    private static string SafeExitCode(Process process)
    {
        try { return process.ExitCode.ToString(CultureInfo.InvariantCulture); }
        catch (InvalidOperationException) { return "?"; }
    }

    private static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
    }

    private static async Task<bool> WaitExitAsync(Process process, CancellationToken ct)
    {
        try
        {
            await process.WaitForExitAsync(ct);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return true;
        }
    }
}
