namespace VellaTor.Launcher.Cross.Services;

/// <summary>macOS notification centre bridge: the route a notification opens when clicked.</summary>
internal static partial class MacNativeNotifier
{
    // The shell's pages; a notification can only open one of these.
    private static readonly HashSet<string> KnownRoutes = new(StringComparer.Ordinal)
    {
        "home", "send", "transfers", "folders", "people", "devices", "settings",
    };

    /// <summary>Trimmed and lower-cased; anything that is not a shell page opens Transfers.</summary>
    internal static string NormalizeRoute(string? route)
    {
        var value = (route ?? string.Empty).Trim().ToLowerInvariant();
        return KnownRoutes.Contains(value) ? value : "transfers";
    }
}
