namespace VellaTor.Launcher.Cross.Models;

public static class FolderRoles
{
    /// <summary>A writer or an admin holds the folder as an editor; everyone else reads.</summary>
    public static bool IsEditorGrant(bool isWriter, bool isAdmin) => isWriter || isAdmin;
}
