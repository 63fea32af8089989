using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using FastRsync.Delta;
using FastRsync.Diagnostics;
using FastRsync.Hash;
using FastRsync.Signature;
using VellaTor.Agent.RemoteAccess;
using VellaTor.Core;

internal sealed record AgentDeviceRegistrationResponse(
    string DeviceId,
    string UserId,
    string DeviceName,
    string Platform,
    string RegisteredAtUtc,
    string LastSeenAtUtc,
    bool Revoked,
    string AccessToken,
    string AccessTokenExpiresAtUtc,
    string RefreshToken,
    string RefreshTokenExpiresAtUtc);

internal sealed class RemoteConnectRenewalBackoff
{
    /// <summary>The presented token the relay last refused as expired/revoked.</summary>
    public string? RefusedAccessToken { get; set; }

    /// <summary>
    /// MinValue lies before any current time, so no backoff window is in effect until one is set.
    /// </summary>
    public DateTimeOffset NetworkUntil { get; set; } = DateTimeOffset.MinValue;
    public DateTimeOffset UnrenewableUntil { get; set; } = DateTimeOffset.MinValue;
    public RemoteSessionRenewal RefusedOutcome { get; set; } = RemoteSessionRenewal.Refused;

    /// <summary>A forced refresh token that was presented and did not renew.</summary>
    public string? FailedForcedToken { get; set; }
    public DateTimeOffset FailedForcedUntil { get; set; } = DateTimeOffset.MinValue;
}

internal sealed record AgentAuthSessionResponse(
    string AccessToken,
    string AccessTokenExpiresAtUtc,
    string RefreshToken,
    string RefreshTokenExpiresAtUtc);

internal sealed class ChangeWaitResponse
{
    public bool Changed { get; set; }
    public long Cursor { get; set; }
}

/// <summary>
/// Per-scan-scope upload supervision state, shared by every watcher/debounce callback while that
/// sync is running. Everything here is interlocked-only.
/// </summary>
internal sealed class WatcherUploadGate
{
    /// <summary>0: no scan running. 1: the single supervisor is scanning/uploading.</summary>
    public int Running;

    /// <summary>Set by any raw callback while a scan is running, so the supervisor
    /// re-scans once instead of dropping the event.</summary>
    public int Dirty;

    /// <summary>Registry of gates keyed by the full scope string.</summary>
    public static readonly System.Collections.Concurrent.ConcurrentDictionary<string, WatcherUploadGate> All = new();
}

/// <summary>
/// Runtime-configurable cross-scope upload concurrency for watcher-triggered upload scans.
/// </summary>
internal static class WatcherUploadThrottle
{
    /// <summary>
    /// An unset, non-numeric or out-of-range value falls back to the default. For example, "0" for
    /// concurrency yields 6. Values are read once, at type initialization.
    /// </summary>
    private static int ReadInt(string key, int def, int min, int max)
        => int.TryParse(Environment.GetEnvironmentVariable(key), out int v) && v >= min && v <= max
            ? v : def;

    public static readonly int Concurrency =
        ReadInt("VELLATOR_WATCHER_UPLOAD_CONCURRENCY", 6, 1, 64);
    /// <summary>
    /// The initial and maximum counts are equal, so a Release without a matching Wait throws
    /// SemaphoreFullException.
    /// </summary>
    public static readonly SemaphoreSlim Gate = new(Concurrency, Concurrency);

    public static readonly int OverflowThreshold =
        ReadInt("VELLATOR_WATCHER_UPLOAD_OVERFLOW", 20, 2, 100000);

    /// <summary>Process-wide count of watcher uploads currently executing.</summary>
    public static int InFlight;
}

/// <summary>
/// Thrown into the parallel download path so the caller can fall back to the
/// sequential download.
/// </summary>
internal sealed class ParallelDownloadFallbackException : Exception
{
    public ParallelDownloadFallbackException(string message) : base(message) { }
    public ParallelDownloadFallbackException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>
/// Blob-gone signal: the staged blob could not be found (HTTP 404).
/// </summary>
internal sealed class StagedBlobMissingException : HttpRequestException
{
    /// <summary>
    /// Deriving from HttpRequestException keeps existing HttpRequestException handlers catching
    /// this, and StatusCode reports NotFound.
    /// </summary>
    public StagedBlobMissingException(string body)
        : base($"Download failed: HTTP 404: {body}", inner: null, statusCode: System.Net.HttpStatusCode.NotFound) { }
}

/// <summary>
/// TextWriter that duplicates every character/line to two underlying writers.
/// </summary>
internal sealed class TeeTextWriter : TextWriter
{
    private readonly TextWriter _first;
    private readonly TextWriter _second;

