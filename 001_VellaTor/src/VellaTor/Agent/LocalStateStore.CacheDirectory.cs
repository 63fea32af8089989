namespace VellaTor.Agent;

internal sealed partial class LocalStateStore
{
    /// <summary>The directory of the cache database, where per-folder journals live beside it.</summary>
    internal string CacheDirectory => Path.GetDirectoryName(Path.GetFullPath(_dbPath)) ?? ".";
}
