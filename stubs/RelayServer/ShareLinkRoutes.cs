// Stand-in for the remote relay server, which is not part of this product: share links. The
// launcher creates a link as a resumable chunked upload (create, chunk PUTs, complete), keyed by
// its operation id so a retry resumes; it then lists its links, reads a link's event timeline and
// looks an attempt up by operation id. The public link URL serves the file until it expires or
// runs out of downloads.
// Create: POST /share-links {operationId, route, originalFileName, sizeBytes, contentHash, chunkSizeBytes?,
// encryptionVersion?, fingerprint?, recipientEmail?, expiresInHours, maxDownloads?, noteText?,
// hasPrivacySecret?, ownerCopy?} → {id, token, expiresAtUtc, status, url, chunkSizeBytes, totalChunks,
// uploadedChunkIndexes}; then PUT /share-links/{id}/chunks/{n} (raw bytes) and POST /share-links/{id}/complete.
// The creator stores its sealed owner copy at PUT /share-links/{id}/owner-copy and reads it back at GET /s/{token}/owner-copy.
using System.Globalization;
using System.Text.Json;

namespace RelayServer;

public sealed record ShareLinkEvent(string EventType, DateTimeOffset CreatedAtUtc, string? ClientIp, string? MetadataJson);

public sealed class ShareLink
{
    public required string Id { get; init; }
    public required string Token { get; init; }
    public required string OwnerUserId { get; init; }
    public required string CreatorDeviceId { get; init; }
    public required string OperationId { get; init; }
    public required string Route { get; init; }
    public required string OriginalFileName { get; init; }
    public long SizeBytes { get; init; }
    public required string ContentHash { get; init; }
    public int? EncryptionVersion { get; init; }
    public string? Fingerprint { get; init; }
    public string? RecipientEmail { get; init; }
    public string? NoteText { get; init; }
    public int MaxDownloads { get; init; }
    public bool HasPrivacySecret { get; init; }
    public JsonElement? OwnerCopy { get; set; }
    public long ChunkSizeBytes { get; init; }
    public int TotalChunks { get; init; }
    public SortedSet<int> UploadedChunkIndexes { get; } = [];
    /// <summary>"uploading" until every chunk is in and verified, then "link-ready".</summary>
    public string Status { get; set; } = "uploading";
    public DateTimeOffset CreatedAtUtc { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset ExpiresAtUtc { get; init; }
    public DateTimeOffset? RevokedAtUtc { get; set; }
    public int DownloadCount { get; set; }
    public List<ShareLinkEvent> Events { get; } = [];
}

public static class ShareLinkRoutes
{
    const long ChunkSize = 4 * 1024 * 1024;
    const int DefaultMaxDownloads = 10;

    public record CreateRequest(string? OperationId, string? Route, string? OriginalFileName, long SizeBytes, string? ContentHash, long? ChunkSizeBytes,
        int? EncryptionVersion, string? Fingerprint, string? RecipientEmail, int? ExpiresInHours, int? MaxDownloads, string? NoteText,
        bool? HasPrivacySecret, JsonElement? OwnerCopy);

    static string ChunkPath(RelayState s, ShareLink l, int index) => Path.Combine(s.SessionDir("share-" + l.Id), index.ToString(CultureInfo.InvariantCulture));
    static string PublicUrl(HttpContext ctx, ShareLink l) => $"{ctx.Request.Scheme}://{ctx.Request.Host}/s/{l.Token}";
    static bool Live(ShareLink l) => l.Status == "link-ready" && l.RevokedAtUtc is null && l.ExpiresAtUtc > DateTimeOffset.UtcNow && l.DownloadCount < l.MaxDownloads;

    // Create/resume answer: the ShareLinkResponse fields plus the upload's progress.
    static object State(HttpContext ctx, ShareLink l) => new
    {
        id = l.Id, token = l.Token, expiresAtUtc = l.ExpiresAtUtc, status = l.Status, url = l.Status == "link-ready" ? PublicUrl(ctx, l) : null,
        chunkSizeBytes = l.ChunkSizeBytes, totalChunks = l.TotalChunks, uploadedChunkIndexes = l.UploadedChunkIndexes,
    };

