using System.Text.Json;

namespace VellaTor.Core.FolderLifecycle;

/// <summary>
/// The connection context persisted beside a folder's local cache: which account the cache was
/// built for and its connection generation, which advances on every re-enrolment.
/// </summary>
public sealed record LocalConnectionContext(long Generation, string? UserId, string? FolderId, DateTimeOffset? UpdatedAtUtc)
{
    public const string FileName = "connection-context.json";

    /// <summary>The context persisted under <paramref name="cachePath"/>, or null when none is (or it is unreadable).</summary>
    public static LocalConnectionContext? Persisted(string? cachePath)
    {
        if (string.IsNullOrWhiteSpace(cachePath))
            return null;
        var path = Path.Combine(cachePath, FileName);
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024)
                return null;
            var context = JsonSerializer.Deserialize<LocalConnectionContext>(File.ReadAllBytes(path), JsonSerializerOptions.Web);
            return context is { Generation: > 0 } ? context : null;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public static long? GenerationValue(LocalConnectionContext? context) => context?.Generation;
}
