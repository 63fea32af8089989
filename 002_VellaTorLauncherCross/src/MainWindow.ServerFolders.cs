namespace VellaTor.Launcher.Cross;

// Paths of folders that live on a server agent, and whether a relay-listed folder is still live.
public partial class MainWindow
{
    /// <summary>How long after a device last synced a folder the relay's offer of it still counts as live.</summary>
    private static readonly TimeSpan FolderPickupWindow = TimeSpan.FromDays(30);

    /// <summary>A folder some device synced within the pickup window (or whose last sync the relay does not say).</summary>
    private static bool IsFolderPickupCurrent(DateTimeOffset? lastSeenAt) =>
        lastSeenAt is not { } seen || DateTimeOffset.UtcNow - seen <= FolderPickupWindow;

    /// <summary>
    /// The canonical remote path: '/' separators, no repeated or trailing separator, and one
    /// leading '/' ("docs\\team//" gives "/docs/team"); blank stays blank (the agent's root list).
    /// </summary>
    private static string NormalizeVirtualPath(string? virtualPath)
    {
        var parts = (virtualPath ?? string.Empty).Trim().Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? string.Empty : "/" + string.Join('/', parts);
    }
}
