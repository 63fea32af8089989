using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace VellaTor.Agent;

/// <summary>
/// Socket policy for the agent's HTTP connections: a SocketsHttpHandler whose
/// connect callback races the resolved addresses (RFC 8305 Happy Eyeballs)
/// and caps the unsent data the kernel keeps queued on each socket.
/// </summary>
internal static class AgentHttpConnectionPolicy
{
    /// <summary>
    /// Upper bound on unsent bytes queued in the kernel send buffer
    /// (TCP_NOTSENT_LOWAT) where the platform supports it.
    /// </summary>
    internal const int NotSentLowWaterBytes = 128 * 1024;

    /// <summary>
    /// Creates the handler for the agent's HTTP client. Pooled connections are
    /// recycled after the change-feed read timeout and dropped after staying
    /// idle for half of it (at least 5 s).
    /// </summary>
    internal static SocketsHttpHandler CreateHandler(TimeSpan connectTimeout, TimeSpan changeFeedReadTimeout)
    {
        // Zero or negative timeouts are rejected here so the handler is never built with a value
        // that would end every connect or pooled connection at once.
        if (connectTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(connectTimeout));
        if (changeFeedReadTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(changeFeedReadTimeout));

        // Idle timeout is half the read timeout with a 5 s floor: 60 s gives 30 s idle, 6 s gives
        // 5 s.
        return new SocketsHttpHandler
        {
            ConnectTimeout = connectTimeout,
            PooledConnectionLifetime = changeFeedReadTimeout,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(Math.Max(5, changeFeedReadTimeout.TotalSeconds / 2)),
            UseCookies = false,
            ConnectCallback = ConnectAsync,
        };
    }

