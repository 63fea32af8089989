/*
 * Checks which hashes the plaintext boundary seeds from server records: only the highest version
 * of each path counts, and only when that version is not deleted.
 */
using VellaTor.SyncClient.Agent.Sync;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class E2ePlaintextSeedTests
{
    /// <summary>
    /// Only the path, hash, version and deleted flag vary between records.
    /// </summary>
    private static ServerFileRecord Record(string path, string hash, int version, bool deleted) =>
        new("id", path, "f", "blob", 1, hash, version, DateTimeOffset.UnixEpoch, deleted, null);

    [Fact]
    public void SeedHashes_CountOnlyTheLatestLiveVersionOfEachPath()
    {
        var seeds = E2ePlaintextBoundary.SeedHashes(
        [
            Record("gone.txt", "CREATED", 1, false),
            Record("gone.txt", "CREATED", 2, true),
            Record("kept.txt", "OLD", 1, false),
            Record("kept.txt", "NEW", 3, false),
        ]);
        Assert.Equal(["NEW"], seeds);
    }
}
