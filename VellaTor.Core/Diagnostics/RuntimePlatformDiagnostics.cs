using System.Runtime.InteropServices;
using VellaTor.Core.Paths;
using VellaTor.Core.Sync;

namespace VellaTor.Core.Diagnostics;

/// <summary>One startup line per process naming the runtime, platform and local data paths (for support logs).</summary>
public static class RuntimePlatformDiagnostics
{
    private static int _written;

    public static void WriteStartupLineOnceForProcess(CorePlatformPaths paths)
    {
        if (Interlocked.Exchange(ref _written, 1) == 1) return;
        var line = $"[sync][STARTUP] runtime={RuntimeInformation.FrameworkDescription} os={RuntimeInformation.OSDescription} "
            + $"arch={RuntimeInformation.ProcessArchitecture} version={ClientVersionInfo.Version} "
            + $"state={LogValue.Escape(Telemetry.ScrubText(paths.StateRoot))} diagnostics={LogValue.Escape(Telemetry.ScrubText(paths.DiagnosticsDirectory.FullPath))}";
        Console.WriteLine(line);
        Telemetry.AddBreadcrumb(line, "startup");
    }
}
