namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Per-offer action generations: each new user action on an offer supersedes the earlier ones, so
/// a late result of an older action can tell it is stale.
/// </summary>
internal sealed class ContactClipboardActionGeneration
{
    private readonly Dictionary<string, long> _latest = new(StringComparer.Ordinal);
    private long _next;

    /// <summary>Starts an action on the offer and returns its generation.</summary>
    public long Begin(string offerId)
    {
        lock (_latest)
        {
            var generation = ++_next;
            _latest[offerId] = generation;
            return generation;
        }
    }

    public bool IsCurrent(string offerId, long generation)
    {
        lock (_latest)
            return _latest.TryGetValue(offerId, out var latest) && latest == generation;
    }
}
