using VellaTor.Launcher.Cross.Diagnostics;

namespace VellaTor.Launcher.Cross.Services;

internal static partial class IsolatedClipboardBackend
{
    /// <summary>
    /// Replaces the isolated clipboard's text (write to a temp file, then one rename, so a reader
    /// never sees half a value). appWritten records the text as this app's own write. False when
    /// isolation is off or the file cannot be written.
    /// </summary>
    internal static bool TrySetText(string text, bool appWritten = false)
    {
        if (TextPath is not { } path)
            return false;
        AnnounceOnce();
        lock (Gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temp = path + ".tmp";
                File.WriteAllText(temp, text);
                File.Move(temp, path, overwrite: true);
                _appWrittenText = appWritten ? text : null;
                return true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagLog.Warn("CLIP", "isolated clipboard write failed: " + ex.GetType().Name);
                return false;
            }
        }
    }

    /// <summary>
    /// The isolated clipboard's text, or null when isolation is off, nothing was written yet or
    /// the file cannot be read.
    /// </summary>
    internal static string? TryGetText()
    {
        if (TextPath is not { } path)
            return null;
        AnnounceOnce();
        lock (Gate)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                DiagLog.Warn("CLIP", "isolated clipboard read failed: " + ex.GetType().Name);
                return null;
            }
        }
    }
}
