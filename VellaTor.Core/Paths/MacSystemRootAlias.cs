namespace VellaTor.Core.Paths;

/// <summary>
/// On macOS /var, /tmp and /etc are links into /private, so one directory has two spellings.
/// Paths are compared in the resolved /private form.
/// </summary>
public static class MacSystemRootAlias
{
    private static readonly string[] Aliased = ["/var", "/tmp", "/etc"];

    public static string Normalize(string fullPath)
    {
        if (!OperatingSystem.IsMacOS()) return fullPath;
        foreach (var alias in Aliased)
        {
            if (fullPath == alias || fullPath.StartsWith(alias + "/", StringComparison.Ordinal))
                return "/private" + fullPath;
        }
        return fullPath;
    }
}
