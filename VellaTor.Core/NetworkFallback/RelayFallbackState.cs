namespace VellaTor.Core.NetworkFallback;

/// <summary>
/// Failover window: once the primary relay failed and the mirror answered, credential-bearing calls
/// start on the mirror until the window ends. A mirror that failed is skipped for a short while.
/// </summary>
public sealed class RelayFallbackState
{
    public static RelayFallbackState Shared { get; } = new();
    public static TimeSpan DefaultFallbackDuration { get; } = TimeSpan.FromMinutes(30);
    public static TimeSpan MirrorRetryAfter { get; } = TimeSpan.FromMinutes(2);

    private readonly object _gate = new();
    private DateTimeOffset _activeUntil = DateTimeOffset.MinValue;
    private DateTimeOffset _mirrorUnavailableUntil = DateTimeOffset.MinValue;

    public bool IsActive(TimeProvider time)
    {
        lock (_gate) return time.GetUtcNow() < _activeUntil;
    }

    /// <summary>Opens (or extends) the window; true when it was not open before.</summary>
    public bool Activate(TimeProvider time, TimeSpan duration)
    {
        lock (_gate)
        {
            var now = time.GetUtcNow();
            var wasActive = now < _activeUntil;
            if (now + duration > _activeUntil) _activeUntil = now + duration;
            return !wasActive;
        }
    }

    public bool IsMirrorAvailable(TimeProvider time)
    {
        lock (_gate) return time.GetUtcNow() >= _mirrorUnavailableUntil;
    }

    public void MarkMirrorUnavailable(TimeProvider time)
    {
        lock (_gate) _mirrorUnavailableUntil = time.GetUtcNow() + MirrorRetryAfter;
    }

    public void ClearMirrorUnavailable()
    {
        lock (_gate) _mirrorUnavailableUntil = DateTimeOffset.MinValue;
    }
}

/// <summary>Request options read by the failover handlers.</summary>
public static class RelayFallbackHandler
{
    /// <summary>A factory that rebuilds the request (body included) for a replay on another origin.</summary>
    public static readonly HttpRequestOptionsKey<Func<HttpRequestMessage>> ReplayRequestFactory = new("VellaTor.RelayFallback.ReplayRequestFactory");
}
