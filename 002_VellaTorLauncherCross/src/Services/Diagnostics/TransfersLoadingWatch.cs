using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services.Diagnostics;

/// <summary>How long each asked-for source has been loading, for the stall log and notice.</summary>
public sealed class TransfersLoadingWatch
{
    private readonly Dictionary<string, DateTimeOffset> _loadingSince = new(StringComparer.Ordinal);

    /// <summary>Sources not asked for by a pass, or no longer loading, are forgotten.</summary>
    public void Observe(TransferRefreshSources sources, DateTimeOffset now, bool askedFor)
    {
        if (!askedFor)
        {
            _loadingSince.Clear();
            return;
        }
        foreach (var (name, state) in TransferRefreshStateReducer.Named(sources))
        {
            if (state == TransferSourceRefreshState.Loading) _loadingSince.TryAdd(name, now);
            else _loadingSince.Remove(name);
        }
    }

    /// <summary>Comma-separated names loading for at least <paramref name="threshold"/>; empty when none.</summary>
    public string StalledSources(DateTimeOffset now, TimeSpan threshold)
        => string.Join(",", _loadingSince.Where(entry => now - entry.Value >= threshold).Select(entry => entry.Key).OrderBy(name => name, StringComparer.Ordinal));

    public void Reset() => _loadingSince.Clear();
}
