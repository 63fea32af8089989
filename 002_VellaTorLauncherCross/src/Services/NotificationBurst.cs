using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross.Services;

/// Accumulates every transfer that landed inside one coalescing window:
/// the summed incoming count, the latest title and body, the first
/// incoming transfer's title, and the distinct bodies in arrival order.
/// The attention body names one transfer or, for more than one distinct
/// body, the first then "and N more". The distinct-body cap bounds the
/// strings a burst keeps alive: a flood raises totals, never retention.
internal sealed class NotificationBurst
{
    private const int MaxDistinctBodies = 32;

    internal int Count { get; private set; }
    internal string Title { get; private set; } = string.Empty;
    internal string Body { get; private set; } = string.Empty;
    private readonly List<string> _distinctBodies = new();
    internal IReadOnlyList<string> DistinctBodies => _distinctBodies;
    internal string FirstTitle { get; private set; } = string.Empty;

    internal void Add(string title, string body, int count)
    {
        if (count <= 0)
            throw new ArgumentOutOfRangeException(nameof(count));
        // Add rejects non-positive counts, so Count stays above zero after the first Add and
        // FirstTitle is set only once.
        if (Count == 0)
            FirstTitle = title;
        Title = title;
        Body = body;
        // checked makes an overflowing total throw OverflowException instead of wrapping negative.
        Count = checked(Count + count);
        // Once 32 distinct bodies are held, new ones are not recorded: 40 distinct bodies still
        // render as the first plus "and 31 more".
        if (_distinctBodies.Count < MaxDistinctBodies
            && !_distinctBodies.Contains(body, StringComparer.Ordinal))
            _distinctBodies.Add(body);
    }

    internal string AttentionBody()
    {
        // Only reachable before any Add, when Body is still empty.
        if (_distinctBodies.Count == 0)
            return Body;
        if (_distinctBodies.Count == 1)
            return _distinctBodies[0];
        return Loc.TF("Notify_Attention_AndMore", _distinctBodies[0],
            _distinctBodies.Count - 1);
    }
}

/// Single-flight latch for the helper watchdog. Every notify that finds
/// no usable helper re-posts the same message, so the latch both silences
/// those posts during the repost window and guarantees one warning per
/// process: concurrent claimers race on the interlocked flip and exactly
/// one caller reports.
internal sealed class NotifyHelperLatch
{
    private long _untilTicks;
    private int _reported;
    private readonly TimeSpan _window;
    public NotifyHelperLatch(TimeSpan window)
    {
        _window = window;
    }
    internal bool IsOpen(DateTimeOffset now)
        => now.UtcTicks >= Interlocked.Read(ref _untilTicks);

    internal bool MarkMissing(DateTimeOffset now)
    {
        // Each miss pushes the deadline to now plus the window, so repeated misses keep the latch
        // closed.
        Interlocked.Exchange(ref _untilTicks, now.UtcTicks + _window.Ticks);
        // _reported is never reset, so only the first MarkMissing ever returns true.
        return Interlocked.Exchange(ref _reported, 1) == 0;
    }
}
