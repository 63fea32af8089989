/*
 * Maps random one-shot tokens to normalized routes, each expiring a fixed lifetime after it was
 * added. Add, Contains, TryResolve and Count each take the lock and prune expired entries against
 * the injected clock first, so none of them sees an expired token. TryResolve deletes the entry it
 * returns, so a token resolves at most once.
 */
namespace VellaTor.Launcher.Cross.Services;

/// One-shot route tokens for notification activation. A token is
/// resolved at most once and expires after its lifetime.
internal sealed class NotificationActivationRegistry
{
    internal NotificationActivationRegistry(
        Func<DateTimeOffset>? clock = null,
        int capacity = 512,
        TimeSpan? lifetime = null)
    {
        if (capacity < 1)
            throw new ArgumentOutOfRangeException(nameof(capacity));
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _capacity = capacity;
        _lifetime = lifetime ?? TimeSpan.FromHours(24);
        // Checked after defaulting, so an explicit zero or negative lifetime throws while an
        // omitted one becomes 24 hours.
        if (_lifetime <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(lifetime));
    }

    internal string Add(string route)
    {
        lock (_gate)
        {
            var now = _clock();
            Prune(now);

            // Pruning first means only live entries are evicted. The evicted entry is the one with
            // the earliest ExpiresAt, which is the oldest add when the clock only moves forward.
            if (_routes.Count >= _capacity)
                _routes.Remove(_routes.MinBy(pair => pair.Value.ExpiresAt).Key);

            // The N format gives 32 hex digits without hyphens.
            var token = Guid.NewGuid().ToString("N");
            _routes[token] = new Entry(
                MacNativeNotifier.NormalizeRoute(route),
                now + _lifetime);
            return token;
        }
    }

    internal bool Contains(string token)
    {
        lock (_gate)
        {
            Prune(_clock());
            return _routes.ContainsKey(token);
        }
    }

    internal bool TryResolve(string token, out string route)
    {
        lock (_gate)
        {
            Prune(_clock());
            // The Remove overload with an out value fetches and deletes in one step, which makes
            // resolution one-shot.
            if (_routes.Remove(token, out var entry))
            {
                route = entry.Route;
                return true;
            }

            route = string.Empty;
            return false;
        }
    }

    internal int Count
    {
        get
        {
            lock (_gate)
            {
                Prune(_clock());
                return _routes.Count;
            }
        }
    }

    /// <summary>
    /// Unlike the lookups, Remove and Clear drop entries without pruning first.
    /// </summary>
    internal void Remove(string token)
    {
        lock (_gate)
        {
            _routes.Remove(token);
        }
    }

    internal void Clear()
    {
        lock (_gate)
        {
            _routes.Clear();
        }
    }

    private void Prune(DateTimeOffset now)
    {
        // The keys are copied to an array before removal because a Dictionary cannot be modified
        // while it is being enumerated.
        foreach (var expired in _routes
                     .Where(pair => pair.Value.ExpiresAt <= now)
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            _routes.Remove(expired);
        }
    }

    private readonly Func<DateTimeOffset> _clock;
    private readonly int _capacity;
    private readonly TimeSpan _lifetime;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _routes =
        new(StringComparer.Ordinal);

    private sealed record Entry(string Route, DateTimeOffset ExpiresAt);
}
