// E2ePolicyState is used across the agent without imports.
global using Pelverel.Agent;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using VellaTor.Core.Crypto;
using VellaTor.Core.Diagnostics;
using VellaTor.Core.Paths;

namespace Pelverel.Agent;

/// <summary>
/// State behind the agent's folder/device E2E policy decisions: the latched "this folder was
/// encrypted" mark that makes a later policy refresh unable to silently downgrade, and the refresh
/// offline-tolerance clock.
/// </summary>
internal static partial class E2ePolicyState
{
    /// <summary>
    /// Immutable and swapped whole, so a reader always sees one consistent set of flags.
    /// </summary>
    private sealed record PolicySnapshot(
        bool FolderEnabled,
        bool AllDevicesSupported,
        bool AllDevicesSupportKeyedContentHash,
        bool KeyedCapabilityReported,
        bool DowngradeRefused = false,
        bool LatchUnknown = false,
        bool AllDevicesSupportLineageFrames = false);

    private static readonly object LatchLock = new();
    private static readonly HashSet<string> ReportedDowngrades = new(StringComparer.Ordinal);

    /// <summary>Touch-on-read probe, injected so tests drive both branches with no Finder dependency.</summary>
    internal static Func<string, bool> IsDatalessProbe { get; set; } = MacFileMaterialization.IsDataless;

    /// <summary>
    /// How long policy refreshes for an E2E folder may keep failing before the last-known policy
    /// is reported as stale, once.
    /// </summary>
    public static readonly TimeSpan RefreshStaleBound = TimeSpan.FromMinutes(30);

    // Guards the refresh offline-tolerance clock.
    private static readonly object RefreshLock = new();

    /// <summary>
    /// Null until the first Record; read and written only through Volatile.
    /// </summary>
    private static PolicySnapshot? _policy;

    /// <summary>Whether the current policy has the folder enabled for E2E.</summary>
    public static bool FolderEnabled => Volatile.Read(ref _policy)?.FolderEnabled ?? false;

    /// <summary>The relay reported E2E disabled for a folder this device has seen encrypted.</summary>
    public static bool DowngradeHoldActive => Volatile.Read(ref _policy)?.DowngradeRefused ?? false;

    /// <summary>Folder enabled for E2E but another alive peer cannot decrypt (no aggregate notice).</summary>
    public static bool DeviceWithoutE2eHoldActive
    {
        get
        {
            var policy = Volatile.Read(ref _policy);
            // Excludes downgrade and latch-unknown so those holds take precedence over this one.
            return policy is { FolderEnabled: true, AllDevicesSupported: false,
                DowngradeRefused: false, LatchUnknown: false };
        }
    }

    /// <summary>True when the agent has fetched the policy at least once. A folder whose policy is unknown is held, not assumed plaintext.</summary>
    public static bool PolicyKnown => Volatile.Read(ref _policy) is not null;

    /// <summary>True when the folder is enabled for E2E but this device cannot encrypt for it yet.</summary>
    public static bool RequiresFolderKeyForReadiness(
        bool clientEncryptionEnabled,
        bool hasFolderKey)
        => Volatile.Read(ref _policy) is { FolderEnabled: true }
            && (!clientEncryptionEnabled || !hasFolderKey);

    /// <summary>
    /// Whether the folder-keyed content hash may replace the plain per-file content hash. Sending
    /// BOTH would hand the relay exactly the confirm-by-guess channel the keyed scheme exists to close.
    /// </summary>
    public static bool KeyedContentHashAllowed
    {
        get
        {
            var policy = Volatile.Read(ref _policy);
            return policy is { FolderEnabled: true, AllDevicesSupported: true,
                AllDevicesSupportKeyedContentHash: true };
        }
    }

