/*
 * Checks which transfers a transfer operation context claims as its own and when two contexts
 * match.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Rules;

public class TransferOwnerRulesTests
{
    private static readonly TransferOperationContext Alice = new("https://relay.test/", "Alice", "dev-1", 4);

    [Fact]
    public void Owns_ToleratesRelaySlashesSpacesAndAccountCase_ButNotAnotherDeviceOrGeneration()
    {
        // Account case, surrounding spaces, scheme case and the trailing slash are ignored, but
        // device id case and generation are not.
        Assert.True(Alice.Owns("alice", " HTTPS://relay.test ", "dev-1", 4));
        Assert.False(Alice.Owns("alice", "https://relay.test", "DEV-1", 4));
        Assert.False(Alice.Owns("alice", "https://relay.test", "dev-1", 5));
        Assert.False(Alice.Owns("bob", "https://relay.test", "dev-1", 4));
        Assert.False(Alice.Owns("alice", "https://other.test", "dev-1", 4));
    }

    [Fact]
    public void AContextWithoutAnAccount_OwnsNothing_AndMatchesNeedsAnotherContext()
    {
        var signedOut = new TransferOperationContext("https://relay.test", null, "dev-1", 4);
        // A null account owns nothing, not even a transfer with a null account, and such a context
        // does not match itself.
        Assert.False(signedOut.Owns(null, "https://relay.test", "dev-1", 4));
        Assert.False(signedOut.Matches(signedOut));
        Assert.False(Alice.Matches(null));
        Assert.True(Alice.Matches(new TransferOperationContext("https://relay.test", "ALICE", "dev-1", 4)));
    }
}
