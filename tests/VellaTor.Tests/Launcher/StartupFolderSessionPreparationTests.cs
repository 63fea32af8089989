/*
 * Tests StartupFolderSessionPreparation.Prepare, which reads sessions folder by folder through a
 * supplied read delegate. In the first test, one folder's read outlasts the per-folder timeout.
 * That folder is reported as permission-blocked, and the next folder is still prepared with its
 * own token. Only folders named in the rejoin set come back as rejoins. In the second test, a read
 * that yields no shared session ends the batch after its first folder, leaving no session and
 * nothing ready.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class StartupFolderSessionPreparationTests
{
    /// <summary>
    /// Valid for an hour, with a 30-day refresh token; reused as the shared session so Assert.Same
    /// can check that Prepare returns this exact instance.
    /// </summary>
    private static readonly AgentAuthSessionFile Session = new(
        "access", DateTimeOffset.UtcNow.AddHours(1), "refresh", DateTimeOffset.UtcNow.AddDays(30), "dev-1", "u-1", "http://127.0.0.1:5080");

    [Fact]
    public void AStalledFolderIsSetAsideAndTheFoldersAfterItAreStillPrepared()
    {
        var root = Directory.CreateTempSubdirectory("vt-startup-");
        try
        {
            var slow = new FolderEntry(Path.Combine(root.FullName, "slow"), "f-slow", "Slow");
            var fine = new FolderEntry(Path.Combine(root.FullName, "fine"), "f-fine", "Fine");
            // Holds the slow folder's read until the test releases it after Prepare returns.
            using var release = new ManualResetEventSlim();

            var result = StartupFolderSessionPreparation.Prepare(
                [slow, fine],
                new HashSet<string> { "f-fine" },
                "u-1", "dev-1", "http://127.0.0.1:5080",
                current: () => true,
                eligible: _ => true,
                read: (folder, _, _, _, rejoin, _) =>
                {
                    // The slow folder waits up to 10 seconds, well past the 2-second
                    // perFolderTimeout, so Prepare must give up on it.
                    if (folder == slow) release.Wait(TimeSpan.FromSeconds(10));
                    // Each folder session carries "for-" plus its folder id, which shows whose
                    // read produced each ready entry; the rejoin flag is passed through unchanged.
                    return new StartupFolderSessionRead(Session, Session with { AccessToken = "for-" + folder.FolderId }, rejoin);
                },
                perFolderTimeout: TimeSpan.FromSeconds(2),
                accessProbe: new FolderPathAccessProbe());
            // Unblocks the read that Prepare abandoned so it ends before the directory is deleted.
            release.Set();

            Assert.Equal([slow.LocalPath], result.PermissionBlocked!);
            Assert.Equal("for-f-fine", Assert.Single(result.Ready).Value.AccessToken);
            // The rejoin set held only f-fine, so only its path comes back as a rejoin.
            Assert.Equal([fine.LocalPath], result.Rejoin);
            Assert.Same(Session, result.Session);
        }
        finally
        {
            root.Delete(recursive: true);
        }
    }

    [Fact]
    public void AFolderWithoutASharedSessionDefersTheWholeBatch()
    {
        var a = new FolderEntry("/srv/a", "f-a", "A");
        var b = new FolderEntry("/srv/b", "f-b", "B");
        var reads = new List<string>();

        var result = StartupFolderSessionPreparation.Prepare(
            [a, b], new HashSet<string>(), "u-1", "dev-1", "http://127.0.0.1:5080",
            current: () => true,
            eligible: _ => true,
            read: (folder, _, _, _, rejoin, _) =>
            {
                reads.Add(folder.FolderId);
                // Both the shared session and the folder session are null, which is the case that
                // defers the batch.
                return new StartupFolderSessionRead(null, null, rejoin);
            },
            accessProbe: new FolderPathAccessProbe());

        Assert.Null(result.Session);
        Assert.Empty(result.Ready);
        // Only f-a was read: Prepare stops at the first folder without a shared session and never
        // calls read for f-b.
        Assert.Equal(["f-a"], reads);
    }
}