    /// <summary>
    /// Whether v2 (lineage) frames may be emitted: the folder is E2E, every device reads them, and
    /// neither a downgrade nor an indeterminate latch hold applies.
    /// </summary>
    public static bool LineageFramesAllowed
    {
        get
        {
            var policy = Volatile.Read(ref _policy);
            return policy is { FolderEnabled: true, AllDevicesSupported: true,
                AllDevicesSupportLineageFrames: true, DowngradeRefused: false, LatchUnknown: false };
        }
    }

    /// <summary>Overrides the lineage capability of the current policy, if one is known.</summary>
    internal static void RecordLineageForTesting(bool allDevicesSupportLineageFrames)
    {
        var policy = Volatile.Read(ref _policy);
        if (policy is not null)
        {
            // The with-expression copies the snapshot; the original instance is never mutated.
            Volatile.Write(ref _policy, policy with
            {
                AllDevicesSupportLineageFrames = allDevicesSupportLineageFrames,
            });
        }
    }

    /// <summary>
    ///   Records a served policy: whether the folder is enabled for E2E, and whether the
    ///   currently known device set can be served ciphertext.
    /// </summary>
    public static void Record(bool folderEnabled, bool allDevicesSupported,
        bool allDevicesSupportKeyedContentHash = false, bool keyedCapabilityReported = true)
    {
        // A fresh snapshot always has DowngradeRefused, LatchUnknown and lineage support false, so
        // a lineage override from RecordLineageForTesting does not survive the next Record.
        Volatile.Write(ref _policy, new PolicySnapshot(
            folderEnabled, allDevicesSupported, allDevicesSupportKeyedContentHash, keyedCapabilityReported));
        // Clears the device-without-E2E wait clock when the new policy no longer holds, so a hold
        // that lapses and returns must wait the full threshold again.
        ForgetDeviceWithoutE2eWaitUnlessHeld();
    }

    /// <summary>
    /// Why keyed content-hash is currently not usable for a folder (diagnostics only; never alerts).
    /// </summary>
    public static string KeyedGateClosedCause =>
        (Volatile.Read(ref _policy)) switch
        {
            null => "policy-unknown",
            { FolderEnabled: false } => "folder-not-e2e",
            { AllDevicesSupported: false } => "device-without-e2e",
            { KeyedCapabilityReported: false } => "relay-without-keyed-capability",
            { AllDevicesSupportKeyedContentHash: false } => "device-without-keyed-identity",
            _ => "open",
        };

    // One line per folder: policy re-fetches would otherwise report the same missing-v2 peer
    // every cycle.
    private static readonly HashSet<string> ReportedLineageGateClosed =
        new(StringComparer.Ordinal);

    internal static Action<bool>? LineageGateReportHookForTesting;

    internal static bool ReportLineageGateClosedOnce(string folderId, E2ePolicyResponse policy)
    {
        // Reports only the lineage gap: the folder is E2E and every device supports E2E, but
        // lineage frames are not supported.
        if (policy is not { E2eEnabled: true, AllDevicesSupportE2e: true,
            AllDevicesSupportLineageFrames: false })
        {
            return false;
        }

        lock (ReportedLineageGateClosed)
        {
            // Add returns false for a folder already reported. The breadcrumb is sent after the
            // lock is released.
            if (!ReportedLineageGateClosed.Add(folderId))
            {
                return false;
            }
        }

        // A null count prints "unknown"; invariant culture keeps the number format the same on
        // every locale.
        var peers = policy.LineageBlockingDevices?.ToString(CultureInfo.InvariantCulture) ?? "unknown";
        var notice = "Encrypted deltas are off for an E2E folder: a live device on it does not read v2 (lineage) objects "
            + $"(devices without it: {peers})";
        // The hook sees false before the breadcrumb is sent.
        LineageGateReportHookForTesting?.Invoke(false);
        Telemetry.AddBreadcrumb(notice, category: "sync.delta");
        return true;
    }

    internal static void ResetLineageGateReportsForTesting()
    {
        lock (ReportedLineageGateClosed)
        {
            ReportedLineageGateClosed.Clear();
        }
    }

    internal const string LatchMarkerFileName = "e2e-latched";

