using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Product-identity one-shot commands: "--version" prints the agent's version and "--identity"
/// its product name, version and runtime; "--check-root ROOT REQUEST" answers whether a folder root can
/// be bound. Each prints its answer and the agent exits without
/// starting the daemon.
/// </summary>
internal static class AgentProductIdentity
{
    internal const string ProductName = "Pelverel Agent";

    internal static string Version { get; } =
        typeof(AgentProductIdentity).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? typeof(AgentProductIdentity).Assembly.GetName().Version?.ToString()
        ?? "0.0.0";

    /// <summary>
    /// Recognizes a command only as the first argument; anything else leaves the daemon to start.
    /// </summary>
    internal static bool TryRunCommand(string[] args, out int exitCode, out string output)
    {
        exitCode = 0;
        if (args.FirstOrDefault() == "--check-root")
        {
            // The launcher's root check: one JSON reply line; the process exit code carries the outcome.
            var reply = new StringWriter();
            Environment.ExitCode = exitCode = VellaTor.Agent.RootBindingPreflight.Run(args, reply);
            output = reply.ToString();
            Console.Write(output);
            return true;
        }
        output = args.FirstOrDefault() switch
        {
            "--version" => Version,
            "--identity" => $"{ProductName} {Version} ({RuntimeInformation.RuntimeIdentifier}, {RuntimeInformation.FrameworkDescription})",
            _ => string.Empty,
        };
        if (output.Length == 0) return false;
        Console.WriteLine(output);
        return true;
    }
}
