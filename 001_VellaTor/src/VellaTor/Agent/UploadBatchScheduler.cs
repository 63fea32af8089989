namespace VellaTor.Agent;

/// <summary>
/// Paces the drain's parallel individual uploads: each accepted upload widens the next drain by
/// one stream per four successes in a row, and a failed drain starts again from one stream.
/// </summary>
internal static class UploadBatchScheduler
{
    private const int SuccessesPerStream = 4;
    private static int _consecutiveSuccesses;

    internal static void ReportSuccess() => Interlocked.Increment(ref _consecutiveSuccesses);

    internal static void ReportFailure() => Interlocked.Exchange(ref _consecutiveSuccesses, 0);

    internal static int Parallelism(int maximum)
        => Math.Clamp(1 + Volatile.Read(ref _consecutiveSuccesses) / SuccessesPerStream, 1, Math.Max(1, maximum));
}
