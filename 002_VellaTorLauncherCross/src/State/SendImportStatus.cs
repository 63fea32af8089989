namespace VellaTor.Launcher.Cross.State;

/// <summary>Where one picked file of a send stands.</summary>
public enum SendImportStatus
{
    /// <summary>Picked and checked; it will be sent.</summary>
    Ready,
    FailedBeforeUpload,
    Rejected,
}
