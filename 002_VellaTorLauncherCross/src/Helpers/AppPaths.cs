using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>App event lines for the drop and share paths, written to the diagnostic log.</summary>
internal static class AppPaths
{
    internal static void LogEvent(string message, Exception? error = null)
    {
        if (error is null) DiagLog.Step("APP", message);
        else DiagLog.Fail("APP", message, error.GetType().Name + ": " + error.Message, error);
    }

    internal static void LogDebugEvent(string message) => DiagLog.Write("[APP] " + message);
}
