using System.Text.Json;
using VellaTor.Core.Paths;

namespace VellaTor.Agent;

/// <summary>
/// Keeps secret-bearing profile locations out of sync in both directions: credential stores in
/// the user's home (.ssh, .gnupg, cloud CLIs, keyrings, keychains) and the product's own hidden
/// home directory, wherever a synced folder happens to contain them (a folder placed inside one
/// on purpose is left alone; see TryGetReason). Inbound mutations
/// (allowUtilityOwnership false) are also refused inside the folder's own service directory,
/// which only the agent itself may write; outbound staging reads from it and passes true.
/// </summary>
internal sealed class ProfileSyncExclusion
{
    private static readonly string[] HomeSecretDirectories =
    [
        ".ssh", ".gnupg", ".aws", ".azure", ".kube", ".docker", ".password-store",
        ".config/gcloud", ".local/share/keyrings", "Library/Keychains", "Library/Cookies",
    ];

    private static readonly string[] ServiceDirectoryNames = [".pelverel", ".vellator"];

    private static readonly AsyncLocal<Dictionary<(string Path, string Root, bool Allow), string?>?> ScopeCache = new();

    private readonly IReadOnlyList<(string Path, string Reason)> _protected;
    private readonly Lazy<HashSet<string>> _protectedIdentities;

    public ProfileSyncExclusion(IEnumerable<(string Path, string Reason)> protectedLocations)
    {
        _protected = protectedLocations
            .Where(location => !string.IsNullOrWhiteSpace(location.Path))
            .Select(location => (Path.TrimEndingDirectorySeparator(Path.GetFullPath(location.Path)), location.Reason))
            .ToList();
        _protectedIdentities = new(() => _protected
            .Where(location => Directory.Exists(location.Path))
            .Select(location => TryCaptureIdentity(location.Path))
            .OfType<string>()
            .ToHashSet(StringComparer.Ordinal));
    }

    /// <summary>The exclusion for this user's profile and this product's data directories.</summary>
    public static ProfileSyncExclusion Current { get; } = new(DefaultLocations());

    /// <summary>
    /// Caches verdicts for the current async flow until disposed, so a scan that asks about every
    /// file of a tree resolves each path once.
    /// </summary>
    public IDisposable BeginEvaluationScope()
    {
        var previous = ScopeCache.Value;
        ScopeCache.Value = previous ?? new();
        return new Scope(() => ScopeCache.Value = previous);
    }

    /// <summary>
    /// True with a "profile:..." reason when the path is, or lies inside, a protected location
    /// that the synced folder contains. A location that contains the synced folder itself does
    /// not exclude the whole folder.
    /// </summary>
    public bool TryGetReason(string fullPath, string rootFolder, out string reason, bool allowUtilityOwnership = false)
    {
        var key = (fullPath, rootFolder, allowUtilityOwnership);
        var cache = ScopeCache.Value;
        if (cache is null || !cache.TryGetValue(key, out var cached))
        {
            cached = Evaluate(Path.GetFullPath(fullPath), Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootFolder)), allowUtilityOwnership);
            if (cache is not null) cache[key] = cached;
        }
        reason = cached ?? string.Empty;
        return cached is not null;
    }

    /// <summary>
    /// True when an inbound write would land in a protected location: the directory (by identity,
    /// so a bind mount or alias is caught too) or the target path.
    /// </summary>
    public bool IsProtectedDirectoryIdentity(string directoryIdentity, string absoluteDirectory, string absoluteTarget)
        => _protectedIdentities.Value.Contains(directoryIdentity)
           || MatchProtected(Path.GetFullPath(absoluteDirectory), null) is not null
           || MatchProtected(Path.GetFullPath(absoluteTarget), null) is not null;

    /// <summary>
    /// True when the payload is an account session (a JSON object carrying both an access and a
    /// refresh token), which must never be published into a profile location.
    /// </summary>
    public static bool IsAccountSessionPayload(Stream payload)
    {
        const int Limit = 64 * 1024;
        var buffer = new byte[Limit];
        var read = payload.ReadAtLeast(buffer, Limit, throwOnEndOfStream: false);
        if (read == Limit) return false;
        try
        {
            using var document = JsonDocument.Parse(buffer.AsMemory(0, read));
            if (document.RootElement.ValueKind != JsonValueKind.Object) return false;
            var names = document.RootElement.EnumerateObject().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            return names.Contains("AccessToken") && names.Contains("RefreshToken");
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private string? Evaluate(string fullPath, string rootFolder, bool allowUtilityOwnership)
    {
        if (MatchProtected(fullPath, rootFolder) is { } reason) return reason;
        if (allowUtilityOwnership) return null;
        var relative = Path.GetRelativePath(rootFolder, fullPath).Replace('\\', '/');
        var first = relative.Split('/')[0];
        return ServiceDirectoryNames.Contains(first, StringComparer.OrdinalIgnoreCase) ? "profile:service-directory" : null;
    }

    private string? MatchProtected(string fullPath, string? rootFolder)
    {
        foreach (var (path, reason) in _protected)
        {
            if (IsSameOrInside(fullPath, path) && (rootFolder is null || !IsSameOrInside(rootFolder, path)))
                return reason;
        }
        return null;
    }

    private static bool IsSameOrInside(string path, string container)
    {
        var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        return string.Equals(path, container, comparison)
            || path.StartsWith(container + Path.DirectorySeparatorChar, comparison);
    }

    private static IEnumerable<(string Path, string Reason)> DefaultLocations()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(home))
        {
            foreach (var directory in HomeSecretDirectories)
                yield return (Path.Combine(home, directory.Replace('/', Path.DirectorySeparatorChar)), "profile:" + directory);
            yield return (ProductAppDataPaths.ResolveHomeDirectory(home), "profile:product-home");
        }
    }

    private static string? TryCaptureIdentity(string directory)
    {
        try
        {
            return RootedInboundMutation.CaptureRootIdentity(directory);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return null;
        }
    }

    private sealed class Scope(Action end) : IDisposable
    {
        private Action? _end = end;
        public void Dispose() => Interlocked.Exchange(ref _end, null)?.Invoke();
    }
}
