/*
 * Checks that a live record renamed only by letter case yields an extra projected alias row, while
 * a rename to a different name yields one row.
 */
using VellaTor.Agent;
using Xunit;

namespace VellaTor.Tests.Sync;

public class RenameAnnouncementTests
{
    private static ServerFileRecord Live(string path, string? renamedTo) =>
        new("id-1", path, "a.txt", "blob", 5, "HASH", 4, DateTimeOffset.UnixEpoch, false, renamedTo);

    [Fact]
    public void OnlyACaseRespellingOfALiveRecordProjectsAnAliasRow()
    {
        // Docs/a.txt to docs/A.txt differs only in case, so the second row is projected and
        // carries the new spelling.
        var alias = RenameManifestEntry.FromRelayRecord(Live("Docs/a.txt", "docs/A.txt"), "HASH").ToList();
        Assert.Equal(2, alias.Count);
        Assert.True(alias[1].Projected);
        Assert.Equal("docs/A.txt", alias[1].Path);

        Assert.Single(RenameManifestEntry.FromRelayRecord(Live("Docs/a.txt", "Docs/b.txt"), "HASH"));
    }
}
