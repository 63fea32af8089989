/*
 * Bounds uploads across every agent process on one device by publishing each reservation as a
 * small lease file in a shared directory. A lease is admitted only while holding two exclusive
 * file locks in a fixed order: an identity gate file beside the directory, then a ledger lock
 * inside it. Admission, probes, heartbeats and removal each confirm that the gate, the marker file
 * and this instance's cached identity name the same ledger before touching leases. Bootstrap
 * writes that identity only after a process census finds no other agent that could own
 * reservations, and many static helpers here classify Linux and macOS processes for that census
 * from /proc, sysctl and stat readings. Leases are reclaimed once their owner process is gone,
 * refreshed by a 30-second heartbeat, and tracked process-wide so a draining worker can stop new
 * admissions and await removal of its own files.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using VellaTor.Core.Sync;

namespace VellaTor.Agent;

/// <summary>
/// Coordinates device-wide upload admission through a shared file ledger: each start
/// reserves its declared payload bytes, so both the number of concurrent reservations
/// and the sum of reserved bytes stay bounded across every client on the device.
/// <para>
/// Budget checks fail closed: an unreadable ledger holds uploads and reports the
/// outage instead of admitting unreserved bytes.
/// </para>
/// </summary>
internal sealed class DeviceUploadBudget
{
    /// <summary>
    /// Upper bound on concurrent leases counted by TryAcquire after stale ones are removed; the
    /// constructor requires at least 1.
    /// </summary>
    private readonly int _maxRequests;
    /// <summary>
    /// Upper bound on the sum of reserved bytes; a single request above it is rejected outright by
    /// AcquireAsync rather than waiting.
    /// </summary>
    private readonly long _maxBytes;
    /// <summary>
    /// Normalized with Path.GetFullPath, so the lock, marker and lease paths built from it are
    /// absolute.
    /// </summary>
    private readonly string _directory;
    // The name is the lock's wire identity: both clients on one device tree must
    // both find the same file to exclude each other across processes.
    private readonly string _lockPath;
    /// <summary>
    /// Sits next to the ledger directory rather than inside it, so bootstrap can hold this gate
    /// before the directory exists; an empty gate file marks an unbootstrapped ledger.
    /// </summary>
    private readonly string _identityLockPath;
    /// <summary>
    /// Marker holding the same 33-byte identity as the gate; EnsureLedgerIdentity requires the two
    /// to agree.
    /// </summary>
    private readonly string _markerPath;
    /// <summary>
    /// First identity this instance confirmed; once set, a gate showing any other identity is
    /// treated as an inconsistent ledger.
    /// </summary>
    private string? _ledgerId;
    /// <summary>
    /// Process-wide monitor shared by every instance and every Lease; it guards the two static
    /// collections below and the admission-closed flag. Monitor locks are reentrant, so the Lease
    /// constructor can take it again while TryAcquire already holds it.
    /// </summary>
    private static readonly object OwnedCleanupGate = new();
    /// <summary>
    /// Leases of this process whose files are not yet confirmed removed; each leaves the set in
    /// AcknowledgeCleanup.
    /// </summary>
    private static readonly HashSet<Lease> OwnedCleanup = new();
    /// <summary>
    /// Lease files written by TryAcquire but not yet adopted by a Lease object, keyed by full path;
    /// the Lease constructor moves the entry to itself.
    /// </summary>
    private static readonly Dictionary<string, TaskCompletionSource<bool>> OwnedPublications = new(StringComparer.Ordinal);
    // One while the ledger is reported unavailable; cleared once it is readable again.
    private int _unavailableNoticed;
    // stat.st_mode is a fixed 16-bit field on Linux and macOS.
    /// <summary>Read device, file mode, and inode from macOS's 64-bit stat ABI.</summary>
    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "stat$INODE64", SetLastError = true)]
    private static extern int statMac64([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out MacStatInfo info);
    /// <summary>Read macOS's initial 64-bit stat layout.</summary>
    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "stat", SetLastError = true)]
    private static extern int statMac([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out MacStatInfo info);
    /// <summary>Read the kernel's effective user identifier with no failure path.</summary>
    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "geteuid", SetLastError = true)]
    private static extern uint GetMacEffectiveUid();
    /// <summary>
    /// Only the fields read are declared; the fixed size gives the native stat call room for the
    /// rest of its record.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 144)] private struct MacStatInfo
    {
        [FieldOffset(0)] public int Device;
        [FieldOffset(4)] public ushort Mode;
        [FieldOffset(8)] public ulong Inode;
    }
    /// <summary>
    /// DirectoryIdentity catches a missing library or entry point for this call and returns null.
    /// </summary>
    [DllImport("libc", EntryPoint = "statx", SetLastError = true)]
    private static extern int statx(int directory, [MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mask, out StatxInfo info);
    /// <summary>
    /// Callers pass an integer name vector and the buffer length by reference, then check the
    /// length written back.
    /// </summary>
    [DllImport("libSystem.B.dylib", EntryPoint = "sysctl", SetLastError = true)]
    private static extern int ReadMacSysctl(int[] name, uint nameLength, byte[] buffer, ref nuint length, nint newValue, nuint newLength);
    /// <summary>
    /// Explicit offsets pick the mask, mode, inode and device numbers out of the kernel's statx
    /// reply; the 256-byte size covers the whole reply.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 256)]
    private struct StatxInfo
    {
        [FieldOffset(0)] public uint Mask;
        [FieldOffset(28)] public ushort Mode;
        [FieldOffset(32)] public ulong Inode;
        [FieldOffset(136)] public uint DeviceMajor;
        [FieldOffset(140)] public uint DeviceMinor;
    }
    /// <summary>One reservation as recorded in the ledger.</summary>
    private readonly record struct LeaseData(
        string Path, int ProcessId, long ProcessStartTicks, long Bytes, DateTimeOffset Heartbeat,
        string? ProcessOwnershipIdentity);
    /// <summary>Create a ledger; production uses the shared upload ledger directory.</summary>
    public DeviceUploadBudget(int maxRequests, long maxBytes)
        : this(maxRequests, maxBytes, DefaultDirectory()) { }
    // On Linux a lease is published only when the exact process ownership is
    // readable; a dead owner is detected by observing that ownership again.
    internal Func<string?> CaptureLinuxOwnership { get; set; } = LinuxProcessOwnership.CaptureCurrent;
    /// <summary>
    /// Both Linux delegates are settable so ownership capture and liveness observation can be
    /// replaced; CreateLeaseContents and IsStale call them.
    /// </summary>
    internal Func<int, string, LinuxProcessOwnershipLiveness> ObserveLinuxOwnership { get; set; } = LinuxProcessOwnership.Observe;

    /// <summary>
    /// Only derives paths; nothing touches the file system until a method opens a gate.
    /// </summary>
    internal DeviceUploadBudget(int maxRequests, long maxBytes, string directory)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxRequests, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(maxBytes, 1);
        _maxRequests = maxRequests;
        _maxBytes = maxBytes;
        _directory = Path.GetFullPath(directory);
        _lockPath = Path.Combine(_directory, "ledger.lock");
        // Appending to the directory path places this file beside the directory, e.g. /x/ledger
        // gives /x/ledger.identity.lock.
        _identityLockPath = _directory + ".identity.lock";
        _markerPath = Path.Combine(_directory, "ledger.id");
    }

    private static string DefaultDirectory() => UploadLedgerLocation.Directory();

    /// <summary>
    /// Reserves <paramref name="requestedBytes"/> of the shared ledger, waiting until the
    /// ledger has room across every client on the device. The lease must be disposed once
    /// no stream from this process can still be writing; a lease whose owner died without
    /// disposing is reclaimed. A coordination outage is retried briefly and then reported
    /// as a <see cref="DeviceUploadCoordinationException"/>; unreserved bytes are never admitted.
    /// </summary>
    public async ValueTask<Lease> AcquireAsync(long requestedBytes, CancellationToken cancellationToken)
    {
        // A zero or negative request counts as one byte, so every lease reserves capacity and
        // passes ReadLease's positive-bytes check.
        requestedBytes = Math.Max(1, requestedBytes);
        // Such a request could never fit even in an empty ledger and would otherwise poll until
        // cancelled.
        if (requestedBytes > _maxBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(requestedBytes),
                "The requested device payload exceeds the device budget.");
        }
        // Timestamp of the first failure in the current run of failures; any successful scan
        // resets it, so the two-second grace period counts only consecutive failures.
        long? unavailableSince = null;

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Null means the ledger was readable but full; a path means a lease file is
                // already published and must be adopted by the returned Lease.
                if (TryAcquire(requestedBytes) is { } path)
                {
                    unavailableSince = null;
                    ClearUnavailable();
                    // EnsureLedgerIdentity cached _ledgerId inside TryAcquire, so it is set
                    // whenever a path comes back.
                    return new Lease(this, path, _ledgerId!);
                }
                // A full ledger still proves the ledger is readable, so the outage clock and any
                // held notice are cleared before waiting.
                unavailableSince = null;
                ClearUnavailable();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ThrowIfCoordinationUnavailable(ex, ref unavailableSince);
            }
            // Both the full-ledger and retryable-outage paths poll every 25 ms; cancellation
            // during the delay surfaces as OperationCanceledException.
            await Task.Delay(TimeSpan.FromMilliseconds(25), cancellationToken);
        }
    }

    /// <summary>
    /// Runs the locked write-and-delete probe but also reads every existing lease, so an unreadable
    /// reservation with a live owner holds streaming just as it holds admission; retry and
    /// reporting follow AcquireAsync.
    /// </summary>
    internal async ValueTask EnsureAvailableForStreamingAsync(CancellationToken cancellationToken)
    {
        long? unavailableSince = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                ProbeLeaseWriteCore(validateReservations: true);
                ClearUnavailable();
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ThrowIfCoordinationUnavailable(ex, ref unavailableSince);
            }
            await Task.Delay(TimeSpan.FromMilliseconds(25), cancellationToken);
        }
    }

    /// <summary>
    /// A missing directory or denied access is reported at once, since waiting will not change it;
    /// other I/O, such as a gate held by another process, is retried until two seconds after the
    /// first failure. Example: with failures every 25 ms, the first one seen at or after 2000 ms
    /// throws.
    /// </summary>
    private void ThrowIfCoordinationUnavailable(Exception ex, ref long? unavailableSince)
    {
        var since = unavailableSince ??= Stopwatch.GetTimestamp();
        if (ex is DirectoryNotFoundException or UnauthorizedAccessException ||
            Stopwatch.GetElapsedTime(since) >= TimeSpan.FromSeconds(2))
        {
            LatchUnavailable();
            throw new DeviceUploadCoordinationException(ex);
        }
    }

    /// <summary>Invoked once the ledger is available again after a reported outage.</summary>
    internal Action? CoordinationReleased { get; set; }

    private void ClearUnavailable()
    {
        // Only the transition from held to released fires the callback, so it runs once per outage
        // however many calls succeed.
        if (Interlocked.Exchange(ref _unavailableNoticed, 0) != 1) return;
        // A callback failure goes to telemetry and is swallowed so it cannot undo the ledger
        // operation that just succeeded.
        try { CoordinationReleased?.Invoke(); }
        catch (Exception releaseEx)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureError(
                "Re-sending the folder status after the upload hold cleared failed", releaseEx);
        }
    }

    private void LatchUnavailable()
    {
        // The notice is sent once per outage; later failures while latched only throw.
        if (Interlocked.Exchange(ref _unavailableNoticed, 1) == 0)
        {
            VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                "The local upload reservation ledger is unavailable; uploads remain queued. " +
                "Restore the ledger or stop all folder agents before repairing it.",
                "agent-upload-budget", ["device-upload-coordination-unavailable"]);
        }
    }

    /// <summary>
    /// True from the first reported outage until the next successful ledger read.
    /// </summary>
    internal bool CoordinationHeld => Volatile.Read(ref _unavailableNoticed) == 1;

    /// <summary>
    /// Returns a published lease path, or null when the count or byte limit is reached; I/O
    /// failures propagate to the caller's retry policy. The identity gate is taken before the
    /// ledger lock, the same order every other ledger operation here uses, and the in-process
    /// monitor last.
    /// </summary>
    private string? TryAcquire(long requestedBytes)
    {
        // Keep this gate held open for the complete scan, expiry, limit check,
        // create, atomic replace, and exact readback; no await may release it.
        using var gate = new FileStream(_identityLockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        // FileMode.Open makes an absent gate fail instead of creating an empty, unbootstrapped
        // one.
        var gateId = EnsureLedgerIdentity(gate);
        using var guard = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Rechecked after the second lock because bootstrap could rewrite the identity between the
        // two opens.
        EnsureLedgerIdentity(gate, gateId);
        lock (OwnedCleanupGate)
        {
            // Throws IOException once this process is draining, which AcquireAsync retries and,
            // after two seconds, reports as a coordination outage.
            EnsureOwnedAdmissionOpen();
            // Built before scanning, so on Linux a missing ownership capture fails before any file
            // is touched.
            var content = CreateLeaseContents(requestedBytes);
            // ReadLease may delete a malformed lease whose owner is dead, or throw for one whose
            // owner may be alive, which holds all admission until that file is dealt with.
            var leases = Directory.EnumerateFiles(_directory, "*.lease")
                .Select(ReadLease)
                .Where(lease => lease is not null)
                .Select(lease => lease!.Value)
                .ToList();
            // Stale leases are removed under the locks, so their capacity is reclaimed before the
            // limits are checked.
            foreach (var stale in leases.Where(IsStale).ToList())
            {
                File.Delete(stale.Path);
                leases.Remove(stale);
            }
            // Example: with a limit of 4 and 4 live leases, nothing more is admitted regardless of
            // bytes.
            if (leases.Count >= _maxRequests) return null;
            // Deducts the request first, then each live lease. Example: a 100-byte budget, a
            // 30-byte request and leases of 40 and 40: remaining goes 70, then 30, and the second
            // 40 exceeds it, so null.
            var remaining = _maxBytes - requestedBytes;
            foreach (var lease in leases)
            {
                if (lease.Bytes > remaining) return null;
                remaining -= lease.Bytes;
            }
            // The name starts with this process id and a dash; MalformedLeaseOwnerIsDead relies on
            // that prefix to find a damaged file's owner.
            var path = Path.Combine(_directory, $"{Environment.ProcessId}-{Guid.NewGuid():N}.lease");
            // Written through a pending file and a rename, so a concurrent reader sees either no
            // lease or the complete one.
            WriteLeaseAtomically(path, content);
            // Until a Lease takes over this file, draining waits on its publication.
            OwnedPublications.Add(path, new(TaskCreationOptions.RunContinuationsAsynchronously));
            // If the identity changed after publishing, the file is adopted by a throwaway Lease
            // and disposed. Because this thread still holds the gate, that disposal's own gate
            // open can fail and leave removal to the background retry.
            try { EnsureLedgerIdentity(gate, gateId); }
            catch { new Lease(this, path, gateId!).Dispose(); throw; }
            return path;
        }
    }

    /// <summary>
    /// Returns the identity read from the gate, throwing when the gate is empty or disagrees with
    /// the cached identity, with expectedId, or with the marker file; the cache is filled only
    /// after every check passes.
    /// </summary>
    private string EnsureLedgerIdentity(FileStream gate, string? expectedId = null)
    {
        // An empty gate is how an unbootstrapped ledger looks, since bootstrap and
        // WithManagedLaunchGate can create the gate without content.
        if (gate.Length == 0)
        {
            throw new DeviceUploadLedgerNotBootstrappedException();
        }

        var id = ReadLedgerIdentity(gate);
        if (_ledgerId is not null && _ledgerId != id ||
            expectedId is not null && expectedId != id ||
            ReadLedgerIdentity(_markerPath) != id)
        {
            throw new DeviceUploadLedgerInconsistentException(
                "The local upload reservation ledger identity changed.");
        }
        _ledgerId ??= id;
        return id;
    }

    /// <summary>
    /// Adapter for a quiescence check that ignores whether a repair is under way.
    /// </summary>
    internal bool InitializeAfterQuiescence(
        Func<bool> isQuiesced, Action? onIdentityContention = null)
    {
        ArgumentNullException.ThrowIfNull(isQuiesced);
        return InitializeAfterQuiescence(_ => isQuiesced(), onIdentityContention);
    }

    /// <summary>
    /// Bootstraps or repairs the ledger identity once no other agent can hold reservations. Returns
    /// false when a consistent identity already exists and nothing is written, true after repairing
    /// an unreadable identity, and false after a first setup.
    /// </summary>
    internal bool InitializeAfterQuiescence(
        Func<bool, bool> isQuiesced, Action? onIdentityContention = null)
    {
        ArgumentNullException.ThrowIfNull(isQuiesced);
        // The gate lives beside the ledger directory, so only its parent must exist before it is
        // opened.
        Directory.CreateDirectory(Path.GetDirectoryName(_identityLockPath)!);
        // OpenOrCreate means a first run creates an empty gate, which then reads as not yet
        // bootstrapped.
        using var gate = OpenBootstrapIdentityGate(_identityLockPath, onIdentityContention);
        var repairingUnreadableGate = false;
        // A gate that checks out means bootstrap already happened; only structural inconsistency
        // leads to repair, while other I/O propagates.
        if (gate.Length != 0)
        {
            try
            {
                EnsureLedgerIdentity(gate);
                return false;
            }
            catch (IOException ex) when (IsInconsistentLedger(ex))
            {
                repairingUnreadableGate = true;
            }
        }

        // Checked before taking the ledger lock and again after it, because another agent could
        // start while this process waited for the lock.
        if (!isQuiesced(repairingUnreadableGate))
        {
            throw new DeviceUploadBootstrapPeersException(repairingUnreadableGate
                ? "Other Agent processes may still use the inconsistent upload ledger."
                : "Other Agent processes may still own upload reservations.");
        }
        Directory.CreateDirectory(_directory);
        using var guard = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        if (!isQuiesced(repairingUnreadableGate))
        {
            throw new DeviceUploadBootstrapPeersException("Other Agent processes appeared during upload ledger bootstrap.");
        }
        // Even with no peers seen, a lease whose owner is alive stops bootstrap; stale leases are
        // ignored here but not deleted.
        foreach (var path in Directory.EnumerateFiles(_directory, "*.lease"))
        {
            var lease = ReadLease(path);
            if (lease is not null && !IsStale(lease.Value))
            {
                throw new IOException("A live upload reservation prevents ledger bootstrap.");
            }
        }

        // A readable published marker keeps its identity. A missing or corrupted
        // marker, or any repair of an unreadable gate, gets a fresh identity.
        string? markerId = null;
        // A repair never reuses the marker, even one that reads back cleanly, so the repaired
        // ledger always gets a new identity.
        if (!repairingUnreadableGate && File.Exists(_markerPath))
        {
            try { markerId = ReadLedgerIdentity(_markerPath); }
            catch (DeviceUploadLedgerInconsistentException) { markerId = null; }
        }
        // A fresh identity is 32 lowercase hex digits, which with the newline makes the 33 bytes
        // ReadLedgerIdentity requires.
        var id = markerId ?? Guid.NewGuid().ToString("N");
        if (markerId is null)
        {
            // The marker is published before the gate, so a gate carrying the new identity never
            // exists without a matching marker.
            WriteLedgerIdentityAtomically(_markerPath, id);
        }

        var bytes = Encoding.ASCII.GetBytes(id + "\n");
        gate.Position = 0;
        gate.Write(bytes);
        // Truncating after the write drops any longer earlier content that would fail the 33-byte
        // length check.
        gate.SetLength(bytes.Length);
        gate.Flush(flushToDisk: true);
        // Direct write and exact clean readback must both see the published id.
        EnsureLedgerIdentity(gate, id);
        return repairingUnreadableGate;
    }

    // These are the ledger's own structural failures, not arbitrary I/O which
    // must stay retryable: the bytes at rest no longer prove a live process
    // owns them, which is exactly what makes discarding them safe.
    private static bool IsInconsistentLedger(IOException ex) =>
        ex is DeviceUploadLedgerInconsistentException or FileNotFoundException or DirectoryNotFoundException;

    /// <summary>
    /// Absolute ledger directory as normalized by the constructor.
    /// </summary>
    internal string DirectoryPath => _directory;

    /// <summary>
    /// Runs action while holding both ledger locks, creating the gate file and directory if needed.
    /// The supplied function returns "uninitialized" for an empty gate and otherwise the checked
    /// identity, throwing for an inconsistent ledger.
    /// </summary>
    internal T WithManagedLaunchGate<T>(Func<Func<string>, T> action)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_identityLockPath)!);
        using var identityGate = new FileStream(
            _identityLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Directory.CreateDirectory(_directory);
        using var ledgerGate = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Both gates stay held while the action runs; it can read the ledger's
        // exact identity token under them.
        return action(() => identityGate.Length == 0 ? "uninitialized" : EnsureLedgerIdentity(identityGate));
    }

    /// <summary>
    /// Process-wide and one-way: afterwards every instance in this process refuses new leases and
    /// probes, while existing leases keep their heartbeat and cleanup.
    /// </summary>
    internal static void StopOwnedReservationAdmission()
    {
        lock (OwnedCleanupGate) _ownedAdmissionClosed = true;
    }

    /// <summary>
    /// Read and written only under OwnedCleanupGate.
    /// </summary>
    private static bool _ownedAdmissionClosed;
    private static void EnsureOwnedAdmissionOpen()
    {
        if (_ownedAdmissionClosed)
        {
            throw new IOException(
                "The managed worker is draining; new upload reservations are held.");
        }
    }

    /// <summary>
    /// Completes once this process has no lease awaiting removal and no published file awaiting
    /// adoption. The snapshot is retaken after each wait because leases created meanwhile add new
    /// tasks, and cleanup tasks complete only once a file is confirmed gone, so the token is what
    /// bounds the wait.
    /// </summary>
    internal static async Task WaitForOwnedLeaseCleanupAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            Task[] pending;
            lock (OwnedCleanupGate)
                pending = OwnedCleanup.Select(static lease => lease.CleanupCompletion)
                    .Concat(OwnedPublications.Values.Select(static publication => publication.Task)).ToArray();
            // An empty snapshot means nothing this process published is left.
            if (pending.Length == 0) return;
            await Task.WhenAll(pending).WaitAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Checks that a one-byte lease can be published and removed under the locks, without reading
    /// existing reservations or checking for room.
    /// </summary>
    internal void ProbeLeaseWrite()
    {
        ProbeLeaseWriteCore(validateReservations: false);
    }

    private void ProbeLeaseWriteCore(bool validateReservations)
    {
        // Set only when a probe file may remain after a failure; disposed in finally, after the
        // using declarations have released both gates.
        Lease? published = null;
        try
        {
            using var gate = new FileStream(_identityLockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            var id = EnsureLedgerIdentity(gate);
            using var guard = new FileStream(_lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            EnsureLedgerIdentity(gate, id);
            lock (OwnedCleanupGate)
            {
                EnsureOwnedAdmissionOpen();
                string? path = null;
                try
                {
                    var content = CreateLeaseContents(1);
                    if (validateReservations)
                    {
                        // Reading each lease makes ReadLease throw for an unreadable one with a
                        // live owner, and delete it when the owner is dead.
                        foreach (var existing in Directory.EnumerateFiles(_directory, "*.lease")) _ = ReadLease(existing);
                    }
                    // Same naming as a real lease, so a probe file left by a crash is reclaimed
                    // through the same dead-owner checks.
                    path = Path.Combine(_directory, $"{Environment.ProcessId}-{Guid.NewGuid():N}.lease");
                    WriteLeaseAtomically(path, content);
                    // Adoption owns removal after a publish/readback ambiguity.
                    File.Delete(path);
                    // Cleared once the probe file is gone, so a later identity failure does not
                    // adopt a removed file.
                    path = null;
                    EnsureLedgerIdentity(gate, id);
                }
                catch
                {
                    // Any failure after the write but before the delete adopts the probe file into
                    // a Lease, which removes it or retries in the background.
                    if (path is not null) published = new Lease(this, path, id);
                    throw;
                }
            }
        }
        finally { published?.Dispose(); }
    }

    /// <summary>
    /// Retries only sharing contention, every 25 ms for up to two seconds, then throws a busy
    /// exception; missing-file and missing-directory errors propagate at once.
    /// </summary>
    private static FileStream OpenBootstrapIdentityGate(string path, Action? onIdentityContention)
    {
        var started = Stopwatch.GetTimestamp();
        while (true)
        {
            try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException)
            {
                if (Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(2))
                    throw new DeviceUploadBootstrapBusyException(ex);
                // Lets the caller record, before each retry, that another process holds the gate.
                onIdentityContention?.Invoke();
                // The gate file is exclusively held by another process; wait for
                // its bounded step rather than mistaking it for an absent ledger.
                Thread.Sleep(25);
            }
        }
    }


    /// <summary>
    /// Name test used when neither executable path nor command line is known: one of the two Agent
    /// name prefixes, or a process named exactly dotnet.
    /// </summary>
    internal static bool IsBootstrapProcessCandidate(string processName) =>
        processName.StartsWith("Pelverel", StringComparison.OrdinalIgnoreCase) ||
        processName.StartsWith("VellaTor", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(processName, "dotnet", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splits the text into arguments honoring double and single quotes; example: dotnet build "my
    /// app.csproj" gives dotnet, build and my app.csproj, and the build verb proves it unrelated.
    /// Null or blank text proves nothing and returns false.
    /// </summary>
    internal static bool IsProvenUnrelatedDotnetHost(string? commandLine) =>
        !string.IsNullOrWhiteSpace(commandLine) &&
        IsProvenUnrelatedDotnetHost(
            [.. Regex.Matches(commandLine, "\"([^\"]*)\"|'([^']*)'|([^\\s]+)")
                .Select(match => match.Groups[1].Success ? match.Groups[1].Value :
                    match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value)]);

    /// <summary>
    /// True only when argv starts with a dotnet host and the rest shows a workload other than the
    /// Agent; anything unrecognized returns false, so the process is still counted.
    /// </summary>
    private static bool IsProvenUnrelatedDotnetHost(IReadOnlyList<string> args)
    {
        if (args is null || args.Count <= 0 || !string.Equals(Path.GetFileNameWithoutExtension(args[0]), "dotnet", StringComparison.OrdinalIgnoreCase) ||
            args.Count < 2) return false;
        var command = args[1];
        // SDK verbs and informational flags never run the Agent application.
        if (IsNonAgentDotnetCliVerb(command)) return true;
        if (string.Equals(command, "run", StringComparison.OrdinalIgnoreCase))
        {
            // Example: dotnet run --project Tool.csproj yields the single project Tool.csproj,
            // which is not an Agent target, so true; zero or two projects prove nothing.
            var projects = GetDotnetRunProjects(args);
            return projects.Count == 1 && !string.IsNullOrWhiteSpace(projects[0]) &&
                !IsAgentApplicationTarget(projects[0]);
        }
        // dotnet exec names its application after the verb; otherwise the first argument after the
        // host is the application, as in dotnet app.dll.
        var targetIndex = string.Equals(command, "exec", StringComparison.OrdinalIgnoreCase) ? 2 : 1;
        return TryGetDotnetApplicationTarget(args, targetIndex, out var target) &&
            !IsAgentApplicationTarget(target);
    }

    /// <summary>
    /// Lowercased invariantly, so BUILD matches build.
    /// </summary>
    private static bool IsNonAgentDotnetCliVerb(string verb) => verb.ToLowerInvariant() switch
    {
        "--info" or "--help" or "--version" or "--list-sdks" or "--list-runtimes" or "-h" or
            "format" or "vstest" or "build" or "clean" or "build-server" or "msbuild" or
            "publish" or "restore" or "pack" or "test" => true,
        _ => false,
    };

    /// <summary>
    /// Collects every project given to run up to a bare -- separator; -p or --project with no
    /// value, or followed by another option, adds an empty string so the caller cannot treat it as
    /// proven.
    /// </summary>
    private static IReadOnlyList<string> GetDotnetRunProjects(IReadOnlyList<string> args)
    {
        var projects = new List<string>();
        for (var index = 2; index < args.Count; index++)
        {
            if (args[index] == "--") break;
            if (args[index].StartsWith("--project=", StringComparison.Ordinal))
                projects.Add(args[index]["--project=".Length..]);
            else if (args[index].StartsWith("-p=", StringComparison.Ordinal))
                projects.Add(args[index]["-p=".Length..]);
            else if (args[index] is "--project" or "-p")
            {
                if (index + 1 >= args.Count || args[index + 1].StartsWith("-", StringComparison.Ordinal))
                    projects.Add(string.Empty);
                else projects.Add(args[++index]);
            }
        }
        return projects;
    }

    /// <summary>
    /// Skips known host options and their values to reach the first non-option argument. Example:
    /// --depsfile a.json other.dll skips two arguments and returns other.dll, while --fx-version=8
    /// consumes only itself. An unknown option or -- returns false.
    /// </summary>
    private static bool TryGetDotnetApplicationTarget(
        IReadOnlyList<string> args, int startIndex, out string target)
    {
        target = string.Empty;
        for (var index = startIndex; index < args.Count; index++)
        {
            var value = args[index];
            if (value == "--") return false;
            if (!value.StartsWith("-", StringComparison.Ordinal))
            {
                target = value;
                return true;
            }
            var option = value.Split('=', 2)[0];
            if (option is "--runtimeconfig" or "--depsfile" or "--additionalprobingpath" or
                "--additional-deps" or "--fx-version" or "--roll-forward" or
                "--roll-forward-on-no-candidate-fx")
            {
                // A separate value is consumed only for the spaced form; when none follows, no
                // target can be found.
                if (!value.Contains('=') && ++index >= args.Count) return false;
                continue;
            }
            return false;
        }
        return false;
    }

    /// <summary>
    /// Compares the last path segment, after removing trailing separators and a .csproj suffix,
    /// with the Agent's project, assembly and executable names; example: src/Tool.Agent/ becomes
    /// Tool.Agent.
    /// </summary>
    private static bool IsAgentApplicationTarget(string target)
    {
        var name = target.TrimEnd('/', '\\').Split('/', '\\')[^1];
        if (name.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase))
        {
            name = name[..^".csproj".Length];
        }
        return string.Equals(name, "Pelverel.Agent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "Pelverel.Agent.dll", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "Pelverel.Agent.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "VellaTor.Agent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "VellaTor.Agent.dll", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "VellaTor.Agent.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads each pid's full command line through one /bin/ps run; returns an empty map for no pids
    /// and null when ps cannot start, exceeds one second, exits nonzero or prints unparsable
    /// output.
    /// </summary>
    private static IReadOnlyDictionary<int, string?>? TryReadDotnetCommandLines(
        IReadOnlyCollection<int> processIds)
    {
        if (processIds.Count == 0) return new Dictionary<int, string?>();
        try
        {
            using var process = Process.Start(new ProcessStartInfo("/bin/ps")
            {
                ArgumentList = { "-ww", "-p", string.Join(",", processIds), "-o", "pid=,command=" },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (process is null) return null;
            // Both pipes are drained concurrently so a full pipe cannot stall ps before it exits.
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(1000))
            {
                // A hung ps is killed and its output dropped.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(1000);
                return null;
            }
            errorTask.GetAwaiter().GetResult();
            return process.ExitCode == 0 ? ParseProcessCommandSnapshot(outputTask.GetAwaiter().GetResult()) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            InvalidOperationException or System.ComponentModel.Win32Exception)
        {
        }
        return null;
    }

    internal static IReadOnlyDictionary<int, string?>? ParseProcessCommandSnapshot(string output)
    {
        ArgumentNullException.ThrowIfNull(output);
        var snapshot = new Dictionary<int, string?>();
        var duplicates = new HashSet<int>();
        foreach (var rawLine in output.Split('\n'))
        {
            var line = rawLine.TrimEnd('\r');
            if (string.IsNullOrWhiteSpace(line)) continue;
            var trimmed = line.TrimStart();
            var pidEnd = 0;
            while (pidEnd < trimmed.Length && !char.IsWhiteSpace(trimmed[pidEnd])) pidEnd++;
            // NumberStyles.None rejects signs and separators, so only a plain decimal pid is
            // accepted.
            if (pidEnd == trimmed.Length || !int.TryParse(
                    trimmed.AsSpan(0, pidEnd), NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
                return null;
            var command = trimmed[pidEnd..].Trim();
            if (command.Length == 0) return null;
            if (!duplicates.Contains(pid) && !snapshot.TryAdd(pid, command))
            {
                snapshot.Remove(pid);
                duplicates.Add(pid);
            }
        }
        return snapshot;
    }

    /// <summary>
    /// Returns the snapshot's command line only when all three start stamps are known and
    /// identical, so the same process incarnation was seen before the snapshot and around the name
    /// read; otherwise null.
    /// </summary>
    internal static string? CommandLineForUnchangedProcess(
        int pid, long? startBeforeSnapshot, long? startBeforeProcessNameRead, long? startAfterProcessNameRead,
        IReadOnlyDictionary<int, string?> commandSnapshot)
    {
        if (startBeforeSnapshot is not { } before || startBeforeProcessNameRead is not { } beforeProcessNameRead ||
            startAfterProcessNameRead is not { } afterProcessNameRead ||
            before != beforeProcessNameRead || before != afterProcessNameRead ||
            commandSnapshot is null ||
            !commandSnapshot.TryGetValue(pid, out var commandLine))
            return null;
        return commandLine;
    }

    /// <summary>
    /// Decides whether a census process might use this ledger; uncertainty counts as an Agent, and
    /// only a known mismatch excludes one.
    /// </summary>
    internal static bool IsLedgerAgent(CensusProcess process, CensusScope scope)
    {
        // A uid mismatch excludes only when both uids are known.
        if (scope.Uid is { } scopeUid && process.Uid is { } processUid && processUid != scopeUid)
        {
            return false;
        }
        // A null root is unknown and not excluded; an empty root stands for the default.
        if (process.LedgerRoot is not null && !SameLedgerRoot(process, scope)) return false;

        // Prefers captured text, otherwise joins argv with spaces.
        var commandLineText = process.CommandLineText ??
            (process.CommandLine is { Count: > 0 } command ? string.Join(' ', command) : null);
        if (string.Equals(process.Name, "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            // Argv, when present, is used as already split; otherwise the text is retokenized.
            if (process.CommandLine is { Count: > 0 } commandLine ? IsProvenUnrelatedDotnetHost(commandLine) :
                    IsProvenUnrelatedDotnetHost(commandLineText)) return false;
            // A dotnet host's running image is its generic driver, so neither its
            // executable nor its name identifies the workload; unless its command
            // line proves it unrelated, it counts as an Agent.
            return true;
        }
        // With neither image nor argv, the name alone decides.
        if (process.ExePath is null && process.CommandLine is null)
        {
            return IsBootstrapProcessCandidate(process.Name);
        }

        // Reached for a process not named dotnet whose executable is a dotnet host and which has
        // no argv.
        if (process.CommandLine is not { Count: > 0 } &&
            (string.Equals(process.Name, "dotnet", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(Path.GetFileNameWithoutExtension(process.ExePath), "dotnet", StringComparison.OrdinalIgnoreCase)))
        {
            // Empty dotnet argv does not prove the host unrelated.
            return true;
        }

        return IsAgentImage(process.ExePath, process.CommandLine);
    }

    /// <summary>
    /// True when the executable or argv[0] is an Agent binary, or when a dotnet host runs the Agent
    /// assembly or, through run, an Agent project.
    /// </summary>
    private static bool IsAgentImage(string? exePath, IReadOnlyList<string>? commandLine)
    {
        if (IsAgentFile(exePath)) return true;
        if (commandLine is not { Count: > 0 }) return false;
        if (IsAgentFile(commandLine[0])) return true;
        // Uses the executable path when known, otherwise argv[0], to decide whether this is a
        // dotnet host.
        if (!string.Equals(Path.GetFileNameWithoutExtension(StripDeleted(exePath) ?? commandLine[0]), "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        if (!commandLine.Any(arg =>
            {
                var name = Path.GetFileName(arg);
                return string.Equals(name, "Pelverel.Agent.dll", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "VellaTor.Agent.dll", StringComparison.OrdinalIgnoreCase);
            }))
        {
            return GetDotnetRunProjects(commandLine).Any(IsAgentApplicationTarget);
        }
        // A dotnet host running the Agent assembly from any directory is an Agent.
        return true;
    }

    /// <summary>
    /// Compares the file name, after removing a deleted-image suffix, with the Agent's executable
    /// names.
    /// </summary>
    private static bool IsAgentFile(string? path)
    {
        var name = Path.GetFileName(StripDeleted(path));
        return name is not null &&
            (string.Equals(name, "Pelverel.Agent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "Pelverel.Agent.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "VellaTor.Agent", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "VellaTor.Agent.exe", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Linux appends " (deleted)" to an exe link whose file was removed or replaced; stripping it
    /// keeps the name comparable.
    /// </summary>
    private static string? StripDeleted(string? path) =>
        path?.EndsWith(" (deleted)", StringComparison.Ordinal) == true ? path[..^" (deleted)".Length] : path;

    /// <summary>
    /// Empty roots stand for the default. Directory identities are compared when both are
    /// available, matching one directory reached by different paths; otherwise full paths are
    /// compared ordinally with trailing separators trimmed.
    /// </summary>
    private static bool SameLedgerRoot(CensusProcess process, CensusScope scope)
    {
        var processRoot = process.LedgerRoot.Length == 0 ? UploadLedgerLocation.DefaultRoot() : process.LedgerRoot;
        var currentRoot = scope.LedgerRoot.Length == 0 ? UploadLedgerLocation.DefaultRoot() : scope.LedgerRoot;
        if (process.LedgerRootId is not null && DirectoryIdentity(currentRoot) is { } expectedId)
        {
            return string.Equals(process.LedgerRootId, expectedId, StringComparison.Ordinal);
        }
        return string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(processRoot)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(currentRoot)), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns a device-and-inode key for a directory, or null off Linux and macOS, when the call
    /// fails, or when the reply is unusable. Example on Linux: major 8, minor 1, inode 42 give
    /// "8:1:2a".
    /// </summary>
    internal static string? DirectoryIdentity(string path)
    {
        if (OperatingSystem.IsLinux())
        {
            // statx leaves unsupported reply fields clear; device and inode
            // fields are required below.
            try
            {
                if (statx(-100, path, 0, 0x101u, out var info) != 0) return null;
                // Require the returned fields, not merely the request. A zero mask
                // would turn an unsupported attribute into a false identity match.
                if ((info.Mask & 0x101u) != 0x101u || (info.Mode & 0xf000) != 0x4000 ||
                    info.Inode == 0) return null;
                return $"{info.DeviceMajor:x}:{info.DeviceMinor:x}:{info.Inode:x}";
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
        }

        if (OperatingSystem.IsMacOS())
        {
            try
            {
                // Choose macOS's native stat ABI from actual architecture rather
                // than trying a rejected ABI first.
                var result = RuntimeInformation.ProcessArchitecture == Architecture.X64 ?
                    statMac64(path, out var info) : statMac(path, out info);
                // A nonzero result, an unexpected mode or a zero inode yields null rather than a
                // key that could match by accident.
                if (result != 0 || (info.Mode & 0xf000) != 0x4000 || info.Inode == 0) return null;
                // st_dev is signed, but the 32-bit value is the device; a root
                // volume may have the high bit set, so format it unsigned.
                return $"{unchecked((uint)info.Device):x}:{info.Inode:x}";
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Null off macOS, when the call is unavailable, or when the uid exceeds int.MaxValue.
    /// </summary>
    internal static int? ReadMacEffectiveUid()
    {
        if (!OperatingSystem.IsMacOS()) return null;
        try
        {
            var value = GetMacEffectiveUid();
            return value <= int.MaxValue ? (int)value : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    internal static int? ReadMacProcessUid(int pid)
    {
        if (!OperatingSystem.IsMacOS()) return null;
        // KERN_PROC_PID fills the 648-byte process record; the pid is read back
        // at offset 40 and the effective uid at offset 420.
        var buffer = new byte[648];
        var length = (nuint)buffer.Length;
        try
        {
            // The length check ensures the four bytes at offset 420 were written, and the pid
            // readback rejects a record for another process.
            if (ReadMacSysctl([1, 14, 1, pid], 4, buffer, ref length, 0, 0) != 0 ||
                length < 424 || BitConverter.ToInt32(buffer, 40) != pid) return null;
            var value = BitConverter.ToUInt32(buffer, 420);
            return value <= int.MaxValue ? (int)value : null;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Short label for messages: the executable's file name or the process name, and for a dotnet
    /// host the first .dll argument after argv[0]; example: dotnet Tool.dll pid 42.
    /// </summary>
    internal static string DescribeProcess(CensusProcess process)
    {
        var name = StripDeleted(process.ExePath) is { } exe ? Path.GetFileName(exe) : process.Name;
        if (string.Equals(name, "dotnet", StringComparison.OrdinalIgnoreCase) &&
            process.CommandLine is { } commandLine &&
            commandLine.Skip(1).FirstOrDefault(arg => arg.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) is { } dll)
        {
            name = "dotnet " + Path.GetFileName(dll);
        }
        return $"{name} pid {process.Pid}";
    }

    /// <summary>
    /// &amp;&amp; binds before ||: a quiet census always passes, while one holding only this
    /// launcher's leasable agents passes only on a first setup that is not a repair.
    /// </summary>
    internal static bool QuietForBootstrap(BootstrapCensus census, bool repair, bool firstSetup) =>
        census.IsQuiet || firstSetup && !repair && census.Verdict == CensusVerdict.OwnFolderAgentsOnly;

    /// <summary>
    /// Classifies every other process, returning Blocked at the first blocker. The launcher must
    /// match its expected start, and an Agent owned by this launcher passes when its start matches;
    /// owned agents that cannot lease are skipped without affecting the verdict.
    /// </summary>
    internal static BootstrapCensus TakeBootstrapCensus(
        int? launcherPid, long? launcherStartTicks,
        IReadOnlyDictionary<int, LauncherOwnership.OwnAgent>? ownAgents,
        IEnumerable<CensusProcess> processes,
        CensusScope? scope = null)
    {
        var currentScope = scope ?? CensusScope.Current();
        var ownLeasableAgents = new List<int>();
        foreach (var process in processes)
        {
            if (process.Pid == Environment.ProcessId) continue;
            // A process holding the launcher's pid with an unknown or different start is treated
            // as another process reusing that pid, so it blocks.
            if (launcherPid == process.Pid &&
                (launcherStartTicks is null || process.StartTicks is not { } pidStart ||
                !SameStart(pidStart, launcherStartTicks.Value)))
            {
                return new BootstrapCensus(CensusVerdict.Blocked,
                    DescribeProcess(process) + ", not the launcher that started this check",
                    []);
            }
            if (launcherPid == process.Pid) continue;
            if (IsLedgerAgent(process, currentScope))
            {
                if (ownAgents is not null && ownAgents.TryGetValue(process.Pid, out var own) &&
                    process.StartTicks is { } ownStart && SameStart(ownStart, own.StartTicks))
                {
                    if (own.CanLease) ownLeasableAgents.Add(process.Pid);
                    continue;
                }
                // The detail records executable, uid and ledger root, using ? for unknown and
                // default for the empty root.
                return new BootstrapCensus(CensusVerdict.Blocked, DescribeProcess(process), [],
                    $"exe={process.ExePath ?? "?"} uid={process.Uid?.ToString(CultureInfo.InvariantCulture) ?? "?"} ledger={(process.LedgerRoot is null ? "?" : process.LedgerRoot.Length == 0 ? "default" : process.LedgerRoot)}");
            }
        }
        // OwnFolderAgentsOnly lists only leasable own agents; with none, the census is Quiet.
        if (ownLeasableAgents.Count != 0)
            return new BootstrapCensus(CensusVerdict.OwnFolderAgentsOnly, null, ownLeasableAgents);
        return new BootstrapCensus(CensusVerdict.Quiet, null, []);
    }

    /// <summary>
    /// Start stamps within the launcher tolerance count as the same process.
    /// </summary>
    private static bool SameStart(long actualTicks, long expectedTicks) =>
        Math.Abs(actualTicks - expectedTicks) <= LauncherOwnership.StartTimeTolerance.Ticks;

    /// <summary>
    /// Lazy enumeration; each Process is disposed as the loop advances, and one whose name or start
    /// cannot be read is skipped.
    /// </summary>
    internal static IEnumerable<CensusProcess> MachineProcesses()
    {
        // The scan is a snapshot, so a pid can exit between GetProcesses() and
        // reading that process's own properties.
        foreach (var process in Process.GetProcesses())
        {
            using var scoped = process;
            string name;
            long? start = null;
            try
            {
                name = scoped.ProcessName;
                // An exited process keeps a null start, which later stops it matching the launcher
                // or any owned agent.
                if (!scoped.HasExited) start = ProcessStartStamp.UtcTicks(scoped);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
                System.ComponentModel.Win32Exception or NotSupportedException)
            {
                continue;
            }
            yield return new CensusProcess(scoped.Id, name, start);
        }
    }

    /// <summary>
    /// Fills uid, executable, argv, ledger root and root identity for one macOS process from
    /// sysctl. If the arguments cannot be parsed, only uid and start are applied; an exception from
    /// these reads invalidates the identity entirely.
    /// </summary>
    internal static CensusProcess WithMacDetails(CensusProcess process)
    {
        if (!OperatingSystem.IsMacOS()) return process;
        var uid = ReadMacProcessUid(process.Pid);
        string? executable = null;
        IReadOnlyList<string>? arguments = null;
        IReadOnlyList<string>? environment = null;
        var parsed = false;
        var sizeBytes = new byte[4];
        var sizeLength = (nuint)sizeBytes.Length;
        byte[]? buffer = null;
        try
        {
            // KERN_ARGMAX sizes the single KERN_PROCARGS2 read below.
            if (ReadMacSysctl([1, 8], 2, sizeBytes, ref sizeLength, 0, 0) == 0 && sizeLength == 4)
            {
                // Reject an implausible argument limit before allocating.
                var argMax = BitConverter.ToInt32(sizeBytes);
                // Caps the allocation at 1 MiB; the 4 extra bytes leave room for the leading
                // argument count.
                if (argMax >= 4 && argMax <= 1_048_576)
                {
                    buffer = new byte[argMax + 4];
                    var length = (nuint)buffer.Length;
                    // One exchange supplies argc, executable, argv, and environment.
                    if (ReadMacSysctl([1, 49, process.Pid], 3, buffer, ref length, 0, 0) == 0 &&
                        length <= (nuint)buffer.Length &&
                        TryParseMacProcessArguments(buffer.AsSpan(0, (int)length), out executable, out arguments,
                            out environment))
                        parsed = true;
                }
            }
            using var current = Process.GetProcessById(process.Pid);
            // Read after the argument read, so WithMacDetailsIfCurrent applies the details only if
            // the process still has the start recorded earlier.
            long? currentStart = current.HasExited ? null : current.StartTime.ToUniversalTime().Ticks;
            if (!parsed)
                return WithMacDetailsIfCurrent(process, null, null, currentStart, uid, null, null);
            // A null environment yields the empty root, whose identity is then read from the
            // default directory.
            var root = environment is null ? "" : LedgerRootFromEnvironment(environment);
            var identity = DirectoryIdentity(root.Length == 0 ? UploadLedgerLocation.DefaultRoot() : root);
            return WithMacDetailsIfCurrent(process, executable, arguments, currentStart, uid, root, identity);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or
            System.ComponentModel.Win32Exception or NotSupportedException)
        {
            // Covers, among others, the process vanishing before GetProcessById.
            return InvalidateMacCensusIdentity(process);
        }
        finally
        {
            // Do not retain another process's arguments and environment.
            if (buffer is not null) CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>Apply Mac readback text only to process's exact launch incarnation.</summary>
    internal static CensusProcess WithMacDetailsIfCurrent(
        CensusProcess process, string? executable, IReadOnlyList<string>? commandLine,
        long? currentStartTicks) =>
        WithMacDetailsIfCurrent(process, executable, commandLine, currentStartTicks,
            process.Uid, process.LedgerRoot, process.LedgerRootId);

    /// <summary>Apply Mac readback details to process's exact launch incarnation.</summary>
    internal static CensusProcess WithMacDetailsIfCurrent(
        CensusProcess process, string? executable, IReadOnlyList<string>? commandLine,
        long? currentStartTicks, int? uid, string? ledgerRoot, string? ledgerRootId)
    {
        // A successful Darwin query is not admission without this clean incarnation.
        if (process.StartTicks is not { } startTicks || currentStartTicks != startTicks)
            return InvalidateMacCensusIdentity(process);
        // Replaces every detail field, nulls included, so values from an earlier reading cannot
        // survive.
        return process with
        {
            Uid = uid, ExePath = executable, CommandLine = commandLine,
            LedgerRoot = ledgerRoot, LedgerRootId = ledgerRootId,
            CommandLineText = commandLine is { Count: > 0 } ? string.Join(' ', commandLine) : null,
        };
    }

    /// <summary>Map Darwin probe input to one clean start or wholly absent metadata.</summary>
    internal static CensusProcess ResolveMacCensusProcessAfterProbe(
        CensusProcess process, long? startBeforeSnapshot, long? startBeforeProbe, long? startAfterProbe,
        IReadOnlyDictionary<int, string?> commandSnapshot)
    {
        // All three start readings must equal the recorded start; otherwise the process is made
        // anonymous.
        if (process.StartTicks is not { } startTicks || startBeforeProbe != startTicks ||
            startAfterProbe != startTicks)
            // Changed or unknown start is not ownership, bootstrap, or admission.
            return InvalidateMacCensusIdentity(process);
        // Processes not named dotnet keep their details unchanged.
        if (!string.Equals(process.Name, "dotnet", StringComparison.OrdinalIgnoreCase))
            return process;
        // Only the native host needs its environment-ignored command line.
        return process with { CommandLineText = CommandLineForUnchangedProcess(
            process.Pid, startBeforeSnapshot, startTicks, startAfterProbe, commandSnapshot) };
    }

    /// <summary>A process whose issuing image cannot be proven is never proven unrelated.</summary>
    private static CensusProcess InvalidateMacCensusIdentity(CensusProcess process) => process with
    {
        Name = "dotnet", StartTicks = null, Uid = null, ExePath = null, CommandLine = null,
        LedgerRoot = null, LedgerRootId = null, CommandLineText = null,
    };

    /// <summary>
    /// Overload that discards the environment.
    /// </summary>
    internal static bool TryParseMacProcessArguments(
        ReadOnlySpan<byte> bytes, out string? executable, out IReadOnlyList<string>? arguments) =>
        TryParseMacProcessArguments(bytes, out executable, out arguments, out _);

    /// <summary>
    /// Parses a native-endian argument count, the executable path, NUL padding, argc NUL-terminated
    /// arguments, then environment strings. Example: count 2, "/bin/x", padding, "x", "-v", "A=1"
    /// gives executable /bin/x, arguments x and -v, environment A=1. Outputs stay null unless
    /// parsing succeeds.
    /// </summary>
    internal static bool TryParseMacProcessArguments(
        ReadOnlySpan<byte> bytes, out string? executable, out IReadOnlyList<string>? arguments,
        out IReadOnlyList<string>? environment)
    {
        executable = null;
        arguments = null;
        environment = null;
        if (bytes.Length < 4) return false;
        var argc = BitConverter.ToInt32(bytes);
        // Each argument needs at least its NUL byte, so a count above the remaining bytes cannot
        // be valid.
        if (argc <= 0 || argc > bytes.Length - 4) return false;
        var index = 4;
        // Throwing on invalid bytes makes malformed UTF-8 in the executable or arguments fail the
        // whole parse.
        var utf8 = new UTF8Encoding(false, true);
        try
        {
            var nul = bytes[index..].IndexOf((byte)0);
            if (nul <= 0) return false;
            var parsedExecutable = utf8.GetString(bytes.Slice(index, nul));
            index += nul + 1;
            while (index < bytes.Length && bytes[index] == 0) index++;
            var parsed = new List<string>(argc);
            for (var i = 0; i < argc; i++)
            {
                if (index >= bytes.Length) return false;
                nul = bytes[index..].IndexOf((byte)0);
                // A missing terminator fails; argv[0] may not be empty, though later arguments
                // may.
                if (nul < 0 || i == 0 && nul == 0) return false;
                parsed.Add(utf8.GetString(bytes.Slice(index, nul)));
                index += nul + 1;
            }
            var parsedEnvironment = new List<string>();
            while (index < bytes.Length)
            {
                if (bytes[index] == 0)
                {
                    index++;
                    continue;
                }
                nul = bytes[index..].IndexOf((byte)0);
                // An unterminated trailing entry is dropped.
                if (nul < 0) break;
                // An environment entry with invalid UTF-8 is skipped on its own rather than
                // failing the parse.
                try { parsedEnvironment.Add(utf8.GetString(bytes.Slice(index, nul))); }
                catch (DecoderFallbackException) { }
                index += nul + 1;
            }
            executable = parsedExecutable;
            arguments = parsed;
            environment = parsedEnvironment;
            return true;
        }
        catch (DecoderFallbackException) { return false; }
    }

    /// <summary>
    /// Reads uid, exe link, argv and ledger root from /proc for one Linux process; each unreadable
    /// part stays null, which IsLedgerAgent treats as unknown rather than unrelated.
    /// </summary>
    internal static CensusProcess WithProcDetails(CensusProcess process)
    {
        var proc = "/proc/" + process.Pid.ToString(CultureInfo.InvariantCulture);
        string? exe = null;
        try { exe = new FileInfo(proc + "/exe").LinkTarget; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        IReadOnlyList<string>? command = null;
        // Empty arguments vanish in the split, so argv here holds only non-empty entries.
        try { command = SplitNul(File.ReadAllBytes(proc + "/cmdline")); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        string? environRoot = null;
        try { environRoot = LedgerRootFromEnvironment(SplitNul(File.ReadAllBytes(proc + "/environ"))); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // Null when the environment could not be read; an empty override resolves to the default
        // root.
        var resolvedRoot = environRoot is null ? null : environRoot.Length == 0 ? UploadLedgerLocation.DefaultRoot() : environRoot;
        // Resolved through the process's /proc root link, so the directory is looked up in that
        // process's own filesystem view.
        var ledgerRootId = resolvedRoot is null ? null : DirectoryIdentity(proc + "/root" + resolvedRoot);
        return process with
        {
            Uid = ReadProcUid(process.Pid.ToString(CultureInfo.InvariantCulture)),
            ExePath = exe,
            CommandLine = command is { Count: > 0 } ? command : null,
            LedgerRoot = environRoot,
            LedgerRootId = ledgerRootId,
            CommandLineText = command is { Count: > 0 } ? string.Join(' ', command) : null,
        };
    }

    /// <summary>
    /// Returns the validated override from the first matching entry, or the empty string when there
    /// is none or it is rejected.
    /// </summary>
    internal static string LedgerRootFromEnvironment(IReadOnlyList<string> environment)
    {
        const string prefix = "VELLATOR_UPLOAD_LEDGER_DIR=";
        var value = environment.FirstOrDefault(v => v.StartsWith(prefix, StringComparison.Ordinal))?[prefix.Length..];
        return UploadLedgerLocation.ValidOverride(value) ?? "";
    }

    private static List<string> SplitNul(byte[] bytes) =>
        Encoding.UTF8.GetString(bytes).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();

    /// <summary>
    /// Returns the second number on the Uid line of the status file, the effective uid; "self"
    /// reads this process. Null when unreadable or unparsable.
    /// </summary>
    private static int? ReadProcUid(string pid)
    {
        try
        {
            foreach (var line in File.ReadLines("/proc/" + pid + "/status"))
            {
                if (line.StartsWith("Uid:", StringComparison.Ordinal))
                {
                    var fields = line[4..].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    return fields.Length > 1 && int.TryParse(fields[1], out var uid) ? uid : null;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    private static string ReadLedgerIdentity(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return ReadLedgerIdentity(stream);
    }

    /// <summary>
    /// Returns the identity normalized to lowercase 32-digit form, so uppercase digits in a file
    /// still compare equal; any other length or format throws the inconsistent-ledger exception.
    /// </summary>
    private static string ReadLedgerIdentity(FileStream stream)
    {
        // The identity is exactly 32 hex digits and a newline.
        if (stream.Length != 33)
        {
            throw new DeviceUploadLedgerInconsistentException(
                "The local upload reservation ledger identity is incomplete.");
        }
        Span<byte> bytes = stackalloc byte[33];
        stream.Position = 0;
        stream.ReadExactly(bytes);
        if (bytes[32] != (byte)'\n' || !Guid.TryParseExact(Encoding.ASCII.GetString(bytes[..32]), "N", out var id))
        {
            throw new DeviceUploadLedgerInconsistentException(
                "The local upload reservation ledger identity is invalid.");
        }
        return id.ToString("N");
    }

    /// <summary>
    /// Publishes through a uniquely named pending file and a rename, so the marker shows either the
    /// old or the complete new content; a leftover pending file is removed on failure.
    /// </summary>
    private static void WriteLedgerIdentityAtomically(string path, string identity)
    {
        var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(Encoding.ASCII.GetBytes(identity + "\n"));
                stream.Flush(flushToDisk: true);
            }
            File.Move(pending, path, overwrite: true);
        }
        finally { TryDelete(pending); }
    }

    /// <summary>
    /// Field order is pid, start ticks, bytes, heartbeat ticks and an optional Linux ownership
    /// line. Returns null when the file vanished or was a malformed lease of a dead owner, which is
    /// deleted; throws IOException for a malformed lease whose owner may be alive.
    /// </summary>
    private LeaseData? ReadLease(string path)
    {
        string contents;
        try { contents = File.ReadAllText(path); }
        catch (FileNotFoundException) { return null; }
        // Trimming carriage returns accepts lines written with Environment.NewLine on Windows.
        var fields = contents.Split('\n').Select(field => field.TrimEnd('\r')).ToArray();
        if (fields.Length < 4 ||
            !int.TryParse(fields[0], out var processId) ||
            !long.TryParse(fields[1], out var processStartTicks) ||
            !long.TryParse(fields[2], out var bytes) ||
            !long.TryParse(fields[3], out var heartbeat) ||
            processId <= 0 || processStartTicks < 0 || bytes <= 0 ||
            heartbeat < DateTimeOffset.MinValue.UtcTicks || heartbeat > DateTimeOffset.MaxValue.UtcTicks)
        {
            // A torn or damaged reservation is dropped only when its owner is provably gone.
            if (MalformedLeaseOwnerIsDead(path, fields, contents))
            {
                File.Delete(path);
                return null;
            }
            throw new IOException("The local upload reservation ledger contains an unreadable reservation.");
        }
        return new LeaseData(path, processId, processStartTicks, bytes,
            new DateTimeOffset(heartbeat, TimeSpan.Zero), ReadOwnershipExtension(fields));
    }

    /// <summary>
    /// Staleness depends only on whether the owner is gone, not on heartbeat age. On Linux only a
    /// Dead observation counts; elsewhere an exited process, a missing pid or a different start
    /// stamp, which indicates pid reuse, counts.
    /// </summary>
    private bool IsStale(LeaseData lease)
    {
        if (OperatingSystem.IsLinux())
        {
            return ObserveLinuxOwnership(lease.ProcessId, lease.ProcessOwnershipIdentity) ==
                LinuxProcessOwnershipLiveness.Dead;
        }
        try
        {
            using var process = Process.GetProcessById(lease.ProcessId);
            // A recorded start of zero skips the comparison, leaving only the exit check.
            return process.HasExited ||
                lease.ProcessStartTicks > 0 && ProcessStartStamp.UtcTicks(process) != lease.ProcessStartTicks;
        }
        catch (ArgumentException) { return true; }
        catch (InvalidOperationException) { return true; }
        // An inaccessible process may still be alive.
        catch (System.ComponentModel.Win32Exception) { return false; }
    }

    /// <summary>
    /// Recovers the owner pid from the file name prefix and reports whether it is dead; a name
    /// without a numeric prefix, or a first line naming a different pid, is kept as possibly live.
    /// </summary>
    private bool MalformedLeaseOwnerIsDead(string path, string[] fields, string contents)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        var dash = name.IndexOf('-');
        if (dash <= 0 || !int.TryParse(name.AsSpan(0, dash), out var processId) || processId <= 0) return false;
        if (fields.Length != 0 && int.TryParse(fields[0], out var recordedId) && recordedId != processId) return false;
        // The start stamp counts only once its line is complete.
        var firstNewline = contents.IndexOf('\n');
        // Example: torn contents "123\n6384" hold one newline, so the start is treated as unknown
        // (0) and only the pid's liveness is checked.
        var processStartTicks = (firstNewline < 0 ? -1 : contents.IndexOf('\n', firstNewline + 1)) >= 0 &&
            fields.Length > 1 && long.TryParse(fields[1], out var recordedStart) && recordedStart > 0
                ? recordedStart : 0L;
        return IsStale(new LeaseData(path, processId, processStartTicks, 0, default, ReadOwnershipExtension(fields)));
    }

    /// <summary>
    /// Flushes to disk before the rename, so the name only ever points at complete contents.
    /// </summary>
    private static void WriteLeaseAtomically(string path, string contents)
    {
        var pending = path + "." + Guid.NewGuid().ToString("N") + ".pending";
        try
        {
            using (var stream = new FileStream(pending, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, Encoding.UTF8))
            {
                writer.Write(contents);
                writer.Flush();
                stream.Flush(flushToDisk: true);
            }
            File.Move(pending, path, overwrite: true);
        }
        finally { TryDelete(pending); }
    }

    /// <summary>
    /// Returns null with no fifth line, the fifth line for an exact five-line record or one with a
    /// trailing newline, and a NUL marker otherwise. Example: a refreshed Linux record ends in a
    /// newline, giving six fields with an empty last one, so its ownership is kept. A refreshed
    /// four-line record elsewhere yields the marker, which IsStale does not consult there.
    /// </summary>
    private static string? ReadOwnershipExtension(string[] fields)
    {
        if (fields.Length <= 4) return null;
        // An empty or trailing-garbage identity can never match a live owner.
        if (fields[4].Length <= 0 || fields.Length != 5 && (fields.Length != 6 || fields[5].Length != 0))
            return "\0";
        return fields[4];
    }

    /// <summary>
    /// Linux records start ticks as 0 and puts the captured ownership on a fifth line; other
    /// platforms record the real start stamp and no ownership.
    /// </summary>
    private string CreateLeaseContents(long bytes)
    {
        if (!OperatingSystem.IsLinux())
        {
            return $"{Environment.ProcessId}\n{GetProcessStartTicks()}\n{bytes}\n{DateTimeOffset.UtcNow.UtcTicks}";
        }
        var ownership = CaptureLinuxOwnership() ?? throw new IOException(
            "Exact Linux upload ownership is unavailable; no new reservation was published.");
        return $"{Environment.ProcessId}\n0\n{bytes}\n{DateTimeOffset.UtcNow.UtcTicks}\n{ownership}";
    }

    private static long GetProcessStartTicks()
    {
        try
        {
            using var process = Process.GetCurrentProcess();
            return ProcessStartStamp.UtcTicks(process);
        }
        catch
        {
            // Zero disables the start comparison in IsStale for this lease.
            return 0;
        }
    }

    /// <summary>
    /// File.Delete does not throw for a missing file; I/O and access failures are ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Blocker names the first blocking process; OwnFolderAgents lists the leasable own agents.
    /// </summary>
    internal sealed record BootstrapCensus(
        CensusVerdict Verdict, string? Blocker, IReadOnlyList<int> OwnFolderAgents,
        string? BlockerDetail = null)
    {
        public bool IsQuiet => Verdict == CensusVerdict.Quiet;
    }

    internal enum CensusVerdict { Quiet, OwnFolderAgentsOnly, Blocked }

    internal readonly record struct CensusProcess(
        int Pid, string Name, long? StartTicks, int? Uid = null, string? ExePath = null,
        IReadOnlyList<string>? CommandLine = null, string? LedgerRoot = null,
        string? LedgerRootId = null, string? CommandLineText = null);

    /// <summary>A child's filesystem namespace also depends on its numeric identity.</summary>
    internal readonly record struct CensusScope(int? Uid, string LedgerRoot)
    {
        /// <summary>
        /// The uid comes from /proc on Linux and geteuid on macOS, otherwise null.
        /// </summary>
        public static CensusScope Current() => new(
            OperatingSystem.IsLinux() ? ReadProcUid("self") :
            OperatingSystem.IsMacOS() ? ReadMacEffectiveUid() : null,
            // Normalize the ledger override exactly as the Agent ledger does.
            UploadLedgerLocation.ValidOverride(
                Environment.GetEnvironmentVariable("VELLATOR_UPLOAD_LEDGER_DIR")) ?? "");
    }

    /// <summary>
    /// Handle for one published lease file: it refreshes the heartbeat every 30 seconds and, when
    /// disposed, removes the file under both ledger locks, retrying in the background until it is
    /// gone.
    /// </summary>
    public sealed class Lease : IDisposable
    {
        private readonly DeviceUploadBudget _owner;
        private readonly string _path;
        private readonly string _ledgerId;
        /// <summary>
        /// Serializes Dispose with the heartbeat so no refresh writes after disposal begins.
        /// </summary>
        private readonly object _lifetimeGate = new();
        private Action? BeforeHeartbeatPublication { get; set; }
        private readonly Timer _heartbeat;
        /// <summary>
        /// Starts as the lease path and becomes the released name once the rename succeeds, so
        /// later attempts delete the renamed file.
        /// </summary>
        private string _cleanupPath;
        private readonly TaskCompletionSource<bool> _cleanupComplete = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private Task? _cleanupTask;
        private bool _disposed;
        /// <summary>
        /// Publication entry taken over from TryAcquire; completing it releases
        /// WaitForOwnedLeaseCleanupAsync.
        /// </summary>
        private TaskCompletionSource<bool>? _publicationCleanup;

        internal Task CleanupCompletion => _cleanupComplete.Task;

        /// <summary>
        /// Completes both cleanup signals and drops the lease from tracking under the shared
        /// monitor.
        /// </summary>
        private void AcknowledgeCleanup()
        {
            lock (OwnedCleanupGate)
            {
                _cleanupComplete.TrySetResult(true);
                _publicationCleanup?.TrySetResult(true);
                OwnedCleanup.Remove(this);
            }
        }

        internal Lease(DeviceUploadBudget owner, string path, string ledgerId)
        {
            _owner = owner;
            _path = path;
            _ledgerId = ledgerId;
            _cleanupPath = path;
            // The first refresh runs 30 seconds after creation, then every 30 seconds.
            _heartbeat = new Timer(
                state =>
                {
                    ((Lease)state!).Refresh();
                },
                this,
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(30));
            lock (OwnedCleanupGate)
            {
                // Removing the entry hands the publication's completion to this lease.
                if (OwnedPublications.Remove(path, out var publication)) _publicationCleanup = publication;
                // Track before any Refresh or await can release the identity gate.
                OwnedCleanup.Add(this);
            }
        }

        /// <summary>
        /// Deletes the lease under the ledger locks. When the ledger is busy, a
        /// background task keeps retrying until the lease file is gone. A concurrent
        /// Refresh waits behind the same lifetime lock and no-ops once disposed.
        /// </summary>
        public void Dispose()
        {
            lock (_lifetimeGate)
            {
                if (_disposed) return;
                _disposed = true;
                // Stops future heartbeats; one already running waits on the lock and then sees the
                // disposed flag.
                _heartbeat.Dispose();

                if (TryDeleteUnderLedgerLock())
                {
                    AcknowledgeCleanup();
                    return;
                }
                // A busy handle from any process can hold the delete access beyond
                // the guard wait; a background retry finishes the removal.
                _cleanupTask = Task.Run(RetryDeleteAsync);
            }
        }

        /// <summary>
        /// Removes the lease only while the identity gate and ledger lock are held,
        /// so a heartbeat cannot republish it. The lease is first renamed to a unique
        /// released name, then deleted; any I/O failure leaves the rest to the retry.
        /// </summary>
        private bool TryDeleteUnderLedgerLock()
        {
            try
            {
                using var gate = new FileStream(_owner._identityLockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                // A changed identity throws an inconsistent-ledger IOException, so a lease of a
                // replaced ledger keeps returning false and is retried.
                _owner.EnsureLedgerIdentity(gate, _ledgerId);
                using var guard = new FileStream(_owner._lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                _owner.EnsureLedgerIdentity(gate, _ledgerId);
                // The first pass renames; after a failed delete, later passes delete the already
                // renamed file directly.
                if (_cleanupPath == _path)
                {
                    // The released name no longer ends in .lease, so scans stop counting the
                    // reservation as soon as the rename succeeds, even if the delete then fails.
                    var released = _path + "." + Guid.NewGuid().ToString("N") + ".released";
                    try { File.Move(_path, released); }
                    catch (FileNotFoundException)
                    {
                        // Another process may have deleted the file as stale; success requires the
                        // identity to still match and the file to be gone.
                        _owner.EnsureLedgerIdentity(gate, _ledgerId);
                        return !File.Exists(_path);
                    }
                    _cleanupPath = released;
                }
                File.Delete(_cleanupPath);
                return true;
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }

        /// <summary>
        /// Retries the removal every 250 ms until it succeeds. After two seconds
        /// without success, one notice reports that capacity is still reserved.
        /// </summary>
        private async Task RetryDeleteAsync()
        {
            var started = Stopwatch.GetTimestamp();
            var noticed = false;
            while (true)
            {
                // Waits before each attempt, so the first retry comes 250 ms after the failed
                // immediate delete.
                await Task.Delay(TimeSpan.FromMilliseconds(250)).ConfigureAwait(false);
                if (TryDeleteUnderLedgerLock())
                {
                    AcknowledgeCleanup();
                    return;
                }
                // One notice per lease; the retries themselves never stop.
                if (!noticed && Stopwatch.GetElapsedTime(started) >= TimeSpan.FromSeconds(2))
                {
                    noticed = true;
                    try
                    {
                        VellaTor.Core.Diagnostics.Telemetry.CaptureNotice(
                            "Local upload reservation cleanup is retrying; visible capacity remains reserved until the lease is retired.",
                            "agent-upload-budget", ["device-upload-lease-cleanup-pending"]);
                    }
                    catch { /* Telemetry capture is best-effort */ }
                }
            }
        }

        /// <summary>
        /// The read of the existing lease covers the case where the file disappeared
        /// before the new heartbeat is written; recreating it at that point would
        /// leak a lease that only the stale-owner check could reclaim.
        /// </summary>
        private void Refresh()
        {
            lock (_lifetimeGate)
            {
            if (_disposed) return;
            try
            {
                using var gate = new FileStream(_owner._identityLockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                _owner.EnsureLedgerIdentity(gate, _ledgerId);
                using var guard = new FileStream(_owner._lockPath, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None);
                _owner.EnsureLedgerIdentity(gate, _ledgerId);
                // A missing file throws FileNotFoundException, which is caught, so the heartbeat
                // never recreates a removed lease.
                var lines = File.ReadAllLines(_path);
                // A truncated file is left as it is rather than rewritten.
                if (lines.Length < 4) return;
                // Only the heartbeat line changes; pid, start, bytes and any ownership line are
                // written back as read.
                lines[3] = DateTimeOffset.UtcNow.UtcTicks.ToString();
                BeforeHeartbeatPublication?.Invoke();
                WriteLeaseAtomically(_path, string.Join(Environment.NewLine, lines) + Environment.NewLine);
                // A mismatch found after writing only ends this refresh through the IOException
                // handler.
                _owner.EnsureLedgerIdentity(gate, _ledgerId);
            }
            catch (IOException)
            {
                // A busy or lost lease is refreshed by the next interval or expired.
            }
            catch (UnauthorizedAccessException) { }
            }
        }
    }
}
