/*
 * Checks that a recorded no-peer verdict suppresses uploads one minute later, and stops
 * suppressing them once FreshWindow plus one second has passed.
 */
using VellaTor.Agent;
using Xunit;

namespace VellaTor.Tests.Sync;

public class PeerUploadGateTests
{
    [Fact]
    public void NoPeerVerdict_HoldsUploadsOnlyWhileFresh()
    {
        var at = new DateTimeOffset(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
        try
        {
            PeerState.RecordVerdict(false, at);

            Assert.True(PeerState.ShouldSuppressUpload(at.AddMinutes(1)));
            Assert.False(PeerState.ShouldSuppressUpload(at + PeerState.FreshWindow + TimeSpan.FromSeconds(1)));
        }
        finally
        {
            // Records a positive verdict at the current time, so the shared PeerState does not
            // hold uploads in later tests.
            PeerState.RecordVerdict(true, DateTimeOffset.UtcNow);
        }
    }
}
