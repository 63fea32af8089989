namespace VellaTor.Core.Paths;

/// <summary>
/// Where product data lives under an application-data folder or a home directory. The product
/// namespace is "VellaTor"; an install that only has the earlier shared "Pelverel" namespace keeps
/// using it, so existing data stays visible.
/// </summary>
public static class ProductAppDataPaths
{
    public const string ProductFolderName = "VellaTor";
    public const string LegacyProductFolderName = "Pelverel";

    public static string ResolveProductDataPath(string baseDirectory, params string[] segments)
    {
        var product = Path.Combine(baseDirectory, ProductFolderName);
        var legacy = Path.Combine(baseDirectory, LegacyProductFolderName);
        var root = !Directory.Exists(product) && Directory.Exists(legacy) ? legacy : product;
        return segments.Length == 0 ? root : Path.Combine([root, .. segments]);
    }

    /// <summary>The product's hidden directory in a user's home (".vellator", or an existing ".pelverel").</summary>
    public static string ResolveHomeDirectory(string userProfile)
    {
        var product = Path.Combine(userProfile, ".vellator");
        var legacy = Path.Combine(userProfile, ".pelverel");
        return !Directory.Exists(product) && Directory.Exists(legacy) ? legacy : product;
    }
}
