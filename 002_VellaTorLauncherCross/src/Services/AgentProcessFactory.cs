using System.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Builds the start info of a VellaTor.Agent process. The agent is looked for beside the launcher
/// (apphost or VellaTor.Agent.dll), then in the solution layout
/// (001_VellaTor/bin/&lt;configuration&gt;/&lt;tfm&gt;/), the configuration and target framework
/// being the launcher's own. A .dll runs through the dotnet host.
/// </summary>
public static class AgentProcessFactory
{
    private const string AgentName = "VellaTor.Agent";
    private static volatile bool _uploadBudgetReady = true;

    /// <summary>False while the shared upload budget could not be set up; folder agents wait for it.</summary>
    public static bool UploadBudgetReady => _uploadBudgetReady;

    public static void SetUploadBudgetReady(bool ready) => _uploadBudgetReady = ready;

    /// <summary>Start info for the agent with <paramref name="arguments"/>, or null when no agent build is found.</summary>
    public static ProcessStartInfo? BuildStartInfo(string arguments)
    {
        var agent = FindAgent(AppContext.BaseDirectory);
        if (agent is null) return null;
        ProcessStartInfo info;
        if (agent.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
        {
            info = new ProcessStartInfo(DotnetHost(), "\"" + agent + "\" " + arguments);
        }
        else
        {
            info = new ProcessStartInfo(agent, arguments);
        }
        info.UseShellExecute = false;
        info.CreateNoWindow = true;
        info.RedirectStandardOutput = true;
        info.RedirectStandardError = true;
        info.WorkingDirectory = Path.GetDirectoryName(agent)!;
        return info;
    }

    /// <summary>The agent beside <paramref name="launcherDirectory"/>, else the one the solution built next to the launcher's build.</summary>
    internal static string? FindAgent(string launcherDirectory)
    {
        var dir = Path.GetFullPath(launcherDirectory);
        var beside = Candidates(dir).FirstOrDefault(File.Exists);
        if (beside is not null) return beside;

        // .../002_VellaTorLauncherCross/bin/<Configuration>/<tfm>/ → .../001_VellaTor/bin/<Configuration>/<tfm>/
        var tfm = new DirectoryInfo(dir);
        var configuration = tfm.Parent;
        for (var root = configuration?.Parent?.Parent; root is not null; root = root.Parent)
        {
            if (!File.Exists(Path.Combine(root.FullName, "VellaTor.sln"))) continue;
            var built = Path.Combine(root.FullName, "001_VellaTor", "bin", configuration!.Name, tfm.Name);
            return Candidates(built).FirstOrDefault(File.Exists);
        }
        return null;
    }

    private static IEnumerable<string> Candidates(string dir)
    {
        yield return Path.Combine(dir, OperatingSystem.IsWindows() ? AgentName + ".exe" : AgentName);
        yield return Path.Combine(dir, AgentName + ".dll");
    }

    /// <summary>The dotnet host running the launcher when it runs under one, else "dotnet" from PATH.</summary>
    private static string DotnetHost()
    {
        var fromEnv = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH");
        if (!string.IsNullOrWhiteSpace(fromEnv) && File.Exists(fromEnv)) return fromEnv;
        var self = Environment.ProcessPath;
        if (self is not null && Path.GetFileNameWithoutExtension(self).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            return self;
        return "dotnet";
    }
}
