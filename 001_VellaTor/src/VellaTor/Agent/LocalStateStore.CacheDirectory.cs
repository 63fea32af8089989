namespace VellaTor.Agent;

internal sealed partial class LocalStateStore
{
    private readonly string? _cacheDirectory;

    /// <summary>A store whose per-folder journals live in the given cache directory rather than beside the database.</summary>
    public LocalStateStore(string dbPath, string cacheDirectory) : this(dbPath) => _cacheDirectory = Path.GetFullPath(cacheDirectory);

    /// <summary>The directory of the cache database, where per-folder journals live beside it.</summary>
    internal string CacheDirectory => _cacheDirectory ?? Path.GetDirectoryName(Path.GetFullPath(_dbPath)) ?? ".";
}
