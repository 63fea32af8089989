using System.Text;
using System.Text.RegularExpressions;
using VellaTor.Core.Localization;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;
using VellaTor.Launcher.Cross.State;

namespace VellaTor.Launcher.Cross.Services;

// Transfer state read from the agent's "[sync]" output, per folder: planned, moving and finished
// uploads, downloads, received files, files the relay refused, recent in-flight activity, conflict
// copies and the last relay contact. Each fact a line changes is raised as one of the signals below.
internal sealed partial class SyncTelemetryTracker
{
    private static readonly TimeSpan InFlightWindow = TimeSpan.FromSeconds(15);
    private static readonly Regex MetricsLine = new(
        @"\[sync\]\[METRICS\] (?<kind>plan-add|done-add|upload-abandon)\b(?:.*?\bsize=(?<size>\d+))?.*?\bpath=(?<path>\S+)",
        RegexOptions.Compiled);
    private static readonly Regex RefusedLine = new(
        @"\[sync\]\[(?:UPLOAD_LIMIT|OVER-RELAY-LIMIT|UPLOAD|BACKPRESSURE)\].*?(?:File not uploaded|rejected the upload permanently|Relay (?:capacity|storage) refused).*?\bpath=(?<path>\S+)",
        RegexOptions.Compiled);
    // UploadProgressReporter's line: logical bytes of one file moved so far.
    private static readonly Regex ProgressLine = new(
        @"\[sync\]\[METRICS\] (?<kind>upload|download)-progress path=(?<path>\S+) done=(?<done>\d+) total=(?<total>\d+)",
        RegexOptions.Compiled);
    // The relay took no more uploads: its allowance, its storage or its per-file limit.
    private static readonly Regex RelayClosedLine = new(@"\[sync\]\[UPLOAD_LIMIT\] cause=(?<cause>\S+)", RegexOptions.Compiled);

    private sealed class FolderState
    {
        public readonly Dictionary<string, long> Pending = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Refused = new(StringComparer.Ordinal);
        // Bytes of planned uploads already sent, by path, until their done-add.
        public readonly Dictionary<string, long> Sending = new(StringComparer.Ordinal);
        // Paths (as the agent's lines write them) whose losing edit was just kept as a conflict copy:
        // the peer's version pulled there is told by the conflict card, not a received card.
        public readonly HashSet<string> ConflictPulls = new(StringComparer.Ordinal);
        public long BytesPlanned, BytesDone;
        public int FilesDone, ConflictCopies;
        public long BytesMoved => BytesDone + Sending.Values.Sum();
        public DateTimeOffset? LastInFlightUtc;
    }

    private readonly object _gate = new();
    private readonly Dictionary<string, FolderState> _folders = new(StringComparer.Ordinal);
    private DateTimeOffset? _lastRelayContactUtc;
    private bool _lastRelayContactFailed;
    private long _bytesAtLastTick;
    private DateTimeOffset _lastTickUtc = DateTimeOffset.UtcNow;
    private double _bytesPerSecond;
    private int _conflicts;
    // Files uploaded or received since the last reset.
    private int _completed;

    /// <summary>The readout built on the last tick or relocalization.</summary>
    internal TransferSnapshot Readout { get; private set; } = TransferSnapshot.Zero;

    /// <summary>Uploads are planned and not yet done in some folder.</summary>
    internal bool NeedsTransferUiTick
    {
        get { lock (_gate) return _folders.Values.Any(f => f.Pending.Count > 0); }
    }

