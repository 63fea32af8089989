namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>The items a policy decision reads, e.g. the one folder a fixture or a single row is about.</summary>
public sealed class DecisionInputs<T>(params T[] items)
{
    public IReadOnlyList<T> Items { get; } = items;
}
