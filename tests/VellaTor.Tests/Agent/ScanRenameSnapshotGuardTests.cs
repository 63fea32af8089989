/*
 * Checks the guard that lets a scan-inferred change run only while the scan snapshot still matches
 * both the state store and the filesystem generation it was taken at.
 */
using Microsoft.Data.Sqlite;
using VellaTor.Agent;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class ScanRenameSnapshotGuardTests
{
    [Fact]
    public async Task ScanInferredMutation_RunsOnlyWhileTheScanSnapshotStillDescribesTheFolder()
    {
        var dir = Directory.CreateTempSubdirectory("scanguard").FullName;
        try
        {
            using var store = new LocalStateStore(Path.Combine(dir, "state.db"));
            store.Upsert("a.txt", 1, "h1");
            // Generation 5 is what the scan saw; the guard compares it with the generation passed
            // in.
            var snapshot = new LocalFolderScanSnapshot(store.CreateScanSnapshot(), ["a.txt"], [], [], new ScanTraversalTelemetry(), filesystemGeneration: 5);

            Assert.True(LocalSnapshotReconcileGuard.CanReconcile(snapshot, store, 5));
            // A watcher event since the scan moves the filesystem generation on.
            Assert.False(LocalSnapshotReconcileGuard.CanReconcile(snapshot, store, 6));

            // A state write from outside the scan makes the snapshot stale: the mutation does not run.
            store.Upsert("b.txt", 1, "h2");
            bool ran = false;
            // The guard's check fails because of the b.txt write, so current comes back false and
            // the mutation delegate is never called.
            var (current, _) = await LocalSnapshotReconcileGuard.RunMutationIfCurrentAsync(
                () => LocalSnapshotReconcileGuard.CanReconcile(snapshot, store, 5), () => { ran = true; return Task.FromResult(0); });
            Assert.False(current);
            Assert.False(ran);
        }
        finally
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
