using Avalonia.Controls.Templates;
using VellaTor.Launcher.Cross.Controls;
using VellaTor.Launcher.Cross.ViewModels;

namespace VellaTor.Launcher.Cross;

// The Folders page's requests reach the window's Folders handlers (MainWindow.SendAndFolderHandlers.cs, MainWindow.OverlayControls.cs),
// the folder scope drawer lists its devices (_scopeDevices, one BuildScopeDeviceRow each) and contacts (BuildScopeContactRow), and the remove overlay's
// Delete for everyone loads the deletion impact that opens the typed-name confirmation.
public partial class MainWindow
{
    private void WireFoldersPage(FolderMembersView view)
    {
        FolderScopeDeviceList.ItemTemplate = new FuncDataTemplate<FolderDeviceSubViewModel>((_, _) => BuildScopeDeviceRow());
        FolderScopeDeviceList.ItemsSource = _scopeDevices;
        FolderScopeContactList.ItemTemplate = new FuncDataTemplate<FolderScopeContactViewModel>((_, _) => BuildScopeContactRow());
        RemoveFolderDeleteEveryoneButton.Click += (_, _) => LoadFolderDeleteImpact();
        view.AddFolderRequested += AddFolder_Click;
        view.AddServerFolderRequested += Folders_AddRequested;
        view.JoinFolderRequested += Folders_JoinRequested;
        view.PauseFolderRequested += Folders_PauseRequested;
        view.ResumeFolderRequested += Folders_ResumeRequested;
        view.RenameFolderRequested += Folders_RenameRequested;
        view.RemoveFolderRequested += Folders_RemoveRequested;
        view.ScopeRequested += Folders_ScopeRequested;
        view.ShareFolderRequested += Folders_InviteRequested;
        view.FolderDetailsRequested += Folders_DetailsRequested;
        view.EnableHereRequested += Folders_EnableThisDeviceRequested;
        view.ReselectFolderRequested += Folders_RelinkRequested;
        view.ReviewLocalChangesRequested += (_, folderId) => _ = ReviewFolderLocalChangesAsync(folderId);
        view.ManageMembersRequested += ManageMembersRequestedFromFolderMembersView;
        view.MarkAllFoldersReadRequested += (_, _) => MarkFoldersUpdatesRead(_folderViewModels.Select(vm => vm.FolderId).ToList());
        view.OpenFolderRequested += (sender, folderId) =>
        {
            var folder = _folderViewModels.FirstOrDefault(vm => vm.FolderId == folderId);
            if (folder is not null && !FolderOpener.TryOpen(folder.LocalPath))
                Folders_OpenLocalFailedInLocalizationResources(sender, folderId);
        };
    }
}
