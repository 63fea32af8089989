using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace VellaTor.Agent;

/// <summary>
/// Runs one folder's restage on a background loop. The first run comes after a 0–5 s startup delay.
/// After a success the next run is due one interval later, shifted by up to ±15% per folder. After
/// a failure the next run uses the failure callback's delay if it gives one. RequestImmediate cuts
/// the current wait short.
/// </summary>
internal sealed class RestageBackgroundScheduler : IAsyncDisposable
{
    internal const int DefaultIntervalSeconds = 15;

    private readonly string _folderId;
    private readonly TimeSpan _interval;
    private readonly Func<CancellationToken, Task> _runRestage;
    private readonly Action<string> _log;
    private readonly Func<Exception, TimeSpan?>? _onFailure;
    private readonly CancellationTokenSource _cancellation;
    private readonly ReusableWakeSignal _wakeSignal;
    private readonly object _gate = new();
    private Task? _worker;
    private bool _immediateRequested;

    public RestageBackgroundScheduler(
        string folderId,
        TimeSpan interval,
        Func<CancellationToken, Task> runRestage,
        Action<string> log,
        Func<Exception, TimeSpan?>? onFailure,
        CancellationToken cancellationToken)
    {
        _folderId = folderId;
        _interval = interval;
        _runRestage = runRestage;
        _log = log;
        _onFailure = onFailure;
        // Linked so that either the caller's token or DisposeAsync stops the loop.
        _cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        _wakeSignal = new ReusableWakeSignal(_cancellation.Token, 1);
    }

    public void Start()
    {
        if (_worker is not null)
        {
            throw new InvalidOperationException("Restage scheduler has already started.");
        }
        _worker = Task.Run(RunAsync);
    }

    public void RequestImmediate()
    {
        lock (_gate)
        {
            // The flag is set before signalling, so a loop woken by the signal always finds it. A
            // request that arrives during a run keeps the flag set, and the next pass runs again
            // at once.
            _immediateRequested = true;
        }
        _wakeSignal.Signal();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancel first so the worker leaves its wait. The signal and the source are disposed only
        // after the worker has finished using them.
        _cancellation.Cancel();
        if (_worker is not null)
        {
            try { await _worker.ConfigureAwait(false); }
            catch (OperationCanceledException) when (_cancellation.IsCancellationRequested) { }
        }
        _wakeSignal.Dispose();
        _cancellation.Dispose();
    }

    /// <summary>
    /// Gives 0–5 whole seconds, fixed per folder, so folders that start together do not all restage
    /// at the same moment.
    /// </summary>
    internal static TimeSpan GetStartupDelay(string folderId)
        => TimeSpan.FromSeconds(DeterministicRange(folderId, "startup", 6));

    internal static TimeSpan GetRecurringDelay(string folderId, TimeSpan interval, int occurrence)
    {
        // With the default 15 s interval, jitter is 2250 ms. The offset then falls in -2250..+2250
        // ms, so the delay is 12.75–17.25 s.
        long jitterMilliseconds = (long)Math.Round(
            interval.TotalMilliseconds * 0.15,
            MidpointRounding.AwayFromZero);
        // The occurrence salt gives each run a different but reproducible offset. The checked cast
        // throws OverflowException for intervals above roughly 82 days. A zero interval gives zero
        // jitter.
        long deterministicOffset = DeterministicRange(
                folderId,
                occurrence.ToString(),
                checked((int)(jitterMilliseconds * 2 + 1)))
            - jitterMilliseconds;
        return interval + TimeSpan.FromMilliseconds(deterministicOffset);
    }

    /// <summary>
    /// 12–18 s, fixed per folder.
    /// </summary>
    internal static TimeSpan GetDiskFullRetryDelay(string folderId)
        => TimeSpan.FromSeconds(12 + DeterministicRange(folderId, "disk-full", 7));

