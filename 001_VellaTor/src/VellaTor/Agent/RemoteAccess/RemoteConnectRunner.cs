/*
 * Runs a loopback-only TCP listener that hands each accepted socket to HandleConnectionAsync on
 * its own task, while a watchdog polls /remote/info for the target device. The listener, the
 * watchdog and every connection share one linked cancellation source. When the watchdog finds the
 * session revoked, unrenewable, or answering only 401 for too long, it sets a flag and cancels
 * that source, which ends the accept loop and every bridge. Shutdown waits for the watchdog and
 * all live connection tasks before it prints the stop line. The exit code is 1 when the context
 * cannot be created or the port cannot be bound, 78 when the watchdog set the flag, and 0
 * otherwise.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using VellaTor.Core;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.RemoteAccess;
using VellaTor.Core.Sync;

namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// Headless TCP listener: each accepted loopback connection is bridged into a fresh WebSocket tunnel.
/// </summary>
internal sealed partial class RemoteConnectRunner
{
    private readonly RemoteAccessContext _context;
    private readonly string _targetDeviceId;
    private readonly int _remotePort;
    private readonly int _requestedLocalPort;
    private readonly Func<string?, CancellationToken, Task<RemoteSessionRenewal>>? _ensureFreshSession;
    private readonly Action<int>? _onListening;
    /// <summary>
    /// EmitState reads this with Volatile.Read and reports any negative value as 0.
    /// </summary>
    private int _activeConnections;
    /// <summary>
    /// Interlocked.Increment makes each id unique across concurrent accepts, and the first id is 1;
    /// the ids key the connections dictionary in RunListenerAsync.
    /// </summary>
    private long _nextConnectionId;
    // Seam of the session watchdog; production values are RemoteConnectWatchOptions.Default.
    private readonly RemoteConnectWatchOptions _watchOptions;
    /// <summary>
    /// The watchdog task sets this just before it cancels; RunListenerAsync reads it only after
    /// shutdown, to choose 78 over 0.
    /// </summary>
    private volatile bool _authorizationLost;

    private RemoteConnectRunner(
        RemoteAccessContext context,
        string targetDeviceId,
        int remotePort,
        int requestedLocalPort,
        Func<string?, CancellationToken, Task<RemoteSessionRenewal>>? ensureFreshSession,
        Action<int>? onListening,
        RemoteConnectWatchOptions? watchOptions)
    {
        // A null argument falls back to the default watch options, so every later read of
        // _watchOptions works on a non-null value.
        _watchOptions = watchOptions ?? RemoteConnectWatchOptions.Default;
        _context = context;
        _ensureFreshSession = ensureFreshSession;
        _targetDeviceId = targetDeviceId;
        _remotePort = remotePort;
        _requestedLocalPort = requestedLocalPort;
        _onListening = onListening;
    }

    /// <summary>
    /// Settles the session before the single context is created when
    /// <paramref name="renewBeforeStart"/> is set; cancellation there ends the listener with 0.
    /// </summary>
    public static async Task<int> RunAsync(
        string apiBaseUrl,
        string targetDeviceId,
        int remotePort,
        int requestedLocalPort,
        CancellationToken cancellationToken,
        Func<string?, CancellationToken, Task<RemoteSessionRenewal>>? ensureFreshSession = null,
        bool renewBeforeStart = false)
    {
        // The pre-start renewal passes a null device id and ignores the result. Only cancellation
        // is caught and returns 0; any other exception reaches the caller before a context exists.
        if (renewBeforeStart && ensureFreshSession != null)
        {
            try
            {
                await ensureFreshSession(null, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return 0;
            }
        }

        // A null context returns 1 before any port is bound or any line is printed.
        var context = RemoteAccessContext.Create(apiBaseUrl);
        if (context == null)
        {
            return 1;
        }

        return await RunWithContextAsync(
            context, targetDeviceId, remotePort, requestedLocalPort, cancellationToken, ensureFreshSession).ConfigureAwait(false);
    }

    internal static async Task<int> RunWithContextAsync(
        RemoteAccessContext context,
        string targetDeviceId,
        int remotePort,
        int requestedLocalPort,
        CancellationToken cancellationToken,
        Func<string?, CancellationToken, Task<RemoteSessionRenewal>>? ensureFreshSession = null,
        Action<int>? onListening = null,
        RemoteConnectWatchOptions? watchOptions = null)
    {
        var runner = new RemoteConnectRunner(
            context, targetDeviceId, remotePort, requestedLocalPort, ensureFreshSession, onListening, watchOptions);
        return await runner.RunListenerAsync(cancellationToken).ConfigureAwait(false);
    }

    private static readonly TimeSpan AuthorizationProbeTimeout = TimeSpan.FromSeconds(5);

    private async Task<int> RunListenerAsync(CancellationToken cancellationToken)
    {
        // Binding to loopback keeps the listener off other interfaces. A requested port of 0 lets
        // the OS choose one, which is why the bound port is read back from LocalEndpoint below.
        var listener = new TcpListener(IPAddress.Loopback, _requestedLocalPort);
        try
        {
            listener.Start();
        }
        catch (SocketException exception)
        {
            Console.WriteLine($"remote-connect: failed to bind 127.0.0.1:{_requestedLocalPort}: {LogValue.Escape(exception.Message)}");
            return 1;
        }

        // For example, a request for port 0 might bind 54321, and that real port is what the
        // LISTENING line, the ssh hint and _onListening all report.
        var boundPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        Console.WriteLine($"LISTENING 127.0.0.1:{boundPort}");
        // HostKeyAlias routes the trust decision to the host key pinned under the target
        // device; the loopback port varies per listener, so host-key identity alone
        // would change on every reconnect.
        Console.WriteLine(
            $"ssh -o HostKeyAlias={RemoteAccessHostKeyAlias.Build(_targetDeviceId)} -o StrictHostKeyChecking=accept-new " +
            $"-p {boundPort} <user>@127.0.0.1");
        // Stdout is flushed before _onListening runs, so anything reading the process output
        // already has the LISTENING and listener_ready lines.
        EmitState("listener_ready", false);
        Console.Out.Flush();
        _onListening?.Invoke(boundPort);

        // The linked source is cancelled either by the caller's token or by the watchdog's own
        // Cancel call; the accept loop and every connection observe its token.
        using var watchCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var watchTask = WatchAuthorizationAsync(watchCts);
        var connections = new ConcurrentDictionary<long, Task>();
        try
        {
            while (!watchCts.IsCancellationRequested)
            {
                Socket client;
                try
                {
                    // Cancelling while an accept is pending throws OperationCanceledException, and
                    // the break turns that into a normal shutdown.
                    client = await listener.AcceptSocketAsync(watchCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                var connectionId = Interlocked.Increment(ref _nextConnectionId);
                var task = Task.Run(() => HandleConnectionAsync(connectionId, client, watchCts.Token), watchCts.Token);
                connections[connectionId] = task;
                // The continuation removes the entry however the task ends: completed, faulted or
                // cancelled. The dictionary therefore holds only connections that are still
                // running, and shutdown awaits just those.
                _ = task.ContinueWith(
                    completed => connections.TryRemove(connectionId, out _),
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
            }
        }
        finally
        {
            // Cancelling before Stop lets the watchdog and the bridges start winding down while
            // the socket closes.
            watchCts.Cancel();
            listener.Stop();
            try
            {
                // Exceptions from the watchdog are discarded so that shutdown always goes on to
                // await the connections.
                await watchTask.ConfigureAwait(false);
            }
            catch
            {
            }

            try
            {
                // Values is a snapshot of the tasks present at this point. Faults and
                // cancellations of individual bridges are swallowed.
                await Task.WhenAll(connections.Values).ConfigureAwait(false);
            }
            catch
            {
                // Nothing left to bridge.
            }
        }

        Console.WriteLine("remote-connect: stopped");
        EmitState("listener_stopped", false);
        // Cancellation by the caller alone returns 0; only a watchdog stop produces 78.
        return _authorizationLost ? 78 : 0;
    }

    /// <summary>
    /// Each round waits the current delay, probes once, and may renew the session inline on a 401.
    /// It stops the listener on a revoked or unrenewable session, or on a 401 streak longer than
    /// UnauthorizedBound. The method always exits by return or by cancellation.
    /// </summary>
    private async Task WatchAuthorizationAsync(CancellationTokenSource watchCts)
    {
        // /remote/info is same-origin; a redirect-following client would turn the
        // readback into an open-redirect oracle.
        using var handler = new SocketsHttpHandler { AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(2) };
        // The client has no timeout of its own; each wait and probe is cut short by the watchdog's
        // token.
        using var http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        ClientVersionInfo.Stamp(http);
        var infoUrl = _context.BuildHttpUrl("/remote/info", "target=" + Uri.EscapeDataString(_targetDeviceId));
        long? unauthorizedSince = null;
        var delay = _watchOptions.Interval;
        // Probe failures are deliberately looped past: they stay transient so the
        // unauthorized bound keys off the /remote/info status, not off reachability.
        try
        {
            while (!watchCts.IsCancellationRequested)
            {
                // The delay comes first, so the first probe runs one full interval after the
                // listener starts.
                await Task.Delay(delay, watchCts.Token).ConfigureAwait(false);
                bool unrenewable = false;
                var (status, probeDeviceId, revoked) = await ProbeAuthorizationOnceAsync(http, infoUrl, watchCts.Token).ConfigureAwait(false);

                // Inline 401 recovery against the device identity the probe reports.
                if (!revoked && status == HttpStatusCode.Unauthorized && _ensureFreshSession != null && probeDeviceId != null)
                {
                    var renewal = RemoteSessionRenewal.Transient;
                    try
                    {
                        renewal = await _ensureFreshSession(probeDeviceId, watchCts.Token)
                            .ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (watchCts.IsCancellationRequested)
                    {
                        return;
                    }
                    catch
                    {
                        renewal = RemoteSessionRenewal.Transient;
                    }

                    // Revoked and Unrenewable both mark the session revoked, but only Unrenewable
                    // reaches the sign-in-again branch below.
                    if (renewal is RemoteSessionRenewal.Revoked or RemoteSessionRenewal.Unrenewable)
                    {
                        revoked = true;
                        unrenewable = renewal == RemoteSessionRenewal.Unrenewable;
                    }
                    else if (renewal != RemoteSessionRenewal.Transient)
                    {
                        // Renewed: the old readback decides nothing; probe the fresh session.
                        (status, _, revoked) = await ProbeAuthorizationOnceAsync(http, infoUrl, watchCts.Token).ConfigureAwait(false);
                    }
                }

                if (revoked && unrenewable)
                {
                    Console.WriteLine("remote-connect: the session cannot be renewed; stopping listener. Sign in again on this device.");
                    Console.Out.Flush();
                    Telemetry.CaptureNotice("remote-connect stopped its listener: its session cannot be renewed (incomplete session or expired refresh token); sign in again on this device.", "remote-access", new[] { "remote_connect_session_unrenewable" });
                    _authorizationLost = true;
                    watchCts.Cancel();
                    return;
                }

                if (revoked)
                {
                    Console.WriteLine("remote-connect: device session revoked; stopping listener");
                    Console.Out.Flush();
                    Telemetry.CaptureNotice("remote-connect stopped its listener: the relay revoked this device's session.", "remote-access", new[] { "remote_connect_session_revoked" });
                    _authorizationLost = true;
                    watchCts.Cancel();
                    return;
                }

                // The first 401 of a streak stamps its start, and each further 401 doubles the
                // wait up to MaxInterval. With a 10 s interval and a 60 s cap, successive waits
                // are 20, 40, 60 and 60 s.
                if (status == HttpStatusCode.Unauthorized)
                {
                    unauthorizedSince ??= Stopwatch.GetTimestamp();
                    var grownDelay = delay + delay;
                    delay = grownDelay < _watchOptions.MaxInterval ? grownDelay : _watchOptions.MaxInterval;
                    // Elapsed time is measured from the first 401 of the current streak, so the
                    // listener stops at the first 401 probe that lands at or past the bound.
                    if (Stopwatch.GetElapsedTime(unauthorizedSince.Value) >= _watchOptions.UnauthorizedBound)
                    {
                        // The bound is shown in whole minutes and never below 1. For example, 90 s
                        // is 1.5 minutes and rounds to 2, while 30 s rounds to 0 and is then
                        // raised to 1.
                        var bound = Math.Max(1, (int)Math.Round(_watchOptions.UnauthorizedBound.TotalMinutes));
                        Console.WriteLine($"remote-connect: the relay has not accepted this device's session for {bound} min; stopping listener. Sign in again on this device.");
                        Console.Out.Flush();
                        Telemetry.CaptureNotice(
                            "remote-connect stopped its listener: /remote/info answered only 401 for the whole unauthorized bound and the session could not be renewed.",
                            "remote-access",
                            new[] { "remote_connect_unauthorized_bound" });
                        _authorizationLost = true;
                        watchCts.Cancel();
                        return;
                    }
                    // The continue skips the reset below, so the streak and the grown delay carry
                    // over into the next round.
                    continue;
                }

                // A null status means the probe got no answer. It leaves both the streak and the
                // delay as they are, so an outage never arms or ends the bound.
                if (status != null)
                {
                    // Any other status is no judgement on the session: it resets the 401
                    // window and restores the steady interval.
                    unauthorizedSince = null;
                    delay = _watchOptions.Interval;
                    continue;
                }
                // An unreachable probe is no judgement either: the terminal bound only
                // ever arms from an observed 401, so transient offline stretches cannot
                // kill the listener.
            }
        }
        catch (OperationCanceledException) when (watchCts.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// CollectHttpResponseDetails keeps the handshake's HTTP status and headers readable after a
    /// failed connect. ApplyAuth adds the credentials and returns the request URL the socket is
    /// expected to use.
    /// </summary>
    private (ClientWebSocket Socket, string ExpectedRequestUrl) NewOpenSocket()
    {
        var socket = new ClientWebSocket();
        socket.Options.CollectHttpResponseDetails = true;
        var expectedRequestUrl = _context.ApplyAuth(socket);
        return (socket, expectedRequestUrl);
    }

    /// <summary>
    /// Each state line carries the current connection count, clamped at 0, and is flushed at once
    /// so that readers of stdout see it without waiting on buffering.
    /// </summary>
    private void EmitState(string eventName, bool unexpected)
    {
        Console.WriteLine(
            new RemoteAccessProcessState(eventName, Math.Max(0, Volatile.Read(ref _activeConnections)), unexpected)
                .Format());
        Console.Out.Flush();
    }
}
