/*
 * Checks that E2ePlaintextRefusalHolds keeps the cause None when nothing is held and turns it to
 * Uploads once a path is held. A SignedOut cause passed in still wins over Uploads.
 */
using VellaTor.Agent;
using VellaTor.Core.Sync;
using Xunit;

namespace VellaTor.Tests.Sync;

public class SyncCausePriorityTests
{
    [Fact]
    public void HeldPlaintextRefusal_ReportsUploadsUnlessAStrongerCauseHolds()
    {
        var holds = new E2ePlaintextRefusalHolds();
        Assert.Equal(SyncCause.None, holds.ApplyToCycle(false, true, SyncCause.None).Cause);

        holds.Hold("docs/a.txt", "identity-1", 7, "ABC");

        Assert.Equal(SyncCause.Uploads, holds.ApplyToCycle(false, true, SyncCause.None).Cause);
        Assert.Equal(SyncCause.SignedOut, holds.ApplyToCycle(false, true, SyncCause.SignedOut).Cause);
    }
}
