using System.Collections.Concurrent;
using Avalonia.Threading;
using VellaTor.Core.Sync;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// How agent process events reach the window: admission onto the UI thread, the run ledger per
// folder, the scan latch and the bounded boundary probe for diagnostics.
public partial class MainWindow
{
    private readonly AgentUiRunLedger _agentUiRuns = new();
    private readonly AgentUiBoundaryProbe _agentUiBoundaryProbe = new();
    private readonly FolderScanRuns _folderScans = new();
    private readonly Dictionary<string, SyncStatusReport> _agentUiStatusOrderingBeforeGap = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _rootBindingRetiredRefusalRuns = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (FolderStatusSignal signal, DateTimeOffset observedUtc)> _lastLegacyStatusByFolder = new(StringComparer.Ordinal);
    private AgentUiAdmission? _agentUiAdmissionInstance;

    /// <summary>The agent's line when it refuses to bind the folder root (its sync folder I/O is unavailable).</summary>
    private const string RootBindingRefusedLine = "[sync][ROOT-BINDING] result=refused reason=SYNC_FOLDER_IO_UNAVAILABLE";

    private AgentUiAdmission _agentUiAdmission =>
        _agentUiAdmissionInstance ??= new AgentUiAdmission(ConsumeAgentUiEvent, OnAgentUiControlOverflow);

    /// <summary>
    /// Events from agent threads queue here (bounded) and are consumed in order on the UI thread.
    /// A source the launcher stopped stays marked until a new run of that folder starts.
    /// </summary>
    private sealed class AgentUiAdmission
    {
        private const int Reserve = 8192;
        private readonly ConcurrentQueue<AgentUiEvent> _queue = new();
        private readonly ConcurrentDictionary<(string folderId, string runId), byte> _stopped = new();
        private readonly Action<AgentUiEvent> _consume;
        private readonly Action _overflow;
        private long _sequence;
        private int _drainPosted;
        private int _overflowReported;

        public AgentUiAdmission(Action<AgentUiEvent> consume, Action overflow)
        {
            _consume = consume;
            _overflow = overflow;
        }

        /// <summary>The sequence of the first event dropped for lack of reserve (long.MaxValue when none).</summary>
        public long OverflowSequence { get; private set; } = long.MaxValue;

        public bool MigrationReady { get; private set; }

        public bool Admit(AgentUiEvent item, bool onUiThread)
        {
            long sequence = Interlocked.Increment(ref _sequence);
            if (_queue.Count >= Reserve)
            {
                if (Interlocked.Exchange(ref _overflowReported, 1) == 0)
                {
                    OverflowSequence = sequence;
                    Dispatcher.UIThread.Post(_overflow);
                }
                return false;
            }
            _queue.Enqueue(item);
            // Even on the UI thread the drain is posted, so events keep their arrival order.
            if (Interlocked.Exchange(ref _drainPosted, 1) == 0)
                Dispatcher.UIThread.Post(Drain, onUiThread ? DispatcherPriority.Normal : DispatcherPriority.Background);
            return true;
        }

        private void Drain()
        {
            Volatile.Write(ref _drainPosted, 0);
            while (_queue.TryDequeue(out var item))
                _consume(item);
        }

        public void RecordStop(AgentUiEvent item)
        {
            if (!string.IsNullOrEmpty(item.FolderId))
                _stopped[(item.FolderId, item.RunId)] = 0;
        }

        public bool IsStoppedSource(AgentUiEvent item) => _stopped.ContainsKey((item.FolderId, item.RunId));

        /// <summary>A new run of the folder ends the stop marks of its older runs.</summary>
        public void ReleaseStopAfterNewRun(AgentUiEvent item)
        {
            foreach (var key in _stopped.Keys)
                if (string.Equals(key.folderId, item.FolderId, StringComparison.OrdinalIgnoreCase) && key.runId != item.RunId)
                    _stopped.TryRemove(key, out _);
        }

        /// <summary>Drops everything queued and every stop mark (account switch, close).</summary>
        public void Reset(bool migrationReady)
        {
            MigrationReady = migrationReady;
            _queue.Clear();
            _stopped.Clear();
            OverflowSequence = long.MaxValue;
            Volatile.Write(ref _overflowReported, 0);
        }
    }

