using VellaTor.Core.Quota;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The account's plan as the last <c>/me/quota</c> answer reported it, and the purchase decisions
/// derived from it. The server stays authoritative: nothing here grants a plan.
/// </summary>
/// <param name="PaymentsMode">"off", "live", or "test" for a sandbox (test-card) billing backend.</param>
/// <param name="AvailablePlans">Plan ids the server currently sells to this account.</param>
internal sealed record PlanState(
    string Plan,
    bool SalesLive,
    string PaymentsMode,
    IReadOnlyList<string> AvailablePlans,
    int FounderLifetimeRemaining,
    PlanLimits Limits,
    PlanUsage Usage,
    long EffectiveQuotaBytes,
    long UserUsedBytes,
    long UserAvailableBytes,
    PlanSubscriptionState? Subscription)
{
    public bool IsSandbox => PaymentsMode is "test" or "sandbox";

    /// <summary>Whether the server offers <paramref name="plan"/> for purchase now.</summary>
    public bool HasPlan(string plan) =>
        AvailablePlans.Any(p => string.Equals(PlanEntitlements.Normalize(p), PlanEntitlements.Normalize(plan), StringComparison.Ordinal));

    public bool IsCurrentPlanTarget(string plan) =>
        string.Equals(PlanEntitlements.Normalize(Plan), PlanEntitlements.Normalize(plan), StringComparison.Ordinal);

    public bool CanSelectPlan(string plan) => HasPlan(plan) && !IsCurrentPlanTarget(plan);

    /// <summary>A checkout may open only while sales (or the sandbox) are live and the plan is on offer.</summary>
    public bool CanCheckout(string plan) => (SalesLive || IsSandbox) && CanSelectPlan(plan);

    public bool CanCheckoutFounderLifetime => FounderLifetimeRemaining > 0 && CanCheckout(PlanEntitlements.FounderLifetime);

    /// <summary>A free account with no live subscription buys through a new checkout rather than a plan change.</summary>
    public bool ShouldCreateCheckout =>
        IsCurrentPlanTarget(PlanEntitlements.Free)
        && Subscription?.Status is null or "canceled" or "incomplete_expired";

    /// <summary>Known collaborator usage has reached a positive seat limit.</summary>
    public bool IsAtCollaboratorCapacity =>
        Usage.ActiveCollaborators >= 0 && Limits.ActiveCollaborators > 0
        && Usage.ActiveCollaborators >= Limits.ActiveCollaborators;

    /// <summary>The smallest plan with more collaborator seats than the current one, or null at the top.</summary>
    public string? NextCollaboratorPlan =>
        PlanEntitlements.CollaboratorLadder.FirstOrDefault(p =>
            PlanEntitlements.Limits(p).ActiveCollaborators > Limits.ActiveCollaborators);
}
