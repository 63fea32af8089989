using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using VellaTor.Core.Diagnostics;
using VellaTor.Launcher.Cross.Services.ShellActions;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Ensures only one launcher runs per user profile by acquiring a named Mutex.
/// Optionally listens on a named pipe for URLs forwarded from a second invocation.
/// </summary>
/// <remarks>
/// On Windows an unprefixed mutex name is normalised to its <c>Global\</c> form before it
/// reaches <see cref="Mutex(bool,string,out bool)"/>, so launches from different logon
/// sessions see the same claim.
/// </remarks>
public sealed class SingleInstanceGuard : IDisposable
{
  internal const string ActivationMessage = "VellaTor.Launcher.Activate.v1";
  public event Action<string>? UrlReceived;
  public event Action? ActivationRequested;
  public event Action<string>? ShellActionReceived;

    public const string DefaultMutexName = "VellaTor.Launcher.SingleInstance.v1";
    internal const int ListenerRetryLimit = 4;
    internal static readonly TimeSpan ListenerRetryDelay = TimeSpan.FromMilliseconds(250);

    // Names this process has claimed. A mutex is re-entrant within a thread, so a second
    // TryAcquire on the same thread would observe its own claim as "held elsewhere".
    private static readonly ConcurrentDictionary<string, byte> ActiveLocalOwners = new();

    // Pipe names this process is currently serving.
    private static readonly ConcurrentDictionary<string, byte> ActiveLocalListeners = new();

    /// <summary>
    /// Off Windows both ends of the pipe are limited to the current user; on Windows no such option
    /// is added, and a refused client surfaces later as UnauthorizedAccessException in
    /// AcceptOwnUserAsync.
    /// </summary>
    internal static readonly PipeOptions OwnUserOnly =
        OperatingSystem.IsWindows() ? PipeOptions.None : PipeOptions.CurrentUserOnly;
    internal static readonly PipeOptions ListenerPipeOptions = PipeOptions.Asynchronous | OwnUserOnly;
    internal static readonly PipeOptions ClientPipeOptions = OwnUserOnly;

    private readonly Mutex? _mutex;
    private readonly string _mutexName;
    private bool _disposed;
    private CancellationTokenSource? _pipeCts;
    private Task? _pipeTask;

    public bool RecoveredFromStaleMutex { get; private init; }

    private SingleInstanceGuard(Mutex? mutex, string mutexName)
    {
        _mutex = mutex;
        _mutexName = mutexName;
    }

    /// <summary>
    /// Attempts to acquire the single-instance lock.
    /// Returns a guard on success, or null if another instance is already running.
    /// </summary>
    public static SingleInstanceGuard? TryAcquire(string mutexName = DefaultMutexName)
    {
        // With initiallyOwned true, the calling thread owns the mutex only when createdNew is
        // true; an existing mutex is not owned until the WaitOne further down.
        return TryAcquire(mutexName, static name =>
        {
            var mutex = new Mutex(initiallyOwned: true, name, out var createdNew);
            return (mutex, createdNew);
        });
    }

