using VellaTor.Core.Diagnostics;

namespace VellaTor.Agent.RemoteAccess;

/// <summary>
/// One coded notice per cause and folder when remote browse refuses a folder (paused, not synced
/// here, root parked, access removed, overlapping roots) or cannot open a file in it, so the
/// operator sees why without a line per request.
/// </summary>
internal static class BrowseRefusalNotice
{
    private static readonly HashSet<string> Reported = new(StringComparer.Ordinal);

    public static void Once(string cause, string folderId)
        => Report("refused", cause, folderId, $"Remote browse refused folder {folderId}: {cause}.");

    public static void OpenFailedOnce(string cause, string folderId)
        => Report("open-failed", cause, folderId, $"Remote browse could not open a file in folder {folderId}: {cause}.");

    private static void Report(string kind, string cause, string folderId, string message)
    {
        lock (Reported)
        {
            if (!Reported.Add(kind + "\n" + cause + "\n" + folderId)) return;
        }
        Console.WriteLine("[browse] " + message);
        Telemetry.CaptureNotice(message, "remote-browse", "browse-" + kind + "-" + cause);
    }
}
