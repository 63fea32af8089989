namespace VellaTor.Core.Paths;

/// <summary>Machine-local directories of the agent (outside any synced folder).</summary>
/// <param name="StateRoot">Per-machine agent state.</param>
/// <param name="DiagnosticsDirectory">Local diagnostics output.</param>
public sealed record CorePlatformPaths(string StateRoot, ProductDirectory DiagnosticsDirectory)
{
    /// <summary>Resolves the directories under the local data root (see <see cref="CoreProductConstants.LocalData"/>).</summary>
    public static CorePlatformPaths Create()
    {
        var root = CoreProductConstants.LocalData.AppPaths().RootPath;
        return new CorePlatformPaths(Path.Combine(root, "state"), new ProductDirectory(Path.Combine(root, "diagnostics")));
    }
}
