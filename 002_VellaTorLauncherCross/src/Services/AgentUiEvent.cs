namespace VellaTor.Launcher.Cross.Services;

/// <summary>One thing an agent process did that the window reacts to: started, printed, exited, was stopped.</summary>
public sealed class AgentUiEvent
{
    public AgentUiEventKind Kind { get; init; }

    /// <summary>The folder the agent runs for (empty for <see cref="AgentUiEventKind.AllStopped"/>).</summary>
    public string FolderId { get; init; } = string.Empty;

    /// <summary>The agent instance id passed at start; events of an older run of the folder carry another.</summary>
    public string RunId { get; init; } = string.Empty;

    /// <summary>The output line, for Output/Error; the exit code text for Exited.</summary>
    public string? Line { get; init; }

    /// <summary>Came from the agent's standard error.</summary>
    public bool Critical { get; init; }

    /// <summary>The launcher asked the agent to stop (not a crash or a self exit).</summary>
    public bool Manual { get; init; }

    /// <summary>The relay refused the device as revoked.</summary>
    public bool Revoked { get; init; }

    /// <summary>The agent's folder binding list was cut short, so folder states are incomplete.</summary>
    public bool BindingTruncated { get; init; }

    /// <summary>The account generation the agent was started under.</summary>
    public long AccountGeneration { get; init; }

    public DateTimeOffset ObservedUtc { get; init; }

    /// <summary>The folder root the agent runs on.</summary>
    public string? SourcePath { get; init; }
}
