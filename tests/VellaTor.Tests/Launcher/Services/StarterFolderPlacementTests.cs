/*
 * Checks which folder ids count as left over from previous accounts.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Services;

public sealed class StarterFolderPlacementTests
{
    [Fact]
    public void PreviousAccountFolderIds_KeepsOnlyOtherAccountsParkedFoldersThatAreNotLive()
    {
        var bindings = new[]
        {
            new AccountFolderBinding("alice", "a@example.com", new FolderEntry("/a", "f-alice", "A")),
            new AccountFolderBinding("bob", "b@example.com", new FolderEntry("/b", "f-bob", "B")),
            new AccountFolderBinding("bob", "b@example.com", new FolderEntry("/c", "f-live", "C")),
        };

        // f-alice belongs to the current account and f-live is in the live list, so only bob's
        // parked f-bob remains.
        var ids = StarterFolderPlacement.PreviousAccountFolderIds(bindings, "alice", ["f-live"]);

        Assert.Equal(["f-bob"], ids);
    }
}
