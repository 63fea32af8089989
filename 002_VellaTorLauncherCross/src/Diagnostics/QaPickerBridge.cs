using System.Collections.Concurrent;
using System.Text.Json;

namespace VellaTor.Launcher.Cross.Diagnostics;

/// <summary>
/// Picks queued through the QA control channel (POST /qa/pick) that stand in for the native file
/// and folder pickers, which a headless automation run cannot answer. Each open picker takes the
/// oldest queued pick of its kind; with none queued the real picker opens.
/// </summary>
internal static class QaPickerBridge
{
    internal enum PickKind { Folder, File }

    private static readonly ConcurrentQueue<IReadOnlyList<string>> Folders = new();
    private static readonly ConcurrentQueue<IReadOnlyList<string>> Files = new();

    private static ConcurrentQueue<IReadOnlyList<string>> QueueOf(PickKind kind) =>
        kind == PickKind.Folder ? Folders : Files;

    /// <summary>Reads <c>{"kind":"folder"|"file","path":"..."}</c> or <c>{"kind":"file","paths":[...]}</c>.
    /// Every path must be absolute.</summary>
    internal static bool TryParseRequest(string body, out PickKind kind, out IReadOnlyList<string> paths, out string? error)
    {
        kind = PickKind.File;
        paths = [];
        try
        {
            using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
            var root = doc.RootElement;
            var kindText = root.TryGetProperty("kind", out var k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
            switch (kindText?.ToLowerInvariant())
            {
                case "folder": kind = PickKind.Folder; break;
                case "file": kind = PickKind.File; break;
                default: error = "kind must be \"folder\" or \"file\""; return false;
            }
            var list = new List<string>();
            if (root.TryGetProperty("paths", out var many) && many.ValueKind == JsonValueKind.Array)
                list.AddRange(many.EnumerateArray().Where(p => p.ValueKind == JsonValueKind.String).Select(p => p.GetString()!));
            else if (root.TryGetProperty("path", out var one) && one.ValueKind == JsonValueKind.String)
                list.Add(one.GetString()!);
            if (list.Count == 0 || list.Any(p => string.IsNullOrWhiteSpace(p) || !Path.IsPathFullyQualified(p)))
            {
                error = "path or paths must hold absolute paths";
                return false;
            }
            if (kind == PickKind.Folder && list.Count > 1)
            {
                error = "a folder pick takes one path";
                return false;
            }
            paths = list;
            error = null;
            return true;
        }
        catch (JsonException ex)
        {
            error = "invalid JSON: " + ex.Message;
            return false;
        }
    }

    internal static void Enqueue(PickKind kind, string path) => QueueOf(kind).Enqueue([path]);

    /// <summary>Queues one multi-file selection, kept in its order.</summary>
    internal static void EnqueueFiles(IReadOnlyList<string> paths) => Files.Enqueue(paths.ToArray());

    /// <summary>Takes the oldest pick of <paramref name="kind"/>; of a multi-file selection, its first file.</summary>
    internal static bool TryDequeue(PickKind kind, out string path)
    {
        path = string.Empty;
        if (!QueueOf(kind).TryDequeue(out var pick)) return false;
        path = pick[0];
        return true;
    }

    /// <summary>Takes the oldest queued file selection, one file or several.</summary>
    internal static bool TryDequeueFiles(out IReadOnlyList<string> paths)
    {
        if (Files.TryDequeue(out var pick))
        {
            paths = pick;
            return true;
        }
        paths = [];
        return false;
    }
}
