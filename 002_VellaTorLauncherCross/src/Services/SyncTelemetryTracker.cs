using System.Text;
using System.Text.RegularExpressions;
using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.Helpers;

namespace VellaTor.Launcher.Cross.Services;

// Transfer state read from the agent's "[sync]" output, per folder: planned and finished uploads,
// files the relay refused, recent in-flight activity, conflicts and the last relay contact.
internal sealed partial class SyncTelemetryTracker
{
    private static readonly TimeSpan InFlightWindow = TimeSpan.FromSeconds(15);
    private static readonly Regex MetricsLine = new(
        @"\[sync\]\[METRICS\] (?<kind>plan-add|done-add|upload-abandon)\b(?:.*?\bsize=(?<size>\d+))?.*?\bpath=(?<path>\S+)",
        RegexOptions.Compiled);
    private static readonly Regex RefusedLine = new(
        @"\[sync\]\[(?:UPLOAD_LIMIT|OVER-RELAY-LIMIT|UPLOAD)\].*?(?:File not uploaded|rejected the upload permanently).*?\bpath=(?<path>\S+)",
        RegexOptions.Compiled);

    private sealed class FolderState
    {
        public readonly Dictionary<string, long> Pending = new(StringComparer.Ordinal);
        public readonly Dictionary<string, string> Refused = new(StringComparer.Ordinal);
        public long BytesPlanned, BytesDone;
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
        lock (_gate)
        {
            var folder = Folder(folderId);
            var metrics = MetricsLine.Match(line);
            if (metrics.Success)
            {
                var path = metrics.Groups["path"].Value;
                long.TryParse(metrics.Groups["size"].Value, out var size);
                switch (metrics.Groups["kind"].Value)
                {
                    case "plan-add":
                        if (folder.Pending.TryAdd(path, size) && trustCounters) folder.BytesPlanned += size;
                        folder.Refused.Remove(path);
                        break;
                    case "done-add":
                        folder.Pending.Remove(path);
                        folder.Refused.Remove(path);
                        if (trustCounters) folder.BytesDone += size;
                        _lastRelayContactUtc = observedUtc;
                        _lastRelayContactFailed = false;
                        break;
                    default:
                        if (folder.Pending.Remove(path, out var planned) && trustCounters)
                            folder.BytesPlanned = Math.Max(0, folder.BytesPlanned - planned);
                        break;
                }
                folder.LastInFlightUtc = observedUtc;
                return;
            }
            var refused = RefusedLine.Match(line);
            if (refused.Success)
            {
                var path = refused.Groups["path"].Value;
                if (folder.Pending.Remove(path, out var planned) && trustCounters)
                    folder.BytesPlanned = Math.Max(0, folder.BytesPlanned - planned);
                folder.Refused[path] = line;
                _lastRelayContactUtc = observedUtc;
                _lastRelayContactFailed = false;
                return;
            }
            // A deferred transfer is a wait: the folder still has work in flight.
            if (IsTransferDeferredLine(line)) folder.LastInFlightUtc = observedUtc;
            else if (line.Contains("[sync] Ack failed", StringComparison.Ordinal))
            {
                _lastRelayContactUtc = observedUtc;
                _lastRelayContactFailed = true;
            }
        }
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
            f.BytesPlanned = f.BytesDone = 0;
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
            _lastTickUtc = DateTimeOffset.UtcNow;
            Readout = TransferSnapshot.Zero;
        }
    }

    /// <summary>Samples the speed since the previous tick and rebuilds the readout.</summary>
    internal void TickTransferUi()
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            var done = _folders.Values.Sum(f => f.BytesDone);
            var seconds = (now - _lastTickUtc).TotalSeconds;
            if (seconds > 0) _bytesPerSecond = Math.Max(0, done - _bytesAtLastTick) / seconds;
            _bytesAtLastTick = done;
            _lastTickUtc = now;
            Readout = BuildReadout();
        }
    }

    internal void RelocalizeTransferReadout()
    {
        lock (_gate) Readout = BuildReadout();
    }

    private TransferSnapshot BuildReadout()
    {
        if (!_folders.Values.Any(f => f.Pending.Count > 0)) return TransferSnapshot.Zero;
        var planned = _folders.Values.Sum(f => f.BytesPlanned);
        var done = _folders.Values.Sum(f => f.BytesDone);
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
