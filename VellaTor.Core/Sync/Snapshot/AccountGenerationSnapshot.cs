namespace VellaTor.Core.Sync.Snapshot;

/// <summary>An account generation together with the principal it was captured for.</summary>
public readonly record struct AccountGenerationSnapshot(long Value, string? PrincipalId);
