namespace VellaTor.Agent.RemoteAccess;

internal sealed partial class RemoteAccessContext
{
    /// <summary>The per-agent remote access context file (agent, relay, folder, account, owner
    /// process) under the global state root, by agent instance id.</summary>
    internal static string PathForAgent(string agentInstanceId)
        => Path.Combine(GlobalStateRoot(), "remote-access", "agent-" + Uri.EscapeDataString(agentInstanceId) + ".json");
}
