/*
 * Drives StartupRegistration.ApplyLoginItem on the Linux platform, using a temporary directory as
 * the home folder. It checks that the autostart entry is written with a quoted Exec path and that
 * an entry pointing at another executable is rewritten. The entry is kept when the second flag is
 * set or when the executable path is a Debug build. It is deleted only when every flag is false
 * and the installed path is given.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Launcher;

public class StartAtLoginTests
{
    [Fact]
    public void LinuxStartAtLoginWritesRepairsAndRemovesTheAutostartEntry()
    {
        var home = Directory.CreateTempSubdirectory("vt-login-");
        try
        {
            const string installed = "/opt/pelverel/Pelverel";
            // The autostart entry lives under .config/autostart inside the given home, so the real
            // user profile is never touched.
            var entry = Path.Combine(home.FullName, ".config", "autostart", "pelverel.desktop");

            StartupRegistration.ApplyLoginItem(true, false, false, LoginItemPlatform.Linux, home.FullName, installed);
            // The path is quoted in Exec, so an install path containing spaces still launches as
            // one argument.
            Assert.Contains("Exec=\"/opt/pelverel/Pelverel\"", File.ReadAllText(entry));

            // An entry left by another install is rewritten to this one.
            File.WriteAllText(entry, "[Desktop Entry]\nType=Application\nExec=/old/place/Pelverel\n");
            StartupRegistration.ApplyLoginItem(true, false, false, LoginItemPlatform.Linux, home.FullName, installed);
            // A LoginItemManager for the same home and executable inspects the rewritten file and
            // reports it as Registered.
            Assert.Equal(LoginItemState.Registered, new LoginItemManager(LoginItemPlatform.Linux, home.FullName, installed).Inspect().State);

            // A development build is never registered, and an isolated profile leaves the entry alone.
            StartupRegistration.ApplyLoginItem(false, true, false, LoginItemPlatform.Linux, home.FullName, installed);
            Assert.True(File.Exists(entry));
            StartupRegistration.ApplyLoginItem(false, false, false, LoginItemPlatform.Linux, home.FullName, "/src/app/bin/Debug/Pelverel");
            Assert.True(File.Exists(entry));

            // Only this combination (every flag false and the installed path) removes the entry.
            StartupRegistration.ApplyLoginItem(false, false, false, LoginItemPlatform.Linux, home.FullName, installed);
            Assert.False(File.Exists(entry));
        }
        finally
        {
            home.Delete(recursive: true);
        }
    }
}