    /// <summary>Reads one agent output line. Byte counters are taken only when <paramref name="trustCounters"/>.</summary>
    internal void ProcessAgentLogLineAt(string? line, string folderId, DateTimeOffset observedUtc, bool trustCounters)
    {
        if (string.IsNullOrEmpty(line) || !line.Contains("[sync]", StringComparison.Ordinal)) return;
        Action? signals = null;
        lock (_gate)
        {
            var folder = Folder(folderId);
            var metrics = MetricsLine.Match(line);
            var progress = metrics.Success ? Match.Empty : ProgressLine.Match(line);
            var refused = metrics.Success || progress.Success ? Match.Empty : RefusedLine.Match(line);
            if (metrics.Success)
            {
                var path = metrics.Groups["path"].Value;
                long.TryParse(metrics.Groups["size"].Value, out var size);
                folder.Sending.Remove(path);
                switch (metrics.Groups["kind"].Value)
                {
                    // A refused file planned again (each scan while the relay holds it) stays refused
                    // until its bytes move.
                    case "plan-add" when folder.Refused.ContainsKey(path):
                        break;
                    case "plan-add":
                        if (folder.Pending.TryAdd(path, size) && trustCounters) folder.BytesPlanned += size;
                        break;
                    case "done-add":
                        folder.Pending.Remove(path);
                        folder.Refused.Remove(path);
                        if (trustCounters) folder.BytesDone += size;
                        folder.FilesDone++;
                        _completed++;
                        _lastRelayContactUtc = observedUtc;
                        _lastRelayContactFailed = false;
                        break;
                    default:
                        if (folder.Pending.Remove(path, out var planned) && trustCounters)
                            folder.BytesPlanned = Math.Max(0, folder.BytesPlanned - planned);
                        // A final abandon (with its size) leaves the queue: nothing is held any more.
                        if (metrics.Groups["size"].Success) folder.Refused.Remove(path);
                        break;
                }
                folder.LastInFlightUtc = observedUtc;
                signals = TransferSignals(folderId, folder) + CountSignal();
            }
            else if (progress.Success)
            {
                var path = progress.Groups["path"].Value;
                long.TryParse(progress.Groups["done"].Value, out var done);
                long.TryParse(progress.Groups["total"].Value, out var total);
                folder.LastInFlightUtc = observedUtc;
                if (progress.Groups["kind"].Value == "upload")
                {
                    if (folder.Refused.Remove(path) && folder.Pending.TryAdd(path, total) && trustCounters)
                        folder.BytesPlanned += total;
                    if (trustCounters && folder.Pending.ContainsKey(path)) folder.Sending[path] = done;
                    signals = TransferSignals(folderId, folder);
                }
                else
                {
                    var receiving = new FolderTransferProgress(done, total, done >= total ? 1 : 0, 1, FolderTransferDirection.Receiving);
                    signals = () => FolderTransferUpdated?.Invoke(folderId, receiving);
                }
            }
            else if (refused.Success)
            {
                var path = refused.Groups["path"].Value;
                if (folder.Pending.Remove(path, out var planned) && trustCounters)
                    folder.BytesPlanned = Math.Max(0, folder.BytesPlanned - planned);
                folder.Sending.Remove(path);
                folder.Refused[path] = line;
                _lastRelayContactUtc = observedUtc;
                _lastRelayContactFailed = false;
                signals = TransferSignals(folderId, folder) + CountSignal();
            }
            else if (InboundFileNotice.TryParse(line, out var received, out _, out _))
            {
                _completed++;
                var name = Path.GetFileName(received);
                signals = CountSignal();
                if (!folder.ConflictPulls.Remove(LogValue.Escape(received)))
                    signals += () => IncomingFilesReceived?.Invoke(1, name);
            }
            else if (line.Contains("[sync][CONFLICT]", StringComparison.Ordinal)
                     && line.Contains(" preserved-losing-edit-as=", StringComparison.Ordinal))
            {
                // This device's losing edit was kept beside the peer's version as a conflict copy.
                var conflicts = ++_conflicts;
                var inFolder = ++folder.ConflictCopies;
                folder.ConflictPulls.Add(line[(line.LastIndexOf(" path=", StringComparison.Ordinal) + 6)..]);
                signals = () =>
                {
                    OwnWriteConflictCopySaved?.Invoke();
                    ConflictCountObserved?.Invoke(conflicts, inFolder);
                };
            }
            // A deferred transfer is a wait: the folder still has work in flight.
            else if (IsTransferDeferredLine(line)) folder.LastInFlightUtc = observedUtc;
            else if (line.Contains("[sync] Ack failed", StringComparison.Ordinal))
            {
                _lastRelayContactUtc = observedUtc;
                _lastRelayContactFailed = true;
            }
            if (RelayClosedLine.Match(line) is { Success: true } closed)
            {
                var cause = closed.Groups["cause"].Value;
                signals += () => RelayClosedReceived?.Invoke(true, cause);
            }
        }
        signals?.Invoke();
    }

