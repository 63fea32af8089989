namespace VellaTor.Launcher.Cross;

// The QA control server's membership and invite requests, answered by the window's own flows.
public partial class MainWindow
{
    internal async Task<(bool ok, string? error)> QaAcceptPendingMembershipAsync()
        => await TryAcceptPendingMembershipAsync();

    internal async Task<(bool ok, string? error, string? joinUrl)> QaCreateFolderInviteAsync(string? folderId)
        => await CreateReaderInviteLinkAsync(folderId ?? string.Empty);
}
