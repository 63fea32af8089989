using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Transfer and connection state read from the agents' output lines.
    private readonly SyncTelemetryTracker _telemetry = new();
}
