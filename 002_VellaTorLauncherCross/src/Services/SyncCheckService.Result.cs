namespace VellaTor.Launcher.Cross.Services;

public sealed partial class SyncCheckService
{
    private SyncCheckOutcome? _latestOutcome;
    private DateTimeOffset? _latestExpiresAtUtc;

    /// <summary>The newest finished check and until when its proof holds; null before any check finished.</summary>
    internal (SyncCheckOutcome? Outcome, DateTimeOffset? ExpiresAtUtc) Latest
    {
        get { lock (_gate) return (_latestOutcome, _latestExpiresAtUtc); }
    }

    /// <summary>Keeps a finished check for the dialog; ignored while account work is held or participation stopped.</summary>
    internal void RecordOutcome(SyncCheckOutcome outcome, DateTimeOffset? expiresAtUtc)
    {
        lock (_gate)
        {
            if (_participationStopped || _accountWorkSuspended) return;
            _latestOutcome = outcome;
            _latestExpiresAtUtc = expiresAtUtc;
        }
    }
}
