using System.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>What the launcher hands an agent started for remote access or folder browsing.</summary>
internal sealed partial class RemoteAccessService
{
    /// <summary>
    /// Puts the device id, the bearer and the session file the agent reads again on every use into
    /// its environment. <paramref name="shareSessionSource"/>, when given, is the session file handed
    /// over instead of <paramref name="sessionFilePath"/>. Blank values are removed, not inherited.
    /// </summary>
    public static void ConfigureListenerEnvironment(ProcessStartInfo startInfo, string? deviceId, string? token,
        string? sessionFilePath, string? shareSessionSource)
    {
        Set(startInfo, "VELLATOR_DEVICE_ID", deviceId);
        Set(startInfo, "VELLATOR_TOKEN", token);
        Set(startInfo, "VELLATOR_SESSION_FILE", string.IsNullOrWhiteSpace(shareSessionSource) ? sessionFilePath : shareSessionSource);
    }

    private static void Set(ProcessStartInfo startInfo, string name, string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            startInfo.Environment.Remove(name);
        else
            startInfo.Environment[name] = value.Trim();
    }
}
