using System.Collections.Concurrent;

namespace VellaTor.Agent;

/// <summary>
/// Backs off uploads the relay refused without saying why. Each consecutive refusal of the same
/// path and content doubles the wait (30 s, 1 min, 2 min, ... capped at 30 min); a deferred entry
/// stays queued and is skipped until the wait ends.
/// </summary>
internal static class UnattributedUploadRefusalBackoff
{
    private static readonly TimeSpan BaseDelay = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxDelay = TimeSpan.FromMinutes(30);
    private static readonly ConcurrentDictionary<(string Path, string Hash), (int Refusals, DateTimeOffset Until)> Deferred = new();

    /// <summary>Records one more refusal and returns the consecutive refusal count.</summary>
    public static int Defer(string relativePath, string? contentHash, DateTimeOffset now)
        => Deferred.AddOrUpdate(
            (relativePath, contentHash ?? string.Empty),
            _ => (1, now + BaseDelay),
            (_, previous) => (previous.Refusals + 1, now + DelayFor(previous.Refusals + 1))).Refusals;

    public static bool IsDeferred(string relativePath, string? contentHash, DateTimeOffset now)
        => Deferred.TryGetValue((relativePath, contentHash ?? string.Empty), out var state) && now < state.Until;

    private static TimeSpan DelayFor(int refusals)
        => TimeSpan.FromTicks(Math.Min(MaxDelay.Ticks, BaseDelay.Ticks << Math.Min(refusals - 1, 16)));
}
