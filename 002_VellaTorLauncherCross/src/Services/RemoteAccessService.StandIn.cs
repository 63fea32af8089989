// Stand-in for the remote-access side the launcher would drive (making this device reachable, and
// loopback SSH tunnels to other devices). Nothing here commands another machine: the listener is
// announced to the relay with this machine's login name and runs the agent in folder-browse mode with
// remote access enabled (it answers this device's browse jobs: shared folders and the approved browse
// roots); a tunnel runs the agent in remote-connect mode on a loopback port (it carries the bytes through
// the relay) and is checked against the relay's /remote/info.
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>A device's open tunnel: its loopback port, the target's login name, the ssh command and the target's last checked state.</summary>
internal sealed record RemoteTunnelState(
    string DeviceId,
    int LocalPort,
    string? SshUsername,
    string SshCommand,
    RemoteTargetAvailability Availability);

/// <summary>How opening a remote viewer ended.</summary>
internal sealed record RemoteAccessViewerResult(RemoteAccessOutcome Outcome, string? DetailKey = null);

internal sealed partial class RemoteAccessService
{
    private const string UsernamePlaceholder = "REMOTE_USERNAME";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly object _gate = new();
    private readonly Dictionary<string, RemoteTunnelState> _tunnels = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Process> _viewers = new(StringComparer.Ordinal);
    private long _startGeneration;
    private long _connectGeneration;
    private Action<RemoteBrowseListenerStatus>? _report;
    private (string BindBase, string? DeviceId, string? SessionPath, string? BrowseRoots)? _listener;
    private string? _listenerToken;
    private string? _lastTunnelDeviceId;
    private bool _startRequestOpen;
    private long _announcing;
    private Process? _agent;
    private readonly Dictionary<string, Process> _tunnelAgents = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The listener's agent ended while it was the running listener; the argument is the status it leaves.</summary>
    public event Action<RemoteBrowseListenerStatus>? ListenerExitedUnexpectedly;

    /// <summary>A tunnel opened, or its port, login name or target state changed.</summary>
    public event EventHandler<RemoteTunnelStateChangedEventArgs>? TunnelStateChanged;

    /// <summary>A tunnel closed; the argument is its device id.</summary>
    public event EventHandler<string>? TunnelClosed;

    public bool IsRunning { get { lock (_gate) return _listener is not null && _agent is { HasExited: false }; } }

    /// <summary>A start request is open, or a listener announcement it made has not been answered yet.</summary>
    public bool IsStartInFlight => _startRequestOpen || Interlocked.Read(ref _announcing) > 0;

    public bool HasOpenTunnels { get { lock (_gate) return _tunnels.Count > 0; } }

    /// <summary>The ssh command of the tunnel opened or checked last, empty when none is open.</summary>
    public string WaitingCommand
    {
        get
        {
            lock (_gate)
                return _lastTunnelDeviceId is not null && _tunnels.TryGetValue(_lastTunnelDeviceId, out var tunnel)
                    ? tunnel.SshCommand
                    : string.Empty;
        }
    }

    // ---- listener start requests: one monotone generation, so an older request's status never lands.

    public long BeginStartRequest(Action<RemoteBrowseListenerStatus> report)
    {
        _report = report;
        _startRequestOpen = true;
        return Interlocked.Increment(ref _startGeneration);
    }

    public bool IsCurrentStartRequest(long generation) => Interlocked.Read(ref _startGeneration) == generation;

    public void ReportStartState(long generation, RemoteBrowseListenerStatus status)
    {
        if (IsCurrentStartRequest(generation))
            _report?.Invoke(status);
    }

    public void CompleteStartRequest(long generation)
    {
        if (IsCurrentStartRequest(generation))
            _startRequestOpen = false;
    }

    /// <summary>
    /// Makes this device reachable: announces the listener (and this machine's login name) to the
    /// relay. A listener already up on the same configuration is kept unless <paramref name="forceRestart"/>.
    /// </summary>
    public void Start(string bindBase, string? deviceId, string token, Action<string> log,
        string? sessionPath, string? browseRoots, bool forceRestart, long startGeneration)
    {
        var wanted = (bindBase, deviceId, sessionPath, browseRoots);
        lock (_gate)
        {
            if (!forceRestart && _listener == wanted && _listenerToken == token && _agent is { HasExited: false })
            {
                ReportStartState(startGeneration, new RemoteBrowseListenerStatus(RemoteBrowseListenerPhase.Running, browseRoots));
                return;
            }
        }
        ReportStartState(startGeneration, new RemoteBrowseListenerStatus(RemoteBrowseListenerPhase.Starting, browseRoots));
        _ = AnnounceListenerAsync(wanted, token, log, startGeneration);
    }

