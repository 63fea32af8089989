namespace VellaTor.Launcher.Cross.Widgets;

// MainWindow.AgentStartAndWindowLifecycle.cs imports this with `using static`; it uses none of its members yet.
public static class FolderIconHelper
{
}
