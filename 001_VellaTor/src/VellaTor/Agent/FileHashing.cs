namespace VellaTor.Agent;

/// <summary>
/// The hash-pass limit the sync scan uses for every local file: 30 s plus one
/// second per 8 MiB, capped at 300 s.
/// </summary>
internal static class FileHashTimeoutPolicy
{
    private const long BytesPerBudgetSecond = 8L * 1024 * 1024;

    /// <summary>
    /// Negative lengths count as 0, and integer division drops partial 8 MiB blocks. For example,
    /// 12 MiB gives 31 s, 1 GiB (128 blocks) gives 158 s, and 270 blocks or more reach the 300 s
    /// cap.
    /// </summary>
    public static TimeSpan ForLength(long lengthBytes) =>
        TimeSpan.FromSeconds(Math.Clamp(
            30 + Math.Max(0L, lengthBytes) / BytesPerBudgetSecond, 30, 300));
}

/// <summary>
/// A hash read that exhausted its deadline. This is the sync scan's own deferral
/// signal, not a file-I/O fault: <see cref="FileContentHasher"/> records read
/// failures only for hard OS faults such as permission denials and locks.
/// Catch the base <see cref="IOException"/> to keep treating it as one.
/// </summary>
internal sealed class FileHashTimeoutException(
    FileHashTimeoutCause cause, TimeSpan elapsed, TimeSpan limit)
    : IOException($"File hashing exceeded the {limit.TotalSeconds:0.###}s {cause.ToString().ToLowerInvariant()} limit after {elapsed.TotalSeconds:0.###}s.")
{
    public FileHashTimeoutCause Cause { get; } = cause;
    public TimeSpan Elapsed { get; } = elapsed;
    public TimeSpan Limit { get; } = limit;
}

internal static class FileHashTimeoutNotice
{
    /// <summary>
    /// The string holds only the cause, so every timeout with the same cause yields the same value
    /// whatever the file or timings.
    /// </summary>
    public static string Fingerprint(FileHashTimeoutException ex) =>
        "sync-scan-hash-timeout:" + ex.Cause.ToString().ToLowerInvariant();

    public static string Message(FileHashTimeoutException ex) =>
        $"[sync] Local scan paused after a file exceeded its hash {ex.Cause.ToString().ToLowerInvariant()} " +
        $"limit ({ex.Elapsed.TotalSeconds:0.#}s of {ex.Limit.TotalSeconds:0.#}s); remaining files " +
        "were deferred to the next scheduled scan.";
}

/// <summary>
/// Reads a stream through SHA-256 under a pair of deadlines: one for how long a
/// single read may block (the stall window) and one hard ceiling over the whole
/// hash. Every read resets the stall clock, so a slow-but-active transfer keeps
/// the hash alive; a read that blocks without returning trips it. The ceiling
/// fires unconditionally, so no sequence of prompt reads can pin the hash forever.
/// </summary>
internal static class StallDeadlineHasher
{
    /// <summary>
    /// The ceiling is this multiple of the supplied stall window, so it scales
    /// with the window rather than being a fixed constant.
    /// </summary>
    internal const int CeilingFactor = 4;

    public static async Task<byte[]> ComputeSha256Async(
        Stream stream,
        TimeSpan stallWindow,
        CancellationToken cancellationToken,
        int ceilingFactor = CeilingFactor)
    {
        // For example, a 30 s window with factor 4 gives a 120 s ceiling. With factor 1 the
        // ceiling equals the window.
        var ceiling = TimeSpan.FromTicks(stallWindow.Ticks * ceilingFactor);
        // Independent of both deadlines, to report how long the whole hash took.
        var total = System.Diagnostics.Stopwatch.StartNew();
        using var sha = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);

        // Linked to the caller's token, so caller cancellation reaches every read.
        using var ceilingCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The ceiling clock starts before the first read, so time spent blocked on that read
        // counts toward it.
        ceilingCts.CancelAfter(ceiling);

        // Explicit scratch buffer rather than CopyToAsync, so each read can carry
        // its own stall deadline.
        var buffer = new byte[81920];
        var readsCompleted = 0;
        while (true)
        {
            // Fresh each read so the stall clock resets on every completed read.
            using var stallCts = CancellationTokenSource.CreateLinkedTokenSource(ceilingCts.Token);
            stallCts.CancelAfter(stallWindow);

            // Fresh clock per read, so a completed slow read never inflates the
            // reported stall time.
            var readWait = System.Diagnostics.Stopwatch.StartNew();
            int bytesRead;
            try
            {
                bytesRead = await stream.ReadAsync(buffer.AsMemory(), stallCts.Token);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The ceiling is blamed only once at least one read completed;
                // otherwise the wait is reported as a stall.
                throw ceilingCts.IsCancellationRequested && readsCompleted > 0
                    ? new FileHashTimeoutException(FileHashTimeoutCause.Ceiling, total.Elapsed, ceiling)
                    : new FileHashTimeoutException(FileHashTimeoutCause.Stall, readWait.Elapsed, stallWindow);
            }

            // A zero-byte read means end of stream. An empty file returns the SHA-256 of empty
            // input.
            if (bytesRead == 0)
                return sha.GetHashAndReset();

            readsCompleted++;
            sha.AppendData(buffer, 0, bytesRead);
        }
    }
}