    /// <summary>The folder moved a transfer within the in-flight window before <paramref name="nowUtc"/>.</summary>
    internal bool HasRecentInFlight(string folderId, DateTimeOffset nowUtc)
    {
        lock (_gate)
            return _folders.TryGetValue(folderId, out var f) && f.LastInFlightUtc is { } at
                && nowUtc - at <= InFlightWindow && at <= nowUtc;
    }

    /// <summary>The folder reported idle: nothing of it is in flight any more.</summary>
    internal void NoteFolderIdle(string folderId)
    {
        lock (_gate)
        {
            if (!_folders.TryGetValue(folderId, out var f)) return;
            f.Pending.Clear();
            f.Sending.Clear();
            f.BytesPlanned = f.BytesDone = 0;
            f.FilesDone = 0;
            f.LastInFlightUtc = null;
        }
    }

    internal void SyncConflictCount(int count)
    {
        lock (_gate) _conflicts = Math.Max(0, count);
    }

    internal void Reset()
    {
        lock (_gate)
        {
            _folders.Clear();
            _lastRelayContactUtc = null;
            _lastRelayContactFailed = false;
            _bytesAtLastTick = 0;
            _bytesPerSecond = 0;
            _conflicts = 0;
            _completed = 0;
            _lastTickUtc = DateTimeOffset.UtcNow;
            Readout = TransferSnapshot.Zero;
        }
    }

    /// <summary>Samples the speed since the previous tick and rebuilds the readout.</summary>
    internal void TickTransferUi()
    {
        TransferSnapshot readout;
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var done = _folders.Values.Sum(f => f.BytesMoved);
            var seconds = (now - _lastTickUtc).TotalSeconds;
            if (seconds > 0) _bytesPerSecond = Math.Max(0, done - _bytesAtLastTick) / seconds;
            _bytesAtLastTick = done;
            _lastTickUtc = now;
            readout = Readout = BuildReadout();
        }
        TransferSnapshotChanged?.Invoke(readout);
    }

    internal void RelocalizeTransferReadout()
    {
        TransferSnapshot readout;
        lock (_gate) readout = Readout = BuildReadout();
        TransferSnapshotChanged?.Invoke(readout);
    }

    private TransferSnapshot BuildReadout()
    {
        if (!_folders.Values.Any(f => f.Pending.Count > 0)) return TransferSnapshot.Zero;
        var planned = _folders.Values.Sum(f => f.BytesPlanned);
        var done = _folders.Values.Sum(f => f.BytesMoved);
        var total = Math.Max(planned, done);
        var percent = total > 0 ? Math.Min(100.0, done * 100.0 / total) : 0;
        return new TransferSnapshot(
            LauncherHelpers.FormatBytes((long)_bytesPerSecond) + "/s",
            Loc.TF("Main_UploadingPercent", (int)percent),
            LauncherHelpers.FormatBytes(done) + " / " + LauncherHelpers.FormatBytes(total),
            percent,
            true);
    }

    /// <summary>Online while the agent runs and the last relay contact did not fail.</summary>
    internal (StatusKind Status, string Text, DateTimeOffset? LastRelayContactUtc) GetConnectionState(bool agentRunning)
    {
        lock (_gate)
        {
            var online = agentRunning && !_lastRelayContactFailed;
            return (online ? StatusKind.Online : StatusKind.Offline,
                Loc.T(online ? "Main_Online" : "Main_Offline"), _lastRelayContactUtc);
        }
    }

    /// <summary>Files still waiting to upload and files the relay refused, one per line, by folder.</summary>
    internal string BuildUnsyncedFilesReport()
    {
        lock (_gate)
        {
            var sb = new StringBuilder();
            foreach (var (folderId, f) in _folders.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                if (f.Pending.Count == 0 && f.Refused.Count == 0) continue;
                sb.AppendLine("[" + folderId + "]");
                foreach (var line in f.Refused.Values.OrderBy(l => l, StringComparer.Ordinal)) sb.AppendLine(line);
                foreach (var path in f.Pending.Keys.OrderBy(p => p, StringComparer.Ordinal)) sb.AppendLine(path);
            }
            return sb.ToString();
        }
    }

    private FolderState Folder(string folderId)
    {
        if (!_folders.TryGetValue(folderId, out var f)) _folders[folderId] = f = new FolderState();
        return f;
    }
}
