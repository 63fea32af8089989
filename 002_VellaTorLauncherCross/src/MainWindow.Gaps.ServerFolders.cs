namespace VellaTor.Launcher.Cross;

// Paths of folders that live on a server agent.
public partial class MainWindow
{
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
