using System;
using VellaTor.Core.Quota;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Keeps a fresh Checkout session open long enough to observe the plan that Commander
/// commits after authorization, even when the returning browser skips our success URL.
/// </summary>
public sealed class PostCheckoutPlanSyncPolicy
{
    /// <summary>
    /// Enough for real payment confirmation without leaving the Launcher in an eternal
    /// post-checkout polling state when a hosted session is abandoned.
    /// </summary>
    public static readonly TimeSpan WatchWindow = TimeSpan.FromMinutes(3);

    /// <summary>
    /// Refresh cadence while a checkout watch is pending.
    /// </summary>
    public static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Periodic polling plus one foreground read is sufficient. Repeated tray clicks inside
    /// this interval do not each authenticate and re-fetch the profile.
    /// </summary>
    public static readonly TimeSpan ActivationRefreshCooldown = TimeSpan.FromMinutes(1);

    /// <summary>
    /// A null baseline is what marks "no watch pending". MinValue deadlines are only resting
    /// values.
    /// </summary>
    DateTimeOffset _deadlineUtc = DateTimeOffset.MinValue;
    DateTimeOffset _lastActivationRefreshUtc = DateTimeOffset.MinValue;
    string? _baselinePlan;

    public bool HasPendingCheckout => _baselinePlan is not null;

    public void BeginCheckoutWatch(string? currentPlan, DateTimeOffset nowUtc)
    {
        // The baseline is normalized the same way as incoming plans, so the ordinal comparison in
        // TryConsumePlanUpgrade compares like with like.
        _baselinePlan = PlanEntitlements.Normalize(currentPlan);
        // A watch begun at 12:00:00 keeps polling through 12:03:00 inclusive, because expiry needs
        // now to be strictly past the deadline.
        _deadlineUtc = nowUtc + WatchWindow;
    }

    public bool ShouldPollPendingCheckout(DateTimeOffset nowUtc)
    {
        if (_baselinePlan is null)
            return false;

        // Expiry is lazy. The watch is cleared by the first check after the deadline.
        if (nowUtc > _deadlineUtc)
        {
            Reset();
            return false;
        }

        return true;
    }

    public bool TryConsumePlanUpgrade(string? incomingPlan)
    {
        var baseline = _baselinePlan;
        if (baseline is null)
            return false;

        var incoming = PlanEntitlements.Normalize(incomingPlan);
        // A free or unchanged plan is not an upgrade. The watch stays pending until it succeeds or
        // expires.
        if (string.Equals(incoming, "free", StringComparison.Ordinal) ||
            string.Equals(baseline, incoming, StringComparison.Ordinal))
        {
            return false;
        }

        // Paid plan persistence is the single consumer for a pending watch. That prevents
        // two panel handlers from both announcing the same Commander transition.
        Reset();
        return true;
    }

    public bool ShouldRefreshOnWindowActivation(DateTimeOffset nowUtc, DateTimeOffset lastQuotaRefreshUtc)
    {
        // While a watch is pending, every activation refreshes and the cooldown is bypassed. This
        // call may also reset an expired watch.
        if (!ShouldPollPendingCheckout(nowUtc))
        {
            // The cooldown runs from the later of the last quota refresh and the last activation
            // refresh. A quota refresh 30 seconds ago suppresses this one.
            var lastObservedUtc = lastQuotaRefreshUtc > _lastActivationRefreshUtc
                ? lastQuotaRefreshUtc
                : _lastActivationRefreshUtc;

            if (nowUtc - lastObservedUtc < ActivationRefreshCooldown)
                return false;
        }

        // The time is recorded so that the next activation inside the cooldown is skipped.
        _lastActivationRefreshUtc = nowUtc;
        return true;
    }

    /// <summary>
    /// Abandons any in-flight watch. Sign-out and workspace replacement use this so a new
    /// session cannot inherit another identity's baseline.
    /// </summary>
    public void Reset()
    {
        _baselinePlan = null;
        _deadlineUtc = DateTimeOffset.MinValue;
    }
}
