namespace VellaTor.Core.Paths;

/// <summary>What became of an upgraded install's retired hidden-root (<c>.vellator/state/agent.lock</c>) lock at startup.</summary>
public enum LegacyServiceLock
{
    /// <summary>No separate legacy tree: it is absent, or it is the canonical service root itself.</summary>
    NoLegacyTree,

    /// <summary>The legacy tree exists but has no lock file this process could open.</summary>
    NoLegacyLock,

    /// <summary>This process holds the legacy lock (the caller disposes it).</summary>
    Held,

    /// <summary>A running legacy agent holds the lock.</summary>
    HeldByLegacyAgent,
}
