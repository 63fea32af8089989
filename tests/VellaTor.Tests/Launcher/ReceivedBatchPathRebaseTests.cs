/*
 * Checks that rebasing a received-batch record rewrites only its folder paths and each saved
 * receipt's local path through the supplied mapping, and that a V1 record with no items comes back
 * as the same instance.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class ReceivedBatchPathRebaseTests
{
    /// <summary>
    /// Ordinal replace of the /old/ segment, so /old/in becomes /new/in.
    /// </summary>
    private static string Move(string path) => path.Replace("/old/", "/new/", StringComparison.Ordinal);

    /// <summary>
    /// LocalPath is the receipt's only path, so comparing it with a copy whose LocalPath alone
    /// changed proves every other field survives.
    /// </summary>
    private static ReceivedTransferRecord Receipt(string id) => new(
        id, id + ".txt", "Bob", 12, "2026-01-01T00:00:00Z", "/old/in/" + id + ".txt",
        "alice", "https://relay.test", ReceivedTransferAckState.AckOwed, null, "dev-1", 3, "abc");

    [Fact]
    public void ApplyV2_RebasesFoldersAndSavedReceiptsOnly_KeepingEveryOtherField()
    {
        var record = new ReceivedBatchRecordV2
        {
            ReceivedRoot = "/old/in",
            FinalFolder = "/old/in/batch",
            WorkFolder = "/old/in/.work",
            LegacyStagingFolder = null,
            LocalSlots = [new ReceivedBatchLocalSlot { MaterializedReceipt = Receipt("a") }, new ReceivedBatchLocalSlot(), null],
        };

        var moved = ReceivedBatchPathRebase.Apply(record, Move);

        Assert.Equal(("/new/in", "/new/in/batch", "/new/in/.work"), (moved.ReceivedRoot, moved.FinalFolder, moved.WorkFolder));
        // A null legacy folder stays null after the rebase.
        Assert.Null(moved.LegacyStagingFolder);
        Assert.Equal(Receipt("a") with { LocalPath = "/new/in/a.txt" }, moved.LocalSlots![0]!.MaterializedReceipt);
        Assert.Null(moved.LocalSlots[1]!.MaterializedReceipt);
        Assert.Null(moved.LocalSlots[2]);
    }

    [Fact]
    public void ApplyV1_LeavesARecordWithoutItemsUntouched()
    {
        var record = new ReceivedBatchRecordV1 { ReceivedRoot = "/old/in", FinalFolder = "/old/in/b", WorkFolder = "/old/w" };

        // The same reference comes back although the folders contain /old/, so without items
        // nothing is rewritten.
        Assert.Same(record, ReceivedBatchPathRebase.Apply(record, Move));
    }
}
