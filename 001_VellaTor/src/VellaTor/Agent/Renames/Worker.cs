namespace VellaTor.Agent;

/// <summary>
/// The sync worker's rename bookkeeping the hint client consults: rename pairs whose echo the
/// worker suppresses for a while after it applied or published them, and whether an upload
/// drain report is being sent. A hint is worth sending to the relay only inside either.
/// </summary>
internal static class Worker
{
    private static readonly object Gate = new();
    private static readonly Dictionary<(string Old, string New), DateTimeOffset> TrackedRenames = new();
    private static int _drainReportsInFlight;

    /// <summary>Clock used to age the suppression windows.</summary>
    internal static Func<DateTimeOffset> Clock = () => DateTimeOffset.UtcNow;

    public static bool IsDrainReportInFlight => Volatile.Read(ref _drainReportsInFlight) > 0;

    /// <summary>Suppresses the echo of this rename for the window.</summary>
    public static void TrackRenameSuppression(string oldPath, string newPath, TimeSpan window)
    {
        lock (Gate) TrackedRenames[(oldPath, newPath)] = Clock() + window;
    }

    /// <summary>True, with the window's end, while the rename's suppression window is open;
    /// expired windows are dropped.</summary>
    public static bool IsWithinTrackedRenameSuppression(string oldPath, string newPath, out DateTimeOffset suppressedUntilUtc)
    {
        lock (Gate)
        {
            if (TrackedRenames.TryGetValue((oldPath, newPath), out suppressedUntilUtc) && suppressedUntilUtc > Clock())
            {
                return true;
            }

            TrackedRenames.Remove((oldPath, newPath));
            suppressedUntilUtc = default;
            return false;
        }
    }

    /// <summary>Marks a drain report as being sent until the returned scope is disposed.</summary>
    public static IDisposable BeginDrainReport()
    {
        Interlocked.Increment(ref _drainReportsInFlight);
        return new DrainReport();
    }

    private sealed class DrainReport : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0) Interlocked.Decrement(ref _drainReportsInFlight);
        }
    }
}
