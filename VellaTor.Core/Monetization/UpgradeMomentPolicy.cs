namespace VellaTor.Core.Monetization;

/// <summary>
/// Whether an upgrade moment (a banner offering a paid plan) may show by itself: only while sync
/// is healthy, only when the moment's own trigger holds, at most one automatic moment per session,
/// and not again within a week of the last time this moment showed.
/// </summary>
public static class UpgradeMomentPolicy
{
    public static readonly TimeSpan RepeatCooldown = TimeSpan.FromDays(7);

    public readonly record struct Decision(bool Show, string Reason);

    public static Decision CanAutoShow(DateTimeOffset nowUtc, DateTimeOffset? lastShownUtc, long sessionAutoShownCount, bool healthy, bool triggered)
    {
        if (!triggered) return new Decision(false, "not-triggered");
        if (!healthy) return new Decision(false, "unhealthy");
        if (sessionAutoShownCount > 0) return new Decision(false, "session-limit");
        if (lastShownUtc is { } last && nowUtc - last < RepeatCooldown) return new Decision(false, "cooldown");
        return new Decision(true, "ok");
    }
}
