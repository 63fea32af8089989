using System.Diagnostics;
using VellaTor.Core.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>Exit reporting for agent processes the launcher starts.</summary>
internal static class AgentTelemetry
{
    /// <summary>
    /// Watches <paramref name="process"/> (attach before Start): an exit the launcher did not ask
    /// for is reported once with its exit code, tagged with <paramref name="mode"/>.
    /// </summary>
    public static AgentExitWatcher Attach(Process process, string mode)
    {
        var watcher = new AgentExitWatcher(mode);
        process.EnableRaisingEvents = true;
        process.Exited += (_, _) =>
        {
            int? code;
            try { code = process.ExitCode; }
            catch (InvalidOperationException) { code = null; }
            watcher.OnExited(code);
        };
        return watcher;
    }
}

/// <summary>One agent's exit: expected after <see cref="MarkExpectedStop"/>, reported otherwise.</summary>
internal sealed class AgentExitWatcher
{
    private readonly string _mode;
    private int _expected;
    private int _reported;

    internal AgentExitWatcher(string mode) => _mode = mode;

    /// <summary>The launcher is about to stop the agent; its exit is not a failure.</summary>
    public void MarkExpectedStop() => Interlocked.Exchange(ref _expected, 1);

    internal void OnExited(int? exitCode)
    {
        if (Volatile.Read(ref _expected) != 0 || exitCode == 0 || Interlocked.Exchange(ref _reported, 1) != 0)
            return;
        Telemetry.CaptureNotice(
            $"Agent ({_mode}) exited unexpectedly with code {exitCode?.ToString() ?? "unknown"}.",
            "agent", "agent-unexpected-exit." + _mode);
    }
}