    /// <summary>
    /// Where the latch lives: under the folder's service directory, beside other folder-local
    /// sync state.
    /// </summary>
    internal static string LatchMarkerPathFor(string folderRoot)
        => Path.Combine(SyncPathSafety.ResolveServiceDirectoryPath(folderRoot), "state", LatchMarkerFileName);

    private static string? _latchMarkerPath;
    private static string? _latchedFolderId;
    private static string? _latchFolderId;
    private static Func<bool>? _latchEvidence;
    private static int _latchMarkerUnreadableReported;
    private static int _latchMarkerUnknownReported;
    private static int _latchMarkerUnknownNoticeCount;

    /// <summary>
    /// Points the latch at the folder's marker file and picks up a latch persisted by an earlier run.
    /// </summary>
    public static void ConfigureLatch(string folderRoot, string folderId, Func<bool>? otherEvidence = null)
    {
        // Blank ids and "default-folder" leave any earlier latch configuration in place.
        if (string.IsNullOrWhiteSpace(folderRoot) || string.IsNullOrWhiteSpace(folderId)
            || string.Equals(folderId, "default-folder", StringComparison.Ordinal))
        {
            return;
        }
        var markerPath = LatchMarkerPathFor(folderRoot);
        // Path, id and evidence change together under one lock, so readers never pair one folder's
        // id with another's path.
        lock (LatchLock)
        {
            _latchMarkerPath = markerPath;
            _latchFolderId = folderId.Trim();
            _latchEvidence = otherEvidence;
        }
        // Read outside the lock because it does file I/O. Only NamesFolder sets the in-memory
        // latch here; IsLatched re-reads the file for the other states.
        if (ReadLatchMarker(markerPath, folderId.Trim()) == LatchMarkerState.NamesFolder)
        {
            lock (LatchLock)
            {
                _latchedFolderId = folderId.Trim();
            }
        }
    }

    internal static int LatchMarkerUnknownNoticeCount => Volatile.Read(ref _latchMarkerUnknownNoticeCount);

    internal static LatchMarkerState ReadLatchMarker(string markerPath, string folderId)
    {
        var datalessBefore = HasDatalessComponent(markerPath);
        if (datalessBefore)
        {
            FolderSessionPathSafety.TryRequestMaterialization(markerPath);
        }

        if (FolderSessionPathSafety.TryReadTextFile(markerPath, out var markerText))
        {
            // Both sides are trimmed and compared ordinally, so a trailing newline in the file
            // still matches. A marker naming another folder does not latch this one.
            return string.Equals(markerText.Trim(), folderId.Trim(), StringComparison.Ordinal)
                ? LatchMarkerState.NamesFolder
                : LatchMarkerState.NamesOtherFolder;
        }

        // Unreadable while a path component is dataless: the marker state cannot be determined yet.
        if (datalessBefore)
        {
            // Unknown only when the read failed and some path component was dataless before it; a
            // dataless tree that reads fine still yields a definite answer.
            return LatchMarkerState.Unknown;
        }

        // A directory sitting at the marker path counts as Unreadable, not Absent, so it latches
        // the folder rather than letting a downgrade through.
        return File.Exists(markerPath) || Directory.Exists(markerPath)
            ? LatchMarkerState.Unreadable
            : LatchMarkerState.Absent;
    }

    private static bool HasDatalessComponent(string markerPath)
    {
        var stateDir = Path.GetDirectoryName(markerPath);
        // Probes the three levels LatchMarkerPathFor builds: the marker, the state directory and
        // the service directory.
        var serviceDir = stateDir is null ? null : Path.GetDirectoryName(stateDir);
        return IsDatalessProbe(markerPath)
            || (stateDir is not null && IsDatalessProbe(stateDir))
            || (serviceDir is not null && IsDatalessProbe(serviceDir));
    }