    static object Summary(HttpContext ctx, ShareLink l, string userId) => new
    {
        id = l.Id, originalFileName = l.OriginalFileName, url = PublicUrl(ctx, l), expectedUrl = PublicUrl(ctx, l), sizeBytes = l.SizeBytes,
        hasPrivacySecret = l.HasPrivacySecret, createdAtUtc = l.CreatedAtUtc, expiresAtUtc = l.ExpiresAtUtc, downloadCount = l.DownloadCount,
        maxDownloads = l.MaxDownloads, recipientEmail = l.RecipientEmail, noteText = l.NoteText, revokedAtUtc = l.RevokedAtUtc,
        creatorEntry = l.OwnerUserId == userId, ownerCopy = l.OwnerCopy,
    };

    public static void MapShareLinks(this WebApplication app, RelayState s)
    {
        bool TryDevice(HttpContext ctx, out Principal p, out IResult fail)
        {
            if (!s.TryUser(ctx, null, out p, out fail)) return false;
            if (p.DeviceId is not null) return true;
            fail = Auth.Error(401, "device_required", "This call needs a signed-in device.");
            return false;
        }
        ShareLink? Own(Principal p, string id) => s.ShareLinks.TryGetValue(id, out var l) && l.OwnerUserId == p.UserId ? l : null;

        // A repeated operation id resumes its upload (or returns the finished link) when it names the same file.
        app.MapPost("/share-links", (CreateRequest r, HttpContext ctx) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            if (string.IsNullOrWhiteSpace(r.OperationId) || string.IsNullOrWhiteSpace(r.OriginalFileName) || r.SizeBytes <= 0
                || r.ContentHash is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit))
                return Auth.Error(400, "invalid_share_link_request");
            if (r.SizeBytes > RelayState.MaxUploadBytes) return Auth.Error(413, "max_upload_size_exceeded");
            var hours = r.ExpiresInHours ?? RelayState.FreeRetentionHours;
            if (hours < 1 || hours > RelayState.ShareLinkMaxHours) return Auth.Error(400, "invalid_expiry", $"Links last 1 to {RelayState.ShareLinkMaxHours} hours.");
            if (r.RecipientEmail is { Length: > 0 } email && (!email.Contains('@') || email.Trim() != email)) return Auth.Error(400, "invalid_recipient");
            lock (s.Gate)
            {
                var same = s.ShareLinks.Values.FirstOrDefault(l => l.OwnerUserId == p.UserId && l.OperationId == r.OperationId);
                if (same is not null)
                    return same.SizeBytes == r.SizeBytes && string.Equals(same.ContentHash, hash, StringComparison.OrdinalIgnoreCase)
                        ? Results.Ok(State(ctx, same))
                        : Auth.Error(409, "operation_conflict", "This operation id already names another share link.");
                var now = DateTimeOffset.UtcNow;
                if (s.ActiveShareLinks(p.UserId!).Count() >= RelayState.FreeShareLinks)
                    return Auth.Error(403, "share_link_limit_reached", $"The free plan keeps {RelayState.FreeShareLinks} active share links.");
                if (s.StagedBytes(p.UserId!) + s.ShareLinkBytes(p.UserId!) + r.SizeBytes > s.FreeRelayBytes) return Auth.Error(507, "relay_quota_exceeded");
                var chunk = Math.Clamp(r.ChunkSizeBytes is > 0 ? r.ChunkSizeBytes.Value : ChunkSize, 64 * 1024, 64L * 1024 * 1024);
                var link = new ShareLink
                {
                    Id = RelayState.NewId(), Token = RelayState.NewSecret(), OwnerUserId = p.UserId!, CreatorDeviceId = p.DeviceId!, OperationId = r.OperationId,
                    Route = r.Route ?? "chunked", OriginalFileName = r.OriginalFileName, SizeBytes = r.SizeBytes, ContentHash = hash.ToUpperInvariant(),
                    EncryptionVersion = r.EncryptionVersion, Fingerprint = r.Fingerprint, RecipientEmail = r.RecipientEmail is { Length: > 0 } ? r.RecipientEmail : null,
                    NoteText = r.NoteText, MaxDownloads = r.MaxDownloads is > 0 ? r.MaxDownloads.Value : DefaultMaxDownloads, HasPrivacySecret = r.HasPrivacySecret is true,
                    OwnerCopy = r.OwnerCopy is { ValueKind: JsonValueKind.Object } copy ? copy.Clone() : null, ChunkSizeBytes = chunk,
                    TotalChunks = (int)((r.SizeBytes + chunk - 1) / chunk), ExpiresAtUtc = now.AddHours(hours),
                };
                s.ShareLinks[link.Id] = link;
                Directory.CreateDirectory(s.SessionDir("share-" + link.Id));
                return Results.Ok(State(ctx, link));
            }
        });

