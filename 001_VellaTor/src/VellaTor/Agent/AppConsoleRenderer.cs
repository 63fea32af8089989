using System.Globalization;

namespace VellaTor.Agent;

/// <summary>
/// The agent's console lines. The launcher reads the agent's stdout line by line, so every
/// status line is one line with the "[sync]" prefix; secondary lines are indented details.
/// </summary>
internal static class AppConsoleRenderer
{
    public static void WriteBanner(string title)
        => Console.WriteLine($"{title} {AgentProductIdentity.Version}");

    public static void WriteStatus(string message) => Console.WriteLine("[sync] " + message);

    public static void WriteSecondaryInfo(string message) => Console.WriteLine("  " + message);

    public static void WriteSecondaryWarning(string message) => Console.WriteLine("  [warning] " + message);

    public static void WriteSyncPaused(string reason, int retrySeconds)
        => WriteStatus($"Sync paused ({reason}); retrying in {retrySeconds.ToString(CultureInfo.InvariantCulture)} seconds.");
}
