namespace VellaTor.Launcher.Cross.Services;

/// <summary>Whether this account's standing in a folder (owner or not) is known yet.</summary>
public enum FolderManagementAvailability
{
    Checking,
    Unavailable,
    Owner,
    NonOwner,
}

/// <summary>
/// Which folder actions this device may offer right now, from the folder's actual and intended
/// state: stop syncing here, clean up the local copy, manage own devices or people, leave, or
/// reset/delete the folder for everyone (owner only).
/// </summary>
public sealed record FolderActionPolicyResult(
    FolderManagementAvailability ManagementAvailability,
    bool CanStopHere,
    bool CanCleanUpLocally,
    bool CanManageOwnDevices,
    bool CanManagePeople,
    bool CanLeave,
    bool CanResetEveryone,
    bool CanDeleteEveryone);
