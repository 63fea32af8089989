namespace VellaTor.Launcher.Cross.Services;

/// <summary>What a folder-binding refusal tells the user and the diagnostic log.</summary>
internal static class FolderServiceBindingRefusalText
{
    /// <summary>The message key for a path refused while adding a folder; null when the path passed.</summary>
    internal static string? FolderAddPreBindRefusal(FolderServiceBindingRefusal refusal) =>
        refusal == FolderServiceBindingRefusal.None ? null : "FolderBinding_Refused_" + refusal;

    /// <summary>The toast key for a refused bind; a refusal without its own text reads as "could not create".</summary>
    internal static string ToastKey(FolderServiceBindingRefusal refusal) =>
        refusal == FolderServiceBindingRefusal.None ? "Main_CouldNotCreateFolder" : "FolderBinding_Refused_" + refusal;

    internal static string UnsafePathLogReason(string messageKey) =>
        $"local path refused before binding ({messageKey})";

    internal static string BindRefusalLogReason(string localPath, string folderId, FolderServiceBindingRefusal refusal) =>
        $"could not bind '{localPath}' to folder {folderId}: {refusal}";
}
