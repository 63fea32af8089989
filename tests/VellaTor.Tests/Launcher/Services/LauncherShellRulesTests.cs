/*
 * Checks that stopping all agents reports under the latest account generation, and that the file
 * manager menu is installed only when no isolated profile is active.
 */
using VellaTor.Launcher.Cross;
using VellaTor.Launcher.Cross.Services;
using VellaTor.Launcher.Cross.Services.ShellActions;
using Xunit;

namespace VellaTor.Tests.Launcher.Services;

/// <summary>
/// Shares a collection with other tests that set VELLATOR_APPDATA_DIR, so they never run in
/// parallel.
/// </summary>
[Collection("VELLATOR_APPDATA_DIR")]
public class LauncherShellRulesTests
{
    [Fact]
    public void StoppingEveryAgentIsReportedUnderTheLatestStartsAccountGeneration()
    {
        var runner = new FolderRunnerService();
        AgentUiEvent? stopped = null;
        runner.AgentUiEventReceived += e => stopped = e;
        // No folders are started; the final argument, 7, is the account generation the stop event
        // must carry.
        runner.StartProcessesWithOutcome([], "http://127.0.0.1:9", "", 3, "", "dev", null, null, "", _ => { }, 7);

        runner.StopProcesses();

        // The window applies only events of the current account generation: Stop settles the footer to Start.
        Assert.Equal(AgentUiEventKind.AllStopped, stopped?.Kind);
        Assert.Equal(7, stopped!.AccountGeneration);
        Assert.True(stopped.Manual);
    }

    [Fact]
    public async Task TheFileManagerMenuIsWrittenOnlyOutsideAnIsolatedProfile()
    {
        var dataHome = Directory.CreateTempSubdirectory("vt-shell-");
        string[] names = ["XDG_DATA_HOME", "VELLATOR_APPDATA_DIR", "VELLATOR_UI_AUTOMATION"];
        // The previous values of all three variables are saved here and restored in the finally
        // block.
        var previous = names.Select(Environment.GetEnvironmentVariable).ToArray();
        try
        {
            var menu = Path.Combine(dataHome.FullName, "nautilus", "scripts", "VellaTor");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome.FullName);
            Environment.SetEnvironmentVariable("VELLATOR_UI_AUTOMATION", null);
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", null);
            // Applying --profile sets up an isolated profile, so the refresh below must not create
            // the menu.
            LauncherCommandLine.Apply(LauncherCommandLine.Parse(["--profile", Path.Combine(dataHome.FullName, "profile")]));
            await ShellMenuInstaller.RefreshAsync(new ShellMenuModel(true, []));
            Assert.False(Directory.Exists(menu));

            // Clearing VELLATOR_APPDATA_DIR is the only change before the second refresh, so the
            // profile is detected through that variable.
            Environment.SetEnvironmentVariable("VELLATOR_APPDATA_DIR", null);
            await ShellMenuInstaller.RefreshAsync(new ShellMenuModel(true, []));
            Assert.True(Directory.Exists(menu));
        }
        finally
        {
            for (var i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], previous[i]);
            dataHome.Delete(recursive: true);
        }
    }
}
