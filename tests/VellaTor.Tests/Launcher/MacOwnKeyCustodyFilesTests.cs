/*
 * Checks that key custody files are bound to the directory that was actually opened, not just its
 * path. A directory swapped in under the same path is rejected for reads and for reopening against
 * the saved identity. A directory readable by others is refused outright.
 */
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public sealed class MacOwnKeyCustodyFilesTests
{
    [Fact]
    public void CustodyFollowsTheOpenedFolderNotThePathAndRefusesASwappedOne()
    {
        // The test depends on Unix file modes, so it returns early on any other platform.
        if (!OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS())
            return;
        var root = Path.Combine(Path.GetTempPath(), "vt-custody-" + Guid.NewGuid().ToString("N"));
        var custody = Path.Combine(root, "custody");
        try
        {
            // With prepare set, Open creates the custody directory before opening it.
            var files = MacOwnKeyCustodyFiles.Open(custody, prepare: true);
            Assert.NotNull(files);
            Assert.True(files!.Write("device-e2e-keypair", "secret"));
            Assert.Equal("secret", files.Read("device-e2e-keypair").Value);
            // The single file written is readable and writable only by its owner.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite,
                File.GetUnixFileMode(Directory.GetFiles(custody).Single()));

            // Another folder put in its place under the same path is not the custody folder.
            Directory.Move(custody, custody + ".old");
            // The replacement directory has the same path and private permissions, yet it is a
            // different directory from the one opened.
            Directory.CreateDirectory(custody, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            Assert.False(files.IsCurrent());
            // Reads through the old handle report Unavailable instead of reading the new
            // directory.
            Assert.Equal(SecureStoreState.Unavailable, files.Read("device-e2e-keypair").State);
            // Reopening with the saved identity fails because the directory now at the path does
            // not match it.
            Assert.Null(MacOwnKeyCustodyFiles.Open(custody, expected: files.Identity));

            // A folder others can read is not private custody.
            File.SetUnixFileMode(custody, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            Assert.Null(MacOwnKeyCustodyFiles.Open(custody));
        }
        finally
        {
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
