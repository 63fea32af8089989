namespace VellaTor.Launcher.Cross.Services.ContactClipboard;

/// <summary>
/// Per-session state for own-device key prompts: a capped notification quota per request id, deduplicated failure reports,
/// deferral of work until the window is activated, and a single throttled readiness check.
/// </summary>
internal sealed class OwnDeviceKeySessionState
{
    public const int MaxNotificationsPerSession = 3;
    private readonly HashSet<string> _notifiedIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> _reportedFailures = new(StringComparer.Ordinal);
    private bool _resumeOnActivation;
    private bool _activationQueued;
    private bool _readyQueued;
    private DateTimeOffset _nextReadyCheck;
    private bool _readyCheckInFlight;
    private long _readyCheckEpoch;

    internal static readonly TimeSpan ReadyCheckRetryDelay = TimeSpan.FromSeconds(15);

    public bool DialogShown { get; set; }
    public string ConfirmDeclinedId { get; set; }
    public bool ReadyChecked { get; set; }

    /// <summary>Reset the readiness check and withdraw failure reports, without clearing the notifier quota.</summary>
    public void RearmReadyCheck()
    {
        // Only failure keys starting with "withdraw-" are cleared; other reports stay
        // deduplicated.
        _reportedFailures.RemoveWhere(key => key.StartsWith("withdraw-", StringComparison.Ordinal));
        // Bumping the epoch makes the result of any check still running be ignored.
        _readyCheckEpoch++;
        _readyQueued = false;
        ReadyChecked = false;
        // Cleared at once so a new check can start while a stale one is still awaiting.
        _readyCheckInFlight = false;
        _nextReadyCheck = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// Runs at most one readiness check at a time and no more often than <see cref="ReadyCheckRetryDelay"/>.
    /// A check that finishes after a rearm does not change the state.
    /// </summary>
    public async Task CheckReadyAsync(DateTimeOffset now, Func<Task<bool>> check)
    {
        if (ReadyChecked || _readyCheckInFlight || now < _nextReadyCheck) return;
        long epoch = _readyCheckEpoch;
        _readyCheckInFlight = true;
        // Set before awaiting, so a false or throwing check is retried no sooner than 15 seconds
        // later. An exception propagates and leaves ReadyChecked unchanged.
        _nextReadyCheck = now + ReadyCheckRetryDelay;
        try
        {
            bool ready = await check();
            if (epoch == _readyCheckEpoch) ReadyChecked = ready;
        }
        finally
        {
            // A stale check must not clear the flag of a check started after the rearm.
            if (epoch == _readyCheckEpoch) _readyCheckInFlight = false;
        }
    }

    /// <summary>
    /// The quota counts distinct ids: after three, new ids are refused. An id already reserved also
    /// returns false.
    /// </summary>
    public bool TryReserveNotification(string joinRequestId) =>
        _notifiedIds.Count < MaxNotificationsPerSession && _notifiedIds.Add(joinRequestId);

    public bool FirstReport(string failureKey) => _reportedFailures.Add(failureKey);

    public void DeferToActivation() => _resumeOnActivation = true;
    public bool OnActivated(bool busy)
    {
        if (!_resumeOnActivation) return false;
        // While busy, the resume is remembered and handed to OnWorkFinished once the window is
        // visible.
        if (busy) { _activationQueued = true; return false; }
        _resumeOnActivation = false;
        _activationQueued = false;
        return true;
    }

    public bool OnWorkFinished(bool windowVisible)
    {
        if (!_activationQueued || !_resumeOnActivation || !windowVisible) return false;
        _activationQueued = false;
        _resumeOnActivation = false;
        return true;
    }

    public void QueueReadyCheck() => _readyQueued = true;
    public bool TakeQueuedReadyCheck()
    {
        // Read and clear together so a queued check runs only once.
        bool queued = _readyQueued;
        _readyQueued = false;
        return queued;
    }

    public void Reset()
    {
        _notifiedIds.Clear();
        _reportedFailures.Clear();
        _resumeOnActivation = false;
        _activationQueued = false;
        DialogShown = false;
        ConfirmDeclinedId = null;
        // Also rearms the readiness check and clears the declined id and dialog flag.
        RearmReadyCheck();
    }
}
