/*
 * After a checkout watch begins, a free plan, even padded and in upper case, is not counted as an
 * upgrade, and a paid plan is counted once regardless of case.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Engine;

public class PlanUpgradeWatchTests
{
    [Fact]
    public void CheckoutWatch_CountsOnlyARealPaidPlanChangeOnce()
    {
        var policy = new PostCheckoutPlanSyncPolicy();
        policy.BeginCheckoutWatch(null, DateTimeOffset.UtcNow);

        Assert.False(policy.TryConsumePlanUpgrade(" FREE "));
        Assert.True(policy.HasPendingCheckout);
        Assert.True(policy.TryConsumePlanUpgrade("Pro"));
        Assert.False(policy.TryConsumePlanUpgrade("pro"));
    }
}
