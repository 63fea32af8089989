using System.Text.Json;

namespace VellaTor.Launcher.Cross.Services;

/// <summary>
/// Journals of received contact batches, one JSON file for the profile. A journal belongs to the
/// relay, account and device it was received under.
/// </summary>
public sealed class ReceivedContactBatchStore
{
    private static readonly object Gate = new();
    private readonly string _path;

    public ReceivedContactBatchStore(string? path = null) =>
        _path = path ?? LauncherRuntimeOptions.GetVellaTorPath("received-contact-batches.json");

    private static bool BelongsTo(ReceivedContactBatchRecord record, TransferOperationContext context) =>
        context.Owner is not null
        && string.Equals(record.OwnerAccountId, context.Owner, StringComparison.OrdinalIgnoreCase)
        && string.Equals((record.RelayBaseUrl ?? "").TrimEnd('/'), context.Server.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
        && string.Equals(record.OwnerDeviceId, context.Device, StringComparison.Ordinal);

    public ReceivedContactBatchRecord? Find(string batchId, TransferOperationContext context)
    {
        lock (Gate) return Load().FirstOrDefault(record => record.Manifest?.BatchId == batchId && BelongsTo(record, context));
    }

    /// <summary>Stores <paramref name="record"/>, replacing the owner's earlier journal of the same batch.</summary>
    public void Save(ReceivedContactBatchRecord record)
    {
        lock (Gate)
        {
            var records = Load();
            records.RemoveAll(existing => existing.Manifest?.BatchId == record.Manifest.BatchId
                && existing.OwnerAccountId == record.OwnerAccountId && existing.RelayBaseUrl == record.RelayBaseUrl
                && existing.OwnerDeviceId == record.OwnerDeviceId);
            records.Add(record);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            var temp = _path + ".tmp";
            File.WriteAllBytes(temp, JsonSerializer.SerializeToUtf8Bytes(records, ManualContactBatchProtocol.Json));
            File.Move(temp, _path, overwrite: true);
        }
    }

    /// <summary>
    /// Up to <paramref name="limit"/> of the owner's journals after <paramref name="cursor"/> in batch id
    /// order, and the cursor of the next page; null once the last page was given, so the walk starts over.
    /// </summary>
    public (IReadOnlyList<ReceivedContactBatchRecord> Page, string? Next) ForOwnerPage(
        TransferOperationContext context, string? cursor, int limit)
    {
        lock (Gate)
        {
            var owned = Load().Where(record => record.Manifest is not null && BelongsTo(record, context))
                .OrderBy(record => record.Manifest.BatchId, StringComparer.Ordinal)
                .Where(record => cursor is null || string.CompareOrdinal(record.Manifest.BatchId, cursor) > 0)
                .ToArray();
            var page = owned.Take(limit).ToArray();
            return (page, owned.Length > page.Length ? page[^1].Manifest.BatchId : null);
        }
    }

    private List<ReceivedContactBatchRecord> Load()
    {
        try
        {
            return File.Exists(_path)
                ? JsonSerializer.Deserialize<List<ReceivedContactBatchRecord>>(File.ReadAllBytes(_path), ManualContactBatchProtocol.Json) ?? []
                : [];
        }
        catch (JsonException) { return []; }
    }
}
