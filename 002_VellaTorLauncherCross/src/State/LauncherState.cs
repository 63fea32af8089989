namespace VellaTor.Launcher.Cross.State;

// Launcher-wide state kinds that MainWindow.FolderSeedAndDeviceRefresh.cs names unqualified (`using static`).
public static class LauncherState
{
    /// <summary>Whether a folder's owner binding is this account's.</summary>
    internal enum FolderOwnerBindingState
    {
        Current,
        Mismatched,
    }
}
