namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    /// <summary>Body of PATCH /folders/{id}: the new display name.</summary>
    private sealed record FolderRenameRequest(string Name);
}
