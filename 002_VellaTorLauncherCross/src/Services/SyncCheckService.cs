namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// This device's part in the account's sync checks: whether it still answers other devices'
/// rounds, runs its own automatic rounds, and for which account its work is held.
/// </summary>
public sealed partial class SyncCheckService
{
    private readonly object _gate = new();
    private bool _participationStopped;
    private bool _automaticRoundsStopped;
    private bool _accountWorkSuspended;

    /// <summary>Stops answering other devices' rounds for good (the window is closing).</summary>
    public void StopParticipation()
    {
        lock (_gate) _participationStopped = true;
    }

    public void StopAutomaticRounds()
    {
        lock (_gate) _automaticRoundsStopped = true;
    }

    /// <summary>Holds account work while the account changes.</summary>
    public void SuspendAccountWork()
    {
        lock (_gate) _accountWorkSuspended = true;
    }

    /// <summary>Resumes account work for <paramref name="userId"/>; a blank id keeps it held.</summary>
    public void ResumeAccountWork(string? userId)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(userId))
                return;
            _accountWorkSuspended = false;
        }
    }
}
