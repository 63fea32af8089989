using System.Diagnostics;
using System.Globalization;

/// <summary>
/// Environment settings, byte formatting and process helpers of the daemon. Numeric settings
/// parse with the invariant culture; a missing or unparsable value takes the default and a value
/// out of range is clamped into it.
/// </summary>
internal partial class Program
{
    internal const string FPConstLocalAuthBackoffEnvVar = "VELLATOR_LOCAL_AUTH_BACKOFF_SECONDS";

    /// <summary>The variable's trimmed value, or null when it is unset or blank.</summary>
    internal static string? ReadEnv(string name)
        => Environment.GetEnvironmentVariable(name) is { } value && !string.IsNullOrWhiteSpace(value) ? value.Trim() : null;

    internal static string? ReadEnvironmentVariable(string name) => ReadEnv(name);

    internal static long ReadBoundedEnvironmentValue(string name, long defaultValue, long minimum, long maximum)
        => long.TryParse(ReadEnv(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? Math.Clamp(value, minimum, maximum)
            : defaultValue;

    internal static long ReadEnvironmentInt64(string name, long defaultValue, long minimum, long maximum)
        => ReadBoundedEnvironmentValue(name, defaultValue, minimum, maximum);

    internal static int ReadEnvInt(string name, int defaultValue, int minimum, int maximum)
        => (int)ReadBoundedEnvironmentValue(name, defaultValue, minimum, maximum);

    /// <summary>A byte count the way the agent logs it: "1023 B", "1.5 KB", "2.25 GB" (1024-based,
    /// at most two decimals, scaling stops at TB).</summary>
    internal static string FormatBytes(long bytes)
    {
        string[] suffixes = ["B", "KB", "MB", "GB", "TB"];
        double value = Math.Max(0, bytes);
        var index = 0;
        while (value >= 1024 && index < suffixes.Length - 1)
        {
            value /= 1024;
            index++;
        }
        return index == 0
            ? bytes.ToString(CultureInfo.InvariantCulture) + " " + suffixes[index]
            : value.ToString("0.##", CultureInfo.InvariantCulture) + " " + suffixes[index];
    }

    internal static bool IsProcessAlive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Starts background work without awaiting it; a failure is logged by type, never
    /// thrown into the caller or left unobserved.</summary>
    internal static void FireAndForget(Func<Task> work)
        => _ = Task.Run(async () =>
        {
            try
            {
                await work();
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("[sync] Background task failed: " + ex.GetType().Name);
            }
        });

    /// <summary>Downloads from the relay run unless VELLATOR_PULLS_ENABLED is 0.</summary>
    internal static bool ResolvePullsEnabled() => ReadBoundedEnvironmentValue("VELLATOR_PULLS_ENABLED", 1, 0, 1) == 1;

    /// <summary>Uploads to the relay run unless VELLATOR_PUSHES_ENABLED is 0.</summary>
    internal static bool ResolvePushesEnabled() => ReadBoundedEnvironmentValue("VELLATOR_PUSHES_ENABLED", 1, 0, 1) == 1;

    /// <summary>Pause between restage polls and download retries: VELLATOR_RESTAGE_INTERVAL_MS,
    /// 30 s by default, 0 to 10 minutes.</summary>
    internal static int ResolveRestageIntervalMs() => ReadEnvInt("VELLATOR_RESTAGE_INTERVAL_MS", 30_000, 0, 600_000);

    /// <summary>Wait between checks for a folder key that has not arrived yet:
    /// VELLATOR_FOLDER_KEY_WAIT_SECONDS, 60 s by default, 1 s to 1 hour.</summary>
    internal static int ResolveFolderKeyWaitSeconds() => ReadEnvInt("VELLATOR_FOLDER_KEY_WAIT_SECONDS", 60, 1, 3600);

    /// <summary>Fast-scan interval while a conflict poll is active:
    /// VELLATOR_CONFLICT_POLL_FAST_SCAN_SECONDS, 5 s by default, 1 s to 5 minutes.</summary>
    internal static int ResolveConflictPollFastScanSeconds() => ReadEnvInt("VELLATOR_CONFLICT_POLL_FAST_SCAN_SECONDS", 5, 1, 300);
}
