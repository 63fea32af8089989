using System.Diagnostics;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross.FolderVersions;

/// <summary>Runs the agent one-shot the versions window needs after it changed files on disk.</summary>
public static class VersionRevertDrain
{
    /// <summary>Exit code when no agent build is found.</summary>
    public const int AgentMissing = -1;

    /// <summary>Runs the agent with <paramref name="arguments"/> to its end; returns its exit code.</summary>
    public static async Task<int> RunAgentProcessAsync(string arguments, CancellationToken cancellationToken)
    {
        var info = AgentProcessFactory.BuildStartInfo(arguments);
        if (info is null) return AgentMissing;
        using var process = Process.Start(info);
        if (process is null) return AgentMissing;
        // Output is drained so a full pipe never stalls the one-shot.
        var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = process.StandardError.ReadToEndAsync(cancellationToken);
        try
        {
            await process.WaitForExitAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(true); } catch (InvalidOperationException) { }
            throw;
        }
        await Task.WhenAll(stdout, stderr);
        return process.ExitCode;
    }
}