        app.MapPut("/share-links/{id}/chunks/{index:int}", async (string id, int index, HttpContext ctx) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            ShareLink? link;
            lock (s.Gate) link = Own(p, id);
            if (link is null) return Auth.Error(404, "share_link_not_found");
            if (link.Status != "uploading") return Auth.Error(409, "upload_not_open");
            if (index < 0 || index >= link.TotalChunks) return Auth.Error(400, "chunk_index_out_of_range");
            var expected = index < link.TotalChunks - 1 ? link.ChunkSizeBytes : link.SizeBytes - link.ChunkSizeBytes * (link.TotalChunks - 1);
            var temp = ChunkPath(s, link, index) + "." + RelayState.NewId() + ".part";
            long written;
            await using (var file = File.Create(temp)) { await ctx.Request.Body.CopyToAsync(file); written = file.Length; }
            if (written != expected)
            {
                File.Delete(temp);
                return Auth.Error(400, "upload_chunk_integrity", $"Chunk {index} must be {expected} bytes, got {written}.");
            }
            File.Move(temp, ChunkPath(s, link, index), overwrite: true);
            lock (s.Gate)
            {
                link.UploadedChunkIndexes.Add(index);
                return Results.Ok(State(ctx, link));
            }
        });

        // Joins the chunks, checks size and hash, and publishes the link.
        app.MapPost("/share-links/{id}/complete", async (string id, HttpContext ctx) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            ShareLink? link;
            lock (s.Gate)
            {
                link = Own(p, id);
                if (link is null) return Auth.Error(404, "share_link_not_found");
                if (link.Status == "link-ready") return Results.Ok(State(ctx, link));
                if (link.UploadedChunkIndexes.Count != link.TotalChunks)
                    return Auth.Error(409, "upload_incomplete", $"{link.TotalChunks - link.UploadedChunkIndexes.Count} chunk(s) missing.");
            }
            var (hash, size) = await Files.StoreBlobAsync(s, async target =>
            {
                for (var i = 0; i < link.TotalChunks; i++)
                {
                    await using var chunk = File.OpenRead(ChunkPath(s, link, i));
                    await chunk.CopyToAsync(target);
                }
            });
            if (size != link.SizeBytes || !string.Equals(hash, link.ContentHash, StringComparison.OrdinalIgnoreCase))
            {
                // The joined bytes are not the admitted file: drop the chunks so the upload starts over.
                lock (s.Gate) link.UploadedChunkIndexes.Clear();
                Directory.Delete(s.SessionDir("share-" + link.Id), true);
                Directory.CreateDirectory(s.SessionDir("share-" + link.Id));
                return Auth.Error(422, "content_hash_mismatch");
            }
            Directory.Delete(s.SessionDir("share-" + link.Id), true);
            lock (s.Gate)
            {
                link.Status = "link-ready";
                return Results.Ok(State(ctx, link));
            }
        });

        // Revokes an own link: its public URL stops serving at once. Revoking twice answers the same.
        app.MapPost("/share-links/{id}/revoke", (string id, HttpContext ctx) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var link = Own(p, id);
                if (link is null) return Auth.Error(404, "share_link_not_found");
                link.RevokedAtUtc ??= DateTimeOffset.UtcNow;
                return Results.Ok(new { id = link.Id, revokedAtUtc = link.RevokedAtUtc, url = PublicUrl(ctx, link) });
            }
        });

        // The account's finished links, newest first; owner copies also by link id.
        app.MapGet("/share-links", (string? deviceId, int? limit, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var links = s.ShareLinks.Values.Where(l => l.OwnerUserId == p.UserId && l.Status == "link-ready")
                    .OrderByDescending(l => l.CreatedAtUtc).Take(Math.Clamp(limit ?? 100, 1, 100)).ToList();
                return Results.Ok(new
                {
                    links = links.Select(l => Summary(ctx, l, p.UserId!)),
                    ownerCopies = links.Where(l => l.OwnerCopy is not null).ToDictionary(l => l.Id, l => l.OwnerCopy),
                });
            }
        });

        // A link's timeline: each view of its page (link_viewed, the event the launcher's link panel names).
        app.MapGet("/share-links/{id}/events", (string id, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var link = Own(p, id);
                if (link is null) return Auth.Error(404, "share_link_not_found");
                return Results.Ok(new { events = link.Events.OrderByDescending(e => e.CreatedAtUtc).ToList() });
            }
        });

        // An attempt by its operation id: where it stands and what it published.
        app.MapGet("/share-links/lookup", (string operationId, string? route, bool? includePublicToken, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var link = s.ShareLinks.Values.FirstOrDefault(l => l.OwnerUserId == p.UserId && l.OperationId == operationId && (route is null || l.Route == route));
                if (link is null) return Auth.Error(404, "share_link_operation_not_found");
                return Results.Ok(new
                {
                    operationId = link.OperationId, route = link.Route, status = link.Status, activityId = link.Id, originalFileName = link.OriginalFileName,
                    encryptionVersion = link.EncryptionVersion, sizeBytes = link.SizeBytes, contentHash = link.ContentHash, expiresAtUtc = link.ExpiresAtUtc,
                    recipientEmail = link.RecipientEmail, fingerprint = link.Fingerprint, uploadedChunkIndexes = link.UploadedChunkIndexes,
                    token = includePublicToken is false ? null : link.Token,
                });
            }
        });

        // The creator stores the sealed owner copy of a finished link (opaque to the relay).
        app.MapPut("/share-links/{id}/owner-copy", (string id, JsonElement copy, HttpContext ctx) =>
        {
            if (!TryDevice(ctx, out var p, out var fail)) return fail;
            if (copy.ValueKind != JsonValueKind.Object) return Auth.Error(400, "invalid_owner_copy");
            lock (s.Gate)
            {
                if (Own(p, id) is not { } link) return Auth.Error(404, "share_link_not_found");
                if (!Live(link)) return Auth.Error(410, "share_link_unavailable");
                link.OwnerCopy = copy.Clone();
                return Results.Ok(new { id = link.Id });
            }
        });

        // The creator's sealed owner copy of a link, on the link's own address; only the owning account may read it.
        app.MapGet("/s/{token}/owner-copy", (string token, HttpContext ctx) =>
        {
            if (!s.TryUser(ctx, null, out var p, out var fail)) return fail;
            lock (s.Gate)
            {
                var link = s.ShareLinks.Values.FirstOrDefault(l => l.Token == token && l.OwnerUserId == p.UserId);
                return link?.OwnerCopy is { } copy ? Results.Json(copy) : Auth.Error(404, "owner_copy_not_found");
            }
        });

        // Public side: the link page's details (counted as a view), then the file (counted as a download).
        app.MapGet("/s/{token}", (string token, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var link = s.ShareLinks.Values.FirstOrDefault(l => l.Token == token);
                if (link is null || !Live(link)) return Auth.Error(link is null ? 404 : 410, "share_link_unavailable");
                link.Events.Add(new ShareLinkEvent("link_viewed", DateTimeOffset.UtcNow, ctx.Connection.RemoteIpAddress?.ToString(), null));
                return Results.Ok(new { originalFileName = link.OriginalFileName, sizeBytes = link.SizeBytes, expiresAtUtc = link.ExpiresAtUtc,
                    encryptionVersion = link.EncryptionVersion, noteText = link.NoteText, downloadsLeft = link.MaxDownloads - link.DownloadCount });
            }
        });

        app.MapGet("/s/{token}/download", (string token, HttpContext ctx) =>
        {
            lock (s.Gate)
            {
                var link = s.ShareLinks.Values.FirstOrDefault(l => l.Token == token);
                if (link is null || !Live(link)) return Auth.Error(link is null ? 404 : 410, "share_link_unavailable");
                link.DownloadCount++;
                return Results.File(s.BlobPath(link.ContentHash), "application/octet-stream", link.OriginalFileName);
            }
        });
    }
}
