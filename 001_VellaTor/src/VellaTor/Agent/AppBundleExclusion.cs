namespace VellaTor.Agent;

/// <summary>
/// macOS packages (applications, frameworks, plug-in bundles, photo libraries) are directories
/// that must stay whole: syncing their inner files one by one breaks their signatures and
/// databases, so anything inside one is excluded.
/// </summary>
internal static class AppBundleExclusion
{
    private static readonly string[] PackageExtensions = [".app", ".framework", ".bundle", ".plugin", ".photoslibrary"];

    public static bool TryGetReason(string relativePath, out string reason)
    {
        foreach (var segment in relativePath.Split('/', '\\'))
        {
            var extension = Path.GetExtension(segment);
            if (extension.Length > 0 && PackageExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase))
            {
                reason = "app-bundle" + extension.ToLowerInvariant();
                return true;
            }
        }
        reason = string.Empty;
        return false;
    }
}
