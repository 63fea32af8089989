// Stand-in for the remote relay server, which is not part of this product: file heads, uploads
// (single, batch, resumable sessions with chunks), ranged downloads, acks, the change feed with
// its long-poll wait and cursor ack, renames, deletes and rename hints.
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Net.Http.Headers;

namespace RelayServer;

public static class Files
{
    const int DefaultChunkSize = 4 * 1024 * 1024;

    public record CreateSessionRequest(string? OperationId, string? RelativePath, string? FileName, string? OriginalFileName, string? ContentHash,
        long SizeBytes, long? ChunkSizeBytes, string? PatchKind, string? BaseBlobHash, long? LogicalSizeBytes);
    public record RenameRequest(string? OldRelativePath, string? NewRelativePath, string? FromPath, string? ToPath, string? OldPath, string? NewPath);
    public record DeleteRequest(string? RelativePath, int? BaseVersion);
    public record AckItem(string Id, int? Version);
    public record AckBatchRequest(List<AckItem>? Items);
    public record CursorAckRequest(string? DeviceId, long Cursor);
    public record BatchOperation(string? Op, string? OldRelativePath, string? NewRelativePath);
    public record ChangesBatchRequest(List<BatchOperation>? Operations);
    public record BatchUploadItem(string RelativePath, string? OperationId, long SizeBytes, string? ContentHash, string? LogicalContentHash, int? BaseVersion);
    public record BatchUploadManifest(List<BatchUploadItem>? Items);

    static object SessionDto(UploadSession u) => new
    {
        sessionId = u.SessionId, operationId = u.OperationId, relativePath = u.RelativePath, contentHash = u.ContentHash,
        sizeBytes = u.SizeBytes, chunkSizeBytes = u.ChunkSizeBytes, totalChunks = u.TotalChunks,
        uploadedChunkIndexes = u.UploadedChunkIndexes.ToList(), state = u.State, committedFilePath = u.CommittedFilePath,
        transferType = u.TransferType, updatedAtUtc = u.UpdatedAtUtc,
    };

