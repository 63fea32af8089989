namespace VellaTor.Launcher.Cross;

/// <summary>The folder profile picker this sign-in attempt opened, if any.</summary>
public partial class MainWindow
{
    private DeviceFolderProfileDialog? _openFolderProfileDialog;
}