    private async Task RunAsync()
    {
        int occurrence = 0;
        DateTimeOffset dueAt = DateTimeOffset.UtcNow + GetStartupDelay(_folderId);
        CancellationToken token = _cancellation.Token;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (ConsumeImmediateRequest())
                {
                    TimeSpan? result = await RunOnceAsync(token).ConfigureAwait(false);
                    DateTimeOffset completedAt = DateTimeOffset.UtcNow;
                    // The next due time is counted from completion, so a long run does not shorten
                    // the following gap. The occurrence number advances only when no failure delay
                    // was returned.
                    dueAt = completedAt + (result ?? GetRecurringDelay(_folderId, _interval, occurrence++));
                    continue;
                }

                TimeSpan wait = dueAt - DateTimeOffset.UtcNow;
                if (wait > TimeSpan.Zero)
                {
                    await WaitForWakeOrDelayAsync(wait).ConfigureAwait(false);
                    // After a plain timeout, the loop top finds the due time passed and runs. A
                    // wake whose request was already consumed only recomputes the wait.
                    if (!ConsumeImmediateRequest())
                    {
                        continue;
                    }
                }
                TimeSpan? retryDelay = await RunOnceAsync(token).ConfigureAwait(false);
                DateTimeOffset instant = DateTimeOffset.UtcNow;
                dueAt = instant + (retryDelay ?? GetRecurringDelay(_folderId, _interval, occurrence++));
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }

    internal async Task<bool> WaitForWakeOrDelayAsync(TimeSpan delay)
    {
        CancellationToken token = _cancellation.Token;
        // Captured before waiting, so the same instance that was awaited is passed to
        // AdvanceAfterObserved.
        Task wakeTask = _wakeSignal.WaitTask;
        Task completed = await Task.WhenAny(Task.Delay(delay, token), wakeTask).ConfigureAwait(false);
        // WhenAny does not throw when the delay is cancelled. This line turns cancellation into
        // the exception that RunAsync catches.
        token.ThrowIfCancellationRequested();
        _wakeSignal.AdvanceAfterObserved(wakeTask);
        return ReferenceEquals(completed, wakeTask);
    }

    private async Task<TimeSpan?> RunOnceAsync(CancellationToken token)
    {
        DateTimeOffset started = DateTimeOffset.UtcNow;
        // Only cancellation of this loop's token propagates. Any other exception, including an
        // OperationCanceledException from an inner timeout, is handled as a failure.
        try
        {
            await _runRestage(token).ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            TimeSpan? retryDelay = null;
            // Exceptions from the callback are swallowed so it cannot end the loop. A null result
            // keeps the normal cadence.
            try { retryDelay = _onFailure?.Invoke(ex); } catch { }
            _log($"[sync][BACKPRESSURE][RESTAGE] Restage background run deferred after {(DateTimeOffset.UtcNow - started).TotalMilliseconds:0}ms; cause={ex.GetType().Name}.");
            return retryDelay;
        }
    }

    private bool ConsumeImmediateRequest()
    {
        lock (_gate)
        {
            if (!_immediateRequested)
            {
                return false;
            }
            _immediateRequested = false;
            return true;
        }
    }

    /// <summary>
    /// The same folder and salt always give the same value. exclusiveMaximum must be positive; zero
    /// throws DivideByZeroException.
    /// </summary>
    private static int DeterministicRange(string folderId, string salt, int exclusiveMaximum)
    {
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(folderId + ":" + salt));
        return (int)(BitConverter.ToUInt32(hash, 0) % (uint)exclusiveMaximum);
    }
}

/// <summary>
/// Disk-full failure state. ClearAfterSuccessfulWrite runs the given write only
/// while disk-full is reported and clears the state once the write succeeds.
/// </summary>
internal sealed class RestageFailureState
{
    private int _diskFull;

    public void ReportDiskFull() => Interlocked.Exchange(ref _diskFull, 1);

    public void ClearDiskFull() => Interlocked.Exchange(ref _diskFull, 0);

