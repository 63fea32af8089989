/*
 * Checks that reconciling folder display names against the relay's folder list renames a local
 * entry and leaves the rest of its local state alone.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class FolderDisplayNameReconcilerTests
{
    [Fact]
    public void Apply_RenamesFromTheRelayAndKeepsTheFolderLocalState()
    {
        var folders = new List<FolderEntry>
        {
            new("/home/u/VellaTor/Docs", "f1", "Docs", Received: true, Paused: true)
            {
                AutoDiscovered = true,
                AccessRemovalReason = FolderAccessRemovalReason.LeftByCurrentUser,
            },
            new("/home/u/VellaTor/Other", "f2", "Other"),
        };

        // The relay name for f1 carries outer spaces and gets trimmed to "Documents". The name for
        // f2 is only whitespace, so f2 keeps its local name.
        var applied = FolderDisplayNameReconciler.Apply(folders,
        [
            new FolderListItem("f1", "u1", "  Documents  ", DateTimeOffset.UtcNow),
            new FolderListItem("f2", "u1", "   ", DateTimeOffset.UtcNow),
        ]);

        // Only f1 is counted, because the blank name for f2 is skipped and not applied.
        Assert.Equal(1, applied);
        var renamed = folders[0];
        Assert.Equal("Documents", renamed.DisplayName);
        Assert.True(renamed.Paused && renamed.Received && renamed.AutoDiscovered);
        Assert.Equal(FolderAccessRemovalReason.LeftByCurrentUser, renamed.AccessRemovalReason);
        // The match still succeeds with "/HOME" in a different case from the stored path, so the
        // rename did not disturb the entry's folder id or path.
        Assert.True(renamed.MatchesFolderAndPath("f1", "/HOME/u/VellaTor/Docs"));
        Assert.Equal("Other", folders[1].DisplayName);
    }
}