    private static bool MarkerNamesFolder(string markerPath, string folderId)
    {
        switch (ReadLatchMarker(markerPath, folderId))
        {
            case LatchMarkerState.NamesFolder:
                return true;
            // Fails closed: a marker that exists but cannot be read latches the folder. The
            // console line repeats on every check; the telemetry notice goes out once per process.
            case LatchMarkerState.Unreadable:
                // Unreadable means existing-but-unreadable only.
                Console.WriteLine("[sync][E2E] downgrade latch marker exists but cannot be read "
                    + $"folder={folderId}; treated as latched");
                if (Interlocked.Exchange(ref _latchMarkerUnreadableReported, 1) == 0)
                {
                    Telemetry.CaptureNotice(
                        $"Folder {folderId}: the end-to-end encryption latch marker exists but could not "
                        + "be read; the folder is treated as encrypted until it can be read.",
                        category: "agent-sync",
                        tags: new[] { "e2e-latch-marker-unreadable" });
                }
                return true;
            case LatchMarkerState.Unknown:
                return UnknownMarkerLatches(markerPath, folderId);
            default:
                return false;
        }
    }

    private static bool LatchMarkerUnknown(string folderId)
    {
        string? path;
        lock (LatchLock)
        {
            path = string.Equals(_latchFolderId, folderId.Trim(), StringComparison.Ordinal)
                ? _latchMarkerPath : null;
        }
        // Answers only for the configured folder and reads the file on every call.
        return path is not null && ReadLatchMarker(path, folderId.Trim()) == LatchMarkerState.Unknown;
    }

    /// <summary>
    /// True while the latch marker state is indeterminate: uploads are held, but no downgrade is reported.
    /// </summary>
    public static bool LatchUnknownHoldActive => Volatile.Read(ref _policy)?.LatchUnknown ?? false;

    /// <summary>
    /// True once this device knows the folder was seen end-to-end encrypted. Never clears on any
    /// path with that knowledge — a latch that clears is no downgrade protection at all.
    /// </summary>
    public static bool IsLatched(string folderId, string? folderRoot = null)
    {
        if (string.IsNullOrWhiteSpace(folderId))
        {
            return false;
        }
        var normalized = folderId.Trim();
        string? markerPath;
        lock (LatchLock)
        {
            // Once set, the in-memory latch answers without touching disk; only ResetForTests
            // clears it.
            if (string.Equals(_latchedFolderId, normalized, StringComparison.Ordinal))
            {
                return true;
            }
            markerPath = string.Equals(_latchFolderId, normalized, StringComparison.Ordinal)
                ? _latchMarkerPath : null;
        }
        // An explicit folderRoot overrides the configured marker path, so unconfigured folders can
        // be checked too.
        var candidate = !string.IsNullOrWhiteSpace(folderRoot)
            ? LatchMarkerPathFor(folderRoot!) : markerPath;
        return candidate is not null && MarkerNamesFolder(candidate, normalized);
    }

    private static void Latch(string folderId)
    {
        string? path;
        lock (LatchLock)
        {
            // Idempotent: re-latching the same folder neither rewrites the marker nor repeats the
            // notice.
            if (string.Equals(_latchedFolderId, folderId, StringComparison.Ordinal))
            {
                return;
            }
            _latchedFolderId = folderId;
            path = _latchMarkerPath;
        }
        // If the write fails, the in-memory latch still stands for this process.
        if (path is not null
            && !FolderSessionPathSafety.TryWriteAtomicFile(path, folderId))
        {
            Telemetry.CaptureNotice(
                $"Folder {folderId} is end-to-end encrypted but its downgrade latch could not be "
                + "persisted; the latch holds for this process only.",
                category: "agent-sync",
                tags: new[] { "e2e-latch-persist-failed" });
        }
    }

    private static void ReportDowngradeRefused(string folderId)
    {
        lock (ReportedDowngrades)
        {
            // One downgrade notice per folder per process.
            if (!ReportedDowngrades.Add(folderId))
            {
                return;
            }
        }
        var notice = $"Relay reported E2E disabled for folder {folderId}, which this device has seen end-to-end encrypted; uploads are held.";
        Console.WriteLine($"[sync][E2E] {notice}");
        Telemetry.CaptureNotice(notice, category: "agent-sync", tags: new[] { "e2e-policy-downgrade-refused" });
    }

