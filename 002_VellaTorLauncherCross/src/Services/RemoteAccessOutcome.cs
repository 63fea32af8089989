namespace VellaTor.Launcher.Cross.Services;

/// <summary>How asking for a remote access viewer ended.</summary>
public enum RemoteAccessOutcome
{
    Failed,
    Opened,
    OpenedExisting,
    AlreadyRunning,
}
