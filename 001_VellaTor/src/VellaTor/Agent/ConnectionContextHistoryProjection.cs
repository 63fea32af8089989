using System.Text.Json;
using VellaTor.Core.FolderLifecycle;

namespace VellaTor.Agent;

/// <summary>
/// The history of connection contexts a folder's cache was bound to: one JSON line per
/// generation in connection-context-history.jsonl beside the cache. The current context is
/// appended only when it belongs to the signed-in account, and only once per generation.
/// </summary>
internal sealed class ConnectionContextHistoryProjection(string? cachePath, string? sessionUserId)
{
    public const string FileName = "connection-context-history.jsonl";

    public async Task AppendCurrentIfSessionIdentityMatchesAsync(CancellationToken cancellationToken)
    {
        var current = LocalConnectionContext.Persisted(cachePath);
        if (current is null || string.IsNullOrWhiteSpace(sessionUserId)
            || !string.Equals(current.UserId, sessionUserId, StringComparison.Ordinal))
            return;
        var path = Path.Combine(cachePath!, FileName);
        if (File.Exists(path))
        {
            foreach (var line in await File.ReadAllLinesAsync(path, cancellationToken))
                if (line.Length > 0 && JsonSerializer.Deserialize<LocalConnectionContext>(line, JsonSerializerOptions.Web)?.Generation == current.Generation)
                    return;
        }
        await File.AppendAllTextAsync(path, JsonSerializer.Serialize(current, JsonSerializerOptions.Web) + "\n", cancellationToken);
    }
}
