/*
 * Exercises the guarded remote delete end to end: the file is removed only when its content
 * matches the authorised hash, and its bytes are then captured in the local trash under the
 * service directory. The trash is then purged with a clock past retention, and the test checks
 * that the record and its workspace are gone.
 */
using System.Security.Cryptography;
using System.Text;
using VellaTor.Agent;
using VellaTor.Core.Paths;
using VellaTor.Core.Trash;
using Xunit;

namespace VellaTor.Tests.Engine;

public class RemoteDeleteTrashTests
{
    [Fact]
    public async Task GuardedRemoteDelete_KeepsTheAuthorisedBytesRecoverableInTheTrash()
    {
        var root = Directory.CreateTempSubdirectory("remote-delete-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(root, "docs"));
            var file = Path.Combine(root, "docs", "a.txt");
            File.WriteAllText(file, "authorised");
            // Upper-case hex SHA-256 of exactly the bytes written to the file.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("authorised")));
            var serviceRoot = SyncPathSafety.ResolveServiceDirectoryPath(root);
            var trash = new LocalTrashStore(Path.Combine(serviceRoot, "trash"));

            // A local edit since the authorised version is never deleted.
            Assert.False(await RemoteDeleteCommitGuard.TryDeleteIfUnchangedAsync(root, "docs/a.txt", "00", 3, trash, CancellationToken.None));
            Assert.True(File.Exists(file));

            Assert.True(await RemoteDeleteCommitGuard.TryDeleteIfUnchangedAsync(root, "docs/a.txt", hash, 3, trash, CancellationToken.None));
            Assert.False(File.Exists(file));
            var workspace = Assert.Single(Directory.GetDirectories(Path.Combine(serviceRoot, "trash", "retained")));
            // A trash id is the workspace folder name with the prefix retained-.
            var item = trash.Get("retained-" + Path.GetFileName(workspace));
            Assert.NotNull(item);
            Assert.Equal(("docs/a.txt", TrashReason.RemoteDelete, 3, "remote-delete"), (item!.RelativePath, item.Reason, item.ServerVersion, item.EntryKind));
            Assert.Equal("authorised", File.ReadAllText(Path.Combine(workspace, "payload")));

            // Retention never keeps an aged-out evictable capture, and removes its workspace with it.
            var purge = trash.PurgeExpired(DateTimeOffset.UtcNow.AddDays(8), TimeSpan.FromDays(7), 0, TimeSpan.FromDays(1));
            Assert.Equal((1, 0), (purge.Expired, purge.Unremovable));
            Assert.Null(trash.Get(item.Id));
            Assert.False(Directory.Exists(workspace));
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
