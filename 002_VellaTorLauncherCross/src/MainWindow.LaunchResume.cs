namespace VellaTor.Launcher.Cross;

public partial class MainWindow
{
    // Resumes the persisted folders' agents (the serialized startup path); true once they are
    // adopted. The launch path carries no passphrase.
    private Task<bool> ResumePersistedSyncOnLaunchAsync(bool forceSessionRefresh)
        => StartFoldersAndResumeAgentsAsync(string.Empty, forceSessionRefresh);
}
