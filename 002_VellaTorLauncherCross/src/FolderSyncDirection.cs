namespace VellaTor.Launcher.Cross;

/// <summary>Which way a folder's content flows on this device.</summary>
public enum FolderSyncDirection
{
    Unknown,
    // Intended for this device, with no live folder yet.
    IntendedOnly,
    Receives,
    Sends,
}
