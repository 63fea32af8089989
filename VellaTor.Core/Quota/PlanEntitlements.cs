namespace VellaTor.Core.Quota;

/// <summary>What a plan allows. A non-positive count means the plan sets no cap for it.</summary>
public sealed record PlanLimits(
    int Devices,
    long RelayBytes,
    int RetentionHours,
    int ActiveShareLinks,
    int TransfersPerDay,
    int SavedClips,
    bool RemoteBrowse,
    int ActiveCollaborators);

/// <summary>The account's current counts against <see cref="PlanLimits"/>; -1 where the server reported none.</summary>
public sealed record PlanUsage(int Devices, int ActiveShareLinks, int ActiveCollaborators);

/// <summary>The billing subscription as the server reports it (Stripe status, a scheduled action such as "cancel").</summary>
public sealed record PlanSubscriptionState(string Status, string ScheduledAction, DateTimeOffset? PeriodEndsAt);

/// <summary>
/// The local table of plan ids and their limits, used when the server's answer carries no limits.
/// Plans climb by collaborator seats: free, pro, team_10, team_20, team_30.
/// </summary>
public static class PlanEntitlements
{
    public const string Free = "free";
    public const string Pro = "pro";
    public const string FounderLifetime = "founder_lifetime";

    /// <summary>Paid plans in ascending collaborator seats.</summary>
    public static readonly IReadOnlyList<string> CollaboratorLadder = [Pro, "team_10", "team_20", "team_30"];

    /// <summary>Lower-cased, trimmed plan id; a missing plan is the free plan.</summary>
    public static string Normalize(string? plan) =>
        string.IsNullOrWhiteSpace(plan) ? Free : plan.Trim().ToLowerInvariant();

    public static PlanLimits Limits(string? plan) => Normalize(plan) switch
    {
        Pro or FounderLifetime => new PlanLimits(10, 100L * 1000 * 1000 * 1000, 30 * 24, 50, 0, 500, true, 5),
        "team_10" => new PlanLimits(25, 500L * 1000 * 1000 * 1000, 90 * 24, 200, 0, 1000, true, 10),
        "team_20" => new PlanLimits(50, 1000L * 1000 * 1000 * 1000, 90 * 24, 400, 0, 1000, true, 20),
        "team_30" => new PlanLimits(75, 1500L * 1000 * 1000 * 1000, 90 * 24, 600, 0, 1000, true, 30),
        // Free, and any id this build does not know, get the free allowances.
        _ => new PlanLimits(3, 2L * 1000 * 1000 * 1000, 7 * 24, 3, 10, 50, false, 2),
    };
}
