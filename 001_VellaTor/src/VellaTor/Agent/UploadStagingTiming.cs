using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent;

/// <summary>
/// Diagnostics for the one-file upload-staging path. A normal small-file
/// enqueue earlier spent roughly two seconds inside the bounded stable-file
/// wait, with no breakdown, so a 28-second upload of a ~650 KB document was
/// unexplainable. This names the slow stage on the console, fingerprinted once
/// per run to Sentry, at a threshold a developer already waiting on a file will
/// not unknowingly ride out.
/// </summary>
internal static class UploadStagingTiming
{
    internal const long SlowThresholdMs = 1000;
    private static int _noticeCaptured;

    /// <summary>
    /// The line to print for a slow staging run, or null when the run was
    /// within budget. Only the stages that actually ran are summed; whatever
    /// remains is reported as other_ms (stream open, placeholder write, etc.).
    /// An enqueue-only run never waits for stability, so its threshold applies
    /// without the stability term rather than being hidden behind it.
    /// </summary>
    internal static string? Describe(
        long totalMs,
        long lockMs,
        long stableMs,
        long hashMs,
        long persistMs,
        bool enqueueOnly,
        long sizeBytes)
    {
        // The stability wait is excluded unless the run was enqueue-only. For example, a total of
        // 2500 with stable 2000 measures 500, under the 1000 ms threshold, so the result is null.
        // An enqueue-only total of 1200 is reported.
        long measured = enqueueOnly ? totalMs : totalMs - stableMs;
        if (measured < SlowThresholdMs)
        {
            return null;
        }

        // Clamped so that stages summing past the total give 0 rather than a negative other_ms.
        long other = Math.Max(0, totalMs - lockMs - stableMs - hashMs - persistMs);
        return $"[sync][SLOW-STAGE] total_ms={totalMs} lock_ms={lockMs} stable_ms={stableMs} hash_ms={hashMs} " +
               $"persist_ms={persistMs} other_ms={other} enqueue_only={enqueueOnly} size={sizeBytes}";
    }

    internal static void Report(
        long totalMs,
        long lockMs,
        long stableMs,
        long hashMs,
        long persistMs,
        bool enqueueOnly,
        long sizeBytes)
    {
        string? line = Describe(totalMs, lockMs, stableMs, hashMs, persistMs, enqueueOnly, sizeBytes);
        if (line is null)
        {
            return;
        }

        Console.WriteLine(line);

        // The console gets every slow line, but Sentry gets only the first per process. Exchange
        // lets exactly one concurrent caller win.
        if (Interlocked.Exchange(ref _noticeCaptured, 1) == 0)
        {
            Telemetry.CaptureNotice(
                "Staging one file for upload took over a second; the breakdown names the slow stage. " + line,
                category: "agent-sync",
                tags: ["agent-upload-staging-slow"]);
        }
    }
}
