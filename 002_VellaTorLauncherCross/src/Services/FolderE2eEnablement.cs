namespace VellaTor.Launcher.Cross.Services;

/// <summary>Whether this device should turn on end-to-end encryption for a folder now.</summary>
internal static class FolderE2eEnablement
{
    internal enum EnableDecision
    {
        AttemptEnable,
        // The server already has it on.
        TreatAsEnabled,
        NotOwner,
        DevicesWithoutE2e,
        NoFolderKey,
    }

    /// <summary>
    /// Already on wins; otherwise only the owner enables, and only when every device supports
    /// encryption and this device holds the folder key.
    /// </summary>
    internal static EnableDecision DecideEnableAttempt(bool isOwner, bool e2eEnabled, bool allDevicesSupportE2e, bool hasFolderKey)
    {
        if (e2eEnabled) return EnableDecision.TreatAsEnabled;
        if (!isOwner) return EnableDecision.NotOwner;
        if (!allDevicesSupportE2e) return EnableDecision.DevicesWithoutE2e;
        return hasFolderKey ? EnableDecision.AttemptEnable : EnableDecision.NoFolderKey;
    }
}
