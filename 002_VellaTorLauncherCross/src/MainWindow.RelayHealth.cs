using System.Diagnostics;
using System.Net.Http;
using System.Net.Sockets;
using Avalonia.Threading;
using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross;

// The relay health probe: its network leg, the miss policy, the single-flight gate and the wake-ups.
public partial class MainWindow
{
    private readonly RelayHealthPolicy _relayHealthPolicy = new();
    private readonly SingleFlightGate _relayHealthRefreshGate = new();
    private DispatcherTimer? _relayHealthTimerInstance;
    private long _lastRelayProbeWakeTicks;

    /// <summary>The relay heartbeat: counts ticks and refreshes the health dot and the usage.</summary>
    private DispatcherTimer _relayHealthTimer
    {
        get
        {
            if (_relayHealthTimerInstance is null)
            {
                _relayHealthTimerInstance = new DispatcherTimer { Interval = RelayHealthHeartbeatInterval };
                _relayHealthTimerInstance.Tick += OnMemoryDiagnosticsHeartbeatElapsed;
            }
            return _relayHealthTimerInstance;
        }
    }

    /// <summary>
    /// A transport failure seen by an agent or a client probes the relay now instead of waiting
    /// for the heartbeat (at most one wake per few seconds, never inside a backoff).
    /// </summary>
    private void WakeRelayHealthProbeOnTransportFailure(bool wakeIdentityRevalidation = false)
    {
        if (_isClosing) return;
        if (wakeIdentityRevalidation) Dispatcher.UIThread.Post(WakeIdentityRevalidation);
        long now = DateTime.UtcNow.Ticks;
        long last = Interlocked.Read(ref _lastRelayProbeWakeTicks);
        if (now - last < TimeSpan.FromSeconds(5).Ticks) return;
        if (Interlocked.CompareExchange(ref _lastRelayProbeWakeTicks, now, last) != last) return;
        _ = RefreshRelayHealthIndicatorAsync();
    }

    /// <summary>
    /// A manual clipboard push reached the relay (or failed to): an answer counts as relay
    /// reachability evidence like a roster read; a transport failure wakes the probe.
    /// </summary>
    private void ObserveClipboardRelayHealth(bool? healthy, string detail)
    {
        if (_isClosing) return;
        if (healthy == true)
        {
            ObserveRosterReachability(DateTimeOffset.UtcNow);
        }
        else if (healthy == false)
        {
            DiagLog.Warn("SERVER", "clipboard push could not reach the relay: " + detail);
            WakeRelayHealthProbeOnTransportFailure();
        }
    }

    /// <summary>
    /// The presence clock's look at the health dot: when no probe completed for two heartbeats
    /// (the heartbeat timer was held back), a probe runs now so the dot is not left stale.
    /// </summary>
    private void ObservePresenceClockForRelayHealth()
    {
        if (_isClosing || _lastRelayProbeCompletedUtc == DateTimeOffset.MinValue) return;
        if (DateTimeOffset.UtcNow - _lastRelayProbeCompletedUtc > RelayHealthHeartbeatInterval * 2)
            _ = RefreshRelayHealthIndicatorAsync();
    }

    /// <summary>
    /// The probe's presentation, corrected by the roster: a presence read that landed after this
    /// probe started shows the relay answered, so an undecided or unreachable probe reads healthy.
    /// </summary>
    private (bool? relayHealthStateOverride, string detailKey) ResolveRelayPresentationWithRoster(
        ServerHealthCheckResult healthCheck,
        DateTimeOffset probeStartedUtc,
        DateTimeOffset lastPresenceReadUtc,
        DateTimeOffset nowUtc)
    {
        var (state, detailKey) = ResolveRelayHealthPresentation(healthCheck);
        bool rosterAnsweredDuringProbe = lastPresenceReadUtc != DateTimeOffset.MinValue
            && lastPresenceReadUtc >= probeStartedUtc
            && lastPresenceReadUtc <= nowUtc;
        if (state is null && rosterAnsweredDuringProbe
            && healthCheck.NetworkStatus is not NetworkPathStatus.RelayUnhealthy)
        {
            return (true, "Shell_RelayHealthy");
        }
        return (state, detailKey);
    }

