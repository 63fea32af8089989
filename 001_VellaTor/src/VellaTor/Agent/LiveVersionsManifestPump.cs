using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// Keeps the live versions manifest in step with local state while the daemon runs. A timer ticks
/// every <see cref="MinWriteInterval"/>, and <see cref="Wake"/> requests a coalesced tick on the
/// thread pool. One <see cref="Tick"/> writes the manifest while a valid versions-view lease is
/// active (at most once per <see cref="MinWriteInterval"/>, and at most once per
/// <see cref="RefreshInterval"/> while the lease signature is unchanged), and deletes it the moment
/// the lease is gone or stale. An unchanged set — same content hash — is not rewritten while the
/// manifest exists, so an idle listing costs no file writes.
/// </summary>
/// <remarks>
/// Failures back off exponentially between <see cref="MinWriteInterval"/> and
/// <see cref="MaxBackoff"/> and surface to telemetry once per failure streak.
/// Timestamps are always UTC; the injectable clock only keeps the rate-limit logic unit-testable.
/// </remarks>
internal sealed class LiveVersionsManifestPump : IDisposable
{
    public static readonly TimeSpan MinWriteInterval = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long one unchanged lease signature is honored; past this, a still-present but
    /// never-renewed lease is treated as gone.
    /// </summary>
    public static readonly TimeSpan MaxLeaseHonored = TimeSpan.FromMinutes(5);