    private async Task AnnounceListenerAsync(
        (string BindBase, string? DeviceId, string? SessionPath, string? BrowseRoots) wanted,
        string token, Action<string> log, long startGeneration)
    {
        string? failure;
        Interlocked.Increment(ref _announcing);
        try
        {
            using var request = Request(HttpMethod.Put, wanted.BindBase, "/remote/listener", token, wanted.DeviceId);
            request.Content = JsonContent.Create(new { sshUsername = Environment.UserName, browseRoots = wanted.BrowseRoots });
            using var response = await Http.SendAsync(request);
            failure = response.IsSuccessStatusCode ? null : "relay_" + (int)response.StatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            failure = "relay_unreachable";
        }
        finally
        {
            Interlocked.Decrement(ref _announcing);
        }
        // A stop or a newer request meanwhile owns the state now.
        if (!IsCurrentStartRequest(startGeneration))
            return;
        failure ??= StartListenerAgent(wanted, token, log);
        lock (_gate)
        {
            _listener = failure is null ? wanted : null;
            _listenerToken = failure is null ? token : null;
        }
        ReportStartState(startGeneration, new RemoteBrowseListenerStatus(
            failure is null ? RemoteBrowseListenerPhase.Running : RemoteBrowseListenerPhase.Failed, wanted.BrowseRoots, failure));
        log(failure is null
            ? "Remote access ON — this device is reachable over the relay."
            : $"Remote access: listener not started ({failure}).");
    }

