using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// A running VellaTor.Agent in <c>folder-browse</c> mode that holds a
/// device-access connection to the relay for shared-folder browsing. The
/// launcher keeps a single listener per device and recreates it whenever the
/// configuration changes.
/// </summary>
public sealed class SharedFolderBrowseListener
{
    /// <summary>
    /// A child that exits this soon after a start is treated as a start
    /// failure.
    /// </summary>
    internal static readonly TimeSpan QuickExit = TimeSpan.FromMinutes(2);

    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(30);

    private readonly object _gate = new();
    private readonly Func<DateTimeOffset> _now;
    private Process? _process;
    private AgentExitWatcher? _watcher;
    private (string ApiBase, string DeviceId, string SessionPath)? _configuration;
    private DateTimeOffset _startedAtUtc;
    // When the recorded child exited; used to tell a quick exit from a normal one.
    private ExitStamp? _exitStamp;
    private DateTimeOffset _nextStartUtc = DateTimeOffset.MinValue;
    private int _quickExits;
    private readonly Func<string, ProcessStartInfo?> _buildStartInfo;

    public SharedFolderBrowseListener()
        : this(AgentProcessFactory.BuildStartInfo)
    {
    }

    internal SharedFolderBrowseListener(
        Func<string, ProcessStartInfo?> buildStartInfo,
        Func<DateTimeOffset>? now = null)
    {
        _buildStartInfo = buildStartInfo;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public bool IsRunning
    {
        get
        {
            lock (_gate) return IsAlive(_process);
        }
    }

    /// <summary>
    /// Start the listener unless one is already running on the same
    /// configuration. <paramref name="sessionFilePath"/> is the launcher's own
    /// session file, handed to the agent. False when nothing was started.
    /// </summary>
    public bool Ensure(
        string serverUrl,
        string? deviceId,
        string? token,
        string? sessionFilePath,
        Action<string> log)
    {
        if (string.IsNullOrWhiteSpace(serverUrl)
            || string.IsNullOrWhiteSpace(token)
            || string.IsNullOrWhiteSpace(sessionFilePath))
        {
            // Not enrolled, or no local session: there is nothing to browse.
            return false;
        }

        var apiBase = RelayEndpointResolver.ResolveApiBaseUrl(serverUrl);
        // The session path is trimmed before comparison, so the same path with different
        // surrounding whitespace counts as the same configuration. A null device id is compared as
        // is.
        var wanted = (apiBase, deviceId, sessionFile: sessionFilePath?.Trim());
        var now = _now();
        int quickExits;
        DateTimeOffset nextStartUtc;

        lock (_gate)
        {
            // A running child on the SAME configuration is healthy and left
            // alone. A running child on a DIFFERENT configuration (the device
            // changed, or the session file moved) is stopped first: the socket
            // re-registers on whatever the child was spawned with, so stale
            // values would keep browsing the old device.
            if (IsAlive(_process))
            {
                // Tuple equality compares all three fields by value. Any difference falls through
                // to the backoff check and a restart.
                if (_configuration.HasValue && _configuration.Value == wanted)
                {
                    return true;
                }
            }
            else if (_process != null)
            {
                // If the exit callback has not stamped yet, the current time is used. That exit is
                // then measured against the start time like any other.
                var exitedAt = _exitStamp?.At ?? now;
                if (exitedAt - _startedAtUtc < QuickExit)
                {
                    _quickExits++;
                    // Backoff doubles from 30 s with each quick exit in a row: 30 s, 60 s, 120 s,
                    // and so on. From the seventh exit (30 × 64 = 1920 s) it is capped at 30
                    // minutes.
                    var wait = TimeSpan.FromSeconds(
                        Math.Min(MaxBackoff.TotalSeconds, 30d * Math.Pow(2, _quickExits - 1)));
                    _nextStartUtc = now + wait;
                    // Exactly three, so the notice goes out once per streak rather than on every
                    // later quick exit.
                    if (_quickExits == 3)
                    {
                        Telemetry.CaptureNotice(
                            "Shared-folder browse listener keeps exiting right after start; backing off.",
                            "remote-browse",
                            new[] { "folder-browse-quick-exit" });
                    }
                }
                else
                {
                    _quickExits = 0;
                }

                try { _process?.Dispose(); } catch { }
                _process = null;
                _watcher = null;
                _exitStamp = null;
                _configuration = null;
            }

            // While the backoff window is open, nothing is started and the caller gets false.
            if (now < _nextStartUtc)
            {
                return false;
            }

            quickExits = _quickExits;
            nextStartUtc = _nextStartUtc;
        }

        // This runs outside the lock because killing and disposing can block, and it ends any
        // child still running on an old configuration.
        Stop();
        lock (_gate)
        {
            // Stop clears the backoff state; the quick-exit streak carries over to the restart.
            _quickExits = quickExits;
            _nextStartUtc = nextStartUtc;
        }

        var startInfo = _buildStartInfo(
            "folder-browse \"" + apiBase + "\"");
        if (startInfo == null)
        {
            log("Shared-folder browse: VellaTor.Agent executable not found — not started.");
            return false;
        }

        RemoteAccessService.ConfigureListenerEnvironment(
            startInfo, deviceId, token, sessionFilePath, shareSessionSource: null);
        // Belt-and-braces against a stale inherited value.
        startInfo.EnvironmentVariables.Remove("VELLATOR_REMOTE_ACCESS_ENABLED");
        // The agent reads the shared roots, approved browse roots and the browse switch from this profile's settings.
        startInfo.Environment["VELLATOR_LAUNCHER_SETTINGS_PATH"] =
            Path.Combine(LauncherRuntimeOptions.GetAppDataFolder(), "launcher-settings.json");

        Process? process = null;
        try
        {
            process = new Process
            {
                StartInfo = startInfo,
                EnableRaisingEvents = true
            };
            process.OutputDataReceived += (_, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                log("folder-browse: " + e.Data);
                // The agent is launcher-managed, so its own runtime telemetry is
                // forwarded through the launcher's telemetry.
                Telemetry.IngestAgentLine(e.Data);
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (!string.IsNullOrWhiteSpace(e.Data))
                {
                    log("folder-browse ERR: " + e.Data);
                    Telemetry.IngestAgentLine(e.Data);
                }
            };
            // Each child gets its own stamp, captured by its own Exited handler, so a late exit
            // from an earlier child cannot mark the new one.
            var watcher = AgentTelemetry.Attach(process, "folder-browse");
            var exitStamp = new ExitStamp();
            process.Exited += (_, _) => exitStamp.Mark(_now());
            process.Start();
            // Register as a launcher-owned, unpaired agent.
            UploadLedgerStartup.RegisterOwnAgent(process, pairedMode: false, log: null);
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // State is published only once start-up succeeded. A failure leaves the fields as Stop
            // cleared them.
            lock (_gate)
            {
                _process = process;
                _watcher = watcher;
                _exitStamp = exitStamp;
                _configuration = wanted;
                _startedAtUtc = now;
            }
            return true;
        }
        catch (Exception ex)
        {
            Telemetry.CaptureError("shared-folder browse listener start failed", ex);
            log("Shared-folder browse: start failed (" + ex.GetType().Name + ").");
            try { process?.Dispose(); } catch { }
            return false;
        }
    }

    /// <summary>
    /// Tell the relay the folders category went off for this device. Best
    /// effort: returns the relay's status code, or null on a transport
    /// failure or cancellation.
    /// </summary>
    internal static async Task<HttpStatusCode?> StateFoldersOffAsync(
        HttpClient http,
        string apiBase,
        string deviceId,
        string accessToken,
        CancellationToken cancellationToken)
    {
        // Trailing slashes are trimmed so the path never contains "//". The device id is escaped
        // as a single path segment.
        using var request = new HttpRequestMessage(
            HttpMethod.Post,
            apiBase.TrimEnd('/')
            + "/devices/" + Uri.EscapeDataString(deviceId) + "/browse/folders-off");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.TryAddWithoutValidation("X-Device-Id", deviceId);
        try
        {
            using var response = await http.SendAsync(request, cancellationToken);
            return response.StatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    public void Stop()
    {
        Process? toKill;
        AgentExitWatcher? watcher;
        lock (_gate)
        {
            toKill = _process;
            watcher = _watcher;
            _process = null;
            _watcher = null;
            _exitStamp = null;
            _configuration = null;
            _quickExits = 0;
            _nextStartUtc = DateTimeOffset.MinValue;
        }

        // This is marked before the kill, so the exit that follows is flagged as expected.
        watcher?.MarkExpectedStop();

        if (toKill == null)
        {
            return;
        }

        try
        {
            if (!toKill.HasExited)
            {
                // The whole tree is killed so that children of the agent do not outlive it.
                // HasExited or Kill may throw if the process is already gone.
                toKill.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }

        try { toKill.Dispose(); } catch { }
    }

    private static bool IsAlive(Process? process)
    {
        if (process == null)
        {
            return false;
        }

        try
        {
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Lock-free "when did the child exit" cell. Written from a threadpool
    /// exit callback, read under the listener lock. A long is atomic to read
    /// (no torn reads), the compare-exchange keeps the first exit recorded,
    /// and zero never occurs for a real stamp.
    /// </summary>
    private sealed class ExitStamp
    {
        private long _ticks;

        public DateTimeOffset? At
        {
            get
            {
                var raw = Interlocked.Read(ref _ticks);
                // Zero means not yet stamped. The ticks are UTC, hence the zero offset.
                return raw == 0 ? null : new DateTimeOffset(raw, TimeSpan.Zero);
            }
        }

        public void Mark(DateTimeOffset at)
        {
            // Only the first mark sticks; later ones leave the stamp unchanged.
            Interlocked.CompareExchange(ref _ticks, at.UtcTicks, 0L);
        }
    }
}
