using VellaTor.Core.Localization;

namespace VellaTor.Launcher.Cross;

// Pacing and failure reporting of the account-wide contact projection refresh.
public partial class MainWindow
{
    // A folder access save waiting on the revoke confirmation overlay.
    private VellaTor.Launcher.Cross.Controls.FolderAccessSaveRequest? _pendingFolderAccessSave;

    // When the relay quota (plan and usage) was last applied; activation refreshes are paced by it.
    private DateTimeOffset _lastQuotaRefreshUtc;

    private static readonly TimeSpan ContactProjectionRefreshCooldown = TimeSpan.FromSeconds(5);
    private DateTimeOffset? _lastContactProjectionRefreshUtc;

    private bool IsContactProjectionRefreshCoolingDown() =>
        _lastContactProjectionRefreshUtc is { } last
        && DateTimeOffset.UtcNow >= last
        && DateTimeOffset.UtcNow - last < ContactProjectionRefreshCooldown;

    /// <summary>
    /// A good refresh starts the cooldown and reaches the folder rows (the account's folders not
    /// synced here are listed). A failed one keeps the stale projection, which is rendered, logged
    /// or toasted as the caller asked.
    /// </summary>
    private void NoteContactProjectionRefreshed(bool refreshed, bool renderWhenStale, bool logFailures, bool showFailureToast)
    {
        if (refreshed)
        {
            _lastContactProjectionRefreshUtc = DateTimeOffset.UtcNow;
            var rows = _folderViewModels.Count;
            ApplyProjectionToFolderRows();
            if (_folderViewModels.Count != rows) _folderMembersView?.LoadFolders(_folderViewModels);
            return;
        }
        if (renderWhenStale) RenderContactBook();
        if (logFailures) AppendLog("[contacts] the contact and folder projection could not be refreshed");
        if (showFailureToast) ShowToast(Loc.T("Access_Toast_Title"), Loc.T("Access_Toast_RefreshFailed"));
    }
}
