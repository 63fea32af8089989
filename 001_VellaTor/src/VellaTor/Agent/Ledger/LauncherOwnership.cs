namespace VellaTor.Agent;

/// <summary>Which agent processes belong to the launcher running a bootstrap check.</summary>
internal static class LauncherOwnership
{
    /// <summary>Start stamps read from two sources may differ by rounding; a larger gap is another process.</summary>
    internal static readonly TimeSpan StartTimeTolerance = TimeSpan.FromSeconds(1);

    /// <summary>An agent the launcher started: its start stamp, and whether it may hold upload leases.</summary>
    internal sealed record OwnAgent(long StartTicks, bool CanLease);
}
