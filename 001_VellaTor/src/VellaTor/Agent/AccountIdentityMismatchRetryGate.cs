namespace VellaTor.Agent;

/// <summary>
/// Follows a signed-in account that did not match the folder's local ownership at startup. Each
/// idle wait checks the folder's recorded owner again: while it still differs the scheduled sync
/// is reported as waiting (once), and when it matches again the resume is reported (once).
/// </summary>
internal sealed class AccountIdentityMismatchRetryGate(LocalStateStore stateStore, string? sessionUserId)
{
    private bool _waiting;

    public void EnterWaitIfObsolete()
    {
        if (_waiting || Matches()) return;
        _waiting = true;
        AppConsoleRenderer.WriteStatus("Scheduled sync waits: the signed-in account does not own this folder's local state (session=mismatch).");
    }

    public void ResumeScheduledSyncOnMatch()
    {
        if (!_waiting || !Matches()) return;
        _waiting = false;
        AppConsoleRenderer.WriteStatus("The signed-in account owns this folder's local state again; scheduled sync resumes (session=confirmed).");
    }

    private bool Matches()
        => stateStore.LoadFolderConnectionContext()?.UserId is not { } owner || string.Equals(owner, sessionUserId, StringComparison.Ordinal);
}
