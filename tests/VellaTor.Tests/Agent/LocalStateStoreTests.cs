/*
 * Exercises the agent's SQLite-backed local state store: entries and the sync cursor surviving a
 * reopen, version-guarded upserts across path case, a reset that keeps blocked downloads, scan
 * snapshots going stale on writes, and recording unchanged content under a new write time.
 */
extern alias agent;

using Microsoft.Data.Sqlite;
using VellaTor.Agent;
using Xunit;
using AgentProgram = agent::Program;

namespace VellaTor.Tests.Agent;

public sealed class LocalStateStoreTests
{
    [Fact]
    public void Entry_SurvivesReopen_AndAnOlderVersionUnderAnotherCaseSpellingIsRefused()
    {
        var dir = Directory.CreateTempSubdirectory("localstate").FullName;
        var db = Path.Combine(dir, "state.db");
        try
        {
            // Disposing the first store before opening a second one on the same file is what makes
            // the reads below a real reopen.
            using (var store = new LocalStateStore(db))
            {
                store.Upsert("Docs/a.txt", 3, "abc123", sizeBytes: 42, lastWriteTicks: 7);
                store.SetSyncCursor(17);
            }

            using (var store = new LocalStateStore(db))
            {
                var entry = store.Get("Docs/a.txt");
                Assert.NotNull(entry);
                Assert.Equal((3, "abc123", 42L, 7L), (entry!.Version, entry.LastSyncedHash, entry.SizeBytes!.Value, entry.LastWriteTicks!.Value));
                Assert.Equal(17, store.GetSyncCursor());
                // The path already holds version 3 under the spelling Docs/a.txt, so an equal
                // version is refused. Version 4 replaces it, and a read under the new spelling
                // sees 4.
                Assert.False(store.TryUpsertIfNewerVersion("docs/A.txt", 3, "old"));
                Assert.True(store.TryUpsertIfNewerVersion("docs/A.txt", 4, "new"));
                Assert.Equal(4, store.Get("docs/A.txt")!.Version);
            }
        }
        finally
        {
            // Pooled connections keep the database file open; clearing them lets the temporary
            // directory be deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ClearForReset_DropsFileStateAndCursor_ButKeepsBlockedDownloads()
    {
        var dir = Directory.CreateTempSubdirectory("localstate").FullName;
        try
        {
            using var store = new LocalStateStore(Path.Combine(dir, "state.db"));
            store.Upsert("a.txt", 2, "h1");
            store.SetSyncCursor(9);
            store.UpsertBlockedDownload("big.bin", "item-1", 5, "h2", 1024);

            // The reset stores epoch 4 and clears file rows and the cursor, but the blocked
            // download for big.bin is left in place.
            store.ClearForReset(4);

            Assert.Null(store.Get("a.txt"));
            Assert.Equal(0, store.GetSyncCursor());
            Assert.Equal(4, store.GetResetEpoch());
            Assert.Equal("big.bin", Assert.Single(store.ListBlockedDownloads()).RelativePath);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void ScanSnapshot_GoesStaleOnAWrite_AndThenReadsThroughToTheStore()
    {
        var dir = Directory.CreateTempSubdirectory("localstate").FullName;
        try
        {
            using var store = new LocalStateStore(Path.Combine(dir, "state.db"));
            store.Upsert("a.txt", 1, "h1");
            var snapshot = store.CreateScanSnapshot();
            Assert.True(snapshot.IsCurrent(store));

            store.Upsert("a.txt", 2, "h2");

            Assert.False(snapshot.IsCurrent(store));
            // Once the snapshot is stale, a read through it goes to the store and returns version
            // 2 rather than the captured 1, counting one point read.
            Assert.Equal(2, snapshot.Get("a.txt", store)!.Version);
            Assert.Equal(1, snapshot.ReadDiagnostics.PointReads);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SameBytesUnderANewWriteTime_RefreshTheSyncedFingerprint_SoTheScanSettles()
    {
        var dir = Directory.CreateTempSubdirectory("localstate").FullName;
        try
        {
            using var store = new LocalStateStore(Path.Combine(dir, "state.db"));
            store.Upsert("a.txt", 2, "H1", sizeBytes: 5, lastWriteTicks: 100);

            // Same size 5 and hash H1, but write ticks 200 instead of 100. The entry keeps version
            // 2 and only the recorded write time moves, so the stored fingerprint matches the file
            // again.
            AgentProgram.RecordUnchangedContent(Path.Combine(dir, "a.txt"), "a.txt", store.Get("a.txt"), store, new Dictionary<string, string>(),
                new object(), null, null, 5, 200, null, "H1");

            var entry = store.Get("a.txt")!;
            Assert.Equal((2, "H1", 5L, 200L), (entry.Version, entry.LastSyncedHash, entry.SizeBytes!.Value, entry.LastWriteTicks!.Value));
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
