/*
 * Checks that CanonicalRenameSourcePolicy.GetStartupDestinations takes its answer from
 * remote-rename holds kept in a JSON file. A hold recorded for a source in the state database is
 * still seen by a newly opened hold store. After the hold is cleared, a fresh store gives an empty
 * result.
 */
using Microsoft.Data.Sqlite;
using VellaTor.Agent;
using Xunit;

namespace VellaTor.Tests.Agent;

public sealed class CanonicalRenameSourcePolicyTests
{
    [Fact]
    public void StartupDestinations_ComeFromDurableRemoteRenameHolds_AndGoOnceTheHoldIsCleared()
    {
        var dir = Directory.CreateTempSubdirectory("canonical-rename").FullName;
        var root = Path.Combine(dir, "root");
        Directory.CreateDirectory(root);
        // The two names differ only in Unicode normalization: the source uses the precomposed é
        // (U+00E9), while the destination uses e followed by a combining acute accent (U+0301).
        const string source = "Caf\u00e9.txt";
        const string destination = "Cafe\u0301.txt";
        File.WriteAllText(Path.Combine(root, destination), "x");
        var holdsPath = Path.Combine(dir, "state", "authorization-quarantine.json");
        try
        {
            using var state = new LocalStateStore(Path.Combine(dir, "state.db"));
            state.Upsert(source, 3, "h1");
            Assert.True(new AuthorizationMutationQuarantineStore(holdsPath).RecordRemoteRenameSource(source, destination, preserveExisting: false));

            // A reopened store still answers from the durable hold.
            var holds = new AuthorizationMutationQuarantineStore(holdsPath);
            Assert.Equal(destination, Assert.Single(CanonicalRenameSourcePolicy.GetStartupDestinations(root, state, holds)));

            Assert.True(holds.ClearAfterAuthoritativeApply(holds.Get(source)!));
            Assert.Empty(CanonicalRenameSourcePolicy.GetStartupDestinations(root, state, new AuthorizationMutationQuarantineStore(holdsPath)));
        }
        finally
        {
            // Clearing the pools makes SQLite release its handle on state.db, so the directory can
            // be deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}
