/*
 * Checks when a join destination needs a collision check, which path a known folder id resolves
 * to, and that a collision inside a synced folder is reported as is.
 */
using VellaTor.Launcher.Cross;
using Xunit;

namespace VellaTor.Tests.Launcher.Rules;

public class JoinDestinationRulesTests
{
    /// <summary>
    /// f1 appears twice, first with a blank path and then with a padded one, to exercise trimming
    /// and the skipping of blanks.
    /// </summary>
    private static readonly FolderEntry[] Configured =
    {
        new("", "f1", "Blank"),
        new(" /home/u/Photos ", "f1", "Photos"),
        new("/home/u/Other", "f2", "Other"),
    };

    [Fact]
    public void CollisionCheck_IsSkippedOnlyForAccountLinksBlanksAndTheSameFoldersOwnPath()
    {
        Assert.False(MainWindow.JoinDestinationNeedsCollisionCheck(true, "/x", "f1", Configured));
        Assert.False(MainWindow.JoinDestinationNeedsCollisionCheck(false, "  ", "f1", Configured));
        // Paths are compared trimmed and ignoring case, and the folder id is trimmed, so this
        // matches f1's own path.
        Assert.False(MainWindow.JoinDestinationNeedsCollisionCheck(false, "/HOME/u/photos", " f1", Configured));
        // Folder ids are case-sensitive: F1 is not f1, so the check runs.
        Assert.True(MainWindow.JoinDestinationNeedsCollisionCheck(false, "/home/u/Photos", "F1", Configured));
        Assert.True(MainWindow.JoinDestinationNeedsCollisionCheck(false, "/home/u/Other", "f1", Configured));
        Assert.True(MainWindow.JoinDestinationNeedsCollisionCheck(false, "/home/u/Photos", "", Configured));
        Assert.True(MainWindow.JoinDestinationNeedsCollisionCheck(false, "/home/u/Photos", "f1", null));
    }

    [Fact]
    public void Destination_AKnownFolderIdTakesItsFirstNonBlankPath_OtherwiseTheTrimmedProposalStands()
    {
        // The blank f1 entry is skipped, and the next entry's trimmed path wins over the proposal.
        Assert.Equal("/home/u/Photos", MainWindow.ResolveJoinDestination("/new", " f1 ", Configured));
        Assert.Equal("/new", MainWindow.ResolveJoinDestination(" /new ", "f9", Configured));
        Assert.Equal("/new", MainWindow.ResolveJoinDestination("/new", "f1", null));
    }
    [Fact]
    public void Collision_InsideASyncedFolderIsReportedAndTheSearchForAFreePathEnds()
    {
        var (kind, sibling) = VellaTor.Launcher.Cross.Services.AcceptShareDestinationCollisionResolver.Resolve(
            "/home/u/Other/Joined", [new FolderEntry("/home/u/Other", "f2", "Other")], "f9");

        Assert.Equal(VellaTor.Launcher.Cross.Services.AcceptShareDestinationCollisionKind.SyncedFolder, kind);
        // The returned path is the proposal itself, and no alternative path is offered.
        Assert.Equal("/home/u/Other/Joined", sibling);
    }
}