    private static async ValueTask<System.IO.Stream> ConnectAsync(
        SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var endpoint = context.DnsEndPoint;
        // A literal IP host skips DNS and is raced as a single candidate.
        var addresses = IPAddress.TryParse(endpoint.Host, out var literal)
            ? [literal]
            : await Dns.GetHostAddressesAsync(endpoint.Host, cancellationToken).ConfigureAwait(false);
        return await ConnectToFirstAsync(
            addresses,
            endpoint.Port,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Delay before the next connection attempt is started (RFC 8305).</summary>
    internal static readonly TimeSpan HappyEyeballsAttemptDelay = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Connects with Happy Eyeballs racing (RFC 8305): usable addresses are
    /// interleaved by family, a new attempt starts every
    /// HappyEyeballsAttemptDelay, the first successful connection wins and
    /// the losers are disposed. Each attempt uses a TCP socket with Nagle
    /// disabled and the not-sent low-water mark applied.
    /// </summary>
    internal static async Task<Stream> ConnectToFirstAsync(
        IReadOnlyList<IPAddress> addresses,
        int port,
        CancellationToken cancellationToken,
        Func<AddressFamily, Socket>? socketFactory = null,
        Action<Socket>? onConnected = null)
    {
        socketFactory ??= family => new Socket(family, SocketType.Stream, ProtocolType.Tcp);
        // Addresses the OS cannot open are dropped; if none remain, the race throws HostNotFound.
        var usableAddresses = addresses.Where(static address =>
            (address.AddressFamily != AddressFamily.InterNetworkV6 || Socket.OSSupportsIPv6) &&
            (address.AddressFamily != AddressFamily.InterNetwork || Socket.OSSupportsIPv4)).ToList();
        var candidates = InterleaveFamilies(usableAddresses);
        // Each attempt disposes its own socket on failure, so only a connected socket ever leaves
        // the callback.
        var socket = await RaceConnectAsync(candidates, async (address, token) =>
        {
            Socket? attempt = null;
            try
            {
                attempt = socketFactory(address.AddressFamily);
                attempt.NoDelay = true;
                TryApplyNotSentLowWater(attempt);
                await attempt.ConnectAsync(new IPEndPoint(address, port), token).ConfigureAwait(false);
                return attempt;
            }
            catch
            {
                // The attempt is still null if the socket factory itself threw.
                attempt?.Dispose();
                throw;
            }
        }, HappyEyeballsAttemptDelay, cancellationToken).ConfigureAwait(false);
        try
        {
            // The socket is disposed if onConnected throws; once wrapped, the NetworkStream owns
            // it.
            onConnected?.Invoke(socket);
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Interleaves the already-ordered addresses by family (RFC 8305,
    /// Section 4), alternating the first address's family with the other one
    /// and keeping the original order within each family.
    /// </summary>
    internal static List<IPAddress> InterleaveFamilies(IReadOnlyList<IPAddress> ordered)
    {
        // With fewer than two addresses the order is kept as a copy.
        if (ordered.Count < 2) return [.. ordered];

        // Every family other than the first counts as the other one. For example, [v6a, v6b, v4a]
        // becomes [v6a, v4a, v6b].
        var firstFamily = ordered[0].AddressFamily;
        var firstFamilyAddresses = ordered.Where(a => a.AddressFamily == firstFamily).ToList();
        var otherFamilyAddresses = ordered.Where(a => a.AddressFamily != firstFamily).ToList();
        var interleaved = new List<IPAddress>(ordered.Count);
        var longest = Math.Max(firstFamilyAddresses.Count, otherFamilyAddresses.Count);
        for (var index = 0; index < longest; index++)
        {
            if (index < firstFamilyAddresses.Count) interleaved.Add(firstFamilyAddresses[index]);
            if (index < otherFamilyAddresses.Count) interleaved.Add(otherFamilyAddresses[index]);
        }
        return interleaved;
    }

    /// <summary>
    /// RFC 8305 connection racing: candidates are started in order, the next
    /// one starts whenever <paramref name="attemptDelay"/> elapses without a
    /// winner or an attempt fails, and the first success (completion order,
    /// not candidate order) wins. Remaining attempts are canceled and any
    /// socket they still produce is disposed. If no attempt succeeds the last
    /// failure is rethrown.
    /// </summary>
    internal static async Task<Socket> RaceConnectAsync(
        IReadOnlyList<IPAddress> candidates,
        Func<IPAddress, CancellationToken, Task<Socket>> connect,
        TimeSpan attemptDelay,
        CancellationToken cancellationToken)
    {
        using var attempts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var pending = new List<Task<Socket>>();
        var next = 0;
        Exception? lastFailure = null;
        try
        {
            while (true)
            {
                // With nothing in flight the next candidate starts without waiting; with no
                // candidates left the loop ends.
                if (pending.Count == 0)
                {
                    if (next >= candidates.Count) break; // all attempts exhausted
                    pending.Add(StartAttempt(connect, candidates[next++], attempts.Token));
                }
                // After the last candidate has started there is no stagger timer, so the loop
                // waits only on the pending attempts.
                var stagger = next < candidates.Count ? Task.Delay(attemptDelay, attempts.Token) : null;
                Task won = stagger is null
                    ? await Task.WhenAny(pending).ConfigureAwait(false)
                    : await Task.WhenAny(pending.Cast<Task>().Append(stagger)).ConfigureAwait(false);
                // The linked token also cancels the attempts, so the caller's cancellation is
                // checked after every wake-up.
                cancellationToken.ThrowIfCancellationRequested();
                // The timer won, so one more attempt joins the race and a fresh timer starts on
                // the next pass.
                if (ReferenceEquals(won, stagger))
                {
                    pending.Add(StartAttempt(connect, candidates[next++], attempts.Token));
                    continue;
                }
                var finished = (Task<Socket>)won;
                pending.Remove(finished);
                // The first attempt to complete successfully wins, whatever its place in the
                // candidate order.
                if (finished.IsCompletedSuccessfully) return finished.Result;
                var failure = finished.Exception?.GetBaseException();
                // A SocketException only fails this candidate; any other
                // fault is rethrown by awaiting the task.
                if (failure is not SocketException && !finished.IsCanceled)
                    await finished.ConfigureAwait(false);
                // A canceled attempt carries no exception, so the previous failure is kept.
                lastFailure = failure ?? lastFailure;
                // A failed attempt frees its slot for the next candidate
                // immediately, not only on the timer.
                if (next < candidates.Count) pending.Add(StartAttempt(connect, candidates[next++], attempts.Token));
            }
        }
        finally
        {
            // Losers are canceled. A socket one still produces is disposed and any fault is
            // observed so it is not raised as unobserved.
            attempts.Cancel(); // cancel the losers
            foreach (var lingering in pending)
                lingering.ContinueWith(static task =>
                {
                    if (task.IsCompletedSuccessfully) task.Result.Dispose();
                    else _ = task.Exception;
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
        // An empty candidate list reaches here with no failure recorded, so HostNotFound is
        // thrown.
        throw lastFailure ?? new SocketException((int)SocketError.HostNotFound);
    }

    private static Task<Socket> StartAttempt(
        Func<IPAddress, CancellationToken, Task<Socket>> connect, IPAddress address, CancellationToken token)
    {
        try
        {
            return connect(address, token);
        }
        catch (Exception failure)
        {
            // A synchronous throw becomes a faulted task and is handled like any other failed
            // attempt.
            return Task.FromException<Socket>(failure);
        }
    }

    /// <summary>
    /// Applies TCP_NOTSENT_LOWAT on Linux and macOS. Returns false on other
    /// platforms or when the socket rejects the option.
    /// </summary>
    internal static bool TryApplyNotSentLowWater(Socket socket)
    {
        int optionName;
        if (OperatingSystem.IsLinux())
        {
            // The option number differs per platform, so a single constant cannot serve both.
            optionName = 25;      // TCP_NOTSENT_LOWAT, linux/tcp.h uapi
        }
        else if (OperatingSystem.IsMacOS())
        {
            optionName = 513;     // TCP_NOTSENT_LOWAT, netinet/tcp.h
        }
        else
        {
            return false;
        }
        try
        {
            // The value is passed as the 4-byte native encoding of an int.
            socket.SetRawSocketOption(
                (int)SocketOptionLevel.Tcp,
                optionName,
                BitConverter.GetBytes(NotSentLowWaterBytes));
            return true;
        }
        catch (Exception ex) when (ex is SocketException or PlatformNotSupportedException
            or NotSupportedException or ObjectDisposedException)
        {
            // Failing to set the option is not fatal; the connection proceeds without the cap.
            return false;
        }
    }
}