    public TeeTextWriter(TextWriter first, TextWriter second)
    {
        _first = first;
        _second = second;
    }

    /// <summary>
    /// The encoding is reported from the first writer only.
    /// </summary>
    public override Encoding Encoding => _first.Encoding;

    public override void Write(char value)
    {
        // The base TextWriter routes its other Write overloads down to Write(char), so both
        // writers receive every character.
        _first.Write(value);
        _second.Write(value);
    }

    public override void WriteLine(string? value)
    {
        _first.WriteLine(value);
        _second.WriteLine(value);
    }

    public override void Flush()
    {
        _first.Flush();
        _second.Flush();
    }
}

/// <summary>
/// Timestamped, size-bounded rotating append log. Each line gets a UTC timestamp at line start;
/// when the file reaches the size limit, older generations shift up and the live file
/// becomes base + ".1".
/// </summary>
internal sealed class TimestampingRotatingFileWriter : TextWriter
{
    private readonly string _path;
    private readonly long _maxBytes;
    private readonly int _maxGenerations;
    private FileStream _stream;
    private StreamWriter _writer;
    private readonly object _gate = new();
    private bool _atLineStart = true;

    public TimestampingRotatingFileWriter(string path, long maxBytes, int maxGenerations)
    {
        _path = path;
        // The size is floored at 1024 bytes and the generation count at 1.
        _maxBytes = maxBytes < 1024 ? 1024 : maxBytes;
        _maxGenerations = maxGenerations < 1 ? 1 : maxGenerations;
        OpenAppend();
    }

    private void OpenAppend()
    {
        // FileShare.ReadWrite lets other processes read the log, or open it for writing, while
        // this writer holds it.
        _stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        _writer = new StreamWriter(_stream) { AutoFlush = false };
    }

    public override Encoding Encoding => _writer.Encoding;

    private static string Stamp() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ ", System.Globalization.CultureInfo.InvariantCulture);

    public override void WriteLine(string? value)
    {
        lock (_gate)
        {
            try
            {
                // A line begun with Write continues without a second stamp. An empty WriteLine at
                // line start still gets a stamp.
                if (_atLineStart)
                    _writer.Write(Stamp());
                if (!string.IsNullOrEmpty(value))
                    _writer.Write(value);
                // The writer always ends lines with a bare '\n', not Environment.NewLine.
                _writer.Write('\n');
                _writer.Flush();
                _atLineStart = true;
                // The flush moves buffered text into the stream so Position counts this line.
                // Rotation only happens at line ends, so a file can exceed the limit by up to one
                // line.
                if (_stream.Position >= _maxBytes)
                    RotateLocked();
            }
            catch
            {
                // disk full / rotation rename race: swallow.
            }
        }
    }

    public override void Write(char value)
    {
        lock (_gate)
        {
            try
            {
                WriteCharLocked(value);
                if (value == '\n')
                    _writer.Flush();
            }
            catch
            {
            }
        }
    }

    public override void Write(string? value)
    {
        if (string.IsNullOrEmpty(value))
            return;

        lock (_gate)
        {
            try
            {
                bool sawNewline = false;
                foreach (char c in value)
                {
                    WriteCharLocked(c);
                    if (c == '\n')
                        sawNewline = true;
                }

                if (sawNewline)
                    _writer.Flush();
            }
            catch
            {
            }
        }
    }

    private void WriteCharLocked(char c)
    {
        // The stamp waits for the first visible character, so a bare "\n" or "\r\n" line gets no
        // stamp.
        if (_atLineStart && c != '\n' && c != '\r')
        {
            _writer.Write(Stamp());
            _atLineStart = false;
        }
        _writer.Write(c);
        if (c == '\n')
        {
            _atLineStart = true;
            _writer.Flush();
            if (_stream.Position >= _maxBytes)
                RotateLocked();
        }
    }

    private void RotateLocked()
    {
        try
        {
            _writer.Flush();
            // The old handle is closed before the renames. After a failed shift, the reopen
            // appends to whatever is still at the path.
            _writer.Dispose();
        }
        catch
        {
        }

        try
        {
            ShiftLogGenerations(_path, _maxGenerations);
        }
        catch
        {
        }

        OpenAppend();
        _atLineStart = true;
    }

