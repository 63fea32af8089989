using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// Classifies an environment-caused launcher startup failure so the console exit path can
/// leave a transcript that names the cause.
/// </summary>
internal static class StartupFailureExit
{
    // EX_SOFTWARE, so scripts can classify this failure.
    internal const int IncompleteInstall = 70;

    // Deliberately mentions only what end users can act on.
    internal const string IncompleteInstallMessage =
        "Pelverel could not start because part of the app is missing. " +
        "Please download and install Pelverel again.";

    /// <summary>
    /// <paramref name="showAlert"/> delivers the message; <paramref name="markExpectedExit"/>
    /// marks the exit as expected.
    /// </summary>
    internal static bool TryHandle(
        Exception? ex,
        Action<string> showAlert,
        Action markExpectedExit,
        out int exitCode)
    {
        // Zero is left in place whenever the failure is not one handled here.
        exitCode = 0;

        if (!LauncherDependencySelfCheck.IsMissingBundledUiLibrary(ex))
        {
            return false;
        }

        // The message is delivered before the exit is marked expected.
        showAlert(IncompleteInstallMessage);
        markExpectedExit();
        // 70 is returned only for a missing bundled UI library.
        exitCode = IncompleteInstall;
        return true;
    }
}