    /// <summary>
    /// Decides whether a given folder may upload right now.
    /// </summary>
    public static VellaTor.Core.Crypto.EncryptionPolicy.UploadDecision DecideUpload(
        bool assumePolicy,
        bool clientEncryptionEnabled,
        bool hasFolderKey)
    {
        // Live-probe mode skips the snapshot entirely, including the downgrade and latch-unknown
        // holds.
        if (assumePolicy)
        {
            // Live-probe mode: the relay is assumed to have E2E on for every device.
            return VellaTor.Core.Crypto.EncryptionPolicy.DecideUpload(true, true, clientEncryptionEnabled && hasFolderKey);
        }

        var policy = Volatile.Read(ref _policy);
        // An unknown policy, a refused downgrade or an indeterminate latch all hold the upload
        // rather than risk plaintext.
        if (policy is null || policy.DowngradeRefused || policy.LatchUnknown)
        {
            return VellaTor.Core.Crypto.EncryptionPolicy.UploadDecision.CryptoUnavailable;
        }

        // Client encryption and a folder key combine into one "can encrypt" flag.
        return VellaTor.Core.Crypto.EncryptionPolicy.DecideUpload(
            policy.FolderEnabled, policy.AllDevicesSupported, clientEncryptionEnabled && hasFolderKey);
    }

    /// <summary>Lifetime count of successful policy refreshes.</summary>
    public static long RefreshSuccessCount => Interlocked.Read(ref _refreshSuccessCount);

    private static long _refreshSuccessCount;
    private static DateTimeOffset? _refreshFailingSince;
    private static bool _refreshStaleReported;

    /// <summary>Records a successful refresh; resets the refresh-failure clock.</summary>
    public static void NoteRefreshSucceeded()
    {
        Interlocked.Increment(ref _refreshSuccessCount);
        lock (RefreshLock)
        {
            _refreshFailingSince = null;
            _refreshStaleReported = false;
        }
    }

    /// <summary>
    /// Records a refresh failure and, once the failing streak crosses
    /// <see cref="RefreshStaleBound"/>, returns true exactly once — the caller reports that
    /// the last-known policy is stale. A folder known not to be E2E never arms the clock.
    /// </summary>
    public static bool NoteRefreshFailed(string folderId, PolicyRefreshFailureKind kind, string failure, DateTimeOffset now)
    {
        TimeSpan age;
        lock (RefreshLock)
        {
            // These kinds are a reason to wait for the next refresh, not to age a last-known policy.
            var waits = kind is PolicyRefreshFailureKind.IdentityRejected
                or PolicyRefreshFailureKind.AuthContractFault;
            // A waiting kind or a known non-E2E folder resets the clock and the reported flag, so
            // a later streak can report again. A null policy (never fetched) does arm the clock.
            if (waits || Volatile.Read(ref _policy) is { FolderEnabled: false })
            {
                _refreshFailingSince = null;
                _refreshStaleReported = false;
                return false;
            }
            // Keeps the first failure time of the streak. With a first failure at t, a failure at
            // t+29 min returns false, the one at t+30 min returns true, and later ones return
            // false until a success or a waiting kind resets the clock.
            _refreshFailingSince ??= now;
            age = now - _refreshFailingSince.Value;
            if (_refreshStaleReported || age < RefreshStaleBound)
            {
                return false;
            }
            _refreshStaleReported = true;
        }
        // Built and sent outside the lock; the notice reads the current policy through
        // KeyedGateClosedCause.
        var notice = RefreshStaleNotice(folderId, failure, age);
        Console.WriteLine($"[sync][E2E] {notice}");
        Telemetry.CaptureNotice(notice, category: "agent-sync", tags: new[] { "e2e-policy-refresh-stale" });
        return true;
    }