    internal static void ShiftLogGenerations(string logPath, int maxGenerations)
    {
        if (maxGenerations < 1)
            maxGenerations = 1;

        // Freeing the highest slot first and moving in descending order means each target is empty
        // before it is filled. With 3 generations: delete .3, then .2→.3, .1→.2, live→.1.
        string oldest = $"{logPath}.{maxGenerations}";
        try
        {
            if (File.Exists(oldest))
                File.Delete(oldest);
        }
        catch
        {
        }

        for (int n = maxGenerations - 1; n >= 1; n--)
        {
            string from = $"{logPath}.{n}";
            string to = $"{logPath}.{n + 1}";
            try
            {
                if (File.Exists(from))
                {
                    // File.Move without overwrite throws if the target exists, so any leftover is
                    // deleted first. Each step has its own try, so one failed rename does not stop
                    // the rest.
                    if (File.Exists(to))
                        File.Delete(to);
                    File.Move(from, to);
                }
            }
            catch
            {
            }
        }

        try
        {
            if (File.Exists(logPath))
            {
                string newest = logPath + ".1";
                if (File.Exists(newest))
                    File.Delete(newest);
                File.Move(logPath, newest);
            }
        }
        catch
        {
        }
    }

    public override void Flush()
    {
        lock (_gate)
        {
            try
            {
                _writer.Flush();
            }
            catch
            {
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lock (_gate)
            {
                try
                {
                    _writer.Flush();
                    // Disposing the StreamWriter also closes the FileStream it wraps.
                    _writer.Dispose();
                }
                catch
                {
                }
            }
        }

        base.Dispose(disposing);
    }
}

internal sealed class ScanTelemetry
{
    private bool _accessNoticeCaptured;
    private bool _hashTimeoutNoticeCaptured;
    private string? _resumeUploadAfterFile;
    private bool _snapshotMarked;
    private int _inboundFilesAtSnapshot;
    private long _inboundBytesAtSnapshot;

    public bool LastTraversalSucceeded { get; private set; } = true;
    public int? LastTotalFiles { get; set; }
    public long LastTotalBytes { get; set; }

    // Persisted walk inventory applied once at startup, so the local file/byte readers have a value
    // before the first disk scan completes. null LastTotalFiles means "no scan has completed", so the
    // seeded values are used only until a scan sets the totals above.
    public int SeededLocalFiles { get; set; }
    public long SeededLocalBytes { get; set; }

    // Inbound deltas on top of the last walk inventory. Bytes track the replace delta
    // (new minus existing), not new bytes alone.
    public int InboundAddedFilesSinceScan { get; private set; }
    public long InboundAddedBytesSinceScan { get; private set; }

    // Local inventory: the last scan totals (or the seed when no scan has completed) plus inbound deltas.
    public int EffectiveLocalFiles =>
        Math.Max(0, (LastTotalFiles ?? SeededLocalFiles) + InboundAddedFilesSinceScan);
    /// <summary>
    /// Bytes come from LastTotalBytes only once LastTotalFiles has a value, so a scan replaces the
    /// seed. The floor of 0 matters because replace deltas can be negative: a 100-byte seed with a
    /// -150 delta reads 0.
    /// </summary>
    public long EffectiveLocalBytes =>
        Math.Max(0, (LastTotalFiles.HasValue ? LastTotalBytes : SeededLocalBytes) + InboundAddedBytesSinceScan);

    public int LastTraversalPasses { get; set; }

    public long LastStateBulkReads { get; set; }
    public long LastStatePointReads { get; set; }

    // User-exclusion breadth from the last scan (0 + null when none applied).
    public int LastExcludedUserItems { get; set; }
    public string? LastExcludedSummary { get; set; }

    public bool LastHashTimeoutAborted { get; private set; }
    public bool LastFingerprintTimeoutDeferred { get; private set; }
    public bool LastReconcileDeferred { get; private set; }

    public IEnumerable<string> EnumerateUploadScanFiles(IReadOnlyList<string> files)
    {
        // The scan resumes just after the deferred file and wraps around, so that file comes last.
        // With [a,b,c,d] and b deferred, the order is c,d,a,b. A name that is no longer listed
        // gives the normal order.
        int start = 0;
        // This is an iterator, so the resume point is read at the first MoveNext. A later
        // DeferTimedOutFile does not reorder an enumeration already started.
        string? resume = _resumeUploadAfterFile;

        if (resume is not null)
        {
            for (int index = 0; index < files.Count; index++)
            {
                if (!string.Equals(files[index], resume, StringComparison.Ordinal))
                    continue;

                start = index + 1;
                break;
            }
        }

        for (int index = start; index < files.Count; index++)
            yield return files[index];
        for (int index = 0; index < start; index++)
            yield return files[index];
    }

    public void DeferTimedOutFile(string filePath) =>
        _resumeUploadAfterFile = filePath;

