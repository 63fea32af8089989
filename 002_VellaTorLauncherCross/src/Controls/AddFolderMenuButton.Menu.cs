using Avalonia.Controls;

namespace VellaTor.Launcher.Cross.Controls;

public partial class AddFolderMenuButton
{
    internal const string LocalItemAutomationId = "AddFolder_Menu_Local";
    internal const string ServerItemAutomationId = "AddFolder_Menu_Server";

    /// <summary>The menu on screen; null when closed.</summary>
    internal MenuFlyout? OpenMenu { get; private set; }
}
