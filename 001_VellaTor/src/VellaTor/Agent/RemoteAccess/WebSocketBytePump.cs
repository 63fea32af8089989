/*
 * Copies bytes both ways between a TCP socket and a WebSocket, or between two WebSockets, and
 * records the outcome in a PumpReport. Each PumpAsync starts two copy loops on the thread pool
 * that share one linked CancellationTokenSource. Whichever loop ends first cancels that source in
 * its finally block, which wakes the other loop. The first loop to call NoteCompletion decides the
 * recorded first completion. Once both loops have finished, Complete freezes Duration and the
 * report is returned.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// One instance is shared by both copy loops of a pump, so its counters and timestamps are written
/// from two threads at once.
/// </summary>
internal sealed class PumpReport
{
    /// <summary>
    /// Stopwatch ticks are used instead of wall-clock time, so Duration is not affected by changes
    /// to the system clock.
    /// </summary>
    private readonly long _startedTimestamp = Stopwatch.GetTimestamp();
    // Zero while the pump is running.
    private long _completedTimestamp;
    private readonly object _lock = new();
    /// <summary>
    /// These hold the UTC DateTime ticks of the latest successful read or write. Zero means none
    /// has happened yet, and ReadTimestamp turns zero into null.
    /// </summary>
    private long _lastSuccessfulReadUtcTicks;
    private long _lastSuccessfulWriteUtcTicks;

    /// <summary>
    /// These are public fields so the loops can pass them by ref to Interlocked.Add.
    /// </summary>
    public long BytesToWebSocket;
    public long BytesFromWebSocket;
    /// <summary>
    /// Set directly when a Close frame arrives. NoteCompletion sets it only if it is still null.
    /// </summary>
    public WebSocketCloseStatus? RemoteCloseStatus;
    public string? RemoteCloseDescription;
    public string? Fault;
    public string? FaultDirection;
    public string? FirstCompletionDirection;
    public string? FirstCompletionSide;
    public string? FirstCompletionKind;
    public string? ExceptionType;
    public string? ExceptionMessage;

    public TimeSpan Duration
    {
        get
        {
            var end = Volatile.Read(ref _completedTimestamp);
            // Until Complete runs, the duration is measured up to now. After that it is fixed at
            // the completion stamp.
            return Stopwatch.GetElapsedTime(_startedTimestamp, end != 0 ? end : Stopwatch.GetTimestamp());
        }
    }

    public DateTimeOffset? LastSuccessfulReadAtUtc => ReadTimestamp(_lastSuccessfulReadUtcTicks);
    public DateTimeOffset? LastSuccessfulWriteAtUtc => ReadTimestamp(_lastSuccessfulWriteUtcTicks);

    /// <summary>
    /// A close with NormalClosure or Empty is not a refusal, but any other status from the peer is.
    /// For example, PolicyViolation gives true, and no close at all gives false.
    /// </summary>
    public bool RemoteRefused => RemoteCloseStatus is not null
        && RemoteCloseStatus != WebSocketCloseStatus.NormalClosure
        && RemoteCloseStatus != WebSocketCloseStatus.Empty;

    /// <summary>
    /// The side is taken from the direction prefix: "tcp→ws" gives local_tcp, and every other
    /// direction gives relay_websocket.
    /// </summary>
    internal void NoteFault(string direction, Exception ex) =>
        NoteCompletion(direction, DirectionSource(direction), "fault", ex, null, null);

    internal void NoteSuccessfulRead() => Interlocked.Exchange(ref _lastSuccessfulReadUtcTicks, DateTime.UtcNow.Ticks);
    internal void NoteSuccessfulWrite() => Interlocked.Exchange(ref _lastSuccessfulWriteUtcTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// Only the first call has any effect; later calls return without changes, so these fields
    /// describe whichever loop ended first. The close status and reason are filled only when unset,
    /// which keeps values already written when a Close frame was received.
    /// </summary>
    internal void NoteCompletion(string direction, string side, string kind, Exception? exception, WebSocketCloseStatus? closeStatus, string? closeReason)
    {
        lock (_lock)
        {
            if (FirstCompletionDirection is not null) return;
            FirstCompletionDirection = direction;
            FirstCompletionSide = side;
            FirstCompletionKind = kind;
            if (exception is not null)
            {
                ExceptionType = exception.GetType().Name;
                // The exception message is passed through Telemetry.ScrubText before it is stored.
                // Fault joins the type name and the scrubbed message.
                ExceptionMessage = VellaTor.Core.Diagnostics.Telemetry.ScrubText(exception.Message);
                Fault = $"{ExceptionType}: {ExceptionMessage}";
                FaultDirection = direction;
            }
            RemoteCloseStatus ??= closeStatus;
            RemoteCloseDescription ??= closeReason;
        }
    }

    /// <summary>
    /// CompareExchange against zero keeps the first completion stamp if Complete is called more
    /// than once.
    /// </summary>
    internal void Complete() => Interlocked.CompareExchange(ref _completedTimestamp, Stopwatch.GetTimestamp(), 0);

    /// <summary>
    /// A remote refusal counts as unexpected even when a stop was requested. Without a requested
    /// stop, any recorded exception also counts, as does a first completion of websocket_not_open
    /// or cancelled. For example, tcp_eof first, with no exception and no refusal, gives false.
    /// </summary>
    public bool WasUnexpected(bool stopRequested) =>
        RemoteRefused
        || (!stopRequested
            && (ExceptionType is not null
                || FirstCompletionKind is "websocket_not_open" or "cancelled"));

    /// <summary>
    /// Builds a single space-separated line. The remote close and the fault appear only when they
    /// are set.
    /// </summary>
    public override string ToString()
    {
        var facts = new List<string>
        {
            $"durationMs={Duration.TotalMilliseconds:0}",
            $"tx={BytesToWebSocket}B",
            $"rx={BytesFromWebSocket}B",
            $"firstSide={FirstCompletionSide ?? "unknown"}",
            $"firstDirection={FirstCompletionDirection ?? "unknown"}",
            $"firstKind={FirstCompletionKind ?? "unknown"}",
            $"lastReadUtc={FormatTimestamp(LastSuccessfulReadAtUtc)}",
            $"lastWriteUtc={FormatTimestamp(LastSuccessfulWriteAtUtc)}"
        };
        if (RemoteCloseStatus is not null) facts.Add($"remoteClose={RemoteCloseStatus} reason=\"{RemoteCloseDescription ?? "—"}\"");
        if (Fault is not null) facts.Add($"fault[{FaultDirection}]={Fault}");
        return string.Join(" ", facts);
    }
    private static string DirectionSource(string direction) => direction.StartsWith("tcp", StringComparison.Ordinal)
        ? "local_tcp" : "relay_websocket";
    private static DateTimeOffset? ReadTimestamp(long ticks)
    {
        var value = Volatile.Read(ref ticks);
        return value == 0 ? null : new DateTimeOffset(new DateTime(value, DateTimeKind.Utc));
    }
    private static string FormatTimestamp(DateTimeOffset? value) => value?.ToString("O", System.Globalization.CultureInfo.InvariantCulture) ?? "none";
}

internal static class WebSocketBytePump
{
    /// <summary>
    /// Runs tcp→ws and ws→tcp concurrently. The linked source lets either loop stop the other
    /// without cancelling the caller's token.
    /// </summary>
    public static async Task<PumpReport> PumpAsync(Socket tcpSocket, WebSocket webSocket, CancellationToken cancellationToken)
    {
        var report = new PumpReport();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = linked.Token;
        // If the token is already cancelled here, the loop never starts and the awaited WhenAll
        // throws. The finally block still stamps completion.
        var tcpToWs = Task.Run(() => CopyTcpToWebSocketAsync(tcpSocket, webSocket, linked, token, report), token);
        var wsToTcp = Task.Run(() => CopyWebSocketToTcpAsync(webSocket, tcpSocket, linked, token, report), token);
        // Completion is stamped in finally, so Duration is fixed even when a loop throws.
        try { await Task.WhenAll(tcpToWs, wsToTcp).ConfigureAwait(false); }
        finally { report.Complete(); }
        return report;
    }

    /// <summary>
    /// Bridges two WebSocket pipes. No byte retry or replay layer is introduced.
    /// </summary>
    public static async Task<PumpReport> PumpAsync(WebSocket source, WebSocket destination, CancellationToken cancellationToken)
    {
        var report = new PumpReport();
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var token = linked.Token;
        // Both directions use the same copier with source and destination swapped. Each one closes
        // the output of its own destination when it exits.
        var sourceToDestination = Task.Run(() =>
            CopyWebSocketToWebSocketAsync(source, destination, linked, token, report), token);
        var destinationToSource = Task.Run(() =>
            CopyWebSocketToWebSocketAsync(destination, source, linked, token, report), token);
        try { await Task.WhenAll(sourceToDestination, destinationToSource).ConfigureAwait(false); }
        finally { report.Complete(); }
        return report;
    }

    /// <summary>
    /// Each TCP read of up to 64 KiB is sent as one complete binary WebSocket message, so message
    /// sizes follow the TCP read sizes.
    /// </summary>
    private static async Task CopyTcpToWebSocketAsync(Socket source, WebSocket destination, CancellationTokenSource stop, CancellationToken token, PumpReport report)
    {
        var buffer = new byte[64 * 1024];
        const string direction = "tcp→ws";
        // Stays "cancelled" unless the loop sets another kind. Both a loop that sees the token
        // cancelled and an OperationCanceledException report "cancelled".
        var completionKind = "cancelled";
        Exception? completionException = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var read = await source.ReceiveAsync(buffer, SocketFlags.None, token).ConfigureAwait(false);
                // A zero-byte receive means the TCP peer has closed its sending side.
                if (read <= 0)
                {
                    completionKind = "tcp_eof";
                    return;
                }
                report.NoteSuccessfulRead();
                // Ends with websocket_not_open instead of sending once the WebSocket has left the
                // Open state.
                if (destination.State != WebSocketState.Open)
                {
                    completionKind = "websocket_not_open";
                    return;
                }
                await destination.SendAsync(new ArraySegment<byte>(buffer, 0, read), WebSocketMessageType.Binary, true, token).ConfigureAwait(false);
                report.NoteSuccessfulWrite();
                Interlocked.Add(ref report.BytesToWebSocket, read);
            }
        }
        catch (OperationCanceledException canceled)
        {
            completionException = canceled;
        }
        catch (Exception ex)
        {
            completionKind = "fault";
            completionException = ex;
        }
        finally
        {
            // Records this loop's completion before it closes and cancels. This keeps the other
            // loop, which cancellation wakes, from recording "cancelled" first.
            report.NoteCompletion(direction, "local_tcp", completionKind, completionException,
                destination.CloseStatus, destination.CloseStatusDescription);
            // A fault closes with InternalServerError and "data pump fault". Any other ending
            // closes with NormalClosure.
            await TryCloseWebSocketAsync(destination,
                completionKind == "fault" ? WebSocketCloseStatus.InternalServerError : WebSocketCloseStatus.NormalClosure,
                completionKind == "fault" ? "data pump fault" : "pipe closed").ConfigureAwait(false);
            // Cancelling the shared source stops the opposite loop's pending receive.
            stop.Cancel();
        }
    }

    private static async Task CopyWebSocketToTcpAsync(WebSocket source, Socket destination, CancellationTokenSource stop, CancellationToken token, PumpReport report)
    {
        var buffer = new byte[64 * 1024];
        const string direction = "ws→tcp";
        var completionKind = "cancelled";
        Exception? completionException = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var result = await source.ReceiveAsync(buffer, token).ConfigureAwait(false);
                // A Close frame writes the peer's status and reason straight into the report,
                // before NoteCompletion runs in finally.
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    completionKind = "websocket_close";
                    report.RemoteCloseStatus = source.CloseStatus;
                    report.RemoteCloseDescription = source.CloseStatusDescription;
                    return;
                }
                report.NoteSuccessfulRead();
                // A zero-length data frame counts as a read but nothing is written to TCP.
                if (result.Count > 0)
                {
                    // SendAllAsync keeps sending because one socket send may accept fewer bytes
                    // than it was given.
                    await SendAllAsync(destination, new ReadOnlyMemory<byte>(buffer, 0, result.Count), token).ConfigureAwait(false);
                    report.NoteSuccessfulWrite();
                    Interlocked.Add(ref report.BytesFromWebSocket, result.Count);
                }
            }
        }
        catch (OperationCanceledException canceled)
        {
            completionException = canceled;
        }
        catch (Exception ex)
        {
            completionKind = "fault";
            completionException = ex;
        }
        finally
        {
            report.NoteCompletion(direction, "relay_websocket", completionKind, completionException,
                source.CloseStatus, source.CloseStatusDescription);
            // Any exception from Shutdown is ignored, so the cancel below still runs.
            try { destination.Shutdown(SocketShutdown.Both); } catch { }
            stop.Cancel();
        }
    }

    private static async Task CopyWebSocketToWebSocketAsync(
        WebSocket source,
        WebSocket destination,
        CancellationTokenSource stop,
        CancellationToken token,
        PumpReport report)
    {
        var buffer = new byte[64 * 1024];
        const string direction = "ws→ws";
        var completionKind = "cancelled";
        Exception? completionException = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                var result = await source.ReceiveAsync(buffer, token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    completionKind = "websocket_close";
                    report.RemoteCloseStatus = source.CloseStatus;
                    report.RemoteCloseDescription = source.CloseStatusDescription;
                    return;
                }
                report.NoteSuccessfulRead();
                // Forwards with the source frame's EndOfMessage flag, so message boundaries are
                // kept. The message type is always Binary, even when the source frame was Text.
                if (result.Count > 0 && destination.State == WebSocketState.Open)
                {
                    await destination.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count),
                        WebSocketMessageType.Binary, result.EndOfMessage, token).ConfigureAwait(false);
                    report.NoteSuccessfulWrite();
                    Interlocked.Add(ref report.BytesFromWebSocket, result.Count);
                }
                else if (destination.State != WebSocketState.Open)
                {
                    completionKind = "websocket_not_open";
                    return;
                }
            }
        }
        catch (OperationCanceledException canceled)
        {
            completionException = canceled;
        }
        catch (Exception ex)
        {
            completionKind = "fault";
            completionException = ex;
        }
        finally
        {
            // Both directions of a WebSocket-to-WebSocket pump report the side as
            // source_websocket.
            report.NoteCompletion(direction, "source_websocket", completionKind, completionException,
                source.CloseStatus, source.CloseStatusDescription);
            await TryCloseWebSocketAsync(destination,
                completionKind == "fault" ? WebSocketCloseStatus.InternalServerError : WebSocketCloseStatus.NormalClosure,
                completionKind == "fault" ? "data pump fault" : "pipe closed").ConfigureAwait(false);
            stop.Cancel();
        }
    }

    internal static Task SendAllAsync(Socket destination, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken) =>
        SendAllAsync(buffer, (remaining, token) =>
            destination.SendAsync(remaining, SocketFlags.None, token), cancellationToken);

    /// <summary>
    /// Sends the remaining slice until every byte is written. For example, with 10 bytes and sends
    /// returning 4 then 6, sent goes 4, then 10, and the loop ends. A send returning zero or less
    /// throws IOException, and an empty buffer sends nothing.
    /// </summary>
    internal static async Task SendAllAsync(
        ReadOnlyMemory<byte> buffer,
        Func<ReadOnlyMemory<byte>, CancellationToken, ValueTask<int>> send,
        CancellationToken cancellationToken)
    {
        var sent = 0;
        while (sent < buffer.Length)
        {
            var written = await send(buffer[sent..], cancellationToken).ConfigureAwait(false);
            if (written <= 0) throw new IOException("Socket closed before the buffered DATA frame was fully written.");
            sent += written;
        }
    }

    private static async Task TryCloseWebSocketAsync(
        WebSocket webSocket,
        WebSocketCloseStatus status = WebSocketCloseStatus.NormalClosure,
        string reason = "pipe closed")
    {
        // Only a socket in the Open state gets a close. In any other state, including
        // CloseReceived, nothing is sent.
        if (webSocket.State != WebSocketState.Open) return;
        try
        {
            // CloseOutputAsync sends a close frame without waiting for the peer's reply. The
            // two-second timeout bounds it, and any failure, including the timeout, is ignored.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await webSocket.CloseOutputAsync(status, reason, timeout.Token).ConfigureAwait(false);
        }
        catch { }
    }
}
