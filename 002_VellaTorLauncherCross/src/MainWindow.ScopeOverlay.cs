using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Opening the folder scope drawer (which devices sync a folder).
public partial class MainWindow
{
    /// <summary>
    /// Opens the drawer for the folder, lists its contacts and loads its devices from the relay. The setup wizard
    /// (right after adding a folder) opens it in add mode, where a source device is required.
    /// A close or another open while the token is read leaves this open's result unused.
    /// </summary>
    private async Task OpenScopeOverlayAsync(string folderId, bool openSetupWizard = false)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        var scenario = ++_scopeScenarioGeneration;
        _scopeDevices.Clear();
        _scopeDraft.Clear();
        _scopeFolderId = folderId;
        _scopeRequiresSource = openSetupWizard;
        PopulateScopeContacts(folderId, openSetupWizard);
        _folderScopeTitleName = null;
        RenderFolderScopeTitle();
        FolderScopeLoadingText.IsVisible = true;
        FolderScopeNoDevicesText.IsVisible = false;
        SetFolderScopeStatus(openSetupWizard ? Loc.T("Main_FolderScopeAddModeHint") : string.Empty, openSetupWizard, false);
        FolderScopeOverlay.IsVisible = true;

        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        var accessToken = await ResolveFolderAccessTokenAsync(folderId, serverUrl);
        if (scenario != _scopeScenarioGeneration || _scopeFolderId != folderId) return;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            FolderScopeLoadingText.IsVisible = false;
            SetFolderScopeStatus(Loc.T("Main_SessionExpiredSignInAgain"), true, true);
            return;
        }
        await PopulateScopeAsync(serverUrl, accessToken, folderId);
    }

    /// <summary>
    /// A picked path that is already one of this device's synced folders is not added again: the
    /// folder list opens on that folder and a toast says so. True when that happened.
    /// </summary>
    private bool ShowAlreadySyncedLocalFolder(string localPath)
    {
        var existing = LiveFolderAt(localPath);
        if (existing is null) return false;
        Shell.NavigateTo(FolderUpdatesRoute);
        _folderMembersView?.FocusFolderById(existing.FolderId);
        ShowToast(Loc.T("Main_ToastTitle_Folders"), Loc.TF("Main_FolderAlreadySyncedHere", existing.DisplayName));
        return true;
    }
}