    internal static string RefreshStaleNotice(string folderId, string failure, TimeSpan age)
        => $"Folder {folderId} could not verify its E2E comparison policy for {(int)age.TotalMinutes} min "
            + $"of reachable failed attempts (last attempt: {failure}); the last-known policy is kept "
            + $"(cause={KeyedGateClosedCause}). Check Sync Status comparison format remains unverified.";

    internal static void ResetForTests()
    {
        Volatile.Write(ref _policy, null);
        lock (LatchLock)
        {
            _latchMarkerPath = null;
            _latchedFolderId = null;
            _latchFolderId = null;
            _latchEvidence = null;
        }
        IsDatalessProbe = MacFileMaterialization.IsDataless;
        Interlocked.Exchange(ref _latchMarkerUnknownReported, 0);
        lock (ReportedDowngrades)
        {
            ReportedDowngrades.Clear();
        }
        lock (ReportedDowngradeHolds)
        {
            ReportedDowngradeHolds.Clear();
        }
        lock (ReportedDeviceWithoutE2eHolds)
        {
            ReportedDeviceWithoutE2eHolds.Clear();
            DeviceWithoutE2eHoldSince.Clear();
        }
        Interlocked.Exchange(ref _latchMarkerUnreadableReported, 0);
        E2ePlaintextBoundary.ResetForTests();
        // Reuses the production resets. NoteRefreshSucceeded also increments RefreshSuccessCount,
        // which is never reset.
        BeginCycle();
        NoteRefreshSucceeded();
    }

    private static readonly HashSet<string> HeldUploadFolders = new(StringComparer.Ordinal);
    private static readonly HashSet<string> DowngradeHeldUploadFolders = new(StringComparer.Ordinal);
    private static readonly HashSet<string> DeviceWithoutE2eHeldUploadFolders = new(StringComparer.Ordinal);
    private static readonly HashSet<string> ReportedDowngradeHolds = new(StringComparer.Ordinal);
    private static readonly HashSet<string> ReportedDeviceWithoutE2eHolds = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, DateTimeOffset> DeviceWithoutE2eHoldSince =
        new(StringComparer.Ordinal);

    /// <summary>Sustained device-without-E2E hold before one aggregate notice.</summary>
    public static readonly TimeSpan DeviceWithoutE2eNoticeThreshold = TimeSpan.FromMinutes(10);

    public static bool HasHeldUploads
    {
        // All three held sets share the HeldUploadFolders lock.
        get { lock (HeldUploadFolders) { return HeldUploadFolders.Count > 0; } }
    }

    public static bool HasDowngradeHeldUploads
    {
        get { lock (HeldUploadFolders) { return DowngradeHeldUploadFolders.Count > 0; } }
    }

    public static bool HasDeviceWithoutE2eHeldUploads
    {
        get { lock (HeldUploadFolders) { return DeviceWithoutE2eHeldUploadFolders.Count > 0; } }
    }

    /// <summary>
    /// Why an upload is held. Holds are reported once per folder (<see cref="ShouldReportHold"/>),
    /// never once per file or per cycle.
    /// </summary>
    public enum HeldUploadKind
    {
        FolderKey,
        Downgrade,
        DeviceWithoutE2e,
    }

    internal enum LatchMarkerState
    {
        Absent,
        NamesFolder,
        NamesOtherFolder,
        Unreadable,
        Unknown,
    }

    /// <summary>A downgrade hold is active or uploads were held for one this cycle, outside live-probe mode.</summary>
    public static bool ReportsDowngradeHold
        => !AssumePolicyEnabled && (DowngradeHoldActive || HasDowngradeHeldUploads);

