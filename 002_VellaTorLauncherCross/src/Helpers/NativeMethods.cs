using VellaTor.Launcher.Cross.Controls;

namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>Desktop-shell services the drop and backup paths use.</summary>
internal static class NativeMethods
{
    // Long enough for the "preparing" status to be seen before the picker work starts.
    private static readonly TimeSpan UploadCompletionFeedbackDelay = TimeSpan.FromMilliseconds(400);

    internal static TimeSpan GetUploadCompletionFeedbackDelay() => UploadCompletionFeedbackDelay;

    /// <summary>Shows a folder in the system file manager, or opens a file with its default app.</summary>
    internal static bool OpenShellTarget(string path) =>
        System.IO.Directory.Exists(path) ? FolderOpener.TryOpen(path) : FolderOpener.TryOpenFile(path);
}
