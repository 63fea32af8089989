namespace VellaTor.Agent;

/// <summary>How a test harness drives the conflict poll in the live loop (VELLATOR_CONFLICT_POLL_HARNESS=1 forces activation).</summary>
internal sealed record ConflictPollScanHarness(bool ForceActivation)
{
    public const string EnvironmentVariable = "VELLATOR_CONFLICT_POLL_HARNESS";

    public static ConflictPollScanHarness CaptureForLiveLoop()
        => new(string.Equals(Environment.GetEnvironmentVariable(EnvironmentVariable), "1", StringComparison.Ordinal));
}

/// <summary>The conflict-poll side of a pass's control edges: the activation generation and signal seen before the pass.</summary>
internal sealed record ConflictPollControlEdges(long ActivationGeneration, string? ActivationSignal, bool HarnessForced);

/// <summary>
/// Admits fast conflict scans that callers (the conflict resolver) ask for: at most one per
/// fast-scan interval, every one in progress-scan harness mode, none once disposed. Each admitted
/// request advances the activation generation, which the live loop watches as an edge.
/// </summary>
internal sealed class ConflictPollActivationScheduler(int fastScanSeconds, bool progressScanHarnessMode) : IDisposable
{
    private readonly object _gate = new();
    private DateTimeOffset _lastAcceptedUtc = DateTimeOffset.MinValue;
    private long _generation;
    private bool _disposed;

    internal Func<DateTimeOffset> UtcNow { get; set; } = () => DateTimeOffset.UtcNow;

    public long ActivationGeneration => Interlocked.Read(ref _generation);

    public bool TryAcceptCallerRequest()
    {
        lock (_gate)
        {
            var now = UtcNow();
            if (_disposed || (!progressScanHarnessMode && now - _lastAcceptedUtc < TimeSpan.FromSeconds(fastScanSeconds))) return false;
            _lastAcceptedUtc = now;
            Interlocked.Increment(ref _generation);
            return true;
        }
    }

    public static ConflictPollControlEdges CaptureControlEdges(ConflictPollActivationScheduler scheduler, RelayIncomingWorkStateWatcher activationSignal, ConflictPollScanHarness harness)
        => new(scheduler.ActivationGeneration, activationSignal.CurrentSignal(), harness.ForceActivation);

    public void Dispose()
    {
        lock (_gate) _disposed = true;
    }
}

/// <summary>Sees a conflict-poll activation after a capture: an admitted fast scan, a changed server activation signal, or a forcing harness.</summary>
internal sealed class ConflictPollActivationWatcher
{
    public static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(1);

    private readonly ConflictPollActivationScheduler _scheduler;
    private readonly RelayIncomingWorkStateWatcher _signal;
    private readonly ConflictPollScanHarness _harness;
    private readonly long _generationAtCapture;

    private ConflictPollActivationWatcher(ConflictPollActivationScheduler scheduler, RelayIncomingWorkStateWatcher signal, ConflictPollScanHarness harness)
    {
        _scheduler = scheduler;
        _signal = signal;
        _harness = harness;
        _generationAtCapture = scheduler.ActivationGeneration;
    }

    public static ConflictPollActivationWatcher ForCaptured(ConflictPollActivationScheduler scheduler, RelayIncomingWorkStateWatcher signal, ConflictPollScanHarness harness)
        => new(scheduler, signal, harness);

    public bool Activated() => _harness.ForceActivation || _scheduler.ActivationGeneration != _generationAtCapture || _signal.Changed();

    /// <summary>Waits for the activation and returns the activation signal then current.</summary>
    public async Task<string?> WaitForActivationAsync(CancellationToken cancellationToken)
    {
        await UploadCapacityResumeCoordinator.PollAsync(_ => Task.FromResult(Activated()), ProbeInterval, true, cancellationToken);
        return _signal.CurrentSignal();
    }
}

/// <summary>The activation as a capacity edge: when seen, <c>onActivated</c> runs with the signal.</summary>
internal sealed class ConflictPollActivationEdgeWatcher(ConflictPollActivationWatcher watcher, Action<string?> onActivated) : IUploadCapacityEdge
{
    public async Task WaitForEdgeAsync(CancellationToken cancellationToken)
        => onActivated(await watcher.WaitForActivationAsync(cancellationToken));
}
