/*
 * Checks that the retention sweep wake fires only when the policy's meaning changes. A rewrite
 * that differs only in spacing and in the case of the tier is ignored. Switching to a paid tier
 * with a retention period wakes the sweep.
 */
using VellaTor.Agent;
using VellaTor.Core.Trash;
using Xunit;

namespace VellaTor.Tests.Engine;

public class RetentionWakeTests
{
    [Fact]
    public async Task Wake_RunsASweepOnlyWhenThePersistedRetentionPolicyChanged()
    {
        var serviceRoot = Directory.CreateTempSubdirectory("retention-wake-").FullName;
        try
        {
            var policyPath = Path.Combine(serviceRoot, RetentionPolicyFile.FileName);
            File.WriteAllText(policyPath, """{"confirmedPlanTier":"free"}""");
            var wake = new RetentionSweepWake(() => RetentionPolicyKey.Of(RetentionPolicyFile.Read(serviceRoot)));
            wake.MarkApplied(RetentionPolicyKey.Of(RetentionPolicyFile.Read(serviceRoot)));

            // The agent's own rewrite of the same policy is not a change.
            File.WriteAllText(policyPath, """{ "confirmedPlanTier": "FREE" }""");
            wake.Signal();
            // The 300 ms wait returns false because the key computed from the rewritten file
            // equals the key marked as applied.
            Assert.False(await wake.WaitAsync(TimeSpan.FromMilliseconds(300), CancellationToken.None,
                TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(50)));

            File.WriteAllText(policyPath, """{"confirmedPlanTier":"pro","proRetentionDays":60}""");
            wake.Signal();
            Assert.True(await wake.WaitAsync(TimeSpan.FromSeconds(5), CancellationToken.None,
                TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(50)));
        }
        finally
        {
            Directory.Delete(serviceRoot, recursive: true);
        }
    }
}