    /// <summary>Per folder: the current agent run, whether it is live, and whether its status stream is whole.</summary>
    private sealed class AgentUiRunLedger
    {
        private sealed class RunState
        {
            public string RunId = string.Empty;
            public bool Live;
            public bool Incomplete;
            public bool NeedsNewRun;
            public bool ArithmeticSuspect;
            public bool HasStatus;
            public int Rejections;
            public DateTimeOffset? StoppedUtc;
        }

        private readonly Dictionary<string, RunState> _runs = new(StringComparer.OrdinalIgnoreCase);

        public long LastOverflowSequence { get; private set; } = long.MaxValue;

        private RunState? Of(string folderId) => _runs.GetValueOrDefault(folderId);

        private RunState? CurrentOf(AgentUiEvent item) =>
            Of(item.FolderId) is { } run && string.Equals(run.RunId, item.RunId, StringComparison.Ordinal) ? run : null;

        /// <summary>A new run replaces the folder's state; a repeated start of the live run is refused.</summary>
        public bool Start(AgentUiEvent item)
        {
            if (CurrentOf(item) is { Live: true }) return false;
            _runs[item.FolderId] = new RunState { RunId = item.RunId, Live = true };
            return true;
        }

        public bool Exit(AgentUiEvent item)
        {
            if (CurrentOf(item) is not { Live: true } run) return false;
            run.Live = false;
            run.StoppedUtc = item.ObservedUtc;
            return true;
        }

        public void StopAll(DateTimeOffset nowUtc)
        {
            foreach (var run in _runs.Values)
            {
                run.Live = false;
                run.StoppedUtc ??= nowUtc;
            }
        }

        /// <summary>Lost observations: every folder's stream is incomplete until a fresh run starts.</summary>
        public void Overflow(DateTimeOffset nowUtc, IEnumerable<string> folderIds, long overflowSequence)
        {
            LastOverflowSequence = Math.Min(LastOverflowSequence, overflowSequence);
            foreach (var folderId in folderIds)
            {
                if (!_runs.TryGetValue(folderId, out var run))
                    _runs[folderId] = run = new RunState { StoppedUtc = nowUtc };
                run.Incomplete = true;
                run.NeedsNewRun = true;
                run.ArithmeticSuspect = true;
            }
        }

        /// <summary>A rejected line left a gap; with the run identity intact a later status of the same run heals it.</summary>
        public void MarkIncomplete(AgentUiEvent item, bool identityIntact)
        {
            if (CurrentOf(item) is not { } run) return;
            run.Incomplete = true;
            run.ArithmeticSuspect = true;
            if (!identityIntact) run.NeedsNewRun = true;
        }

        public void Forget(string folderId) => _runs.Remove(folderId);

        public void Clear()
        {
            _runs.Clear();
            LastOverflowSequence = long.MaxValue;
        }

        public string? CurrentRunId(string folderId) => Of(folderId)?.RunId is { Length: > 0 } id ? id : null;

        public bool IsLive(AgentUiEvent item) => CurrentOf(item) is { Live: true };

        public bool IsIncomplete(string folderId) => Of(folderId) is { Incomplete: true };

        public bool NeedsNewRun(string folderId) => Of(folderId) is { NeedsNewRun: true };

        public bool IsKnownCurrentRun(AgentUiEvent item) => CurrentOf(item) is { NeedsNewRun: false };

        public bool IsComplete(AgentUiEvent item) => CurrentOf(item) is { NeedsNewRun: false, Incomplete: false };

        public bool IsArithmeticSuspect(AgentUiEvent item) => CurrentOf(item) is not { ArithmeticSuspect: false };

        public bool HasCurrentRunStatus(string folderId) => Of(folderId) is { HasStatus: true };

        /// <summary>Only the live, known run of the folder may set its status (the caller matched the report's folder).</summary>
        public bool CanAcceptStatus(AgentUiEvent source, SyncStatusReport report) =>
            CurrentOf(source) is { Live: true, NeedsNewRun: false };

        public bool WouldHealGap(AgentUiEvent source) => CurrentOf(source) is { Live: true, NeedsNewRun: false, Incomplete: true };

        /// <summary>Records an accepted status; true when it healed the run's gap.</summary>
        public bool CommitStatus(AgentUiEvent source, SyncStatusReport report)
        {
            if (!CanAcceptStatus(source, report)) return false;
            var run = CurrentOf(source)!;
            run.HasStatus = true;
            run.Rejections = 0;
            if (!run.Incomplete) return false;
            run.Incomplete = false;
            return true;
        }