    /// <summary>
    /// Scan-start discipline: the timeout latch resets and the inbound adjustment is net-erased.
    /// The erasure subtracts the snapshot marked during the previous scan; without a snapshot
    /// the adjustment is cleared.
    /// </summary>
    public void BeginUploadScan()
    {
        LastHashTimeoutAborted = false;
        LastFingerprintTimeoutDeferred = false;
        // Only the part counted before the previous scan's snapshot is erased, because the walk
        // that followed already saw those files. For example, 5 counted at the snapshot and 8 now
        // leaves 3. Without a snapshot everything is cleared.
        InboundAddedFilesSinceScan = _snapshotMarked ? InboundAddedFilesSinceScan - _inboundFilesAtSnapshot : 0;
        InboundAddedBytesSinceScan = _snapshotMarked ? InboundAddedBytesSinceScan - _inboundBytesAtSnapshot : 0L;
        _inboundFilesAtSnapshot = 0;
        _inboundBytesAtSnapshot = 0L;
        _snapshotMarked = false;
    }

    /// <summary>
    /// Anchors the net-erasure of inbound deltas to the coverage boundary of the scan that just ran
    /// its inventory walk. Deltas that landed before this moment are erased at the next scan start;
    /// deltas landing after it survive that start.
    /// </summary>
    public void MarkInventorySnapshot()
    {
        _inboundFilesAtSnapshot = InboundAddedFilesSinceScan;
        _inboundBytesAtSnapshot = InboundAddedBytesSinceScan;
        _snapshotMarked = true;
    }

    /// <summary>
    /// existedBefore distinguishes a new file (counted as an added file with its landed bytes)
    /// from a replace of a file already on disk (only the byte delta is added).
    /// </summary>
    public void NoteInboundFileLanded(bool existedBefore, long previousBytes, long landedBytes)
    {
        if (!existedBefore)
        {
            InboundAddedFilesSinceScan++;
            InboundAddedBytesSinceScan += Math.Max(0L, landedBytes);
            return;
        }

        // A replace can shrink the total. A 100-byte file replaced by 40 bytes adds -60. Negative
        // sizes count as 0.
        InboundAddedBytesSinceScan += Math.Max(0L, landedBytes) - Math.Max(0L, previousBytes);
    }

    public void MarkHashTimeoutAborted()
    {
        LastHashTimeoutAborted = true;
    }

    public void MarkFingerprintTimeoutDeferred()
    {
        LastFingerprintTimeoutDeferred = true;
    }

    /// <summary>
    /// Returns true once, then false until CompleteUploadScan runs after a scan with no hash
    /// timeout.
    /// </summary>
    public bool ShouldCaptureHashTimeoutNotice()
    {
        if (_hashTimeoutNoticeCaptured)
        {
            return false;
        }

        _hashTimeoutNoticeCaptured = true;
        return true;
    }

    /// <summary>
    /// Re-arms the hash-timeout notice once a scan finishes without a hash timeout.
    /// </summary>
    public void CompleteUploadScan()
    {
        if (!LastHashTimeoutAborted)
        {
            _hashTimeoutNoticeCaptured = false;
        }
    }

    public void MarkTraversalFailed()
    {
        LastTraversalSucceeded = false;
    }

    public void MarkReconcileDeferred()
    {
        LastReconcileDeferred = true;
    }

    public void MarkTraversalSucceeded()
    {
        LastTraversalSucceeded = true;
        LastReconcileDeferred = false;
        // Re-arm the access notice so a new failure is reported again.
        _accessNoticeCaptured = false;
    }

    public void MarkOutboundSuppressed()
    {
        // Suppressed outbound counts as a successful traversal and clears the reconcile deferral.
        LastTraversalSucceeded = true;
        LastReconcileDeferred = false;
        _accessNoticeCaptured = false;
    }

    /// <summary>
    /// Returns true once, then false until MarkTraversalSucceeded or MarkOutboundSuppressed re-arms
    /// it.
    /// </summary>
    public bool ShouldCaptureAccessNotice()
    {
        if (_accessNoticeCaptured)
        {
            return false;
        }

        _accessNoticeCaptured = true;
        return true;
    }
}

/// <summary>
/// Pure decision seam for delete governance. A directory-read failure blocks delete propagation:
/// entries absent after such a failure are not deletions.
/// </summary>
internal static class ReconcileTraversalGuard
{
    /// <summary>
    /// A single enumeration error is enough to block deletes for the whole scan.
    /// </summary>
    public static bool CanPropagateDeletes(ScanTraversalTelemetry telemetry)
        => telemetry.EnumerationErrors == 0;
}
