/*
 * Checks that a version row whose kept copy sits at the file's current path, even spelled with
 * backslashes and a leading .\, can be reverted in place, while a copy kept under a former path
 * cannot and its hint names that path.
 */
using VellaTor.Core.Trash;
using VellaTor.Launcher.Cross.FolderVersions;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class VersionRowTests
{
    /// <summary>
    /// Only the relative path varies between kept copies; the author "Ann" passed here is what
    /// AuthorText reads back as "By Ann".
    /// </summary>
    private static LocalTrashItem Kept(string relativePath) => new(
        "t-1", relativePath, TrashReason.RemoteReplace, 3, 2048, DateTimeOffset.UtcNow.AddHours(-2), "agent", "/tmp/payload",
        "remote-replace", DateTimeOffset.UtcNow.AddHours(-3), "Ann", TrashAuthorScopes.Contact, null, null);

    [Fact]
    public void AVersionKeptUnderAFormerPathCannotBeRevertedInPlace()
    {
        var history = new FileHistory("Docs/plan.txt", IsDeleted: false, ExistsOnDisk: true);
        var samePath = new VersionRowViewModel { History = history, Item = Kept(@".\Docs\plan.txt"), CanWrite = true };
        var renamed = new VersionRowViewModel { History = history, Item = Kept("Docs/old-plan.txt"), CanWrite = true };
        samePath.Relocalize();
        renamed.Relocalize();

        Assert.True(samePath.CanRevert);
        Assert.False(renamed.CanRevert);
        Assert.Contains("Docs/old-plan.txt", renamed.HintText);
        Assert.Equal("By Ann", samePath.AuthorText);
    }
}
