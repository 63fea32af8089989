namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Where this device's shared-folder browse listener stands, for the settings readout: its phase,
/// the browse roots it was started for, and why it failed when it did.
/// </summary>
public readonly record struct RemoteBrowseListenerStatus(
    RemoteBrowseListenerPhase Phase,
    string? BrowseRoots,
    string? FailureCode = null);
