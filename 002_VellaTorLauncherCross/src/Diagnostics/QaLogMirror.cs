namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Mirrors log lines verbatim into the QA profile's own file while a QA control port is set on an
/// isolated profile, so a post-repro QA upload carries them even when no window has opened yet.
/// Without QA control it writes nothing.
/// </summary>
internal static class QaLogMirror
{
    private static readonly object Gate = new();

    internal static void Write(string text)
    {
        if (LauncherRuntimeOptions.QaControlPort is null || !LauncherRuntimeOptions.HasIsolatedQaStorage) return;
        try
        {
            var path = LauncherRuntimeOptions.GetVellaTorPath("launcher-user.log");
            lock (Gate)
                BoundedLogWriter.Append(path, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {text}{Environment.NewLine}");
        }
        catch (IOException) { } // why: a mirror line must never break the log it copies
        catch (UnauthorizedAccessException) { }
    }
}