    private static bool AssumePolicyEnabled
    {
        get
        {
            var raw = (Environment.GetEnvironmentVariable("VELLATOR_E2E_ASSUME_POLICY") ?? string.Empty)
                .Trim();
            // Read on every access. Case-insensitive true, 1, yes or on enable it; anything else,
            // unset included, is off.
            return raw.Equals("true", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("1", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || raw.Equals("on", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Clears only the per-cycle held sets; the report-once sets persist across cycles.
    /// </summary>
    public static void BeginCycle()
    {
        lock (HeldUploadFolders)
        {
            HeldUploadFolders.Clear();
            DowngradeHeldUploadFolders.Clear();
            DeviceWithoutE2eHeldUploadFolders.Clear();
        }
    }

    public static HeldUploadKind ClassifyHeldUpload(
        bool hasUsableFolderKey,
        bool? assumePolicyOverride = null)
    {
        var assumePolicy = assumePolicyOverride ?? AssumePolicyEnabled;
        // Downgrade outranks device-without-E2E; FolderKey is the fallback for every other hold.
        if (DowngradeHoldActive)
        {
            return HeldUploadKind.Downgrade;
        }

        // Device-without-E2E applies only with a usable folder key and outside live-probe mode.
        if (hasUsableFolderKey && !assumePolicy && DeviceWithoutE2eHoldActive)
        {
            return HeldUploadKind.DeviceWithoutE2e;
        }

        return HeldUploadKind.FolderKey;
    }

    public static HeldUploadKind NoteHeldUpload(
        string folderId,
        bool hasUsableFolderKey,
        bool? assumePolicyOverride = null)
    {
        var kind = ClassifyHeldUpload(hasUsableFolderKey, assumePolicyOverride);
        // Under a latch-unknown hold the kind is returned but not recorded, so the held-upload
        // flags stay false and no downgrade is reported. Blank folder ids are never recorded.
        if (string.IsNullOrWhiteSpace(folderId) || LatchUnknownHoldActive)
        {
            return kind;
        }

        lock (HeldUploadFolders)
        {
            switch (kind)
            {
                case HeldUploadKind.Downgrade:
                    DowngradeHeldUploadFolders.Add(folderId);
                    break;
                case HeldUploadKind.DeviceWithoutE2e:
                    DeviceWithoutE2eHeldUploadFolders.Add(folderId);
                    break;
                default:
                    HeldUploadFolders.Add(folderId);
                    break;
            }
        }
        return kind;
    }

    public static bool ShouldReportDowngradeHold(string folderId)
    {
        var normalized = (folderId ?? string.Empty).Trim();
        // Ids are trimmed; a blank id is never reported.
        if (normalized.Length == 0) return false;
        lock (ReportedDowngradeHolds) return ReportedDowngradeHolds.Add(normalized);
    }

    public static bool ShouldReportDeviceWithoutE2eHold(string folderId, DateTimeOffset nowUtc)
    {
        var normalized = (folderId ?? string.Empty).Trim();
        if (normalized.Length == 0) return false;
        lock (ReportedDeviceWithoutE2eHolds)
        {
            // The first call only starts the clock. With a start at t, t+9 min returns false and
            // t+10 min returns true once. Record clears the start time but never the reported set,
            // so a folder gets this notice at most once per process.
            if (!DeviceWithoutE2eHoldSince.TryGetValue(normalized, out var since))
            {
                DeviceWithoutE2eHoldSince[normalized] = nowUtc;
                return false;
            }

            return nowUtc - since >= DeviceWithoutE2eNoticeThreshold
                && ReportedDeviceWithoutE2eHolds.Add(normalized);
        }
    }

    private static void ForgetDeviceWithoutE2eWaitUnlessHeld()
    {
        if (DeviceWithoutE2eHoldActive)
        {
            return;
        }

        lock (ReportedDeviceWithoutE2eHolds)
        {
            DeviceWithoutE2eHoldSince.Clear();
        }
    }

    public static bool ShouldReportHold(string folderId)
    {
        var normalized = (folderId ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return false;
        }
        lock (ReportedHolds)
        {
            return ReportedHolds.Add(normalized);
        }
    }

    private static readonly HashSet<string> ReportedHolds = new(StringComparer.Ordinal);
}
