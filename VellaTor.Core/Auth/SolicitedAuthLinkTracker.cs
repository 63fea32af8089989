namespace VellaTor.Core.Auth;

/// <summary>
/// Sign-in links this device asked for. A link arriving from outside (a URL handler, a paste) signs
/// in only when its verification id was requested here, recently, for the same intent; anything
/// else could be a link someone else requested to capture this device.
/// </summary>
public sealed class SolicitedAuthLinkTracker
{
    public static SolicitedAuthLinkTracker Default { get; } = new(TimeProvider.System);

    /// <summary>How long a requested link stays valid here (the relay's links expire sooner).</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    private readonly TimeProvider _time;
    private readonly object _gate = new();
    private readonly Dictionary<string, (string Intent, DateTimeOffset At)> _requested = new(StringComparer.Ordinal);

    public SolicitedAuthLinkTracker(TimeProvider time) => _time = time;

    /// <summary>Remembers a verification this device requested (the e-mail sign-in flow asks with the "link" intent).</summary>
    public void Record(string? verificationId, string intent = "link")
    {
        if (string.IsNullOrWhiteSpace(verificationId)) return;
        lock (_gate)
        {
            Prune();
            _requested[verificationId.Trim()] = (intent, _time.GetUtcNow());
        }
    }

    public bool IsSolicited(string? authId, string intent)
    {
        if (string.IsNullOrWhiteSpace(authId)) return false;
        lock (_gate)
        {
            Prune();
            return _requested.TryGetValue(authId.Trim(), out var entry) && string.Equals(entry.Intent, intent, StringComparison.Ordinal);
        }
    }

    /// <summary>Forgets every request (sign-out, account switch).</summary>
    public void Clear()
    {
        lock (_gate) _requested.Clear();
    }

    private void Prune()
    {
        var cutoff = _time.GetUtcNow() - Lifetime;
        foreach (var stale in _requested.Where(p => p.Value.At < cutoff).Select(p => p.Key).ToList())
            _requested.Remove(stale);
    }
}