    /// <summary>
    /// (Re)starts the listener's agent: folder-browse with remote access enabled, on this device's session and the
    /// launcher's settings. Null once it runs, else the failure code.
    /// </summary>
    private string? StartListenerAgent((string BindBase, string? DeviceId, string? SessionPath, string? BrowseRoots) wanted,
        string token, Action<string> log)
    {
        StopListenerAgent();
        var startInfo = AgentProcessFactory.BuildStartInfo("folder-browse \"" + wanted.BindBase + "\"");
        if (startInfo is null)
            return "agent_missing";
        ConfigureListenerEnvironment(startInfo, wanted.DeviceId, token, wanted.SessionPath, shareSessionSource: null);
        startInfo.Environment["VELLATOR_REMOTE_ACCESS_ENABLED"] = "1";
        startInfo.Environment["VELLATOR_LAUNCHER_SETTINGS_PATH"] =
            Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), "launcher-settings.json");
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) log("remote-listen: " + e.Data); };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) log("remote-listen ERR: " + e.Data); };
        process.Exited += (_, _) =>
        {
            lock (_gate)
            {
                if (_agent != process)
                    return;
                _listener = null;
                _listenerToken = null;
            }
            ListenerExitedUnexpectedly?.Invoke(new RemoteBrowseListenerStatus(RemoteBrowseListenerPhase.Failed, wanted.BrowseRoots, "agent_exited"));
        };
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            process.Dispose();
            return "agent_start_failed";
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        lock (_gate) _agent = process;
        return null;
    }

    private void StopListenerAgent()
    {
        Process? agent;
        lock (_gate)
        {
            agent = _agent;
            _agent = null;
        }
        if (agent is null)
            return;
        try
        {
            if (!agent.HasExited)
                agent.Kill(entireProcessTree: true);
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            // Already gone.
        }
        agent.Dispose();
    }

    /// <summary>Takes this device off the relay, stops the listener's agent and supersedes any start request in flight.</summary>
    public void Stop()
    {
        (string BindBase, string? DeviceId, string? SessionPath, string? BrowseRoots)? listener;
        string? token;
        lock (_gate)
        {
            listener = _listener;
            token = _listenerToken;
            _listener = null;
            _listenerToken = null;
        }
        StopListenerAgent();
        var generation = Interlocked.Increment(ref _startGeneration);
        _startRequestOpen = false;
        ReportStartState(generation, new RemoteBrowseListenerStatus(RemoteBrowseListenerPhase.Off, null));
        if (listener is { } gone && token is not null)
            _ = WithdrawListenerAsync(gone.BindBase, token, gone.DeviceId);
    }

    private static async Task WithdrawListenerAsync(string bindBase, string token, string? deviceId)
    {
        try
        {
            using var request = Request(HttpMethod.Delete, bindBase, "/remote/listener", token, deviceId);
            using var _ = await Http.SendAsync(request);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // Best effort: the relay forgets a listener it cannot reach anyway.
        }
    }

    // ---- tunnels

    /// <summary>Moves on every tunnel stop, so a connect that began before it drops its results.</summary>
    public long CaptureConnectGeneration() => Interlocked.Read(ref _connectGeneration);

    public bool IsTunnelOpen(string? deviceId)
    {
        if (string.IsNullOrWhiteSpace(deviceId)) return false;
        lock (_gate) return _tunnels.ContainsKey(deviceId);
    }

    public RemoteTunnelState? TunnelState(string deviceId)
    {
        lock (_gate) return _tunnels.GetValueOrDefault(deviceId);
    }

    /// <summary>
    /// Opens (or returns the open) tunnel to <paramref name="deviceId"/> on a free loopback port. The
    /// relay must know the target on this account; whether it is ready is checked separately.
    /// </summary>
    public async Task<RemoteTunnelState> ConnectAsync(string serverUrl, string deviceId, int remotePort,
        string accessToken, Action<string> log, string? sessionPath, string? localDeviceId)
    {
        if (TunnelState(deviceId) is { } open)
            return open;
        var check = await CheckTargetAsync(serverUrl, accessToken, localDeviceId, deviceId);
        if (check.Gone)
            throw new RemoteAccessTargetNotReadyException(RemoteTargetAvailability.Unverified);
        var port = RemoteDesktopBridgeCommand.FindAvailableLocalPort();
        var agent = await StartTunnelAgentAsync(serverUrl, deviceId, remotePort, port, accessToken, sessionPath, localDeviceId, log);
        var tunnel = NewState(deviceId, port, check.Username, check.Availability);
        lock (_gate)
        {
            // A concurrent connect to the same device won; use its tunnel.
            if (_tunnels.TryGetValue(deviceId, out var raced))
            {
                StopProcess(agent);
                return raced;
            }
            _tunnels[deviceId] = tunnel;
            _lastTunnelDeviceId = deviceId;
            if (agent is not null) _tunnelAgents[deviceId] = agent;
        }
        // A listener that stops on its own (its session revoked or not renewable) closes the tunnel.
        if (agent is not null)
            agent.Exited += (_, _) =>
            {
                lock (_gate)
                    if (!_tunnelAgents.TryGetValue(deviceId, out var running) || running != agent) return;
                StopTunnel(deviceId);
            };
        log($"Remote access tunnel for {deviceId} on 127.0.0.1:{port} (to port {remotePort} there).");
        TunnelStateChanged?.Invoke(this, new RemoteTunnelStateChangedEventArgs(deviceId, port, check.Username));
        return tunnel;
    }

    /// <summary>
    /// Starts the agent's remote-connect listener for the tunnel on <paramref name="port"/>, on this device's session,
    /// and waits for it to listen; null when no agent build is found. An agent that stops first fails the connect.
    /// </summary>
    private static async Task<Process?> StartTunnelAgentAsync(string serverUrl, string deviceId, int remotePort, int port,
        string accessToken, string? sessionPath, string? localDeviceId, Action<string> log)
    {
        var startInfo = AgentProcessFactory.BuildStartInfo(string.Join(' ', "remote-connect", "\"" + serverUrl.TrimEnd('/') + "\"", deviceId,
            remotePort.ToString(System.Globalization.CultureInfo.InvariantCulture), port.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "--remote-connect-launcher-pid", Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        if (startInfo is null)
        {
            log("Remote access: VellaTor.Agent executable not found — the tunnel carries nothing.");
            return null;
        }
        ConfigureListenerEnvironment(startInfo, localDeviceId, accessToken, sessionPath, shareSessionSource: null);
        var listening = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.OutputDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            log("remote-connect: " + e.Data);
            if (e.Data.StartsWith("LISTENING ", StringComparison.Ordinal)) listening.TrySetResult();
        };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) log("remote-connect ERR: " + e.Data); };
        process.Exited += (_, _) => listening.TrySetException(new RemoteAccessTargetNotReadyException(RemoteTargetAvailability.Unverified));
        try
        {
            process.Start();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            process.Dispose();
            throw new RemoteAccessTargetNotReadyException(RemoteTargetAvailability.Unverified);
        }
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        try
        {
            await listening.Task.WaitAsync(TimeSpan.FromSeconds(15));
        }
        catch
        {
            StopProcess(process);
            throw;
        }
        return process;
    }

    private static void StopProcess(Process? process)
    {
        if (process is null) return;
        try
        {
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
            // It ended on its own.
        }
        process.Dispose();
    }

    /// <summary>Closes one device's tunnel; false when none was open.</summary>
    public bool StopTunnel(string deviceId)
    {
        lock (_gate)
        {
            if (!_tunnels.Remove(deviceId))
                return false;
            if (_tunnelAgents.Remove(deviceId, out var agent)) StopProcess(agent);
        }
        Interlocked.Increment(ref _connectGeneration);
        TunnelClosed?.Invoke(this, deviceId);
        return true;
    }

    public void StopAllTunnels()
    {
        string[] open;
        lock (_gate) open = _tunnels.Keys.ToArray();
        Interlocked.Increment(ref _connectGeneration);
        foreach (var deviceId in open)
            StopTunnel(deviceId);
    }

    /// <summary>
    /// Checks the tunnel's target and hands its ssh command to <paramref name="copy"/> when it can be
    /// used. Without a known login name the command carries REMOTE_USERNAME.
    /// </summary>
    public async Task<RemoteAccessCommandCopyResult> CopySshCommandAsync(string deviceId, string serverUrl,
        string accessToken, string? localDeviceId, Func<string, Task<bool>> copy, CancellationToken cancellationToken = default)
    {
        if (!IsTunnelOpen(deviceId))
            return RemoteAccessCommandCopyResult.TunnelClosed;
        var check = await CheckTargetAsync(serverUrl, accessToken, localDeviceId, deviceId, cancellationToken);
        var tunnel = Record(deviceId, check);
        if (tunnel is null)
            return RemoteAccessCommandCopyResult.TunnelClosed;
        switch (check.Status)
        {
            case RemoteAccessTunnelValidationStatus.TargetOffline: return RemoteAccessCommandCopyResult.TargetOffline;
            case RemoteAccessTunnelValidationStatus.ListenerUnavailable: return RemoteAccessCommandCopyResult.ListenerUnavailable;
            case RemoteAccessTunnelValidationStatus.UsernameUnavailable: return RemoteAccessCommandCopyResult.UsernameUnavailable;
        }
        // A target the relay no longer knows, or a command that did not reach the clipboard, is unverified.
        if (check.Gone || !await copy(tunnel.SshCommand))
            return RemoteAccessCommandCopyResult.TargetUnverified;
        return check.Status == RemoteAccessTunnelValidationStatus.Ready
            ? RemoteAccessCommandCopyResult.Copied
            : RemoteAccessCommandCopyResult.CopiedWithoutUsername;
    }

    /// <summary>
    /// Re-checks an open tunnel's target. Ready yields the snapshot, and so does a target without a
    /// known login name (its command carries REMOTE_USERNAME); anything else yields none.
    /// </summary>
    public async Task<RemoteAccessTunnelValidationResult> ValidateTunnelAsync(string deviceId, string serverUrl,
        string accessToken, string? localDeviceId, CancellationToken cancellationToken = default)
    {
        if (!IsTunnelOpen(deviceId))
            return RemoteAccessTunnelValidationResult.Failed(RemoteAccessTunnelValidationStatus.TunnelClosed);
        var check = await CheckTargetAsync(serverUrl, accessToken, localDeviceId, deviceId, cancellationToken);
        var tunnel = Record(deviceId, check);
        if (tunnel is null)
            return RemoteAccessTunnelValidationResult.Failed(RemoteAccessTunnelValidationStatus.TunnelClosed);
        if (check.Status is RemoteAccessTunnelValidationStatus.Ready or RemoteAccessTunnelValidationStatus.UsernameUnavailable)
            return new RemoteAccessTunnelValidationResult(
                new RemoteTunnelSnapshot(tunnel.DeviceId, tunnel.LocalPort, tunnel.SshUsername, tunnel.SshCommand), check.Status);
        return RemoteAccessTunnelValidationResult.Failed(check.Status);
    }

    /// <summary>Re-checks every open tunnel's target; a target gone from the account closes its tunnel.</summary>
    public async Task RefreshTunnelTargetsAsync(string serverUrl, string accessToken, string? localDeviceId)
    {
        string[] open;
        lock (_gate) open = _tunnels.Keys.ToArray();
        foreach (var deviceId in open)
        {
            var check = await CheckTargetAsync(serverUrl, accessToken, localDeviceId, deviceId);
            if (check.Gone)
                StopTunnel(deviceId);
            else
                Record(deviceId, check);
        }
    }

    /// <summary>
    /// Opens the installed viewer program for <paramref name="kind"/> ("desktop": Screen Sharing on
    /// macOS, TigerVNC elsewhere) once; a viewer this service opened that still runs is not opened twice.
    /// </summary>
    public Task<RemoteAccessViewerResult> OpenViewerAsync(string kind)
    {
        if (!string.Equals(kind, "desktop", StringComparison.OrdinalIgnoreCase))
            return Task.FromResult(new RemoteAccessViewerResult(RemoteAccessOutcome.Failed, "unknown_viewer"));
        lock (_gate)
        {
            if (_viewers.TryGetValue(kind, out var running) && !running.HasExited)
                return Task.FromResult(new RemoteAccessViewerResult(RemoteAccessOutcome.AlreadyRunning));
            _viewers.Remove(kind);
        }
        var start = RemoteDesktopBridgeCommand.GetDefaultViewer(OperatingSystem.IsMacOS()) == RemoteDesktopViewerKind.ScreenSharing
            ? new ProcessStartInfo("open", "-W -a \"Screen Sharing\"")
            : new ProcessStartInfo(OperatingSystem.IsWindows() ? "vncviewer.exe" : "vncviewer");
        start.UseShellExecute = false;
        // Not caught: a viewer that cannot be found reaches the caller, which reports the failure.
        var process = Process.Start(start);
        if (process is null)
            return Task.FromResult(new RemoteAccessViewerResult(RemoteAccessOutcome.Failed, "viewer_launch_failed"));
        lock (_gate) _viewers[kind] = process;
        return Task.FromResult(new RemoteAccessViewerResult(RemoteAccessOutcome.OpenedExisting));
    }

    // ---- target checks against the relay

    private readonly record struct TargetCheck(
        RemoteAccessTunnelValidationStatus Status, RemoteTargetAvailability Availability, string? Username, bool Gone);

    private sealed record RemoteInfoDto(bool Online, bool Listening, string? SshUsername);

    private static async Task<TargetCheck> CheckTargetAsync(string serverUrl, string accessToken, string? localDeviceId,
        string deviceId, CancellationToken cancellationToken = default)
    {
        try
        {
            using var request = Request(HttpMethod.Get, serverUrl,
                "/remote/info?target=" + Uri.EscapeDataString(deviceId), accessToken, localDeviceId);
            using var response = await Http.SendAsync(request, cancellationToken);
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Forbidden)
                return new(RemoteAccessTunnelValidationStatus.TargetUnverified, RemoteTargetAvailability.Unverified, null, Gone: true);
            if (!response.IsSuccessStatusCode
                || await response.Content.ReadFromJsonAsync<RemoteInfoDto>(cancellationToken) is not { } info)
                return new(RemoteAccessTunnelValidationStatus.TargetUnverified, RemoteTargetAvailability.Unverified, null, false);
            var username = string.IsNullOrWhiteSpace(info.SshUsername) ? null : info.SshUsername.Trim();
            if (!info.Online)
                return new(RemoteAccessTunnelValidationStatus.TargetOffline, RemoteTargetAvailability.Offline, username, false);
            if (!info.Listening)
                return new(RemoteAccessTunnelValidationStatus.ListenerUnavailable, RemoteTargetAvailability.Unverified, username, false);
            return username is null
                ? new(RemoteAccessTunnelValidationStatus.UsernameUnavailable, RemoteTargetAvailability.UsernameUnavailable, null, false)
                : new(RemoteAccessTunnelValidationStatus.Ready, RemoteTargetAvailability.Ready, username, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
                                       || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            return new(RemoteAccessTunnelValidationStatus.TargetUnverified, RemoteTargetAvailability.Unverified, null, false);
        }
    }

    /// <summary>Stores what a check found on the open tunnel (a known login name is kept) and reports a change.</summary>
    private RemoteTunnelState? Record(string deviceId, TargetCheck check)
    {
        RemoteTunnelState updated;
        lock (_gate)
        {
            if (!_tunnels.TryGetValue(deviceId, out var tunnel))
                return null;
            updated = NewState(deviceId, tunnel.LocalPort, check.Username ?? tunnel.SshUsername, check.Availability);
            if (updated == tunnel)
                return tunnel;
            _tunnels[deviceId] = updated;
            _lastTunnelDeviceId = deviceId;
        }
        TunnelStateChanged?.Invoke(this, new RemoteTunnelStateChangedEventArgs(deviceId, updated.LocalPort, updated.SshUsername));
        return updated;
    }

    private static RemoteTunnelState NewState(string deviceId, int port, string? username, RemoteTargetAvailability availability) =>
        new(deviceId, port, username,
            $"ssh -o HostKeyAlias={RemoteAccessHostKeyAlias.Build(deviceId)} -o StrictHostKeyChecking=accept-new " +
            $"-p {port} {username ?? UsernamePlaceholder}@127.0.0.1",
            availability);

    private static HttpRequestMessage Request(HttpMethod method, string baseUrl, string path, string token, string? deviceId)
    {
        var request = new HttpRequestMessage(method, baseUrl.TrimEnd('/') + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (!string.IsNullOrWhiteSpace(deviceId))
            request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
        return request;
    }
}
