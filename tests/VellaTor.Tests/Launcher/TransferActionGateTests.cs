/*
 * Tests lease tracking in PerTransferActionGate. CancelAll cancels the tokens of existing leases
 * and makes them stale, while a lease begun afterwards stays current for its own context. A
 * transfer's entry is dropped only when its last lease is disposed.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class TransferActionGateTests
{
    /// <summary>
    /// Generation 1; changing only Generation, with everything else the same, already makes a lease
    /// count as not current.
    /// </summary>
    private static readonly TransferOperationContext Alice = new("https://relay.test", "alice", "dev-1", 1);

    [Fact]
    public void CancelAll_CancelsRunningLeasesAndMakesThemStale_WhileNewLeasesStayCurrent()
    {
        using var gate = new PerTransferActionGate();
        var before = gate.Begin("t1", Alice);

        gate.CancelAll();
        var after = gate.Begin("t1", Alice);

        Assert.True(before.Token.IsCancellationRequested);
        Assert.False(gate.IsCurrent(before, Alice));
        Assert.False(after.Token.IsCancellationRequested);
        Assert.True(gate.IsCurrent(after, Alice));
        // The same lease is stale under a context that differs only in generation.
        Assert.False(gate.IsCurrent(after, Alice with { Generation = 2 }));
    }

    [Fact]
    public void Release_DropsTheEntryOnlyOnceTheLastLeaseOfTheTransferEnds()
    {
        using var gate = new PerTransferActionGate();
        var first = gate.Begin("t1", Alice);
        var second = gate.Begin("t1", Alice);

        first.Dispose();
        // One lease is still open, so the transfer stays tracked and the other lease remains
        // current.
        Assert.Equal(1, gate.TrackedTransferCount);
        Assert.True(gate.IsCurrent(second, Alice));

        second.Dispose();
        Assert.Equal(0, gate.TrackedTransferCount);
        // With no entry left, even the lease that was just disposed is no longer current.
        Assert.False(gate.IsCurrent(second, Alice));
    }
}
