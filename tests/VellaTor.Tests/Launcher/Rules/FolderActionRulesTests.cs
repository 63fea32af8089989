/*
 * Checks the folder-action rules: session state precedence, when a device opt-out is kept locally,
 * and how pending removals filter folder ids.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Rules;

public class FolderActionRulesTests
{
    [Fact]
    public void SessionState_RevocationOrIdentityBlockOutranksExpiryAndSignOut()
    {
        // Either of the first two flags gives Revoked whatever the others are, the fourth alone
        // gives Expired, and none gives Valid.
        Assert.Equal(FolderSessionState.Revoked, MainWindow.ResolveFolderActionSessionState(true, false, true, true));
        Assert.Equal(FolderSessionState.Revoked, MainWindow.ResolveFolderActionSessionState(false, true, true, false));
        Assert.Equal(FolderSessionState.Expired, MainWindow.ResolveFolderActionSessionState(false, false, false, true));
        Assert.Equal(FolderSessionState.Valid, MainWindow.ResolveFolderActionSessionState(false, false, false, false));
    }

    [Fact]
    public void DeviceOptOut_IsKeptLocallyUnlessTheServerAcceptedIt()
    {
        Assert.False(MainWindow.ShouldRecordDeviceFolderOptOut(true, SubscriptionOutcome.Ok));
        Assert.True(MainWindow.ShouldRecordDeviceFolderOptOut(false, SubscriptionOutcome.Ok));
        // Any outcome other than Ok must keep the opt-out, so the first non-Ok enum value stands
        // in for all of them.
        var notOk = Enum.GetValues<SubscriptionOutcome>().First(o => o != SubscriptionOutcome.Ok);
        Assert.True(MainWindow.ShouldRecordDeviceFolderOptOut(true, notOk));
    }

    [Fact]
    public void PendingRemovals_AreLeftOutTrimmedAndDeduplicated_WhileAPaddedLiveSelectionIsKeptForAnAccountLinkInvite()
    {
        // Ids are trimmed, blanks are dropped and duplicates are merged; b is removed because the
        // pending "b " trims to it.
        Assert.Equal(new[] { "a" }, MainWindow.ExcludePendingFolderRemovalIds(new[] { " a", "a", "b", "" }, new[] { "b " }));
        Assert.Equal("c", MainWindow.SelectNonPendingFolderForAccountLinkInvite(" c", new[] { "b", "d", "c" }, new[] { "b" }));
    }
}
