using VellaTor.Core.Localization;
using VellaTor.Launcher.Cross.Models;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

// The text of the join preview card: which folder, from whom, and the access it gives or already gives.
public partial class MainWindow
{
    private sealed record JoinPreviewView(string Folder, string From, string? Role);

    private static class JoinPreviewPresentation
    {
        /// <summary>This account's role in the folder when it is already listed here; null otherwise.</summary>
        public static FolderRole? ExistingRole(IEnumerable<FolderViewModel> folders, string? folderId)
        {
            if (string.IsNullOrWhiteSpace(folderId)) return null;
            var folder = folders.FirstOrDefault(vm => string.Equals(vm.FolderId, folderId, StringComparison.OrdinalIgnoreCase));
            if (folder is null) return null;
            return folder.IsOwner ? FolderRole.Owner : folder.MyRole == FolderRole.Unknown ? null : folder.MyRole;
        }

        /// <summary>An existing role wins over the role the invite offers; no role gives no line.</summary>
        public static JoinPreviewView For(InvitePreviewResponse preview, ResolveInviteResponse resolved, FolderRole? existingRole)
        {
            var folder = FirstText(preview.FolderDisplayName, resolved.FolderName) ?? Loc.T("Main_SharedFolderDefault");
            var from = FirstText(resolved.InvitedBy, preview.CreatedByDeviceName, resolved.CreatedByDeviceName) ?? string.Empty;
            var role = existingRole is { } existing
                ? Loc.TF("Folders_YourRole", Loc.T(ContactFolderVocabulary.RoleResourceKey(existing)))
                : string.IsNullOrWhiteSpace(resolved.Role)
                    ? null
                    : Loc.TF("InviteDialog_Role", MemberViewModel.RoleDisplayLabel(resolved.Role));
            return new JoinPreviewView(folder, from, role);
        }

        private static string? FirstText(params string?[] values) =>
            values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim();
    }
}
