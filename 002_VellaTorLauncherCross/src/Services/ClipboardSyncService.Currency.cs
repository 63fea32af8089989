namespace VellaTor.Launcher.Cross.Services;

public sealed partial class ClipboardSyncService
{
    /// <summary>
    /// True while this process holds key custody and the clipboard source is the one an operation
    /// captured: the same server, owner and device, the same session generation, no disable since,
    /// sync still on when the operation needs it, and the caller's account check.
    /// <paramref name="staleReason"/> names the first check that failed.
    /// </summary>
    private bool CurrentProcessCustodyAndSourceSession(
        string server,
        string owner,
        string device,
        long generation,
        bool requireEnabled,
        out string? staleReason,
        Func<bool>? expectedAccountCurrent,
        long automaticGeneration)
    {
        staleReason = !IsCurrentProcessCustody() ? "custody"
            : !string.Equals(ServerUrl, server, StringComparison.Ordinal) ? "server"
            : !string.Equals(ConfiguredUserId, owner, StringComparison.Ordinal) ? "owner"
            : !string.Equals(SettingsDeviceId, device, StringComparison.Ordinal) ? "device"
            : generation != Interlocked.Read(ref _clipboardSessionGeneration) ? "session"
            : requireEnabled && !IsEnabled ? "disabled"
            // Disabling sync moves this generation, so every operation begun before it loses currency.
            : automaticGeneration != Interlocked.Read(ref _automaticClipboardGeneration) ? "automatic-generation"
            : expectedAccountCurrent is not null && !expectedAccountCurrent() ? "account"
            : null;
        return staleReason is null;
    }
}