    public bool IsDiskFull() => Volatile.Read(ref _diskFull) == 1;

    /// <summary>
    /// The write is not invoked unless disk-full is reported. If the write throws, the state stays
    /// reported.
    /// </summary>
    public bool ClearAfterSuccessfulWrite(Action write)
    {
        if (!IsDiskFull())
        {
            return false;
        }

        write();
        ClearDiskFull();
        return true;
    }
}

internal static class RestageUploadPolicy
{
    public static bool EnqueueOnly => true;

    public static bool CanEnqueue(bool outboundSuppressed) => !outboundSuppressed;
}

internal static class RestageBackpressure
{
    /// <summary>
    /// Only the status code is checked. An HttpRequestException with no StatusCode matches none of
    /// these classifiers.
    /// </summary>
    public static bool IsTransientBackpressure(Exception ex)
        => ex is HttpRequestException { StatusCode: HttpStatusCode.ServiceUnavailable or HttpStatusCode.TooManyRequests };

    /// <summary>
    /// Treats ONLY an HTTP 500 as a retryable server error.
    /// </summary>
    public static bool IsRetryableServerError(Exception ex)
        => ex is HttpRequestException { StatusCode: HttpStatusCode.InternalServerError };

    /// <summary>
    /// True for a status-only HTTP 413 failure that cannot be attributed to a
    /// specific file.
    /// </summary>
    public static bool IsUnattributedPayloadTooLarge(Exception ex)
        => ex is HttpRequestException { StatusCode: HttpStatusCode.RequestEntityTooLarge };
}

/// <summary>
/// Process-wide and per folder. A call at exactly the window length emits again. Suppressed calls
/// do not move the timestamp, so the window counts from the last emitted notice. Entries are never
/// removed.
/// </summary>
internal static class RestageNoDonorThrottle
{
    public static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<string, DateTimeOffset> LastEmit = new(StringComparer.Ordinal);

    public static bool ShouldEmit(string folderId, DateTimeOffset now)
        => ShouldEmit(folderId, now, Window);

    internal static bool ShouldEmit(string folderId, DateTimeOffset now, TimeSpan window)
    {
        if (LastEmit.TryGetValue(folderId, out DateTimeOffset previous) && now - previous < window)
        {
            return false;
        }
        LastEmit[folderId] = now;
        return true;
    }
}

