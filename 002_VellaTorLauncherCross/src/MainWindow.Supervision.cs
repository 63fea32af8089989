using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross;

// Supervision of the processes that should run: folder agents, the remote-access listener, and
// the grace a vanished folder root gets before its folder is parked.
public partial class MainWindow
{
    private readonly AgentSupervisor _agentSupervisor = new();
    private readonly AgentSupervisor _remoteAccessSupervisor = new();

    /// <summary>When each established folder root was first seen missing (cleared when it is back or parked).</summary>
    private readonly Dictionary<string, DateTimeOffset> _rootMissingSinceUtc = new(StringComparer.OrdinalIgnoreCase);
}
