/*
 * Shared state and types for sync. A process-wide cooldown window is reopened by every
 * batch-download stall, and a notice is posted at most hourly per phase. A global counter caps
 * change-feed page size after a read timeout until enough small pages succeed. An async lock
 * registry serializes work per path and drops each path's entry once nobody holds or awaits it.
 * The remaining records and exception describe batches, file snapshots, local sync state and
 * sample-read timeouts.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using System.Buffers;
using FastRsync.Core;
using FastRsync.Signature;

internal sealed record SyncBatch(IReadOnlyList<ServerFileRecord> Files, bool UsedCursorApi, long NextCursor, long ResetEpoch = 0, bool HasMoreCursorPages = false);
internal static class BatchDownloadStallGate
{
    internal static readonly TimeSpan CoolDown = TimeSpan.FromMinutes(2);

    /// <summary>
    /// long.MinValue marks no cooldown, since any TickCount64 value is greater.
    /// </summary>
    private static long _coolDownUntilTick = long.MinValue;
    private static readonly TimeSpan NoticeInterval = TimeSpan.FromHours(1);
    private static readonly ConcurrentDictionary<string, long> LastNoticeTickByPhase = new(StringComparer.Ordinal);
    internal static bool IsCoolingDown => Environment.TickCount64 < Interlocked.Read(ref _coolDownUntilTick);

    internal static void NoteStall(string phase, long bytesReceived)
    {
        var now = Environment.TickCount64;
        // Each stall pushes the end of the window out from now rather than adding to it; a stall
        // at tick 10,000 ends cooling at tick 130,000.
        Interlocked.Exchange(ref _coolDownUntilTick, now + (long)CoolDown.TotalMilliseconds);
        // A phase's first stall notices via TryAdd. Later stalls notice only after an hour, and
        // only if TryUpdate still sees the value read, so concurrent stalls produce one notice.
        if (LastNoticeTickByPhase.TryGetValue(phase, out var last)
                ? now - last >= (long)NoticeInterval.TotalMilliseconds
                    && LastNoticeTickByPhase.TryUpdate(phase, now, last)
                : LastNoticeTickByPhase.TryAdd(phase, now))
        {
            Telemetry.CaptureNotice(
                $"download-batch {phase} stalled after {bytesReceived} B; per-file downloads for {CoolDown.TotalMinutes:0} min",
                source: "sync.batch",
                "download-batch-stall",
                phase);
        }
    }

    internal static void ResetForTesting()
    {
        Interlocked.Exchange(ref _coolDownUntilTick, long.MinValue);
        LastNoticeTickByPhase.Clear();
    }
}
internal static class ChangeFeedAdaptivePageState
{
    internal const int FallbackPageLimit = 8;
    private const int RecoverySuccessPages = 8;

    /// <summary>
    /// Counts the small pages still required before the requested limit is used again.
    /// </summary>
    private static int _reducedPagesRemaining;
    private static readonly object Gate = new();

    internal static bool IsReduced
    {
        get
        {
            lock (Gate)
            {
                return _reducedPagesRemaining > 0;
            }
        }
    }

    internal static int GetEffectiveLimit(int requestedLimit)
    {
        lock (Gate)
        {
            return _reducedPagesRemaining > 0 ? Math.Min(requestedLimit, FallbackPageLimit) : requestedLimit;
        }
    }

    internal static void NoteReadTimeout()
    {
        lock (Gate)
        {
            // A timeout resets the count to eight rather than adding to it.
            _reducedPagesRemaining = RecoverySuccessPages;
        }
    }

    internal static void NotePageSuccess(int usedLimit)
    {
        lock (Gate)
        {
            // Only pages fetched at or below the fallback limit count toward recovery. After one
            // timeout, eight successful pages at limit 8 restore full size.
            if (_reducedPagesRemaining > 0 && usedLimit <= FallbackPageLimit)
                _reducedPagesRemaining--;
        }
    }

    internal static void RestoreFullPageSize()
    {
        lock (Gate)
        {
            _reducedPagesRemaining = 0;
        }
    }

    internal static void ResetForTesting()
    {
        lock (Gate)
        {
            _reducedPagesRemaining = 0;
        }
    }
}
internal sealed record FileSnapshot(long Length, DateTime LastWriteTimeUtc, string Identity, int AuthorizationEpoch, object? Scope = null);
internal sealed class PathLockRegistry
{
    /// <summary>
    /// Case-insensitive keys make paths differing only in case share one lock.
    /// </summary>
    private readonly Dictionary<string, Entry> _locks = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _gate = new();

    /// <summary>
    /// Refs counts both holders and waiters, so an entry survives while anyone still awaits its
    /// semaphore.
    /// </summary>
    public async Task<IDisposable> AcquireAsync(string path, CancellationToken cancellationToken)
    {
        Entry entry;
        lock (_gate)
        {
            if (!_locks.TryGetValue(path, out entry!))
            {
                entry = new Entry();
                _locks[path] = entry;
            }

            // Incremented under the gate before waiting, so a concurrent release cannot remove the
            // entry this caller is about to wait on.
            entry.Refs++;
        }

        try
        {
            await entry.Sem.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A cancelled or failed wait drops the reference without releasing the semaphore,
            // since it was never acquired.
            ReleaseRef(path, entry, false);
            throw;
        }

        return new Releaser(this, path, entry);
    }

    private void ReleaseRef(string path, Entry entry, bool acquired)
    {
        if (acquired) entry.Sem.Release();
        lock (_gate)
        {
            // The identity check keeps a release from removing a newer entry stored under the same
            // path.
            if (--entry.Refs == 0 && _locks.TryGetValue(path, out var current) && ReferenceEquals(current, entry))
                _locks.Remove(path);
        }
    }

    private sealed class Entry
    {
        public int Refs;
        public readonly SemaphoreSlim Sem = new(1, 1);
    }

    private sealed class Releaser : IDisposable
    {
        private PathLockRegistry? _owner;
        private string? _path;
        private Entry? _entry;
        private int _disposed;

        public Releaser(PathLockRegistry owner, string path, Entry entry)
        {
            _owner = owner;
            _path = path;
            _entry = entry;
        }

        public void Dispose()
        {
            // The exchange makes repeated Dispose calls release the path only once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
                _owner!.ReleaseRef(_path!, _entry!, true);
        }
    }
}
internal sealed record LocalStateEntry(
    string RelativePath,
    int Version,
    string? LastSyncedHash,
    long? SizeBytes = null,
    long? LastWriteTicks = null,
    bool PreservedLocal = false,
    string? ContentSample = null,
    int DeepVerifiedEpoch = 0,
    long? SyncedSizeBytes = null,
    string? LastUploadedBy = null,
    string? LastUploadedByScope = null,
    string? LastActedBy = null,
    string? LastActedByScope = null,
    DateTimeOffset? VersionCreatedAtUtc = null);
/// <summary>
/// Derives from IOException, so handlers that catch IOException also catch a sample-read timeout;
/// the message shows the timeout in seconds with up to three decimals.
/// </summary>
internal sealed class FileSampleTimeoutException : IOException
{
    public FileSampleTimeoutException(string filePath, TimeSpan timeout)
        : base($"Fingerprint sample read exceeded {timeout.TotalSeconds:0.###}s: {filePath}")
    {
    }
}
