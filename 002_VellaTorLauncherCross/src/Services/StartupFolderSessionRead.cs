namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// What reading one folder's agent session at startup gave: the shared account session (null when
/// none could be had), the session written for the folder's agent (null when none was written),
/// whether the folder rejoins, and whether the folder's path refused access.
/// </summary>
internal sealed record StartupFolderSessionRead(
    AgentAuthSessionFile? Session,
    AgentAuthSessionFile? Written,
    bool Rejoin,
    bool PermissionBlocked = false);
