/*
 * Tests the batch-send journal store, which holds operation rows per owner behind a lease from
 * TryAcquire. A save must carry the revision currently on disk and may not change the destination
 * fixed at creation. A second lease for the same operation is refused until the first is disposed.
 */
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.State;
using Xunit;

namespace VellaTor.Tests.Launcher;

public sealed class BatchSendJournalStoreTests : IDisposable
{
    private static readonly BatchSendOwner Owner = new("https://relay.test", "alice", "p-alice", "dev-1");
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vt-journal-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    /// <summary>
    /// A minimal planned snapshot with one item for the given operation id.
    /// </summary>
    private static BatchSendOperationSnapshot Row(string id) => new(
        1, 0, id, "cb-" + id, "own-device", 1, Owner, new BatchSendDestination("ownDevice", "dev-2", "Laptop"),
        1, 1, new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero),
        [new BatchSendItem(0, "t-0", "a.txt", 3, null, "/src/a.txt", 10, null, null, null, null, null, null, null, "Planned", "Planned", "Pending", null)],
        0, null, false, "Planned");

    [Fact]
    public void Save_NeedsTheRevisionOnDiskAndKeepsCreationBindingsFixed()
    {
        var store = new BatchSendJournalStore(_root);
        // Generation 7 passed here is stamped on the saved row as ExecutionGeneration.
        using var lease = store.TryAcquire(Owner, "own-device", "op1", 7, () => true)!;

        var first = lease.Save(Row("op1"));

        Assert.Equal(1, first.JournalRevision);
        Assert.Equal(7, first.ExecutionGeneration);
        // Saving the stale original again fails because the disk now holds revision 1.
        Assert.Throws<InvalidDataException>(() => lease.Save(Row("op1")));
        // Changing the destination after creation is refused even with the current revision.
        Assert.Throws<InvalidDataException>(() => lease.Save(first with { Destination = new BatchSendDestination("ownDevice", "dev-3", "Desk") }));
        var second = lease.Save(first with { Phase = "Fingerprinted" });
        Assert.Equal(2, second.JournalRevision);
        Assert.Equal("Fingerprinted", Assert.Single(store.ForOwner(Owner)).Phase);
        // Rows are scoped to the sender device, so another device id sees none.
        Assert.Empty(store.ForOwner(Owner with { SenderDeviceId = "dev-9" }));
    }

    [Fact]
    public void TryAcquire_GivesOneLeasePerOperationUntilItIsDisposed()
    {
        var store = new BatchSendJournalStore(_root);
        var lease = store.TryAcquire(Owner, "own-device", "op1", 1, () => true);

        Assert.NotNull(lease);
        Assert.Null(store.TryAcquire(Owner, "own-device", "op1", 1, () => true));
        // An operation id with a path-traversal segment throws instead of returning null.
        Assert.Throws<InvalidDataException>(() => store.TryAcquire(Owner, "own-device", "../op1", 1, () => true));
        lease!.Dispose();
        using var again = store.TryAcquire(Owner, "own-device", "op1", 1, () => true);
        Assert.NotNull(again);
    }
}
