/*
 * Starts the built agent as a child process from the launcher's own start info and checks its exit
 * code and combined console text. It also runs the launcher's root-binding preflight against a
 * fresh empty folder.
 */
using System.Diagnostics;
using VellaTor.Launcher.Cross.Services;
using Xunit;

namespace VellaTor.Tests.Agent;

/// <summary>The built agent started the way the launcher starts it: Main answers identity commands and the root check, and refuses a start without a relay.</summary>
public sealed class AgentStartTests
{
    private static async Task<(int Code, string Output)> RunAsync(string arguments)
    {
        var info = AgentProcessFactory.BuildStartInfo(arguments);
        Assert.NotNull(info);
        // Removing this variable from the child's environment keeps a relay address set on the
        // test machine from reaching the agent, so the start really has no relay.
        info!.Environment.Remove("VELLATOR_SERVER_URL");
        info.RedirectStandardOutput = info.RedirectStandardError = true;
        using var process = Process.Start(info)!;
        // Both streams are read as tasks before waiting for exit, so a child that fills a pipe
        // buffer cannot stall while the test waits on it.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        // If the child has not exited within 30 seconds, WaitForExitAsync throws, so the test
        // fails instead of hanging.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await process.WaitForExitAsync(timeout.Token);
        return (process.ExitCode, await output + await error);
    }

    [Fact]
    public async Task Version_prints_and_exits_but_a_start_without_a_relay_is_a_usage_error()
    {
        var (versionCode, version) = await RunAsync("--version");
        Assert.Equal(0, versionCode);
        Assert.Matches(@"^\d+\.\d+\.\d+", version.Trim());

        var folder = Directory.CreateTempSubdirectory("agent-start").FullName;
        var (code, output) = await RunAsync("--folder \"" + folder + "\"");
        // The test expects exit code 64 for a start that has a folder but no relay, and the output
        // must name the --server option.
        Assert.Equal(64, code);
        Assert.Contains("--server", output);
    }

    [Fact]
    public async Task The_launchers_root_check_reads_the_agents_answer()
    {
        var folder = Directory.CreateTempSubdirectory("agent-root").FullName;
        Assert.Equal(RootBindingCheck.Safe, await RootBindingPreflightProcess.CheckAsync(folder));
    }
}
