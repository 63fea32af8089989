using Avalonia.Controls;

namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // The scope overlay's first picker: the list choosing who the folder reaches.
    private Control PrimaryFolderPicker => FolderScopeContactList;
}
