namespace VellaTor.Launcher.Cross.State;

/// <summary>What the supervisor asks of a missing process: wait for the next look, or restart it now.</summary>
internal enum AgentSupervisorAction
{
    Wait,
    Restart,
}

/// <summary>
/// One look at a supervised process: the action, the restart attempt it would be, how long the
/// process has been missing, and whether this look should be reported (once per missing spell).
/// </summary>
internal readonly record struct AgentSupervisorDecision(
    AgentSupervisorAction Action,
    int Attempt,
    TimeSpan MissingFor,
    bool ShouldNotify);

/// <summary>
/// Restarts a supervised process (a folder agent, the remote-access listener) that should run
/// but does not, with a growing pause between attempts; a running process resets its history.
/// </summary>
internal sealed class AgentSupervisor
{
    private static readonly TimeSpan FirstRetry = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan MaxRetry = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan NotifyAfter = TimeSpan.FromMinutes(10);

    private sealed class Entry
    {
        public DateTimeOffset MissingSince;
        public DateTimeOffset NextAttemptAt;
        public int Attempts;
        public bool Notified;
    }

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public AgentSupervisorDecision Evaluate(string key, bool agentRunning, DateTimeOffset now)
    {
        if (agentRunning)
        {
            _entries.Remove(key);
            return new AgentSupervisorDecision(AgentSupervisorAction.Wait, 0, TimeSpan.Zero, false);
        }
        if (!_entries.TryGetValue(key, out var entry))
            _entries[key] = entry = new Entry { MissingSince = now, NextAttemptAt = now };
        var missingFor = now - entry.MissingSince;
        bool notify = !entry.Notified && missingFor >= NotifyAfter;
        entry.Notified |= notify;
        if (now < entry.NextAttemptAt)
            return new AgentSupervisorDecision(AgentSupervisorAction.Wait, entry.Attempts, missingFor, notify);
        entry.Attempts++;
        // 5 s, 10 s, 20 s ... up to 5 min between restart attempts.
        var pause = TimeSpan.FromTicks(Math.Min(MaxRetry.Ticks, FirstRetry.Ticks << Math.Min(entry.Attempts - 1, 16)));
        entry.NextAttemptAt = now + pause;
        return new AgentSupervisorDecision(AgentSupervisorAction.Restart, entry.Attempts, missingFor, notify);
    }

    /// <summary>The process is no longer supervised: a later look starts a fresh history.</summary>
    public void Forget(string key) => _entries.Remove(key);
}
