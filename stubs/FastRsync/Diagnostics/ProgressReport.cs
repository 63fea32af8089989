// Stand-in for the FastRsync package (not served here), written from the agent's calls.
namespace FastRsync.Diagnostics;

public enum ProgressOperationType { ReadingSignature, ApplyingDelta }

/// <summary>How far a reader has got through its input (bytes).</summary>
public sealed record ProgressReport(ProgressOperationType Operation, long CurrentPosition, long Total);
