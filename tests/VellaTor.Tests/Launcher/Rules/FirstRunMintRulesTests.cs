/*
 * Checks the first-run mint rules: which refusal reason wins, when a too-old refusal earns a
 * retry, and when lifting the wall triggers that retry.
 */
using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Launcher.Rules;

public class FirstRunMintRulesTests
{
    [Fact]
    public void Refusal_ReportsTheFirstMatchingReason_AndTheEmailFlowOnlyBlocksAfterAWallLift()
    {
        // Reasons are checked in order and the first match wins, so with every flag set the answer
        // is the first reason.
        Assert.Equal("signed in by another path", MainWindow.FirstRunMintRefusal(true, true, true, true, true, true, true));
        Assert.Equal("a pending account join owns this device's identity",
            MainWindow.FirstRunMintRefusal(false, false, true, true, true, true, true));
        Assert.Equal("the user is in the email flow", MainWindow.FirstRunMintRefusal(false, false, false, false, false, true, true));
        // The email flow refuses only together with the afterWallLift flag; without that flag
        // nothing refuses.
        Assert.Null(MainWindow.FirstRunMintRefusal(false, false, false, false, false, userInSignInFlow: true, afterWallLift: false));
    }

    [Fact]
    public void TooOldRefusalWithTheWallAlreadyDown_RetriesOncePerWallEpisode_AndALaterRefusalClearsTheFlag()
    {
        bool refused = false;
        long liftEpisode = 2;

        // Episode 3 is newer than the stored 2 and the wall is down, so a retry is granted and 3
        // is recorded; asking again in episode 3 is refused.
        Assert.True(MainWindow.RecordFirstRunRefusal(ref refused, ref liftEpisode, 3, tooOld: true, wallStillUp: false));
        Assert.Equal(3, liftEpisode);
        Assert.False(MainWindow.RecordFirstRunRefusal(ref refused, ref liftEpisode, 3, tooOld: true, wallStillUp: false));
        // While the wall is still up no retry is granted, but the refusal stays recorded.
        Assert.False(MainWindow.RecordFirstRunRefusal(ref refused, ref liftEpisode, 4, tooOld: true, wallStillUp: true));
        Assert.True(refused);

        // A refusal that is not too-old clears the flag and leaves the recorded episode at 3.
        Assert.False(MainWindow.RecordFirstRunRefusal(ref refused, ref liftEpisode, 5, tooOld: false, wallStillUp: false));
        Assert.False(refused);
        Assert.Equal(3, liftEpisode);
    }

    [Fact]
    public void WallLift_RetriesATooOldRefusal_UnlessSignedInOrClosing()
    {
        Assert.True(MainWindow.ShouldRetryFirstRunMintAfterWallLifted(true, signedIn: false, closing: false));
        Assert.False(MainWindow.ShouldRetryFirstRunMintAfterWallLifted(true, signedIn: true, closing: false));
        Assert.False(MainWindow.ShouldRetryFirstRunMintAfterWallLifted(true, signedIn: false, closing: true));
        Assert.False(MainWindow.ShouldRetryFirstRunMintAfterWallLifted(false, signedIn: false, closing: false));
    }
}
