namespace VellaTor.Launcher.Cross.Services.ShellActions;

/// <summary>Rules of a send started from the file manager's menu.</summary>
internal static class ShellSendFlow
{
    /// <summary>
    /// The verdict from the settled event (<paramref name="sent"/>, null when none came) and how the
    /// wait ended: a settled event decides; without one, a send that may have committed is
    /// unconfirmed and anything else produced no result.
    /// </summary>
    public static ShellSendVerdict Classify(bool? sent, ManualSendEnd end) => sent switch
    {
        true => ShellSendVerdict.Sent,
        false => ShellSendVerdict.NotSent,
        null => end == ManualSendEnd.Unconfirmed ? ShellSendVerdict.Unconfirmed : ShellSendVerdict.NoResult,
    };

    /// <summary>
    /// True when the composer holds exactly the files the menu handed over and nothing else, so
    /// clearing it drops only what the menu brought.
    /// </summary>
    public static bool HoldsOnly(IReadOnlyList<string> selectedPaths, IReadOnlyList<string> menuPaths)
    {
        if (selectedPaths.Count == 0 || menuPaths.Count == 0) return false;
        var comparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal;
        var menu = new HashSet<string>(menuPaths.Select(Normalize), comparer);
        var held = new HashSet<string>(selectedPaths.Select(Normalize), comparer);
        return held.SetEquals(menu);
    }

    private static string Normalize(string path)
    {
        try { return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }
}
