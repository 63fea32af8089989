namespace VellaTor.Launcher.Cross.Services;

/// <summary>What a "Start syncing" refusal tells the user and telemetry, and when identity is checked again.</summary>
internal static class SyncStartGate
{
    /// <summary>An explicit start re-runs the device identity check only when the stored verdict cannot be used.</summary>
    internal static bool ShouldRevalidateIdentity(bool storedVerdictUsable) => !storedVerdictUsable;

    internal static string MessageKey(SyncStartRefusal refusal) => refusal switch
    {
        SyncStartRefusal.NoFolders => "Members_Empty_Body",
        SyncStartRefusal.NoLiveFolders => "Main_NoLiveFolderYet",
        SyncStartRefusal.ServerUrlMissing => "Main_ServerUrlInvalidConfigure",
        SyncStartRefusal.ServerUrlInvalid => "Main_ServerUrlInvalidCheckSettings",
        SyncStartRefusal.NoSession => "Main_SessionExpiredSignInAgain",
        _ => "SyncStart_Refused_" + refusal,
    };

    /// <summary>One telemetry fingerprint per refusal, e.g. "sync-start-refused-no-live-folders".</summary>
    internal static string Fingerprint(SyncStartRefusal refusal) =>
        "sync-start-refused-" + string.Concat(refusal.ToString().Select((c, i) =>
            char.IsUpper(c) && i > 0 ? "-" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));
}