    /// <summary>
    /// Test seam. <paramref name="createMutex"/> receives the platform-normalised name
    /// (see <see cref="GetPlatformMutexName"/>).
    /// </summary>
    internal static SingleInstanceGuard? TryAcquire(
        string mutexName,
        Func<string, (Mutex Mutex, bool CreatedNew)> createMutex)
    {
        // This process may already own the mutex for this name.
        if (!ActiveLocalOwners.TryAdd(mutexName, 0))
        {
            // The entry belongs to the guard that already holds this name, so this path must not
            // remove it.
            return null;
        }

        Mutex? mutex;
        bool createdNew;
        try
        {
            try
            {
                (mutex, createdNew) = createMutex(GetPlatformMutexName(mutexName, OperatingSystem.IsWindows()));
            }
            catch (Exception ex) when ((ex is IOException || ex is UnauthorizedAccessException) && !OperatingSystem.IsWindows())
            {
                // Off Windows the mutex backing store can fail to open; fall back to probing the pipe.
                VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                    $"Single-instance mutex backing store could not be opened; using the pipe probe instead: {ex.Message}",
                    "startup",
                    ["launcher.single-instance.mutex-io-failure"]);
                // Only one 300 ms connect attempt here, because there is no mutex to narrow the
                // question first.
                if (IsPeerListeningQuick(mutexName))
                {
                    ActiveLocalOwners.TryRemove(mutexName, out _);
                    return null;
                }
                // A guard without a mutex rests only on the pipe probe; Dispose tolerates the null
                // mutex.
                return new SingleInstanceGuard(mutex: null, mutexName);
            }

            // A newly created mutex is not proof of being alone: a peer may still serve the pipe.
            if (createdNew)
            {
                // Windows uses the retrying probe: three 500 ms connects with two 400 ms pauses,
                // up to about 2.3 s. Other platforms make one 300 ms attempt.
                var platformProbePeer = OperatingSystem.IsWindows()
                    ? IsPeerListening(mutexName)
                    : IsPeerListeningQuick(mutexName);
                if (platformProbePeer)
                {
                    // Yield to the peer that serves the pipe, and drop the registration so a later
                    // call can try again.
                    mutex.Dispose();
                    ActiveLocalOwners.TryRemove(mutexName, out _);
                    return null;
                }
                return new SingleInstanceGuard(mutex, mutexName);
            }

            try
            {
                // The name exists but nobody holds it, so the zero-timeout wait takes ownership.
                if (mutex.WaitOne(0))
                {
                    return new SingleInstanceGuard(mutex, mutexName) { RecoveredFromStaleMutex = true };
                }
            }
            catch (AbandonedMutexException)
            {
                // Previous owner died without releasing — we now own it legitimately
                return new SingleInstanceGuard(mutex, mutexName);
            }

            // Mutex exists and is held by another process.
            if (!IsPeerListening(mutexName))
            {
                mutex.Dispose();
                ActiveLocalOwners.TryRemove(mutexName, out _);
                return null;
            }

            mutex.Dispose();
            ActiveLocalOwners.TryRemove(mutexName, out _);
            return null;
        }
        catch (AbandonedMutexException abandoned)
        {
            // Previous owner died without releasing.
            if (abandoned.Mutex is not null)
                return new SingleInstanceGuard(abandoned.Mutex, mutexName) { RecoveredFromStaleMutex = true };
            // Without a Mutex reference there is nothing to own, so this counts as a failed claim.
            ActiveLocalOwners.TryRemove(mutexName, out _);
            return null;
        }
        catch (UnauthorizedAccessException) when (OperatingSystem.IsWindows())
        {
            // The name is held under another identity; yield.
            ActiveLocalOwners.TryRemove(mutexName, out _);
            return null;
        }
        catch
        {
            // Release the registration on every failure before rethrowing.
            ActiveLocalOwners.TryRemove(mutexName, out _);
            throw;
        }
    }

    /// <summary>
    /// The backing-store name handed to the .NET <see cref="Mutex"/> primitive.
    /// On Windows every claim is stamped <c>Global\</c>; elsewhere the name is returned unchanged.
    /// </summary>
    internal static string GetPlatformMutexName(string mutexName, bool isWindows)
    {
        if (!isWindows)
        {
            return mutexName;
        }

        // `Global\x` → `Global\x`, `Local\x` → `Global\x`.
        const string globalPrefix = @"Global\";

        if (mutexName.StartsWith(globalPrefix, StringComparison.OrdinalIgnoreCase))
        {
            // The prefix is matched in any case and rewritten, so "GLOBAL\x" becomes "Global\x".
            return globalPrefix + mutexName[globalPrefix.Length..];
        }

        if (mutexName.StartsWith(@"Local\", StringComparison.OrdinalIgnoreCase))
        {
            mutexName = mutexName[@"Local\".Length..];
        }

        // An unprefixed name is stamped too, so "x" becomes "Global\x".
        return globalPrefix + mutexName;
    }

    internal static bool IsHeldByAnotherProcess(string mutexName)
    {
        // This check comes first because a mutex is re-entrant. A probe on the owning thread would
        // succeed and hide the local claim, and the process's own claim never counts as another
        // process.
        return !ActiveLocalOwners.ContainsKey(mutexName)
            && (IsMutexHeldElsewhere(mutexName) || IsPeerListeningQuick(mutexName));
    }

    /// <summary>
    /// Reports whether the named mutex is held by another owner, checking every
    /// namespace it might live in.
    /// </summary>
    internal static bool IsMutexHeldElsewhere(
        string mutexName,
        Func<string, Mutex?>? tryOpen = null)
    {
        tryOpen ??= static name => Mutex.TryOpenExisting(name, out var existing) ? existing : null;

        // On Windows both namespaces are checked, so "x" is tried as "Global\x" and then as
        // "Local\x".
        string[] candidates = OperatingSystem.IsWindows()
            ? [GetPlatformMutexName(mutexName, isWindows: true),
               @"Local\" + StripNamespace(mutexName)]
            : [mutexName];
        foreach (var candidate in candidates)
        {
            try
            {
                var mutex = tryOpen(candidate);
                if (mutex is not null)
                {
                    using (mutex)
                    {
                        try
                        {
                            // A zero-timeout wait that fails means some other owner holds it.
                            if (!mutex.WaitOne(0))
                                return true;
                            // The probe briefly took ownership, so it releases at once rather than
                            // keep the claim.
                            mutex.ReleaseMutex();
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned wait also grants ownership; release it and treat the
                            // name as free in this namespace.
                            try { mutex.ReleaseMutex(); } catch { }
                        }
                    }
                }
            }
            catch (UnauthorizedAccessException) when (OperatingSystem.IsWindows())
            {
                // Access denied on Windows means the object exists under another identity, so it
                // counts as held.
                return true;
            }
            catch
            {
                // Not open or not supported in this namespace; try the next candidate.
            }
        }
        return false;
    }

    private static string StripNamespace(string mutexName)
    {
        foreach (var namespacePrefix in new[] { @"Global\", @"Local\" })
        {
            if (mutexName.StartsWith(namespacePrefix, StringComparison.OrdinalIgnoreCase))
                return mutexName[namespacePrefix.Length..];
        }
        return mutexName;
    }

    private static bool IsPeerListeningQuick(string mutexName)
    {
        // A listener in this process is answered from the registry, without opening a connection
        // that the process's own listener would have to accept.
        if (ActiveLocalListeners.ContainsKey(GetPipeName(mutexName)))
        {
            return true;
        }
        try
        {
            using var client = new NamedPipeClientStream(".", GetPipeName(mutexName), PipeDirection.Out, ClientPipeOptions);
            client.Connect(300);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // A peer exists but refused this client under the platform's pipe ACL.
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Probes the named pipe to determine if another instance is actively listening.
    /// </summary>
    private static bool IsPeerListening(string mutexName)
    {
        var pipeName = GetPipeName(mutexName);
        if (ActiveLocalListeners.ContainsKey(pipeName))
        {
            return true;
        }

        return RetryProbe(
            attempts: 3,
            tryConnect: () =>
            {
                try
                {
                    using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, ClientPipeOptions);
                    client.Connect(500);

                    // If connection succeeds, another instance is definitely listening
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    // A peer is running but refused this client; treat it as listening.
                    return true;
                }
                catch
                {
                    // No listener — could be stale
                    return false;
                }
            },
            pause: () => Thread.Sleep(400));
    }

    /// <summary>
    /// Runs <paramref name="tryConnect"/> up to <paramref name="attempts"/> times, pausing
    /// between attempts, and reports whether any attempt succeeded.
    /// </summary>
    internal static bool RetryProbe(
        int attempts,
        Func<bool> tryConnect,
        Action pause)
    {
        for (var attempt = 0; attempt < attempts; attempt++)
        {
            if (tryConnect())
            {
                return true;
            }

            // There is no pause after the last attempt: 3 attempts give 2 pauses. With attempts of
            // zero or less, tryConnect is never called and the result is false.
            if (attempt < attempts - 1)
            {
                pause();
            }
        }

        return false;
    }

    /// <summary>
    /// Attempts to forward a URL to an already-running instance via named pipe.
    /// Returns true if the forward succeeded (primary instance received it).
    /// </summary>
    public static bool TryForwardUrl(string url, string mutexName = DefaultMutexName)
    {
        var pipeName = GetPipeName(mutexName);
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, ClientPipeOptions);
            // Allows 2 s for a listener that is between connections and has not yet recreated its
            // single server instance.
            client.Connect(2000);
            using var writer = new StreamWriter(client, Encoding.UTF8, leaveOpen: true);
            // The listener reads exactly one line per connection, so any text after the first line
            // break is never seen.
            writer.WriteLine(url);
            writer.Flush();
            // True means the line was written and flushed, not that a handler acted on it.
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool TryRequestActivation(string mutexName = DefaultMutexName)
        => TryForwardUrl(ActivationMessage, mutexName);

    /// <summary>
    /// Starts the background pipe listener. Call after the main window is ready.
    /// </summary>
    public void StartListening()
    {
        _pipeCts = new CancellationTokenSource();
        var token = _pipeCts.Token;
        var pipeName = GetPipeName(_mutexName);
        // Registered before the loop starts, so probes in this process see the listener at once.
        ActiveLocalListeners.TryAdd(pipeName, 0);

        // Wait briefly until the listener pipe exists before returning.
        var listenerReady = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        NamedPipeServerStream? server = null;
        _pipeTask = Task.Run(() => RunListenerLoopAsync(
            async cancellationToken =>
            {
                // One single-instance server serves connection after connection, disconnected in
                // between; it is made afresh only after a failure or a refused client. Off Windows
                // its listening socket already holds the clients that connected meanwhile (a
                // second start's probe, then its link), and disposing it dropped them.
                server ??= new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.In,
                    maxNumberOfServerInstances: 1,
                    PipeTransmissionMode.Byte,
                    ListenerPipeOptions);
                var served = false;
                try
                {
                    // Readiness is signalled once the server object exists, before any client
                    // connects.
                    listenerReady.TrySetResult();
                    // A refused foreign client returns normally, so the loop treats it as a
                    // success and serves again.
                    if (!await AcceptOwnUserAsync(server.WaitForConnectionAsync, cancellationToken))
                        return; // foreign client refused
                    using var reader = new StreamReader(server, Encoding.UTF8, leaveOpen: true);
                    var line = await reader.ReadLineAsync(cancellationToken);
                    // The order matters: the activation line first, then shell actions, then any
                    // non-blank line as a URL. A blank or missing line is dropped.
                    if (line == ActivationMessage)
                        ActivationRequested?.Invoke();
                    else if (ShellActionRequest.IsPipeLine(line))
                        ShellActionReceived?.Invoke(line);
                    else if (!string.IsNullOrWhiteSpace(line))
                        UrlReceived?.Invoke(line);
                    served = true;
                }
                finally
                {
                    if (served) server.Disconnect();
                    else { server.Dispose(); server = null; }
                }
            },
            delay: (retryDelay, cancellationToken) => Task.Delay(retryDelay, cancellationToken),
            token,
            firstAttemptCompleted: () => listenerReady.TrySetResult()),
            token);

        // This waits at most 1 s and returns whether or not the listener came up.
        // firstAttemptCompleted also ends the wait when the first creation fails.
        listenerReady.Task.Wait(TimeSpan.FromSeconds(1));
    }

    /// <summary>
    /// Waits for one pipe connection. Returns false for a client refused as another OS user.
    /// </summary>
    internal static async Task<bool> AcceptOwnUserAsync(
        Func<CancellationToken, Task> waitForConnection,
        CancellationToken cancellationToken)
    {
        try
        {
            // Exceptions other than UnauthorizedAccessException, cancellation included, propagate
            // to the listener loop.
            await waitForConnection(cancellationToken);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // Report once per process, not per refused client.
            if (Interlocked.Exchange(ref _foreignClientReported, 1) == 0)
            {
                // A telemetry failure is swallowed so that a refused client never stops the
                // listener.
                try
                {
                    VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                        "Single-instance pipe refused a client running as another OS user",
                        "startup",
                        ["launcher.single-instance.foreign-client-refused"]);
                }
                catch (Exception) { }
            }
            return false;
        }
    }

    /// <summary>
    /// This flag is shared by every guard in the process. It is 0 until the first refusal, then 1.
    /// </summary>
    private static int _foreignClientReported;

    /// <summary>
    /// Serves the pipe until cancelled, giving up after repeated consecutive failures.
    /// </summary>
    internal static async Task RunListenerLoopAsync(
        Func<CancellationToken, Task> listenOnce,
        Func<TimeSpan, CancellationToken, Task> delay,
        CancellationToken token,
        Action? firstAttemptCompleted = null)
    {
        var firstAttempt = true;
        var consecutiveFailures = 0;
        // With a token that is already cancelled, no attempt runs and firstAttemptCompleted is
        // never called.
        while (!token.IsCancellationRequested)
        {
            try
            {
                await listenOnce(token);
                // A success resets the count, so only failures in a row end the loop.
                consecutiveFailures = 0;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation of this token ends the loop; any other
                // OperationCanceledException counts as a failure.
                break;
            }
            catch (UnauthorizedAccessException)
            {
                // An access failure ends the loop at once, without retrying.
                break;
            }
            catch
            {
                consecutiveFailures++;
                // The 4th failure in a row ends the loop without a delay, so at most 3 × 250 ms =
                // 750 ms of delay comes before giving up.
                if (consecutiveFailures >= ListenerRetryLimit)
                {
                    break;
                }

                try
                {
                    await delay(ListenerRetryDelay, token);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    break;
                }
            }
            finally
            {
                // This runs on break as well, so the first attempt signals readiness even when it
                // ends the loop.
                if (firstAttempt)
                {
                    firstAttempt = false;
                    firstAttemptCompleted?.Invoke();
                }
            }
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _pipeCts?.Cancel();
        try
        {
            // The wait is bounded, so Dispose returns after 1 s even if the listener has not
            // stopped.
            _pipeTask?.Wait(TimeSpan.FromSeconds(1));
        }
        catch (AggregateException ex) when (ex.InnerExceptions.All(inner => inner is OperationCanceledException))
        {
        }

        _pipeTask = null;
        _pipeCts?.Dispose();
        _pipeCts = null;
        ActiveLocalListeners.TryRemove(GetPipeName(_mutexName), out _);
        // Removing the registration lets this process claim the same name again.
        ActiveLocalOwners.TryRemove(_mutexName, out _);
        try
        {
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex.
            _mutex?.ReleaseMutex();
        }
        catch (ApplicationException)
        {
        }

        _mutex?.Dispose();
    }

    internal static string GetPipeName(string mutexName)
    {
        // The hash is taken over the name as passed, not the platform form, so "x" and "Global\x"
        // map to different pipes.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(mutexName));
        // SHA-256 gives 64 uppercase hex characters; only the first 16 are kept.
        return "VellaTor-SingleInstance-" + Convert.ToHexString(hash)[..16];
    }
}