/// <summary>
/// Device ids are compared trimmed. An entry with a null OriginDeviceId never equals the local id,
/// so it is kept. A blank local id excludes nothing.
/// </summary>
internal static class RestageDonorNames
{
    /// <summary>
    /// Distinct names of origin devices other than the local device whose folder
    /// access matches the given flag, case-insensitively sorted.
    /// </summary>
    internal static string[] Select(IEnumerable<RestageNeededEntry> items, string? localDeviceId, bool originHasFolderAccess)
        => items
            .Where(x => x.OriginHasFolderAccess == originHasFolderAccess
                && !string.IsNullOrWhiteSpace(x.OriginDeviceName)
                && (string.IsNullOrWhiteSpace(localDeviceId)
                    || !string.Equals(x.OriginDeviceId?.Trim(), localDeviceId.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Select(x => x.OriginDeviceName!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase)
            .ToArray();
}

/// <summary>
/// Timeouts double the poll timeout up to 60 s and skip 1, 2, 4, then 8 cycles. Each 401 or refusal
/// skips 1, 2, 4, 8, 16, then 20 cycles.
/// </summary>
internal sealed class RestagePollBudget
{
    internal const int DefaultBaseSeconds = 10;
    internal const int MinBaseSeconds = 3;
    internal const int MaxBaseSeconds = 60;
    internal const int MaxSkipCycles = 8;
    internal static readonly TimeSpan MaxTimeout = TimeSpan.FromSeconds(60);
    internal static readonly TimeSpan UploadUnauthorizedQuietReset = TimeSpan.FromMinutes(30);

    /// <summary>
    /// The timeout that RecordResponse restores.
    /// </summary>
    private readonly TimeSpan _base;
    private TimeSpan _current;
    private int _consecutiveTimeouts;
    private int _cyclesToSkip;
    private int _consecutiveUnauthorized;

    /// <summary>How many 401s may each request a background session refresh before backing off upload/restage.</summary>
    internal const int MaxAuthRefreshesPerEpisode = 2;

    /// <summary>Upper bound on the heartbeat cycles skipped after an unauthorized or refused response.</summary>
    internal const int MaxAuthSkipCycles = 20;

    /// <summary>The bearer the server rejected; the skip expires when the session changes.</summary>
    private string? _rejectedBearer;

    /// <summary>Set by ForceNextPoll so the next cycle polls regardless of pending skips.</summary>
    private int _forceNextPoll;

    /// <summary>
    /// Signal for a background session refresh, requested for the first
    /// <see cref="MaxAuthRefreshesPerEpisode"/> consecutive upload/restage
    /// unauthorized outcomes. May be null.
    /// </summary>
    internal BackgroundAuthRefreshSignal? AuthRefreshSignal { get; set; }

    /// <summary>Consecutive restage-poll responses rejected as unauthorized; reset when auth is accepted.</summary>
    internal int ConsecutiveUnauthorized => _consecutiveUnauthorized;

    internal int CyclesToSkip => _cyclesToSkip;

    /// <summary>
    /// Cleared by RecordAuthAccepted, so each status is reported again in a later episode.
    /// </summary>
    private readonly HashSet<int> _reportedRefusals = new();

    internal Action<string, string, string[]> NoticeSink { get; set; }
        = static (message, category, fingerprint) =>
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(message, category, fingerprint);

    /// <summary>Consecutive upload responses rejected as unauthorized; reset by accepted responses or after a quiet period.</summary>
    private int _consecutiveUploadUnauthorized;

    /// <summary>UTC instant of the last upload HTTP 401, used for the quiet-period reset.</summary>
    private DateTimeOffset? _lastUploadUnauthorizedUtc;

    /// <summary>UTC clock used for the upload quiet-period reset.</summary>
    internal Func<DateTimeOffset> Clock { get; set; } = static () => DateTimeOffset.UtcNow;

    /// <summary>Consecutive refused upload responses, driving a bounded backoff.</summary>
    private int _consecutiveUploadRefusals;

    /// <summary>The bearer in use when an upload refusal stopped polling.</summary>
    private string? _revokedBearer;
    /// <summary>Set when an upload refusal stops polling until the bearer changes.</summary>
    private bool _stoppedForRevokedDevice;
    /// <summary>
    /// Cleared by RecordUploadAccepted.
    /// </summary>
    private readonly HashSet<UploadDrainAuthKind> _reportedUploadRefusals = new();

    internal int ConsecutiveUploadUnauthorized => _consecutiveUploadUnauthorized;

    /// <summary>True after a revoked-device upload refusal stops this live session's polling.</summary>
    internal bool StoppedForRevokedDevice => _stoppedForRevokedDevice;

    /// <summary>
    /// Upload-specific HTTP 401 handling with a bounded backoff. A rejection
    /// whose bearer is no longer the current bearer is ignored. The counter
    /// restarts after a quiet period, and the first two consecutive upload 401s
    /// request a session refresh.
    /// </summary>
    internal void RecordUploadUnauthorized(string folderId, string rejectedBearer, string currentBearer)
    {
        if (!string.Equals(rejectedBearer, currentBearer, StringComparison.Ordinal))
        {
            return;
        }
        // Kept so that ClearAuthBackoffIfBearerChanged can drop the skip once the session changes.
        _rejectedBearer = rejectedBearer;
        DateTimeOffset now = Clock();
        // Example: a 401 arriving 30 minutes or more after the previous one restarts the count at
        // 1, which requests a refresh again.
        if (_lastUploadUnauthorizedUtc is { } previous && now - previous >= UploadUnauthorizedQuietReset)
        {
            _consecutiveUploadUnauthorized = 0;
        }

        _lastUploadUnauthorizedUtc = now;
        if (_consecutiveUploadUnauthorized < int.MaxValue)
        {
            _consecutiveUploadUnauthorized++;
        }

        if (_consecutiveUploadUnauthorized <= MaxAuthRefreshesPerEpisode)
        {
            AuthRefreshSignal?.Request();
        }

        // The shift cap keeps 1 << shift far from overflow. This overwrites any skip set earlier
        // by timeouts or poll 401s.
        var shift = Math.Min(_consecutiveUploadUnauthorized - 1, DefaultBaseSeconds);
        _cyclesToSkip = Math.Min(1 << shift, MaxAuthSkipCycles);
        // Fires only when the count equals 3, so one notice is emitted per episode.
        if (_consecutiveUploadUnauthorized == 3)
        {
            NoticeSink(
                $"Restage re-upload kept being rejected (HTTP 401) for folder {folderId} " +
                $"after {MaxAuthRefreshesPerEpisode} session refresh requests; backing off.",
                "agent-sync",
                new[] { "agent-restage-upload-refused", "401" });
        }
    }

    /// <summary>
    /// Classify a refused upload outcome without retrying: a stop-worthy refusal
    /// stops polling until the bearer changes; other refusals back off for a
    /// capped number of cycles and are reported once per kind.
    /// </summary>
    internal void RecordUploadRefused(UploadDrainAuthKind kind, string folderId, bool stopSync, string rejectedBearer)
    {
        // A stop leaves the counters and the skip unchanged. ShouldPollThisCycle stays false until
        // the bearer changes.
        if (stopSync)
        {
            _stoppedForRevokedDevice = true;
            _revokedBearer = rejectedBearer;
            return;
        }

        _rejectedBearer = rejectedBearer;
        if (_consecutiveUploadRefusals < int.MaxValue)
        {
            _consecutiveUploadRefusals++;
        }
        var shift = Math.Min(_consecutiveUploadRefusals - 1, DefaultBaseSeconds);
        _cyclesToSkip = Math.Min(1 << shift, MaxAuthSkipCycles);
        if (_reportedUploadRefusals.Add(kind))
        {
            NoticeSink(
                $"Restage re-upload refused for folder {folderId}: {kind}; donor left queued, backing off.",
                "agent-sync",
                new[] { "agent-restage-upload-refused", kind.ToString() });
        }
    }

    /// <summary>Resets the upload unauthorized and refusal counters.</summary>
    internal void RecordUploadAccepted()
    {
        // Does not clear _cyclesToSkip or _rejectedBearer, so a pending skip still runs out.
        _consecutiveUploadUnauthorized = 0;
        _consecutiveUploadRefusals = 0;
        _reportedUploadRefusals.Clear();
    }

    /// <summary>
    /// Reports a refused poll status once per status code until auth is accepted again.
    /// </summary>
    internal void ReportRefusal(int statusCode, string folderId)
    {
        if (_reportedRefusals.Add(statusCode))
        {
            NoticeSink(
                $"Restage poll refused for folder {folderId}: status {statusCode}.",
                "agent-sync",
                new[] { "agent-restage-poll-refused", statusCode.ToString(CultureInfo.InvariantCulture) });
        }
    }

    internal void ClearAuthBackoffIfBearerChanged(string currentBearer)
    {
        // A stop or skip tied to an older bearer is lifted as soon as a different bearer is
        // current.
        if (_stoppedForRevokedDevice
            && !string.Equals(_revokedBearer, currentBearer, StringComparison.Ordinal))
        {
            _stoppedForRevokedDevice = false;
            _revokedBearer = null;
        }
        if (_rejectedBearer is not null
            && !string.Equals(_rejectedBearer, currentBearer, StringComparison.Ordinal))
        {
            _rejectedBearer = null;
            _cyclesToSkip = 0;
        }
    }

    internal TimeSpan CurrentTimeout => _current;
    internal int ConsecutiveTimeouts => _consecutiveTimeouts;

    internal void ForceNextPoll()
    {
        Interlocked.Exchange(ref _forceNextPoll, 1);
    }

    internal void RecordAuthAccepted()
    {
        _consecutiveUnauthorized = 0;
        _cyclesToSkip = 0;
        _rejectedBearer = null;
        _reportedRefusals.Clear();
    }

    internal bool ShouldPollThisCycle()
    {
        // A revoked-device stop overrides even a forced poll.
        if (_stoppedForRevokedDevice)
        {
            return false;
        }
        // The atomic exchange consumes a force request from another thread exactly once. It also
        // drops any pending skips.
        if (Interlocked.Exchange(ref _forceNextPoll, 0) == 1)
        {
            _cyclesToSkip = 0;
            return true;
        }
        // Each skipped cycle counts down by one.
        if (_cyclesToSkip <= 0) { return true; }
        _cyclesToSkip--;
        return false;
    }

    internal RestagePollBudget(TimeSpan baseTimeout)
    {
        _base = baseTimeout;
        _current = baseTimeout;
    }

    internal void RecordResponse()
    {
        // Leaves the unauthorized counters and the reported refusals untouched.
        _current = _base;
        _consecutiveTimeouts = 0;
        _cyclesToSkip = 0;
    }

    /// <summary>
    /// A response arrived but it was an HTTP 401: the restage session is
    /// unauthorized. A rejection whose bearer is no longer the current bearer is
    /// ignored. The first <see cref="MaxAuthRefreshesPerEpisode"/> consecutive
    /// rejections request a background session refresh; every rejection backs off
    /// polling behind a bounded cycle skip, and the third emits one notice.
    /// </summary>
    internal void RecordUnauthorized(string folderId, string rejectedBearer, string currentBearer)
    {
        if (!string.Equals(rejectedBearer, currentBearer, StringComparison.Ordinal))
        {
            return;
        }
        _rejectedBearer = rejectedBearer;
        // Unlike the upload count, this count has no quiet-period reset; only RecordAuthAccepted
        // restarts it.
        if (_consecutiveUnauthorized < int.MaxValue)
        {
            _consecutiveUnauthorized++;
        }

        if (_consecutiveUnauthorized <= MaxAuthRefreshesPerEpisode)
        {
            AuthRefreshSignal?.Request();
        }

        var shift = Math.Min(_consecutiveUnauthorized - 1, DefaultBaseSeconds);
        _cyclesToSkip = Math.Min(1 << shift, MaxAuthSkipCycles);
        if (_consecutiveUnauthorized == 3)
        {
            NoticeSink(
                $"Restage poll kept being rejected (HTTP 401) for folder {folderId} " +
                $"after {MaxAuthRefreshesPerEpisode} session refresh requests; backing off.",
                "agent-sync",
                new[] { "agent-restage-poll-refused", "401" });
        }
    }

    internal void RecordTimeout()
    {
        _consecutiveTimeouts++;
        // Example with a 10 s base: 20 s, 40 s, then 60 s thereafter.
        var doubled = TimeSpan.FromTicks(_current.Ticks * 2);
        _current = doubled > MaxTimeout ? MaxTimeout : doubled;
        var shift = Math.Min(_consecutiveTimeouts - 1, DefaultBaseSeconds);
        _cyclesToSkip = Math.Min(1 << shift, MaxSkipCycles);
    }

    /// <summary>
    /// Example: 1 gives 3 s and 90 gives 60 s.
    /// </summary>
    internal static TimeSpan ClampBase(int seconds)
        => TimeSpan.FromSeconds(Math.Clamp(seconds, MinBaseSeconds, MaxBaseSeconds));
}
