using VellaTor.Core.Diagnostics;

namespace Pelverel.Agent;

internal static partial class E2ePolicyState
{
    /// <summary>
    /// A latch marker whose state cannot be known yet (a path component is a cloud placeholder
    /// still being materialized) fails closed like an unreadable one: the folder is treated as
    /// latched until the marker can be read. The notice goes out once per process.
    /// </summary>
    private static bool UnknownMarkerLatches(string markerPath, string folderId)
    {
        Console.WriteLine("[sync][E2E] downgrade latch marker is not materialized yet "
            + $"folder={folderId}; treated as latched until it can be read");
        if (Interlocked.Exchange(ref _latchMarkerUnknownReported, 1) == 0)
        {
            Telemetry.CaptureNotice(
                $"Folder {folderId}: the end-to-end encryption latch marker is not available locally yet; "
                + "the folder is treated as encrypted until it can be read.",
                category: "agent-sync",
                tags: new[] { "e2e-latch-marker-unknown" });
        }
        return true;
    }
}
