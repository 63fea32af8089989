using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The macOS own-key custody generation staged but not yet activated.
public partial class MainWindow
{
    /// <summary>Set once a generation is staged, so a failure or a later disarm can abort it; null when none is pending.</summary>
    private MacOwnKeyPreparedGeneration? _macCustodyPendingGeneration;
}