    static int? Header(HttpContext ctx, string name) =>
        int.TryParse(ctx.Request.Headers[name].FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>Streams a body into the blob store under its SHA-256; returns (hash, size).</summary>
    internal static async Task<(string Hash, long Size)> StoreBlobAsync(RelayState s, Func<Stream, Task> write)
    {
        var temp = Path.Combine(s.DataDir, "blobs", "tmp-" + RelayState.NewId());
        long size;
        await using (var file = File.Create(temp)) { await write(file); size = file.Length; }
        string hash;
        await using (var read = File.OpenRead(temp)) hash = Convert.ToHexString(await SHA256.HashDataAsync(read));
        File.Move(temp, s.BlobPath(hash), overwrite: true);
        return (hash, size);
    }

    /// <summary>Size and relay-allowance gates for an upload of <paramref name="size"/> bytes.</summary>
    static IResult? Refuse(RelayState s, Principal p, long size, Folder folder)
    {
        if (size > RelayState.MaxUploadBytes)
            return Results.Json(new { code = "max_upload_size_exceeded", reason = "max_upload_size_exceeded", maxUploadBytes = RelayState.MaxUploadBytes, requestedBytes = size }, statusCode: 413);
        var userId = p.UserId ?? folder.OwnerUserId;
        var staged = s.StagedBytes(userId);
        return staged + size > s.FreeRelayBytes
            ? Results.Json(new { code = "relay_quota_exceeded", reason = "relay_quota_exceeded", scope = "global", maxTotalStagedBytes = s.FreeRelayBytes,
                totalStagedBytes = staged, reservedBytes = 0L, requestedBytes = size }, statusCode: 429)
            : null;
    }

    /// <summary>Commits uploaded content at a path as the lineage's next version (caller holds the lock).
    /// A declared base version must still be the head's; a repeated operation id returns its head.</summary>
    static IResult Commit(RelayState s, Folder folder, Principal p, string path, string hash, long size, string? operationId,
        int? baseVersion, string? logicalHash, long? logicalSize)
    {
        var head = s.HeadAt(folder, path);
        if (head is not null && operationId is not null && head.UploadOperationId == operationId && !head.IsDeleted)
            return string.Equals(head.ContentHash, hash, StringComparison.OrdinalIgnoreCase)
                ? Results.Ok(head)
                : Auth.Error(409, "operation_conflict", "This operation id already committed other content.");
        if (head is not null && baseVersion is { } b && b != head.Version)
            return Results.Json(new { code = "version_conflict", reasonCode = "version_conflict", error = "The file changed on the relay.",
                headVersion = head.Version, headContentHash = head.ContentHash }, statusCode: 409);
        var live = head is { IsDeleted: false } ? head : null;
        var record = new FileRecord(head?.Id ?? RelayState.NewId(), path, Path.GetFileName(path), hash, size, hash,
            (head?.Version ?? 0) + 1, DateTimeOffset.UtcNow, false, null, 0, operationId, logicalSize ?? (logicalHash is null ? size : null),
            logicalHash ?? hash, size, hash, folder.Id,
            s.Devices.TryGetValue(p.DeviceId ?? "", out var uploader) && uploader.Name.Length > 0 ? uploader.Name : p.DeviceId, "device",
            s.Users.TryGetValue(p.UserId ?? folder.OwnerUserId, out var actor) && actor.Name.Length > 0 ? actor.Name : p.UserId ?? folder.OwnerUserId, "account");
        if (live is not null && string.Equals(live.ContentHash, hash, StringComparison.OrdinalIgnoreCase))
            return Results.Ok(live);
        return Results.Ok(s.Publish(folder, record));
    }

    /// <summary>Moves a lineage to a new path (caller holds the lock); the feed carries the move
    /// on the old path, the head lives on at the new one.</summary>
    static (int Status, string Code, FileRecord? Head) Rename(RelayState s, Folder folder, Principal p, string? from, string? to)
    {
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to)) return (400, "paths_required", null);
        var head = s.HeadAt(folder, from);
        if (head is null || head.IsDeleted) return (404, "source_not_found", null);
        if (s.HeadAt(folder, to) is { IsDeleted: false }) return (409, "destination_exists", null);
        var moved = head with
        {
            RelativePath = to, OriginalFileName = Path.GetFileName(to), Version = head.Version + 1, UploadedAtUtc = DateTimeOffset.UtcNow,
            Operation = 0, RenamedToRelativePath = null, ActedBy = p.UserId ?? folder.OwnerUserId, ActedByScope = "account",
        };
        s.Publish(folder, moved, moved with { RelativePath = from, RenamedToRelativePath = to, Operation = 2 });
        return (200, "renamed", moved);
    }

    static (int Status, string Code, FileRecord? Head) Delete(RelayState s, Folder folder, Principal p, string? path, int? baseVersion)
    {
        var head = string.IsNullOrWhiteSpace(path) ? null : s.HeadAt(folder, path);
        if (head is null || head.IsDeleted) return (404, "source_not_found", null);
        if (baseVersion is { } b && b != head.Version) return (409, "version_conflict", head);
        var tomb = head with { Version = head.Version + 1, IsDeleted = true, Operation = 1, UploadedAtUtc = DateTimeOffset.UtcNow,
            ActedBy = p.UserId ?? folder.OwnerUserId, ActedByScope = "account" };
        return (200, "deleted", s.Publish(folder, tomb));
    }

    /// <summary>A rename/delete answer: <c>{ok, status, version, record}</c>, or the error body.</summary>
    static IResult Outcome((int Status, string Code, FileRecord? Head) r) =>
        r.Status == 200 ? Results.Ok(new { ok = true, status = r.Code, version = r.Head!.Version, record = r.Head }) : Auth.Error(r.Status, r.Code);

    static bool TryFile(RelayState s, HttpContext ctx, string id, out Principal principal, out FileRecord record, out IResult failure)
    {
        record = null!;
        var folderId = ctx.Request.Headers["X-Folder-Id"].FirstOrDefault() ?? ctx.Request.Query["folderId"].FirstOrDefault();
        if (folderId is null)
            lock (s.Gate) folderId = s.Folders.Values.FirstOrDefault(f => f.Files.ContainsKey(id))?.Id;
        if (!s.TryFolder(ctx, folderId ?? "", false, out principal, out var folder, out failure)) return false;
        lock (s.Gate)
            if (folder.Files.TryGetValue(id, out var found)) { record = found; return true; }
        failure = Auth.Error(404, "file_not_found");
        return false;
    }

    public static void MapFiles(this WebApplication app, RelayState s)
    {
        app.MapGet("/files", (HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, false, out _, out var folder, out var fail)) return fail;
            lock (s.Gate) return Results.Ok(folder.Files.Values.OrderBy(f => f.RelativePath, StringComparer.Ordinal).ToList());
        });

        app.MapGet("/files/sync-snapshot", (int? offset, int? limit, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, false, out _, out var folder, out var fail)) return fail;
            lock (s.Gate)
            {
                var all = folder.Files.Values.OrderBy(f => f.RelativePath, StringComparer.Ordinal).ToList();
                ctx.Response.Headers["X-Total-Count"] = all.Count.ToString(CultureInfo.InvariantCulture);
                return Results.Ok(all.Skip(Math.Max(0, offset ?? 0)).Take(Math.Clamp(limit ?? 500, 1, 5000)).ToList());
            }
        });

        app.MapGet("/files/latest", (int? limit, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, false, out _, out var folder, out var fail)) return fail;
            lock (s.Gate) return Results.Ok(folder.Files.Values.OrderByDescending(f => f.UploadedAtUtc).Take(Math.Clamp(limit ?? 200, 1, 1000)).ToList());
        });

        app.MapPost("/upload", async (HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, true, out var p, out var folder, out var fail)) return fail;
            var form = await ctx.Request.ReadFormAsync();
            var file = form.Files["file"];
            var path = form["relativePath"].FirstOrDefault();
            if (file is null || string.IsNullOrWhiteSpace(path)) return Auth.Error(400, "file_and_path_required");
            lock (s.Gate) if (Refuse(s, p, file.Length, folder) is { } refused) return refused;
            var (hash, size) = await StoreBlobAsync(s, target => file.CopyToAsync(target));
            var logicalSize = long.TryParse(ctx.Request.Headers["X-Logical-Size-Bytes"].FirstOrDefault(), out var ls) ? ls : (long?)null;
            lock (s.Gate)
                return Commit(s, folder, p, path, hash, size, ctx.Request.Headers["X-Upload-Operation-Id"].FirstOrDefault(),
                    Header(ctx, "X-VellaTor-Base-Version"), ctx.Request.Headers["X-Logical-Content-Hash"].FirstOrDefault(), logicalSize);
        });

        // manifest: {items:[{relativePath, operationId, sizeBytes, contentHash?, logicalContentHash?, baseVersion?}]};
        // payload: the items' bytes back to back, in manifest order.
        app.MapPost("/upload-batch", async (HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, true, out var p, out var folder, out var fail)) return fail;
            var form = await ctx.Request.ReadFormAsync();
            var manifest = JsonSerializer.Deserialize<BatchUploadManifest>(form["manifest"].FirstOrDefault() ?? "null", JsonSerializerOptions.Web);
            var payload = form.Files["payload"];
            if (manifest?.Items is not { Count: > 0 } items || payload is null) return Auth.Error(400, "manifest_and_payload_required");
            if (items.Sum(i => i.SizeBytes) != payload.Length) return Auth.Error(400, "payload_size_mismatch");
            await using var body = payload.OpenReadStream();
            var results = new List<object>();
            foreach (var item in items)
            {
                var (hash, size) = await StoreBlobAsync(s, async target =>
                {
                    var buffer = new byte[81920];
                    for (long left = item.SizeBytes; left > 0;)
                    {
                        var read = await body.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)));
                        if (read == 0) break;
                        await target.WriteAsync(buffer.AsMemory(0, read));
                        left -= read;
                    }
                });
                if (item.ContentHash is not null && !string.Equals(item.ContentHash, hash, StringComparison.OrdinalIgnoreCase))
                {
                    results.Add(new { relativePath = item.RelativePath, ok = false, status = "content_hash_mismatch" });
                    continue;
                }
                lock (s.Gate)
                {
                    var outcome = Refuse(s, p, size, folder) ?? Commit(s, folder, p, item.RelativePath, hash, size, item.OperationId, item.BaseVersion, item.LogicalContentHash, null);
                    results.Add(outcome is Microsoft.AspNetCore.Http.HttpResults.Ok<FileRecord> ok
                        ? new { relativePath = item.RelativePath, ok = true, status = "committed", record = ok.Value }
                        : new { relativePath = item.RelativePath, ok = false, status = "refused", record = (FileRecord?)null });
                }
            }
            return Results.Ok(new { results });
        });

        app.MapPost("/upload-sessions", (CreateSessionRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, true, out var p, out var folder, out var fail)) return fail;
            if (string.IsNullOrWhiteSpace(r.RelativePath) || string.IsNullOrWhiteSpace(r.ContentHash) || string.IsNullOrWhiteSpace(r.OperationId) || r.SizeBytes < 0)
                return Auth.Error(400, "invalid_session_request");
            lock (s.Gate)
            {
                // A delta session's chunks are a FastRsync delta against a blob one of the folder's heads holds;
                // without that base the client falls back to a full upload.
                var delta = !string.IsNullOrWhiteSpace(r.PatchKind);
                if (delta && (r.PatchKind != "delta" || string.IsNullOrWhiteSpace(r.BaseBlobHash) || !File.Exists(s.BlobPath(r.BaseBlobHash))
                        || !folder.Files.Values.Any(f => !f.IsDeleted && string.Equals(f.ContentHash, r.BaseBlobHash, StringComparison.OrdinalIgnoreCase))))
                    return Results.Json(new { status = "delta_base_not_found", code = "delta_base_not_found", reasonCode = "delta_base_not_found",
                        patchKind = r.PatchKind, baseBlobHash = r.BaseBlobHash }, statusCode: 409);
                var same = s.UploadSessions.Values.FirstOrDefault(u => u.FolderId == folder.Id && u.OperationId == r.OperationId && u.State is "open" or "completed");
                if (same is not null)
                    return same.RelativePath == r.RelativePath && same.SizeBytes == r.SizeBytes && string.Equals(same.ContentHash, r.ContentHash, StringComparison.OrdinalIgnoreCase)
                        ? Results.Ok(SessionDto(same))
                        : Auth.Error(409, "operation_conflict", "This operation id already names another upload.");
                if (Refuse(s, p, r.SizeBytes, folder) is { } refused) return refused;
                var chunk = Math.Clamp(r.ChunkSizeBytes is > 0 ? r.ChunkSizeBytes.Value : DefaultChunkSize, 64 * 1024, 64L * 1024 * 1024);
                var session = new UploadSession
                {
                    SessionId = RelayState.NewId(), FolderId = folder.Id, UserId = p.UserId ?? folder.OwnerUserId, DeviceId = p.DeviceId ?? "",
                    OperationId = r.OperationId, RelativePath = r.RelativePath, OriginalFileName = r.FileName ?? r.OriginalFileName ?? Path.GetFileName(r.RelativePath),
                    ContentHash = r.ContentHash, SizeBytes = r.SizeBytes, ChunkSizeBytes = chunk, TotalChunks = (int)Math.Max(1, (r.SizeBytes + chunk - 1) / chunk),
                    LogicalContentHash = ctx.Request.Headers["X-Logical-Content-Hash"].FirstOrDefault(),
                    LogicalSizeBytes = long.TryParse(ctx.Request.Headers["X-Logical-Size-Bytes"].FirstOrDefault(), out var ls) ? ls : r.LogicalSizeBytes,
                    TransferType = delta ? "delta" : "full", BaseBlobHash = delta ? r.BaseBlobHash : null,
                };
                if (delta)
                    Console.WriteLine($"[relay] delta upload session {session.SessionId} for {session.RelativePath}: {session.SizeBytes} delta bytes on base {r.BaseBlobHash![..12]} (file {session.LogicalSizeBytes} bytes)");
                s.UploadSessions[session.SessionId] = session;
                Directory.CreateDirectory(s.SessionDir(session.SessionId));
                return Results.Ok(SessionDto(session));
            }
        });

        bool TrySession(HttpContext ctx, string id, out UploadSession session, out IResult failure)
        {
            session = null!;
            lock (s.Gate) s.UploadSessions.TryGetValue(id, out session!);
            if (session is null) { failure = Auth.Error(404, "session_not_found"); return false; }
            return s.TryFolder(ctx, session.FolderId, true, out _, out _, out failure);
        }

        app.MapGet("/upload-sessions/{id}", (string id, HttpContext ctx) =>
        {
            if (!TrySession(ctx, id, out var session, out var fail)) return fail;
            lock (s.Gate) return Results.Ok(SessionDto(session));
        });

        app.MapDelete("/upload-sessions/{id}", (string id, HttpContext ctx) =>
        {
            if (!TrySession(ctx, id, out var session, out var fail)) return fail;
            lock (s.Gate)
            {
                if (session.State == "open") session.State = "aborted";
                session.UpdatedAtUtc = DateTimeOffset.UtcNow;
            }
            if (Directory.Exists(s.SessionDir(id))) Directory.Delete(s.SessionDir(id), true);
            return Results.NoContent();
        });

        // One chunk's raw bytes; its length must be exactly the chunk's share of the upload.
        app.MapPut("/upload-sessions/{id}/chunks/{index:int}", async (string id, int index, HttpContext ctx) =>
        {
            if (!TrySession(ctx, id, out var session, out var fail)) return fail;
            if (session.State != "open") return Results.Json(new { code = "session_not_open", status = "session_not_open", state = session.State }, statusCode: 409);
            if (index < 0 || index >= session.TotalChunks) return Auth.Error(400, "chunk_index_out_of_range");
            var expected = index < session.TotalChunks - 1 ? session.ChunkSizeBytes : session.SizeBytes - session.ChunkSizeBytes * (session.TotalChunks - 1);
            var temp = Path.Combine(s.SessionDir(id), $"{index}.{RelayState.NewId()}.part");
            long written;
            await using (var file = File.Create(temp)) { await ctx.Request.Body.CopyToAsync(file); written = file.Length; }
            if (written != expected)
            {
                File.Delete(temp);
                return Auth.Error(400, "upload_chunk_integrity", $"Chunk {index} must be {expected} bytes, got {written}.");
            }
            File.Move(temp, Path.Combine(s.SessionDir(id), index.ToString(CultureInfo.InvariantCulture)), overwrite: true);
            lock (s.Gate)
            {
                session.UploadedChunkIndexes.Add(index);
                session.UpdatedAtUtc = DateTimeOffset.UtcNow;
                return Results.Ok(SessionDto(session));
            }
        });

        app.MapPost("/upload-sessions/{id}/complete", async (string id, HttpContext ctx) =>
        {
            if (!TrySession(ctx, id, out var session, out var fail)) return fail;
            if (!s.TryFolder(ctx, session.FolderId, true, out var p, out var folder, out fail)) return fail;
            lock (s.Gate)
            {
                if (session.State == "completed" && session.CommittedFileId is { } done && folder.Files.TryGetValue(done, out var committed))
                    return Results.Ok(committed);
                if (session.State != "open") return Results.Json(new { code = "session_not_open", status = "session_not_open", state = session.State }, statusCode: 409);
                if (session.UploadedChunkIndexes.Count != session.TotalChunks)
                    return Auth.Error(409, "upload_incomplete", $"{session.TotalChunks - session.UploadedChunkIndexes.Count} chunk(s) missing.");
            }
            // A delta session's chunks make the delta: the file is rebuilt on its base blob.
            var deltaPath = session.TransferType == "delta" ? Path.Combine(s.SessionDir(id), "delta") : null;
            string hash;
            long size;
            try
            {
                (hash, size) = await StoreBlobAsync(s, async target =>
                {
                    await using (var assembled = deltaPath is null ? null : File.Create(deltaPath))
                        for (var i = 0; i < session.TotalChunks; i++)
                        {
                            await using var chunk = File.OpenRead(Path.Combine(s.SessionDir(id), i.ToString(CultureInfo.InvariantCulture)));
                            await chunk.CopyToAsync(assembled ?? target);
                        }
                    if (deltaPath is null) return;
                    await using var basis = File.OpenRead(s.BlobPath(session.BaseBlobHash!));
                    await using var deltaStream = File.OpenRead(deltaPath);
                    new FastRsync.Delta.DeltaApplier().Apply(basis, new FastRsync.Delta.BinaryDeltaReader(deltaStream, null), target);
                });
            }
            catch (Exception ex) when (ex is InvalidDataException or FastRsync.Patcher.BasisMismatchException or IOException)
            {
                return Auth.Error(422, "delta_apply_failed", ex.Message);
            }
            if (size != (deltaPath is null ? session.SizeBytes : session.LogicalSizeBytes ?? size)) return Auth.Error(422, "size_mismatch");
            if (!string.Equals(hash, session.ContentHash, StringComparison.OrdinalIgnoreCase)) return Auth.Error(422, "content_hash_mismatch");
            var logicalSize = long.TryParse(ctx.Request.Headers["X-Logical-Size-Bytes"].FirstOrDefault(), out var ls) ? ls : session.LogicalSizeBytes;
            lock (s.Gate)
            {
                var result = Commit(s, folder, p, session.RelativePath, hash, size, session.OperationId, Header(ctx, "X-VellaTor-Base-Version"),
                    ctx.Request.Headers["X-Logical-Content-Hash"].FirstOrDefault() ?? session.LogicalContentHash, logicalSize);
                if (result is Microsoft.AspNetCore.Http.HttpResults.Ok<FileRecord> ok)
                {
                    if (deltaPath is not null)
                        Console.WriteLine($"[relay] delta applied for {session.RelativePath}: v{ok.Value!.Version}, {size} bytes rebuilt from {session.SizeBytes} delta bytes");
                    session.State = "completed";
                    session.CommittedFilePath = ok.Value!.RelativePath;
                    session.CommittedFileId = ok.Value.Id;
                    session.UpdatedAtUtc = DateTimeOffset.UtcNow;
                }
                Directory.Delete(s.SessionDir(id), true);
                Directory.CreateDirectory(s.SessionDir(id));
                return result;
            }
        });

        // The head's blob, with Range support and the content hash as strong ETag. A request naming a
        // delta base (X-Delta-Base-Hash) gets the full body, without X-Transfer-Type: delta.
        app.MapGet("/download/{id}", (string id, HttpContext ctx) =>
        {
            if (!TryFile(s, ctx, id, out _, out var record, out var fail)) return fail;
            var path = s.BlobPath(record.StoredFileName);
            if (record.IsDeleted || !File.Exists(path)) return Auth.Error(404, "blob_missing", "The file's content is no longer on the relay.");
            ctx.Response.Headers["X-Transfer-Type"] = "full";
            return Results.File(path, "application/octet-stream", lastModified: record.UploadedAtUtc,
                entityTag: new EntityTagHeaderValue("\"" + record.ContentHash + "\""), enableRangeProcessing: true);
        });

        app.MapPost("/ack/{id}", (string id, HttpContext ctx) =>
        {
            if (!TryFile(s, ctx, id, out var p, out var record, out var fail)) return fail;
            var deviceId = p.DeviceId ?? ctx.Request.Headers["X-Device-Id"].FirstOrDefault() ?? "";
            lock (s.Gate) s.Acks[(deviceId, id)] = record.Version;
            return Results.Ok(new { id, version = record.Version, status = "acked" });
        });

        app.MapPost("/ack-batch", (AckBatchRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, false, out var p, out var folder, out var fail)) return fail;
            var deviceId = p.DeviceId ?? ctx.Request.Headers["X-Device-Id"].FirstOrDefault() ?? "";
            lock (s.Gate)
            {
                var items = (r.Items ?? []).Select(item =>
                {
                    if (!folder.Files.TryGetValue(item.Id, out var record)) return new { id = item.Id, status = "not_found" };
                    var version = item.Version ?? record.Version;
                    if (s.Acks.TryGetValue((deviceId, item.Id), out var acked) && acked >= version) return new { id = item.Id, status = "already_acked" };
                    s.Acks[(deviceId, item.Id)] = version;
                    return new { id = item.Id, status = "acked" };
                }).ToList();
                return Results.Ok(new { items });
            }
        });

        // Change feed: records published after cursor `since` (and after the folder's last reset), oldest first.
        // A cursor from beyond the feed's end (a relay restart forgot it) answers isReset so the client re-lists.
        app.MapGet("/changes", (long? since, int? limit, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, false, out _, out var folder, out var fail)) return fail;
            lock (s.Gate)
            {
                var from = since ?? 0;
                var latest = s.LatestCursor(folder.Id);
                // A cursor from before the owner reset the folder also re-lists.
                var reset = from > s.Changes.Count || (from > 0 && from <= folder.ResetAtCursor);
                var page = s.Changes.Where(c => c.Cursor > Math.Max(reset ? 0 : from, folder.ResetAtCursor) && c.Record.FolderId == folder.Id).Take(Math.Clamp(limit ?? 500, 1, 5000)).ToList();
                var cursor = page.Count > 0 ? page[^1].Cursor : reset ? 0 : Math.Max(from, latest);
                return Results.Ok(new { changes = page.Select(c => c.Record).ToList(), cursor, hasMore = latest > cursor, isReset = reset });
            }
        });

        // Long poll: answers as soon as the folder has a change after `since`, else after the timeout.
        app.MapGet("/changes/wait", async (long? since, int? timeoutSeconds, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, false, out _, out var folder, out var fail)) return fail;
            var deadline = DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(timeoutSeconds ?? 25, 0, 60));
            while (true)
            {
                var next = s.NextChange();
                long latest;
                bool changed;
                // A cursor from before the owner reset the folder counts as changed (the client re-lists).
                lock (s.Gate) changed = (latest = s.LatestCursor(folder.Id)) > (since ?? 0) || (since > 0 && since <= folder.ResetAtCursor);
                var left = deadline - DateTimeOffset.UtcNow;
                if (changed || left <= TimeSpan.Zero) return Results.Ok(new { changed, cursor = latest });
                try { await next.WaitAsync(left, ctx.RequestAborted); }
                catch (TimeoutException) { }
                catch (OperationCanceledException) { return Results.Empty; } // the caller hung up
            }
        });

        app.MapPost("/changes/ack", (CursorAckRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, false, out var p, out var folder, out var fail)) return fail;
            var deviceId = r.DeviceId ?? p.DeviceId ?? "";
            lock (s.Gate)
            {
                var key = (deviceId, folder.Id);
                s.Cursors[key] = Math.Max(s.Cursors.GetValueOrDefault(key), Math.Min(r.Cursor, s.LatestCursor(folder.Id)));
                return Results.Ok(new { deviceId, folderId = folder.Id, cursor = s.Cursors[key] });
            }
        });

        IResult RenameRoute(RenameRequest r, HttpContext ctx)
        {
            if (!s.TryFolder(ctx, null, true, out var p, out var folder, out var fail)) return fail;
            lock (s.Gate) return Outcome(Rename(s, folder, p, r.OldRelativePath ?? r.FromPath ?? r.OldPath, r.NewRelativePath ?? r.ToPath ?? r.NewPath));
        }
        app.MapPost("/rename", RenameRoute);
        app.MapPost("/api/rename", RenameRoute);

        app.MapPost("/delete", (DeleteRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, true, out var p, out var folder, out var fail)) return fail;
            lock (s.Gate) return Outcome(Delete(s, folder, p, r.RelativePath, r.BaseVersion));
        });

        // {operations:[{op:"rename"|"delete", oldRelativePath, newRelativePath}]} → one result per operation.
        app.MapPost("/changes-batch", (ChangesBatchRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, true, out var p, out var folder, out var fail)) return fail;
            lock (s.Gate)
            {
                var results = (r.Operations ?? []).Select(op =>
                {
                    var (status, code, head) = op.Op switch
                    {
                        "rename" => Rename(s, folder, p, op.OldRelativePath, op.NewRelativePath),
                        "delete" => Delete(s, folder, p, op.OldRelativePath, null),
                        _ => (400, "unknown_op", null),
                    };
                    return new { oldRelativePath = op.OldRelativePath, newRelativePath = op.NewRelativePath, ok = status == 200, status = code, version = head?.Version };
                }).ToList();
                return Results.Ok(new { results });
            }
        });

        // A rename hint: announced once per (old, new) while the source is live on the relay. The answer
        // is checked against the relay's own heads, so it says it is a conditional proof.
        app.MapPost("/path-renamed", (RenameRequest r, HttpContext ctx) =>
        {
            if (!s.TryFolder(ctx, null, true, out _, out var folder, out var fail)) return fail;
            ctx.Response.Headers["X-Rename-Hint-Capability"] = "conditional-proof";
            if (string.IsNullOrWhiteSpace(r.OldRelativePath) || string.IsNullOrWhiteSpace(r.NewRelativePath)) return Auth.Error(400, "paths_required");
            lock (s.Gate)
            {
                if (s.HeadAt(folder, r.OldRelativePath) is not { IsDeleted: false } && s.HeadAt(folder, r.NewRelativePath) is not { IsDeleted: false })
                    return Results.Ok(new { status = "rename_hint_source_missing" });
                return Results.Ok(new { status = folder.RenameHints.Add((r.OldRelativePath, r.NewRelativePath)) ? "rename_hint_announced" : "rename_hint_already_announced" });
            }
        });
    }
}
