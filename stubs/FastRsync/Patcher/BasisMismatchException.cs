// Stand-in for the FastRsync package (not served here), written from the agent's calls.
namespace FastRsync.Patcher;

/// <summary>
/// Thrown by <see cref="FastRsync.Delta.DeltaApplier"/> before any output is written when the basis
/// is not the file the delta was built against (its length or hash differs from the delta header).
/// An <see cref="IOException"/>, like the agent's other delta-download failures.
/// </summary>
public sealed class BasisMismatchException(string message) : IOException(message);
