namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Accepts each one-use harness challenge once within an expiry-bounded window. The cache
/// stores nothing while no harness is active; entries leave with their expiry timestamp so
/// an always-running launcher can never grow without limit.
/// </summary>
internal sealed class NativeTesterChallengeCache
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(20);
    private const int Capacity = 2048;
    private readonly Dictionary<string, DateTimeOffset> _used = new(StringComparer.Ordinal);
    private readonly Queue<(string Challenge, DateTimeOffset Expiry)> _order = new();

    internal bool TryUse(string challenge, DateTimeOffset now)
    {
        // Entries expire 20 minutes after use; at 2048 entries the oldest are dropped too, so a
        // dropped challenge is accepted again.
        while (_order.Count > 0 && (_order.Peek().Expiry <= (now - Lifetime) || _used.Count >= Capacity))
        {
            var expired = _order.Dequeue();
            if (_used.TryGetValue(expired.Challenge, out var expiresAt) && expiresAt == expired.Expiry)
                _used.Remove(expired.Challenge);
        }

        // No locking here: callers must serialize TryUse.
        if (!_used.TryAdd(challenge, now))
            return false;
        _order.Enqueue((challenge, now));
        return true;
    }
}
