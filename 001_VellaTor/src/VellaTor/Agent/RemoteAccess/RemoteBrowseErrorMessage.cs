/*
 * Maps an exception from a remote browse to a fixed user-facing message, with macOS-specific
 * advice for permission errors. The checks run from most to least specific.
 * DirectoryNotFoundException and FileNotFoundException derive from IOException, so they must be
 * tested before the general IOException case.
 */
using VellaTor.Core.RemoteAccess;

namespace VellaTor.Agent.RemoteAccess;

internal static class RemoteBrowseErrorMessage
{
    public static string For(Exception error, bool isMacOS)
    {
        if (ApprovedBrowseRoots.IsPermissionDenied(error))
        {
            return isMacOS
                ? "macOS denied access to this folder. In System Settings → Privacy & Security → Files and Folders, allow Pelverel to access it."
                : "The operating system denied access to this folder. Update the folder permissions and try again.";
        }

        if (error is DirectoryNotFoundException or FileNotFoundException)
        {
            return "This approved folder or file no longer exists. Update the approved folders in Pelverel Settings.";
        }

        if (error is IOException)
        {
            return "The device could not read this folder or file. Check that it is available and try again.";
        }

        // Any other exception, including non-IO ones, gets a generic message with no details.
        return "The device could not complete the request.";
    }
}
