using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;

namespace VellaTor.Core.NetworkFallback;

/// <summary>
/// Latch for networks that stall large bodies (a DPI middlebox cuts streams after about 56 KB).
/// A stall recorded against an origin latches it for <see cref="LatchDuration"/>: transfers to it
/// go in small pieces on fresh connections until a recovery probe clears the latch.
/// </summary>
public static class TspuTransportBudget
{
    public static TimeSpan DefaultChunkTimeout { get; } = TimeSpan.FromSeconds(30);
    public static TimeSpan LatchDuration { get; } = TimeSpan.FromMinutes(30);
    public static TimeSpan RecoveryProbeInterval { get; } = TimeSpan.FromSeconds(60);

    /// <summary>Callback a piece-mode transport invokes each time the relay acknowledges a piece.</summary>
    public static readonly HttpRequestOptionsKey<Action> PieceAcknowledgedOption = new("VellaTor.Tspu.PieceAcknowledged");

    /// <summary>Minimum throughput assumed while writing a body before the write counts as stalled.</summary>
    private const long MinimumWriteBytesPerSecond = 16 * 1024;

    private const string AnyOrigin = "*";
    private static readonly ConcurrentDictionary<string, long> LatchedUntilTick = new(StringComparer.OrdinalIgnoreCase);
    private static long _nextRecoveryProbeTick = long.MinValue;

    private static string Key(Uri? origin) =>
        origin is { IsAbsoluteUri: true } ? origin.GetLeftPart(UriPartial.Authority) : AnyOrigin;

    private static bool Latched(string key) =>
        LatchedUntilTick.TryGetValue(key, out var until) && Environment.TickCount64 < until;

    /// <summary>True while any origin (or the process as a whole) is latched.</summary>
    public static bool IsActive => LatchedUntilTick.Keys.Any(Latched);

    public static bool IsActiveFor(Uri? origin) => Latched(Key(origin)) || Latched(AnyOrigin);

    /// <summary>Latches an origin (or, without one, every origin) after a body stalled mid-stream.</summary>
    public static void RecordStreamStall(Uri? origin = null) =>
        LatchedUntilTick[Key(origin)] = Environment.TickCount64 + (long)LatchDuration.TotalMilliseconds;

    /// <summary>A body passed in full: the origin's latch and any process-wide latch are lifted.</summary>
    public static void ClearStall(Uri? origin)
    {
        LatchedUntilTick.TryRemove(Key(origin), out _);
        LatchedUntilTick.TryRemove(AnyOrigin, out _);
    }

    /// <summary>Clears a latch after a passed recovery probe; true when one was in force.</summary>
    public static bool ClearStallAfterRecoveryProbe(Uri? origin)
    {
        var wasActive = IsActiveFor(origin);
        ClearStall(origin);
        return wasActive;
    }

    /// <summary>At most one recovery probe per interval process-wide; true for the caller that may probe now.</summary>
    public static bool TryClaimRecoveryProbe(TimeSpan? interval = null)
    {
        var now = Environment.TickCount64;
        var next = Interlocked.Read(ref _nextRecoveryProbeTick);
        if (now < next) return false;
        var after = now + (long)(interval ?? RecoveryProbeInterval).TotalMilliseconds;
        return Interlocked.CompareExchange(ref _nextRecoveryProbeTick, after, next) == next;
    }

    /// <summary>How long writing a body of this size may take before the write counts as stalled.</summary>
    public static TimeSpan ComputeProbeWriteStallTimeout(long bodyBytes) =>
        TimeSpan.FromSeconds(5 + Math.Max(0, bodyBytes) / (double)MinimumWriteBytesPerSecond);

    /// <summary>Piece requests: HTTP/1.1 without 100-continue; a fresh connection when asked.</summary>
    public static void ConfigureChunkRequest(HttpRequestMessage request, bool forceClose)
    {
        request.Version = HttpVersion.Version11;
        request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
        request.Headers.ExpectContinue = false;
        if (forceClose) request.Headers.ConnectionClose = true;
    }

    /// <summary>
    /// True when a failure looks like a stalled stream rather than a refusal: a timeout the caller
    /// did not ask for, or the connection dying mid-body.
    /// </summary>
    public static bool IsTransportStall(Exception exception, CancellationToken callerToken, bool overallRequestTimedOut = false)
    {
        if (callerToken.IsCancellationRequested) return false;
        return exception switch
        {
            OperationCanceledException or TimeoutException => true,
            HttpRequestException { StatusCode: null, InnerException: IOException or SocketException or null } => true,
            IOException => true,
            _ => overallRequestTimedOut && exception.InnerException is not null
                && IsTransportStall(exception.InnerException, callerToken, overallRequestTimedOut),
        };
    }
}

/// <summary>How parallel upload streams back off when the relay's piece staging is full.</summary>
public static class TspuStagingRefusal
{
    /// <summary>A second refusal within this window (after progress) gives a stream back.</summary>
    public static TimeSpan RepeatedRefusalWindow { get; } = TimeSpan.FromSeconds(10);

    /// <summary>Consecutive acknowledged chunks before a withheld stream is restored.</summary>
    public const int StreamRestoreAfterAckedChunks = 4;
}

/// <summary>The relay refused a piece because its staging area is full or busy.</summary>
public sealed class TspuStagingRefusedException(string error, string? message = null)
    : Exception(message ?? "The relay refused the piece: " + error)
{
    /// <summary>The relay's error code, e.g. "tspu_staging_busy".</summary>
    public string Error { get; } = error;
}