    /// <summary>Longest wait between write attempts after repeated failures.</summary>
    public static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);

    private readonly string _serviceRoot;
    private readonly Func<IEnumerable<LocalStateEntry>> _source;
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private Timer? _timer;
    private int _wakeQueued;
    private DateTimeOffset? _lastWriteAt;
    private DateTimeOffset _nextAttemptAt;

    /// <summary>When the pump first observed the currently-held lease signature.</summary>
    private DateTimeOffset _signatureSeenAt;
    /// <summary>Last-written content hash; an unchanged set is not rewritten (see <see cref="LiveVersionsManifest.ContentHash"/>).</summary>
    private string? _lastContentHash;
    private string? _lastSignature;
    private int _failureStreak;

    /// <summary>Exists only to assert the write cadence in tests.</summary>
    public int WriteCount { get; private set; }

    /// <summary>Number of failure streaks reported to telemetry.</summary>
    public int FailureNoticeCount { get; private set; }

    public LiveVersionsManifestPump(
        string serviceRoot,
        Func<IEnumerable<LocalStateEntry>> source,
        TimeProvider? clock = null)
    {
        _serviceRoot = serviceRoot;
        _source = source;
        _clock = clock ?? TimeProvider.System;
    }

    public void Start()
    {
        if (_timer is null)
        {
            // The first tick comes 2 s after Start, then every 2 s. Timer ticks and wake ticks can
            // overlap; the gate in Tick sorts that out.
            _timer = new Timer(
                _ => Tick(),
                null,
                MinWriteInterval,
                MinWriteInterval);
        }
    }

    /// <summary>
    /// A wake from a path that changed local state requests a coalesced tick on the thread pool.
    /// </summary>
    public void Wake()
    {
        // At most one wake is queued at a time. The flag is cleared before Tick runs, so a wake
        // arriving during that tick queues another.
        if (Interlocked.Exchange(ref _wakeQueued, 1) == 0)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Interlocked.Exchange(ref _wakeQueued, 0);
                Tick();
            });
        }
    }

    /// <summary>Writes or withholds the manifest once; <see langword="false"/> while rate-limited or unchanged.</summary>
    public bool Tick()
    {
        // An overlapping call returns false instead of blocking. A tick it stands in for is left
        // to the next timer tick.
        if (!Monitor.TryEnter(_gate))
        {
            return false;
        }

        try
        {
            var now = _clock.GetUtcNow();
            if (!LiveVersionsManifest.TryReadActiveLease(_serviceRoot, now, out var signature))
            {
                // When the lease is gone, all state is reset, so the next lease gets an immediate
                // write with no backoff or rate limit carried over.
                _lastSignature = null;
                _lastWriteAt = null;
                _lastContentHash = null;
                _failureStreak = 0;
                _nextAttemptAt = default;
                LiveVersionsManifest.DeleteManifest(_serviceRoot);
                return false;
            }

            // A changed signature means the lease was renewed or replaced, which restarts the
            // five-minute honor window.
            if (!string.Equals(signature, _lastSignature, StringComparison.Ordinal))
            {
                // First sight of this signature: it is fresh by construction.
                _signatureSeenAt = now;
            }
            else if (now - _signatureSeenAt >= MaxLeaseHonored)
            {
                // Present but not renewed past the window: the holder died without releasing.
                // Writing would resurrect the manifest.
                _lastContentHash = null;
                LiveVersionsManifest.DeleteManifest(_serviceRoot);
                return false;
            }

            // This is the failure backoff, checked before the rate limits.
            if (now < _nextAttemptAt)
            {
                return false;
            }

            if (_lastWriteAt is { } lastWrite)
            {
                var elapsed = now - lastWrite;
                if (elapsed < MinWriteInterval)
                {
                    return false;
                }

                // With the same signature, rewrites wait 10 s. A changed signature skips that wait
                // but still respects the 2 s minimum.
                if (string.Equals(signature, _lastSignature, StringComparison.Ordinal) &&
                    elapsed < RefreshInterval)
                {
                    return false;
                }
            }

            try
            {
                var projected = LiveVersionsManifest.Project(_source());
                var contentHash = LiveVersionsManifest.ContentHash(projected);
                // A matching hash skips the write only while the file still exists. A manifest
                // deleted by someone else is rewritten.
                if (string.Equals(contentHash, _lastContentHash, StringComparison.Ordinal) &&
                    LiveVersionsManifest.ManifestExists(_serviceRoot))
                {
                    // An unchanged check counts as a write for the rate limits, so it is not
                    // repeated for another 10 s.
                    _lastWriteAt = now;
                    _lastSignature = signature;
                    _failureStreak = 0;
                    _nextAttemptAt = default;
                    return false;
                }

                LiveVersionsManifest.Write(_serviceRoot, projected, now);
                _lastContentHash = contentHash;
                _lastWriteAt = now;
                _lastSignature = signature;
                _failureStreak = 0;
                _nextAttemptAt = default;
                WriteCount++;
                return true;
            }
            catch (Exception ex)
            {
                _lastSignature = signature;
                // The hash is cleared so the next attempt writes in full rather than skipping a
                // set the disk may not hold.
                _lastContentHash = null;
                _failureStreak++;
                // The backoff doubles from 2 s. Streaks 1, 2, 3, 4 and 5 wait 2, 4, 8, 16 and 32
                // s; streak 6 would be 64 s and is capped at 60 s.
                var backoff = TimeSpan.FromSeconds(Math.Min(
                    MaxBackoff.TotalSeconds,
                    MinWriteInterval.TotalSeconds * Math.Pow(2, _failureStreak - 1)));
                _nextAttemptAt = now + backoff;
                // Telemetry reports only the first failure of a streak. A success or a lost lease
                // resets the streak.
                if (_failureStreak == 1)
                {
                    FailureNoticeCount++;
                    Telemetry.CaptureNotice(
                        "Agent could not write the live versions manifest: " + ex.GetType().Name,
                        "agent",
                        new[] { LiveVersionsManifest.WriteFailedFingerprint, ex.GetType().Name });
                }

                return false;
            }
        }
        finally
        {
            Monitor.Exit(_gate);
        }
    }

    /// <summary>Stops the timer and deletes the manifest.</summary>
    public void Dispose()
    {
        _timer?.Dispose();
        _timer = null;
        // Taking the lock waits for a tick in progress, so the delete comes after that tick's
        // write.
        lock (_gate)
        {
            _lastContentHash = null;
            LiveVersionsManifest.DeleteManifest(_serviceRoot);
        }
    }
}