    /// <summary>A miss holds the indicator at unknown; three misses in a row or an answered failure read offline.</summary>
    private sealed class RelayHealthPolicy
    {
        private const int MissesBeforeOffline = 3;

        public int ConsecutiveMisses { get; private set; }

        public bool? Observe(bool healthy, bool transient)
        {
            if (healthy)
            {
                ConsecutiveMisses = 0;
                return true;
            }
            if (!transient)
            {
                ConsecutiveMisses = 0;
                return false;
            }
            ConsecutiveMisses++;
            return ConsecutiveMisses >= MissesBeforeOffline ? false : null;
        }
    }

    /// <summary>One run at a time: a call during a run waits for it and then runs once more for all waiters.</summary>
    private sealed class SingleFlightGate
    {
        private Task? _running;
        private Task? _queued;

        public Task RunAsync(Func<Task> run)
        {
            // A run that finished synchronously (the probe's backoff returns at once) released the
            // gate before it was stored, so a completed task counts as none running.
            if (_running is null || _running.IsCompleted)
            {
                _running = RunThenReleaseAsync(run);
                return _running;
            }
            return _queued ??= QueueAfterAsync(_running, run);
        }

        private async Task QueueAfterAsync(Task running, Func<Task> run)
        {
            try { await running; } catch { }
            _queued = null;
            await RunAsync(run);
        }

        private async Task RunThenReleaseAsync(Func<Task> run)
        {
            try { await run(); }
            finally { _running = null; }
        }
    }

    /// <summary>The probe's network leg: the first health path that answers decides.</summary>
    private static class ServerHealthChecker
    {
        private static readonly HttpClient Http = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10) })
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        public static async Task<ServerHealthCheckResult> CheckAsync(string serverUrl, TimeSpan timeout)
        {
            string baseUrl = serverUrl.Trim().TrimEnd('/');
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out _))
                return new ServerHealthCheckResult(false, string.Empty, "invalid server URL", NetworkStatus: NetworkPathStatus.Unknown);
            using var cts = new CancellationTokenSource(timeout);
            ServerHealthCheckResult? last = null;
            foreach (var path in HealthCheckPaths)
            {
                var watch = Stopwatch.StartNew();
                try
                {
                    using var response = await Http.GetAsync(baseUrl + path, cts.Token).ConfigureAwait(false);
                    int latency = (int)watch.ElapsedMilliseconds;
                    if (response.IsSuccessStatusCode)
                        return new ServerHealthCheckResult(true, path, "ok", latency, NetworkStatus: NetworkPathStatus.Healthy);
                    // A missing route tries the next path; any other answer is the relay's verdict.
                    last = new ServerHealthCheckResult(false, path, $"HTTP {(int)response.StatusCode}", latency,
                        IsTransient: (int)response.StatusCode is 502 or 503 or 504,
                        NetworkStatus: NetworkPathStatus.RelayUnhealthy);
                    if (response.StatusCode != System.Net.HttpStatusCode.NotFound) return last;
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    return new ServerHealthCheckResult(false, path, $"timed out after {timeout.TotalSeconds:0}s",
                        IsTransient: true, NetworkStatus: NetworkPathStatus.VellaTorUnreachable);
                }
                catch (HttpRequestException ex)
                {
                    var status = ex.InnerException is SocketException se
                        && se.SocketErrorCode is SocketError.HostNotFound or SocketError.NetworkUnreachable
                            or SocketError.NetworkDown or SocketError.TryAgain
                        ? NetworkPathStatus.NoInternet
                        : NetworkPathStatus.VellaTorUnreachable;
                    return new ServerHealthCheckResult(false, path, ex.Message, IsTransient: true, NetworkStatus: status);
                }
            }
            return last ?? new ServerHealthCheckResult(false, string.Empty, "no health path answered", IsTransient: true);
        }
    }
}
