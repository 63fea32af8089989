using System.Text.Json;
using VellaTor.Launcher.Cross.Services;

namespace VellaTor.Launcher.Cross;

/// <summary>
/// The last sent-transfer list the relay returned, per relay, account and device, so Transfers can
/// still show sent rows while the relay does not answer. Replaced whole on each accepted load.
/// </summary>
internal static class SentHistoryLocalStore
{
    private const int MaxRowsPerOwner = 200;
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static Dictionary<string, List<ManualTransferDto>>? _cache;
    private static long _version;

    internal static string? PathOverride { get; set; }

    private static string FilePath =>
        PathOverride ?? LauncherRuntimeOptions.GetVellaTorPath("sent-history-local.json");

    /// <summary>Grows on every change, so readers can tell their copy is stale.</summary>
    public static long Version => Interlocked.Read(ref _version);

    /// <summary>Which file backs the store now; a profile or account move changes it.</summary>
    public static string AliasStamp() => FilePath;

    public static IReadOnlyList<ManualTransferDto> ForOwner(TransferOperationContext context)
    {
        lock (Gate)
        {
            return Load().TryGetValue(Key(context), out var rows) ? rows.ToArray() : [];
        }
    }

    public static void ReplaceForOwner(TransferOperationContext context, IEnumerable<ManualTransferDto> rows)
    {
        if (string.IsNullOrWhiteSpace(context.OwnerAccountId)) return;
        lock (Gate)
        {
            var map = Load();
            map[Key(context)] = rows.Where(row => !string.IsNullOrWhiteSpace(row.Id)).Take(MaxRowsPerOwner).ToList();
            Save(map);
        }
    }

    internal static void InvalidateCache()
    {
        lock (Gate)
        {
            _cache = null;
            Interlocked.Increment(ref _version);
        }
    }

    private static string Key(TransferOperationContext context)
        => string.Join("\n", context.RelayBaseUrl.Trim().TrimEnd('/').ToLowerInvariant(), context.OwnerAccountId?.ToLowerInvariant(), context.DeviceId);

    private static Dictionary<string, List<ManualTransferDto>> Load()
    {
        if (_cache != null) return _cache;
        try
        {
            var file = FilePath;
            _cache = File.Exists(file)
                ? JsonSerializer.Deserialize<Dictionary<string, List<ManualTransferDto>>>(File.ReadAllText(file), Json) ?? new(StringComparer.Ordinal)
                : new(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            _cache = new(StringComparer.Ordinal);
        }
        return _cache;
    }

    private static void Save(Dictionary<string, List<ManualTransferDto>> map)
    {
        _cache = map;
        Interlocked.Increment(ref _version);
        try
        {
            var file = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(map));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Best-effort: the in-memory copy still serves this session.
        }
    }
}
