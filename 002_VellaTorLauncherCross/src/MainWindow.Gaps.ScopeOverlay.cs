using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// Opening the folder scope drawer (which devices sync a folder).
public partial class MainWindow
{
    /// <summary>
    /// Opens the drawer for the folder and loads its devices from the relay. The setup wizard
    /// (right after adding a folder) opens it in add mode, where a source device is required.
    /// A close or another open while the token is read leaves this open's result unused.
    /// </summary>
    private async Task OpenScopeOverlayAsync(string folderId, bool openSetupWizard = false)
    {
        if (string.IsNullOrWhiteSpace(folderId)) return;
        var scenario = ++_scopeScenarioGeneration;
        _scopeDevices.Clear();
        _scopeContacts.Clear();
        _scopeDraft.Clear();
        _scopeFolderId = folderId;
        _scopeRequiresSource = openSetupWizard;
        _folderScopeTitleName = null;
        RenderFolderScopeTitle();
        FolderScopeLoadingText.IsVisible = true;
        FolderScopeNoDevicesText.IsVisible = false;
        SetFolderScopeStatus(openSetupWizard ? Loc.T("Main_FolderScopeAddModeHint") : string.Empty, openSetupWizard, false);
        FolderScopeOverlay.IsVisible = true;

        var serverUrl = RelayEndpointResolver.ResolveApiBaseUrl((ServerUrlTextBox.Text ?? string.Empty).Trim().TrimEnd('/'));
        var accessToken = await GetAccessTokenForFolder(folderId, serverUrl);
        if (scenario != _scopeScenarioGeneration || _scopeFolderId != folderId) return;
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            FolderScopeLoadingText.IsVisible = false;
            SetFolderScopeStatus(Loc.T("Main_SessionExpiredSignInAgain"), true, true);
            return;
        }
        await PopulateScopeAsync(serverUrl, accessToken, folderId);
    }
}
