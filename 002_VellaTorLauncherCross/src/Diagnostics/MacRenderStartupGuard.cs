using System.Diagnostics;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Keeps the macOS display awake only during the first moments after user activation.
/// Avalonia's initial CVDisplayLink can be delayed when the display sleeps while the LaunchServices
/// activation request is still being processed. This bridges that startup gap without placing a
/// permanent wake assertion under the application's background sync loop.
/// </summary>
internal static class MacRenderStartupGuard
{
    private const string CaffeinatePath = "/usr/bin/caffeinate";
    /// <summary>
    /// Kept as a string because it goes straight into ArgumentList; 15 seconds bounds the wake for
    /// the whole startup window.
    /// </summary>
    private const string AssertionSeconds = "15";

    internal static ProcessStartInfo CreateCaffeinateStartInfo()
        => new(CaffeinatePath)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList =
            {
                // -d asks for display awake; -u declares user activity.
                // -t bounds the assertion: this process is _exit()ed and cannot release it on a normal quit.
                "-d", "-u", "-t", AssertionSeconds
            }
        };

    /// <summary>
    /// No-op off macOS; on macOS it blocks the calling thread about 250 ms after the child starts.
    /// </summary>
    public static void Arm()
    {
        if (!OperatingSystem.IsMacOS())
            return;

        try
        {
            // Disposing releases only the Process handle; caffeinate keeps running, is never
            // waited on, and ends on its own timeout.
            using var process = Process.Start(CreateCaffeinateStartInfo());
            if (process is null)
            {
                DiagLog.Warn("STARTUP", "macOS display wake assertion could not be started");
                return;
            }

            // A wake assertion present before AppKit's first activation has no effect.
            // Wait only until launchd has recorded the child, so Avalonia initializes while
            // the display is already targeted kIOPMPowerLevelActive.
            System.Threading.Thread.Sleep(250);
            DiagLog.Step("STARTUP", "macOS display wake assertion armed for Avalonia renderer");
        }
        catch (Exception exception)
        {
            DiagLog.Warn("STARTUP", "macOS display wake assertion unavailable: " + exception.GetType().Name + ": " + exception.Message);
        }
    }
}
