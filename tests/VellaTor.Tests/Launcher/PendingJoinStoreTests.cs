/*
 * Checks that the pending-join store writes its single record through temporary siblings that it
 * cleans up, and that loading returns the latest save while deleting only old leftover
 * temporaries.
 */
using VellaTor.Core.Paths;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

/// <summary>
/// Tests in this named collection run one at a time, since each rewrites the process-wide
/// VELLATOR_APPDATA_DIR variable.
/// </summary>
[Collection("VELLATOR_APPDATA_DIR")]
public class PendingJoinStoreTests
{
    [Fact]
    public void Save_ReplacesTheRecordWithoutLeavingTemporaries_AndLoadSweepsOnlyDayOldOnes()
    {
        var dir = Path.Combine(Path.GetTempPath(), "vt-join-" + Guid.NewGuid().ToString("N"));
        var previous = Environment.GetEnvironmentVariable("VELLATOR_APPDATA_DIR");
        Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", dir);
        try
        {
            var record = new PendingJoinRecord("https://relay.test", "jr-1", "poll-1", "f-1", "invite", "wrap", "Laptop",
                new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero));
            Assert.True(PendingJoinStore.Save(record));
            Assert.True(PendingJoinStore.Save(record with { CancellationRequested = true }));

            var store = ProductAppDataPaths.ResolveProductDataPath(dir, "pending-join.json");
            var stale = store + ".tmp-" + Guid.NewGuid().ToString("N");
            var fresh = store + ".tmp-" + Guid.NewGuid().ToString("N");
            // Two saves in a row must leave no pending-join.json.tmp-* file behind.
            Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(store)!, "pending-join.json.tmp-*"));
            File.WriteAllText(stale, "{");
            // Backdated two days, this file is old enough to be swept, while the fresh one written
            // just after must survive the same Load.
            File.SetLastWriteTimeUtc(stale, DateTime.UtcNow.AddDays(-2));
            File.WriteAllText(fresh, "{");

            Assert.Equal(record with { CancellationRequested = true }, PendingJoinStore.Load());
            Assert.False(File.Exists(stale));
            Assert.True(File.Exists(fresh));
        }
        finally
        {
            // Restored even on failure, so later tests see the caller's data directory.
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", previous);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
