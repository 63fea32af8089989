using VellaTor.Core.Sync.Snapshot;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// The launcher's account generation: a number that moves on at every sign-in, sign-out and
/// account switch. Work captures it when it starts and checks it before applying anything, so a
/// result that arrives after the account changed is dropped instead of landing on the new account.
/// </summary>
public sealed class AccountGenerationGate
{
    private readonly object _gate = new();
    private long _value;

    public long Capture()
    {
        lock (_gate) return _value;
    }

    /// <summary>The current generation.</summary>
    public long CurrentId => Capture();

    /// <summary>Captures the generation for the given principal (blank counts as none).</summary>
    public AccountGenerationSnapshot Capture(string? principalId)
    {
        lock (_gate) return new AccountGenerationSnapshot(_value, string.IsNullOrWhiteSpace(principalId) ? null : principalId.Trim());
    }

    /// <summary>Starts a new generation; every earlier capture stops being current.</summary>
    public long Advance()
    {
        lock (_gate) return ++_value;
    }

    public bool IsCurrent(long generation)
    {
        lock (_gate) return generation == _value;
    }

    /// <summary>Current only while the generation holds and the snapshot names the current principal.</summary>
    public bool IsCurrent(AccountGenerationSnapshot snapshot, string? currentPrincipalId)
        => IsCurrent(snapshot.Value)
           && snapshot.PrincipalId is not null
           && string.Equals(snapshot.PrincipalId, currentPrincipalId?.Trim(), StringComparison.Ordinal);

    public bool Matches(long generation) => IsCurrent(generation);

    public bool SameProof(long generation) => IsCurrent(generation);

    /// <summary>
    /// Runs the action only while the generation is current, holding the gate so the account cannot
    /// move on midway; returns the action's result, or false when the generation had passed.
    /// </summary>
    public bool TryExecuteIfCurrent(long generation, Func<bool> action)
    {
        lock (_gate) return generation == _value && action();
    }
}
