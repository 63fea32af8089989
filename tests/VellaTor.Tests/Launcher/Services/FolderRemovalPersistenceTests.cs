/*
 * Checks that a folder-removal flush whose apply step flushes again still completes and leaves no
 * pending removal on disk.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher.Services;

public class FolderRemovalPersistenceTests
{
    [Fact]
    public async Task Flush_WhoseVerifiedSaveFlushesAgain_FinishesAndForgetsTheRemoval()
    {
        var dir = Directory.CreateTempSubdirectory();
        var removals = new FolderRemovalPersistence(Path.Combine(dir.FullName, "pending-folder-removals.json"));
        Assert.True(removals.MarkPending("f_1"));

        // The verified save inside the apply flushes the pending removals as well (MainWindow's settings save).
        var flush = removals.TryFlushAsync(async _ => await removals.TryFlushAsync(_ => Task.FromResult(true)));

        // The five-second race turns a deadlock in the nested flush into a failure instead of a
        // hung test.
        Assert.Same(flush, await Task.WhenAny(flush, Task.Delay(TimeSpan.FromSeconds(5))));
        Assert.True(await flush);
        // A fresh instance on the same file proves the removal was dropped from disk, not just
        // from memory.
        Assert.Empty(new FolderRemovalPersistence(Path.Combine(dir.FullName, "pending-folder-removals.json")).PendingFolderIds);
    }
}
