/*
 * Keeps the bytes a folder operation displaces, together with a SQLite index of where each copy
 * lives and what displaced it. CaptureFileAsync copies a live file into items/<id>, while
 * IndexRetainedFileAsync only records bytes already moved under retained/<intent>/payload. Both
 * write a row through Insert. PurgeExpired and TryRemove delete the payload first and the row
 * last. MeasureOccupancy splits the indexed bytes into evictable and protected. No connection is
 * shared: each query opens its own through Open and disposes it.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace VellaTor.Core.Trash;

/// <summary>
/// The folder's local trash: displaced bytes kept under the trash root (<c>items/&lt;id&gt;</c> for
/// captured copies, <c>retained/&lt;intent&gt;/payload</c> for bytes moved there by a guarded commit),
/// indexed with their attribution in <c>index.db</c>, and purged by retention.
/// </summary>
public sealed class LocalTrashStore
{
    /// <summary>
    /// Retained entries use this prefix plus the 32-digit intent id as their id, 41 characters in
    /// all; TryRemove checks for it to know a workspace directory must also be cleared.
    /// </summary>
    private const string RetainedPrefix = "retained-";
    private readonly string _root;
    private readonly string _connectionString;

    public LocalTrashStore(string trashRoot)
    {
        // Resolving to a full path once makes every later Resolve independent of the process's
        // current directory.
        _root = Path.GetFullPath(trashRoot);
        Directory.CreateDirectory(_root);
        // Only the connection string is kept; the root directory must exist first, which the line
        // above ensures.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(_root, "index.db") }.ToString();
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Every statement is IF NOT EXISTS, so opening an existing trash keeps its rows.
        // Timestamps are stored as round-trip text.
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            CREATE TABLE IF NOT EXISTS trash_items (
              id TEXT PRIMARY KEY,
              relative_path TEXT NOT NULL,
              reason TEXT NOT NULL,
              server_version INTEGER NULL,
              size_bytes INTEGER NOT NULL,
              captured_at_utc TEXT NOT NULL,
              source TEXT NOT NULL,
              payload_path TEXT NOT NULL,
              entry_kind TEXT NULL,
              version_created_at_utc TEXT NULL,
              author_label TEXT NULL,
              author_scope TEXT NULL,
              actor_label TEXT NULL,
              actor_scope TEXT NULL);
            CREATE INDEX IF NOT EXISTS ix_trash_items_captured ON trash_items(captured_at_utc);
            """;
        command.ExecuteNonQuery();
    }

    public sealed record PurgeResult(int Expired, int OverCap, int Unremovable, long ReclaimedBytes)
    {
        /// <summary>
        /// Counts removed entries only; with Expired 3, OverCap 2 and Unremovable 1, Total is 5.
        /// </summary>
        public int Total => Expired + OverCap;
    }

    /// <param name="ProtectedBytes">Bytes of captures retention may not evict.</param>
    /// <param name="NoticeRecommended">Protected captures take a notable share of the volume's free space.</param>
    public sealed record Occupancy(long ProtectedBytes, long EvictableBytes, long? VolumeFreeBytes, bool NoticeRecommended);

    /// <summary>
    /// Copies the file at <paramref name="fullPath"/> into the trash and indexes it. Returns null when
    /// no complete copy could be made; the original is never touched.
    /// </summary>
    public async Task<LocalTrashItem?> CaptureFileAsync(
        string fullPath, string relativePath, int version, TrashReason reason, string source,
        CancellationToken cancellationToken, TrashVersionInfo? versionInfo)
    {
        // The "N" format gives 32 hex digits with no separators. The payload path is stored with
        // '/' and converted by Resolve.
        var id = Guid.NewGuid().ToString("N");
        var payload = "items/" + id;
        var target = Resolve(payload);
        // The copy is written to a .partial sibling and renamed only after it is complete and
        // flushed, so items/<id> never holds a truncated copy.
        var partial = target + ".partial";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The source is read with ReadWrite and Delete sharing, so other programs can keep
            // writing or deleting it during the copy. CreateNew refuses to overwrite an existing
            // .partial.
            await using (var input = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 81920, FileOptions.Asynchronous | FileOptions.SequentialScan))
            await using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
            {
                await input.CopyToAsync(output, cancellationToken);
                await output.FlushAsync(cancellationToken);
                // Flush(true) asks the OS to put the bytes on disk before the rename makes the
                // copy visible.
                output.Flush(true);
            }
            File.Move(partial, target);
            // The size comes from the finished copy, not the source, so it records the bytes
            // actually kept even if the source changed while being read.
            var item = NewItem(id, relativePath, reason, version, new FileInfo(target).Length, DateTimeOffset.UtcNow, source, payload, versionInfo);
            Insert(item);
            return item;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            // Both names are removed, so a failure after the rename, such as a SqliteException
            // from Insert, leaves no payload without an index row. TryDelete ignores a file that
            // is not there.
            TryDelete(partial);
            TryDelete(target);
            return null;
        }
    }

    /// <summary>
    /// Indexes bytes already moved to <c>retained/&lt;intentId&gt;/payload</c>. Idempotent: a recovery
    /// pass that indexes the same intent again gets the existing entry.
    /// </summary>
    public Task<LocalTrashItem> IndexRetainedFileAsync(
        string intentId, string relativePath, int? version, DateTimeOffset createdAtUtc,
        CancellationToken cancellationToken, TrashReason reason, TrashVersionInfo? versionInfo)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An "N" GUID contains only hex digits, so the intent id cannot add separators or ".." to
        // the payload path below.
        if (!Guid.TryParseExact(intentId, "N", out _))
            throw new ArgumentException("Retained intent ids are 32-digit GUIDs.", nameof(intentId));
        var id = RetainedPrefix + intentId;
        // A row that already exists is returned as stored, without checking its payload file
        // again.
        if (Get(id) is { } existing)
            return Task.FromResult(existing);
        var payload = "retained/" + intentId + "/payload";
        var file = new FileInfo(Resolve(payload));
        // No row is written for a missing payload, so the index never points at absent retained
        // bytes from this path.
        if (!file.Exists)
            throw new FileNotFoundException("Retained payload is missing.", file.FullName);
        // The intent's creation time stands as the capture time, so retention ages the entry from
        // that moment rather than from when it was indexed.
        var item = NewItem(id, relativePath, reason, version, file.Length, createdAtUtc, "retained", payload, versionInfo);
        Insert(item);
        return Task.FromResult(item);
    }

    public LocalTrashItem? Get(string id)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM trash_items WHERE id = $id;";
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        return reader.Read() ? ReadItem(reader) : null;
    }

    /// <summary>
    /// Removes evictable captures older than <paramref name="retention"/>, then, while the store is
    /// above <paramref name="maxBytes"/> (when positive), the oldest evictable captures older than
    /// <paramref name="capMinAge"/>. Protected captures are never removed here.
    /// </summary>
    public PurgeResult PurgeExpired(DateTimeOffset nowUtc, TimeSpan retention, long maxBytes, TimeSpan capMinAge)
    {
        // Total bytes include protected entries, so they push the store over maxBytes even though
        // only evictable entries are removed. For example, with a 100-byte cap, 80 protected and
        // 30 evictable, the total is 110 and evictable entries go until it reaches 100 or none
        // qualify.
        var items = All();
        long totalBytes = items.Sum(item => item.SizeBytes);
        int expired = 0, overCap = 0, unremovable = 0;
        long reclaimed = 0;
        // Oldest first, so the over-cap pass removes the oldest evictable captures before newer
        // ones.
        foreach (var item in items.Where(i => TrashRetentionPolicy.IsAutomaticallyEvictable(i.Reason)).OrderBy(i => i.CapturedAtUtc))
        {
            var age = nowUtc - item.CapturedAtUtc;
            var isExpired = age >= retention;
            // Expiry takes precedence, and capMinAge shields recent captures from the cap. With a
            // 30-day retention and a 1-day capMinAge, a 2-day-old capture in an over-cap store
            // counts as OverCap.
            var isOverCap = !isExpired && maxBytes > 0 && totalBytes > maxBytes && age >= capMinAge;
            if (!isExpired && !isOverCap)
                continue;
            // A failed removal keeps its bytes in totalBytes, so later entries may still be
            // removed for the cap.
            if (!TryRemove(item))
            {
                unremovable++;
                continue;
            }
            totalBytes -= item.SizeBytes;
            reclaimed += item.SizeBytes;
            if (isExpired) expired++; else overCap++;
        }
        return new PurgeResult(expired, overCap, unremovable, reclaimed);
    }

    /// <param name="readVolumeFreeBytes">Free-space reader for the trash root; null uses the drive's available space.</param>
    public Occupancy MeasureOccupancy(Func<string, long?>? readVolumeFreeBytes)
    {
        long protectedBytes = 0, evictableBytes = 0;
        foreach (var item in All())
        {
            // The same evictability test as PurgeExpired, so ProtectedBytes is what purging cannot
            // reclaim.
            if (TrashRetentionPolicy.IsAutomaticallyEvictable(item.Reason)) evictableBytes += item.SizeBytes;
            else protectedBytes += item.SizeBytes;
        }
        long? free;
        // Only IO, permission and argument failures yield null free space; other exceptions
        // propagate.
        try { free = readVolumeFreeBytes is null ? new DriveInfo(_root).AvailableFreeSpace : readVolumeFreeBytes(_root); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) { free = null; }
        // A notice is worth it once protected captures reach a tenth of the free space, or 1 GiB when free space is unknown.
        var notice = protectedBytes > 0 && (free is { } f ? protectedBytes * 10 >= f : protectedBytes >= 1L << 30);
        // With 2 GiB protected and 15 GiB free, 2 × 10 = 20 ≥ 15, so a notice is recommended; with
        // 1 GiB protected and 20 GiB free it is not.
        return new Occupancy(protectedBytes, evictableBytes, free, notice);
    }

    /// <summary>
    /// Deletes the directory entry at <paramref name="path"/> itself: a link is removed without
    /// touching its target, and a read-only flag is cleared first. A missing entry is not an error.
    /// </summary>
    public static void DeleteLink(string path, Action<string>? logError)
    {
        var info = new FileInfo(path);
        // Exists is false for a link whose target is gone, but LinkTarget is still set, so a
        // dangling link is deleted rather than skipped.
        if (!info.Exists && info.LinkTarget is null)
            return;
        try
        {
            // The flag is cleared only on a plain file, so a link's target keeps its attributes
            // and Delete is not refused by the flag.
            if (info.Attributes.HasFlag(FileAttributes.ReadOnly) && info.LinkTarget is null)
                info.Attributes &= ~FileAttributes.ReadOnly;
            info.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only the file name and exception type are logged, and the exception is rethrown, so
            // callers still see the failure.
            logError?.Invoke($"trash: could not delete {Path.GetFileName(path)}: {ex.GetType().Name}");
            throw;
        }
    }

    public bool TryRemove(LocalTrashItem item)
    {
        try
        {
            // The payload goes first and the row last; if deleting the payload throws, the row
            // stays and the entry can be removed again later.
            DeleteLink(Resolve(item.PayloadPath), logError: null);
            // A retained workspace holds only the payload and its journal files; it goes with the payload.
            if (item.Id.StartsWith(RetainedPrefix, StringComparison.Ordinal))
            {
                var workspace = Path.GetDirectoryName(Resolve(item.PayloadPath))!;
                foreach (var name in new[] { "intent.json", "settled" })
                    DeleteLink(Path.Combine(workspace, name), logError: null);
                // The workspace is removed only when nothing else is left in it.
                if (Directory.Exists(workspace) && !Directory.EnumerateFileSystemEntries(workspace).Any())
                    Directory.Delete(workspace);
            }
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = "DELETE FROM trash_items WHERE id = $id;";
            command.Parameters.AddWithValue("$id", item.Id);
            command.ExecuteNonQuery();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SqliteException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads every row into memory in no particular order; callers sort as needed.
    /// </summary>
    public List<LocalTrashItem> All()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT * FROM trash_items;";
        using var reader = command.ExecuteReader();
        var items = new List<LocalTrashItem>();
        while (reader.Read())
            items.Add(ReadItem(reader));
        return items;
    }

    private void Insert(LocalTrashItem item)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // OR IGNORE makes a second insert with the same id leave the first row, which keeps
        // repeated retained indexing to one entry.
        command.CommandText = """
            INSERT OR IGNORE INTO trash_items (id, relative_path, reason, server_version, size_bytes, captured_at_utc,
              source, payload_path, entry_kind, version_created_at_utc, author_label, author_scope, actor_label, actor_scope)
            VALUES ($id, $path, $reason, $version, $size, $captured, $source, $payload, $kind, $created, $authorLabel,
              $authorScope, $actorLabel, $actorScope);
            """;
        command.Parameters.AddWithValue("$id", item.Id);
        command.Parameters.AddWithValue("$path", item.RelativePath);
        // Stored by enum name and parsed back by name in ReadItem.
        command.Parameters.AddWithValue("$reason", item.Reason.ToString());
        // AddWithValue needs DBNull.Value to write SQL NULL; a C# null is not accepted.
        command.Parameters.AddWithValue("$version", (object?)item.ServerVersion ?? DBNull.Value);
        command.Parameters.AddWithValue("$size", item.SizeBytes);
        // The "O" format keeps the offset, and ReadItem parses it back with RoundtripKind.
        command.Parameters.AddWithValue("$captured", item.CapturedAtUtc.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$source", item.Source);
        command.Parameters.AddWithValue("$payload", item.PayloadPath);
        command.Parameters.AddWithValue("$kind", (object?)item.EntryKind ?? DBNull.Value);
        command.Parameters.AddWithValue("$created", (object?)item.VersionCreatedAtUtc?.ToString("O", CultureInfo.InvariantCulture) ?? DBNull.Value);
        command.Parameters.AddWithValue("$authorLabel", (object?)item.AuthorLabel ?? DBNull.Value);
        command.Parameters.AddWithValue("$authorScope", (object?)item.AuthorScope ?? DBNull.Value);
        command.Parameters.AddWithValue("$actorLabel", (object?)item.ActorLabel ?? DBNull.Value);
        command.Parameters.AddWithValue("$actorScope", (object?)item.ActorScope ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    private static LocalTrashItem NewItem(
        string id, string relativePath, TrashReason reason, int? version, long size, DateTimeOffset capturedAtUtc,
        string source, string payload, TrashVersionInfo? info) =>
        new(id, relativePath, reason, version, size, capturedAtUtc, source, payload, info?.EntryKind,
            info?.VersionCreatedAtUtc, info?.AuthorLabel, info?.AuthorScope, info?.ActorLabel, info?.ActorScope);

    private static LocalTrashItem ReadItem(SqliteDataReader reader)
    {
        // Columns are looked up by name, so the column order returned by SELECT * does not matter.
        string? Text(string column) => reader.IsDBNull(reader.GetOrdinal(column)) ? null : reader.GetString(reader.GetOrdinal(column));
        DateTimeOffset? Time(string column) => Text(column) is { } value
            ? DateTimeOffset.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
            : null;
        var versionOrdinal = reader.GetOrdinal("server_version");
        return new LocalTrashItem(
            Text("id")!,
            Text("relative_path")!,
            // An unrecognised reason reads as a protected one, so retention never evicts it.
            Enum.TryParse<TrashReason>(Text("reason"), out var reason) ? reason : TrashReason.ConflictLoser,
            reader.IsDBNull(versionOrdinal) ? null : reader.GetInt32(versionOrdinal),
            reader.GetInt64(reader.GetOrdinal("size_bytes")),
            Time("captured_at_utc")!.Value,
            Text("source")!,
            Text("payload_path")!,
            Text("entry_kind"),
            Time("version_created_at_utc"),
            Text("author_label"),
            Text("author_scope"),
            Text("actor_label"),
            Text("actor_scope"));
    }

    /// <summary>
    /// Stored payload paths always use '/', and this converts them to the platform separator under
    /// the root.
    /// </summary>
    private string Resolve(string payloadPath) => Path.Combine(_root, payloadPath.Replace('/', Path.DirectorySeparatorChar));

    private SqliteConnection Open()
    {
        // The caller owns and disposes the returned open connection.
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static void TryDelete(string path)
    {
        // Failures are swallowed because this only cleans up after an already failed capture.
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