        public int NoteStatusRejected(AgentUiEvent item)
        {
            if (Of(item.FolderId) is not { } run) return 0;
            return ++run.Rejections;
        }
    }

    /// <summary>Folders whose agent run is inside a scan, as the scan lines tell.</summary>
    private sealed class FolderScanRuns
    {
        private readonly Dictionary<string, string> _scanning = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> _runs = new(StringComparer.OrdinalIgnoreCase);

        public void RunStarted(string folderId, string runId)
        {
            _runs[folderId] = runId;
            _scanning.Remove(folderId);
        }

        public void RunExited(string folderId, string runId)
        {
            if (_runs.TryGetValue(folderId, out var current) && current == runId)
            {
                _runs.Remove(folderId);
                _scanning.Remove(folderId);
            }
        }

        /// <summary>A scan line of an older run does not latch the folder.</summary>
        public void Start(string folderId, string runId)
        {
            if (_runs.TryGetValue(folderId, out var current) && current != runId) return;
            _scanning[folderId] = runId;
        }

        public void End(string folderId) => _scanning.Remove(folderId);

        public bool IsScanning(string folderId) => _scanning.ContainsKey(folderId);

        public void Remove(string folderId)
        {
            _scanning.Remove(folderId);
            _runs.Remove(folderId);
        }

        public void Clear()
        {
            _scanning.Clear();
            _runs.Clear();
        }
    }

    /// <summary>A bounded trail of what happened to agent events at each boundary, drained into the diagnostics log.</summary>
    private sealed class AgentUiBoundaryProbe
    {
        private const int Capacity = 512;
        private readonly ConcurrentQueue<string> _lines = new();
        private int _count;
        private long _dropped;

        public readonly record struct ProbeSnapshot(int BufferedLineCount, long DroppedLineCount);

        public ProbeSnapshot Snapshot => new(Volatile.Read(ref _count), Interlocked.Read(ref _dropped));

        public void Observe(
            AgentUiEvent item,
            string stage,
            string result,
            bool generationCurrent = true,
            bool? catchUpActive = null,
            bool? currentFolder = null,
            bool? stoppedSource = null,
            string? activeRunId = null,
            bool? accepted = null,
            bool? incomplete = null,
            bool? reportFolderMatches = null,
            bool? admitted = null,
            bool swappedDuringCatchUp = false,
            bool? displayRetireQueued = null,
            bool? displayRetireClosed = null,
            bool cached = false)
        {
            if (Volatile.Read(ref _count) >= Capacity)
            {
                Interlocked.Increment(ref _dropped);
                return;
            }
            var line = new System.Text.StringBuilder()
                .Append("[agent-ui] stage=").Append(stage)
                .Append(" result=").Append(result)
                .Append(" kind=").Append(item.Kind)
                .Append(" folder=").Append(item.FolderId)
                .Append(" run=").Append(item.RunId)
                .Append(" generationCurrent=").Append(generationCurrent);
            void Add(string name, object? value)
            {
                if (value is not null) line.Append(' ').Append(name).Append('=').Append(value);
            }
            Add("catchUp", catchUpActive);
            Add("currentFolder", currentFolder);
            Add("stoppedSource", stoppedSource);
            Add("activeRun", activeRunId);
            Add("accepted", accepted);
            Add("incomplete", incomplete);
            Add("reportFolderMatches", reportFolderMatches);
            Add("admitted", admitted);
            if (swappedDuringCatchUp) Add("swapped", true);
            Add("retireQueued", displayRetireQueued);
            Add("retireClosed", displayRetireClosed);
            if (cached) Add("cached", true);
            _lines.Enqueue(line.ToString());
            Interlocked.Increment(ref _count);
        }

        /// <summary>Writes at most <paramref name="max"/> buffered lines, plus one line for any dropped.</summary>
        public void Drain(Action<string> write, int max)
        {
            for (int i = 0; i < max && _lines.TryDequeue(out var line); i++)
            {
                Interlocked.Decrement(ref _count);
                write(line);
            }
            long dropped = Interlocked.Exchange(ref _dropped, 0);
            if (dropped > 0) write($"[agent-ui] {dropped} boundary observations dropped (probe buffer full)");
        }

        public void Clear()
        {
            _lines.Clear();
            Volatile.Write(ref _count, 0);
            Interlocked.Exchange(ref _dropped, 0);
        }
    }
}
