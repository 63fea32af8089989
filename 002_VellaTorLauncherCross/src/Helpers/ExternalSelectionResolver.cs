using System.IO;

namespace VellaTor.Launcher.Cross.Helpers;

/// <summary>Turns a path the user picked or dropped into the file that is actually uploaded.</summary>
internal static class ExternalSelectionResolver
{
    /// <summary>
    /// The full path, with a symbolic link followed to its final target so the upload reads the
    /// real file; a path that cannot be resolved is returned as given.
    /// </summary>
    internal static string ResolveForUpload(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            var info = new FileInfo(full);
            if (info.LinkTarget is null) return full;
            return info.ResolveLinkTarget(returnFinalTarget: true)?.FullName ?? full;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return path;
        }
    }
}
